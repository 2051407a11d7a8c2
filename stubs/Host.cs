// Stand-in for the host application (Perseus) that loads the job-queue module: the application with its
// plug-in container, project service and project watcher, and the host services the module asks
// MapsServices for. Creating a PerseusApplication creates and registers all of them.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using Maps.Common.ImageAnalysis;
using Maps.Common.Pyramid;
using Maps.Common.Services;
using Maps.Common.Services.Logging;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs;
using Maps.Plugins.Interfaces.Services.DialogService;
using Maps.Plugins.Interfaces.Services.JobControl;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;

namespace Rendario.Applications.Perseus.Host
{
    /// <summary>The host application: creates and registers its services, plug-ins and devices.</summary>
    public class PerseusApplication : IPerseusApplication
    {
        public PerseusApplication()
        {
            MapsServices.Register<ILoggingService>(new ConsoleLoggingService());
            MapsServices.Register<IProjectService>(ProjectService);
            MapsServices.Register<IApplicationService>(ProjectService);
            MapsServices.Register<IDialogService>(DialogService);
            MapsServices.Register<IDispatcherService>(new DispatcherService());
            MapsServices.Register<IImageDataService>(ImageDataService);
            MapsServices.Register<ISelectionService>(SelectionService);
            MapsServices.Register<IConfigurationProvider>(new ConfigurationProvider());
            MapsServices.Register<ISystemLockService>(SystemLockService);
            MapsServices.Register<IGridDetectionService>(GridDetectionService);
            MapsServices.Register<IHistogramService>(new HistogramService());
            MapsServices.Register(TimeEstimationService);
            MapsServices.Register<IJobControlTimeEstimationContainerService>(TimeEstimationService);
            MapsServices.Register<IJobControlTimeEstimationService>(TimeEstimationService);
            StitchManager = new StitchManager(ProjectService);
            MapsServices.Register<IStitchManager>(StitchManager);
            MapsServices.Register<IFocusStackProcessingService>(new FocusStackProcessingService(ProjectService));
            ProjectWatcher = new ProjectWatcher(ProjectService);
            HolderAcquisition = new HolderAcquisition(Microscope);
            PluginContainer.Register(Microscope);
            PluginContainer.Register(HolderAcquisition, HolderAcquisition.PluginGuid);
            TileAcquisition = new TileAcquisition(Microscope, ProjectService, ImageDataService);
            PluginContainer.Register(TileAcquisition, TileAcquisition.PluginGuid);
            PluginContainer.Register(TileAcquisition.Engine, TileAcquisition.PluginGuid);
        }

        public event EventHandler Closing;

        public ProjectService ProjectService { get; } = new ProjectService();
        public ProjectWatcher ProjectWatcher { get; }
        public PluginContainer PluginContainer { get; } = new PluginContainer();
        public ImagePyramidManagerService ImagePyramidManager { get; } = new ImagePyramidManagerService();
        public IServiceLocator Services { get; } = new ServiceLocator();
        public DialogService DialogService { get; } = new DialogService();
        public ImageDataService ImageDataService { get; } = new ImageDataService();
        public SelectionService SelectionService { get; } = new SelectionService();
        public SystemLockService SystemLockService { get; } = new SystemLockService();
        public GridDetectionService GridDetectionService { get; } = new GridDetectionService();
        public JobTimeEstimationService TimeEstimationService { get; } = new JobTimeEstimationService();
        public StitchManager StitchManager { get; }
        public Microscope Microscope { get; } = new Microscope();
        public HolderAcquisition HolderAcquisition { get; }
        public TileAcquisition TileAcquisition { get; }

        IProjectWatcher IPerseusApplication.ProjectWatcher => ProjectWatcher;
        IPluginContainer IPerseusApplication.PluginContainer => PluginContainer;
        IImagePyramidManager IPerseusApplication.ImagePyramidManager => ImagePyramidManager;

        public void Close() => Closing?.Invoke(this, EventArgs.Empty);
    }

