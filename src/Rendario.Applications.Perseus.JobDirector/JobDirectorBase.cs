/*
 * Keeps an ordered queue of jobs for the current project and runs them one at a time, each on the
 * first registered engine whose CanServeJob accepts it. The constructor wires project and layer
 * events into the queue. A project change clears the queue and reloads saved descriptors through
 * the job managers, a save writes them back, and tile layer changes add or drop acquisition jobs.
 * Start checks prerequisites once per engine type, then StartJob subscribes to that engine. The
 * engine's Completed, Stopped and Error events lead through GotoNextJob or the cleanup methods,
 * which either start the next waiting job or return to Idle. Every queue edit raises
 * QueuedJobsChanged, which also reloads the time manager and recomputes CanStart.
 */
using Rendario.Applications.Common.Tasks;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.JobDirector.Dialogs;
using Rendario.Applications.Perseus.Project;
using Maps.Common.PerseusBase;
using Maps.Plugins.Interfaces.Services.AnalyticsService;
using Maps.Plugins.Interfaces.Services.DialogService;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DialogResults = Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog.Result;
using Maps.Plugins.Interfaces.Services.DataAccess.ProjectAccess;
using Maps.Plugins.Interfaces.Services;

using Rendario.Applications.Perseus.Base.Types;
using Rendario.Types.Constants;
using System.Collections.Concurrent;
using Maps.Common.Services;
using Maps.Plugins.Interfaces;
using Maps.Common.Types;

namespace Rendario.Applications.Perseus.JobDirector
{
    /// <summary>
    /// Base for directors that add acquisition jobs for tile layers; subclasses decide, in
    /// AddJobForTileLayerIfNeeded, whether a layer needs a job, and may redirect where queued job
    /// descriptors are stored in the project.
    /// </summary>
    public abstract class JobDirectorBase : IJobDirector, IAcquisitionRequestService
    {
        /// <summary>
        /// Tracks time per job; its TotalTimeChanged event keeps TimeRemaining current, and it is
        /// reloaded with the whole queue on every QueuedJobsChanged.
        /// </summary>
        private readonly JobTimeManager jobTimeManager;
        private readonly IPerseusApplication application;
        /// <summary>
        /// Registration order sets priority, because every lookup takes the first engine whose
        /// CanServeJob returns true.
        /// </summary>
        private readonly List<IJobEngine> engineList;
        /// <summary>
        /// Managers persist, remove and dispose jobs; each job is served by the first manager whose
        /// CanServe accepts it.
        /// </summary>
        private readonly List<IJobManager> jobManagerList;

        /// <summary>
        /// Only written through the CurrentJobEngine property, which moves the engine event
        /// subscriptions along with the value.
        /// </summary>
        private IJobEngine currentJobEngine = null;
        private JobState state = JobState.Idle;
        /// <summary>
        /// Null means no progress reported yet; the Progress getter then returns 0, and the setter
        /// always stores the first value it receives.
        /// </summary>
        private double? progress = null;
        private string currentActivityDescription = string.Empty;
        /// <summary>
        /// Set only by Start, so TimeElapsed stays null for a preemptive run and is cleared again
        /// when the director goes idle.
        /// </summary>
        private DateTime? jobExecutionStartTime = null;
        private TimeSpan? timeRemaining = null;
        /// <summary>
        /// List order is run order: GetNextWaitingJob returns the first startable entry. The list
        /// also serves as the lock object for queue access.
        /// </summary>
        private Collection<IJob> queuedJobList = new Collection<IJob>();
        private IJob currentJob = null;
        private bool canStart = false;
        /// <summary>
        /// Time of the last elapsed-acquisition update; cleared in CleanupAfterEngine so that the
        /// first update of the next job adds zero.
        /// </summary>
        private DateTime? lastTimeStamp = null;

        /// <summary>
        /// Resolved from the service locator on every access rather than stored.
        /// </summary>
        private IProjectService projectService => MapsServices.GetService<IProjectService>();

        /// <summary>
        /// Appended to a prerequisite error when the engine offers a fix action, so the dialog
        /// shows Yes and No.
        /// </summary>
        private readonly string errorMessageActionHint = String.Concat(Environment.NewLine, Environment.NewLine, @"If ""No"" is selected, prerequisites will not be satisfied and all similar jobs will be deselected in the queue.");
        /// <summary>
        /// Appended when the engine offers no fix action, so the dialog only shows Ok and accepting
        /// removes that engine's jobs.
        /// </summary>
        private readonly string errorMessageRemoveHint = string.Concat(Environment.NewLine, Environment.NewLine, @"Select ""Ok"" to deselect similar jobs from the queue.");

        private IDialogService DialogService => MapsServices.GetService<IDialogService>();
        private IDispatcherService DispatcherService => MapsServices.GetService<IDispatcherService>();
        private IAnalyticsService AnalyticsService => MapsServices.GetService<IAnalyticsService>();
        /// <summary>
        /// Data-size estimates keyed by job Guid; an entry is dropped when the job reports
        /// DataSpaceNeededChanged or is dequeued, so the next estimate is computed again.
        /// </summary>
        private ConcurrentDictionary<Guid, DataSize> dataSpaceEstimationsCache = new ConcurrentDictionary<Guid, DataSize>();

        /// <summary>
        /// When true, we are currently executing this job which was NOT managed as queued job.
        /// </summary>
        protected bool PreemptiveRun { get; private set; } = false;

        /// <summary>
        /// Set by Stop once a stop has been issued. It blocks a second Stop and keeps GotoNextJob
        /// from starting another job; GotoNextJob and CleanupAfterStop reset it.
        /// </summary>
        protected bool StopRequested { get; private set; } = false;

        /// <summary>
        /// Subscribes to project, watcher and application events, then runs UpdateState so that
        /// CanStart starts out false for the empty queue.
        /// </summary>
        protected JobDirectorBase(IPerseusApplication application)
        {
            this.application = application;
            this.engineList = new List<IJobEngine>();
            this.jobManagerList = new List<IJobManager>();

            this.jobTimeManager = new JobTimeManager();
            this.jobTimeManager.TotalTimeChanged += JobTimeManager_TotalTimeChanged;

            // CurrentProjectChanging clears the queue and CurrentProjectChanged loads the new
            // project's jobs, so loading starts from an empty list when the project service raises
            // them in that order.
            this.projectService.CurrentProjectChanged +=
                (o, e) => ProjectManager_CurrentProjectChanged(e.CurrentProject);
            this.projectService.CurrentProjectChanging +=
                (o, e) => ProjectManager_CurrentProjectChanging();
            this.projectService.CurrentProjectWillBeSaved +=
                (o, e) => ProjectManager_CurrentProjectWillBeSaved(e.CurrentProject);
            this.application.ProjectWatcher.LayerAdded +=
                (o, e) => ProjectWatcher_LayerAdded(e.Layer);
            this.application.ProjectWatcher.LayerRemoved +=
                (o, e) => projectWatcher_LayerRemoved(e.Layer);
            this.application.ProjectWatcher.TileLayerReset +=
                (o, e) => projectWatcher_LayerReset(e.TileLayer);
            this.application.ProjectWatcher.TileLayerChanged +=
                (o, e) => ProjectWatcher_TileLayerChanged(e.TileLayer, e.PropertyChangedEventArgs.PropertyName);
            this.application.Closing +=
                (o, e) => Application_Closing();

            UpdateState();
        }

        private void JobTimeManager_TotalTimeChanged(object sender, EventArgs e)
        {
            // Copies the time manager's total into TimeRemaining, which raises
            // TimeRemainingChanged only when the value differs.
            TimeRemaining = jobTimeManager.GetTotalTime();
        }

        public void Initialize()
        {
            jobTimeManager.Initialize();
        }

        /// <summary>
        /// Adding an engine that is already registered does nothing, so each engine appears once
        /// and keeps its first position.
        /// </summary>
        public void AddJobEngine(IJobEngine jobEngine)
        {
            lock (engineList)
            {
                if (!engineList.Contains(jobEngine))
                {
                    engineList.Add(jobEngine);
                }
            }
        }

