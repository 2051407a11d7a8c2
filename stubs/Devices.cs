// Stand-ins for the maker's processing engines and the microscope, driven by their input: the stitch
// manager (stitching and tile registration), the focus-stack processing service, the microscope stage,
// the holder acquisition plug-in that "acquires" fiducial images and the tile acquisition plug-in that
// "acquires" tile layers (its job creator, job manager, job and engine).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Maps.Common.PerseusBase;
using Maps.Common.Various;
using Maps.Plugins.Data;
using Maps.Plugins.DataTypes;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;
using Rendario.Imaging;
using Rendario.Imaging.IO;
using Rendario.Types;

namespace Rendario.Applications.Perseus.Host
{
    /// <summary>Stitches a tile layer by placing each acquired tile at its grid position, or at its registered one; registers tile layers.</summary>
    public class StitchManager : IStitchManager
    {
        private readonly ProjectService projectService;
        private readonly ConcurrentDictionary<TileLayer, RegistrationWatcher> registrations = new ConcurrentDictionary<TileLayer, RegistrationWatcher>();
        private volatile bool cancelRequested;

        public StitchManager(ProjectService projectService) { this.projectService = projectService; }

        public event EventHandler<Interfaces.ProgressChangedEventArgs> ProgressChanged;
        public event EventHandler<StitchingCompletedEventArgs> StitchingCompleted;
        public event EventHandler<StateChangedEventArgs> StateChanged;
        public event EventHandler<CurrentActivityDescriptionChangedEventArgs> CurrentActivityDescriptionChanged;

        public void Stitch(StitchingParameters parameters)
        {
            cancelRequested = false;
            var layer = parameters.TileLayer;
            try
            {
                StateChanged?.Invoke(this, new StateChangedEventArgs(StitchingState.Starting));
                StateChanged?.Invoke(this, new StateChangedEventArgs(StitchingState.Running));
                string projectLocation = parameters.ProjectLocation ?? projectService.CurrentProject.FileSystemLocation;
                var positions = parameters.UseCalculatedPositions && registrations.TryGetValue(layer, out var registration) ? registration.Positions : null;
                RawImage output = null;
                int done = 0;
                var step = Point.Empty;
                var origin = Point.Empty;
                Point At(int col, int row) => positions?[col, row] ?? new Point(col * step.X, row * step.Y);
                for (int row = 0; row < layer.Rows; row++)
                {
                    for (int col = 0; col < layer.Columns; col++)
                    {
                        if (cancelRequested)
                        {
                            StateChanged?.Invoke(this, new StateChangedEventArgs(StitchingState.Idle));
                            return;
                        }
                        CurrentActivityDescriptionChanged?.Invoke(this, new CurrentActivityDescriptionChangedEventArgs($"Stitching tile [{col},{row}]"));
                        var tile = layer.Tiles[col, row];
                        if (tile.Acquired)
                        {
                            string file = layer.GetFullTileName(projectLocation, tile.GetImageFilename(0, parameters.PlaneIndex, parameters.TimeFrame));
                            using (var reader = new TiffFileReader(file))
                            using (var image = reader.Read())
                            {
                                if (output == null)
                                {
                                    step = GridStep(layer, image);
                                    var corners = layer.Tiles.Cast<TileData>().Select(t => At(t.Column, t.Row)).ToList();
                                    origin = new Point(corners.Min(p => p.X), corners.Min(p => p.Y));
                                    output = new RawImage(image.Width + corners.Max(p => p.X) - origin.X, image.Height + corners.Max(p => p.Y) - origin.Y, image.BitsPerPixel);
                                }
                                var at = At(col, row);
                                Paste(image, output, at.X - origin.X, at.Y - origin.Y);
                            }
                        }
                        done++;
                        ProgressChanged?.Invoke(this, new Interfaces.ProgressChangedEventArgs(new Percentage(100.0 * done / (layer.Rows * layer.Columns))));
                    }
                }
                if (output == null)
                {
                    throw new InvalidOperationException($"Tile layer '{layer.DisplayName}' has no acquired tiles to stitch.");
                }
                string target = Path.Combine(projectLocation, parameters.TargetFilename);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                TiffFileWriter.Write(target, output);
                var imageLayer = new ImageLayer(projectLocation, parameters.TargetFilename);
                StitchingCompleted?.Invoke(this, new StitchingCompletedEventArgs(layer.CreateAdapter(), new ImageLayerAdapter(imageLayer)));
            }
            catch (Exception exception)
            {
                StitchingCompleted?.Invoke(this, new StitchingCompletedEventArgs(layer.CreateAdapter(), null, exception));
            }
        }

