/*
 * Tests a holder fiducial acquisition job run through the host's acquisition director. Each test
 * writes a 12×12 reference TIFF per fiducial into the project folder, queues one job that requests
 * A then B, starts the director and waits for a named event. Director events go into a shared
 * queue so a test can check their order. The fiducial offset on the host's holder acquisition is
 * (2, 1) from the constructor, which the tests expect to be found as each fiducial's target
 * offset; a test that sets it to (100, 100) expects the first search to fail. The assertions then
 * check located flags, stored target images and the holder's local calibration.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using Maps.Common.PerseusBase;
using Rendario.Applications.Perseus.JobDirector;
using Rendario.Applications.Perseus.Project;
using Rendario.Imaging.IO;
using Rendario.Types;
using Xunit;

namespace JobQueue.Tests
{
    public class HolderFiducialJobTests
    {
        /// <summary>
        /// Expected target offset for every located fiducial; it equals the (2, 1) given to the
        /// host, as a System.Windows.Point so it compares with the fiducial offsets and the
        /// calibration values.
        /// </summary>
        private static readonly Point Offset = new Point(2, 1);
        private readonly TestHost host = new TestHost();
        /// <summary>
        /// Filled by director event handlers, which need not run on the test thread, hence a
        /// concurrent queue; Run polls it for its stop event.
        /// </summary>
        private readonly ConcurrentQueue<string> events = new ConcurrentQueue<string>();
        private readonly HolderLayer holder = new HolderLayer("Holder");
        private readonly FiducialInfo a, b;
        private readonly HolderFiducialAcquireJob job;

        public HolderFiducialJobTests()
        {
            // The holder is in the current layer group before the fiducials and the job refer to
            // it.
            host.Project.GetCurrentLayerGroup().Layers.Add(holder);
            // Fiducials are built before the job, so each reference image already exists on disk;
            // the seed 1 or 2 varies both the image pattern and the fiducial's x position.
            a = Fiducial("A", 1);
            b = Fiducial("B", 2);
            job = new HolderFiducialAcquireJob { DisplayName = "fiducials", Holder = holder };
            job.FiducialRequests.Add(new FiducialRequest(a));
            job.FiducialRequests.Add(new FiducialRequest(b));
            // Offset under which each search succeeds; tests that want a failure overwrite it
            // before Run.
            host.Application.HolderAcquisition.FiducialOffset = new System.Drawing.Point(2, 1);
            host.Acquisition.JobCompleted += (o, e) => events.Enqueue("JobCompleted");
            host.Acquisition.JobStopped += (o, e) => events.Enqueue("JobStopped");
            host.Acquisition.Completed += (o, e) => events.Enqueue("Completed");
            // Errors carry their exception message so a test can match the exact text.
            host.Acquisition.Error += (o, e) => events.Enqueue("Error " + e.GetException().Message);
        }

        [Fact]
        public void QueuedFiducialJobLocatesBothFiducialsAndStoresCalibration()
        {
            var progress = new ConcurrentQueue<double>();
            // Reads the director's overall Progress at each change; the test expects 1.0 among the
            // values.
            host.Acquisition.ProgressChanged += (o, e) => progress.Enqueue(host.Acquisition.Progress);

            Run("Completed");

            Assert.Equal(new[] { "JobCompleted", "Completed" }, events);
            Assert.Contains(1.0, progress);
            foreach (var fiducial in new[] { a, b })
            {
                Assert.Equal(Offset, fiducial.TargetLocationOffset);
                // Each located fiducial must have its target image as a file in the project
                // folder, under the name it reports, and its target layer must point at that same
                // path.
                string file = Path.Combine(host.Project.FileSystemLocation, fiducial.GetFiducialTargetFilename());
                Assert.True(File.Exists(file));
                Assert.Equal(file, fiducial.TargetImageLayer.FullPath);
            }
            // Cast to a dictionary keyed by fiducial name, so equality compares both names and
            // offsets.
            Assert.Equal(new Dictionary<string, Point> { ["A"] = Offset, ["B"] = Offset }, (Dictionary<string, Point>)holder.LocalCalibration);
        }

        [Theory]
        [InlineData(AdjustResponse.Retry, "AB")]
        [InlineData(AdjustResponse.Skip, "B")]
        [InlineData(AdjustResponse.Stop, "")]
        public void FiducialNotFoundAsksToAdjustAndFollowsTheAnswer(AdjustResponse response, string located)
        {
            // With this offset the first search fails and the adjust prompt is reached; the prompt
            // restores (2, 1) so a retry can succeed.
            host.Application.HolderAcquisition.FiducialOffset = new System.Drawing.Point(100, 100);
            var asked = new ConcurrentQueue<string>();
            job.PromptForAdjust = (fiducial, text) =>
            {
                asked.Enqueue(fiducial.Name);
                host.Application.HolderAcquisition.FiducialOffset = new System.Drawing.Point(2, 1);
                return response;
            };

            Run("Completed");

            // Only A is asked about: after the prompt the offset is right, so B is found without a
            // prompt for Retry and Skip, and Stop ends the loop before B.
            Assert.Equal(new[] { "A" }, asked);
            Assert.Equal(located, Located());
            // The calibration must hold exactly the located fiducials, e.g. only "B" after Skip.
            Assert.Equal(located, string.Concat(((Dictionary<string, Point>)holder.LocalCalibration).Keys));
            // Even Stop ends with JobCompleted and Completed, not JobStopped.
            Assert.Equal(new[] { "JobCompleted", "Completed" }, events);
        }

        [Theory]
        [InlineData(AdjustResponse.Skip, "B")]
        [InlineData(AdjustResponse.Stop, "")]
        public void PreparePromptSkipsTheFiducialOrEndsTheLoop(AdjustResponse response, string located)
        {
            // Only A asks the user before its search; B is left as constructed.
            a.PromptForUser = true;
            job.PromptForUser = (fiducial, text) => response;

            Run("Completed");

            Assert.Equal(located, Located());
            // A gets no target image whether it was skipped or the loop stopped.
            Assert.Null(a.TargetImageLayer);
            Assert.Equal(new[] { "JobCompleted", "Completed" }, events);
        }

        [Fact]
        public void MissingReferenceImageReportsAnErrorAndEndsTheJob()
        {
            // Deleting A's reference image after construction makes the first fiducial fail.
            File.Delete(Path.Combine(host.Project.FileSystemLocation, "A-ref.tif"));

            Run("JobStopped");

            // The error comes before JobStopped, and neither JobCompleted nor Completed follows.
            Assert.Equal(new[] { "Error Reference image for fiducial is not available", "JobStopped" }, events);
            Assert.Equal("", Located());
            // The test also waits for the director itself to return to Idle after the stop.
            TestHost.PumpUntil(() => host.Acquisition.State == JobState.Idle);
        }

        [Fact]
        public void JobWithoutFiducialRequestsCompletes()
        {
            // With both requests removed the job has nothing to locate, yet it still completes
            // normally.
            job.FiducialRequests.Clear();

            Run("Completed");

            Assert.Equal(new[] { "JobCompleted", "Completed" }, events);
            Assert.Equal(JobState.Idle, host.Acquisition.State);
        }

        [Fact]
        public void DirectorStopDuringAnAcquisitionEndsBeforeTheNextFiducial()
        {
            var asked = new ConcurrentQueue<string>();
            // Records any adjust prompt; the test expects none.
            job.PromptForAdjust = (fiducial, text) => { asked.Enqueue(fiducial.Name); return AdjustResponse.Stop; };
            host.Acquisition.CurrentActivityDescriptionChanged += (o, e) =>
            {
                // Stops the director once A's acquisition is announced, so the job must end before
                // B is searched.
                if (host.Acquisition.CurrentActivityDescription == "Acquiring A")
                {
                    host.Acquisition.Stop();
                }
            };

            Run("JobStopped");

            Assert.Empty(asked);
            // B gets no target image after the stop.
            Assert.Null(b.TargetImageLayer);
            TestHost.PumpUntil(() => host.Acquisition.State == JobState.Idle);
        }

        /// <summary>
        /// Queues the job, starts the director and blocks until the named event is recorded; the
        /// handlers from the constructor are already attached, so the event cannot be missed.
        /// </summary>
        private void Run(string until)
        {
            host.Acquisition.QueueJob(job);
            host.Acquisition.Start();
            TestHost.PumpUntil(() => events.Contains(until));
        }

        /// <summary>
        /// Names of the located fiducials in A, B order, e.g. "B" when A was skipped, "" when none
        /// was found.
        /// </summary>
        private string Located() => string.Concat(new[] { a, b }.Where(f => f.Located).Select(f => f.Name));

        private FiducialInfo Fiducial(string name, int seed)
        {
            string path = Path.Combine(host.Project.FileSystemLocation, name + "-ref.tif");
            // Values stay between 30 and 229 because the modulo keeps the varying part below 200;
            // e.g. x 0, y 0, seed 1 gives 30 + 53 = 83.
            TiffFileWriter.Write(path, TestHost.Image(12, 12, (x, y) => 30 + (37 * x + 91 * y + 53 * seed) % 200));
            // Nominal position is seed × 0.1 mm in x and 0.2 mm in y, given in meters.
            return new FiducialInfo(holder, name, path, new PointLength(seed * 1e-4, 2e-4, LinearUnit.Meters));
        }
    }
}
