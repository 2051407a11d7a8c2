using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Threading;
using Rendario.Applications.Common.PerseusBase.Types;
using Rendario.Applications.Common.Tasks;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.JobDirector.Helpers;
using Rendario.Applications.Perseus.JobDirector.Properties;
using Rendario.Applications.Perseus.Project;
using Rendario.Imaging;
using Rendario.Imaging.IO;
using Rendario.SharedObjects;
using Rendario.Types;
using Maps.Common.PerseusBase;
using Maps.Common.Utils;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;

namespace Rendario.Applications.Perseus.JobDirector
{
    /// <summary>
    /// Detects grid squares on every acquired tile of a layer on a thread-pool thread. It saves the
    /// squares and raises the end events through the dispatcher captured at construction.
    /// </summary>
    public class GridDetectionJobEngine : IJobEngine
    {
        public event EventHandler CurrentActivityDescriptionChanged;

        private static readonly Guid engineGuid = new Guid("{467AF386-2CCC-40BE-A7A6-B8349799F9F2}");
        private readonly IGridDetectionService gridDetectionService;
        private readonly IApplicationService applicationService;
        /// <summary>
        /// This captures the dispatcher of the constructing thread. Saving squares and raising
        /// Completed or Stopped are marshalled onto that thread.
        /// </summary>
        private readonly Dispatcher mainThreadDispatcher = Dispatcher.CurrentDispatcher;
        private JobState jobState;
        private string currentActivityDescription = string.Empty;
        private double progress;

        internal GridDetectionJob CurrentGridDetectionJob => CurrentJob as GridDetectionJob;
        public Guid EngineGuid => engineGuid;
        public bool UsesMicroscope => false;
        public IJob CurrentJob { get; private set; }
        public bool SupportsStop => true;
        public event EventHandler CanStartChanged;
        public bool CanStart => true;

