/*
 * Tracks time for one queued job from two sources: an estimate set from outside, and a live
 * remaining time driven by a ProgressEstimator. DisplayTime prefers the live remaining time and
 * falls back to the estimate, and every recompute raises TimeChanged. The manager calls
 * StartProgress, UpdateProgress and PauseProgress as the job runs. Turning remaining-time
 * estimation off stops the estimator, so only the estimate is shown.
 */
using Maps.Common.PerseusBase;
using Maps.Common.Services;
using Maps.Plugins.Interfaces.Services.JobControl;
using System;

namespace Rendario.Applications.Perseus.JobDirector
{
    internal class JobTimeData : IJobTimeProgress
    {
        private TimeSpan? estimationTime;
        /// <summary>
        /// Mirrors the estimator's TimeRemaining, copied in through its TimeRemainingChanged event;
        /// cleared by ResetRemainingTime or by disabling estimation.
        /// </summary>
        private TimeSpan? remainingTime;
        private bool isRemainingTimeEstimationEnabled = true;
        private bool canBeRunNext;
        internal readonly ProgressEstimator runningProgressEstimator = new ProgressEstimator();
        public event EventHandler TimeChanged;
        public event EventHandler CanBeRunNextChanged;

        public TimeSpan? DisplayTime { get; private set; }

        public TimeSpan? EstimationTime
        {
            get => estimationTime;
            set
            {
                if (estimationTime != value)
                {
                    estimationTime = value;
                    TryUpdateDisplayTime();
                }
            }
        }

        public bool IsRemainingTimeEstimationEnabled
        {
            get => isRemainingTimeEstimationEnabled;
            set
            {
                if (isRemainingTimeEstimationEnabled != value)
                {
                    isRemainingTimeEstimationEnabled = value;
                    OnIsRemainingTimeEstimationEnabledChanged();
                }
            }
        }

        public bool CanBeRunNext
        {
            get => canBeRunNext;
            set
            {
                if (canBeRunNext != value)
                {
                    canBeRunNext = value;
                    CanBeRunNextChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        public bool Pending => runningProgressEstimator.Pending;
        public Guid JobGuid { get; }

        public JobTimeData(Guid jobGuid, bool runOnNext)
        {
            JobGuid = jobGuid;
            // Set before any handler can be attached, so this first assignment reaches no outside
            // listener.
            CanBeRunNext = runOnNext;
            runningProgressEstimator.TimeRemainingChanged += RunningProgressEstimator_TimeRemainingChanged;
        }

        public void StartProgress()
        {
            if (IsRemainingTimeEstimationEnabled)
            {
                // Reset sets the estimator's TimeRemaining to null, which clears remainingTime
                // through the event, so the display falls back to the estimate until the first
                // measured update.
                runningProgressEstimator.Reset();
            }

            TryUpdateDisplayTime();
        }

        public void UpdateProgress(double progress)
        {
            if (IsRemainingTimeEstimationEnabled)
            {
                runningProgressEstimator.Update(progress);
            }
        }

        public void PauseProgress()
        {
            // Pausing only when a remaining time exists makes the estimator report Pending, and
            // the manager then ignores progress for this job until the next StartProgress.
            if (IsRemainingTimeEstimationEnabled && remainingTime.HasValue)
            {
                runningProgressEstimator.Pause();
            }

            TryUpdateDisplayTime();
        }

        public void ResetRemainingTime()
        {
            remainingTime = null;
            TryUpdateDisplayTime();
        }

        private void TryUpdateDisplayTime()
        {
            // Example: with 3 min remaining and a 10 min estimate this shows 3 min, after
            // ResetRemainingTime 10 min, and with neither null; TimeChanged fires even when the
            // value is unchanged.
            DisplayTime = remainingTime ?? estimationTime;
            OnTimeChanged();
        }

        private void OnIsRemainingTimeEstimationEnabledChanged()
        {
            if (!isRemainingTimeEstimationEnabled)
            {
                runningProgressEstimator.Stop();
                remainingTime = null;
            }

            TryUpdateDisplayTime();
        }

        private void OnTimeChanged()
        {
            TimeChanged?.Invoke(this, EventArgs.Empty);
        }

        private void RunningProgressEstimator_TimeRemainingChanged(object sender, EventArgs e)
        {
            remainingTime = runningProgressEstimator.TimeRemaining;
            TryUpdateDisplayTime();
        }
    }
}
