/*
 * Keeps one JobTimeData per queued job, keyed by job Guid, and sums their display times into a
 * queue total. LoadJobs rebuilds the map from the job list and reuses entries for known jobs, so
 * their running estimates survive. Start, UpdateProgressTime, Stop and ResetRemainingTime forward
 * to the matching entry. Initialize must run first, because LoadJobs reads estimates from the
 * container service and time changes are pushed to the estimation service. The dictionary is only
 * touched under timePerJobsLock, while entry calls and TotalTimeChanged happen after the lock is
 * released.
 */
using Maps.Common.PerseusBase;
using Maps.Common.Services;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services.JobControl;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rendario.Applications.Perseus.JobDirector
{
    internal class JobTimeManager : IJobTimeManager
    {
        private readonly object timePerJobsLock = new object();
        /// <summary>
        /// Every access in this class holds timePerJobsLock.
        /// </summary>
        internal readonly Dictionary<Guid, IJobTimeProgress> timePerJobs = new Dictionary<Guid, IJobTimeProgress>();
        private IJobControlTimeEstimationContainerService jobTimeEstimationContainerService;
        private IJobControlTimeEstimationService jobTimeEstimationService;

        public event EventHandler TotalTimeChanged;

        public bool MissingTimes
        {
            get
            {
                lock (timePerJobsLock)
                {
                    // True when a job that can run next has neither a remaining time nor an
                    // estimate, so the total from GetTotalTime leaves it out.
                    return timePerJobs.Values.Any(x => x.CanBeRunNext && !x.DisplayTime.HasValue);
                }
            }
        }

        public void Initialize()
        {
            jobTimeEstimationContainerService = MapsServices.GetService<IJobControlTimeEstimationContainerService>();
            jobTimeEstimationContainerService.JobTimeEstimationChanged += JobTimeEstimationContainerService_JobTimeEstimationChanged;
            jobTimeEstimationService = MapsServices.GetService<IJobControlTimeEstimationService>();
        }

        public TimeSpan? GetTotalTime()
        {
            TimeSpan? totalTime = null;
            lock (timePerJobsLock)
            {
                // Null only when no runnable job has any display time; otherwise the sum starts at
                // zero and skips TimeSpan.MaxValue entries. Runnable jobs of 10 min, MaxValue and
                // none give 10 min, and a queue whose only timed job is MaxValue gives zero rather
                // than null.
                if (timePerJobs.Values.Any(x => x.CanBeRunNext && x.DisplayTime.HasValue))
                {
                    totalTime = TimeSpan.Zero;
                    foreach (var jobTime in timePerJobs.Values.Where(x => x.CanBeRunNext && x.DisplayTime.HasValue && x.DisplayTime.Value != TimeSpan.MaxValue).ToList())
                    {
                        totalTime = totalTime.Value.Add(jobTime.DisplayTime.Value);
                    }
                }
            }

            return totalTime;
        }

        public IJobTime GetJobTime(Guid jobGuid)
        {
            IJobTime jobTime = null;
            lock (timePerJobsLock)
            {
                if (timePerJobs.TryGetValue(jobGuid, out var time))
                {
                    jobTime = time;
                }
            }

            return jobTime;
        }

        public void Start(Guid jobGuid)
        {
            IJobTimeProgress jobTime = null;
            lock (timePerJobsLock)
            {
                // Only jobs that can run next are started; unknown or unrunnable Guids are
                // ignored.
                if (timePerJobs.ContainsKey(jobGuid) && timePerJobs[jobGuid].CanBeRunNext)
                {
                    jobTime = timePerJobs[jobGuid];
                }
            }

            if (jobTime != null && jobTime.CanBeRunNext)
            {
                jobTime.StartProgress();
                OnTotalTimeChanged();
            }
        }

        public void UpdateProgressTime(Guid? jobGuid, double progression)
        {
            if (!jobGuid.HasValue)
            {
                return;
            }

            IJobTimeProgress jobTime = null;
            lock (timePerJobsLock)
            {
                if (timePerJobs.ContainsKey(jobGuid.Value))
                {
                    jobTime = timePerJobs[jobGuid.Value];
                }
            }

            // A paused entry holding a remaining time reports Pending, so its progress is dropped
            // and the estimate kept at Stop stays until Start resets it.
            if (jobTime != null && !jobTime.Pending)
            {
                jobTime.UpdateProgress(progression);
                OnTotalTimeChanged();
            }
        }

        public void Stop()
        {
            List<IJobTimeProgress> values;
            lock (timePerJobsLock)
            {
                // Entries are copied under the lock and paused outside it, so TimeChanged handlers
                // run without the lock held.
                values = timePerJobs.Values.ToList();
            }

            foreach (var jobTime in values)
            {
                jobTime.PauseProgress();
            }

            OnTotalTimeChanged();
        }

        public void LoadJobs(IList<IJob> queuedJobs)
        {
            lock (timePerJobsLock)
            {
                var previousJobs = timePerJobs.Values.ToList();
                // Handlers are detached before CanBeRunNext is updated on reused entries.
                // Rebuilding therefore raises one TotalTimeChanged at the end instead of one per
                // changed job.
                previousJobs.ForEach(x => { x.CanBeRunNextChanged -= QueuedJobTime_CanBeRunNextChanged; });

                timePerJobs.Clear();
                if (queuedJobs != null)
                {
                    foreach (var job in queuedJobs)
                    {
                        // A known job keeps its entry with its running estimator and its existing
                        // TimeChanged subscription, which is why TimeChanged is attached only to
                        // new entries.
                        var jobTime = previousJobs.FirstOrDefault(x => x.JobGuid == job.Guid);
                        IJobTimeProgress queuedJobTime;
                        if (jobTime != null)
                        {
                            queuedJobTime = jobTime;
                            // A job counts toward the total only if it can be started, is
                            // scheduled and is not completed; new entries use the same rule.
                            queuedJobTime.CanBeRunNext = job.CanBeStarted && job.IsScheduled && job.JobState != JobState.Completed;
                        }
                        else
                        {
                            queuedJobTime = new JobTimeData(job.Guid, job.CanBeStarted && job.IsScheduled && job.JobState != JobState.Completed);
                            // Later estimate changes arrive through JobTimeEstimationChanged.
                            queuedJobTime.EstimationTime = jobTimeEstimationContainerService.GetJobTimeEstimation(job.Guid);

                            if (job.PluginGuid.HasValue)
                            {
                                // A null answer leaves remaining-time estimation at its default of
                                // enabled.
                                bool? isTimeRemainingEstimated = jobTimeEstimationContainerService.GetIsRemainingTimeEstimationEnabledForPlugin(job.PluginGuid.Value);
                                if (isTimeRemainingEstimated.HasValue)
                                {
                                    queuedJobTime.IsRemainingTimeEstimationEnabled = isTimeRemainingEstimated.Value;
                                }
                            }

                            queuedJobTime.TimeChanged += QueuedJobTime_TimeChanged;
                        }

                        queuedJobTime.CanBeRunNextChanged += QueuedJobTime_CanBeRunNextChanged;
                        // Dictionary.Add throws if the same Guid appears twice in queuedJobs,
                        // because the map was cleared and is filled once per job.
                        timePerJobs.Add(job.Guid, queuedJobTime);
                    }
                }
            }

            OnTotalTimeChanged();
        }

        public void ResetRemainingTime(Guid jobGuid)
        {
            IJobTimeProgress jobTime = null;
            lock (timePerJobsLock)
            {
                if (timePerJobs.ContainsKey(jobGuid) && timePerJobs[jobGuid].CanBeRunNext)
                {
                    jobTime = timePerJobs[jobGuid];
                }
            }

            if (jobTime != null)
            {
                jobTime.ResetRemainingTime();
                OnTotalTimeChanged();
            }
        }

        private void QueuedJobTime_CanBeRunNextChanged(object sender, EventArgs e)
        {
            OnTotalTimeChanged();
        }

        private void QueuedJobTime_TimeChanged(object sender, EventArgs e)
        {
            // Only non-null display times are forwarded; a job whose display becomes null sends
            // nothing.
            if (sender is IJobTime jobTime && jobTime.DisplayTime.HasValue)
            {
                jobTimeEstimationService.SetTimeRemaining(jobTime.JobGuid, jobTime.DisplayTime.Value);
            }
        }

        private void JobTimeEstimationContainerService_JobTimeEstimationChanged(object sender, JobTimeEstimationEventArgs e)
        {
            IJobTimeProgress jobTime = null;
            lock (timePerJobsLock)
            {
                if (timePerJobs.ContainsKey(e.JobGuid))
                {
                    jobTime = timePerJobs[e.JobGuid];
                }
            }

            if (jobTime != null)
            {
                jobTime.EstimationTime = jobTimeEstimationContainerService.GetJobTimeEstimation(e.JobGuid);
            }

            // Raised even when the Guid is not in the map.
            OnTotalTimeChanged();
        }

        private void OnTotalTimeChanged()
        {
            TotalTimeChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
