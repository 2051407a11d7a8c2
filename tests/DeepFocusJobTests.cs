/*
 * Runs a deep-focus job through the processing director on a 2×2 tile layer with three focus
 * planes and two channels, where each tile is sharp in exactly one plane. Start builds that layer
 * and subscribes to the director's events before queuing the job, because the processing director
 * starts a job as soon as it is queued. It can also delete one plane file or stop the run at the
 * first progress report. It then pumps until Completed or JobStopped arrives. Each test checks the
 * event sequence, the job's state, the single-plane merged layer that appears beside the source,
 * and whether the source was hidden.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Maps.Common.PerseusBase;
using Maps.Plugins.Data;
using Rendario.Applications.Perseus.JobDirector;
using Rendario.Applications.Perseus.Project;
using Xunit;

namespace JobQueue.Tests
{
    /// <summary>
    /// Only the sharp plane has contrast, so each tile has one clear sharpest plane. For example,
    /// tile (1, 0) uses plane (2·1 + 0) % 3 = 2. There, channel 1 alternates 200 + 20 + 0 + 5 = 225
    /// on even x + y with 10 on odd, while planes 0 and 1 stay a flat 100.
    /// </summary>
    public class DeepFocusJobTests
    {
        // Tile (row, col) is a checkerboard in plane (2 row + col) % 3 and flat grey in the other planes.
        private static int Pixel(int row, int col, int plane, int channel, int x, int y) =>
            plane != (2 * row + col) % 3 ? 100 : (x + y) % 2 == 0 ? 200 + 20 * row + 10 * col + 5 * channel : 10;

        private static (TestHost host, TileLayer source, DeepFocusJob job, List<string> events) Start(bool removePlaneFile, bool stopAfterFirstTile = false)
        {
            var host = new TestHost();
            var source = host.AddTileLayer(2, 2, (row, col, plane, channel) => TestHost.Image(4, 4, (x, y) => Pixel(row, col, plane, channel, x, y)), planes: 3, channels: 2);
            if (removePlaneFile)
            {
                // Removing one plane image of tile (1, 1) makes that tile's focus stack fail. The
                // second test expects this to surface as an Error carrying an exception, followed
                // by JobStopped.
                File.Delete(source.GetFullTileName(host.Project.FileSystemLocation, source.Tiles[1, 1].GetImageFilename(0, 2, 0)));
            }
            var events = new List<string>();
            host.Processing.JobCompleted += (o, e) => events.Add("JobCompleted");
            host.Processing.JobStopped += (o, e) => events.Add("JobStopped");
            // Records only whether the event carried an exception, so the sequence comparison does
            // not depend on its message.
            host.Processing.Error += (o, e) => events.Add("Error " + (e.GetException() != null));
            host.Processing.Completed += (o, e) => events.Add("Completed");
            if (stopAfterFirstTile)
            {
                // Stopping at the first progress report leaves only the first tile merged, as the
                // third test checks.
                host.StopProcessingAtFirstProgress();
            }
            var job = new DeepFocusJob { DisplayName = "deep focus", TileLayer = source };
            host.Processing.QueueJob(job);
            // Either ending event ends the pump, so the success, error and stop paths all return
            // here.
            TestHost.PumpUntil(() => events.Contains("Completed") || events.Contains("JobStopped"));
            return (host, source, job, events);
        }

        [Fact]
        public void QueuedDeepFocusJobMergesEachTileFromItsSharpPlane()
        {
            var (host, source, job, events) = Start(false);

            Assert.Equal(new[] { "JobCompleted", "Completed" }, events);
            Assert.Equal(JobState.Completed, job.JobState);
            Assert.Equal(1.0, job.Progress);
            // Single() also asserts that the job added exactly one layer besides the source.
            var merged = host.Project.AllLayers<TileLayer>().Single(layer => layer != source);
            Assert.Equal(1, merged.Planes);
            // A successful run selects the merged layer and hides the source; the two failing
            // tests check that the source stays visible.
            Assert.Equal(merged.CreateAdapter(), host.Application.SelectionService.SelectedLayer);
            Assert.False(source.Visible);
            foreach (TileData tile in merged.Tiles)
            {
                Assert.True(tile.Acquired);
                for (int channel = 0; channel < 2; channel++)
                {
                    var image = TestHost.Read(tile.GetImageFilename(channel, 0, 0));
                    // The expected data is the tile's sharp plane traced through Pixel, read
                    // row-major: sample i sits at x = i % 4 and y = i / 4, so i = 5 is the pixel
                    // (1, 1).
                    Assert.Equal(Enumerable.Range(0, 16).Select(i => (ushort)Pixel(tile.Row, tile.Column, (2 * tile.Row + tile.Column) % 3, channel, i % 4, i / 4)), image.Data);
                }
            }
        }

        [Fact]
        public void FocusStackErrorReachesDirectorAsError()
        {
            var (host, source, job, events) = Start(true);

            Assert.Equal(new[] { "Error True", "JobStopped" }, events);
            var merged = host.Project.AllLayers<TileLayer>().Single(layer => layer != source);
            Assert.False(merged.Tiles[1, 1].Acquired);
            Assert.True(source.Visible);
            // After the engine reports Idle, the short sleep gives any late state change time to
            // appear before checking that the job did not end Completed.
            TestHost.PumpUntil(() => host.Engine<DeepFocusJobEngine>().State == JobState.Idle);
            Thread.Sleep(100);
            Assert.NotEqual(JobState.Completed, job.JobState);
        }

        [Fact]
        public void StopAfterTheFirstTileLeavesTheOthersUnmergedAndEndsStopped()
        {
            var (host, source, job, events) = Start(false, true);

            Assert.Equal(new[] { "JobStopped" }, events);
            Assert.NotEqual(JobState.Completed, job.JobState);
            var merged = host.Project.AllLayers<TileLayer>().Single(layer => layer != source);
            // Sorted by row and then column, only tile (0, 0), the first one processed, was merged
            // before the stop.
            Assert.Equal(new[] { true, false, false, false }, merged.Tiles.Cast<TileData>().OrderBy(t => t.Row).ThenBy(t => t.Column).Select(t => t.Acquired));
            Assert.True(source.Visible);
        }
    }
}
