/*
 * Runs a stitch job by handing a parameter set to the stitch manager and mirroring the manager's
 * events into job state, progress, activity text and completion. The constructor subscribes to the
 * manager's progress, state, activity and completion events for the engine's lifetime. Start
 * copies the job's settings into StitchingParameters and calls Stitch on a thread-pool thread, and
 * Stop marks the job Stopping and cancels on another pool thread. Manager state changes move the
 * job to Running, to Idle with Stopped after a requested stop, or to Idle with an error. A
 * completion for the current tile layer notifies the stitching notification service and raises
 * Completed, without any dispatcher involved.
 */
namespace Rendario.Applications.Perseus.JobDirector
{
    using System;
    using System.Threading;

    using Rendario.Applications.Perseus.Interfaces;
    using Rendario.Applications.Perseus.JobDirector.Properties;
    using Rendario.Applications.Perseus.Project;

    using Maps.Common.PerseusBase;
    using Maps.Plugins.Data;
    using Maps.Plugins.Interfaces;

    public class StitchJobEngine : IJobEngine
    {
        private static readonly Guid engineGuid = new Guid("{54A7C77C-ABB7-4DE6-8CB0-996139857F3C}");
        private readonly IStitchManager stitchManager;
        private readonly ICoreStitchingNotificationService coreStitchingNotificationService;
        private JobState jobState;
        private string currentActivityDescription = string.Empty;

        /// <summary>
        /// Handlers are attached once here and never detached, so every manager event reaches this
        /// engine, including ones raised while it has no job running.
        /// </summary>
        public StitchJobEngine(IStitchManager stitchManager, ICoreStitchingNotificationService coreStitchingNotificationService)
        {
            this.stitchManager = stitchManager;
            this.coreStitchingNotificationService = coreStitchingNotificationService;

            // UI updates
            this.stitchManager.ProgressChanged += this.stitchManager_ProgressChanged;
            this.stitchManager.StitchingCompleted += this.StitchManagerOnStitchingCompleted;
            this.stitchManager.StateChanged += this.stitchManager_StateChanged;
            this.stitchManager.CurrentActivityDescriptionChanged += this.stitchManager_CurrentActivityDescriptionChanged;
        }

        /// <summary>
        /// An exception resets state and progress and reports the error; otherwise completion is
        /// raised only when the event's source tile layer equals an adapter built from the current
        /// job's tile layer, so a completion for another layer just returns the engine to Idle.
        /// </summary>
        private void StitchManagerOnStitchingCompleted(object sender, StitchingCompletedEventArgs e)
        {
            if (e.Exception != null)
            {
                this.State = JobState.Idle;
                this.Progress = 0;
                this.OnError(e.Exception);
            }
            else
            {
                this.State = JobState.Idle;
                var sourceTileLayer = Adapters.CreateAdapter(this.CurrentStitchJob.TileLayer);
                if (Equals(e.SourceTileLayer, sourceTileLayer))
                {
                    this.OnCompleted(e.OutputImageLayer);
                }
            }
        }

        private void stitchManager_CurrentActivityDescriptionChanged(
            object sender,
            CurrentActivityDescriptionChangedEventArgs e)
        {
            this.CurrentActivityDescription = e.CurrentActivityDescription;
        }

        /// <summary>
        /// Idle after a requested stop finishes the stop, Error resets progress and reports, and
        /// Starting, Running, Merging or Flattening count as Running; any other combination, such
        /// as Idle with no pending stop, changes nothing.
        /// </summary>
        private void stitchManager_StateChanged(object sender, StateChangedEventArgs e)
        {
            if (e.State == StitchingState.Idle && this.State == JobState.Stopping)
            {
                this.State = JobState.Idle;
                this.OnStopped();
            }
            else if (e.State == StitchingState.Error)
            {
                this.State = JobState.Idle;
                this.Progress = 0;
                this.OnError(e.Exception);
            }
            else if (e.State == StitchingState.Running || e.State == StitchingState.Merging || e.State == StitchingState.Flattening || e.State == StitchingState.Starting)
            {
                this.State = JobState.Running;
            }
        }

