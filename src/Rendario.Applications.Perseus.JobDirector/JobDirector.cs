/*
 * Runs a queue of jobs one at a time on pluggable engines, while pluggable job managers load,
 * save, remove or dispose those jobs. Jobs enter the queue from the saved project, from tile-layer
 * events, from queue calls or by preemption. Start checks prerequisites and runs the first
 * scheduled, idle, startable job in queue order. Engine Completed, Stopped and Error events then
 * drive cleanup and chaining to the next waiting job. State, Progress, TimeRemaining and CanStart
 * follow engine and job events and are republished as change events, and the time manager is
 * reloaded with the whole queue on every queue change.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Rendario.Applications.Common.Tasks;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.JobDirector;
using Rendario.Applications.Perseus.JobDirector.Dialogs;
using Rendario.Applications.Perseus.JobDirector.Properties;
using Rendario.Applications.Perseus.Project;
using Maps.Common.PerseusBase;
using Maps.Common.Services;
using Maps.Plugins.Data;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs;
using Maps.Plugins.Interfaces.Services.DialogService;
using IProjectService = Rendario.Applications.Perseus.Interfaces.IProjectService;


namespace Rendario.Applications.Perseus.JobDirector
{
    public class JobDirector : IJobDirector, IAcquisitionRequestService
    {
        /// <summary>
        /// Tracks per-job progress times. Its TotalTimeChanged event feeds TimeRemaining. It is
        /// started for each job in StartJob and reloaded with the whole queue whenever the queue
        /// changes.
        /// </summary>
        private readonly JobTimeManager jobTimeManager;

        private readonly IPerseusApplication application;

        /// <summary>
        /// An engine is picked as the first one whose CanServeJob accepts a job, so list order
        /// decides which engine serves a job that several accept. Most access happens under a lock
        /// on the list itself.
        /// </summary>
        private readonly List<IJobEngine> engineList;

        /// <summary>
        /// Managers are matched by PluginGuid when loading and by CanServe when saving, removing or
        /// disposing. Unlike engines, duplicates are not filtered out when they are added.
        /// </summary>
        private readonly List<IJobManager> jobManagerList;

        /// <summary>
        /// Contains a mapping where each key is a jobGuid and the value (DataSize) represents
        /// an estimation on the minimum space required for all the tiles.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, DataSize> dataSpaceEstimationsCache = new ConcurrentDictionary<Guid, DataSize>();

        /// <summary>
        /// Resolved from MapsServices on every access rather than held in a field, as are the two
        /// services below.
        /// </summary>
        private IProjectService projectService => MapsServices.GetService<IProjectService>();

        private IDialogService dialogService => MapsServices.GetService<IDialogService>();

        private IDispatcherService dispatcherService => MapsServices.GetService<IDispatcherService>();


        /// <summary>
        /// Backing field for CurrentJobEngine. It is set only through that property, so the event
        /// subscriptions move along with it.
        /// </summary>
        private IJobEngine currentJobEngine;
        private string currentActivityDescription = string.Empty;
        /// <summary>
        /// True while a job started by PreemptJob runs. It stops chaining to the next job after
        /// completion, makes CleanupAfterEngine dequeue the preempted job, and keeps that job from
        /// setting the acquisition flag.
        /// </summary>
        private bool preemptiveRun;
        /// <summary>
        /// Set when a non-preemptive acquisition job that uses the microscope starts. It is cleared
        /// only when AcquisitionCompleted or AcqusitionIdleAfterError is raised, so it can stay set
        /// across several chained jobs.
        /// </summary>
        private bool acqusitionJobExecuted;
        /// <summary>
        /// Set by Stop and reset when the run ends, in GotoNextJob or CleanupAfterStop. While it is
        /// true, a second Stop does nothing, CanStop is false and no further job is chained.
        /// </summary>
        private bool stopRequested;

        /// <summary>
        /// The queue in execution order: GetWaitingJobs walks it front to back, so position decides
        /// which job runs next. Most readers and writers lock on this collection.
        /// </summary>
        private Collection<IJob> queuedJobList = new Collection<IJob>();
        private JobState state;
        /// <summary>
        /// Null until the first Progress assignment and again after CleanupAfterEngine. The next
        /// assignment after that therefore always raises ProgressChanged.
        /// </summary>
        private double? progress;
        /// <summary>
        /// Set only by Start, so TimeElapsed is null during a run started by PreemptJob. It is kept
        /// while GotoNextJob chains jobs and cleared when the director goes idle.
        /// </summary>
        private DateTime? jobExecutionStartTime;
        private TimeSpan? timeRemaining;
        private IJob currentJob;
        private bool canStart;
        /// <summary>
        /// Appended to a prerequisite error that carries an action, which is shown with Yes/No
        /// buttons. The remove hint below goes with errors that have no action and are shown with
        /// only an Ok button.
        /// </summary>
        private string errorMessageActionHint = System.Environment.NewLine + System.Environment.NewLine + "If \"No\" is selected, " + "prerequisites will not be satisfied and all similar jobs will be deselected in the queue.";
        private string errorMessageRemoveHint = System.Environment.NewLine + System.Environment.NewLine + "Select \"Ok\" to deselect similar jobs from the queue.";

        /// <summary>
        /// Wires the director to project lifecycle, layer changes and application closing before
        /// any engine exists; engines and managers arrive later through Initialize. The closing
        /// UpdateState leaves CanStart false, because the queue is still empty.
        /// </summary>
        public JobDirector(IPerseusApplication application)
        {
            this.application = application;
            engineList = new List<IJobEngine>();
            jobManagerList = new List<IJobManager>();
            jobTimeManager = new JobTimeManager();
            jobTimeManager.TotalTimeChanged += JobTimeManager_TotalTimeChanged;

            // Register project watcher
            projectService.CurrentProjectChanged += (o, e) => ProjectManager_CurrentProjectChanged(e.CurrentProject);
            // The outgoing queue is emptied here, with its jobs disposed or removed, before
            // CurrentProjectChanged loads the new project's jobs.
            projectService.CurrentProjectChanging += (o, e) => ProjectManager_CurrentProjectChanging();
            projectService.CurrentProjectWillBeSaved += (o, e) => ProjectManager_CurrentProjectWillBeSaved(e.CurrentProject);
            application.ProjectWatcher.LayerAdded += (o, e) => ProjectWatcher_LayerAdded(e.Layer);
            application.ProjectWatcher.LayerRemoved += (o, e) => projectWatcher_LayerRemoved(e.Layer);
            application.ProjectWatcher.TileLayerReset += (o, e) => projectWatcher_LayerReset(e.TileLayer);
            application.ProjectWatcher.TileLayerChanged += (o, e) => ProjectWatcher_TileLayerChanged(e.TileLayer, e.PropertyChangedEventArgs.PropertyName);
            application.Closing += (o, e) => Application_Closing();

            UpdateState();
        }

        /// <summary>
        /// Republishes the time manager's total as TimeRemaining. The setter raises
        /// TimeRemainingChanged only when the value actually differs.
        /// </summary>
        private void JobTimeManager_TotalTimeChanged(object sender, EventArgs e)
        {
            TimeRemaining = jobTimeManager.GetTotalTime();
        }

        /// <summary>
        /// Pulls every IJobEngine and IJobManager from the plugin container. Until it runs,
        /// QueueJob throws for lack of an engine, and LoadJob can only produce QueuedJob wrappers.
        /// </summary>
        public void Initialize()
        {
            jobTimeManager.Initialize();

            var jobEngines = application.PluginContainer.GetServices<IJobEngine>().ToList();
            var jobManagers = application.PluginContainer.GetServices<IJobManager>();

            AddJobEngines(jobEngines);
            AddJobManagers(jobManagers);
        }

        /// <summary>
        /// An instance that is already registered is ignored. New engines go to the end, so an
        /// earlier engine that also accepts a job type keeps serving it.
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

        private void AddJobEngines(IEnumerable<IJobEngine> engines)
        {
            lock (engineList)
            {
                foreach (var jobEngine in engines)
                {
                    if (!engineList.Contains(jobEngine))
                    {
                        engineList.Add(jobEngine);
                    }
                }
            }
        }

        /// <summary>
        /// Removing the engine of a running job does not detach CurrentJobEngine, which keeps its
        /// event subscriptions until cleanup.
        /// </summary>
        public void RemoveJobEngine(IJobEngine jobEngine)
        {
            lock (engineList)
            {
                engineList.Remove(jobEngine);
            }
        }

        /// <summary>
        /// Managers are appended without a duplicate check, so a manager added twice is consulted
        /// twice by LoadJob.
        /// </summary>
        public void AddJobManager(IJobManager jobManager)
        {
            AddJobManagers(new IJobManager[] { jobManager });
        }

        private void AddJobManagers(IEnumerable<IJobManager> jobManagers)
        {
            lock (jobManagerList)
            {
                foreach (var jobManager in jobManagers)
                {
                    jobManagerList.Add(jobManager);
                }
            }
        }

        #region Project Manager and Watcher
        private void ProjectManager_CurrentProjectWillBeSaved(PerseusProject currentProject)
        {
            SaveJobs(currentProject);
        }

        private void ProjectManager_CurrentProjectChanging()
        {
            ClearJobQueue();
        }

        private void ProjectManager_CurrentProjectChanged(PerseusProject currentProject)
        {
            LoadJobs(currentProject);
        }

        /// <summary>
        /// Each job is announced as dequeued without the removal flag before the list is emptied,
        /// so a completed job is removed and any other job is disposed by its manager. No
        /// QueuedJobsChanged is raised here; LoadJobs raises it after the new project is loaded.
        /// </summary>
        private void ClearJobQueue()
        {
            foreach (var job in queuedJobList)
            {
                OnJobDequeued(job, false);
            }
            queuedJobList.Clear();
        }

        /// <summary>
        /// Rebuilds the queue from the project's saved descriptors, skipping any whose Guid is
        /// already queued, then announces every queued job so that it is watched. Afterwards, each
        /// tile layer without an acquisition job, scheduled or not, gets a new job when its creator
        /// asks for one. With a null project, only QueuedJobsChanged is raised.
        /// </summary>
        private void LoadJobs(PerseusProject project)
        {
            if (project != null)
            {
                var queuedJobDescriptors = project.QueuedJobs;

                foreach (var jobDescriptor in queuedJobDescriptors)
                {
                    var job = LoadJob(jobDescriptor);
                    if (!queuedJobList.Any(j => j.Guid == job.Guid))
                    {
                        queuedJobList.Add(job);
                    }
                }
                // Jobs are announced in a second pass over the whole list, so they start being
                // watched only after all descriptors are loaded.
                foreach (var job in queuedJobList)
                {
                    OnJobQueued(job);
                }
                // Check layers for missing queued jobs (QueueJob announces those itself)
                var layers = project.AllLayers<TileLayer>();
                foreach (var layer in layers)
                {
                    // includeUnScheduled is true, so a layer whose job was only unscheduled is not
                    // given a second job.
                    if (!IsLayerInJob<IAcquisitionJob>(layer.Guid, true))
                    {
                        AddJobForTileLayerIfNeeded(layer);
                    }
                }
            }
            OnQueuedJobsChanged();
        }

        /// <summary>
        /// Asks each manager whose PluginGuid matches the descriptor to load the job by Guid, and
        /// keeps the first result that some engine can serve. If none qualifies, the descriptor is
        /// wrapped in a QueuedJob, which keeps the entry in the queue even when its plugin or
        /// engine is absent.
        /// </summary>
        private IJob LoadJob(IJob queuedJobDescriptor)
        {
            // search for job managers
            foreach (var jobManager in jobManagerList)
            {
                // fast check: only managers of same type as descriptor make sense
                if (jobManager.PluginGuid == queuedJobDescriptor.PluginGuid)
                {
                    // load job
                    var job = jobManager.LoadJob(queuedJobDescriptor.Guid);
                    if (job != null && FindEngineForJob(job) != null)
                    {
                        return job;
                    }
                }
            }
            return new QueuedJob(queuedJobDescriptor);
        }

        /// <summary>
        /// Only persistable jobs that are not completed survive a save. Each one is saved by its
        /// manager, and a QueuedJob descriptor of it goes into the project's QueuedJobs, which
        /// LoadJob later turns back into a job.
        /// </summary>
        private void SaveJobs(PerseusProject currentProject)
        {
            lock (queuedJobList)
            {
                var queuedJobs = new List<IJob>();
                foreach (var job in queuedJobList)
                {
                    if (job is IPersistableJob && job.JobState != JobState.Completed)
                    {
                        SaveJob(job);
                        queuedJobs.Add(new QueuedJob(job));
                    }
                }

                currentProject.QueuedJobs = queuedJobs;
            }
        }
        #endregion

        #region Agent Management
        /// <summary>
        /// Moves all six engine event subscriptions from the old engine to the new one, so only the
        /// current engine can drive the director. Assigning null, as CleanupAfterEngine does, just
        /// detaches the old engine.
        /// </summary>
        private IJobEngine CurrentJobEngine
        {
            get
            {
                return currentJobEngine;
            }
            set
            {
                if (currentJobEngine != value)
                {
                    if (currentJobEngine != null)
                    {
                        currentJobEngine.CurrentActivityDescriptionChanged -= CurrentJobEngine_CurrentActivityDescriptionChanged;
                        currentJobEngine.ProgressChanged -= CurrentJobEngine_ProgressChanged;
                        currentJobEngine.Stopped -= CurrentJobEngine_Stopped;
                        currentJobEngine.Completed -= CurrentJobEngine_Completed;
                        currentJobEngine.Warning -= CurrentJobEngine_Warning;
                        currentJobEngine.Error -= CurrentJobEngine_Error;
                    }
                    currentJobEngine = value;
                    if (currentJobEngine != null)
                    {
                        currentJobEngine.CurrentActivityDescriptionChanged += CurrentJobEngine_CurrentActivityDescriptionChanged;
                        currentJobEngine.ProgressChanged += CurrentJobEngine_ProgressChanged;
                        currentJobEngine.Stopped += CurrentJobEngine_Stopped;
                        currentJobEngine.Completed += CurrentJobEngine_Completed;
                        currentJobEngine.Warning += CurrentJobEngine_Warning;
                        currentJobEngine.Error += CurrentJobEngine_Error;
                    }
                }
            }
        }

        /// <summary>
        /// Log label made of the display name followed by the Guid in parentheses, so jobs that
        /// share a name can still be told apart.
        /// </summary>
        private string IdentifyJob(IJob job)
        {
            return $"{job.DisplayName}:({job.Guid})";
        }

        /// <summary>
        /// Logs the error, then either skips the failing job or ends the run. Skipping needs
        /// SkipJob plus more than one waiting job: the job is unscheduled, a dialog names it, and
        /// GotoNextJob continues with the queue. Otherwise the director reports the error, raises
        /// JobStopped and returns to Idle through CleanupAfterStop.
        /// </summary>
        private void CurrentJobEngine_Error(object sender, JobErrorEventArgs e)
        {
            if (this.CurrentJob != null)
            {
                if (e.GetException() != null)
                {
                    Log.Error("Error in job " + IdentifyJob(CurrentJob), e.GetException());
                }
                else
                {
                    Log.Info("Error in job " + IdentifyJob(CurrentJob));
                }
            }

            if (e.SkipJob && this.CurrentJob != null && this.GetWaitingJobs<IJob>().Count() > 1)
            {
                // Unscheduling takes the job out of the waiting set, because IsJobStartable
                // requires IsScheduled, so GotoNextJob cannot pick it again.
                CurrentJob.IsScheduled = false;
                var dialog = new JobErrorDialogViewModel(CurrentJob.DisplayName);
                dialog.ShowDialog();

                OnQueuedJobsChanged();

                // Detaches the engine and clears CurrentJob; for a preemptive run it also dequeues
                // the failed job.
                CleanupAfterEngine();
                GotoNextJob(CurrentJob);
            }
            else
            {
                //SkipJob was not set by JobEngine, or this is the last Job of the batch, which puts the director into Idle state with an error
                //if the error happened with an acquisition Job.
                //So the user can restart the last Job and define a different behavior in the Error Message (Skip, Abort, ...).
                CheckAndRaiseAcquisitionIdleAfterError(CurrentJob);
                // Order matters here. CheckAndRaiseAcquisitionIdleAfterError reads preemptiveRun
                // and stopRequested, which CleanupAfterStop resets. JobStopped must also receive
                // the failing job before CurrentJob is cleared.
                OnError(e.GetException());
                OnJobStopped(CurrentJob);
                CleanupAfterStop();
            }

        }

        /// <summary>
        /// Passes the warning to the director's Warning listeners and copies their CanContinue
        /// answer back into the engine's event args; with no listeners, the engine is told it may
        /// continue. A warning that arrives with no current job is ignored, leaving CanContinue as
        /// the engine set it.
        /// </summary>
        private void CurrentJobEngine_Warning(object sender, WarningEventArgs e)
        {
            if (this.CurrentJob != null)
            {
                OnWarning(e.Warning, e.AskToContinue, out bool continueJob);
                e.CanContinue = continueJob;
                Log.Warning($"Warning in job {IdentifyJob(CurrentJob)}: {e.Warning}; " + $"AskToContinue={e.AskToContinue}; CanContinue={continueJob}");
            }
        }

        /// <summary>
        /// Order matters. JobCompleted and QueuedJobsChanged fire while CurrentJob is still set.
        /// CleanupAfterEngine then detaches the engine and dequeues a preempted job. The
        /// acquisition check runs before GotoNextJob resets preemptiveRun and stopRequested,
        /// because it reads both.
        /// </summary>
        private void CurrentJobEngine_Completed(object sender, EventArgs e)
        {
            Log.Info("Job " + IdentifyJob(CurrentJob) + " completed");

            // Since the job is done, set the time remaining to null
            TimeRemaining = null;

            // CompletedJob needs to be stored before `cleanupAfterEngine` because `CurrentJob` is being set to null
            IJob completedJob = CurrentJob;
            OnJobCompleted(completedJob);
            OnQueuedJobsChanged();
            CleanupAfterEngine();
            CheckAndRaiseAcquisitionCompleted(completedJob);
            GotoNextJob(completedJob);
        }

        /// <summary>
        /// Chains to the next waiting job unless the run was preemptive, nothing is waiting, the
        /// next job is the one just finished, a stop was requested, or the prerequisite check
        /// fails. In any of those cases the director goes Idle and raises Completed. Example: after
        /// a preempted job completes, preemptiveRun is true, so the director idles even with
        /// scheduled jobs queued. Both flags are reset either way.
        /// </summary>
        private void GotoNextJob(IJob completedJob)
        {
            var nextJob = GetNextWaitingJob<IJob>();
            var startNext = !preemptiveRun && nextJob != null && nextJob != completedJob && !stopRequested;

            if (startNext)
            {
                // This check may show dialogs and remove or unschedule jobs. A false result, which
                // includes an emptied queue, ends the run instead of starting nextJob.
                startNext = CheckAllJobsPrerequisites();
            }
            if (startNext)
            {
                preemptiveRun = false;
                StartJob(nextJob);
            }
            else
            {
                CurrentActivityDescription = string.Empty;
                Progress = 0;
                State = JobState.Idle;
                jobExecutionStartTime = null;
                OnCompleted();
            }
            preemptiveRun = false;
            stopRequested = false;
        }

        /// <summary>
        /// A stop ends the run without chaining. The job is reported as stopped, and
        /// CleanupAfterStop returns the director to Idle and clears the stop and preemption flags.
        /// </summary>
        private void CurrentJobEngine_Stopped(object sender, EventArgs e)
        {
            Log.Info("Job " + IdentifyJob(this.CurrentJob) + " stopped");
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
        /// Halts the time manager along with the engine and clears TimeRemaining. Callers set the
        /// director's state before calling this.
        /// </summary>
        private void StopEngine(IJobEngine engine)
        {
            engine.Stop();
            jobTimeManager.Stop();
            TimeRemaining = null;
        }

        /// <summary>
        /// On close, completed jobs are removed and all other jobs are disposed through their
        /// managers. The queue itself is left as it is.
        /// </summary>
        private void Application_Closing()
        {
            lock (queuedJobList)
            {
                foreach (var job in queuedJobList)
                {
                    if (job.JobState == JobState.Completed)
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

        #endregion

        #region ProjectWatcher
        /// <summary>
        /// Only tile layers can carry jobs; other kinds of layer are ignored.
        /// </summary>
        private void ProjectWatcher_LayerAdded(ILayer layer)
        {
            var tileLayer = layer as TileLayer;
            if (tileLayer != null)
            {
                AddJobForTileLayerIfNeeded(tileLayer);
            }
        }

        /// <summary>
        /// Reacts only to AllTilesAreAcquired. Losing it makes sure the layer has an acquisition
        /// job and restarts that job's time estimate. Gaining it dequeues the layer's scheduled,
        /// unfinished acquisition job.
        /// </summary>
        private void ProjectWatcher_TileLayerChanged(TileLayer tileLayer, string propertyName)
        {
            if (propertyName == "AllTilesAreAcquired")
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

        /// <summary>
        /// A reset layer is treated like one that lost AllTilesAreAcquired: a job is added if
        /// needed and its remaining time is restarted.
        /// </summary>
        private void projectWatcher_LayerReset(TileLayer tileLayer)
        {
            AddJobForTileLayerIfNeeded(tileLayer);
            ResetRemainingTime(tileLayer);
        }

        /// <summary>
        /// Looks up only a scheduled, unfinished acquisition job for the layer, so an unscheduled
        /// job keeps its time estimate.
        /// </summary>
        private void ResetRemainingTime(TileLayer tileLayer)
        {
            var job = GetJobFromLayer<IAcquisitionJob>(tileLayer.Guid);
            if (job != null)
            {
                TimeManager.ResetRemainingTime(job.Guid);
            }
        }

        /// <summary>
        /// Drops every job that holds only the removed layer, except the current job, and hands
        /// each one to its manager for removal. Jobs that also hold other layers stay queued. The
        /// loop runs backwards so that RemoveAt does not shift entries not yet visited.
        /// QueuedJobsChanged is raised once, and only if something was removed.
        /// </summary>
        private void projectWatcher_LayerRemoved(ILayer layer)
        {
            var modified = false;
            lock (queuedJobList)
            {
                for (int i = queuedJobList.Count - 1; i >= 0; i--)
                {
                    var job = queuedJobList[i];

                    if (job is IQueryTileLayerJob)
                    {
                        var tileLayerJob = (IQueryTileLayerJob)queuedJobList[i];
                        if (tileLayerJob.Contains(layer.Guid) && !tileLayerJob.ContainsAnotherLayerExcept(layer.Guid) &&
                            tileLayerJob != CurrentJob)
                        {
                            queuedJobList.RemoveAt(i);
                            OnJobDequeued(job, true);
                            modified = true;
                        }
                    }
                }
            }
            if (modified)
            {
                OnQueuedJobsChanged();
            }
        }

        /// <summary>
        /// Creates and queues a job when the first creator that can serve the layer says one is
        /// needed and an engine can run it. QueueJob skips a job whose Guid is already queued.
        /// </summary>
        private void AddJobForTileLayerIfNeeded(TileLayer tileLayer)
        {
            // If the tilelayer is a generated layer, jobs won't be created for that layer.
            if (tileLayer.IsGeneratedLayer)
                return;
            var creator = FindCreatorForLayer(tileLayer);
            if (creator != null)
            {
                var tileLayerAdapter = Adapters.CreateAdapter(tileLayer);
                if (creator.ShouldCreateJobForTileLayer(tileLayerAdapter))
                {
                    var job = creator?.CreateJobForTileLayer(tileLayerAdapter);
                    if (CanQueueJob(job))
                    {
                        QueueJob(job);
                    }
                }
            }
        }

        /// <summary>
        /// Finds only a scheduled, unfinished acquisition job, and DequeueJob leaves it in place if
        /// it is the current job. Completed jobs for the layer stay queued.
        /// </summary>
        private void DeleteJobForTileLayer(TileLayer tileLayer)
        {
            var job = GetJobFromLayer<IAcquisitionJob>(tileLayer.Guid);
            if (job != null)
            {
                DequeueJob(job);
            }
        }

        /// <summary>
        /// A fresh adapter is made for each creator tested, and the first creator whose CanServe
        /// accepts it wins.
        /// </summary>
        private ITileLayerJobCreator FindCreatorForLayer(TileLayer layer)
        {
            return application.PluginContainer.GetServices<ITileLayerJobCreator>().FirstOrDefault(
                creator => creator.CanServe(Adapters.CreateAdapter(layer)));
        }
        #endregion

        #region Queue APIs
        /// <summary>
        /// Returns the first engine that accepts the job, or null when none does, which LoadJob
        /// treats as a job it cannot load.
        /// </summary>
        private IJobEngine FindEngineForJob(IJob job)
        {
            return engineList.FirstOrDefault(engine => engine.CanServeJob(job));
        }

        /// <summary>
        /// Matches by CanServe, not by PluginGuid as LoadJob does. When no manager matches,
        /// SaveJob, RemoveJob and DisposeJob do nothing.
        /// </summary>
        private IJobManager FindJobManagerForJob(IJob job)
        {
            return jobManagerList.FirstOrDefault(manager => manager.CanServe(job));
        }

        private void SaveJob(IJob job)
        {
            var jobManager = FindJobManagerForJob(job);
            if (jobManager != null)
            {
                jobManager.SaveJob(job);
            }
        }

        private void RemoveJob(IJob job)
        {
            var jobManager = FindJobManagerForJob(job);
            if (jobManager != null)
            {
                jobManager.RemoveJob(job);
            }
        }

        private void DisposeJob(IJob job)
        {
            var jobManager = FindJobManagerForJob(job);
            if (jobManager != null)
            {
                jobManager.DisposeJob(job);
            }
        }


        /// <summary>
        /// True when any registered engine accepts the job; CanQueueJob below applies the same
        /// test.
        /// </summary>
        public bool CanServeJob(IJob job)
        {
            IJobEngine engine;
            lock (engineList)
            {
                engine = engineList.Find(e => e.CanServeJob(job));
            }
            return engine != null;
        }

        public bool CanQueueJob(IJob job)
        {
            IJobEngine engine;
            lock (engineList)
            {
                engine = engineList.Find(e => e.CanServeJob(job));
            }
            return engine != null;
        }

        /// <summary>
        /// A job may be dequeued only if it is not the current job, is not an offline job, and is
        /// not an automatic job that has yet to complete. RemoveJobs unschedules jobs that fail
        /// this test instead of removing them.
        /// </summary>
        public bool CanDequeueJob(IJob job)
        {
            return job != CurrentJob && !(job is IOfflineJob) && !(job is IAutomaticJob automaticJob && automaticJob.JobState != JobState.Completed);
        }

        public bool QueueJob(IJob job)
        {
            return QueueJobs(new List<IJob> { job });
        }
        /// <summary>This overload is required for drag'n'drop queueing of multiple jobs at once.</summary>
        public bool QueueJobs(IEnumerable<IJob> jobsToQueue)
        {
            // Jobs whose Guid is already queued are skipped. A null job makes the call return
            // false, and a job with no engine throws; in both cases, jobs added earlier in the
            // same call stay queued and QueuedJobsChanged is not raised. An acquisition job queued
            // while the director is not Idle is unscheduled, so GotoNextJob does not pick it up
            // during the current run.
            foreach (var job in jobsToQueue)
            {
                if (job == null)
                {
                    return false;
                }

                if (!queuedJobList.Any(j => j.Guid == job.Guid))
                {
                    IJobEngine jobEngine;
                    lock (engineList)
                    {
                        jobEngine = engineList.Find(engine => engine.CanServeJob(job));
                    }
                    if (jobEngine == null)
                    {
                        throw new ArgumentException("No engine for Job type", "job");
                    }

                    //Check for acquisition job if the job should be scheduled by default.
                    lock (queuedJobList)
                    {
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

        public void DequeueJobs(IEnumerable<IJob> jobsToDequeue)
        {
            var removedJobs = new List<IJob>();
            lock (queuedJobList)
            {
                // ToList copies the input first, so a caller may pass a live view of the queue,
                // such as QueuedJobs, while entries are being removed.
                foreach (var job in jobsToDequeue.ToList())
                {
                    if (job != CurrentJob)
                    {
                        queuedJobList.Remove(job);
                        removedJobs.Add(job);
                    }
                }
            }
            removedJobs.ForEach(job => OnJobDequeued(job));
            OnQueuedJobsChanged();
        }

        public IJob FindJob(Guid jobGuid)
        {
            return FindJob<IJob>(job => job.Guid == jobGuid);
        }

        /// <summary>
        /// Returns the first queued job of type T that meets the condition, or null. With no
        /// condition, any job of type T matches.
        /// </summary>
        public T FindJob<T>(Predicate<T> condition = null) where T : class, IJob
        {
            condition = condition ?? (job => true);
            lock (queuedJobList)
            {
                return (T)queuedJobList.FirstOrDefault(job => job is T && condition(job as T));
            }
        }

        public bool IsLayerInJob<T>(Guid layerGuid, bool includeUnScheduled = false, bool includeCompleted = false, Predicate<T> condition = null)
            where T : class, IQueryTileLayerJob

        {
            return GetJobFromLayer(layerGuid, includeUnScheduled, includeCompleted, condition) != null;
        }

        /// <summary>
        /// Returns the first queued job of type T that holds the layer. By default, only scheduled
        /// jobs that are not completed count; the flags widen the search and the condition narrows
        /// it. Example: a completed acquisition job for the layer is found only when
        /// includeCompleted is true.
        /// </summary>
        public IJob GetJobFromLayer<T>(Guid layerGuid, bool includeUnScheduled = false, bool includeCompleted = false, Predicate<T> condition = null)
            where T : class, IQueryTileLayerJob
        {
            lock (queuedJobList)
            {
                condition = condition ?? (job => true);
                foreach (var job in queuedJobList)
                {
                    var tileLayerJob = job as T;
                    if (tileLayerJob != null &&
                        tileLayerJob.Contains(layerGuid) &&
                        (tileLayerJob.IsScheduled || includeUnScheduled) &&
                        (tileLayerJob.JobState != JobState.Completed || includeCompleted) &&
                        condition(tileLayerJob))
                    {
                        return job;
                    }
                }

                return null;
            }
        }

        /// <summary>
        /// A job counts as running here when its own JobState is anything other than Idle. That
        /// test is combined with the caller's condition, and only scheduled, unfinished jobs are
        /// searched.
        /// </summary>
        public bool IsLayerInRunningJob<T>(Guid layerGuid, Predicate<T> condition = null)
            where T : class, IQueryTileLayerJob

        {
            bool RunningLayerCondition(T tileLayerJob) => (condition == null || condition(tileLayerJob)) && tileLayerJob.JobState != JobState.Idle;
            return IsLayerInJob(layerGuid, false, false, (Predicate<T>)RunningLayerCondition);
        }

        /// <summary>
        /// Moves the job to index 0. If the job is already at the front, the order is unchanged but
        /// QueuedJobsChanged is still raised.
        /// </summary>
        public void BringJobToFront(IJob job)
        {
            if (queuedJobList == null)
            {
                throw new InvalidOperationException("Cannot manipulate jobs when no project is loaded.");
            }
            lock (queuedJobList)
            {
                var index = queuedJobList.IndexOf(job);
                if (index != 0)
                {
                    queuedJobList.Remove(job);
                    queuedJobList.Insert(0, job);
                }
            }
            OnQueuedJobsChanged();
        }

        /// <summary>
        /// Example: a job at index 3 is removed and reinserted at index 2, swapping places with its
        /// predecessor. The front job is left where it is.
        /// </summary>
        public void BringJobForward(IJob job)
        {
            if (queuedJobList == null)
            {
                throw new InvalidOperationException("Cannot manipulate jobs when no project is loaded.");
            }
            lock (queuedJobList)
            {
                var index = queuedJobList.IndexOf(job);
                if (index != 0)
                {
                    queuedJobList.Remove(job);
                    queuedJobList.Insert(index - 1, job);
                }
            }
            OnQueuedJobsChanged();
        }

        /// <summary>
        /// Example: a job at index 1 of four moves to index 2. The last job returns early without
        /// raising QueuedJobsChanged.
        /// </summary>
        public void SendJobBack(IJob job)
        {
            if (queuedJobList == null)
            {
                throw new InvalidOperationException("Cannot manipulate jobs when no project is loaded.");
            }
            lock (queuedJobList)
            {
                var index = queuedJobList.IndexOf(job);
                if (index == queuedJobList.Count - 1)
                {
                    return;
                }
                queuedJobList.Remove(job);
                queuedJobList.Insert(index + 1, job);
            }
            OnQueuedJobsChanged();
        }

        /// <summary>
        /// Moves the job to the end unless it is already last; in that case nothing is raised.
        /// </summary>
        public void SendJobToBack(IJob job)
        {
            if (queuedJobList == null)
            {
                throw new InvalidOperationException("Cannot manipulate jobs when no project is loaded.");
            }
            lock (queuedJobList)
            {
                var index = queuedJobList.IndexOf(job);
                if (index == queuedJobList.Count - 1)
                {
                    return;
                }
                queuedJobList.Remove(job);
                queuedJobList.Add(job);
            }
            OnQueuedJobsChanged();
        }

        /// <summary>
        /// Sends a specific job to the given position,
        /// all following the job must be shifted to the back
        /// </summary>
        /// <param name="job"></param>
        /// <param name="position"></param>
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
                // Position counts slots before the job is removed, so a job moving later lands
                // just before the job that held that slot. Example: in A,B,C,D, moving A to 3
                // gives B,C,A,D, and moving D to 1 gives A,D,B,C.
                queuedJobList.Insert(index < position ? position - 1 : position, job);
            }
            OnQueuedJobsChanged();
        }

        /// <summary>
        /// Checks prerequisites only for the first startable job of each engine type, collects the
        /// failures, then asks the user about each one on the UI thread. Yes runs the error's
        /// action. Ok, No or Close removes or unschedules every job of that engine. Cancel stops
        /// the loop and fails. Returns false for an empty queue or when any outcome fails.
        /// </summary>
        public bool CheckAllJobsPrerequisites()
        {
            var jobErrors = new Collection<JobError>();

            bool success;
            lock (queuedJobList)
            {
                // Later jobs served by an engine of an already checked type are not checked again.
                ICollection<Type> checkedEngineTypes = new Collection<Type>();
                foreach (var job in queuedJobList)
                {
                    if (IsJobStartable(job))
                    {
                        var jobEngine = engineList.Find(e => e.CanServeJob(job));
                        if (!checkedEngineTypes.Contains(jobEngine.GetType()))
                        {
                            //Tuple.Item1: Error Message Description, Tuple.Item2: Action when Button is pressed
                            //To avoid check of additional job types
                            Tuple<string, Func<bool>> errorTuple = null;
                            if (!jobEngine.CheckPrerequisites(job, out errorTuple))
                            {
                                // Errors that carry an action get the Yes/No hint, others get the
                                // Ok hint, and the job's display name prefixes the message.
                                var actionHint = errorTuple?.Item2 != null ? errorMessageActionHint : errorMessageRemoveHint;
                                jobErrors.Add(new JobError(job, job.DisplayName + ": " + errorTuple?.Item1 + actionHint, errorTuple?.Item2));
                            }
                            checkedEngineTypes.Add(jobEngine.GetType());
                        }
                    }
                }
            }
            success = true;

            var cancelStart = false;
            foreach (var jobError in jobErrors)
            {
                MessageDialog.Result dialogResult = MessageDialog.Result.No;

                //Show Dialogs on UI thread
                dispatcherService.Invoke(() =>
                {
                    if (jobError.Action != null)
                    {
                        dialogResult = dialogService.ShowMessage("Warning", jobError.Message, MessageDialog.ButtonPreset.YesNo, MessageDialog.DialogIcon.Warning);
                    }
                    else
                    {
                        dialogResult = dialogService.ShowMessage("Warning", jobError.Message, MessageDialog.ButtonPreset.OkOnly, MessageDialog.DialogIcon.Warning);
                    }
                });

                // A result not listed in this switch leaves success unchanged, and the loop moves
                // on to the next error.
                switch (dialogResult)
                {
                    case MessageDialog.Result.Yes:
                        success &= jobError.Action();
                        break;
                    case MessageDialog.Result.Ok:
                    case MessageDialog.Result.No:
                    case MessageDialog.Result.Close:
                        // Example: the first startable job of an engine type fails its check and
                        // the user picks Ok. RemoveJobs then dequeues every dequeueable job of
                        // that engine, unschedules the rest, and returns true if anything changed.
                        success &= RemoveJobs(engineList.Find(e => e.CanServeJob(jobError.Job)));
                        break;
                    case MessageDialog.Result.Cancel:
                        success = false;
                        cancelStart = true;
                        break;
                }
                if (cancelStart)
                {
                    break;
                }
            }
            // An empty queue always fails, so removing every job also ends a start attempt.
            return queuedJobList.Count != 0 && success;
        }

        /// <summary>
        /// Walks the jobs the engine serves. Dequeueable jobs are removed with the removal flag, so
        /// their manager removes rather than disposes them; the rest, such as the current job or an
        /// offline job, are only unscheduled. Returns true if any job was removed or unscheduled,
        /// and raises QueuedJobsChanged once per removal.
        /// </summary>
        private bool RemoveJobs(IJobEngine jobEngine)
        {
            var anyJobsRemoved = false;
            lock (queuedJobList)
            {
                List<IJob> jobsToRemove = new List<IJob>();
                foreach (var job in queuedJobList)
                {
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
                    //Workaround for management of multiple jobs at once
                    if (!queuedJobList.Contains(job))
                    {
                        continue;
                    }
                    bool modified = queuedJobList.Remove(job);
                    anyJobsRemoved |= modified;
                    if (modified)
                    {
                        OnJobDequeued(job, true);
                        OnQueuedJobsChanged();
                    }
                }
                return anyJobsRemoved;
            }
        }
        #endregion

        #region Director APIs
        /// <summary>
        /// Returns false instead of throwing when CanStart is false or Start throws. When Start
        /// returns early because prerequisites failed, this still returns true.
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
            }
            catch (Exception ex)
            {
                Log.Error("Exception thrown while trying to start JobDirector", ex);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Does nothing when prerequisites fail or no job is waiting. The start time set here is
        /// what TimeElapsed measures from, across all the jobs GotoNextJob chains after this one.
        /// </summary>
        public void Start()
        {
            Log.Info("Job Director starting");
            if (!CheckAllJobsPrerequisites())
            {
                Log.Info("Job Director start: Prerequisites not met");
                return;
            }
            var job = GetNextWaitingJob<IJob>();
            if (job != null)
            {
                jobExecutionStartTime = DateTime.Now;
                StartJob(job);
            }
        }

        /// <summary>
        /// A running engine is stopped at once and the director is paused. An engine still in
        /// Waiting gets a one-shot StateChanged handler and is stopped on its next state change.
        /// Without stop support, only the director's state becomes Paused and the job runs on,
        /// while stopRequested keeps GotoNextJob from chaining after it. Failures end the run
        /// through CleanupAfterStop.
        /// </summary>
        public void Stop()
        {
            // Workaround for properly stopping jobs in currently not started jobs view
            if (stopRequested)
            {
                return;
            }

            Log.Info("Job Director stopping");
            try
            {
                if (CurrentJobEngine != null && CurrentJobEngine.SupportsStop)
                {
                    if (CurrentJobEngine.State == JobState.Waiting)
                    {
                        CurrentJobEngine.StateChanged += JobEngineStopHandler;
                    }
                    else
                    {
                        State = JobState.Paused;
                        StopEngine(CurrentJobEngine);
                    }
                }
                else
                {
                    State = JobState.Paused;
                }
                this.stopRequested = true;
            }
            catch (Exception ex)
            {
                Log.Error("Exception during JobDirector.Stop", ex);
                OnError(ex);
                CleanupAfterStop();
            }
        }

        /// <summary>
        /// Needs a non-completed acquisition job for the layer, scheduled or not. When one exists,
        /// each tile that is queued but not acquired has only its Queued flag cleared, and acquired
        /// tiles are left untouched.
        /// </summary>
        public void MarkAsDone(ITileLayer tileLayer)
        {
            //mark unacquired, queued tiles with acquired = true, queued = false
            var job = GetJobFromLayer<IAcquisitionJob>(tileLayer.Guid, true);
            if (job == null)
                return;
            foreach (var tile in tileLayer.Tiles)
            {
                if (!tile.Acquired && tile.Queued)
                    tile.Queued = false;
            }
        }

        /// <summary>
        /// Detaches itself first so it runs only once, then pauses the director and stops the
        /// engine that raised the event.
        /// </summary>
        private void JobEngineStopHandler(object sender, EventArgs e)
        {
            var engine = sender as IJobEngine;
            engine.StateChanged -= JobEngineStopHandler;
            State = JobState.Paused;
            StopEngine(engine);
        }

        /// <summary>
        /// Preemption needs an idle director; this overload does not look for an engine.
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
        /// Adds an engine check to the idle check above. PreemptJob throws in every case where this
        /// returns false.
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
            lock (engineList)
            {
                engine = engineList.Find(e => e.CanServeJob(job));
            }
            return engine != null;
        }

        /// <summary>
        /// Catches exceptions from PreemptJob, including a throwing QueueJob or StartJob, and
        /// reports them as false.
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
            }
            catch (Exception ex)
            {
                Log.Error("Exception thrown while trying to preempt job", ex);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Queues the job if its Guid is new, moves it to the front and starts it at once, without
        /// the prerequisite check. preemptiveRun is set first, so the job is dequeued after it ends
        /// and no other job is chained. Because the director is Idle, QueueJob leaves an
        /// acquisition job scheduled.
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
            lock (engineList)
            {
                engine = engineList.Find(e => e.CanServeJob(job));
            }
            if (engine != null)
            {
                preemptiveRun = true;
                QueueJob(job);
                BringJobToFront(job);
                StartJob(job);
            }
            else
            {
                throw new ArgumentException("No engine for Job type", "job");
            }
        }

        /// <summary>
        /// Controls the whether or not it allowed to start the jobs queued.
        /// Note this status is changed accordingly to the jobs queued, however
        /// the user can manually change it by setting this propoertty.
        /// </summary>
        public bool CanStart
        {
            get
            {
                return this.canStart;
            }
            // UpdateState overwrites a value set by hand on the next state, queue or job change.
            // CanStartChanged fires only on an actual change.
            set
            {
                if (this.canStart != value)
                {
                    this.canStart = value;
                    OnCanStartChanged();
                }
            }
        }

        public bool CanStop
        {
            get
            {
                // False once Stop has been requested, and whenever the director is not Running,
                // including while Paused.
                return State == JobState.Running && !stopRequested;
            }
        }

        public bool IdleWithNoJobs
        {
            get
            {
                lock (queuedJobList)
                {
                    // True when idle and no job is scheduled, idle and startable. While the
                    // director is idle, this is always the opposite of IdleWithJobsQueued.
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
                    return State == JobState.Idle && GetNextWaitingJob<IJob>() != null;
                }
            }
        }

        public bool IsPreempting
        {
            get
            {
                return preemptiveRun;
            }
        }

        public ReadOnlyCollection<IJob> QueuedJobs
        {
            get
            {
                ReadOnlyCollection<IJob> jobs;
                if (queuedJobList != null)
                {
                    lock (queuedJobList)
                    {
                        // ReadOnlyCollection wraps the live list rather than copying it, so later
                        // queue changes show through the returned collection.
                        jobs = new ReadOnlyCollection<IJob>(queuedJobList);
                    }
                }
                else
                {
                    return new ReadOnlyCollection<IJob>(new List<IJob>());
                }
                return jobs;
            }
        }

        public IJob CurrentJob
        {
            get
            {
                return currentJob;
            }
            private set
            {
                // Changes raise CurrentJobChanged with the previous and the new job. StartJob sets
                // the job, and CleanupAfterEngine clears it to null.
                if (currentJob != value)
                {
                    var lastJob = currentJob;
                    currentJob = value;
                    OnCurrentJobChanged(lastJob, currentJob);
                }
            }
        }

        public string CurrentActivityDescription
        {
            get
            {
                return currentActivityDescription;
            }
            private set
            {
                // Mirrors the current engine's description and is cleared to empty when a run
                // ends.
                if (currentActivityDescription != value)
                {
                    currentActivityDescription = value;
                    this.CurrentActivityDescriptionChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        public bool CurrentJobSupportsStop
        {
            get
            {
                return CurrentJobEngine != null && CurrentJobEngine.SupportsStop;
            }
        }
        public JobState State
        {
            get
            {
                return state;
            }
            private set
            {
                // Every change recomputes CanStart and raises StateChanged. Running is set in
                // StartJob, Paused by Stop, and Idle when a run ends.
                if (state != value)
                {
                    // When leaving the Waiting state, the progress of the time manager for this job
                    // is set to zero in order to keep the progress rate consistent.
                    if (state == JobState.Waiting)
                    {
                        jobTimeManager.UpdateProgressTime(CurrentJob?.Guid, 0);
                    }
                    state = value;
                    UpdateState();
                    StateChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        public double Progress
        {
            get
            {
                return this.progress.GetValueOrDefault();
            }
            private set
            {
                // Changes smaller than the delta used by DoubleEqualsWithDelta are ignored. An
                // accepted value also updates the current job's progress time in the time manager.
                if (!this.progress.HasValue ||
                    !Maps.Common.Types.Decimal.DoubleEqualsWithDelta(this.progress, value))
                {
                    this.progress = value;
                    jobTimeManager.UpdateProgressTime(this.CurrentJob?.Guid, progress.Value);
                    ProgressChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        public TimeSpan? TimeRemaining
        {
            get
            {
                return this.timeRemaining;
            }
            private set
            {
                // Null when no job is running: StopEngine, completion and CleanupAfterStop all
                // clear it.
                if (this.timeRemaining != value)
                {
                    this.timeRemaining = value;
                    TimeRemainingChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        public TimeSpan? TimeElapsed
        {
            get
            {
                // Measured from the start time set in Start; null while idle and during a
                // preemptive run.
                return jobExecutionStartTime != null ? DateTime.Now - jobExecutionStartTime : null;
            }
        }

        public IJobTimeManager TimeManager
        {
            get
            {
                return jobTimeManager;
            }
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
        //Called when job is scheduled/enqueued for processing
        public event EventHandler<JobEventArgs> JobScheduled;
        //Called when a job has been successfully finished
        public event EventHandler<JobEventArgs> JobCompleted;
        //CalledWhen a job has been stopped, but cannot succeed.
        public event EventHandler<JobEventArgs> JobStopped;
        /// <summary>
        /// Completed fires when GotoNextJob lets the director go idle, not after every job;
        /// JobCompleted covers single jobs.
        /// </summary>
        public event EventHandler Completed;
        public event EventHandler DataSpaceNeededChanged;
        /// <summary>
        /// Fires once the acquisition flag is set and no further microscope acquisition job waits,
        /// as decided in CheckAndRaiseAcquisitionCompleted.
        /// </summary>
        public event EventHandler AcquisitionCompleted;

        public event EventHandler<JobEventArgs> AcqusitionIdleAfterError;

        /// <summary>Occurs when a job has been alert and warning messages.</summary>
        public event EventHandler<WarningEventArgs> Warning;

        /// <summary>Occurs when a job has raised an error.</summary>
        public event EventHandler<ErrorEventArgs> Error;

        /// <summary>
        /// IAcquisitionRequestService
        /// </summary>
        public void RequestAcquisition(IEnumerable<Guid> tileSetLayerGuids)
        {
            // Walking the Guids in reverse and moving each job to the front leaves them at the
            // head in the given order. Example: layers a, b, c are handled as c, b, a, which puts
            // a, b, c first. Jobs are matched even when unscheduled.
            foreach (var tileLayerGuid in tileSetLayerGuids.Reverse())
            {
                var job = FindJob((IAcquisitionJob acquisitionJob) => acquisitionJob.Contains(tileLayerGuid) && IsJobStartable(acquisitionJob, false));
                if (job != null)
                {
                    BringJobToFront(job);
                }
                else
                {
                    Log.Info("Failed to acquire tile layer: " + tileLayerGuid + ". No job found.");
                }
            }

            // Starts only when CanStart is true; otherwise the reordering stays in place and
            // nothing runs.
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
        /// Sets IsScheduled on the first startable acquisition job of each layer, even if the job
        /// already has that value. If the job raises PropertyChanged for IsScheduled,
        /// Job_PropertyChanged recomputes CanStart and raises JobScheduled.
        /// </summary>
        private void UpdateQueuedState(IEnumerable<Guid> tileSetLayerGuids, bool queued)
        {
            foreach (var tileLayerGuid in tileSetLayerGuids.Reverse())
            {
                var job = FindJob((IAcquisitionJob acquisitionJob) => acquisitionJob.Contains(tileLayerGuid) && IsJobStartable(acquisitionJob, false));
                if (job != null)
                {
                    job.IsScheduled = queued;
                }
                else
                {
                    Log.Info("Failed to " + (queued ? string.Empty : "de-") + "queue tile layer: " + tileLayerGuid + ". No job found.");
                }
            }
        }

        /// <summary>
        /// Attaches the first serving engine, marks the director Running, schedules the job and
        /// starts its timer before handing it to the engine. If any of these steps throws, the
        /// error is reported, the director returns to Idle, and JobStarted is not raised.
        /// </summary>
        private void StartJob(IJob job)
        {
            lock (engineList)
            {
                CurrentJobEngine = engineList.Find(engine => engine.CanServeJob(job));
            }
            if (CurrentJobEngine == null)
            {
                throw new InvalidOperationException(string.Format("No engine for Job type {0}", job.GetType()));
            }
            this.CurrentActivityDescription = CurrentJobEngine.CurrentActivityDescription;
            try
            {
                // State becomes Running before the job is handed over, so QueueJob calls made
                // while the job runs unschedule any new acquisition job.
                State = JobState.Running;

                Log.Info("Starting job " + IdentifyJob(job));

                // Once set, the flag stays true across later jobs until one of the acquisition
                // events clears it; preemptive runs never set it.
                acqusitionJobExecuted |= job is IAcquisitionJob && job.UsesMicroscope && !preemptiveRun;

                job.IsScheduled = true;
                jobTimeManager.Start(job.Guid);
                CurrentJob = job;
                TimeRemaining = jobTimeManager.GetTotalTime();
                Progress = 0;
                CurrentJobEngine.Start(job);
            }
            catch (Exception ex)
            {
                Log.Error("Exception during jobEngine start", ex);
                CheckAndRaiseAcquisitionIdleAfterError(job);
                OnError(ex);
                CleanupAfterStop();
                return;
            }
            OnJobStarted(job);
        }

        /// <summary>
        /// Queue order decides: the result is the first startable job of type T that meets the
        /// condition, or null.
        /// </summary>
        private T GetNextWaitingJob<T>(bool includeUnScheduled = false, Predicate<T> condition = null)
            where T : class, IJob
        {
            return GetWaitingJobs(includeUnScheduled, condition).FirstOrDefault();
        }

        /// <summary>
        /// The flag is inverted when passed to IsJobStartable: includeUnScheduled true turns off
        /// its IsScheduled check.
        /// </summary>
        private IList<T> GetWaitingJobs<T>(bool includeUnScheduled = false, Predicate<T> condition = null) where T : class, IJob
        {
            condition = condition ?? (job => true);

            lock (queuedJobList)
            {
                var jobs = new List<T>();
                foreach (var job in queuedJobList)
                {
                    if (job is T && IsJobStartable(job, !includeUnScheduled) && condition(job as T))
                    {
                        jobs.Add((T)job);
                    }
                }
                return jobs;
            }
        }

        public bool IsAnyJobWaiting<T>(bool includeUnScheduled = false, Predicate<T> condition = null) where T : class, IJob

        {
            condition = condition ?? (job => true);

            lock (queuedJobList)
            {
                return queuedJobList.Any(job => job is T && IsJobStartable(job, !includeUnScheduled) && condition(job as T));
            }
        }

        /// <summary>
        /// A job is startable when its own state is Idle, it reports CanBeStarted and, unless the
        /// check is turned off, it is scheduled. Running, paused or completed jobs never qualify.
        /// </summary>
        private bool IsJobStartable(IJob job, bool checkIScheduled = true)
        {
            return (job.IsScheduled || !checkIScheduled) && job.JobState == JobState.Idle && job.CanBeStarted;
        }

        /// <summary>
        /// Running, Waiting and Paused jobs count as in progress, and the estimate totals below
        /// include them alongside startable jobs.
        /// </summary>
        private bool IsJobRunning(IJob job)
        {
            return job.JobState == JobState.Running || job.JobState == JobState.Waiting || job.JobState == JobState.Paused;
        }

        private async Task<DataSize> GetJobEstimation(IJob job, CancellationToken cancellationToken)
        {
            // Estimates are cached by job Guid. An entry is dropped when its job raises
            // DataSpaceNeededChanged or leaves the queue, so the next call estimates that job
            // again.
            if (!dataSpaceEstimationsCache.TryGetValue(job.Guid, out var estimation))
            {
                estimation = await job.EstimateDataSpaceNeededAsync(cancellationToken);
                dataSpaceEstimationsCache[job.Guid] = estimation;
            }
            return estimation;
        }

        private async Task GetJobTimeEstimation(IJob job)
        {
            await job.EstimateTimeNeededAsync();
        }

        /// <summary>
        /// Removal goes through IDictionary because ConcurrentDictionary implements that Remove
        /// explicitly; a missing key is ignored.
        /// </summary>
        private void InvalidateEstimationInCache(IJob job)
        {
            ((IDictionary<Guid, DataSize>)dataSpaceEstimationsCache).Remove(job.Guid);
        }

        /// <summary>
        /// Estimates startable and in-progress jobs in parallel from a snapshot of the queue, taken
        /// under the lock so the awaits run unlocked, and sums the space still to acquire. Example:
        /// estimates of Total 500 with Acquired 200 and Total 100 with Acquired 100 give 300 plus
        /// 0, so 300.
        /// </summary>
        public async Task<long> CalculateRequiredSpaceForJobsAsync(CancellationToken cancellationToken)
        {
            List<IJob> jobs;
            lock (queuedJobList)
            {
                jobs = queuedJobList.ToList();
            }

            var tasks = new List<Task<DataSize>>();
            foreach (var job in jobs)
            {
                if (IsJobStartable(job) || IsJobRunning(job))
                {
                    tasks.Add(GetJobEstimation(job, cancellationToken));
                }
            }

            await Task.WhenAll(tasks).ConfigureAwait(false);
            // Result is read only after WhenAll has finished, so it does not block; any estimate
            // that threw has already surfaced from the await.
            return tasks.Sum(x => x.Result.Total - x.Result.Acquired);
        }

        public async Task CalculateTimeNeededForJobsAsync()
        {
            await CalculateTimeNeededForJobsAsyncInternal();
        }

        /// <summary>
        /// Awaits each qualifying job's own time estimate one after another and returns nothing.
        /// </summary>
        private async Task CalculateTimeNeededForJobsAsyncInternal()
        {
            List<IJob> jobs;
            lock (queuedJobList)
            {
                jobs = queuedJobList.ToList();
            }

            foreach (var job in jobs)
            {
                if (IsJobStartable(job) || IsJobRunning(job))
                {
                    await GetJobTimeEstimation(job);
                }
            }
        }
        #endregion

        #region Events
        /// <summary>
        /// A job is watched when OnJobQueued announces it and unwatched in OnJobDequeued, so these
        /// subscriptions follow queue membership.
        /// </summary>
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

        private void Job_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Scheduling, job state and startability all feed IsJobStartable, so a change in any
            // of them recomputes CanStart and signals that the space total may have changed.
            if (e.PropertyName == "IsScheduled" || e.PropertyName == "JobState" || e.PropertyName == "CanBeStarted")
            {
                UpdateState();
                OnDataSpaceNeededChanged();
            }
            if (e.PropertyName == "IsScheduled")
            {
                OnJobScheduled(sender as IJob);
            }
        }

        private void Job_DataSpaceNeededChanged(object sender, EventArgs e)
        {
            // The cached estimate is dropped before listeners are notified, so the next total
            // estimates this job again.
            InvalidateEstimationInCache(sender as IJob);
            OnDataSpaceNeededChanged();
        }

        private void UpdateState()
        {
            // CanStart is true only while the director is idle and at least one job is scheduled,
            // idle and startable.
            CanStart = State == JobState.Idle && IsAnyJobWaiting<IJob>();
        }

        /// <summary>
        /// Returns the director to Idle after a stop or an error. CleanupAfterEngine must run while
        /// preemptiveRun is still set, so that a preempted job gets dequeued; the flags are reset
        /// only afterwards.
        /// </summary>
        private void CleanupAfterStop()
        {
            this.CurrentActivityDescription = string.Empty;
            TimeRemaining = null;
            State = JobState.Idle;
            jobExecutionStartTime = null;
            CleanupAfterEngine();
            preemptiveRun = false;
            stopRequested = false;
        }

        private void CleanupAfterEngine()
        {
            // CurrentJob is read before it is cleared because a preemptive run dequeues that job.
            // With CurrentJob already null, DequeueJob accepts the job, and its manager removes it
            // if completed or disposes it otherwise.
            var job = CurrentJob;
            CurrentJobEngine = null;
            CurrentJob = null;
            progress = null;
            if (preemptiveRun)
            {
                DequeueJob(job);
            }
        }

        private void OnQueuedJobsChanged()
        {
            // Central notification after any queue edit: the time manager reloads the full queue,
            // CanStart is recomputed, then the space and queue change events fire.
            jobTimeManager.LoadJobs(queuedJobList);
            UpdateState();
            OnDataSpaceNeededChanged();
            QueuedJobsChanged?.Invoke(this, EventArgs.Empty);
        }

        private void OnDataSpaceNeededChanged()
        {
            DataSpaceNeededChanged?.Invoke(this, EventArgs.Empty);
        }

        private void OnJobQueued(IJob job)
        {
            WatchJob(job);
            JobQueued?.Invoke(this, new JobEventArgs(job));
        }

        private void OnJobDequeued(IJob job, bool removeJob = false)
        {
            // The cached estimate is dropped and the job unwatched before JobDequeued fires, so
            // the director no longer reacts to that job's events.
            InvalidateEstimationInCache(job);
            UnWatchJob(job);
            JobDequeued?.Invoke(this, new JobEventArgs(job));

            // Completed jobs are removed while dequeueing; others are disposed unless removal is requested
            if (removeJob || job.JobState == JobState.Completed)
            {
                RemoveJob(job);
            }
            else
            {
                DisposeJob(job);
            }
        }

        private void OnCurrentJobChanged(IJob lastJob, IJob currentJob)
        {
            CurrentJobChanged?.Invoke(this, new CurrentJobChangedEventArgs(lastJob, currentJob));
        }

        private void OnCanStartChanged()
        {
            CanStartChanged?.Invoke(this, EventArgs.Empty);
        }

        private void OnCanResumeChanged()
        {
            CanResumeChanged?.Invoke(this, EventArgs.Empty);
        }

        private void OnCompleted()
        {
            Completed?.Invoke(this, EventArgs.Empty);
        }

        private void CheckAndRaiseAcquisitionCompleted(IJob completedJob)
        {
            // Called from the Completed handler before GotoNextJob, so State is usually not yet
            // Idle and the waiting-job test decides. Example: with two microscope jobs queued, the
            // second still waits when the first completes, so nothing is raised until the second
            // one completes.
            bool stateIdleOrNextJobNotContainsAcquisition = State == JobState.Idle ||
                                                        GetNextWaitingJob(false, (IAcquisitionJob job) => job.UsesMicroscope && job != completedJob) == null;
            if (!(stateIdleOrNextJobNotContainsAcquisition && acqusitionJobExecuted && !preemptiveRun && !stopRequested))
            {
                return;
            }

            AcquisitionCompleted?.Invoke(this, EventArgs.Empty);
            acqusitionJobExecuted = false;
        }

        /// <summary>
        /// Raises AcquisitionIdleAfterError only if the acquisition job was raising the error,
        /// and the closing the director should be only called when the director has been stopped.
        /// </summary>
        /// <param name="failedJob">Job raising the error.</param>
        private void CheckAndRaiseAcquisitionIdleAfterError(IJob failedJob)
        {
            // Preemptive or stopped runs raise nothing. Raising the event clears the flag, so it
            // fires only once for each flagged run.
            if (!acqusitionJobExecuted || preemptiveRun || stopRequested)
            {
                return;
            }
            this.AcqusitionIdleAfterError?.Invoke(this, new JobEventArgs(failedJob));
            acqusitionJobExecuted = false;
        }

        private void OnJobStarted(IJob job)
        {
            this.JobStarted?.Invoke(this, new JobEventArgs(job));
        }

        private void OnJobCompleted(IJob job)
        {
            this.JobCompleted?.Invoke(this, new JobEventArgs(job));
        }

        private void OnJobStopped(IJob job)
        {
            this.JobStopped?.Invoke(this, new JobEventArgs(job));
        }

        private void OnJobScheduled(IJob job)
        {
            this.JobScheduled?.Invoke(this, new JobEventArgs(job));
        }

        private void OnWarning(string warningMessage, bool askToContinue, out bool canContinue)
        {
            // With no Warning listeners, the job may continue. Otherwise the value left in the
            // shared args' CanContinue after all listeners have run is returned.
            if (this.Warning != null)
            {
                var args = new WarningEventArgs(warningMessage, askToContinue);
                this.Warning?.Invoke(this, args);
                canContinue = args.CanContinue;
            }
            else
            {
                canContinue = true;
            }
        }

        private void OnError(Exception ex)
        {
            // The exception can be null when an engine reports an error without one.
            this.Error?.Invoke(this, new ErrorEventArgs(ex));
        }
        #endregion
    }
}