        public void AddJobEngines(IEnumerable<IJobEngine> engines)
        {
            lock (engineList)
            {
                foreach (var engine in engines)
                {
                    if (!engineList.Contains(engine))
                    {
                        engineList.Add(engine);
                    }
                }
            }
        }

        public void AddJobManager(IJobManager jobManager)
        {
            AddJobManagers(new[] { jobManager });
        }

        /// <summary>
        /// Managers are appended without a duplicate check; since lookups take the first match, a
        /// second copy of the same manager is never used.
        /// </summary>
        public void AddJobManagers(IEnumerable<IJobManager> jobManagers)
        {
            lock (jobManagerList)
            {
                foreach (var jobManager in jobManagers)
                {
                    jobManagerList.Add(jobManager);
                }
            }
        }

        private void ProjectManager_CurrentProjectWillBeSaved(PerseusProject currentProject)
        {
            // Writes the queue to the project before it is saved.
            SaveJobs(currentProject);
        }

        private void ProjectManager_CurrentProjectChanging()
        {
            ClearJobQueue();
        }

        /// <summary>
        /// Each job goes through OnJobDequeued (unwatched, cache entry dropped, removed or disposed
        /// by its manager) before the list is emptied. No QueuedJobsChanged is raised here; the
        /// LoadJobs that follows raises it.
        /// </summary>
        private void ClearJobQueue()
        {
            foreach (var job in queuedJobList)
            {
                OnJobDequeued(job);
            }
            queuedJobList.Clear();
        }

        private void ProjectManager_CurrentProjectChanged(PerseusProject currentProject)
        {
            LoadJobs(currentProject);
        }

        /// <summary>
        /// Hook for subclasses that keep their descriptors elsewhere in the project; SaveJobs
        /// writes through SetProjectQueuedJobs, and LoadJobs reads back through this method.
        /// </summary>
        protected virtual IList<IJob> GetProjectQueuedJobs(PerseusProject project)
        {
            return project.QueuedJobs;
        }

        protected virtual void SetProjectQueuedJobs(PerseusProject project, List<IJob> jobs)
        {
            project.QueuedJobs = jobs;
        }

        /// <summary>
        /// Rebuilds the queue from the project's descriptors, announces each job, then lets the
        /// subclass add acquisition jobs for tile layers that have none. With a null project
        /// nothing is loaded, but QueuedJobsChanged is still raised.
        /// </summary>
        private void LoadJobs(PerseusProject project)
        {
            if (project != null)
            {
                
                foreach (var jobDescriptor in GetProjectQueuedJobs(project))
                {
                    var job = LoadJob(jobDescriptor);

                    // Descriptors with a Guid that is already in the queue are skipped, so each
                    // Guid appears once.
                    if (!queuedJobList.Any(j => j.Guid == job.Guid))
                    {
                        queuedJobList.Add(job);
                    }
                }

                // Announcing hooks each job's PropertyChanged and DataSpaceNeededChanged events
                // and raises JobQueued.
                foreach (var job in queuedJobList)
                {
                    OnJobQueued(job);
                }

                // jobs queued for layers are announced by QueueJob itself
                foreach (TileLayer tileLayer in project.AllLayers<TileLayer>(false))
                {
                    // Unscheduled jobs are included in the check, so a layer whose acquisition job
                    // was only unscheduled does not get a second job.
                    if (!IsLayerInJob<IAcquisitionJob>(tileLayer.Guid, true))
                    {
                        AddJobForTileLayerIfNeeded(tileLayer);
                    }
                }
            }
            OnQueuedJobsChanged();
        }

        /// <summary>
        /// Asks each manager with the descriptor's PluginGuid to load the job by Guid. A loaded job
        /// is used only when some engine can serve it; otherwise the descriptor is wrapped in a
        /// QueuedJob so the entry stays in the queue.
        /// </summary>
        private IJob LoadJob(IJob queuedJobDescriptor)
        {
            foreach (IJobManager mgr in jobManagerList)
            {
                if (mgr.PluginGuid == queuedJobDescriptor.PluginGuid)
                {
                    var job = mgr.LoadJob(queuedJobDescriptor.Guid);
                    if (job != null && FindEngineForJob(job) != null)
                    {
                        return job;
                    }
                }
            }

            return new QueuedJob(queuedJobDescriptor);
        }

        /// <summary>
        /// Only persistable jobs that are not UnStartable are saved through their manager and
        /// written back as descriptors. Example: with queue [A persistable Idle, B not persistable,
        /// C persistable UnStartable], the project receives only A's descriptor.
        /// </summary>
        private void SaveJobs(PerseusProject currentProject)
        {
            lock (queuedJobList)
            {
                var queuedJobDescriptors = new List<IJob>();
                foreach (IJob job in queuedJobList)
                {
                    if (job is IPersistableJob && job.JobState != JobState.UnStartable)
                    {
                        SaveJob(job);
                        queuedJobDescriptors.Add(new QueuedJob(job));
                    }
                }
                SetProjectQueuedJobs(currentProject, queuedJobDescriptors);
            }
        }

        private void SaveJob(IJob job)
        {
            // Jobs that no manager can serve are skipped without error; RemoveJob and DisposeJob
            // below follow the same lookup.
            IJobManager mgr = FindJobManagerForJob(job);
            mgr?.SaveJob(job);
        }

        private void RemoveJob(IJob job)
        {
            IJobManager mgr = FindJobManagerForJob(job);
            mgr?.RemoveJob(job);
        }

        private void DisposeJob(IJob job)
        {
            IJobManager mgr = FindJobManagerForJob(job);
            mgr?.DisposeJob(job);
        }

        /// <summary>
        /// Only the current engine's events reach this director: the setter detaches all six
        /// handlers from the old engine before attaching them to the new one. Assigning null, as
        /// CleanupAfterEngine does, only detaches.
        /// </summary>
        private IJobEngine CurrentJobEngine
        {
            get { return this.currentJobEngine; }
            set
            {
                if (this.currentJobEngine != value)
                {
                    // unsubscribe from previous engine events
                    if (this.currentJobEngine != null)
                    {
                        this.currentJobEngine.CurrentActivityDescriptionChanged -= this.CurrentJobEngine_CurrentActivityDescriptionChanged;
                        this.currentJobEngine.ProgressChanged -= this.CurrentJobEngine_ProgressChanged;
                        this.currentJobEngine.Stopped -= this.CurrentJobEngine_Stopped;
                        this.currentJobEngine.Completed -= this.CurrentJobEngine_Completed;
                        this.currentJobEngine.Warning -= this.CurrentJobEngine_Warning;
                        this.currentJobEngine.Error -= this.CurrentJobEngine_Error;
                    }

                    this.currentJobEngine = value;

                    // subscribe to new engine events
                    if (this.currentJobEngine != null)
                    {
                        this.currentJobEngine.CurrentActivityDescriptionChanged += this.CurrentJobEngine_CurrentActivityDescriptionChanged;
                        this.currentJobEngine.ProgressChanged += this.CurrentJobEngine_ProgressChanged;
                        this.currentJobEngine.Stopped += this.CurrentJobEngine_Stopped;
                        this.currentJobEngine.Completed += this.CurrentJobEngine_Completed;
                        this.currentJobEngine.Warning += this.CurrentJobEngine_Warning;
                        this.currentJobEngine.Error += CurrentJobEngine_Error;
                    }
                }
            }
        }


        private string IdentifyJob(IJob job)
        {
            return $"{job.DisplayName}:({job.Guid})";
        }

