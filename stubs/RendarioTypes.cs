// Stand-in for the Rendario unit types (Rendario.Types) and the Perseus base geometry
// (Rendario.Applications.Perseus.Base.Types): lengths, angles, field-of-view rectangles, positions.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Maps.Plugins.DataTypes;

namespace Rendario.Types
{
    public enum LinearUnit { Meters }

    public struct Length
    {
        private readonly double meters;

        public Length(double value, LinearUnit unit) { meters = value; }

        public double RawValue => meters;

        public double GetValue(LinearUnit unit) => meters;
    }

    public class PointLength
    {
        public PointLength() { }
        public PointLength(double x, double y, LinearUnit unit) : this(new Length(x, unit), new Length(y, unit)) { }
        public PointLength(Length x, Length y) { X = x; Y = y; }

        public Length X { get; set; }
        public Length Y { get; set; }
    }

    public class SizeLength
    {
        public SizeLength(Length width, Length height) { Width = width; Height = height; }

        public Length Width { get; }
        public Length Height { get; }
    }

    /// <summary>A physical quantity in SI units (angles in radians).</summary>
    public class Quantity
    {
        public Quantity(double value) { Value = value; }
        public double Value { get; }
    }

    public class Percentage
    {
        public Percentage(double rawValue) { RawValue = rawValue; }

        /// <summary>The value in percent (0 to 100).</summary>
        public double RawValue { get; }

        public double ToDouble() => RawValue / 100d;
    }
}

namespace Rendario.Types.Constants
{
    /// <summary>Placeholder: the module imports this namespace and uses nothing of it.</summary>
    internal static class ConstantsPlaceholder { }
}

namespace Rendario.Applications.Perseus.Base.Types
{
    public struct Length
    {
        public enum LengthUnit { Meter }

        public Length(double value, LengthUnit unit) { Meters = value; }

        public double Meters { get; }

        public static Length FromMeters(double meters) => new Length(meters, LengthUnit.Meter);
        public static Length operator +(Length a, Length b) => FromMeters(a.Meters + b.Meters);
        public static Length operator -(Length a, Length b) => FromMeters(a.Meters - b.Meters);
        public static Length operator /(Length a, double divisor) => FromMeters(a.Meters / divisor);
    }

    public struct Angle
    {
        public enum AngleUnit { Degree }

        public Angle(double value, AngleUnit unit) { Radians = value * Math.PI / 180.0; }

        public double Radians { get; private set; }

        public static Angle FromRadians(double radians) => new Angle { Radians = radians };
    }

    /// <summary>A rectangle given by its centre, its size and its rotation around the centre.</summary>
    public class FovRectangle
    {
        public LengthValue X { get; set; }
        public LengthValue Y { get; set; }
        public LengthValue Width { get; set; }
        public LengthValue Height { get; set; }
        public AngleValue RotationAngle { get; set; }

        public Rendario.Types.SizeLength GetAsSizeLength() =>
            new Rendario.Types.SizeLength(new Rendario.Types.Length(Width.Meters, Rendario.Types.LinearUnit.Meters), new Rendario.Types.Length(Height.Meters, Rendario.Types.LinearUnit.Meters));

        public Rendario.Types.PointLength GetCenterAsPointLength() => new Rendario.Types.PointLength(X.Meters, Y.Meters, Rendario.Types.LinearUnit.Meters);

        public bool Contains(LengthValue x, LengthValue y)
        {
            double dx = x.Meters - X.Meters, dy = y.Meters - Y.Meters;
            double cos = Math.Cos(-RotationAngle.Radians), sin = Math.Sin(-RotationAngle.Radians);
            return Math.Abs(dx * cos - dy * sin) <= Width.Meters / 2 && Math.Abs(dx * sin + dy * cos) <= Height.Meters / 2;
        }

        /// <summary>True when the bounding boxes of the two rotated rectangles overlap.</summary>
        public bool IntersectsWith(FovRectangle other)
        {
            var a = FromPointMeters(GetTransformedCorners().ToArray());
            var b = FromPointMeters(other.GetTransformedCorners().ToArray());
            return Math.Abs(a.X.Meters - b.X.Meters) * 2 < a.Width.Meters + b.Width.Meters
                && Math.Abs(a.Y.Meters - b.Y.Meters) * 2 < a.Height.Meters + b.Height.Meters;
        }

        public IEnumerable<Point> GetTransformedCorners()
        {
            double cos = Math.Cos(RotationAngle.Radians), sin = Math.Sin(RotationAngle.Radians);
            foreach (var (cx, cy) in new[] { (-1, -1), (1, -1), (1, 1), (-1, 1) })
            {
                double dx = cx * Width.Meters / 2, dy = cy * Height.Meters / 2;
                yield return new Point(X.Meters + dx * cos - dy * sin, Y.Meters + dx * sin + dy * cos);
            }
        }

        /// <summary>The unrotated rectangle that bounds the points (in meters).</summary>
        public static FovRectangle FromPointMeters(params Point[] points)
        {
            double minX = points.Min(p => p.X), maxX = points.Max(p => p.X);
            double minY = points.Min(p => p.Y), maxY = points.Max(p => p.Y);
            return new FovRectangle
            {
                X = new LengthValue((minX + maxX) / 2),
                Y = new LengthValue((minY + maxY) / 2),
                Width = new LengthValue(maxX - minX),
                Height = new LengthValue(maxY - minY)
            };
        }
    }

    /// <summary>A stage position to move to; null axes stay where they are.</summary>
    public class Position
    {
        public Position(Length? x, Length? y, Length? z, Angle? r, Angle? t, Angle? b)
        {
            X = x; Y = y;
        }

        public Length? X { get; }
        public Length? Y { get; }
    }
}