        public void Cancel() => cancelRequested = true;

        public void RegisterTileLayer(TileLayer tileLayer, string projectLocation, int channelIndex, string stitchingProfile) =>
            registrations.GetOrAdd(tileLayer, layer => new RegistrationWatcher(layer)).Request(projectLocation, channelIndex);

        public IRegistrationWatcher CreateRegistrationWatcher(TileLayer tileLayer) => registrations.GetOrAdd(tileLayer, layer => new RegistrationWatcher(layer));

        public void StopRegistration(TileLayer tileLayer)
        {
            if (registrations.TryRemove(tileLayer, out var watcher))
            {
                watcher.Cancel();
            }
        }

        /// <summary>The distance in pixels between neighbouring tiles' grid positions.</summary>
        internal static Point GridStep(TileLayer layer, RawImage image) =>
            new Point((int)Math.Round(image.Width * (1 - layer.OverlapHorizontal.ToDouble())), (int)Math.Round(image.Height * (1 - layer.OverlapVertical.ToDouble())));

        private static void Paste(RawImage tile, RawImage output, int left, int top)
        {
            for (int y = 0; y < tile.Height; y++)
            {
                Array.Copy(tile.Data, y * tile.Width, output.Data, (top + y) * output.Width + left, tile.Width);
            }
        }
    }

    /// <summary>
    /// Registers a tile layer tile by tile on the requested channel: each tile goes to the shift near its grid position
    /// where it differs least (mean absolute difference) from its placed left and upper neighbours in their overlap.
    /// </summary>
    public class RegistrationWatcher : IRegistrationWatcher
    {
        private readonly TileLayer layer;
        private string projectLocation;
        private int channelIndex;

        public RegistrationWatcher(TileLayer layer) { this.layer = layer; }

        public event EventHandler<string> ProgressActivityChanged;
        public event EventHandler<BackgroundProcessProgressChangedEventArgs> ProgressChanged;
        public event EventHandler<BackgroundProcessFinishedEventArgs> Finished;

        public bool Requested { get; private set; }
        public bool Cancelled { get; private set; }

        /// <summary>Each acquired tile's registered position in pixels relative to the first tile, once registered.</summary>
        public Point?[,] Positions { get; private set; }

        public void Request(string projectLocation, int channelIndex)
        {
            this.projectLocation = projectLocation;
            this.channelIndex = channelIndex;
            Requested = true;
        }

        public void Run()
        {
            if (!Requested)
            {
                Finished?.Invoke(this, new BackgroundProcessFinishedEventArgs(new InvalidOperationException($"No registration was requested for '{layer.DisplayName}'.")));
                return;
            }
            int total = layer.Rows * layer.Columns, done = 0;
            var images = new RawImage[layer.Columns, layer.Rows];
            var positions = new Point?[layer.Columns, layer.Rows];
            foreach (var tile in layer.Tiles.Cast<TileData>().OrderBy(tile => tile.Row).ThenBy(tile => tile.Column))
            {
                if (Cancelled)
                {
                    break;
                }
                ProgressActivityChanged?.Invoke(this, $"Registering tile [{tile.Column},{tile.Row}]");
                if (tile.Acquired)
                {
                    using (var reader = new TiffFileReader(layer.GetFullTileName(projectLocation, tile.GetImageFilename(channelIndex, 0, layer.TimeFrames - 1))))
                    {
                        images[tile.Column, tile.Row] = reader.Read();
                    }
                    positions[tile.Column, tile.Row] = Register(images, positions, tile.Column, tile.Row);
                }
                ProgressChanged?.Invoke(this, new BackgroundProcessProgressChangedEventArgs(100 * ++done / total));
            }
            if (!Cancelled)
            {
                Positions = positions;
            }
            Finished?.Invoke(this, new BackgroundProcessFinishedEventArgs());
        }

        public void Cancel() => Cancelled = true;

