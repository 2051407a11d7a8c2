using System.Collections.Generic;
using System.IO;
using Maps.Common.PerseusBase;
using Rendario.Applications.Perseus.JobDirector;
using Rendario.Applications.Perseus.Project;
using Xunit;

namespace JobQueue.Tests
{
    public class OlderJobDirectorTests
    {
        [Fact]
        public void OlderDirectorTakesPluginEnginesAndRunsItsQueueWhenStarted()
        {
            var host = new TestHost();
            host.Application.PluginContainer.Register(new StitchJobEngine(host.Application.StitchManager, host.StitchingNotification));
            var director = new JobDirector(host.Application);
            director.Initialize();
            var layer = host.AddTileLayer(1, 2, (r, c, p, ch) => TestHost.Image(4, 4, (x, y) => 7));
            var log = new List<string>();
            director.JobCompleted += (o, e) => log.Add(e.Job.DisplayName);
            director.Completed += (o, e) => log.Add("Completed");
            director.QueueJobs(new[] { new StitchJob { DisplayName = "a", TileLayer = layer, TargetFilename = "a.tif" }, new StitchJob { DisplayName = "b", TileLayer = layer, TargetFilename = "b.tif" } });

            director.Start();
            TestHost.PumpUntil(() => log.Contains("Completed"));

            Assert.Equal(new[] { "a", "b", "Completed" }, log);
            Assert.True(File.Exists(Path.Combine(host.Project.FileSystemLocation, "b.tif")));
            Assert.Equal(JobState.Idle, director.State);
        }
    }
}
