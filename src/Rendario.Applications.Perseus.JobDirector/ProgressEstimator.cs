/*
 * Estimates the time left for a task whose progress runs from 0 to 1. It times each progress step
 * and averages the milliseconds per unit of progress over all steps since the last reset. Pause
 * records a timestamp, and Resume moves the last timestamp forward by the paused span so waiting
 * is not counted. TimeRemainingChanged fires only when the estimate actually changes.
 */
using Rendario.Applications.Perseus.JobDirector.Properties;
using System;
using System.Diagnostics;

namespace Rendario.Applications.Perseus.JobDirector
{
    internal class ProgressEstimator
    {
        private TimeSpan? timeRemaining;
        private double lastProgress;
        private DateTime lastTimeStamp;
        private DateTime? pauseTimeStamp;

        private double avgTimePerProgress;
        private int nDatapoints;

        public event EventHandler TimeRemainingChanged;

        public TimeSpan? TimeRemaining
        {
            get => timeRemaining;
            private set
            {
                if (timeRemaining != value)
                {
                    timeRemaining = value;
                    TimeRemainingChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        public bool Pending
        {
            get
            {
                if (pauseTimeStamp.HasValue)
                {
                    // Pending means paused while an estimate exists.
                    return TimeRemaining.HasValue;
                }

                return false;
            }
        }

        public ProgressEstimator()
        {
            Reset(0, null);
        }

        public void Reset()
        {
            Reset(0, null);
        }

        /// <summary>
        /// avgTimePerProgress is left untouched, but with nDatapoints at zero the next Update
        /// replaces it outright.
        /// </summary>
        public void Reset(double initialProgress, TimeSpan? initialTime)
        {
            TimeRemaining = initialTime;
            lastProgress = initialProgress;
            lastTimeStamp = DateTime.Now;
            pauseTimeStamp = null;
            nDatapoints = 0;
        }

        public void Update(double progress)
        {
            var now = DateTime.Now;
            var sinceLastUpdate = now - lastTimeStamp;
            var progressSinceLastUpdate = progress - lastProgress;

            if (double.IsNaN(progress))
            {
                Log.Warning("Progress Value cannot be NaN. Stack trace:\r\n " + new StackTrace(true).ToString());
                return;
            }

            // Steps below 0.0001, or backwards, are ignored without moving lastTimeStamp, so
            // elapsed time keeps accumulating until a large enough step arrives.
            if (progressSinceLastUpdate < 0.0001)
            {
                return;
            }

            var currentTimePerProgress = sinceLastUpdate.TotalMilliseconds / progressSinceLastUpdate;
            // Example: progress going from 0.2 to 0.3 in 2000 ms gives 20000 ms per unit; as the
            // first data point this is the average, and the remaining 0.7 yields 14000 ms.
            avgTimePerProgress = (nDatapoints * avgTimePerProgress + currentTimePerProgress) / (nDatapoints + 1);

            TimeRemaining = TimeSpan.FromMilliseconds((long)(avgTimePerProgress * (1 - progress)));

            lastProgress = progress;
            lastTimeStamp = now;
            ++nDatapoints;
        }

        public void Pause()
        {
            pauseTimeStamp = DateTime.Now;
        }

        public void Resume()
        {
            if (pauseTimeStamp != null)
            {
                // Example: a 5 s pause moves lastTimeStamp 5 s later, so the next step is timed as
                // if the pause never happened.
                lastTimeStamp = new DateTime(lastTimeStamp.Ticks + DateTime.Now.Ticks - pauseTimeStamp.Value.Ticks);
            }
            pauseTimeStamp = null;
        }

        public void Stop()
        {
            TimeRemaining = null;
            pauseTimeStamp = null;
        }
    }
}
