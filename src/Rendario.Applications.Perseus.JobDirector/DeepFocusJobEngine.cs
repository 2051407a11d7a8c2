/*
 * Runs a deep-focus job on a thread-pool thread. For each tile and channel of the job's layer it
 * merges the focus stack into a new layer from the focus-stack service and writes one TIFF under
 * the plugin project folder. Start sets state synchronously and hands off to StartInternal. Stop
 * only sets State to Stopping, which the tile loop polls. A run ends with exactly one of Stopped
 * or Completed, and Error is raised from the catch before the finally block runs.
 */
using System;
using System.IO;
using System.Threading;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;
using Maps.Common.PerseusBase;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Data;

namespace Rendario.Applications.Perseus.JobDirector
{
	public class DeepFocusJobEngine : IJobEngine
	{
		private static readonly Guid engineGuid = new Guid("{D6A5B142-987B-4219-9AD2-D5E9D6D6AD7E}");
		/// <summary>
		/// Each of these properties asks MapsServices for the service again on every access;
		/// nothing is cached.
		/// </summary>
		private IFocusStackProcessingService focusStackProcessingService => Maps.Common.Services.MapsServices.GetService<IFocusStackProcessingService>();
		private ISelectionService selectionService => Maps.Common.Services.MapsServices.GetService<ISelectionService>();
		private IImageDataService imageDataService => Maps.Common.Services.MapsServices.GetService<IImageDataService>();
		private IConfigurationProvider configurationProvider => Maps.Common.Services.MapsServices.GetService<IConfigurationProvider>();
		private IProjectService projectService => Maps.Common.Services.MapsServices.GetService<IProjectService>();

		#region IJobEngine implementation

		public Guid EngineGuid => engineGuid;

		public bool UsesMicroscope => false;

		public bool CanServeJob(IJob job)
		{
			return job is DeepFocusJob;
		}

		/// <summary>
		/// A DeepFocusJob needs no prerequisites, so no callback is ever returned.
		/// </summary>
		public bool CheckPrerequisites(IJob job, out Tuple<string, Func<bool>> tupleCallback)
		{
			tupleCallback = null;
			return job is DeepFocusJob;
		}

		public IJob CurrentJob { get; private set; }

		public event EventHandler CanStartChanged;

		public bool CanStart
		{
			get;
		}

		public void Start(IJob job)
		{
			if (!(job is DeepFocusJob))
				throw new NotSupportedException("Wrong job type given");

			CurrentJob = job;
			// Must be assigned before Progress is set, because the Progress setter writes through
			// to currentJob.
			currentJob = CurrentJob as DeepFocusJob;            
			Progress = 0.0;
			// Rows times columns, or 0 when there is no tile layer; for example 3 rows by 4
			// columns gives 12.
			totalTiles = (int)(currentJob.TileLayer?.Rows * currentJob.TileLayer?.Columns ?? 0);
			State = JobState.Starting;
			// Start returns at once with State still Starting; all the work and the final events
			// happen on the pool thread.
			ThreadPool.QueueUserWorkItem((o) =>
			{
				StartInternal();
			});
		}

	    private void StartInternal()
	    {
	        var failed = false;
	        try
	        {
	            CurrentActivityDescription = "Initiating deep focus...";
	            var deepFocusJob = (DeepFocusJob)CurrentJob;
	            // A job with no tile layer never enters Running and is still reported as
	            // Completed.
	            if (deepFocusJob.TileLayer != null)
	            {
	                State = JobState.Running;
	                CreateFocusStackMergedLayer(deepFocusJob);
	            }
	        }
	        catch (Exception e)
	        {
	            failed = true;
	            Error?.Invoke(this, new JobErrorEventArgs(e));
	        }
	        finally
	        {
	            // Read before State is reset to Idle, which would overwrite Stopping. A stop that
	            // lands after the last tile still yields Stopped rather than Completed.
	            var stopped = State == JobState.Stopping;
	            State = JobState.Idle;
	            if (stopped)
	            {
	                Stopped?.Invoke(this, EventArgs.Empty);
	            }
	            else if (!failed)
	            {
	                currentJob.JobState = JobState.Completed;
	                Completed?.Invoke(this, EventArgs.Empty);
	            }
	        }
	    }

