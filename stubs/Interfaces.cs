// Stand-in for the host's Rendario.Applications.Perseus.Interfaces: the application, project service and
// project watcher contracts, the stitch manager and registration watcher contracts, and their event arguments.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Maps.Common.Pyramid;
using Maps.Common.Various;
using Maps.Plugins.Interfaces;
using Rendario.Applications.Perseus.Project;
using Rendario.Types;

namespace Rendario.Applications.Perseus.Interfaces
{
    public interface IProjectService
    {
        PerseusProject CurrentProject { get; }
        event EventHandler<CurrentProjectEventArgs> CurrentProjectChanged;
        event EventHandler<CurrentProjectEventArgs> CurrentProjectChanging;
        event EventHandler<CurrentProjectEventArgs> CurrentProjectWillBeSaved;
    }

    public class CurrentProjectEventArgs : EventArgs
    {
        public CurrentProjectEventArgs(PerseusProject currentProject) { CurrentProject = currentProject; }
        public PerseusProject CurrentProject { get; }
    }

    public interface IPerseusApplication
    {
        IProjectWatcher ProjectWatcher { get; }
        IPluginContainer PluginContainer { get; }
        IImagePyramidManager ImagePyramidManager { get; }
        event EventHandler Closing;
    }

    public interface IProjectWatcher
    {
        event EventHandler<LayerEventArgs> LayerAdded;
        event EventHandler<LayerEventArgs> LayerRemoved;
        event EventHandler<TileLayerEventArgs> TileLayerReset;
        event EventHandler<TileLayerChangedEventArgs> TileLayerChanged;
    }

    public class LayerEventArgs : EventArgs
    {
        public LayerEventArgs(ILayer layer) { Layer = layer; }
        public ILayer Layer { get; }
    }

    public class TileLayerEventArgs : EventArgs
    {
        public TileLayerEventArgs(TileLayer tileLayer) { TileLayer = tileLayer; }
        public TileLayer TileLayer { get; }
    }

    public class TileLayerChangedEventArgs : EventArgs
    {
        public TileLayerChangedEventArgs(TileLayer tileLayer, PropertyChangedEventArgs propertyChangedEventArgs)
        {
            TileLayer = tileLayer;
            PropertyChangedEventArgs = propertyChangedEventArgs;
        }

        public TileLayer TileLayer { get; }
        public PropertyChangedEventArgs PropertyChangedEventArgs { get; }
    }

    public interface IAcquisitionRequestService
    {
        void RequestAcquisition(IEnumerable<Guid> tileSetLayerGuids);
        void RequestQueue(IEnumerable<Guid> tileSetLayerGuids);
        void RequestDequeue(IEnumerable<Guid> tileSetLayerGuids);
    }

    public interface IAcquisitionJobDirector { }

    public interface IProcessingJobDirector { }

    public interface IHolderServiceInternal { }

    public interface IImagePyramidManager
    {
        ImagePyramid Get(Guid layerGuid);
        ITileImageProvider GetTileImageProvider(Guid layerGuid);
        PreprocessParameters CreatePreprocessParameters(IList<ChannelDefinition> channels, IList<ChannelGroup> groups, object settings);
    }

    public interface ICoreStitchingNotificationService
    {
        void TileSetStitched(ITileLayer tileLayerThatWasStitched, IImageLayer resultingStitchedLayer, string stitchJobTargetFileName);
    }

    public interface IStitchManager
    {
        event EventHandler<ProgressChangedEventArgs> ProgressChanged;
        event EventHandler<StitchingCompletedEventArgs> StitchingCompleted;
        event EventHandler<StateChangedEventArgs> StateChanged;
        event EventHandler<CurrentActivityDescriptionChangedEventArgs> CurrentActivityDescriptionChanged;
        void Stitch(StitchingParameters parameters);
        void Cancel();
        IRegistrationWatcher CreateRegistrationWatcher(TileLayer tileLayer);
        void RegisterTileLayer(TileLayer tileLayer, string projectLocation, int channelIndex, string stitchingProfile);
        void StopRegistration(TileLayer tileLayer);
    }

    public interface IRegistrationWatcher
    {
        bool Cancelled { get; }
        void Run();
        void Cancel();
        event EventHandler<string> ProgressActivityChanged;
        event EventHandler<BackgroundProcessProgressChangedEventArgs> ProgressChanged;
        event EventHandler<BackgroundProcessFinishedEventArgs> Finished;
    }

    public enum StitchingState { Idle, Starting, Running, Merging, Flattening, Error }

    public class StitchingCompletedEventArgs : EventArgs
    {
        public StitchingCompletedEventArgs(ITileLayer sourceTileLayer, IImageLayer outputImageLayer, Exception exception = null)
        {
            SourceTileLayer = sourceTileLayer;
            OutputImageLayer = outputImageLayer;
            Exception = exception;
        }

        public Exception Exception { get; }
        public ITileLayer SourceTileLayer { get; }
        public IImageLayer OutputImageLayer { get; }
    }

    public class StateChangedEventArgs : EventArgs
    {
        public StateChangedEventArgs(StitchingState state, Exception exception = null)
        {
            State = state;
            Exception = exception;
        }

        public StitchingState State { get; }
        public Exception Exception { get; }
    }

    public class CurrentActivityDescriptionChangedEventArgs : EventArgs
    {
        public CurrentActivityDescriptionChangedEventArgs(string description) { CurrentActivityDescription = description; }
        public string CurrentActivityDescription { get; }
    }

    public class ProgressChangedEventArgs : EventArgs
    {
        public ProgressChangedEventArgs(Percentage progress) { Progress = progress; }
        public Percentage Progress { get; }
    }

    public class StitchingParameters
    {
        public TileLayer TileLayer { get; set; }
        public bool BlendTiles { get; set; }
        public bool NormalizeBrightness { get; set; }
        public int PlaneIndex { get; set; }
        public int TimeFrame { get; set; }
        public bool CropImage { get; set; }
        public string ProjectLocation { get; set; }
        public string TargetFilename { get; set; }
        public string ImageFormat { get; set; }
        public Guid TargetImagePyramidGuid { get; set; }
        public System.Drawing.Rectangle? TileLayerSelection { get; set; }
        public int TargetImagePixelWidth { get; set; }
        public bool ImportPyramidToProject { get; set; }
        public bool Flattened { get; set; }
        public bool WaitForRegistration { get; set; }
        public bool EnableScaleBar { get; set; }
        public System.Drawing.Size? CustomSize { get; set; }
        public bool UseCalculatedPositions { get; set; }
    }
}
