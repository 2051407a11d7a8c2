/*
 * Tracks whether a non-preemptive, microscope-using acquisition job has run, and raises one
 * completion event when the run of such jobs ends or one idle-after-error event when a job fails.
 * A flag is set in OnCurrentJobChanged and cleared by whichever event fires first, so each run
 * reports once. Tile layers that are not generated get a job from the first plugin creator that
 * can serve them.
 */
using System;
using System.Linq;
using Rendario.Applications.Perseus.Interfaces;
using Maps.Common.PerseusBase;
using Maps.Plugins.Interfaces;

namespace Rendario.Applications.Perseus.JobDirector
{
	public class AcquisitionJobDirector : JobDirectorBase, IAcquisitionJobDirector
	{
		public event EventHandler AcquisitionCompleted;
		public event EventHandler<JobEventArgs> AcqusitionIdleAfterError;

		private readonly IPerseusApplication application;
		private bool acqusitionJobExecuted;
		
		public bool IsAcquisitionRunning 
		{
			get
			{
				// Any state other than Starting or Running counts as not running, even while an
				// acquisition job is current.
				return (State == JobState.Starting || State == JobState.Running) && CurrentJob is IAcquisitionJob;
			}
		}

		public AcquisitionJobDirector(IPerseusApplication application) : base(application)
		{
			this.application = application;
		}

		protected override void OnCurrentJobChanged(IJob lastJob, IJob currentJob)
		{
			// The |= keeps the flag set once any qualifying job becomes current, until one of the
			// two events clears it.
			acqusitionJobExecuted |= currentJob is IAcquisitionJob && currentJob.UsesMicroscope && !PreemptiveRun;
			base.OnCurrentJobChanged(lastJob, currentJob);
		}
		
		protected override void AddJobForTileLayerIfNeeded(Project.TileLayer tileLayer)
		{
			if (tileLayer.IsGeneratedLayer)
				return;

			var creator = FindCreatorForLayer(tileLayer);
		    if (creator != null)
		    {
		        // A second adapter is built here, separate from the ones built inside
		        // FindCreatorForLayer.
		        var adapter = Maps.Plugins.Data.Adapters.CreateAdapter(tileLayer);
		        if (creator.ShouldCreateJobForTileLayer(adapter))
		        {
		            IJob job = creator.CreateJobForTileLayer(adapter);

		            if (CanQueueJob(job))
		                QueueJob(job);
		        }
		    }
		}

		private ITileLayerJobCreator FindCreatorForLayer(Project.TileLayer layer)
		{
		    // When several registered creators accept the layer, the order GetServices returns
		    // decides which one wins.
		    return application.PluginContainer.GetServices<ITileLayerJobCreator>().FirstOrDefault(creator => creator.CanServe(Maps.Plugins.Data.Adapters.CreateAdapter(layer)));
		}

		protected override void OnJobCompleted(IJob job)
		{
			CheckAndRaiseAcquisitionCompleted(job);
			base.OnJobCompleted(job);
		}

		protected override void OnError(Exception ex, IJob job)
		{
			CheckAndRaiseAcquisitionIdleAfterError(job);
			base.OnError(ex, job);
		}

		private void CheckAndRaiseAcquisitionCompleted(IJob completedJob)
		{
			// Fires when the director is idle, or when no waiting microscope acquisition job other
			// than the one just completed is left.
			if ((State == JobState.Idle || GetNextWaitingJob<IAcquisitionJob>(false, (job) => job.UsesMicroscope && job != completedJob) == null) &&
				acqusitionJobExecuted && !PreemptiveRun && !StopRequested)
			{
				AcquisitionCompleted?.Invoke(this, EventArgs.Empty);
				acqusitionJobExecuted = false;
			}
		}
		
		private void CheckAndRaiseAcquisitionIdleAfterError(IJob failedJob)
		{
			// Unlike completion, this check does not look at waiting jobs, so the first failure
			// after a qualifying job ends the run.
			if (acqusitionJobExecuted && !PreemptiveRun && !StopRequested)
			{
				AcqusitionIdleAfterError?.Invoke(this, new JobEventArgs(failedJob));
				acqusitionJobExecuted = false;
			}
		}
	}
}
