/*
 * Runs the stitch job through the processing director on layers of flat 8x8 TIFF tiles with 25%
 * overlap. It checks the events, the progress values, the tile-set-stitched notification and the
 * image written into the project folder. Each tile is filled with 10 * row + col + 1, so any
 * output pixel shows which tile it came from. Other cases stop a stitch while it runs, which must
 * leave no output file, and queue a failing stitch ahead of a good one: the director records the
 * failure, skips that job and goes on to the next.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Maps.Common.PerseusBase;
using Maps.Plugins.Data;
using Maps.Plugins.Interfaces.Services;
using Rendario.Applications.Perseus.JobDirector;
using Rendario.Applications.Perseus.Project;
using Rendario.Types;
using Xunit;

namespace JobQueue.Tests
{
    public class StitchJobTests
    {
        private static (TestHost, TileLayer) Setup(int rows = 2, int columns = 3)
        {
            var host = new TestHost();
            // Tile (1,2), for example, is filled with 13.
            var layer = host.AddTileLayer(rows, columns, (row, col, plane, channel) => TestHost.Image(8, 8, (x, y) => 10 * row + col + 1));
            // 25% of 8 pixels is a 2-pixel overlap, so tiles step 6 pixels.
            layer.OverlapHorizontal = layer.OverlapVertical = new Percentage(25);
            return (host, layer);
        }

        [Fact]
        public void QueuedStitchJobRunsByItselfAndCompletes()
        {
            var (host, layer) = Setup();
            var events = new List<string>();
            var progress = new List<double>();
            TileSetStitchedCompletionEventArgs stitched = null;
            host.StitchingNotification.OnTileSetStitched += (o, e) => stitched = e;
            host.Processing.ProgressChanged += (o, e) => progress.Add(host.Processing.Progress);
            host.Processing.JobCompleted += (o, e) => events.Add("JobCompleted " + e.Job.DisplayName);
            host.Processing.Completed += (o, e) => events.Add("Completed");
            var job = new StitchJob { DisplayName = "stitch", TileLayer = layer, TargetFilename = "stitched.tif" };

            host.Processing.QueueJob(job);
            TestHost.PumpUntil(() => events.Contains("Completed"));

            Assert.Equal(new[] { "JobCompleted stitch", "Completed" }, events);
            Assert.Equal(JobState.Completed, job.JobState);
            Assert.Equal(JobState.Idle, host.Processing.State);
            // When 1.0 never occurs, IndexOf returns -1 and Take(0) leaves this empty, so the
            // count check below fails.
            var rising = progress.Take(progress.IndexOf(1.0) + 1).ToList();
            Assert.Equal(rising.OrderBy(p => p), rising);
            // The failure message lists every progress value received.
            Assert.True(rising.Count(p => p > 0 && p < 1) >= 6, string.Join(" ", progress));
            // The notification carries an adapter, which must unwrap to this same layer instance.
            Assert.Same(layer, stitched.TileLayer.GetTileLayerForAdapter());
            Assert.Equal("stitched.tif", stitched.TargetFileName);
            // The output layer is reached by casting through its adapter.
            var output = (ImageLayer)((ImageLayerAdapter)stitched.ImageLayer).Layer;
            Assert.Equal(Path.Combine(host.Project.FileSystemLocation, "stitched.tif"), output.FullPath);
            var image = TestHost.Read(output.FullPath);
            Assert.Equal((20, 14), (image.Width, image.Height)); // 8 + 2 * 6 by 8 + 6: tiles step 6 pixels (25% overlap)
            for (int row = 0; row < 2; row++)
            {
                for (int col = 0; col < 3; col++)
                {
                    // Offset 5 within a tile lies past the 2-pixel overlap with the previous tile
                    // and before the next tile's start at 6, so only that tile covers it; tile
                    // (1,2) is checked at (17,11) for 13.
                    Assert.Equal(10 * row + col + 1, image[col * 6 + 5, row * 6 + 5]);
                }
            }
            Assert.Equal(2, image[7, 0]); // the overlap of tiles (0,0) and (0,1) shows the later tile
        }

        [Fact]
        public void StopWhileRunningEndsInJobStoppedAndIdle()
        {
            var (host, layer) = Setup();
            var events = new List<string>();
            var job = new StitchJob { DisplayName = "stitch", TileLayer = layer, TargetFilename = "stopped.tif" };
            host.Processing.ProgressChanged += (o, e) =>
            {
                // Stop is called only once progress is positive and while the director reports
                // CanStop.
                if (host.Processing.Progress > 0 && host.Processing.CanStop)
                {
                    host.Processing.Stop();
                    Thread.Sleep(300); // the engine cancels on the thread pool; let that land before the next tile
                }
            };
            host.Processing.JobStopped += (o, e) => events.Add("JobStopped " + e.Job.DisplayName);
            host.Processing.JobCompleted += (o, e) => events.Add("JobCompleted");
            host.Processing.Completed += (o, e) => events.Add("Completed");

            host.Processing.QueueJob(job);
            TestHost.PumpUntil(() => events.Count > 0 && host.Processing.State == JobState.Idle);

            Assert.Equal(new[] { "JobStopped stitch" }, events);
            Assert.Equal(JobState.Idle, job.JobState);
            // A stopped stitch leaves no partly written file behind.
            Assert.False(File.Exists(Path.Combine(host.Project.FileSystemLocation, "stopped.tif")));
        }

        [Fact]
        public void StitchErrorSetsErrorMessageAndDirectorGoesOnWithNextJob()
        {
            var (host, broken) = Setup();
            var good = host.AddTileLayer(1, 2, (row, col, plane, channel) => TestHost.Image(4, 4, (x, y) => 7), name: "Good");
            // The first image file of tile [1,1] is deleted, so reading that tile fails during the
            // stitch.
            string missing = broken.GetFullTileName(host.Project.FileSystemLocation, broken.Tiles[1, 1].GetImageFilename(0, 0, 0));
            File.Delete(missing);
            var events = new List<string>();
            host.Processing.JobCompleted += (o, e) => events.Add("JobCompleted " + e.Job.DisplayName);
            host.Processing.JobStopped += (o, e) => events.Add("JobStopped " + e.Job?.DisplayName);
            host.Processing.Error += (o, e) => events.Add("Error");
            host.Processing.Completed += (o, e) => events.Add("Completed");
            var failing = new StitchJob { DisplayName = "broken", TileLayer = broken, TargetFilename = "broken.tif" };
            var next = new StitchJob { DisplayName = "good", TileLayer = good, TargetFilename = "good.tif" };

            host.Processing.QueueJobs(new IJob[] { failing, next });
            TestHost.PumpUntil(() => events.Contains("Completed"));

            // The failed job raises none of the recorded events, not even Error. Its failure shows
            // only in ErrorMessage, in the schedule and in a dialog message.
            Assert.Equal(new[] { "JobCompleted good", "Completed" }, events);
            Assert.Contains(Path.GetFileName(missing), failing.ErrorMessage);
            // The failed job is taken out of the schedule.
            Assert.False(failing.IsScheduled);
            Assert.Equal(JobState.Completed, next.JobState);
            // The host's dialog service keeps the messages it was given, so the skip notice can be
            // checked here.
            Assert.Contains(host.Application.DialogService.Messages, m => m.StartsWith("Job \"broken\" skipped"));
            Assert.True(File.Exists(Path.Combine(host.Project.FileSystemLocation, "good.tif")));
            Assert.Equal(JobState.Idle, host.Processing.State);
        }
    }
}