        /// <summary>Searches shifts of up to 3 pixels (at most half the overlap) around the tile's grid position.</summary>
        private Point Register(RawImage[,] images, Point?[,] positions, int col, int row)
        {
            var image = images[col, row];
            var step = StitchManager.GridStep(layer, image);
            int range = Math.Min(3, Math.Max(image.Width - step.X, image.Height - step.Y) / 2);
            var best = new Point(col * step.X, row * step.Y);
            double bestDifference = double.MaxValue;
            for (int dy = -range; dy <= range; dy++)
            {
                for (int dx = -range; dx <= range; dx++)
                {
                    int x = col * step.X + dx, y = row * step.Y + dy;
                    long sum = 0, count = 0;
                    foreach (var (c, r) in new[] { (col - 1, row), (col, row - 1) })
                    {
                        var other = c < 0 || r < 0 ? null : images[c, r];
                        if (other == null)
                        {
                            continue;
                        }
                        var at = positions[c, r].Value;
                        for (int py = Math.Max(y, at.Y); py < Math.Min(y + image.Height, at.Y + other.Height); py++)
                        {
                            for (int px = Math.Max(x, at.X); px < Math.Min(x + image.Width, at.X + other.Width); px++)
                            {
                                sum += Math.Abs(image[px - x, py - y] - other[px - at.X, py - at.Y]);
                                count++;
                            }
                        }
                    }
                    if (count > 0 && (double)sum / count < bestDifference)
                    {
                        bestDifference = (double)sum / count;
                        best = new Point(x, y);
                    }
                }
            }
            return best;
        }
    }

    /// <summary>Merges a focus stack: per pixel, the plane with the largest local contrast.</summary>
    public class FocusStackProcessingService : IFocusStackProcessingService
    {
        private readonly ProjectService projectService;

        public FocusStackProcessingService(ProjectService projectService) { this.projectService = projectService; }

        /// <summary>Adds a one-plane copy of the layer to the project's current group.</summary>
        public ITileLayer CreateMergedLayer(ITileLayer tileLayer)
        {
            var project = projectService.CurrentProject;
            var merged = tileLayer.GetTileLayerForAdapter().Copy(true, true, true);
            merged.DisplayName += " merged";
            merged.Planes = 1;
            merged.IsGeneratedLayer = true;
            project.AssignUniqueLayerName(project.GetCurrentLayerGroup(), merged, true);
            project.GetCurrentLayerGroup().Layers.Add(merged);
            return merged.CreateAdapter();
        }

        public void ProcessFocusStack(ITileLayer tileLayer, int channel, ITile tile, string path)
        {
            var layer = tileLayer.GetTileLayerForAdapter();
            var data = layer.Tiles[tile.Column, tile.Row];
            var planes = Enumerable.Range(0, layer.Planes).Select(plane =>
            {
                using (var reader = new TiffFileReader(layer.GetFullTileName(projectService.CurrentProject.FileSystemLocation, data.GetImageFilename(channel, plane, layer.TimeFrames - 1))))
                {
                    return reader.Read();
                }
            }).ToList();
            var merged = new RawImage(planes[0].Width, planes[0].Height, planes[0].BitsPerPixel);
            for (int y = 0; y < merged.Height; y++)
            {
                for (int x = 0; x < merged.Width; x++)
                {
                    merged[x, y] = planes.OrderByDescending(plane => LocalContrast(plane, x, y)).First()[x, y];
                }
            }
            TiffFileWriter.Write(path, merged);
        }

        /// <summary>The summed difference of the pixel to its eight neighbours.</summary>
        private static int LocalContrast(RawImage image, int x, int y)
        {
            int contrast = 0;
            for (int ny = Math.Max(0, y - 1); ny <= Math.Min(image.Height - 1, y + 1); ny++)
            {
                for (int nx = Math.Max(0, x - 1); nx <= Math.Min(image.Width - 1, x + 1); nx++)
                {
                    contrast += Math.Abs(image[nx, ny] - image[x, y]);
                }
            }
            return contrast;
        }
    }

    /// <summary>The microscope's stage.</summary>
    public class Microscope : IMicroscopeManager
    {
        public bool CanRotateStage { get; set; }

        /// <summary>Whether the microscope can acquire; the tile acquisition engine asks for it before it starts.</summary>
        public bool Ready { get; set; } = true;

        /// <summary>The size of one camera pixel on the stage, in meters.</summary>
        public double PixelSize { get; set; } = 1e-6;

        public StagePositionValue CurrentStagePosition { get; private set; } =
            new StagePositionValue { X = new LengthValue(0), Y = new LengthValue(0), R = new AngleValue(0) };

