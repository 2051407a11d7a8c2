using System.Collections.Generic;
using System.IO;
using Maps.Common.PerseusBase;
using Rendario.Applications.Perseus.JobDirector;
using Rendario.Applications.Perseus.Project;
using Xunit;

namespace JobQueue.Tests
{
    public class StitchJobTests
    {
        [Fact]
        public void QueuedStitchJobRunsByItselfAndCompletes()
        {
            var host = new TestHost();
            host.Engines.AddJobEngine(new StitchJobEngine(host.Application.StitchManager, host.StitchingNotification));
            var layer = host.AddTileLayer(2, 2, (row, col, plane, channel) => TestHost.Image(8, 8, (x, y) => 10 * row + col));
            var events = new List<string>();
            host.Processing.JobCompleted += (o, e) => events.Add("JobCompleted " + e.Job.DisplayName);
            host.Processing.Completed += (o, e) => events.Add("Completed");
            var job = new StitchJob { DisplayName = "stitch", TileLayer = layer, TargetFilename = "stitched.tif" };

            host.Processing.QueueJob(job);
            TestHost.PumpUntil(() => events.Contains("Completed"));

            Assert.Equal(new[] { "JobCompleted stitch", "Completed" }, events);
            Assert.Equal(JobState.Completed, job.JobState);
            Assert.Equal(JobState.Idle, host.Processing.State);
            Assert.True(File.Exists(Path.Combine(host.Project.FileSystemLocation, "stitched.tif")));
        }
    }
}
