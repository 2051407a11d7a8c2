/*
 * Job director for the processing queue: it keeps queued jobs in the project's processing list,
 * adds no jobs for tile layers, and after queuing tries to start at once when starting is allowed
 * and no preemptive run is active.
 */
namespace Rendario.Applications.Perseus.JobDirector
{
    using System.Collections.Generic;
    using Rendario.Applications.Perseus.Interfaces;
    using Rendario.Applications.Perseus.Project;
    using Maps.Common;
    using global::Maps.Common.PerseusBase;


    public class ProcessingJobDirector : JobDirectorBase, IProcessingJobDirector
    {
        public ProcessingJobDirector(IPerseusApplication application)
            : base(application)
        {
        }

        protected override void AddJobForTileLayerIfNeeded(TileLayer tileLayer)
        {
        }

        protected override void SetProjectQueuedJobs(PerseusProject project, List<IJob> jobs)
        {
            project.ProcessingQueuedJobs = jobs;
        }

        protected override IList<IJob> GetProjectQueuedJobs(PerseusProject project)
        {
            return project.ProcessingQueuedJobs;
        }

        /// <summary>
        /// The base result is returned as it is, whether or not the start attempt runs.
        /// </summary>
        public override bool QueueJobs(IEnumerable<IJob> jobsToQueue)
        {
            var done = base.QueueJobs(jobsToQueue);
            if (this.CanStart && !this.PreemptiveRun)
            {
                this.TryStart();
            }

            return done;
        }
    }
}