        public void MoveTo(double x, double y) =>
            CurrentStagePosition = new StagePositionValue { X = new LengthValue(x), Y = new LengthValue(y), R = CurrentStagePosition.R };
    }

    public class FiducialAcquisitionInfo : IFiducialAcquisitionInfo
    {
        public string FilePath { get; set; }
        public SizeLengthValue FOV { get; set; }
        public StagePositionValue StagePosition { get; set; }
    }

    /// <summary>
    /// The holder acquisition plug-in: its camera image shows the fiducial's reference image where the fiducial
    /// really lies, that is, shifted from where it is expected by <see cref="FiducialOffset"/> (pixels).
    /// </summary>
    public class HolderAcquisition : IHolderAcquisition
    {
        private readonly Microscope microscope;
        private readonly List<FiducialInfo> acquired = new List<FiducialInfo>();

        public HolderAcquisition(Microscope microscope) { this.microscope = microscope; }

        public event EventHandler<EventArgs<string>> CurrentActivityChanged;

        public Guid PluginGuid { get; } = Guid.NewGuid();
        public bool CanAlign => true;
        public Point FiducialOffset { get; set; }

        public void OnStartHolderWork(IHolderInfo holder, object holderDefinition, object localCalibration, bool calibrate, object lockObject)
        {
            acquired.Clear();
            CurrentActivityChanged?.Invoke(this, new EventArgs<string>("Starting holder work"));
        }

        /// <summary>The calibration found: each located fiducial's offset.</summary>
        public object OnFinishHolderWork(IHolderInfo holder, object lockObject) =>
            acquired.Where(fiducial => fiducial.Located).Distinct().ToDictionary(fiducial => fiducial.Name, fiducial => fiducial.TargetLocationOffset.Value);

        public void PrepareFiducialAcquisition(IHolderInfo holder, IFiducialInfo fiducial, Position position, object definedParameters, object calibratedParameters, bool moveStage, bool setParameters, object lockObject)
        {
            if (moveStage)
            {
                microscope.MoveTo(position.X?.Meters ?? microscope.CurrentStagePosition.X.Value.Meters, position.Y?.Meters ?? microscope.CurrentStagePosition.Y.Value.Meters);
            }
        }

        /// <summary>Writes the camera image, twice the reference's size, to a temporary file.</summary>
        public IFiducialAcquisitionInfo AcquireFiducialImage(IHolderInfo holder, IFiducialInfo fiducial, object lockObject)
        {
            var info = (FiducialInfo)fiducial;
            acquired.Add(info);
            CurrentActivityChanged?.Invoke(this, new EventArgs<string>("Acquiring " + info.Name));
            var stage = microscope.CurrentStagePosition;
            using (var reference = info.GetReferenceImage())
            {
                var image = new RawImage(2 * reference.Width, 2 * reference.Height, reference.BitsPerPixel);
                int left = reference.Width / 2 + FiducialOffset.X + (int)Math.Round((info.ExpectedLocation.X.RawValue - stage.X.Value.Meters) / microscope.PixelSize);
                int top = reference.Height / 2 + FiducialOffset.Y + (int)Math.Round((info.ExpectedLocation.Y.RawValue - stage.Y.Value.Meters) / microscope.PixelSize);
                for (int y = Math.Max(0, top); y < Math.Min(image.Height, top + reference.Height); y++)
                {
                    for (int x = Math.Max(0, left); x < Math.Min(image.Width, left + reference.Width); x++)
                    {
                        image[x, y] = reference[x - left, y - top];
                    }
                }
                string file = Path.Combine(Path.GetTempPath(), $"fiducial-{Guid.NewGuid():N}.tif");
                TiffFileWriter.Write(file, image);
                return new FiducialAcquisitionInfo
                {
                    FilePath = file,
                    FOV = new SizeLengthValue { Width = new LengthValue(image.Width * microscope.PixelSize) },
                    StagePosition = stage
                };
            }
        }

        public string GetPrepareDialogText(IHolderInfo holder, IFiducialInfo fiducial) => $"Prepare the acquisition of fiducial {((FiducialInfo)fiducial).Name}.";

        public string GetFailedDialogText(IHolderInfo holder, IFiducialInfo fiducial) => $"Fiducial {((FiducialInfo)fiducial).Name} was not found. Adjust the stage and retry.";
    }