	    private void CreateFocusStackMergedLayer(DeepFocusJob deepFocusJob)
	    {
	        var adapter = deepFocusJob.TileLayer.CreateAdapter();
	        var processedTiles = 0;
	        var mergedLayer = focusStackProcessingService.CreateMergedLayer(adapter);    
            var mergedTileLayer = mergedLayer.GetTileLayerForAdapter();
	        // Tiles are visited row by row. The stop check runs once per tile, so a tile whose
	        // channels have started is always finished for every channel.
	        for (var row = 0; row < adapter.Rows; row++)
	        {
	            for (var col = 0; col < adapter.Columns; col++)
	            {                
	                if (State == JobState.Stopping)
	                    return;
	                for (int ch = 0; ch < adapter.ChannelDefinitions.Count; ch++)
	                {
	                    var tile = adapter.Tiles[col, row];
	                    // Always "s0001_e00"; every tile and channel shares the same section
	                    // string.
	                    var sectionString = string.Format("s{0:0000}_e{1:00}", 1, 0);
	                    var fileName = imageDataService.GetTileFilename(row, col, 0, ch, 0, sectionString, ".tif");
	                    var projectRoot = configurationProvider.GetPluginProjectFolder(projectService.CurrentProject.FileSystemLocation, mergedLayer.PluginGuid);
	                    // The leading backslash is needed because this segment is joined to
	                    // projectRoot by plain string concatenation below.
	                    var tilesLocation = Path.Combine(@"\" + mergedLayer.DisplayName + @"\" + "Acquired", fileName);
	                    var tileImagePath = projectRoot + tilesLocation;

	                    CurrentActivityDescription = $"Merging focus planes tile Y={tile.Row},X={tile.Column}";
	                    var parentDir = Path.GetDirectoryName(tileImagePath);
	                    if(!Directory.Exists(parentDir))
                            Directory.CreateDirectory(parentDir ?? throw new InvalidOperationException());

	                    focusStackProcessingService.ProcessFocusStack(adapter, ch, tile, tileImagePath);
                        // Started, acquired and finished are reported once per channel, so a tile
                        // with two channels is announced twice.
                        imageDataService.TileStarted(mergedTileLayer.Guid, row, col);
	                    imageDataService.TileAcquired(tileImagePath, mergedTileLayer.Guid, row, col, 0, ch, 0, sectionString, false, default(double?));
	                    imageDataService.TileFinished(mergedTileLayer.Guid, row, col);
	                }
	                // Progress counts tiles, not channels: with 12 tiles, the third tile done
	                // gives 0.25.
	                processedTiles++;
	                Progress = (double) processedTiles/totalTiles;
	            }
	        }
            // Reached only when the loop was not stopped; the merged layer is selected and the
            // source layer hidden.
            selectionService.SelectLayer(mergedLayer);
            adapter.Visible = false;
	    }

	    public void Stop()
		{
			// A stop requested while the job is still Starting throws here.
			if (State != JobState.Running)
				throw new InvalidOperationException("Can only stop when running or paused.");

			State = JobState.Stopping;
		}

		public bool SupportsStop => true;

		#endregion

		#region IJobEngineAsync implementation

		private JobState state;

		public JobState State
		{
			get
			{
				return state;
			}
			set
			{
				if (state != value)
				{
					state = value;
					StateChanged?.Invoke(this, EventArgs.Empty);
				}
			}
		}

		public event EventHandler StateChanged;

		private double progress;

		public double Progress
		{
			get
			{
				return progress;
			}
			set
			{
				// Double.Epsilon is the smallest positive double, so any nonzero change passes; an
				// equal value raises no event.
				if (Math.Abs(progress - value) > Double.Epsilon)
				{
					progress = value;
					currentJob.Progress = value;
					ProgressChanged?.Invoke(this, new EventArgs());
				}
			}
		}

		public event EventHandler ProgressChanged;
		public event EventHandler Stopped;
		public event EventHandler Completed;

		private string currentActivityDescription;

		public string CurrentActivityDescription
		{
			get
			{
				return currentActivityDescription;
			}
			set
			{
				if (currentActivityDescription != value)
				{
					currentActivityDescription = value;
					CurrentActivityDescriptionChanged?.Invoke(this, EventArgs.Empty);
				}
			}
		}

		public event EventHandler CurrentActivityDescriptionChanged;

		public event EventHandler<WarningEventArgs> Warning;
		public event EventHandler<JobErrorEventArgs> Error;
		#endregion

        #region Private fields

        private DeepFocusJob currentJob;
		private int totalTiles;

		#endregion
	}
}