        /// <summary>
        /// Logs the error, then either skips to the next waiting job or ends the run. Skipping
        /// needs SkipJob, a current job and at least one other waiting job; every other case raises
        /// Error or Warning, JobStopped, and a full cleanup back to Idle.
        /// </summary>
        private void CurrentJobEngine_Error(object sender, JobErrorEventArgs e)
        {
            if(CurrentJob != null)
            {
                if (e.GetException() != null)
                {
                    Properties.Log.Error($"Error in job {IdentifyJob(CurrentJob)}", e.GetException());
                }
                else
                {
                    Properties.Log.Info($"Error in job {IdentifyJob(CurrentJob)}");
                }
            }

            // Unscheduling the skipped job keeps GetNextWaitingJob from choosing it again.
            if (e.SkipJob)
            {
                if (CurrentJob !=null)
                {
                    CurrentJob.IsScheduled = false;
                }
            }

            // Example: a skip while two other jobs wait shows the dialog, clears the engine and
            // starts the next one. A skip with nothing waiting falls through and stops the
            // director like any other error.
            if (e.SkipJob && CurrentJob != null && this.GetWaitingJobs<IJob>().Count()>0)
            {
                // show user a message about skipping this job
                JobErrorDialogViewModel viewModel = new JobErrorDialogViewModel(CurrentJob.DisplayName);
                viewModel.ShowDialog();
             
                OnQueuedJobsChanged();

                CleanupAfterEngine();
                GotoNextJob(CurrentJob);
                return;
            }

            // A non-error report is turned into a warning, using the exception's
            // UserFriendlyMessage when it is a JobExecutionException and its Message otherwise.
            if (e.IsError)
            {
                OnError(e.GetException(), this.CurrentJob);
            }
            else
            {
                string warningText = e.GetException()?.Message;
                JobExecutionException jee = e.GetException() as JobExecutionException;
                if (jee != null)
                {
                    warningText = jee.UserFriendlyMessage;
                }
                OnWarning(warningText);
            }
            // Both the error and the warning path end the run here; the next job is not started.
            OnJobStopped(CurrentJob);
            CleanupAfterStop();
        }


        /// <summary>
        /// Relays the engine's warning to listeners and writes their answer into the engine's event
        /// args, so the engine learns whether to continue; without listeners the answer is true.
        /// </summary>
        private void CurrentJobEngine_Warning(object sender, WarningEventArgs e)
        {
            if (CurrentJob != null)
            {
                OnWarning(e.Warning, e.AskToContinue, out var continueOperation);
                e.CanContinue = continueOperation;
                Properties.Log.Warning(
                    $"Warning in job {IdentifyJob(CurrentJob)}: {e.Warning}; AskToContinue={e.AskToContinue}; CanContinue={continueOperation}");
            }
        }

        /// <summary>
        /// The job is captured before FinishJob, because the cleanup inside FinishJob sets
        /// CurrentJob to null.
        /// </summary>
        private void CurrentJobEngine_Completed(object sender, EventArgs e)
        {
            Properties.Log.Info("Job " + IdentifyJob(CurrentJob) + " completed");
            TimeRemaining = default;
            var completedJob = CurrentJob;

            FinishJob(completedJob);

            GotoNextJob(completedJob);  
        }

        /// <summary>
        /// Raises JobCompleted and QueuedJobsChanged for any job; the engine is cleared only when
        /// that job is the one running, since MarkAsDone may pass a job that is not current.
        /// </summary>
        private void FinishJob(IJob completedJob)
        {
            OnJobCompleted(completedJob);
            OnQueuedJobsChanged();

            if (completedJob == CurrentJob)
            {
                CleanupAfterEngine();
            }
        }

        /// <summary>
        /// Starts the next waiting job only when this was not a preemptive run, no stop was
        /// requested, the next job differs from the completed one and all prerequisites still pass.
        /// In every other case the director returns to Idle and raises Completed.
        /// </summary>
        private void GotoNextJob(IJob completedJob)
        {
            var nextJob = this.GetNextWaitingJob<IJob>();
            bool startNext = !PreemptiveRun && nextJob != null && nextJob != completedJob && !StopRequested;
            if (startNext)
            {
                // The prerequisite check may show dialogs and remove or unschedule jobs before the
                // next start.
                startNext = CheckAllJobsPrerequisites();
            }

            if (startNext)
            {
                PreemptiveRun = false;
                StartJob(nextJob);
            }
            else
            {
                // Returning to Idle here also lets UpdateState recompute CanStart through the
                // State setter.
                CurrentActivityDescription = string.Empty;
                Progress = 0;
                State = JobState.Idle;
                jobExecutionStartTime = null;
                
                OnCompleted();
            }

            // Both flags are cleared whether or not another job started, so they describe only the
            // run that just ended.
            PreemptiveRun = false;
            StopRequested = false;
        }

        /// <summary>
        /// A stop raised by the engine ends the run without moving on to the next job.
        /// </summary>
        private void CurrentJobEngine_Stopped(object sender, EventArgs e)
        {
            Properties.Log.Info("Job " + IdentifyJob(CurrentJob) + " stopped");
            OnJobStopped(CurrentJob);
            OnQueuedJobsChanged();

            CleanupAfterStop();
        }
        
        private void CurrentJobEngine_CurrentActivityDescriptionChanged(object sender, EventArgs e)
        {
            this.CurrentActivityDescription = CurrentJobEngine.CurrentActivityDescription;
        }

        private void CurrentJobEngine_ProgressChanged(object sender, EventArgs e)
        {
            this.Progress = CurrentJobEngine.Progress;
        }

        /// <summary>
        /// Stops the engine and the time manager together and clears the remaining time, which
        /// raises TimeRemainingChanged.
        /// </summary>
        private void StopEngine(IJobEngine engine)
        {
            engine.Stop();
            this.jobTimeManager.Stop();
            TimeRemaining = default;
        }

        /// <summary>
        /// On shutdown, UnStartable jobs are removed through their manager and all others disposed;
        /// the queue list itself is left as it is.
        /// </summary>
        private void Application_Closing()
        {
            lock (this.queuedJobList)
            {                
                foreach (var job in this.queuedJobList)
                {
                    if (job.JobState == JobState.UnStartable)
                    {
                        RemoveJob(job);
                    }
                    else
                    {
                        DisposeJob(job);
                    }
                }
            }
        }

        private void ProjectWatcher_LayerAdded(ILayer layer)
        {
            var tileLayer = layer as TileLayer;
            if (tileLayer != null)
            {
                AddJobForTileLayerIfNeeded(tileLayer);
            }
        }
        
        /// <summary>
        /// Only AllTilesAreAcquired changes matter. Turning false makes sure a job exists and
        /// restarts its time estimate; turning true dequeues the layer's acquisition job.
        /// </summary>
        private void ProjectWatcher_TileLayerChanged(TileLayer tileLayer, string propertyName)
        {
            if(propertyName == nameof(tileLayer.AllTilesAreAcquired))
            {
                if (!tileLayer.AllTilesAreAcquired)
                {
                    AddJobForTileLayerIfNeeded(tileLayer);
                    ResetRemainingTime(tileLayer);
                }
                else
                {
                    DeleteJobForTileLayer(tileLayer);
                }
            }
        }

        //This method does NOT check whether all tiles are acquired.
        //It checks whether we need a job and then creates one accordingly.
        protected abstract void AddJobForTileLayerIfNeeded(TileLayer tileLayer);

        /// <summary>
        /// A reset layer gets a job if it needs one, and its estimate of remaining time starts
        /// again.
        /// </summary>
        private void projectWatcher_LayerReset(TileLayer tileLayer)
        {
            AddJobForTileLayerIfNeeded(tileLayer);
            ResetRemainingTime(tileLayer);
        }

        /// <summary>
        /// Uses the default filters of GetJobFromLayer, so only a scheduled job that is not
        /// UnStartable has its time reset.
        /// </summary>
        private void ResetRemainingTime(TileLayer tileLayer)
        {
            var acquisitionJobFromLayer = GetJobFromLayer<IAcquisitionJob>(tileLayer.Guid);

            if (acquisitionJobFromLayer != null)
            {
                this.TimeManager.ResetRemainingTime(acquisitionJobFromLayer.Guid);
            }
        }

