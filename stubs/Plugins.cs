// Stand-in for the host's plug-in framework (Maps.Plugins): the plug-in data types, the plug-in
// interfaces, the services the host offers to plug-ins, and the adapters from project layers to plug-in views.
using System;
using System.Collections.Generic;
using System.Linq;
using Maps.Common.PerseusBase;
using Rendario.Applications.Perseus.Base.Types;

namespace Maps.Plugins.DataTypes
{
    public struct LengthValue
    {
        public LengthValue(double meters) { Meters = meters; }
        public double Meters { get; }
    }

    public struct AngleValue
    {
        public AngleValue(double radians) { Radians = radians; }
        public double Radians { get; }
    }

    [Flags]
    public enum LayerPermission
    {
        Read = 1,
        Write = 2,
        Rename = 4,
        Delete = 8,
        Move = 16,
        All = Read | Write | Rename | Delete | Move
    }

    public class StagePositionValue
    {
        public LengthValue? X { get; set; }
        public LengthValue? Y { get; set; }
        public AngleValue? R { get; set; }
    }

    public class SizeLengthValue
    {
        public LengthValue Width { get; set; }
    }
}

namespace Maps.Plugins.Interfaces
{
    using Maps.Plugins.DataTypes;

    public class EventArgs<T> : EventArgs
    {
        public EventArgs(T data) { Data = data; }
        public T Data { get; }
    }

    public interface IChannelDefinition { }

    public interface ITile
    {
        int Row { get; }
        int Column { get; }
        bool Acquired { get; }
        bool Queued { get; set; }
        bool InProgress { set; }
    }

    public interface ITileLayer
    {
        Guid Guid { get; }
        Guid PluginGuid { get; }
        string DisplayName { get; }
        int Rows { get; }
        int Columns { get; }
        IList<IChannelDefinition> ChannelDefinitions { get; }
        ITile[,] Tiles { get; }
        bool Visible { set; }
    }

    public interface IImageLayer { }

    public interface IProject
    {
        string FileSystemLocation { get; }
    }

    public interface IPluginContainer
    {
        IEnumerable<T> GetServices<T>();
        IEnumerable<T> GetServices<T>(Guid pluginGuid);
        T GetCurrentService<T>();
    }

    public interface IServiceLocator
    {
        T GetService<T>();
    }

    /// <summary>Handed in by plug-ins that create the acquisition job of a new tile layer.</summary>
    public interface ITileLayerJobCreator
    {
        bool CanServe(ITileLayer tileLayer);
        bool ShouldCreateJobForTileLayer(ITileLayer tileLayer);
        IJob CreateJobForTileLayer(ITileLayer tileLayer);
    }

    /// <summary>Handed in by plug-ins that keep data of their own with a tile layer's grid.</summary>
    public interface ITileLayerManager
    {
        bool CanServe(ITileLayer tileLayer);
        bool OnCopyGrid(ITileLayer source, ITileLayer target);
    }

    public interface IMicroscopeManager
    {
        bool CanRotateStage { get; }
        StagePositionValue CurrentStagePosition { get; }
    }

    public interface IHolderInfo { }

    public interface IFiducialInfo { }

    public interface IFiducialAcquisitionInfo
    {
        string FilePath { get; }
        SizeLengthValue FOV { get; }
        StagePositionValue StagePosition { get; }
    }

    public interface IHolderAcquisition
    {
        Guid PluginGuid { get; }
        bool CanAlign { get; }
        event EventHandler<EventArgs<string>> CurrentActivityChanged;
        void OnStartHolderWork(IHolderInfo holder, object holderDefinition, object localCalibration, bool calibrate, object lockObject);
        object OnFinishHolderWork(IHolderInfo holder, object lockObject);
        IFiducialAcquisitionInfo AcquireFiducialImage(IHolderInfo holder, IFiducialInfo fiducial, object lockObject);
        void PrepareFiducialAcquisition(IHolderInfo holder, IFiducialInfo fiducial, Position position, object definedParameters, object calibratedParameters, bool moveStage, bool setParameters, object lockObject);
        string GetPrepareDialogText(IHolderInfo holder, IFiducialInfo fiducial);
        string GetFailedDialogText(IHolderInfo holder, IFiducialInfo fiducial);
    }
}

namespace Maps.Plugins.Data
{
    using Maps.Plugins.Interfaces;
    using Rendario.Applications.Perseus.Project;

