/*
 * Tracks whether any of the given job directors is busy and raises JobQueueIsBusyChanged only when
 * that overall flag flips, recomputing it on each director's StateChanged.
 */
using Maps.Common.PerseusBase;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rendario.Applications.Perseus.JobDirector.Services
{
    public class JobQueueIsBusyService : IJobQueueIsBusyService
    {
        private readonly IList<IJobDirector> jobDirectors;

        public event EventHandler JobQueueIsBusyChanged;

        public JobQueueIsBusyService(IEnumerable<IJobDirector> jobDirectors)
        {
            // The list is a copy and the loop enumerates the original sequence again; directors
            // added to that sequence later are neither subscribed nor counted.
            this.jobDirectors = new List<IJobDirector>(jobDirectors);
            foreach (var jobDirector in jobDirectors)
            {
                jobDirector.StateChanged += this.jobDirector_StateChanged;
            }
        }

        /// <summary>
        /// Busy means at least one director in a state other than Idle or Completed, so Transition,
        /// Running or Stopping count; for example one Running director and two Idle ones give true.
        /// </summary>
        private void jobDirector_StateChanged(object sender, EventArgs e)
        {
            // A job engine can only do 1 job simultaneously, so we need only one busy
            this.JobQueueIsBusy = this.jobDirectors.Any(jd => jd.State != JobState.Idle && jd.State != JobState.Completed);
        }

        private bool jobQueueIsBusy;

        public bool JobQueueIsBusy
        {
            get => this.jobQueueIsBusy;

            private set
            {
                // Equal values are dropped, so directors changing state without changing the
                // overall answer raise no event.
                if (value != this.jobQueueIsBusy)
                {
                    this.jobQueueIsBusy = value;
                    this.OnJobQueueIsBusyChanged();
                }
            }
        }

        private void OnJobQueueIsBusyChanged()
        {
            this.JobQueueIsBusyChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