    public class ServiceLocator : IServiceLocator
    {
        public T GetService<T>() => MapsServices.GetService<T>();
    }

    /// <summary>A registry of the loaded plug-ins; the newest of a kind is the current one.</summary>
    public class PluginContainer : IPluginContainer
    {
        private readonly List<(object plugin, Guid pluginGuid)> plugins = new List<(object, Guid)>();

        public void Register(object plugin, Guid pluginGuid = default(Guid))
        {
            lock (plugins)
            {
                plugins.Add((plugin, pluginGuid));
            }
        }

        public IEnumerable<T> GetServices<T>() => Find<T>(entry => true);

        public IEnumerable<T> GetServices<T>(Guid pluginGuid) => Find<T>(entry => entry.pluginGuid == pluginGuid);

        public T GetCurrentService<T>() => GetServices<T>().LastOrDefault();

        private List<T> Find<T>(Func<(object plugin, Guid pluginGuid), bool> condition)
        {
            lock (plugins)
            {
                return plugins.Where(condition).Select(entry => entry.plugin).OfType<T>().ToList();
            }
        }
    }

    public class ProjectService : IProjectService, IApplicationService
    {
        public event EventHandler<CurrentProjectEventArgs> CurrentProjectChanged;
        public event EventHandler<CurrentProjectEventArgs> CurrentProjectChanging;
        public event EventHandler<CurrentProjectEventArgs> CurrentProjectWillBeSaved;

        public PerseusProject CurrentProject { get; private set; }

        IProject IApplicationService.CurrentProject => CurrentProject;

        public void Open(PerseusProject project)
        {
            CurrentProjectChanging?.Invoke(this, new CurrentProjectEventArgs(CurrentProject));
            CurrentProject = project;
            CurrentProjectChanged?.Invoke(this, new CurrentProjectEventArgs(project));
        }

        public void Save() => CurrentProjectWillBeSaved?.Invoke(this, new CurrentProjectEventArgs(CurrentProject));
    }

    /// <summary>Reports the layers entering and leaving the current project's groups, and the changes of its tile layers.</summary>
    public class ProjectWatcher : IProjectWatcher
    {
        private PerseusProject project;

        public ProjectWatcher(ProjectService projectService)
        {
            projectService.CurrentProjectChanged += (o, e) => Watch(e.CurrentProject);
        }

        public event EventHandler<LayerEventArgs> LayerAdded;
        public event EventHandler<LayerEventArgs> LayerRemoved;
        public event EventHandler<TileLayerEventArgs> TileLayerReset;
        public event EventHandler<TileLayerChangedEventArgs> TileLayerChanged;

        /// <summary>The host resets a tile layer to be acquired again.</summary>
        public void ResetTileLayer(TileLayer tileLayer) => TileLayerReset?.Invoke(this, new TileLayerEventArgs(tileLayer));

        private void Watch(PerseusProject newProject)
        {
            if (project != null)
            {
                project.LayerGroups.CollectionChanged -= Groups_CollectionChanged;
                foreach (var group in project.LayerGroups)
                {
                    Unwatch(group);
                }
            }
            project = newProject;
            if (project != null)
            {
                project.LayerGroups.CollectionChanged += Groups_CollectionChanged;
                foreach (var group in project.LayerGroups)
                {
                    Watch(group);
                }
            }
        }

        private void Watch(LayerGroup group)
        {
            group.Layers.CollectionChanged += Layers_CollectionChanged;
            group.Layers.OfType<TileLayer>().ToList().ForEach(layer => layer.PropertyChanged += TileLayer_PropertyChanged);
        }

        private void Unwatch(LayerGroup group)
        {
            group.Layers.CollectionChanged -= Layers_CollectionChanged;
            group.Layers.OfType<TileLayer>().ToList().ForEach(layer => layer.PropertyChanged -= TileLayer_PropertyChanged);
        }

        private void Groups_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            foreach (LayerGroup group in e.OldItems ?? new LayerGroup[0])
            {
                Unwatch(group);
                Removed(group.Layers);
            }
            foreach (LayerGroup group in e.NewItems ?? new LayerGroup[0])
            {
                Watch(group);
                Added(group.Layers);
            }
        }