    /// <summary>The plug-in views of the project's layers.</summary>
    public static class Adapters
    {
        public static ITileLayer CreateAdapter(this TileLayer tileLayer) => new TileLayerAdapter(tileLayer);

        public static IImageLayer CreateAdapter(this ImagePyramidLayer layer) => new ImageLayerAdapter(layer);

        public static TileLayer GetTileLayerForAdapter(this ITileLayer tileLayer) => ((TileLayerAdapter)tileLayer).Layer;
    }

    public class ImageLayerAdapter : IImageLayer
    {
        public ImageLayerAdapter(Layer layer) { Layer = layer; }

        public Layer Layer { get; }

        public override bool Equals(object obj) => obj is ImageLayerAdapter other && other.Layer == Layer;
        public override int GetHashCode() => Layer.GetHashCode();
    }

    internal class TileLayerAdapter : ITileLayer
    {
        public TileLayerAdapter(TileLayer layer) { Layer = layer; }

        public TileLayer Layer { get; }
        public Guid Guid => Layer.Guid;
        public Guid PluginGuid => Layer.PluginGuid;
        public string DisplayName => Layer.DisplayName;
        public int Rows => Layer.Rows;
        public int Columns => Layer.Columns;
        public IList<IChannelDefinition> ChannelDefinitions => Layer.ChannelDefinitions.Cast<IChannelDefinition>().ToList();
        public bool Visible { set => Layer.Visible = value; }

        public ITile[,] Tiles
        {
            get
            {
                var tiles = new ITile[Columns, Rows];
                for (int col = 0; col < Columns; col++)
                {
                    for (int row = 0; row < Rows; row++)
                    {
                        tiles[col, row] = new TileAdapter(Layer.Tiles[col, row]);
                    }
                }
                return tiles;
            }
        }

        public override bool Equals(object obj) => obj is TileLayerAdapter other && other.Layer == Layer;
        public override int GetHashCode() => Layer.GetHashCode();
    }

    internal class TileAdapter : ITile
    {
        private readonly TileData tile;

        public TileAdapter(TileData tile) { this.tile = tile; }

        public int Row => tile.Row;
        public int Column => tile.Column;
        public bool Acquired => tile.Acquired;
        public bool Queued { get => tile.Queued; set => tile.Queued = value; }
        public bool InProgress { set => tile.InProgress = value; }
    }
}

namespace Maps.Plugins.Interfaces.Services
{
    using Maps.Common.ImageAnalysis;
    using Maps.Plugins.Interfaces;

    public interface ISelectionService
    {
        void SelectLayer(ITileLayer tileLayer);
        void SelectLayer(IImageLayer imageLayer);
    }

    public interface IImageDataService
    {
        string GetTileFilename(int row, int column, int plane, int channel, int time, string section, string extension = null);
        void TileStarted(Guid tileLayerGuid, int row, int column);
        void TileAcquired(string imagePath, Guid tileLayerGuid, int row, int column, int plane, int channel, int time, string section, bool isPreview, double? focus);
        void TileFinished(Guid tileLayerGuid, int row, int column);
    }

    public interface IConfigurationProvider
    {
        string GetPluginProjectFolder(string projectLocation, Guid pluginGuid);
    }

    public interface IFocusStackProcessingService
    {
        ITileLayer CreateMergedLayer(ITileLayer tileLayer);
        void ProcessFocusStack(ITileLayer tileLayer, int channel, ITile tile, string path);
    }

    public interface IHistogramService
    {
        void RegisterHistogram(Guid channelGuid, Histogram histogram);
    }

    public interface ISystemLockService
    {
        bool IsLocked { get; }
        IDisposable Lock(object owner);
    }

    public interface IApplicationService
    {
        IProject CurrentProject { get; }
    }

    public interface IGridDetectionService
    {
        double ClearSquaresDetected(Guid tileLayerGuid, Action<double, string> progress, double maxProgress);
        void AddSquaresDetectedOnLayer(Guid tileLayerGuid, IEnumerable<FovRectangle> squares);
    }

    public interface IDispatcherService
    {
        void Invoke(Action action);
    }

    public interface IStitchingNotificationService
    {
        event EventHandler<TileSetStitchedCompletionEventArgs> OnTileSetStitched;
    }