        /// <summary>
        /// Walks the queue backwards so RemoveAt does not shift entries that are still to be
        /// visited. A job is removed only when the layer is its sole layer and it is not running;
        /// example: a job covering layers X and Y stays when X is removed.
        /// </summary>
        private void projectWatcher_LayerRemoved(ILayer layer)
        {
            bool anyRemoved = false;

            lock (queuedJobList)
            {
                for (int i = queuedJobList.Count - 1; i >= 0; i--)
                {
                    IJob job = queuedJobList[i];

                    if (job is IQueryTileLayerJob)
                    {
                        IQueryTileLayerJob tileLayerJob = (IQueryTileLayerJob)queuedJobList[i];

                        if (tileLayerJob.Contains(layer.Guid) && !tileLayerJob.ContainsAnotherLayerExcept(layer.Guid) && tileLayerJob != CurrentJob)
                        {
                            queuedJobList.RemoveAt(i);
                            // Passing true makes the job's manager remove it instead of disposing
                            // it.
                            OnJobDequeued(job, true);
                            anyRemoved = true;
                        }
                    }
                }
            }
            if (anyRemoved)
            {
                OnQueuedJobsChanged();
            }
        }

        /// <summary>
        /// Deletes any job dependent to the given layer from the job queue
        /// </summary>
        /// <param name="tileLayer"></param>
        private void DeleteJobForTileLayer(TileLayer tileLayer)
        {
            // The default filters find only a scheduled job that is not UnStartable, and
            // DequeueJob leaves the running job in place, so either of those stays queued.
            var acquisitionJobFromTileLayer = GetJobFromLayer<IAcquisitionJob>(tileLayer.Guid);

            if (acquisitionJobFromTileLayer != null)
            {
                DequeueJob(acquisitionJobFromTileLayer);
            }
        }

        /// <summary>
        /// Takes the first engine in registration order whose CanServeJob accepts the job, or null.
        /// </summary>
        private IJobEngine FindEngineForJob(IJob job)
        {
            return this.engineList.FirstOrDefault(engine => engine.CanServeJob(job));
        }

        private IJobManager FindJobManagerForJob(IJob job)
        {
            return this.jobManagerList.FirstOrDefault(manager => manager.CanServe(job));
        }

        /// <summary>
        /// A job can be queued exactly when some registered engine can serve it.
        /// </summary>
        public bool CanQueueJob(IJob job)
        {
            IJobEngine engine;
            lock (this.engineList)
            {
                engine = this.engineList.Find(e => e.CanServeJob(job));
            }
            return engine != null;
        }

        /// <summary>
        /// Example: an IAutomaticJob in Idle state cannot be dequeued, the same job in UnStartable
        /// state can, and the running job or any IOfflineJob never can.
        /// </summary>
        public bool CanDequeueJob(IJob job)
        {
            return
                    job != CurrentJob &&                             // not for running jobs
                    !(job is IOfflineJob) &&                         // not for offline jobs
                    (                                                // not for automatic jobs unless they are unstartable   
                  !(job is IAutomaticJob) ||
                      job.JobState == JobState.UnStartable
                    );
        }

        public virtual bool QueueJob(IJob job)
        {
            return QueueJobInternal(job);
        }

        private bool QueueJobInternal(IJob job)
        {
            return QueueJobs(new List<IJob> { job });
        }

        /// <summary>
        /// Skips jobs whose Guid is already queued and returns true otherwise. A null entry returns
        /// false at once, and a job without an engine throws; either way the jobs before it stay
        /// queued and no QueuedJobsChanged is raised.
        /// </summary>
        public virtual bool QueueJobs(IEnumerable<IJob> jobsToQueue)
        {
            foreach (var job in jobsToQueue)
            {
                if (job == null)
                {
                    return false;
                }
                if (!queuedJobList.Any(j => j.Guid == job.Guid))
                {
                    IJobEngine engine;
                    lock (this.engineList)
                    {
                        engine = this.engineList.Find(e => e.CanServeJob(job));
                    }

                    if (engine == null) 
                    {   
                        throw new ArgumentException("No engine for Job type", nameof(job));
                    }

                    lock (queuedJobList)
                    {
                        // if queued jobs are added while director is running, set the jobs to be unscheduled so they will not start running directly.
                        if (State != JobState.Idle && job is IAcquisitionJob)
                        { 
                            job.IsScheduled = false;
                        }
                        queuedJobList.Add(job);
                    }
                    OnJobQueued(job);
                }
            }

            OnQueuedJobsChanged();
            return true;
        }

        public void DequeueJob(IJob job)
        {
            DequeueJobs(new List<IJob> { job });
        }

        /// <summary>
        /// Iterates over a copy, so a caller may pass the live queue. The running job is skipped,
        /// and notifications are raised after the lock is released.
        /// </summary>
        public void DequeueJobs(IEnumerable<IJob> jobsToDequeue)
        {
            List<IJob> jobsToRemove = new List<IJob>();

            lock (queuedJobList)
            {
                foreach (var job in jobsToDequeue.ToList())
                {
                    if (job != CurrentJob)
                    {
                        queuedJobList.Remove(job);
                        jobsToRemove.Add(job);
                    }
                }
            }

            jobsToRemove.ForEach(job => OnJobDequeued(job));
            OnQueuedJobsChanged();
        }

        public IJob FindJob(Guid jobGuid)
        {
            return FindJob<IJob>(job => job.Guid == jobGuid);
        }

        /// <summary>
        /// A null condition matches every job of type T; the first match in queue order is
        /// returned.
        /// </summary>
        public T FindJob<T>(Predicate<T> condition = null) where T : class, IJob
        {
            condition = condition ?? (job => true);
            lock(this.queuedJobList)
            {
                return this.queuedJobList.FirstOrDefault(job => job is T ? condition(job as T) : false) as T;
            }
        }

        public bool IsLayerInJob<T>(Guid layerGuid, bool includeUnScheduled = false, bool includeCompleted = false, Predicate<T> condition = null) where T : class, IQueryTileLayerJob
        {
            return GetJobFromLayer<T>(layerGuid, includeUnScheduled, includeCompleted, condition) != null;
        }

        /// <summary>
        /// By default only scheduled jobs that are not UnStartable count. Example: an UnStartable,
        /// unscheduled job for the layer is found only when both includeUnScheduled and
        /// includeCompleted are true.
        /// </summary>
        public IJob GetJobFromLayer<T>(Guid layerGuid, bool includeUnScheduled = false, bool includeCompleted = false, Predicate<T> condition = null) where T : class, IQueryTileLayerJob
        {
            lock (queuedJobList)
            {
                if (condition == null)
                {
                    condition = (T job) => true;
                }
                foreach (IJob job in queuedJobList)
                {
                    T tJob = job as T;

                    if (tJob != null && tJob.Contains(layerGuid) &&
                        (tJob.IsScheduled || includeUnScheduled)
                          && ((tJob.JobState != JobState.UnStartable) || includeCompleted)
                          && condition(tJob))
                    {
                        return job;
                    }
                }

                return null;
            }
        }

        /// <summary>
        /// Adds the requirement that the job is not Idle to the caller's condition; scheduled and
        /// not UnStartable are still required by the default filters.
        /// </summary>
        public bool IsLayerInRunningJob<T>(Guid layerGuid, Predicate<T> condition = null) where T : class, IQueryTileLayerJob
        {
            Predicate<T> runningCondition = tileLayerJob =>
                         (condition == null || condition(tileLayerJob)) &&
                         (tileLayerJob.JobState != JobState.Idle);

            return IsLayerInJob<T>(layerGuid, false, false, runningCondition);
        }

        /// <summary>
        /// A job already at index 0 stays put; a job not yet in the queue gets inserted at the
        /// front, because Remove then has nothing to remove.
        /// </summary>
        public void BringJobToFront(IJob job)
        {
            if (queuedJobList == null)
            {
                throw new InvalidOperationException("Cannot manipulate jobs when no project is loaded.");
            }

            lock (queuedJobList)
            {
                if (queuedJobList.IndexOf(job) != 0)
                {
                    queuedJobList.Remove(job);
                    queuedJobList.Insert(0, job);
                }
            }
            OnQueuedJobsChanged();
        }

