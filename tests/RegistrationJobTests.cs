using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Maps.Common.PerseusBase;
using Rendario.Applications.Perseus.JobDirector;
using Rendario.Applications.Perseus.Project;
using Xunit;

namespace JobQueue.Tests
{
    public class RegistrationJobTests
    {
        private static TestHost Setup(ConcurrentQueue<string> events)
        {
            var host = new TestHost();
            host.Engines.AddJobEngine(new RegistrationJobEngine(host.Application.StitchManager, host.Application.ProjectService));
            host.Processing.JobCompleted += (o, e) => events.Enqueue("JobCompleted " + e.Job.DisplayName);
            host.Processing.JobStopped += (o, e) => events.Enqueue("JobStopped " + e.Job.DisplayName);
            host.Processing.Error += (o, e) => events.Enqueue("Error " + e.GetException().Message + " / " + e.GetException().InnerException?.Message);
            return host;
        }

        private static TileLayer AddLayer(TestHost host) =>
            host.AddTileLayer(2, 2, (row, col, plane, channel) => TestHost.Image(4, 4, (x, y) => 40 * channel + row + col), channels: 2);

        [Fact]
        public void QueuedRegistrationJobCompletesAndSetsReferenceChannel()
        {
            var events = new ConcurrentQueue<string>();
            var host = Setup(events);
            var layer = AddLayer(host);
            var progress = new ConcurrentQueue<double>();
            var activities = new ConcurrentQueue<string>();
            host.Processing.ProgressChanged += (o, e) => progress.Enqueue(host.Processing.Progress);
            host.Processing.CurrentActivityDescriptionChanged += (o, e) => activities.Enqueue(host.Processing.CurrentActivityDescription);
            var job = new RegistrationJob { DisplayName = "register", TileLayer = layer, RegistrationChannelIndex = 1 };

            host.Processing.QueueJob(job);
            TestHost.PumpUntil(() => host.Processing.State == JobState.Idle && events.Count > 0 && layer.ReferenceChannelIndex == 1);

            Assert.Equal(new[] { "JobCompleted register" }, events);
            Assert.Equal(JobState.Completed, job.JobState);
            Assert.Equal(new[] { 0, 0.25, 0.5, 0.75, 1, 0 }, progress);
            Assert.Equal(new[] { "Registering tile [0,0]", "Registering tile [1,0]", "Registering tile [0,1]", "Registering tile [1,1]" },
                activities.Where(a => a.StartsWith("Registering")));
            Assert.Equal(1, layer.ReferenceChannelIndex);
        }

        [Fact]
        public void StopWhileRunningEndsStoppedAndIdle()
        {
            var events = new ConcurrentQueue<string>();
            var host = Setup(events);
            var job = new RegistrationJob { DisplayName = "register", TileLayer = AddLayer(host), RegistrationChannelIndex = 1 };
            var activities = new ConcurrentQueue<string>();
            host.Processing.CurrentActivityDescriptionChanged += (o, e) => activities.Enqueue(host.Processing.CurrentActivityDescription);
            host.Processing.ProgressChanged += (o, e) =>
            {
                if (host.Processing.Progress > 0 && host.Processing.CanStop)
                {
                    host.Processing.Stop();
                }
            };

            host.Processing.QueueJob(job);
            TestHost.PumpUntil(() => events.Count > 0 && host.Processing.State == JobState.Idle);

            Assert.Equal(new[] { "JobStopped register" }, events);
            Assert.Equal(JobState.Idle, job.JobState);
            Assert.DoesNotContain("Registering tile [1,1]", activities);
        }

        [Fact]
        public void JobWithoutTileLayerIsReportedAsErrorByDirector()
        {
            var events = new ConcurrentQueue<string>();
            var host = Setup(events);
            var job = new RegistrationJob { DisplayName = "register" };

            host.Processing.QueueJob(job);
            TestHost.PumpUntil(() => events.Count >= 2);

            Assert.Equal(new[]
            {
                "Error It was not possible to perform registration on tile layer ''. / Error encountered during tile registration: No tile layer was given for registration.",
                "JobStopped register"
            }, events);
            Assert.Equal(JobState.Idle, host.Processing.State);
        }
    }
}