    public class TileSetStitchedCompletionEventArgs : EventArgs
    {
        public TileSetStitchedCompletionEventArgs(ITileLayer tileLayer, IImageLayer imageLayer, string targetFileName)
        {
            TileLayer = tileLayer;
            ImageLayer = imageLayer;
            TargetFileName = targetFileName;
        }

        public ITileLayer TileLayer { get; }
        public IImageLayer ImageLayer { get; }
        public string TargetFileName { get; }
    }
}

namespace Maps.Plugins.Interfaces.Services.JobControl
{
    public interface IJobControlTimeEstimationContainerService
    {
        event EventHandler<JobTimeEstimationEventArgs> JobTimeEstimationChanged;
        TimeSpan? GetJobTimeEstimation(Guid jobGuid);
        bool? GetIsRemainingTimeEstimationEnabledForPlugin(Guid pluginGuid);
    }

    public interface IJobControlTimeEstimationService
    {
        void SetTimeRemaining(Guid jobGuid, TimeSpan timeRemaining);
    }

    public class JobTimeEstimationEventArgs : EventArgs
    {
        public JobTimeEstimationEventArgs(Guid jobGuid) { JobGuid = jobGuid; }
        public Guid JobGuid { get; }
    }
}

namespace Maps.Plugins.Interfaces.Services.AnalyticsService
{
    public interface IAnalyticsService { }
}

namespace Maps.Plugins.Interfaces.Services.DataAccess.ProjectAccess
{
    /// <summary>Placeholder: the module imports this namespace and uses nothing of it.</summary>
    internal static class ProjectAccessPlaceholder { }
}

namespace Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs
{
    public static class MessageDialog
    {
        public enum Result { Ok, Cancel, Yes, No, Close }

        public enum ButtonPreset { Ok, OkOnly, OkCancel, YesNo }

        public enum DialogIcon { Warning, Error }

        public static class Contents
        {
            public interface ISimpleMessageContentViewModel
            {
                string Message { get; set; }
            }
        }
    }
}

namespace Maps.Plugins.Interfaces.Services.DialogService
{
    using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs;

    public interface IDialogService
    {
        MessageDialog.Result ShowMessage(string title, string message, MessageDialog.ButtonPreset buttons, MessageDialog.DialogIcon icon);
    }
}

namespace Maps.Plugins.Views.Services.DialogFactoryService.Dialogs.Buttons
{
    using System.Windows.Input;

    public class ButtonViewModel : IDisposable
    {
        public ButtonViewModel(ICommand command) { }

        public string Text { get; set; }

        public void StartTimer(TimeSpan waitTime) { }

        public void Dispose() { }
    }
}

namespace Maps.Plugins.Views.Services.DialogFactoryService.Dialogs.MessageDialog
{
    using System.Collections.ObjectModel;
    using System.Windows.Input;
    using Maps.Common.Services;
    using Maps.Plugins.Interfaces.Services.DialogService;
    using Maps.Plugins.Views.Services.DialogFactoryService.Dialogs.Buttons;
    using Maps.Plugins.Views.Services.DialogFactoryService.Dialogs.MessageDialog.Contents;
    using Dialog = global::Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;

    /// <summary>A message dialog: shown through the host's dialog service.</summary>
    public abstract class MessageDialogViewModel<TContent> : IDisposable
        where TContent : Dialog.Contents.ISimpleMessageContentViewModel
    {
        public string Title { get; set; }
        public TContent Content { get; set; }
        public ICommand OkCommand { get; }
        public ObservableCollection<ButtonViewModel> Buttons { get; } = new ObservableCollection<ButtonViewModel>();

        public Dialog.Result ShowDialog()
        {
            var icon = (Content as SimpleMessageContentViewModel)?.DialogIcon ?? Dialog.DialogIcon.Warning;
            return MapsServices.GetService<IDialogService>().ShowMessage(Title, Content.Message, Dialog.ButtonPreset.Ok, icon);
        }

        public void Dispose() => OnDispose(true);

        protected virtual void OnDispose(bool disposing)
        {
            if (disposing)
            {
                foreach (var button in Buttons)
                {
                    button.Dispose();
                }
                Buttons.Clear();
            }
        }
    }
}

namespace Maps.Plugins.Views.Services.DialogFactoryService.Dialogs.MessageDialog.Contents
{
    using Dialog = global::Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;

    public class SimpleMessageContentViewModel : Dialog.Contents.ISimpleMessageContentViewModel
    {
        public Dialog.DialogIcon DialogIcon { get; set; }
        public string Message { get; set; }
    }
}