        private void Layers_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            Removed(e.OldItems?.Cast<Layer>() ?? new Layer[0]);
            Added(e.NewItems?.Cast<Layer>() ?? new Layer[0]);
        }

        private void Added(IEnumerable<Layer> layers)
        {
            foreach (var layer in layers.ToList())
            {
                if (layer is TileLayer tileLayer)
                {
                    tileLayer.PropertyChanged += TileLayer_PropertyChanged;
                }
                LayerAdded?.Invoke(this, new LayerEventArgs(layer));
            }
        }

        private void Removed(IEnumerable<Layer> layers)
        {
            foreach (var layer in layers.ToList())
            {
                layer.PropertyChanged -= TileLayer_PropertyChanged;
                LayerRemoved?.Invoke(this, new LayerEventArgs(layer));
            }
        }

        private void TileLayer_PropertyChanged(object sender, PropertyChangedEventArgs e) =>
            TileLayerChanged?.Invoke(this, new TileLayerChangedEventArgs((TileLayer)sender, e));
    }

    /// <summary>Prints each message and answers with the button the host is set to press: by default the preset's first.</summary>
    public class DialogService : IDialogService
    {
        public MessageDialog.Result? Answer { get; set; }
        public List<string> Messages { get; } = new List<string>();

        public MessageDialog.Result ShowMessage(string title, string message, MessageDialog.ButtonPreset buttons, MessageDialog.DialogIcon icon)
        {
            Console.WriteLine($"[Dialog {icon}] {title}: {message}");
            Messages.Add(message);
            return Answer ?? (buttons == MessageDialog.ButtonPreset.YesNo ? MessageDialog.Result.Yes : MessageDialog.Result.Ok);
        }
    }

    public class DispatcherService : IDispatcherService
    {
        public void Invoke(Action action) => action();
    }

    public class ImageDataService : IImageDataService
    {
        public string GetTileFilename(int row, int column, int plane, int channel, int time, string section, string extension = null) =>
            $"tile_r{row:D3}_c{column:D3}_z{plane:D3}_ch{channel:D2}_t{time:D3}{(section == null ? string.Empty : "_" + section)}{extension ?? ".tif"}";

        public void TileStarted(Guid tileLayerGuid, int row, int column) => Tile(tileLayerGuid, row, column).InProgress = true;

        public void TileAcquired(string imagePath, Guid tileLayerGuid, int row, int column, int plane, int channel, int time, string section, bool isPreview, double? focus)
        {
            var tile = Tile(tileLayerGuid, row, column);
            tile.SetImageFilename(channel, plane, time, imagePath);
            tile.Acquired |= !isPreview;
        }

        public void TileFinished(Guid tileLayerGuid, int row, int column)
        {
            var tile = Tile(tileLayerGuid, row, column);
            tile.InProgress = false;
            tile.Queued = false;
        }

        private static TileData Tile(Guid tileLayerGuid, int row, int column) =>
            ((TileLayer)MapsServices.GetService<IProjectService>().CurrentProject.FindLayer(tileLayerGuid)).Tiles[column, row];
    }

    public class SelectionService : ISelectionService
    {
        public object SelectedLayer { get; private set; }

        public void SelectLayer(ITileLayer tileLayer) => SelectedLayer = tileLayer;

        public void SelectLayer(IImageLayer imageLayer) => SelectedLayer = imageLayer;
    }

    public class ConfigurationProvider : IConfigurationProvider
    {
        public string GetPluginProjectFolder(string projectLocation, Guid pluginGuid) => Path.Combine(projectLocation, "Plugins", pluginGuid.ToString("N"));
    }

    public class SystemLockService : ISystemLockService
    {
        private int locks;

        public bool IsLocked => locks > 0;

        public IDisposable Lock(object owner)
        {
            Interlocked.Increment(ref locks);
            return new Unlock(() => Interlocked.Decrement(ref locks));
        }

        private class Unlock : IDisposable
        {
            private Action release;

            public Unlock(Action release) { this.release = release; }

            public void Dispose()
            {
                release?.Invoke();
                release = null;
            }
        }
    }

    /// <summary>Keeps the grid squares detected per tile layer.</summary>
    public class GridDetectionService : IGridDetectionService
    {
        private readonly ConcurrentDictionary<Guid, List<FovRectangle>> squares = new ConcurrentDictionary<Guid, List<FovRectangle>>();

        public IList<FovRectangle> GetSquares(Guid tileLayerGuid) => squares.TryGetValue(tileLayerGuid, out var list) ? list : new List<FovRectangle>();

        /// <summary>Removes the layer's squares; that step counts as one more of the job's steps.</summary>
        public double ClearSquaresDetected(Guid tileLayerGuid, Action<double, string> progress, double maxProgress)
        {
            if (!squares.TryRemove(tileLayerGuid, out var removed) || removed.Count == 0)
            {
                return maxProgress;
            }
            progress(1 / (maxProgress + 1), $"Removed {removed.Count} earlier grid squares");
            return maxProgress + 1;
        }

        public void AddSquaresDetectedOnLayer(Guid tileLayerGuid, IEnumerable<FovRectangle> detected) =>
            squares.GetOrAdd(tileLayerGuid, guid => new List<FovRectangle>()).AddRange(detected);
    }

    public class HistogramService : IHistogramService
    {
        public void RegisterHistogram(Guid channelGuid, Histogram histogram) { }
    }

    /// <summary>Keeps the time estimate and the remaining time of each job, and the remaining-time flag of each plug-in.</summary>
    public class JobTimeEstimationService : IJobControlTimeEstimationContainerService, IJobControlTimeEstimationService
    {
        private readonly ConcurrentDictionary<Guid, TimeSpan> estimations = new ConcurrentDictionary<Guid, TimeSpan>();
        private readonly ConcurrentDictionary<Guid, TimeSpan> remaining = new ConcurrentDictionary<Guid, TimeSpan>();
        private readonly ConcurrentDictionary<Guid, bool> remainingTimeEstimationEnabled = new ConcurrentDictionary<Guid, bool>();

        public event EventHandler<JobTimeEstimationEventArgs> JobTimeEstimationChanged;

        public void SetJobTimeEstimation(Guid jobGuid, TimeSpan estimation)
        {
            estimations[jobGuid] = estimation;
            JobTimeEstimationChanged?.Invoke(this, new JobTimeEstimationEventArgs(jobGuid));
        }

        public TimeSpan? GetJobTimeEstimation(Guid jobGuid) => estimations.TryGetValue(jobGuid, out var time) ? time : (TimeSpan?)null;

        public void SetRemainingTimeEstimationEnabled(Guid pluginGuid, bool enabled) => remainingTimeEstimationEnabled[pluginGuid] = enabled;

        public bool? GetIsRemainingTimeEstimationEnabledForPlugin(Guid pluginGuid) =>
            remainingTimeEstimationEnabled.TryGetValue(pluginGuid, out var enabled) ? enabled : (bool?)null;

        public void SetTimeRemaining(Guid jobGuid, TimeSpan timeRemaining) => remaining[jobGuid] = timeRemaining;

        public TimeSpan? GetTimeRemaining(Guid jobGuid) => remaining.TryGetValue(jobGuid, out var time) ? time : (TimeSpan?)null;
    }

    /// <summary>The image pyramids of the project's pyramid layers; nothing registers one here, so there are none.</summary>
    public class ImagePyramidManagerService : IImagePyramidManager
    {
        public ImagePyramid Get(Guid layerGuid) => throw new KeyNotFoundException($"No image pyramid for layer {layerGuid}.");

        public ITileImageProvider GetTileImageProvider(Guid layerGuid) => null;

        public PreprocessParameters CreatePreprocessParameters(IList<ChannelDefinition> channels, IList<ChannelGroup> groups, object settings) => new PreprocessParameters(channels);
    }
}
