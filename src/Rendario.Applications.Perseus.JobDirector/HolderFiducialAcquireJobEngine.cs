/*
 * Runs a holder fiducial-acquisition job on a thread-pool thread. Start records the job, marks it
 * started, resets progress and queues AcquireProcess. That method picks a holder acquisition
 * plugin, wraps the run in the plugin's OnStartHolderWork and OnFinishHolderWork calls, and for
 * each fiducial request does four things: it positions and prepares the fiducial, acquires an
 * image, copies the image into the project as the fiducial's target layer, and matches the
 * fiducial location. When a match fails it asks the user to skip, stop or retry. Stop only sets a
 * flag that the loop reads between steps, and progress, activity text and the final Stopped,
 * Completed or Error outcome are reported through events.
 */
using System;
using System.IO;
using System.Linq;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.JobDirector.Properties;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;
using Rendario.Imaging;
using Rendario.Types;
using Maps.Common.Extensions;
using Maps.Common.PerseusBase;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using static System.Math;
using EventArgs = System.EventArgs;
using System.Windows;

namespace Rendario.Applications.Perseus.JobDirector
{
    public class HolderFiducialAcquireJobEngine : IJobEngine
    {
        private readonly IPerseusApplication application;
        private readonly IMicroscopeManager microscopeManager;
        private readonly ISystemLockService systemLockService;

        /// <summary>
        /// Fixed identity of this engine, exposed through EngineGuid.
        /// </summary>
        private static readonly Guid engineGuid = new Guid("0FE63773-2482-4A72-8504-2C9411011B6A");

        /// <summary>
        /// Passed to every plugin call and to systemLockService.Lock, so the plugin and this engine
        /// use the same lock object.
        /// </summary>
        private readonly object privateLock = new object();
        /// <summary>
        /// Set by Stop and read by the worker at the start of each request, after each image
        /// acquisition and in the retry loop condition; it does not interrupt a plugin call already
        /// running.
        /// </summary>
        private bool stopped;

        protected bool promptForUser;

        /// <summary>
        /// Chosen at the start of each AcquireProcess run and used by the prompt helpers and the
        /// plugin wrappers.
        /// </summary>
        private IHolderAcquisition holderAcquisition;

        protected HolderFiducialAcquireJob currentJob;
        private string currentActivityDescription = string.Empty;

        #region IJobEngine members

        public Guid EngineGuid
        {
            get { return engineGuid; }
        }

        public bool UsesMicroscope
        {
            get { return true; }
        }

        /// <summary>
        /// Both services are looked up from the global service locator on every access rather than
        /// cached.
        /// </summary>
        private IProjectService projectService { get { return Maps.Common.Services.MapsServices.GetService<IProjectService>(); } }
        private IHolderServiceInternal holderService { get { return Maps.Common.Services.MapsServices.GetService<IHolderServiceInternal>(); } }

        /// <summary>
        /// The microscope manager is resolved once here and is later used to decide the stage angle
        /// for each fiducial.
        /// </summary>
        public HolderFiducialAcquireJobEngine(IPerseusApplication application, IServiceLocator serviceFactory)
        {
            this.application = application;
            microscopeManager = application.PluginContainer.GetCurrentService<IMicroscopeManager>();
            stopped = false;
            systemLockService = serviceFactory.GetService<ISystemLockService>();
        }

        /// <summary>
        /// Gets the holder that is being acquired
        /// </summary>
        public HolderLayer Holder { get; private set; }

        /// <summary>
        /// Gets the holder that is being acquired
        /// </summary>
        public IHolderInfo HolderInfo { get; private set; }

        /// <summary>
        /// Forwards the plugin's activity text to CurrentActivityDescription; subscribed only while
        /// AcquireProcess is running.
        /// </summary>
        private void holderAcquisition_CurrentActivityChanged(object sender, EventArgs<string> e)
        {
            CurrentActivityDescription = e.Data;
        }

