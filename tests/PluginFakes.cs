/*
 * Fakes for the plug-in side of the job directors: TestJob and its automatic and offline
 * subclasses stand for queued work, and TestEngine is an engine whose outcome each test chooses.
 * Start records the job and marks it Running. Finish, Halt and Fail later set that job's state and
 * raise Completed, Stopped or Error, so they need Start to have run first, because they act on the
 * job Start stored.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Maps.Common.PerseusBase;
using Rendario.Applications.Perseus.Project;

namespace JobQueue.Tests
{
    public class TestJob : Job
    {
        public TestJob(string name) { DisplayName = name; }
    }

    public class AutoJob : TestJob, IAutomaticJob
    {
        public AutoJob() : base("automatic") { }
    }

    public class OfflineJob : TestJob, IOfflineJob
    {
        public OfflineJob() : base("offline") { }
    }

    // A plug-in's engine the test drives: Finish, Fail, Halt end its job; Auto finishes on a worker.
    public class TestEngine : IJobEngine
    {
        /// <summary>
        /// Decides which jobs this engine accepts; by default any TestJob.
        /// </summary>
        private readonly Func<IJob, bool> serves;

        public TestEngine(Func<IJob, bool> serves = null, bool microscope = false)
        {
            this.serves = serves ?? (job => job is TestJob);
            UsesMicroscope = microscope;
        }

        public List<IJob> Started { get; } = new List<IJob>();
        public bool Auto { get; set; }
        /// <summary>
        /// SupportsStop mirrors this; true unless a test turns it off.
        /// </summary>
        public bool Stops { get; set; } = true;
        /// <summary>
        /// When set, CheckPrerequisites fails with this text and offers Fix as the remedy.
        /// </summary>
        public string Missing { get; set; }
        public Func<bool> Fix { get; set; }
        /// <summary>
        /// Stop only counts calls; the job ends only when a test calls Finish, Halt or Fail.
        /// </summary>
        public int StopCalls { get; private set; }
        public Guid EngineGuid { get; } = Guid.NewGuid();
        public bool UsesMicroscope { get; }
        public IJob CurrentJob { get; private set; }
        public bool CanStart => true;
        public bool SupportsStop => Stops;
        /// <summary>
        /// Starts as Running; SetState changes it and raises StateChanged.
        /// </summary>
        public JobState State { get; set; } = JobState.Running;
        public double Progress { get; private set; }
        public string CurrentActivityDescription => string.Empty;

        public event EventHandler CanStartChanged;
        public event EventHandler StateChanged;
        public event EventHandler ProgressChanged;
        public event EventHandler Stopped;
        public event EventHandler Completed;
        public event EventHandler CurrentActivityDescriptionChanged;
        public event EventHandler<WarningEventArgs> Warning;
        public event EventHandler<JobErrorEventArgs> Error;

        public bool CanServeJob(IJob job) => serves(job);

        public bool CheckPrerequisites(IJob job, out Tuple<string, Func<bool>> errorTuple)
        {
            // With Missing null there is no tuple and the check passes; e.g. Missing "not ready"
            // returns false with ("not ready", Fix).
            errorTuple = Missing == null ? null : Tuple.Create(Missing, Fix);
            return Missing == null;
        }

        public void Start(IJob job)
        {
            CurrentJob = job;
            // Changed under a lock on the list itself, so a reader on another thread can take the
            // same lock.
            lock (Started) Started.Add(job);
            ((Job)job).JobState = JobState.Running;
            // Auto mode ends the job on a thread-pool worker after a 20 ms pause, so Completed is
            // raised off the calling thread.
            if (Auto) ThreadPool.QueueUserWorkItem(o => { Thread.Sleep(20); Finish(); });
        }

        public void Stop() => StopCalls++;

        public void SetState(JobState state)
        {
            State = state;
            StateChanged?.Invoke(this, EventArgs.Empty);
        }

        public void Report(double progress)
        {
            Progress = progress;
            ProgressChanged?.Invoke(this, EventArgs.Empty);
        }

        public void Finish() => End(JobState.Completed, () => Completed?.Invoke(this, EventArgs.Empty));

        public void Halt() => End(JobState.Idle, () => Stopped?.Invoke(this, EventArgs.Empty));

        /// <summary>
        /// skip is passed on as SkipJob in the error arguments; the message is always "broken".
        /// </summary>
        public void Fail(bool skip) => End(JobState.Idle, () => Error?.Invoke(this, new JobErrorEventArgs(new Exception("broken")) { SkipJob = skip }));

        private void End(JobState jobState, Action raise)
        {
            ((Job)CurrentJob).JobState = jobState;
            // The job state is set before the event is raised, so handlers already see the final
            // state.
            raise();
        }
    }
}
