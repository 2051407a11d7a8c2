/*
 * Runs a tile-layer registration job through the stitch manager and reports its state, progress
 * and activity text to listeners. Start records the job and queues StartInternal on the thread
 * pool. StartInternal creates a registration watcher, subscribes to it, then runs
 * InitializeRegistration in a task with WatchRegistrationProcess as its continuation, and blocks
 * until that chain returns. Watcher events drive progress and activity text, and Watcher_Finished
 * ends the job as completed, errored or stopped. OnStopped, OnCompleted and OnError post their
 * work to the dispatcher captured at construction, where State returns to Idle. The regWatcher
 * field is shared by the worker thread, watcher callbacks and Stop, and UnsubscribeWatcher clears
 * it.
 */
namespace Rendario.Applications.Perseus.JobDirector
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows.Threading;

    using Rendario.Applications.Perseus.Interfaces;
    using Rendario.Applications.Perseus.JobDirector.Properties;
    using Rendario.Applications.Perseus.Project;

    using Maps.Common.PerseusBase;
    using Maps.Common.Types;
    using Maps.Common.Various;

    public class RegistrationJobEngine : IJobEngine
    {
        private static readonly Guid engineGuid = new Guid("{D5B1B923-62F1-4AA9-A959-D75FE5B3BDF0}");
        /// <summary>
        /// Captured from the constructing thread; OnStopped, OnCompleted and OnError post their
        /// work here instead of running it on the worker thread.
        /// </summary>
        private readonly Dispatcher mainThreadDispatcher = Dispatcher.CurrentDispatcher;
        private readonly Rendario.Applications.Perseus.Interfaces.IStitchManager stitchManager;
        private readonly Rendario.Applications.Perseus.Interfaces.IProjectService projectService;
        private string currentActivityDescription = string.Empty;
        private double progress;
        private JobState jobState;
        /// <summary>
        /// Set by StartInternal and reset to null by UnsubscribeWatcher; Stop and
        /// WatchRegistrationProcess check for null because the watcher may already have been
        /// released.
        /// </summary>
        private Rendario.Applications.Perseus.Interfaces.IRegistrationWatcher regWatcher;

        public RegistrationJobEngine(
            Rendario.Applications.Perseus.Interfaces.IStitchManager stitchManager,
            Rendario.Applications.Perseus.Interfaces.IProjectService projectService)
        {
            this.stitchManager = stitchManager;
            this.projectService = projectService;
        }

        public event EventHandler CanStartChanged;

        public event EventHandler<WarningEventArgs> Warning;

        public event EventHandler StateChanged;

        public event EventHandler ProgressChanged;

        public event EventHandler Stopped;

        public event EventHandler Completed;

        public event EventHandler CurrentActivityDescriptionChanged;

        public event EventHandler<JobErrorEventArgs> Error;

        public Guid EngineGuid => engineGuid;

        /// <summary>
        /// Null when no job has been started or the current job is not a RegistrationJob; the State
        /// and Progress setters dereference it, so they rely on Start having stored a
        /// RegistrationJob first.
        /// </summary>
        internal RegistrationJob CurrentRegistrationJob => this.CurrentJob as RegistrationJob;

        public bool UsesMicroscope => false;

        public IJob CurrentJob { get; private set; }

        public bool CanStart => true;

        public bool SupportsStop => true;

        public JobState State
        {
            get => this.jobState;

            private set
            {
                // Only real transitions are copied onto the job and raised as StateChanged;
                // assigning the current state again raises nothing.
                if (value != this.jobState)
                {
                    this.jobState = value;
                    this.CurrentRegistrationJob.JobState = value;
                    this.StateChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        public double Progress
        {
            get => this.progress;

            set
            {
                // Compares within a tolerance, so tiny changes raise no ProgressChanged; the value
                // is a fraction, since Watcher_ProgressChanged divides percentages by 100.
                if (!this.progress.DoubleEqualsWithDelta(value))
                {
                    this.progress = value;
                    this.CurrentRegistrationJob.Progress = this.progress;
                    this.ProgressChanged?.Invoke(this, new EventArgs());
                }
            }
        }

        public string CurrentActivityDescription
        {
            get => this.currentActivityDescription;
            private set
            {
                if (this.currentActivityDescription != value)
                {
                    this.currentActivityDescription = value;
                    this.CurrentActivityDescriptionChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        public bool CanServeJob(IJob job)
        {
            return job is RegistrationJob;
        }

        /// <summary>
        /// Registration has no extra prerequisites, so no callback tuple is offered and the result
        /// only says whether the job type fits.
        /// </summary>
        public bool CheckPrerequisites(IJob job, out Tuple<string, Func<bool>> tupleCallback) {

            tupleCallback = null;

            return this.CanServeJob(job);
        }

        /// <summary>
        /// Everything before the queued work runs on the caller's thread, so the job, zero
        /// progress, the initial text and the Transition state are in place before any watcher
        /// event can arrive.
        /// </summary>
        public void Start(IJob job)
        {
            if (!this.CanServeJob(job))
            {
                throw new NotSupportedException("Wrong job type given");
            }

            this.CurrentJob = job;
            this.Progress = 0;
            this.CurrentActivityDescription = "Initializing registration...";
            this.State = JobState.Transition;
            ThreadPool.QueueUserWorkItem(o => { this.StartInternal(); });
        }

        /// <summary>
        /// Only a Running job can be stopped; any other state throws. After marking Stopping, it
        /// cancels and detaches the watcher, asks the stitch manager to stop registration on the
        /// job's tile layer, zeroes progress and posts Stopped.
        /// </summary>
        public void Stop()
        {
            if (this.State != JobState.Running)
            {
                throw new InvalidOperationException("Job can only be stop when running or paused.");
            }

            // Setting Stopping first lets InitializeRegistration, WatchRegistrationProcess and
            // Watcher_Finished see that a stop is under way.
            this.State = JobState.Stopping;
            if (this.regWatcher != null)
            {
                // If Finished is raised during Cancel, Watcher_Finished sees the Stopping state
                // and does not call Stop a second time.
                this.regWatcher.Cancel();
                this.UnsubscribeWatcher();
            }

            this.stitchManager.StopRegistration(this.CurrentRegistrationJob.TileLayer);
            this.Progress = 0;
            this.OnStopped();
        }

        /// <summary>
        /// Runs on a thread-pool thread and waits on the result of the chained task, so this thread
        /// stays occupied until WatchRegistrationProcess returns.
        /// </summary>
        private void StartInternal()
        {
            try
            {
                var job = (RegistrationJob)this.CurrentJob;

                // No tile layer is loaded, stop registration
                if (job.TileLayer == null)
                {
                    // Reported before any watcher exists, so there are no subscriptions to undo;
                    // OnError's null-conditional keeps its message buildable without a tile layer.
                    this.OnError(new Exception(
                        $"Error encountered during tile registration: No tile layer was given for registration."));
                    return;
                }

                // Handlers are attached before RegisterTileLayer and Run are called, so events
                // raised during either reach this engine.
                this.regWatcher = this.stitchManager.CreateRegistrationWatcher(job.TileLayer);
                this.regWatcher.ProgressActivityChanged += this.Watcher_ProgressActivityChanged;
                this.regWatcher.ProgressChanged += this.Watcher_ProgressChanged;
                this.regWatcher.Finished += this.Watcher_Finished;

                this.State = JobState.Running;
                // The continuation returns the task's result, so the condition holds only when
                // initialization succeeded and no stop was requested; then a non-negative channel
                // index becomes the layer's reference channel, e.g. 2 sets ReferenceChannelIndex
                // to 2 while -1 leaves it unchanged.
                if (Task.Run(() => this.InitializeRegistration(job)).ContinueWith(this.WatchRegistrationProcess).Result && job.RegistrationChannelIndex >= 0)
                {
                    job.TileLayer.ReferenceChannelIndex = job.RegistrationChannelIndex;
                    Log.Info(
                        $"Initializing registration for {this.CurrentRegistrationJob.TileLayer.DisplayName}.");
                }
            }
            catch (Exception ex)
            {
                // Exceptions from watcher creation or from waiting on the task chain, which arrive
                // wrapped in an AggregateException, are reported here.
                this.OnError(new JobExecutionException(ex, true, ex.Message));
            }
        }

        /// <summary>
        /// Returns false without registering when a stop arrived before the task ran; on failure it
        /// detaches the watcher and reports the error, so the continuation receives false and never
        /// runs the watcher.
        /// </summary>
        private bool InitializeRegistration(RegistrationJob rgJob)
        {
            try
            {
                if (this.State == JobState.Stopping)
                {
                    this.OnStopped();
                    return false;
                }

                Log.Info(
                    $"Initializing registration for {this.CurrentRegistrationJob.TileLayer.DisplayName}.");
                // Registration uses the current project's file system location together with the
                // job's channel index and stitching profile.
                this.stitchManager.RegisterTileLayer(
                    rgJob.TileLayer,
                    this.projectService.CurrentProject.FileSystemLocation,
                    rgJob.RegistrationChannelIndex,
                    rgJob.RegistrationStitchingProfile);
                return true;
            }
            catch (Exception ex)
            {
                this.UnsubscribeWatcher();
                this.OnError(ex);
                return false;
            }
        }

        /// <summary>
        /// Continuation of InitializeRegistration: a stop requested in between posts Stopped and
        /// skips Run; otherwise the watcher runs only after a true result, which is passed back to
        /// StartInternal. The null-conditional covers a watcher already released by
        /// UnsubscribeWatcher.
        /// </summary>
        private bool WatchRegistrationProcess(Task<bool> t)
        {
            if (this.State == JobState.Stopping)
            {
                this.OnStopped();
                return false;
            }

            if (t.Result)
            {
                Log.Info(
                    $"Monitoring registration progress for {this.CurrentRegistrationJob.TileLayer.DisplayName}.");
                this.regWatcher?.Run();
            }

            return t.Result;
        }

        /// <summary>
        /// An exception detaches the watcher and reports an error; a cancellation calls Stop unless
        /// a stop is already under way; a normal finish detaches the watcher and posts completion.
        /// </summary>
        private void Watcher_Finished(object sender, BackgroundProcessFinishedEventArgs e)
        {
            if (e.Exception != null)
            {
                this.UnsubscribeWatcher();
                this.OnError(e.Exception);
            }
            else if (this.regWatcher.Cancelled)
            {
                if (this.State != JobState.Stopping)
                {
                    this.Stop();
                }
            }
            else
            {
                this.UnsubscribeWatcher();
                this.OnCompleted();
            }
        }

        private void Watcher_ProgressChanged(object sender, BackgroundProcessProgressChangedEventArgs e)
        {
            // Converts a percentage to the fraction used by Progress, e.g. 45 becomes 0.45.
            this.Progress = (float)e.ProgressPercentage / 100;
        }

        private void Watcher_ProgressActivityChanged(object sender, string e)
        {
            this.CurrentActivityDescription = e;
        }

        /// <summary>
        /// State, logging and the Stopped event all run later on the captured dispatcher, leaving
        /// the engine Idle.
        /// </summary>
        private void OnStopped()
        {
            this.mainThreadDispatcher.BeginInvoke(DispatcherPriority.Normal,
                new Action(() =>
                    {
                        this.State = JobState.Idle;
                        Log.Info(
                            $"Registration has been stopped for tile layer {this.CurrentRegistrationJob.TileLayer.DisplayName}.");
                        this.Stopped?.Invoke(this, EventArgs.Empty);
                    }));
        }

        private void OnCompleted()
        {
            this.mainThreadDispatcher.BeginInvoke(DispatcherPriority.Normal,
                new Action(() =>
                    {
                        this.State = JobState.Idle;
                        // The State setter has already written Idle onto the job; this line
                        // replaces it with Completed while the engine itself stays Idle.
                        this.CurrentRegistrationJob.JobState = JobState.Completed;
                        Log.Info(
                            $"TileLayer {this.CurrentRegistrationJob.TileLayer.DisplayName} registration completed.");
                        this.Completed?.Invoke(this, EventArgs.Empty);
                    }));
        }

        /// <summary>
        /// Wraps the cause in an exception naming the tile layer, read with a null-conditional so
        /// the message still builds when the job had none.
        /// </summary>
        private void OnError(Exception ex)
        {
            this.mainThreadDispatcher.BeginInvoke(DispatcherPriority.Normal,
                new Action(() =>
                    {
                        this.State = JobState.Idle;
                        string msg =
                            $"It was not possible to perform registration on tile layer '{this.CurrentRegistrationJob.TileLayer?.DisplayName}'.";
                        this.Error?.Invoke(
                            this,
                            new JobErrorEventArgs(new Exception(msg, ex)));
                    }));
        }

        /// <summary>
        /// Requires regWatcher to be set; it detaches all three handlers and drops the reference,
        /// which Stop and WatchRegistrationProcess then see as null.
        /// </summary>
        private void UnsubscribeWatcher()
        {
            this.regWatcher.Finished -= this.Watcher_Finished;
            this.regWatcher.ProgressChanged -= this.Watcher_ProgressChanged;
            this.regWatcher.ProgressActivityChanged -= this.Watcher_ProgressActivityChanged;
            this.regWatcher = null;
        }
    }
}