        /// <summary>
        /// Invokes the holder acquisition plugin OnStartHolderWork function
        /// </summary>
        private void PrepareHolderWork()
        {
            // Called once per run, before the first fiducial is handled.
            holderAcquisition.OnStartHolderWork(HolderInfo, Holder.PluginHolderDefinition, Holder.LocalCalibration, false, privateLock);
        }

        /// <summary>
        /// Invokes the holder acquisition plugin OnFinishHolderWork function
        /// </summary>
        private void FinishHolderWork()
        {
            // The calibration returned by the plugin replaces the holder's local calibration; this
            // runs from the finally block, so it happens even after an error.
            Holder.SetLocalCalibration(holderAcquisition.OnFinishHolderWork(HolderInfo, privateLock));
        }

        /// <summary>
        /// Invokes the holder acquisition plugin AcquireFiducialImage function
        /// </summary>
        private IFiducialAcquisitionInfo AcquireFiducialImage(IFiducialInfo fiducial)
        {
            return holderAcquisition.AcquireFiducialImage(HolderInfo, fiducial, privateLock);
        }

        /// <summary>
        /// Invokes the holder acquisition plugin PrepareFiducialAcquisition function
        /// </summary>
        /// <param name="fiducial"></param>
        /// <param name="fiducialInfo"></param>
        /// <param name="position"></param>
        /// <param name="setParameters"></param>
        /// <param name="moveStage"></param>
        private void PrepareFiducialAcquisition(FiducialInfo fiducial, IFiducialInfo fiducialInfo, Position position, bool setParameters, bool moveStage)
        {

            var useDefined = fiducial.GetDefinedAcquisitionParameters();
            var useFound = fiducial.GetCalibratedAcquisitionParameters();
            // The plugin receives moveStage before setParameters, which is the reverse of this
            // method's parameter order.
            holderAcquisition.PrepareFiducialAcquisition(HolderInfo, fiducialInfo, position, useDefined, useFound, moveStage, setParameters, privateLock);
        }