        public JobState State
        {
            get { return jobState; }
            private set
            {
                if (value != jobState)
                {
                    jobState = value;
                    // This writes through to the job, so CurrentJob must be set before State
                    // changes; Start assigns it first.
                    CurrentGridDetectionJob.JobState = value;
                    StateChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        public event EventHandler StateChanged;

        /// <summary>
        /// Current activity description
        /// </summary>
        public string CurrentActivityDescription
        {
            get { return currentActivityDescription; }
            private set
            {
                if (currentActivityDescription != value)
                {
                    currentActivityDescription = value;
                    OnCurrentActivityDescriptionChanged();
                }
            }
        }

        /// <summary>
        /// Work done so far
        /// </summary>
        public double Progress
        {
            get { return progress; }
            set
            {
                if (Math.Abs(progress - value) > Double.Epsilon)
                {
                    progress = value;
                    CurrentGridDetectionJob.Progress = progress;
                    ProgressChanged?.Invoke(this, new EventArgs());
                }
            }
        }

        public event EventHandler ProgressChanged;
        public event EventHandler Completed;
        public event EventHandler Stopped;
        public event EventHandler<WarningEventArgs> Warning;
        public event EventHandler<JobErrorEventArgs> Error;

        public GridDetectionJobEngine(IApplicationService applicationService, IGridDetectionService gridDetectionService)
        {
            this.applicationService = applicationService;
            this.gridDetectionService = gridDetectionService;
        }

        public bool CanServeJob(IJob job)
        {
            return job is GridDetectionJob;
        }

        public bool CheckPrerequisites(IJob job, out Tuple<string, Func<bool>> tupleCallback)
        {
            tupleCallback = null;
            return job is GridDetectionJob;
        }

        public void Start(IJob job)
        {
            if (!(job is GridDetectionJob))
                throw new NotSupportedException("Wrong job type given");

            CurrentJob = job;
            // Progress and State both write to CurrentGridDetectionJob, so they must follow the
            // CurrentJob assignment.
            Progress = 0;
            CurrentActivityDescription = "Initializing...";
            State = JobState.Starting;

            ThreadPool.QueueUserWorkItem((o) => { StartInternal(); });
        }

        public void Stop()
        {
            if (State != JobState.Running)
                throw new InvalidOperationException("Can only stop when running or paused.");

            State = JobState.Stopping;
        }

        private void StartInternal()
        {
            try
            {
                var gdJob = (GridDetectionJob)CurrentJob;
                if (gdJob.TileLayer != null)
                {
                    // Tile count, used as the initial progress denominator. The service returns
                    // the value to use from then on.
                    double maxValue = gdJob.TileLayer.Rows * gdJob.TileLayer.Columns;
                    State = JobState.Running;
                    maxValue = gridDetectionService.ClearSquaresDetected(gdJob.TileLayer.Guid, UpdateProgress, maxValue);

                    // grid detection can stop due to user request
                    if (State == JobState.Stopping)
                    {
                        OnStopped();
                        return;
                    }
                    else
                    {
                        int countSpace;
                        double sumSpace;
                        // The current Progress is passed in as the base, so per-tile progress
                        // continues from where clearing left off.
                        var tileSquareDetected = DetectSquaresOnLayer(gdJob.TileLayer, Progress, maxValue, gdJob.DetectionChannelIndex, out countSpace, out sumSpace);

                        if (tileSquareDetected.Count >= 0)
                        {
                            // The mean spacing over all tiles with a detected grid is passed to
                            // the filter.
                            GridDetectionHelper.Filter(tileSquareDetected, sumSpace / countSpace);

                            CurrentActivityDescription = "Saving grid data...";

                            // This query is lazy. Any() enumerates it here, and it is enumerated
                            // again on the dispatcher thread when the service reads it.
                            var detectGridFovs = tileSquareDetected.SelectMany(x => x.Value);

                            if (detectGridFovs.Any())
                            {
                                // This is queued before OnCompleted at the same priority, so the
                                // squares are added before Completed is raised.
                                mainThreadDispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                                {
                                    gridDetectionService.AddSquaresDetectedOnLayer(gdJob.TileLayer.Guid, detectGridFovs);
                                }));
                            }
                            else
                            {
                                OnWarning("No grid found. Please make sure that at least one tile contains at least 4 grid squares.");
                            }
                        }
                    }

                    // Completed is raised even when no squares were found; that case only adds a
                    // warning.
                    OnCompleted();
                }
                else
                {
                    // On this path only Error is raised; neither Completed nor Stopped follows.
                    OnError(new Exception("Error encountered during grid detection: No tile layer was given for detection"));
                }
            }
            catch (Exception e)
            {
                OnError(new JobExecutionException(e, true, e.Message));
            }
        }

        private void UpdateProgress(double valueProgress, string descriptionProgress)
        {
            CurrentActivityDescription = descriptionProgress;
            Progress = valueProgress;
        }

        /// <summary>
        /// Each tile, acquired or not, adds 1/nbMaxProgress to previousProgress. For example, a
        /// base of 0.5 with 20 tiles reaches 0.7 after 4 tiles. A stop returns the squares found so
        /// far.
        /// </summary>
        private Dictionary<TileData, List<FovRectangle>> DetectSquaresOnLayer(TileLayer layer, double previousProgress, double nbMaxProgress,
            int channelIndex, out int spacingValuesFound, out double sumSpacing)
        {
            int nbTileProcessed = 0;
            spacingValuesFound = 0;
            sumSpacing = 0;

            var tileSquares = new Dictionary<TileData, List<FovRectangle>>();

            CurrentActivityDescription = "Detecting grid...";

            // The channel index is validated before any tile is read.
            if (layer.ChannelDefinitions.Count <= channelIndex || channelIndex < 0)
            {
                var message = "Incorrect channel index defined to run grid detection on TileLayer "
                              + CurrentGridDetectionJob.TileLayer.DisplayName + ".";

                Log.Error(message);
                throw new IndexOutOfRangeException(message);
            }

            for (int row = 0; row < layer.Rows && State != JobState.Stopping; row++)
            {
                for (int col = 0; col < layer.Columns && State != JobState.Stopping; col++)
                {
                    if (layer.Tiles[col, row].Acquired)
                    {
                        // Uses the layer's display plane and its last time frame.
                        var fileName = layer.Tiles[col, row].GetImageFilename(channelIndex, layer.DisplayPlane, layer.TimeFrames - 1);
                        var sourcePath = Path.Combine(layer.GetTilesLocation(applicationService.CurrentProject.FileSystemLocation), fileName);

                        if (File.Exists(sourcePath))
                        {
                            CurrentActivityDescription = string.Format("Detecting grid on tile [{0},{1}]", col, row);
                            var result = DetectSquaresOnTile(layer, row, col, sourcePath);

                            // Null SquareFovs means detection failed or no grid was found. Such
                            // tiles add nothing to the spacing sum or count.
                            if (result.SquareFovs != null)
                            {
                                CurrentActivityDescription = string.Format("Processing detected grid on tile [{0},{1}]", col, row);

                                GridDetectionHelper.PopulateSquaresWithOverlap(layer, row, col, result, tileSquares);

                                sumSpacing += result.AverageSquareSpacing;
                                spacingValuesFound++;
                            }
                        }
                        else
                        {
                            // A missing file raises Error, but the loop continues with the next
                            // tile.
                            OnError(
                                new JobExecutionException(
                                    new FileNotFoundException(string.Format("File {0} does not exist for acquired tile [{1},{2}]", sourcePath,
                                        col, row)), true));
                        }
                    }

                    nbTileProcessed++;
                    Progress = previousProgress + nbTileProcessed / nbMaxProgress;
                }
            }


            return tileSquares;
        }

        /// <summary>
        /// Converts the tile to 8-bit grayscale before detection. A failing task is logged and
        /// gives an empty result instead of throwing.
        /// </summary>
        private TileGridDetectionResult DetectSquaresOnTile(TileLayer tileLayer, int row, int column, string sourcePath)
        {
            if (!File.Exists(sourcePath))
                throw new InvalidOperationException("Image path is incorrect, please provide a valid image path.");

            var image = GetImage(sourcePath);

            if (image == null)
                throw new InvalidOperationException("Image path is incorrect, please provide a valid image path.");

            image = ImageUtilities.To8BitGrayscale(image);

            var task = new FindGridSquaresTask
            {
                Image = new MicroscopeImage(image)
            };

            try
            {
                task.Execute();
            }
            catch (Exception)
            {
                Log.Warning(
                    $"Cannot process square detection on {tileLayer.DisplayName}:{row};{column}");
                return new TileGridDetectionResult(null, 0);
            }

            if (task.Grid != null)
            {
                var nodes = task.Grid.CreateNodeList();

                IList<FovRectangle> squareFovs = new List<FovRectangle>();

                if (task.Grid != null)
                {
                    for (int index = 0; index < nodes.Count; index++)
                    {
                        var node = new GridNode(nodes.Item(index));

                        if (node.NodeType == GridNodeTypeEnum.NodeTypeSquareCenter)
                        {
                            squareFovs.Add(GridDetectionHelper.CreateSquareFov(tileLayer, row, column, nodes.ImageROI, node));
                        }
                    }
                }

                var point = GridDetectionHelper.GetPointInTileCoord(tileLayer, nodes.ImageROI, task.Grid.Properties.Spacing);

                // Geometric mean of the X and Y spacing in meters; for example 4e-5 and 9e-5 give
                // 6e-5.
                var averageSquareSpacing = Math.Sqrt(point.X.GetValue(LinearUnit.Meters) * point.Y.GetValue(LinearUnit.Meters));

                return new TileGridDetectionResult(squareFovs, averageSquareSpacing);
            }

            return new TileGridDetectionResult(null, 0);
        }

        private RawImage GetImage(string filePath)
        {
            // The extension match ignores case, and ".tiff" also matches. Any other extension
            // returns null, and the caller throws on that.
            if (Path.GetExtension(filePath).ToLower().StartsWith(".tif"))
            {
                using (var reader = new TiffFileReader(filePath))
                    return reader.Read();
            }

            return null;
        }

        private void OnCurrentActivityDescriptionChanged()
        {
            CurrentActivityDescriptionChanged?.Invoke(this, EventArgs.Empty);
        }

        private void OnCompleted()
        {
            mainThreadDispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                // The state change and Completed both run on the dispatcher thread.
                State = JobState.Idle;
                CurrentGridDetectionJob.JobState = JobState.Completed;
                Log.Info("TileLayer " + CurrentGridDetectionJob.TileLayer.DisplayName + " grid squares detection finished");
                Completed?.Invoke(this, EventArgs.Empty);
            }));
        }

        private void OnStopped()
        {
            mainThreadDispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                State = JobState.Idle;
                Log.Info("TileLayer " + CurrentGridDetectionJob.TileLayer.DisplayName + " grid squares detection stopped");
                Stopped?.Invoke(this, EventArgs.Empty);
            }));
        }

        private void OnWarning(string warningMessage)
        {
            Warning?.Invoke(this, new WarningEventArgs(warningMessage));
            Log.Warning(warningMessage);
        }

        private void OnError(Exception ex)
        {
            // TileLayer may be null here, because this is also called when no layer was given.
            var exceptionMessage = "It was not possible to detect squares for layer '" + CurrentGridDetectionJob.TileLayer?.DisplayName + "'.";
            Error?.Invoke(this, new JobErrorEventArgs(new Exception(exceptionMessage, ex)));
        }
    }
}