    /// <summary>
    /// The tile acquisition plug-in: wants a job for each of its tile layers while some tiles are not acquired,
    /// keeps the jobs saved with the project, and acquires them through its engine.
    /// </summary>
    public class TileAcquisition : ITileLayerJobCreator, IJobManager
    {
        private readonly ProjectService projectService;
        private readonly Dictionary<Guid, TileAcquisitionJob> saved = new Dictionary<Guid, TileAcquisitionJob>();

        public TileAcquisition(Microscope microscope, ProjectService projectService, ImageDataService imageDataService)
        {
            this.projectService = projectService;
            Engine = new TileAcquisitionJobEngine(microscope, projectService, imageDataService, this);
        }

        public Guid PluginGuid { get; } = Guid.NewGuid();
        public TileAcquisitionJobEngine Engine { get; }

        /// <summary>The width and height of an acquired image, in pixels.</summary>
        public int ImageSize { get; set; } = 32;

        public bool CanServe(ITileLayer tileLayer) => tileLayer.PluginGuid == PluginGuid;

        public bool ShouldCreateJobForTileLayer(ITileLayer tileLayer) => !tileLayer.GetTileLayerForAdapter().AllTilesAreAcquired;

        public IJob CreateJobForTileLayer(ITileLayer tileLayer) =>
            Queue(new TileAcquisitionJob { PluginGuid = PluginGuid, DisplayName = "Acquire " + tileLayer.DisplayName, ImageBytes = (long)ImageSize * ImageSize }, tileLayer.GetTileLayerForAdapter());

        public bool CanServe(IJob job) => job is TileAcquisitionJob && job.PluginGuid == PluginGuid;

        public void SaveJob(IJob job) => saved[job.Guid] = (TileAcquisitionJob)job;

        /// <summary>The saved job, on its layer in the current project; null when it was not saved or its layer is not there.</summary>
        public IJob LoadJob(Guid jobGuid) =>
            saved.TryGetValue(jobGuid, out var job) && projectService.CurrentProject.FindLayer(job.TileLayerGuid) is TileLayer layer ? Queue(job, layer) : null;

        public void RemoveJob(IJob job) => saved.Remove(job.Guid);

        /// <summary>Releases the tiles the job holds queued.</summary>
        public void DisposeJob(IJob job)
        {
            foreach (var tile in ((TileAcquisitionJob)job).TileLayer.Tiles.Cast<TileData>().Where(tile => !tile.InProgress))
            {
                tile.Queued = false;
            }
        }

        /// <summary>Puts the job on the layer and marks the tiles it will acquire as queued.</summary>
        private static IJob Queue(TileAcquisitionJob job, TileLayer layer)
        {
            job.TileLayer = layer;
            foreach (var tile in layer.Tiles.Cast<TileData>().Where(tile => !tile.Acquired))
            {
                tile.Queued = true;
            }
            return job;
        }
    }

    /// <summary>The tile acquisition plug-in's job: the tiles of one tile layer that are not acquired yet.</summary>
    public class TileAcquisitionJob : Job, ISingleAcquisitionJob, IPersistableJob
    {
        public TileLayer TileLayer { get; set; }
        public override bool UsesMicroscope => true;
        public Guid TileLayerGuid => TileLayer.Guid;

        /// <summary>The bytes of one image at the plug-in's image size.</summary>
        internal long ImageBytes { get; set; }

        protected override TileLayer Layer => TileLayer;
        protected override int Steps => TileLayer.Tiles.Cast<TileData>().Count(tile => !tile.Acquired);
        protected override long UnmeasuredTileBytes => ImageBytes;

        public bool Contains(Guid layerGuid) => TileLayerGuid == layerGuid;

        public bool ContainsAnotherLayerExcept(Guid layerGuid) => TileLayerGuid != layerGuid;
    }

    /// <summary>
    /// The tile acquisition plug-in's engine: on a worker, for each tile not yet acquired, moves the stage to it,
    /// writes its image (made from the tile's position) and reports it to the image data service.
    /// </summary>
    public class TileAcquisitionJobEngine : IJobEngine
    {
        private readonly Microscope microscope;
        private readonly ProjectService projectService;
        private readonly ImageDataService imageDataService;
        private readonly TileAcquisition plugin;
        private volatile bool stopRequested;
        private JobState state = JobState.Idle;