        /// <summary>
        /// The argument is unused; the signature matches the thread-pool callback that Start
        /// queues.
        /// </summary>
        private void AcquireProcess(object o)
        {
            if (HolderFiducialAcquireJob == null)
            {
                return;
            }

            // If the job names a plugin GUID that no registered plugin matches, FirstOrDefault
            // yields null and the fallback below applies.
            if (HolderFiducialAcquireJob.HolderAcquisitionPluginGuid != Guid.Empty)
            {
                var acquisitionPlugins = application.PluginContainer.GetServices<IHolderAcquisition>();
                holderAcquisition = acquisitionPlugins.FirstOrDefault(ha => ha.PluginGuid == HolderFiducialAcquireJob.HolderAcquisitionPluginGuid);
            }

            // The fallback only runs when holderAcquisition is still null, so a plugin assigned by
            // an earlier run of this engine is kept when the job names none.
            if (holderAcquisition == null)
                holderAcquisition = application.PluginContainer.GetCurrentService<IHolderAcquisition>();

            if (holderAcquisition == null)
                return;

            // An empty or missing request list ends the run as Stopped and Completed before the
            // plugin's holder work is started or its event is subscribed.
            if (HolderFiducialAcquireJob.FiducialRequests == null || HolderFiducialAcquireJob.FiducialRequests.Count == 0) { State = JobState.Stopped; OnCompleted(); return; }

            // Unsubscribed in the outer finally block, so every path that passes this line removes
            // the handler again.
            holderAcquisition.CurrentActivityChanged += holderAcquisition_CurrentActivityChanged;

            try
            {
                CurrentActivityDescription = "Preparing acquisition";
                PrepareHolderWork();

                // Counts requests that ran to the end of the loop body. Progress is this count
                // divided by the number of requests; for example, after the third of four requests
                // it is 3/4 = 0.75.
                var completedFiducialRequests = 0;

                for (int index = 0; index < HolderFiducialAcquireJob.FiducialRequests.Count; index++)
                {
                    var fiducialRequest = HolderFiducialAcquireJob.FiducialRequests[index];
                    IFiducialInfo fiducialTargetInfo = fiducialRequest.Fiducial;

                    // Raised before the stop check, so listeners see the request become active
                    // even when Stop then abandons it.
                    HolderFiducialAcquireJob.AcitveFiducialRequestChanged?.Invoke(fiducialRequest);

                    if (stopped) break;

                    // Creates the holder, fiducial and target data folders before any file is
                    // written; the returned path is not used here.
                    EnsureFiducialDirectoriesExists((FiducialInfo)fiducialRequest.Fiducial);
                    // This throw is outside the inner try, so it skips FinishLocation and goes
                    // straight to the outer catch, which ends the whole run.
                    if (fiducialRequest.Fiducial.GetReferenceImage() == null)
                        throw new Exception("Reference image for fiducial is not available");

                    CurrentActivityDescription = "Acquiring fiducial " + fiducialRequest.Fiducial.Name;
                    RawImage referenceRawImage = null;
                    RawImage targetRawImage = null;
                    try
                    {
                        try
                        {
                            string fiducialTargetFilename = fiducialRequest.Fiducial.GetFiducialTargetFilename();
                            // The file name from the fiducial is resolved against the project
                            // folder; the acquired image is later copied here.
                            string destinationFile = Path.Combine(projectService.CurrentProject.FileSystemLocation, fiducialTargetFilename);
                            // Clears any earlier target before the stage is positioned for a new
                            // acquisition.
                            fiducialRequest.Fiducial.SetTarget(null, null, null, null);

                            // The angle is chosen in this order. If the stage can rotate and the
                            // fiducial requires an angle, that angle is used. If the stage can
                            // rotate and no angle is required, the holder angle is used. If the
                            // stage cannot rotate, its current R value is used.
                            var currentStageAngle = microscopeManager.CanRotateStage
                            && fiducialRequest.Fiducial.GetRequiredAcquisitionStageAngle() != null
                                ? fiducialRequest.Fiducial.GetRequiredAcquisitionStageAngle()
                                : microscopeManager.CanRotateStage ? Holder.GetHolderAngle()
                                    : microscopeManager.CurrentStagePosition.R.Value.ToQuantity();
                            // The expected X and Y depend on the chosen angle; the Position
                            // carries X, Y and the angle, and its other components are null.
                            var expectedStagePosition = fiducialRequest.Fiducial.GetExpectedStageLocation(currentStageAngle);
                            var position = new Position(expectedStagePosition.X.ToBaseType(), expectedStagePosition.Y.ToBaseType(),
                                null, currentStageAngle.ToBaseType(), null, null);

                            // Parameters are set unless the job forbids it. The stage moves only
                            // when positioning is allowed and either the request is not a
                            // reacquire or the location is flagged as expected; a reacquire with
                            // IsLocationExpected false does not move the stage.
                            PrepareFiducialAcquisition((FiducialInfo)fiducialRequest.Fiducial, fiducialTargetInfo,
                                position,
                                !HolderFiducialAcquireJob.NoParameterSetting,
                                !HolderFiducialAcquireJob.NoStagePositioning && (!fiducialRequest.ReAcquire || fiducialRequest.Fiducial.IsLocationExpected));

                            // Skip moves to the next request without counting progress. Stop
                            // leaves the loop without setting the stopped flag, so the run ends
                            // with Completed rather than Stopped.
                            var promptPrepareResponse = PrompForUserPrepare((FiducialInfo)fiducialRequest.Fiducial);
                            if (promptPrepareResponse == AdjustResponse.Skip)
                                continue;
                            if (promptPrepareResponse == AdjustResponse.Stop)
                                break;

                            var failToFind = false;
                            // Starts at the default value, so the first pass through the loop
                            // acquires without prompting.
                            AdjustResponse promptResponse = 0;

                            do
                            {
                                // The adjust prompt is shown only after an attempt that failed to
                                // locate the fiducial.
                                if (failToFind)
                                {
                                    promptResponse = PromptForAdjust((FiducialInfo)fiducialRequest.Fiducial);
                                }

                                if (promptResponse == AdjustResponse.Skip)
                                    break;
                                if (promptResponse == AdjustResponse.Stop)
                                    break;

                                // we either don't have a valid image location yet or the user
                                // selected Retry (meaning reacquire)
                                if (!fiducialRequest.Fiducial.Located || promptResponse == AdjustResponse.Retry)
                                {
                                    // The system lock is held for the whole clear, acquire, copy
                                    // and match sequence; CanStart reports false while
                                    // systemLockService.IsLocked is set.
                                    using (systemLockService.Lock(privateLock))
                                    {
                                        fiducialRequest.Fiducial.SetTarget(null, null, null, null);
                                        referenceRawImage?.Dispose();
                                        targetRawImage?.Dispose();
                                        IFiducialAcquisitionInfo info = AcquireFiducialImage(fiducialTargetInfo);

                                        // Overwrites any earlier target image at the destination
                                        // path.
                                        File.Copy(info.FilePath, destinationFile, true);
                                        // Stays empty if Stop was requested during acquisition;
                                        // matching is then skipped and a null offset is stored.
                                        Point? fidLocationOffset = new Point?();
                                        if (!stopped)
                                        {
                                            //create a new image layer for this 
                                            var imageLayer = new ImageLayer(projectService.CurrentProject.FileSystemLocation, fiducialTargetFilename);
                                            imageLayer.HorizontalFieldWidth = info.FOV.Width.ToRendarioType();
                                            imageLayer.StagePosition = info.StagePosition.ToSal();
                                            imageLayer.IsAligned = true;

                                            // The target location is the stage X and Y reported
                                            // for the acquired image, not the expected position
                                            // computed above.
                                            var imageLayerlocation = new PointLength(info.StagePosition.X.Value.ToRendarioType(),
                                                info.StagePosition.Y.Value.ToRendarioType());

                                            // Attaches the new layer and the stage rotation of the
                                            // acquired image as the fiducial's target, which
                                            // HolderUtils.FindFiducialLocation then matches
                                            // against.
                                            fiducialRequest.Fiducial.SetTarget(imageLayerlocation, null,
                                                info.StagePosition.R.Value.ToQuantity(), imageLayer);
                                            CurrentActivityDescription = "Matching fiducial " + fiducialRequest.Fiducial.Name;
                                            fidLocationOffset = HolderUtils.FindFiducialLocation(fiducialRequest.Fiducial);
                                        }
                                        fiducialRequest.Fiducial.SetTargetLocationOffset(fidLocationOffset);
                                    }
                                }

                                // Cleared after each attempt that gets this far, so a later
                                // reacquire of this fiducial no longer moves the stage under the
                                // rule above.
                                fiducialRequest.Fiducial.IsLocationExpected = false;

                                if (!fiducialRequest.Fiducial.Located)
                                {
                                    // we will reacquire until the user skips, stops or we find it
                                    failToFind = true;
                                }
                            } while (!fiducialRequest.Fiducial.Located && !stopped);

                            // Only Stop from the adjust prompt ends the whole run here. Skip
                            // leaves the retry loop and still counts the request as completed.
                            if (promptResponse == AdjustResponse.Stop)
                                break;

                            completedFiducialRequests++;
                            Progress = (double)completedFiducialRequests / HolderFiducialAcquireJob.FiducialRequests.Count;
                        }
                        catch (Exception ex)
                        {
                            // Logs the error, calls FinishLocation on the fiducial, then rethrows
                            // so that the outer catch ends the run.
                            Properties.Log.Error(ex.Message, ex);
                            fiducialRequest.Fiducial.FinishLocation();
                            throw;
                        }
                    }
                    finally
                    {
                        referenceRawImage?.Dispose();
                        targetRawImage?.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                // Error is raised here, and afterwards the finally block still raises Completed
                // unless Stop was requested, so listeners can receive both events.
                State = JobState.Stopped;
                OnError(ex);
            }
            finally
            {
                // The State setter raises StateChanged only on a real change, so setting Stopped
                // again after the catch adds no second event.
                State = JobState.Stopped;
                // Errors from finishing holder work are only logged, so the handler is still
                // removed and a final event is still raised.
                try
                {
                    CurrentActivityDescription = "Finishing acquisition";
                    FinishHolderWork();
                }
                catch (Exception ex)
                {
                    Properties.Log.Error(ex.Message, ex);                    
                }
                holderAcquisition.CurrentActivityChanged -= holderAcquisition_CurrentActivityChanged;
                if (stopped)
                    OnStopped();
                else
                    OnCompleted();
            }
        }

        /// <summary>
        /// Prompt the user to prepare the fiducial acquisition
        /// </summary>
        protected AdjustResponse PrompForUserPrepare(FiducialInfo fiducial)
        {
            // Prompts only when the fiducial asks for a prompt and the job supplies a callback;
            // otherwise preparation continues.
            if (fiducial.GetPromptForUser() && HolderFiducialAcquireJob.PromptForUser != null)
            {
                return HolderFiducialAcquireJob.PromptForUser(fiducial,
                    holderAcquisition.GetPrepareDialogText(Holder, fiducial));
            }

            return AdjustResponse.Continue;
        }

        /// <summary>
        /// Prompt the user to adjust the stage
        /// </summary>
        private AdjustResponse PromptForAdjust(FiducialInfo fiducial)
        {
            // With no callback this returns Continue. In the retry loop that means an unlocated
            // fiducial is acquired again until it is found or Stop is requested.
            if (HolderFiducialAcquireJob.PromptForAdjust != null)
            {
                return HolderFiducialAcquireJob.PromptForAdjust(fiducial,
                    holderAcquisition.GetFailedDialogText(Holder, fiducial));
            }

            return AdjustResponse.Continue;
        }

        #region aux funcs

        /// <summary>
        /// Builds the path project folder, then holder data directory, then fiducial directory,
        /// then target directory, creating each level that is missing, and returns the deepest
        /// path.
        /// </summary>
        private string EnsureFiducialDirectoriesExists(FiducialInfo fiducial)
        {
            string dataDir = Path.Combine(projectService.CurrentProject.FileSystemLocation, Holder.HolderDataDirectory);
            if (!Directory.Exists(dataDir))
            {
                Directory.CreateDirectory(dataDir);
            }
            dataDir = Path.Combine(dataDir, fiducial.DataDirectoryName);
            if (!Directory.Exists(dataDir))
            {
                Directory.CreateDirectory(dataDir);
            }
            dataDir = Path.Combine(dataDir, fiducial.DataTargetDirectoryName);
            if (!Directory.Exists(dataDir))
            {
                Directory.CreateDirectory(dataDir);
            }
            return dataDir;
        }

        #endregion

        public bool CanServeJob(IJob job)
        {
            return job is HolderFiducialAcquireJob;
        }

        /// <summary>
        /// Never returns an error tuple; the result is the same as CanServeJob.
        /// </summary>
        public bool CheckPrerequisites(IJob job, out Tuple<string, Func<bool>> errorTuple)
        {
            errorTuple = null;
            return CanServeJob(job);
        }

        public bool CanStartJob(IJob job, out string reason)
        {
            if (!CanServeJob(job))
            {
                reason = "Engine cannot server the job.";
                return false;
            }

            if (!CanStart)
            {
                reason = "Microscope is not ready.";
                return false;
            }

            reason = "";
            return true;
        }

        #region holder properties

        /// <summary>
        /// Holder and HolderInfo are refreshed only when a different job instance is assigned;
        /// HolderInfo is the same holder object assigned as IHolderInfo.
        /// </summary>
        protected HolderFiducialAcquireJob HolderFiducialAcquireJob
        {
            get { return currentJob; }
            set
            {
                if (currentJob != value)
                {
                    currentJob = value;
                    Holder = currentJob.Holder;
                    HolderInfo = Holder;
                }
            }
        }

        public IJob CurrentJob
        {
            get { return currentJob; }
        }

        #endregion

        #region job operations

        /// <summary>
        /// Checks the current IHolderAcquisition service, which can differ from the plugin a job
        /// selects by GUID in AcquireProcess.
        /// </summary>
        public bool CanStart
        {
            get
            {
                var aligner = application.PluginContainer.GetCurrentService<IHolderAcquisition>();
                return !systemLockService.IsLocked && aligner != null && aligner.CanAlign;
            }
        }

        public event EventHandler CanStartChanged;

        public void OnCanStartChanged()
        {
            CanStartChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// State and progress are reset on the caller's thread before the work is queued. Clearing
        /// stopped first means a Stop from an earlier run does not end the new one.
        /// </summary>
        public void Start(IJob job)
        {
            if (!CanServeJob(job))
            {
                throw new ArgumentException("Wrong job type.");
            }
            HolderFiducialAcquireJob = job as HolderFiducialAcquireJob;
            State = JobState.Started;
            stopped = false;
            Progress = 0.0;

            System.Threading.ThreadPool.QueueUserWorkItem(AcquireProcess);
        }

        /// <summary>
        /// Only sets the flag; the worker raises Stopped when it reaches the end of its run.
        /// </summary>
        public void Stop()
        {
            stopped = true;
        }

        public bool SupportsStop
        {
            get { return true; }
        }
        #endregion

        #region job properties

        private JobState jobState;
        public JobState State
        {
            get { return jobState; }
            // Private, so only the engine changes State; StateChanged fires only when the value
            // actually differs.
            private set
            {
                if (value != jobState)
                {
                    jobState = value;
                    OnStateChanged();
                }
            }
        }

        /// <summary>
        /// Occurs when value of State property is changed.
        /// </summary>
        public event EventHandler StateChanged;

        private void OnStateChanged()
        {
            StateChanged?.Invoke(this, EventArgs.Empty);
        }

        private double progress;
        /// <summary>
        /// Gets the current progress of the job engine, expressed as the inclusive range of 0.0 to 1.0.
        /// </summary>
        public double Progress
        {
            get { return progress; }
            set
            {
                // Comparing against double.Epsilon makes any real change raise ProgressChanged,
                // while assigning an identical value does not.
                if (Abs(progress - value) > double.Epsilon)
                {
                    progress = value;
                    OnProgressChanged();
                }
            }
        }

        /// <summary>
        /// Occurs when value of Progress property is changed.
        /// </summary>
        public event EventHandler ProgressChanged;

        private void OnProgressChanged()
        {
            ProgressChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Occurs when job was interrupted.
        /// </summary>
        public event EventHandler Stopped;

        private void OnStopped()
        {
            Stopped?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Occurs when job was completed.
        /// </summary>
        public event EventHandler Completed;

        private void OnCompleted()
        {
            Completed?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Description of current job engine activity.
        /// </summary>
        public string CurrentActivityDescription
        {
            get { return currentActivityDescription; }
            protected set
            {
                if (currentActivityDescription != value)
                {
                    currentActivityDescription = value;
                    OnCurrentActivityDescriptionChanged();
                }
            }
        }

        /// <summary>
        /// This event occurs when current activity description is changed.
        /// </summary>
        public event EventHandler CurrentActivityDescriptionChanged;

        private void OnCurrentActivityDescriptionChanged()
        {
            var handler = CurrentActivityDescriptionChanged;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        /// <summary>
        /// This event occurs when there is a warning during job execution. Clients may set CanContinue property of the arguments to false to cancel job.
        /// </summary>
        public event EventHandler<WarningEventArgs> Warning;

        private void OnWarning(string warningMessage, out bool canContinue)
        {
            var handler = Warning;
            if (handler != null)
            {
                // CanContinue starts as true, and it also reports true when no handler is
                // attached.
                var arg = new WarningEventArgs(warningMessage, true);
                handler(this, arg);
                canContinue = arg.CanContinue;
            }
            else
            {
                canContinue = true;
            }
        }

        public event EventHandler<JobErrorEventArgs> Error;

        /// <summary>
        /// With no subscriber the exception is not reported from here.
        /// </summary>
        private void OnError(Exception ex)
        {
            var handler = Error;
            if (handler != null)
            {
                handler(this, new JobErrorEventArgs(ex));
            }
        }

        #endregion
        #endregion
    }
}