        /// <summary>
        /// Decreases the index of the given job by 1
        /// </summary>
        /// <param name="job"></param>
        public void BringJobForward(IJob job)
        {
            if (queuedJobList == null)
            {
                throw new InvalidOperationException("Cannot manipulate jobs when no project is loaded.");
            }

            lock (queuedJobList)
            {
                int pos = queuedJobList.IndexOf(job);
                // Example: in [A,B,C], bringing C forward finds index 2, removes it and inserts at
                // 1, giving [A,C,B].
                if(pos !=0)
                {
                    queuedJobList.Remove(job);
                    queuedJobList.Insert(pos - 1, job);
                }
            }
            OnQueuedJobsChanged();
        }


        /// <summary>
        /// Increases the index of the given job by 1
        /// </summary>
        /// <param name="job"></param>
        public void SendJobBack(IJob job)
        {
            if (queuedJobList == null)
            {
                throw new InvalidOperationException("Cannot manipulate jobs when no project is loaded.");
            }

            lock (queuedJobList)
            {
                var index = queuedJobList.IndexOf(job);
                // Example: in [A,B,C], sending A back finds index 0, removes it and inserts at 1,
                // giving [B,A,C].
                if (index == queuedJobList.Count - 1) 
                {  //Cannot be sent further back.
                    return;
                }
                queuedJobList.Remove(job);
                queuedJobList.Insert(index + 1, job);
            }
            OnQueuedJobsChanged();
        }

        public void SendJobToBack(IJob job)
        {
            if (queuedJobList == null)
            {
                throw new InvalidOperationException("Cannot manipulate jobs when no project is loaded.");
            }
            lock (queuedJobList)
            {
                // A job already at the last index is left alone; otherwise it is moved to the end.
                if (queuedJobList.IndexOf(job) == queuedJobList.Count - 1)
                {  //It is already at the back
                    return;
                }
                queuedJobList.Remove(job);
                queuedJobList.Add(job);
            }
            OnQueuedJobsChanged();
        }

        /// <summary>
        /// Position counts in the queue as it was before the move. Example: in [A,B,C], sending A
        /// (index 0) to position 2 removes it, then inserts at 1, giving [B,A,C], so A lands right
        /// before C.
        /// </summary>
        public void SendJobToPosition(IJob job, int position)
        {
            if (queuedJobList == null)
            {
                throw new InvalidOperationException("Cannot manipulate jobs when no project is loaded.");
            }

            lock (queuedJobList)
            {
                var index = queuedJobList.IndexOf(job);

                queuedJobList.RemoveAt(index);
                //After removing the element, all the jobs behind this job will be shiftet one position earlier. Therefore, we need to subtract one if the target position is after the previous position, to get the right target.
                //Example: I want to send job A to position two. A queue: [B,C,A]. The new queue would be: [A,B,C]. So the effective position at which the drop was executed is [1]. 
                queuedJobList.Insert(index < position ? position - 1 : position, job);
            }
            OnQueuedJobsChanged();
        }

        /// <summary>
        /// Checks the first startable job of each engine type and collects errors under the lock,
        /// then shows the dialogs on the dispatcher after the lock is released. Yes runs the
        /// engine's fix action, No or Ok removes or unschedules that engine's jobs, and Cancel ends
        /// the loop and fails the check.
        /// </summary>
        public bool CheckAllJobsPrerequisites()
        {
            ICollection<JobError> errorMessages = new Collection<JobError>();
            lock (queuedJobList)
            {
                // find first type of job for all unique job engines and check their prerequisites
                ICollection<Type> checkedEngineTypes = new Collection<Type>();
                foreach (var job in queuedJobList)
                {
                    if (IsJobStartable(job))
                    {
                        IJobEngine engine = this.engineList.Find(e => e.CanServeJob(job));

                        if (!checkedEngineTypes.Contains(engine.GetType()))
                        {
                            Tuple<string, Func<bool>> errorTuple = null;
                            if (!engine.CheckPrerequisites(job, out errorTuple))
                            {
                                // The hint tells the user what the buttons do, depending on
                                // whether a fix action exists.
                                string hint = errorTuple?.Item2 != null ? errorMessageActionHint : errorMessageRemoveHint;
                                errorMessages.Add(new JobError(job, job.DisplayName + ": " + errorTuple?.Item1 + hint, errorTuple?.Item2));

                            }
                            checkedEngineTypes.Add(engine.GetType());
                        }
                    }
                }
            }

            bool success = true;
            bool cancelStart = false;

            foreach (JobError jobError in errorMessages)
            {
                // Starts as Cancel, which fails the check, unless the dispatched dialog assigns
                // another result.
                DialogResults result = DialogResults.Cancel;

                DispatcherService.Invoke(new Action(() =>
                {
                    result = jobError.Action != null
                    ? this.DialogService.ShowMessage("Warning", jobError.Message, MessageDialog.ButtonPreset.YesNo, MessageDialog.DialogIcon.Warning)
                    : this.DialogService.ShowMessage("Warning", jobError.Message, MessageDialog.ButtonPreset.Ok, MessageDialog.DialogIcon.Warning);
                }));


                switch (result)
                {
                    // The fix action's own result decides whether the start may go on.
                    case MessageDialog.Result.Yes: success &= jobError.Action(); break;
                    case MessageDialog.Result.No:
                    case MessageDialog.Result.Ok: success &= RemoveJobs(engineList.Find(e => e.CanServeJob(jobError.Job))); break;
                    case MessageDialog.Result.Cancel: success = false; cancelStart = true; break;
                    default:
                        break;
                }

                if (cancelStart)
                {
                    break;
                }
            }

            // An empty queue fails the check even when no errors were found.
            return (queuedJobList.Count != 0) && success;
        }

        /// <summary>
        /// Jobs of the engine that can be dequeued are removed and handed to their manager for
        /// removal; those that cannot, such as the running job, are only unscheduled. Returns true
        /// when any job was removed or unscheduled, and raises QueuedJobsChanged once per removed
        /// job.
        /// </summary>
        private bool RemoveJobs(IJobEngine jobEngine)
        {
            bool anyJobsRemoved = false;
            lock (queuedJobList)
            {
                // find all jobs of given type and decide whether they can be removed
                List<IJob> jobsToRemove = new List<IJob>();
                foreach (var job in queuedJobList)
                {
                    //handle only jobs of given engine that are queued
                    if (jobEngine.CanServeJob(job))
                    {
                        if (CanDequeueJob(job))
                        {
                            jobsToRemove.Add(job);
                        }
                        else
                        {
                            job.IsScheduled = false;
                            anyJobsRemoved = true;
                        }
                    }
                }

                foreach (var job in jobsToRemove)
                {
                    if (queuedJobList.Contains(job))
                    {
                        bool result = queuedJobList.Remove(job);
                        anyJobsRemoved |= result;

                        if (result)
                        {
                            OnJobDequeued(job, true);
                            OnQueuedJobsChanged();
                        }
                    }
                }

                return anyJobsRemoved;
            }
        }

        /// <summary>
        /// Starts only when CanStart is true and logs any exception instead of throwing it,
        /// returning false in both cases.
        /// </summary>
        public bool TryStart()
        {
            if (!CanStart)
            {
                return false;
            }

            try
            {
                Start();
                return true;
            }
            catch (Exception e)
            {
                Properties.Log.Error("Exception thrown while trying to start JobDirector", e);
                return false;
            }
        }

        /// <summary>
        /// A failed prerequisite check returns quietly. Only this entry point sets
        /// jobExecutionStartTime, which TimeElapsed reads.
        /// </summary>
        public void Start()
        {
            Properties.Log.Info("Job Director starting");
            if (!CheckAllJobsPrerequisites())
            {
                Properties.Log.Info("Job Director start: Prerequisites not met");
                return;
            }
            IJob nextJob = this.GetNextWaitingJob<IJob>();
            if (nextJob != null)
            {
                this.jobExecutionStartTime = DateTime.Now;
                StartJob(nextJob);
            }
        }

