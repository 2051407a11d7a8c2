// Stand-in for the host's Maps.Common.PerseusBase library: the job contracts (jobs, engines,
// directors, job-time) and their event arguments that the job-queue module works with.
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;

namespace Maps.Common.PerseusBase
{
    public enum JobState { Idle, Running, Starting, Stopping, UnStartable, Completed, Waiting, Paused, Pending, Preparing, Started, Stopped, Transition }

    public class DataSize
    {
        public long Total { get; set; }
        public long Acquired { get; set; }
    }

    public interface IJob : INotifyPropertyChanged
    {
        Guid Guid { get; }
        Guid? PluginGuid { get; }
        string DisplayName { get; }
        JobState JobState { get; }
        bool IsScheduled { get; set; }
        bool CanBeStarted { get; }
        bool UsesMicroscope { get; }
        event EventHandler DataSpaceNeededChanged;
        Task<DataSize> EstimateDataSpaceNeededAsync(CancellationToken cancellationToken);
        Task EstimateTimeNeededAsync();
    }

    public interface IQueryTileLayerJob : IJob
    {
        bool Contains(Guid layerGuid);
        bool ContainsAnotherLayerExcept(Guid layerGuid);
    }

    public interface IAcquisitionJob : IQueryTileLayerJob { }

    public interface ISingleAcquisitionJob : IAcquisitionJob
    {
        Guid TileLayerGuid { get; }
    }

    public interface ITilePreviewJob : IJob { }
    public interface IPersistableJob : IJob { }
    public interface IOfflineJob : IJob { }
    public interface IAutomaticJob : IJob { }

    /// <summary>A descriptor of a queued job, kept with the project; it cannot run by itself.</summary>
    public class QueuedJob : IJob
    {
        public QueuedJob(IJob job)
        {
            Guid = job.Guid;
            PluginGuid = job.PluginGuid;
            DisplayName = job.DisplayName;
        }

        public Guid Guid { get; }
        public Guid? PluginGuid { get; }
        public string DisplayName { get; }
        public JobState JobState => JobState.Idle;
        public bool IsScheduled { get; set; }
        public bool CanBeStarted => false;
        public bool UsesMicroscope => false;
        public event EventHandler DataSpaceNeededChanged;
        public event PropertyChangedEventHandler PropertyChanged;
        public Task<DataSize> EstimateDataSpaceNeededAsync(CancellationToken cancellationToken) => Task.FromResult(new DataSize());
        public Task EstimateTimeNeededAsync() => Task.FromResult(0);
    }

    public interface IJobManager
    {
        Guid PluginGuid { get; }
        IJob LoadJob(Guid jobGuid);
        bool CanServe(IJob job);
        void SaveJob(IJob job);
        void RemoveJob(IJob job);
        void DisposeJob(IJob job);
    }

    public interface IJobEngine
    {
        Guid EngineGuid { get; }
        bool UsesMicroscope { get; }
        IJob CurrentJob { get; }
        bool CanStart { get; }
        bool SupportsStop { get; }
        JobState State { get; }
        double Progress { get; }
        string CurrentActivityDescription { get; }
        bool CanServeJob(IJob job);
        bool CheckPrerequisites(IJob job, out Tuple<string, Func<bool>> errorTuple);
        void Start(IJob job);
        void Stop();
        event EventHandler CanStartChanged;
        event EventHandler StateChanged;
        event EventHandler ProgressChanged;
        event EventHandler Stopped;
        event EventHandler Completed;
        event EventHandler CurrentActivityDescriptionChanged;
        event EventHandler<WarningEventArgs> Warning;
        event EventHandler<JobErrorEventArgs> Error;
    }

    public interface IJobDirector
    {
        JobState State { get; }
        event EventHandler StateChanged;
    }

    public interface IJobTime
    {
        Guid JobGuid { get; }
        TimeSpan? DisplayTime { get; }
        TimeSpan? EstimationTime { get; set; }
        bool CanBeRunNext { get; set; }
        event EventHandler TimeChanged;
        event EventHandler CanBeRunNextChanged;
    }

    public interface IJobTimeManager
    {
        void ResetRemainingTime(Guid jobGuid);
    }

    public class JobEventArgs : EventArgs
    {
        public JobEventArgs(IJob job) { Job = job; }
        public IJob Job { get; }
    }

    public class CurrentJobChangedEventArgs : EventArgs
    {
        public CurrentJobChangedEventArgs(IJob lastJob, IJob currentJob)
        {
            CurrentJob = currentJob;
        }

        public IJob CurrentJob { get; }
    }

    public class WarningEventArgs : EventArgs
    {
        public WarningEventArgs(string warning, bool askToContinue = false)
        {
            Warning = warning;
            AskToContinue = askToContinue;
            CanContinue = true;
        }

        public string Warning { get; }
        public bool AskToContinue { get; }
        public bool CanContinue { get; set; }
    }

    public class JobErrorEventArgs : EventArgs
    {
        private readonly Exception exception;

        public JobErrorEventArgs(Exception exception) { this.exception = exception; }

        public bool SkipJob { get; set; }

        /// <summary>False only for a <see cref="JobExecutionException"/> that was raised as a warning.</summary>
        public bool IsError => !(exception is JobExecutionException jee) || jee.IsError;

        public Exception GetException() => exception;
    }

    public class JobExecutionException : Exception
    {
        public JobExecutionException(Exception innerException, bool isError, string userFriendlyMessage = null)
            : base(innerException?.Message, innerException)
        {
            IsError = isError;
            UserFriendlyMessage = userFriendlyMessage ?? innerException?.Message;
        }

        public bool IsError { get; }
        public string UserFriendlyMessage { get; }
    }

    public interface IAddJobEngineService
    {
        void AddJobEngines(System.Collections.Generic.IEnumerable<IJobEngine> engines);
        void AddJobEngine(IJobEngine jobEngine);
    }

    public interface IJobQueueIsBusyService
    {
        bool JobQueueIsBusy { get; }
        event EventHandler JobQueueIsBusyChanged;
    }
}
