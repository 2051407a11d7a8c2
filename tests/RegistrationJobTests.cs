/*
 * Runs the registration job through the host's processing director and checks what comes out. Each
 * test queues work, pumps the test thread's dispatcher until the director's state and the recorded
 * events settle, then asserts on the order of events, the job and director states and the written
 * output. Setup records completion, stop and error notifications as strings in a concurrent queue.
 * The cases are a registration followed by a stitch at the calculated positions, a stop during the
 * run, a job with no tile layer, and a run with no open project.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using Maps.Common.PerseusBase;
using Rendario.Applications.Perseus.JobDirector;
using Rendario.Applications.Perseus.Project;
using Rendario.Types;
using Xunit;

namespace JobQueue.Tests
{
    public class RegistrationJobTests
    {
        private static TestHost Setup(ConcurrentQueue<string> events)
        {
            var host = new TestHost();
            host.Processing.JobCompleted += (o, e) => events.Enqueue("JobCompleted " + e.Job.DisplayName);
            host.Processing.JobStopped += (o, e) => events.Enqueue("JobStopped " + e.Job.DisplayName);
            // An error entry joins the outer and inner exception messages with " / "; when there
            // is no inner exception the part after the slash is empty.
            host.Processing.Error += (o, e) => events.Enqueue("Error " + e.GetException().Message + " / " + e.GetException().InnerException?.Message);
            return host;
        }

        /// <summary>
        /// Two-channel 4x4 tiles on a 2x2 grid, each pixel being 40 * channel + row + col, so
        /// channel 1 of tile [1,1] is 42 throughout; the tests that use it check only events and
        /// states.
        /// </summary>
        private static TileLayer AddLayer(TestHost host) =>
            host.AddTileLayer(2, 2, (row, col, plane, channel) => TestHost.Image(4, 4, (x, y) => 40 * channel + row + col), channels: 2);

        /// <summary>A texture without repeats, so that a tile matches its neighbours at one shift only.</summary>
        private static int Texture(int x, int y) => (x * x * 7 + y * y * 3 + x * y * 5 + x + 11 * y) % 251;

        [Fact]
        public void RegisteredTileIsStitchedWhereTheImageHasIt()
        {
            var events = new ConcurrentQueue<string>();
            var host = Setup(events);
            // 24-pixel tiles cut from one image on an 18-pixel grid (25% overlap); tile [1,1] lies 2 pixels right and 1 up of it
            (int X, int Y) Cut(int row, int col) => row == 1 && col == 1 ? (20, 17) : (col * 18, row * 18);
            // Each tile samples Texture from its cut origin, so [0,1] starts at (18,0), [1,0] at
            // (0,18) and [1,1] at (20,17); both channels carry the same texture.
            var layer = host.AddTileLayer(2, 2, (row, col, plane, channel) => TestHost.Image(24, 24, (x, y) => Texture(Cut(row, col).X + x, Cut(row, col).Y + y)), channels: 2);
            // 25% of 24 pixels is a 6-pixel overlap, which gives the 18-pixel step of the grid the
            // tiles were cut from.
            layer.OverlapHorizontal = layer.OverlapVertical = new Percentage(25);
            var progress = new ConcurrentQueue<double>();
            // The value is read from the director at each change, not taken from the event
            // arguments.
            host.Processing.ProgressChanged += (o, e) => progress.Enqueue(host.Processing.Progress);
            var job = new RegistrationJob { DisplayName = "register", TileLayer = layer, RegistrationChannelIndex = 1 };
            var stitch = new StitchJob { DisplayName = "stitch", TileLayer = layer, TargetFilename = "registered.tif", UseCalculatedPositions = true };

            host.Processing.QueueJobs(new IJob[] { job, stitch });
            // The wait also covers the layer's ReferenceChannelIndex becoming 1, the job's
            // RegistrationChannelIndex.
            TestHost.PumpUntil(() => host.Processing.State == JobState.Idle && events.Count > 1 && layer.ReferenceChannelIndex == 1);

            Assert.Equal(new[] { "JobCompleted register", "JobCompleted stitch" }, events);
            Assert.Equal(JobState.Completed, job.JobState);
            // Registration reports progress in quarter steps over its four tiles, then progress
            // falls back to 0 when the stitch starts; only the first six values are compared.
            Assert.Equal(new[] { 0, 0.25, 0.5, 0.75, 1, 0 }, progress.Take(6));
            var image = TestHost.Read(Path.Combine(host.Project.FileSystemLocation, "registered.tif"));
            Assert.Equal((44, 42), (image.Width, image.Height)); // grown to hold tile [1,1] at (20,17)
            // The size follows from the true offsets: width 44 = 20 + 24 from tile [1,1], height
            // 42 = 18 + 24 from tile [1,0], which ends lower than [1,1] at 17 + 24 = 41.
            for (int y = 0; y < 24; y++)
            {
                for (int x = 0; x < 24; x++)
                {
                    // Every pixel in the footprint of tile [1,1] must equal the source texture at
                    // that point, so the tile was placed at (20,17) and not at its grid position
                    // (18,18).
                    Assert.Equal(Texture(20 + x, 17 + y), image[20 + x, 17 + y]);
                }
            }
        }

        [Fact]
        public void StopWhileRunningEndsStoppedAndIdle()
        {
            var events = new ConcurrentQueue<string>();
            var host = Setup(events);
            var job = new RegistrationJob { DisplayName = "register", TileLayer = AddLayer(host), RegistrationChannelIndex = 1 };
            var activities = new ConcurrentQueue<string>();
            host.Processing.CurrentActivityDescriptionChanged += (o, e) => activities.Enqueue(host.Processing.CurrentActivityDescription);
            // The director is stopped at the first positive progress report, so the job is cut off
            // early in its run.
            host.StopProcessingAtFirstProgress();

            host.Processing.QueueJob(job);
            TestHost.PumpUntil(() => events.Count > 0 && host.Processing.State == JobState.Idle);

            Assert.Equal(new[] { "JobStopped register" }, events);
            // After a stop the job's own state goes back to Idle, not Completed.
            Assert.Equal(JobState.Idle, job.JobState);
            // The activity for the last tile never shows, so the stop took effect before the job
            // reached it.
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

            // The director wraps the job's exception: the outer message names the layer, which is
            // empty here, and the inner one gives the cause. JobStopped follows, and JobCompleted
            // is not raised.
            Assert.Equal(new[]
            {
                "Error It was not possible to perform registration on tile layer ''. / Error encountered during tile registration: No tile layer was given for registration.",
                "JobStopped register"
            }, events);
            Assert.Equal(JobState.Idle, host.Processing.State);
        }

        [Fact]
        public void RegistrationWithoutAnOpenProjectEndsInErrorAndFreesTheEngine()
        {
            var events = new ConcurrentQueue<string>();
            var host = Setup(events);
            var job = new RegistrationJob { DisplayName = "register", TileLayer = AddLayer(host) };
            // The layer stays in the test's project, but the host is left with no open project.
            host.Application.ProjectService.Open(null);

            host.Processing.QueueJob(job);
            TestHost.PumpUntil(() => events.Count >= 2);

            Assert.StartsWith("Error It was not possible to perform registration on tile layer 'Tiles'.", events.First());
            Assert.Equal("JobStopped register", events.Last());
            // The registration engine is back to Idle after the error, so it is free for further
            // work.
            Assert.Equal(JobState.Idle, host.Engine<RegistrationJobEngine>().State);
            Assert.Equal(JobState.Idle, job.JobState);
        }
    }
}