        /// <summary>
        /// A second call does nothing while a stop is pending. An engine without stop support only
        /// switches the director to Stopping; its job runs on, and StopRequested keeps GotoNextJob
        /// from continuing afterwards.
        /// </summary>
        public void Stop()
        {
            if (this.StopRequested)
            { 
                return;
            }

            Properties.Log.Info("Job Director stopping");
            var runningJob = this.CurrentJob;
            try
            {
                if (this.CurrentJobEngine != null && this.CurrentJobEngine.SupportsStop)
                {
                    // if engine is currently starting, wait until execution really started, else tasks could have been generated with a delay afterwards
                    if (this.CurrentJobEngine.State == JobState.Starting)
                    {
                        // Stopping is deferred to the engine's next StateChanged, where
                        // JobEngineStopHandler detaches itself and stops the engine.
                        this.CurrentJobEngine.StateChanged += JobEngineStopHandler;
                    }
                    else
                    {
                        this.State = JobState.Stopping;
                        this.StopEngine(CurrentJobEngine);
                    }
                }
                else
                {
                    this.State = JobState.Stopping;
                }
                this.StopRequested = true;
            }
            catch (Exception exception)
            {
                Properties.Log.Error("Exception during JobDirector.Stop", exception);
                OnError(exception, runningJob);
                CleanupAfterStop();
            }
        }

        /// <summary>
        /// Finds the layer's acquisition job even when it is unscheduled, clears the queued and
        /// in-progress flags of unacquired tiles, and completes the job. The job is not dequeued
        /// here, and no next job is started.
        /// </summary>
        public void MarkAsDone(ITileLayer tileLayer)
        {
            var job = GetJobFromLayer<IAcquisitionJob>(tileLayer.Guid, true);

            if (job == null)
            {
                return;
            }

            // all tiles should at least not be detected as neither queued nor in progress 
            foreach (var t in tileLayer.Tiles)
            {
                if (!t.Acquired && t.Queued)
                {
                    t.Queued = false;
                    t.InProgress = false;
                }
            }

            FinishJob(job);
        }

        /// <summary>
        /// Detaches first, so the handler runs only for the first state change after the stop
        /// request.
        /// </summary>
        private void JobEngineStopHandler(object sender, EventArgs e)
        {
            (sender as IJobEngine).StateChanged -= JobEngineStopHandler;
            State = JobState.Stopping;
            StopEngine(sender as IJobEngine);
        }

