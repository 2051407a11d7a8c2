/*
 * Tests a JobDirector built directly on the TestHost application, next to the host's own
 * directors. The constructor creates and initializes it; each test then starts it, opens or saves
 * a project, and checks the jobs it ran or queued from the layers, the dialog it raised, or what
 * the tile acquisition plug-in stored.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Maps.Common.PerseusBase;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs;
using Rendario.Applications.Perseus.Host;
using Rendario.Applications.Perseus.JobDirector;
using Rendario.Applications.Perseus.Project;
using Xunit;

namespace JobQueue.Tests
{
    public class OlderJobDirectorTests
    {
        private readonly TestHost host = new TestHost();
        private readonly JobDirector director;

        public OlderJobDirectorTests()
        {
            director = new JobDirector(host.Application); // subscribes last: its QueuedJobs are the ones the project keeps
            director.Initialize();
        }

        [Fact]
        public void OlderDirectorTakesThePluginsEngineAndAcquiresItsLayersWhenStarted()
        {
            var log = new ConcurrentQueue<string>();
            director.JobCompleted += (o, e) => log.Enqueue(e.Job.DisplayName);
            director.Completed += (o, e) => log.Enqueue("Completed");
            // Jobs are expected to run in the order their layers were added, named "Acquire " plus
            // the layer name.
            TileLayer a = host.AddAcquisitionLayer("a"), b = host.AddAcquisitionLayer("b", 2);

            director.Start();
            TestHost.PumpUntil(() => log.Contains("Completed"));

            Assert.Equal(new[] { "Acquire a", "Acquire b", "Completed" }, log);
            Assert.True(a.AllTilesAreAcquired && b.AllTilesAreAcquired);
            Assert.Equal(JobState.Idle, director.State);
        }

        [Theory]
        [InlineData(null)] // the host presses the default button: Yes, the fix
        [InlineData(MessageDialog.Result.Cancel)]
        public void UnmetPrerequisiteOffersItsFixAndCancelStartsNothing(MessageDialog.Result? answer)
        {
            var log = new ConcurrentQueue<string>();
            director.JobStarted += (o, e) => log.Enqueue("Started");
            director.Completed += (o, e) => log.Enqueue("Completed");
            // An unready microscope is the unmet prerequisite; the dialog answer decides whether
            // its fix runs.
            host.Application.Microscope.Ready = false;
            host.Application.DialogService.Answer = answer;
            var layer = host.AddAcquisitionLayer();

            director.Start();
            // With Cancel the wait ends at once because nothing will complete; with the default
            // answer the test waits for Completed.
            TestHost.PumpUntil(() => answer != null || log.Contains("Completed"));

            Assert.Contains("not ready", host.Application.DialogService.Messages.Single());
            Assert.Equal(answer == null, log.Contains("Started"));
            // Only the accepted fix makes the microscope ready and lets the layer be fully
            // acquired.
            Assert.Equal(answer == null, host.Application.Microscope.Ready && layer.AllTilesAreAcquired);
            // After Cancel the single queued job is expected to stay scheduled.
            Assert.True(answer == null || Assert.Single(director.QueuedJobs).IsScheduled);
        }

        [Fact]
        public void OpeningAProjectQueuesItsLayersNewJobOnce()
        {
            var queued = new List<IJob>();
            director.JobQueued += (o, e) => queued.Add(e.Job);
            // A second project in a sibling folder, given its own acquisition layer below.
            var next = new PerseusProject(host.Project.FileSystemLocation + "-next");
            host.AddAcquisitionLayer(project: next);

            host.Application.ProjectService.Open(next);

            // Each job in the new queue is announced once, in queue order.
            Assert.Equal(director.QueuedJobs, queued);
        }

        [Fact]
        public void OlderDirectorSavesAllButCompletedJobsThroughThePlugin()
        {
            var plugin = host.Application.TileAcquisition;
            for (int i = 0; i < 3; i++)
            {
                host.AddAcquisitionLayer();
            }
            var jobs = director.QueuedJobs.Cast<TileAcquisitionJob>().ToArray();
            // Completed jobs are expected not to be stored by the plug-in, while the UnStartable
            // one is.
            jobs[1].JobState = JobState.Completed;
            jobs[2].JobState = JobState.UnStartable;

            host.Application.ProjectService.Save();

            // LoadJob gives null for the completed job and the stored job for the other two.
            Assert.Equal(new IJob[] { jobs[0], null, jobs[2] }, jobs.Select(job => plugin.LoadJob(job.Guid)));
            Assert.Equal(new[] { jobs[0].Guid, jobs[2].Guid }, host.Project.QueuedJobs.Select(job => job.Guid));
        }
    }
}