        public TileAcquisitionJobEngine(Microscope microscope, ProjectService projectService, ImageDataService imageDataService, TileAcquisition plugin)
        {
            this.microscope = microscope;
            this.projectService = projectService;
            this.imageDataService = imageDataService;
            this.plugin = plugin;
        }

        public event EventHandler CanStartChanged;
        public event EventHandler StateChanged;
        public event EventHandler ProgressChanged;
        public event EventHandler Stopped;
        public event EventHandler Completed;
        public event EventHandler CurrentActivityDescriptionChanged;
        public event EventHandler<WarningEventArgs> Warning;
        public event EventHandler<JobErrorEventArgs> Error;

        public Guid EngineGuid { get; } = Guid.NewGuid();
        public bool UsesMicroscope => true;
        public IJob CurrentJob { get; private set; }
        public bool CanStart => true;
        public bool SupportsStop => true;
        public double Progress { get; private set; }
        public string CurrentActivityDescription { get; private set; }

        public JobState State
        {
            get => state;
            private set
            {
                state = value;
                StateChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public bool CanServeJob(IJob job) => job is TileAcquisitionJob;

        public bool CheckPrerequisites(IJob job, out Tuple<string, Func<bool>> errorTuple)
        {
            errorTuple = microscope.Ready ? null : Tuple.Create("The microscope is not ready.", new Func<bool>(() => microscope.Ready = true));
            return microscope.Ready;
        }

        public void Start(IJob job)
        {
            var acquisitionJob = (TileAcquisitionJob)job;
            CurrentJob = job;
            stopRequested = false;
            Progress = 0;
            acquisitionJob.JobState = JobState.Running;
            State = JobState.Starting;
            System.Threading.ThreadPool.QueueUserWorkItem(o => Acquire(acquisitionJob));
        }

        public void Stop() => stopRequested = true;

        private void Acquire(TileAcquisitionJob job)
        {
            State = JobState.Running;
            var layer = job.TileLayer;
            var tiles = layer.Tiles.Cast<TileData>().Where(tile => !tile.Acquired).OrderBy(tile => tile.Row).ThenBy(tile => tile.Column).ToList();
            try
            {
                for (int index = 0; index < tiles.Count; index++)
                {
                    if (stopRequested)
                    {
                        End(job, JobState.Idle, () => Stopped?.Invoke(this, EventArgs.Empty));
                        return;
                    }
                    var tile = tiles[index];
                    CurrentActivityDescription = $"Acquiring tile [{tile.Column},{tile.Row}]";
                    CurrentActivityDescriptionChanged?.Invoke(this, EventArgs.Empty);
                    microscope.MoveTo((layer.StagePosition?.X ?? 0) + tile.Column * layer.TileHfw.GetValue(LinearUnit.Meters) * (1 - layer.OverlapHorizontal.ToDouble()),
                        (layer.StagePosition?.Y ?? 0) + tile.Row * layer.TileVfw.GetValue(LinearUnit.Meters) * (1 - layer.OverlapVertical.ToDouble()));
                    imageDataService.TileStarted(layer.Guid, tile.Row, tile.Column);
                    string name = imageDataService.GetTileFilename(tile.Row, tile.Column, 0, 0, 0, null);
                    var image = new RawImage(plugin.ImageSize, plugin.ImageSize, 8);
                    for (int i = 0; i < image.Data.Length; i++)
                    {
                        image.Data[i] = (ushort)((40 * tile.Row + 20 * tile.Column + i % plugin.ImageSize + i / plugin.ImageSize) % 256);
                    }
                    TiffFileWriter.Write(layer.GetFullTileName(projectService.CurrentProject.FileSystemLocation, name), image);
                    imageDataService.TileAcquired(name, layer.Guid, tile.Row, tile.Column, 0, 0, 0, null, false, null);
                    imageDataService.TileFinished(layer.Guid, tile.Row, tile.Column);
                    Progress = (double)(index + 1) / tiles.Count;
                    ProgressChanged?.Invoke(this, EventArgs.Empty);
                }
                End(job, JobState.Completed, () => Completed?.Invoke(this, EventArgs.Empty));
            }
            catch (Exception exception)
            {
                End(job, JobState.Idle, () => Error?.Invoke(this, new JobErrorEventArgs(exception)));
            }
        }

        private void End(TileAcquisitionJob job, JobState jobState, Action raise)
        {
            State = JobState.Idle;
            job.JobState = jobState;
            raise();
        }
    }
}