        /// <summary>
        /// Preemption is only possible while the director is Idle.
        /// </summary>
        public bool CanPreemptJob()
        {
            if (queuedJobList == null)
            {
                return false;
            }

            if (State != JobState.Idle)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Like the parameterless overload, but the job must also have an engine that can serve it.
        /// </summary>
        public bool CanPreemptJob(IJob job)
        {
            if (queuedJobList == null)
            {
                return false;
            }

            if (State != JobState.Idle)
            {
                return false;
            }
            IJobEngine engine;
            lock (this.engineList)
            {
                engine = this.engineList.Find(e => e.CanServeJob(job));
            }
            return engine != null;
        }

        /// <summary>
        /// Returns false instead of throwing when the job cannot be preempted or fails to start.
        /// </summary>
        public bool TryPreemptJob(IJob job)
        {
            if (!CanPreemptJob(job))
            {
                return false;
            }

            try
            {
                PreemptJob(job);
                return true;
            }
            catch (Exception e)
            {
                Properties.Log.Error("Exception thrown while trying to preempt job", e);
                return false;
            }
        }

        /// <summary>
        /// Marks the run preemptive before queuing, queues the job while Idle so it stays
        /// scheduled, moves it to the front and starts it. When it ends, CleanupAfterEngine
        /// dequeues it again and GotoNextJob starts nothing else.
        /// </summary>
        public void PreemptJob(IJob job)
        {
            if (queuedJobList == null)
            {
                throw new InvalidOperationException("Cannot run jobs when no project is loaded.");
            }

            if (State != JobState.Idle)
            {
                throw new InvalidOperationException("Can only preempt when director is idle!");
            }

            IJobEngine engine;
            lock (this.engineList)
            {
                engine = this.engineList.Find(e => e.CanServeJob(job));
            }
            if (engine != null)
            {
                PreemptiveRun = true;
                QueueJobInternal(job);
                BringJobToFront(job);
                StartJob(job);
            }
            else
            {
                throw new ArgumentException("No engine for Job type", nameof(job));
            }
        }

        /// <summary>
        /// Raises CanStartChanged only when the value actually changes; UpdateState recomputes it.
        /// </summary>
        public bool CanStart
        {
            get { return canStart; }
            set
            {
                if (canStart != value)
                {
                    canStart = value;
                    OnCanStartChanged();
                }
            }
        }

        /// <summary>
        /// Stopping is offered only while a job runs and no stop is pending.
        /// </summary>
        public bool CanStop
        {
            get { return State == JobState.Running && !StopRequested; }
        }

        /// <summary>
        /// True when Idle and no queued job is startable, so a queue holding only unscheduled or
        /// UnStartable jobs counts as empty.
        /// </summary>
        public bool IdleWithNoJobs
        {
            get
            {
                lock (queuedJobList)
                {
                    return State == JobState.Idle && !queuedJobList.Any(job => IsJobStartable(job));
                }
            }
        }

        public bool IdleWithJobsQueued
        {
            get
            {
                lock (queuedJobList)
                {
                    return State == JobState.Idle && this.GetNextWaitingJob<IJob>() != null;
                }
            }
        }

        public bool IsPreempting
        {
            get
            {
                return PreemptiveRun;
            }
        }

        /// <summary>
        /// ReadOnlyCollection wraps the live list rather than copying it, so later queue changes
        /// show through the returned view.
        /// </summary>
        public ReadOnlyCollection<IJob> QueuedJobs
        {
            get 
            { 
                if (queuedJobList != null)
                {
                    ReadOnlyCollection<IJob> jobs;
                    lock (queuedJobList)
                    {
                        jobs = new ReadOnlyCollection<IJob>(queuedJobList);
                    }

                    return jobs;
                }
                return new ReadOnlyCollection<IJob>(new List<IJob>());
            }
        }

        /// <summary>
        /// Raises CurrentJobChanged with both the old and the new job whenever the reference
        /// changes.
        /// </summary>
        public IJob CurrentJob
        {
            get { return this.currentJob; }
            private set
            {
                if (this.currentJob != value)
                {
                    IJob lastJob = this.currentJob;
                    this.currentJob = value;
                    OnCurrentJobChanged(lastJob, currentJob);
                }
            }
        }

        public string CurrentActivityDescription
        {
            get { return this.currentActivityDescription; }
            private set
            {
                if (this.currentActivityDescription != value)
                {
                    this.currentActivityDescription = value;
                    this.CurrentActivityDescriptionChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        public bool CurrentJobSupportsStop
        {
            get
            {
                return this.CurrentJobEngine != null && this.CurrentJobEngine.SupportsStop;
            }
        }
        
        /// <summary>
        /// Leaving Starting reports progress 0 to the time manager for the current job; every
        /// change then recomputes CanStart and raises StateChanged.
        /// </summary>
        public JobState State
        {
            get { return state; }
            private set
            {
                if (state != value)
                {
                    if (state == JobState.Starting)
                    {
                        jobTimeManager.UpdateProgressTime(CurrentJob?.Guid, 0.0);
                    }
                    state = value;
                    UpdateState();
                    this.StateChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// The first value is always stored; later values only when they differ beyond the delta.
        /// Each stored value updates the time manager and the layer's elapsed acquisition time
        /// before ProgressChanged is raised.
        /// </summary>
        public double Progress
        {
            get { return this.progress ?? 0.0; }   // return 0 when unknown
            private set
            {
                if (!this.progress.HasValue ||
                    !Maps.Common.Types.Decimal.DoubleEqualsWithDelta(this.progress, value))
                {
                    this.progress = value;

                    jobTimeManager.UpdateProgressTime(CurrentJob?.Guid, this.progress.Value);
                    UpdateElapsedAcqusitionTime();
                    this.ProgressChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        public TimeSpan? TimeRemaining
        {
            get { return this.timeRemaining; }
            private set
            {
                if (timeRemaining != value)
                {
                    this.timeRemaining = value;
                    TimeRemainingChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Measured from the Start call until the director goes idle; null otherwise.
        /// </summary>
        public TimeSpan? TimeElapsed
        {
            get
            {
                if (!jobExecutionStartTime.HasValue)
                {
                    return null;
                }

                return DateTime.Now - jobExecutionStartTime;
            }
        }

        public IJobTimeManager TimeManager
        {
            get { return jobTimeManager; }
        }

        public event EventHandler<JobEventArgs> JobQueued;

        public event EventHandler<JobEventArgs> JobDequeued;

        public event EventHandler QueuedJobsChanged;

        public event EventHandler<CurrentJobChangedEventArgs> CurrentJobChanged;

        public event EventHandler CanStartChanged;

        public event EventHandler CanResumeChanged;

        public event EventHandler StateChanged;

        public event EventHandler ProgressChanged;

        public event EventHandler TimeRemainingChanged;

        public event EventHandler CurrentActivityDescriptionChanged;

        public event EventHandler<JobEventArgs> JobStarted;
        
        public event EventHandler<JobEventArgs> JobScheduled;
     
        public event EventHandler<JobEventArgs> JobCompleted;

        public event EventHandler<JobEventArgs> JobStopped;

        public event EventHandler Completed;

        public event EventHandler DataSpaceNeededChanged;

        public event EventHandler<WarningEventArgs> Warning;

        public event EventHandler<ErrorEventArgs> Error;

        /// <summary>
        /// Walks the Guids in reverse and brings each matching job to the front, unscheduled ones
        /// included. Example: for [L1,L2,L3] the queue then begins with the jobs for L1, L2, L3 in
        /// that order. TryStart follows.
        /// </summary>
        public void RequestAcquisition(IEnumerable<Guid> tileSetLayerGuids)
        {
            foreach (var tileLayerGuid in tileSetLayerGuids.Reverse())
            {
                var job = FindJob<IAcquisitionJob>(acqJob => acqJob.Contains(tileLayerGuid) && IsJobStartable(acqJob,false));
                if (job != null)
                {
                    BringJobToFront(job);
               }
                else
                {
                    Properties.Log.Info("Failed to acquire tile layer: " + tileLayerGuid + ". No job found.");
                }
            }

            TryStart();
        }

        public void RequestQueue(IEnumerable<Guid> tileSetLayerGuids)
        {
            UpdateQueuedState(tileSetLayerGuids, true);
        }

        public void RequestDequeue(IEnumerable<Guid> tileSetLayerGuids)
        {
            UpdateQueuedState(tileSetLayerGuids, false);
        }

        /// <summary>
        /// Uses the same reverse walk as RequestAcquisition; setting IsScheduled raises the job's
        /// PropertyChanged, which recomputes CanStart and raises JobScheduled.
        /// </summary>
        private void UpdateQueuedState(IEnumerable<Guid> tileSetLayerGuids, bool queued)
        {
            foreach (Guid tileLayerGuid in tileSetLayerGuids.Reverse())
            {
                var job = FindJob<IAcquisitionJob>(acqJob => acqJob.Contains(tileLayerGuid) && IsJobStartable(acqJob, false));
                if (job!=null)
                {
                    BringJobToFront(job);
                    job.IsScheduled = queued;
                }
                else
                {
                    Properties.Log.Info("Failed to " + (queued ? string.Empty : "de-") + "queue tile layer: " + tileLayerGuid + ". No job found.");
                }
            }
        }

        /// <summary>
        /// Picks and subscribes the engine, switches to Running, marks the job scheduled, starts
        /// its timer, makes it current and resets progress before the engine starts. A failure
        /// reports Error, cleans up to Idle and skips JobStarted.
        /// </summary>
        private void StartJob(IJob job)
        {
            lock (this.engineList)
            {
                CurrentJobEngine = this.engineList.Find(e => e.CanServeJob(job));
            }
            if (CurrentJobEngine == null)
            {
                throw new InvalidOperationException($"No engine for Job type {job.GetType()}");
            }

            // retrieve hint before starting the job from the engine - otherwise an artificial progress is set that would mislead the estimation
            
            CurrentActivityDescription = CurrentJobEngine.CurrentActivityDescription;

            try
            {
                // State becomes Running before CurrentJob is set, so the progress reset from
                // leaving Starting is not recorded for this job.
                State = JobState.Running;

                Properties.Log.Info("Starting job " + IdentifyJob(job));
                
                // Forcing IsScheduled true lets a preempted or skipped job count as scheduled
                // while it runs.
                job.IsScheduled = true;
                jobTimeManager.Start(job.Guid);
                CurrentJob = job;
                TimeRemaining = jobTimeManager.GetTotalTime();

                Progress = 0.0;
                UpdateElapsedAcqusitionTime();
                CurrentJobEngine.Start(job);
            }
            catch (Exception exception)
            {
                Properties.Log.Error("Exception during jobEngine start", exception);
                OnError(exception, job);
                CleanupAfterStop();
                return;
            }

            OnJobStarted(job);
        }

        protected T GetNextWaitingJob<T>(bool includeUnScheduled = false, Predicate<T> condition = null) where T : class, IJob
        {
            // The first startable job in queue order, or null.
            return this.GetWaitingJobs(includeUnScheduled, condition).FirstOrDefault();
        }

        /// <summary>
        /// Collects startable jobs of type T in queue order; unscheduled jobs count only when
        /// includeUnScheduled is true.
        /// </summary>
        private IList<T> GetWaitingJobs<T>(bool includeUnScheduled = false, Predicate<T> condition = null) where T : class, IJob
        {
            condition = condition ?? (job => true);
            lock (this.queuedJobList)
            {
                List<T> jobs = new List<T>();
                foreach (var job in this.queuedJobList)
                {
                    if (job is T && IsJobStartable(job, !includeUnScheduled) && condition(job as T))
                    {
                        jobs.Add(job as T);
                    }
                }
                return jobs;
            }
        }

        public bool IsAnyJobWaiting<T>(bool includeUnScheduled = false, Predicate<T> condition = null) where T : class, IJob
        {
            condition = condition ?? (job => true);
            lock (this.queuedJobList)
            {
                return this.queuedJobList.Any(job =>
                    job is T && this.IsJobStartable(job, !includeUnScheduled) && condition(job as T));
            }
        }

        /// <summary>
        /// A job is startable when it is Idle, reports CanBeStarted, and is scheduled unless the
        /// check is turned off. Example: an Idle, unscheduled job with CanBeStarted passes only
        /// when checkIScheduled is false.
        /// </summary>
        private bool IsJobStartable(IJob job, bool checkIScheduled = true)
        {
            if (job.IsScheduled || !checkIScheduled)
            {
                if(job.JobState == JobState.Idle)
                {
                    return job.CanBeStarted;
                }
            }
            return false;
        }

        private bool IsJobRunning(IJob job)
        {
            // Starting, Running and Stopping all count as running.
            return job.JobState == JobState.Running || job.JobState == JobState.Starting ||  job.JobState == JobState.Stopping;
        }
        

        private async Task<DataSize> GetJobEstimation(IJob job, CancellationToken cancellationToken)
        {
            // On a cache miss the job estimates its size; two calls racing for the same job may
            // both estimate, and the later result is stored.
            if (!this.dataSpaceEstimationsCache.TryGetValue(job.Guid, out var estimation))
            {
                estimation = await job.EstimateDataSpaceNeededAsync(cancellationToken);
                this.dataSpaceEstimationsCache[job.Guid] = estimation;
            }
            
            return estimation;
        }

        private async Task GetJobTimeEstimation(IJob job)
        {
            await job.EstimateTimeNeededAsync();
        }

        private void InvalidateEstimationInCache(IJob job)
        {
            ((IDictionary<Guid, DataSize>)this.dataSpaceEstimationsCache).Remove(job.Guid);
        }

        /// <summary>
        /// Estimates startable and running jobs concurrently and sums what is left to acquire.
        /// Example: estimates of (Total 100, Acquired 40) and (Total 50, Acquired 50) give 60 + 0 =
        /// 60.
        /// </summary>
        public async Task<Int64> CalculateRequiredSpaceForJobsAsync(CancellationToken cancellationToken)
        {
            // copy the queue, because we don't want to block other threads when the estimation might take a while
            List<IJob> queueCopy;
            lock (this.queuedJobList)
            {
                queueCopy = this.queuedJobList.ToList();
            }

            List<Task<DataSize>> tasks = new List<Task<DataSize>>();
            foreach (var job in queueCopy)
            {
                if (IsJobStartable(job) || IsJobRunning(job)) 
                {
                    tasks.Add(GetJobEstimation(job, cancellationToken));
                }
            }

            await Task.WhenAll(tasks).ConfigureAwait(false);
            return tasks.Sum(x => x.Result.Total-x.Result.Acquired);                
        }

        public async Task CalculateTimeNeededForJobsAsync()
        {
            await CalculateTimeNeededForJobsAsyncInternal();
        }

        /// <summary>
        /// Runs the time estimates one after another on a copy of the queue; the results are held
        /// by the jobs themselves.
        /// </summary>
        private async Task CalculateTimeNeededForJobsAsyncInternal()
        {
            // copy the queue, because we don't want to block other threads when the estimation might take a while
            List<IJob> queueCopy;
            lock (this.queuedJobList)
            {
                queueCopy = this.queuedJobList.ToList();
            }

            foreach (var job in queueCopy)
            {
                if (IsJobStartable(job) || IsJobRunning(job))
                {
                    await GetJobTimeEstimation(job);
                }
            }
        }

        /// <summary>
        /// Adds the time since the previous call to the current single-acquisition layer's
        /// ElapsedAcquisitionTime. Preview jobs, other job types and layers missing from the
        /// current project are skipped. Example: calls at 0 s, 5 s and 12 s add 0, 5 and 7 seconds.
        /// </summary>
        private void UpdateElapsedAcqusitionTime()
        {
            if (CurrentJob is ITilePreviewJob)
            {
                return;
            }

            if (!(CurrentJob is ISingleAcquisitionJob job))
            {
                return;
            }

            if (!(projectService.CurrentProject?.FindLayer(job.TileLayerGuid) is TileLayer tileLayer))
            {
                return;
            }

            var delta = lastTimeStamp.HasValue ? DateTime.Now - lastTimeStamp.Value : TimeSpan.Zero;
            lastTimeStamp = DateTime.Now;

            tileLayer.ElapsedAcquisitionTime = (tileLayer.ElapsedAcquisitionTime ?? TimeSpan.Zero) + delta;
        }

        private void WatchJob(IJob job)
        {
            job.PropertyChanged += Job_PropertyChanged;
            job.DataSpaceNeededChanged += Job_DataSpaceNeededChanged;
        }

        private void UnWatchJob(IJob job)
        {
            job.PropertyChanged -= Job_PropertyChanged;
            job.DataSpaceNeededChanged -= Job_DataSpaceNeededChanged;
        }

        /// <summary>
        /// Changes to scheduling, state or startability recompute CanStart and tell listeners that
        /// the space estimate may have changed; a scheduling change also raises JobScheduled.
        /// </summary>
        private void Job_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(IJob.IsScheduled)
                || e.PropertyName == nameof(IJob.JobState)
                || e.PropertyName == nameof(IJob.CanBeStarted))
            {
                UpdateState();
                OnDataSpaceNeededChanged();
            }
            if (e.PropertyName == nameof(IJob.IsScheduled))
            {
                OnJobScheduled(sender as IJob);
            } 
        }

        private void Job_DataSpaceNeededChanged(object sender, EventArgs e)
        {
            // The cached size estimate is dropped so the next space calculation asks the job
            // again.
            InvalidateEstimationInCache(sender as IJob);
            this.OnDataSpaceNeededChanged();
        }

        private void UpdateState()
        {
            // CanStart is true only while Idle with at least one startable job queued.
            CanStart = (State == JobState.Idle && IsAnyJobWaiting<IJob>());
        }

        /// <summary>
        /// Elapsed time is updated before CleanupAfterEngine clears CurrentJob and lastTimeStamp;
        /// in the other order the final interval would not be added to the layer.
        /// </summary>
        private void CleanupAfterStop()
        {
            UpdateElapsedAcqusitionTime();
            CurrentActivityDescription = string.Empty;
            TimeRemaining = null;
            State = JobState.Idle;
            jobExecutionStartTime = null;

            CleanupAfterEngine();

            PreemptiveRun = false;
            StopRequested = false;
    }

        /// <summary>
        /// The job is captured before CurrentJob is cleared, so in a preemptive run DequeueJob no
        /// longer sees it as the current job and removes it.
        /// </summary>
        private void CleanupAfterEngine()
        {
            IJob job = CurrentJob;
            CurrentJobEngine = null;
            CurrentJob = null;
            progress = null;
            lastTimeStamp = null;

            if (PreemptiveRun)
            {
                DequeueJob(job);
            }
        }

        private void OnQueuedJobsChanged()
        {
            // The time manager is reloaded with the whole queue before CanStart is recomputed and
            // listeners are notified.
            jobTimeManager.LoadJobs(queuedJobList);
            UpdateState();
            this.OnDataSpaceNeededChanged();
            this.QueuedJobsChanged?.Invoke(this, EventArgs.Empty);
        }

        private void OnDataSpaceNeededChanged()
        {
            this.DataSpaceNeededChanged?.Invoke(this, EventArgs.Empty);
        }

        private void OnJobQueued(IJob job)
        {
            WatchJob(job);
            JobQueued?.Invoke(this, new JobEventArgs(job));
        }

        /// <summary>
        /// Drops the cache entry and the event hooks, raises JobDequeued, then removes the job
        /// through its manager when asked or when it is UnStartable, and disposes it otherwise.
        /// </summary>
        private void OnJobDequeued(IJob job, bool removeJob = false)
        {
            InvalidateEstimationInCache(job);
            UnWatchJob(job);
            this.JobDequeued?.Invoke(this, new JobEventArgs(job));
            if (removeJob || job.JobState == JobState.UnStartable)
            {
                RemoveJob(job);
            }
            else
            {
                DisposeJob(job);
            }
        }

        protected virtual void OnCurrentJobChanged(IJob lastJob, IJob currentJob)
        {
            this.CurrentJobChanged?.Invoke(this, new CurrentJobChangedEventArgs(lastJob, currentJob));
        }

        private void OnCanStartChanged()
        {
            this.CanStartChanged?.Invoke(this, EventArgs.Empty);
        }

        private void OnCanResumeChanged()
        {
            this.CanResumeChanged?.Invoke(this, EventArgs.Empty);
        }

        private void OnCompleted()
        {
            this.Completed?.Invoke(this, EventArgs.Empty);
        }

        private void OnJobStarted(IJob job)
        {
            JobStarted?.Invoke(this, new JobEventArgs(job));
        }

        protected virtual void OnJobCompleted(IJob job)
        {
            JobCompleted?.Invoke(this, new JobEventArgs(job));
        }

        private void OnJobStopped(IJob job)
        {
            this.JobStopped?.Invoke(this, new JobEventArgs(job));
        }

        private void OnJobScheduled(IJob job)
        {
            this.JobScheduled?.Invoke(this, new JobEventArgs(job));
        }

        private void OnWarning(string warningMessage)
        {
            OnWarning(warningMessage, false, out _);
        }

        /// <summary>
        /// Without any listener the engine is told to continue.
        /// </summary>
        private void OnWarning(string warningMessage, bool askToContinue, out bool canContinue)
        {
            var handler = this.Warning;
            if (handler != null)
            {
                var e = new WarningEventArgs(warningMessage, askToContinue);
                handler?.Invoke(this, e);
                canContinue = e.CanContinue;
            }
            else
            {
                canContinue = true;
            }
        }

        /// <summary>
        /// The job is not passed to the Error event; overrides receive it.
        /// </summary>
        protected virtual void OnError(Exception ex, IJob job)
        {
            Error?.Invoke(this, new ErrorEventArgs(ex));
        }
    }
}