        /// <summary>
        /// Share of the bar kept for the end: manager progress fills only the first 95 percent, and
        /// OnCompleted sets the final value of 1.
        /// </summary>
        private readonly double postProcessingProgressPercentage = 0.05;

        private void stitchManager_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // Example: RawValue 50 gives 50 / 100 * 0.95 = 0.475, and 100 gives 0.95.
            this.Progress = e.Progress.RawValue / 100d * (1d - this.postProcessingProgressPercentage);
        }

        public bool CanServeJob(IJob job)
        {
            return job is StitchJob;
        }

        /// <summary>
        /// No further prerequisites; only the job type is checked and no error tuple is returned.
        /// </summary>
        public bool CheckPrerequisites(IJob job, out Tuple<string, Func<bool>> errorTuple)
        {
            errorTuple = null;
            return this.CanServeJob(job);
        }

        public IJob CurrentJob { get; private set; }

        private StitchJob CurrentStitchJob => this.CurrentJob as StitchJob;

        public bool CanStart => true;

        public event EventHandler CanStartChanged;

        public void OnCanStartChanged()
        {
            this.CanStartChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Prepares state on the caller's thread, then stitches in the background. ProgressChanged
        /// is raised explicitly because the setter stays silent when progress is already 0.
        /// </summary>
        public void Start(IJob job)
        {
            if (!(job is StitchJob))
            {
                throw new NotSupportedException("Wrong job type given");
            }

            this.CurrentJob = job;
            this.Progress = 0;
            this.OnProgressChanged();
            this.CurrentActivityDescription = "Initializing...";
            this.State = JobState.Transition;

            StitchJob stitchJob = (StitchJob)job;
            // Values are read from the job now, before the work is queued, and the background call
            // uses this parameter object.
            var stitchingParameters = new StitchingParameters
                                          {
                                              BlendTiles = stitchJob.BlendTiles,
                                              NormalizeBrightness = stitchJob.NormalizeBrightness,
                                              PlaneIndex = stitchJob.PlaneIndex,
                                              TimeFrame = stitchJob.TimeFrame,
                                              CropImage = stitchJob.CropImage,
                                              ProjectLocation = stitchJob.ProjectLocation,
                                              TargetFilename = stitchJob.TargetFilename,
                                              ImageFormat = stitchJob.ImageFormat,
                                              TargetImagePyramidGuid = stitchJob.TargetImagePyramidGuid,
                                              TileLayer = stitchJob.TileLayer,
                                              TileLayerSelection = stitchJob.TileLayerSelection,
                                              TargetImagePixelWidth = stitchJob.TargetImagePixelWidth,
                                              ImportPyramidToProject = stitchJob.ImportPyramidToProject,
                                              Flattened = stitchJob.Flattened,
                                              WaitForRegistration = stitchJob.WaitForRegistration,
                                              EnableScaleBar = stitchJob.EnableScaleBar,
                                              CustomSize = stitchJob.CustomSize,
                                              UseCalculatedPositions = stitchJob.UseCalculatedPositions
                                          };
            ThreadPool.QueueUserWorkItem(o => { this.StartInternal(stitchingParameters); });
        }

        /// <summary>
        /// Catches only failures thrown by the Stitch call itself; later outcomes come through the
        /// manager event handlers.
        /// </summary>
        private void StartInternal(StitchingParameters parameters)
        {
            try
            {
                this.stitchManager.Stitch(parameters);
            }
            catch (Exception ex)
            {
                Log.Error("Error while starting stitch job", ex);
                this.State = JobState.Idle;
                this.OnError(ex);
            }
        }

        /// <summary>
        /// Only Running can be stopped; any other state throws. Idle and the Stopped event follow
        /// later, when the manager reports Idle while this engine is Stopping.
        /// </summary>
        public void Stop()
        {
            if (this.State != JobState.Running)
            {
                throw new InvalidOperationException("Can only stop when running or paused.");
            }

            this.State = JobState.Stopping;

            ThreadPool.QueueUserWorkItem(o => { this.stitchManager.Cancel(); });
        }

        public bool SupportsStop => true;

        public JobState State
        {
            get => this.jobState;

            private set
            {
                if (value != this.jobState)
                {
                    this.jobState = value;
                    this.CurrentStitchJob.JobState = value;
                    this.OnStateChanged();
                }
            }
        }

        public event EventHandler StateChanged;

        private void OnStateChanged()
        {
            this.StateChanged?.Invoke(this, EventArgs.Empty);
        }

        private double progress;

        public double Progress
        {
            get => this.progress;

            private set
            {
                // Any difference larger than double.Epsilon counts, so practically every distinct
                // value is published.
                if (Math.Abs(this.progress - value) > double.Epsilon)
                {
                    this.progress = value;
                    this.CurrentStitchJob.Progress = this.Progress;
                    this.OnProgressChanged();
                }
            }
        }

        public event EventHandler ProgressChanged;

        private void OnProgressChanged()
        {
            this.ProgressChanged?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler Stopped;

        private void OnStopped()
        {
            this.Stopped?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler Completed;

        /// <summary>
        /// Runs in this order: the notification service hears of the result, progress reaches 1,
        /// the job is marked Completed, Completed is raised, and the job's own OnCompleted runs
        /// last.
        /// </summary>
        private void OnCompleted(IImageLayer stitchedImageLayer)
        {
            this.coreStitchingNotificationService.TileSetStitched(Adapters.CreateAdapter(this.CurrentStitchJob.TileLayer), stitchedImageLayer, this.CurrentStitchJob.TargetFilename);
            this.Progress = 1;
            this.CurrentStitchJob.JobState = JobState.Completed;
            Log.Info($"TileLayer {this.CurrentStitchJob.TileLayer.DisplayName} stitched");
            this.Completed?.Invoke(this, EventArgs.Empty);
            this.CurrentStitchJob.OnCompleted();
        }

        public string CurrentActivityDescription
        {
            get => this.currentActivityDescription;
            private set
            {
                if (this.currentActivityDescription != value)
                {
                    this.currentActivityDescription = value;
                    this.OnCurrentActivityDescriptionChanged();
                }
            }
        }

        public event EventHandler CurrentActivityDescriptionChanged;

        private void OnCurrentActivityDescriptionChanged()
        {
            this.CurrentActivityDescriptionChanged?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler<JobErrorEventArgs> Error;

        /// <summary>
        /// Records the cause's message on the job and raises Error with SkipJob set, wrapping the
        /// cause in an exception naming the tile set.
        /// </summary>
        private void OnError(Exception ex)
        {
            var msg = $"It was not possible to stitch tile set '{this.CurrentStitchJob.TileLayer.DisplayName}'.";
            this.CurrentStitchJob.ErrorMessage = ex.Message;
            this.Error?.Invoke(this, new JobErrorEventArgs(new Exception(msg, ex)){SkipJob = true});
        }

        public event EventHandler<WarningEventArgs> Warning;

        /// <summary>
        /// A Warning subscriber decides through CanContinue whether to go on; with no subscriber
        /// the answer is to continue.
        /// </summary>
        private void OnWarning(string warningMessage, out bool canContinue)
        {
            var handler = this.Warning;
            if (handler != null)
            {
                var warningEventArgs = new WarningEventArgs(warningMessage, true);
                handler(this, warningEventArgs);
                canContinue = warningEventArgs.CanContinue;
            }
            else
            {
                canContinue = true;
            }
        }

        public Guid EngineGuid => engineGuid;

        public bool UsesMicroscope => false;
    }
}
