// Stand-in for the host's Maps.Common library: the service locator, logging, number helpers,
// background-process event arguments and the conversions between the unit types.
using System;
using System.Collections.Generic;

namespace Maps.Common.Services
{
    /// <summary>The host's service locator: the host registers its services, the modules ask for them.</summary>
    public static class MapsServices
    {
        private static readonly Dictionary<Type, object> services = new Dictionary<Type, object>();

        public static void Register<T>(T service)
        {
            lock (services)
            {
                services[typeof(T)] = service;
            }
        }

        public static T GetService<T>()
        {
            lock (services)
            {
                return services.TryGetValue(typeof(T), out var service) ? (T)service : default(T);
            }
        }
    }
}

namespace Maps.Common.Services.Logging
{
    public enum Originator { PLShell }

    public interface ILoggingService
    {
        void LogInfo(string message, Originator originator);
        void LogWarning(string message, Originator originator, Exception exception);
        void LogError(string message, Originator originator, Exception exception);
    }

    /// <summary>The host's log: each line with its level on the console.</summary>
    public class ConsoleLoggingService : ILoggingService
    {
        public void LogInfo(string message, Originator originator) => Write("Info", message, null);
        public void LogWarning(string message, Originator originator, Exception exception) => Write("Warning", message, exception);
        public void LogError(string message, Originator originator, Exception exception) => Write("Error", message, exception);

        private static void Write(string level, string message, Exception exception)
        {
            Console.WriteLine($"[{level}] {message}" + (exception != null ? $" ({exception.Message})" : string.Empty));
        }
    }
}

namespace Maps.Common.Types
{
    public static class Decimal
    {
        private const double Delta = 1e-9;

        public static bool DoubleEqualsWithDelta(this double value, double other) => Math.Abs(value - other) < Delta;

        public static bool DoubleEqualsWithDelta(this double? value, double? other)
        {
            if (!value.HasValue || !other.HasValue)
            {
                return value.HasValue == other.HasValue;
            }
            return value.Value.DoubleEqualsWithDelta(other.Value);
        }
    }
}

namespace Maps.Common.Various
{
    public class BackgroundProcessFinishedEventArgs : EventArgs
    {
        public BackgroundProcessFinishedEventArgs(Exception exception = null) { Exception = exception; }
        public Exception Exception { get; }
    }

    public class BackgroundProcessProgressChangedEventArgs : EventArgs
    {
        public BackgroundProcessProgressChangedEventArgs(int progressPercentage) { ProgressPercentage = progressPercentage; }
        public int ProgressPercentage { get; }
    }
}

namespace Maps.Common.Extensions
{
    using Maps.Plugins.DataTypes;
    using Rendario.Types;
    using BaseAngle = Rendario.Applications.Perseus.Base.Types.Angle;
    using BaseLength = Rendario.Applications.Perseus.Base.Types.Length;

    /// <summary>Conversions between the unit types of the plug-in interface, the base library and the imaging library.</summary>
    public static class UnitConversions
    {
        public static BaseLength ToBaseType(this LengthValue value) => BaseLength.FromMeters(value.Meters);
        public static BaseLength ToBaseType(this Length value) => BaseLength.FromMeters(value.GetValue(LinearUnit.Meters));
        public static BaseAngle ToBaseType(this Quantity radians) => BaseAngle.FromRadians(radians.Value);
        public static LengthValue ToPluginType(this BaseLength value) => new LengthValue(value.Meters);
        public static LengthValue ToPluginType(this Length value) => new LengthValue(value.GetValue(LinearUnit.Meters));
        public static AngleValue ToPluginType(this BaseAngle value) => new AngleValue(value.Radians);
        public static Length ToRendarioType(this LengthValue value) => new Length(value.Meters, LinearUnit.Meters);
        public static Quantity ToQuantity(this AngleValue value) => new Quantity(value.Radians);

        public static global::Common.SAL.Microscope.StagePosition ToSal(this StagePositionValue value) =>
            new global::Common.SAL.Microscope.StagePosition
            {
                X = value.X?.Meters ?? 0,
                Y = value.Y?.Meters ?? 0
            };
    }
}

namespace Common.SAL.Microscope
{
    /// <summary>A stage position in meters.</summary>
    public class StagePosition
    {
        public double X { get; set; }
        public double Y { get; set; }
    }
}
