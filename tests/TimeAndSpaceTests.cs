/*
 * Checks how the acquisition director and its time manager estimate remaining time and needed disk
 * space. ScanJob is a minimal acquisition job with a fixed time per tile, and a TestEngine is
 * registered to run it. The time tests queue jobs and let the director calculate estimates. They
 * then drive the engine with Report, Halt and Finish and compare the director's TimeRemaining with
 * the value the time estimation service keeps for each job. ProgressEstimator is tested on its own
 * for NaN, backward progress and pauses, and JobTimeManager for how it treats an unbounded
 * estimate.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Maps.Common.PerseusBase;
using Rendario.Applications.Perseus.JobDirector;
using Rendario.Applications.Perseus.Project;
using Xunit;

namespace JobQueue.Tests
{
    public class TimeAndSpaceTests
    {
        /// <summary>
        /// The estimate StartScan's job gets: 2 x 2 tiles at 10 s each.
        /// </summary>
        private static readonly TimeSpan Estimate = TimeSpan.FromSeconds(40);

        [Fact]
        public async Task TimeNeededIsTheSumOverTheJobsThatCanRunNext()
        {
            var host = NewHost(out _);
            var service = host.Application.TimeEstimationService;
            var a = Scan(host, 2, 2, 1);
            var b = Scan(host, 1, 3, 2);
            var blocked = Scan(host, 1, 1, 1);
            blocked.CanBeStarted = false;
            service.SetJobTimeEstimation(b.Guid, TimeSpan.FromSeconds(30));
            service.SetJobTimeEstimation(blocked.Guid, TimeSpan.FromSeconds(100));
            host.Acquisition.QueueJobs(new IJob[] { a, b, blocked });
            // Before any calculation the total is b's preset 30 s: a has no estimate yet, and
            // blocked's 100 s is left out because it cannot start.
            Assert.Equal(TimeSpan.FromSeconds(30), host.Acquisition.TimeRemaining);

            await host.Acquisition.CalculateTimeNeededForJobsAsync();

            // The calculation replaces b's preset: a is 4 tiles x 1 s and b is 3 tiles x 2 s, 10 s
            // in all. The blocked job's own estimate stays as it was.
            Assert.Equal(TimeSpan.FromSeconds(4 + 6), host.Acquisition.TimeRemaining);
            Assert.Equal(TimeSpan.FromSeconds(100), service.GetJobTimeEstimation(blocked.Guid));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public async Task ProgressMeasuresTheRemainingTimeUnlessThePluginTurnedItOff(bool enabled)
        {
            var host = NewHost(out var engine);
            var job = await StartScan(host, plugin =>
                host.Application.TimeEstimationService.SetRemainingTimeEstimationEnabled(plugin, enabled));

            engine.Report(0.5);

            var shown = host.Acquisition.TimeRemaining.Value;
            // Half done about 50 ms after start, the measured remaining time is far below 5 s.
            // With measurement off, the job keeps its 40 s estimate.
            Assert.True(enabled ? shown < TimeSpan.FromSeconds(5) : shown == Estimate, shown.ToString());
            Assert.Equal(shown, host.Application.TimeEstimationService.GetTimeRemaining(job.Guid));
        }

        [Fact]
        public async Task StoppingPausesTheRemainingTimeUntilTheJobStartsAgain()
        {
            var host = NewHost(out var engine);
            var service = host.Application.TimeEstimationService;
            var job = await StartScan(host);
            engine.Report(0.5);
            var measured = service.GetTimeRemaining(job.Guid);

            // After a stop, a later Report and Halt must leave both the job's stored remaining
            // time and the manager's total at the last measured value.
            host.Acquisition.Stop();
            Thread.Sleep(200);
            engine.Report(0.6);
            engine.Halt();

            Assert.Equal(measured, service.GetTimeRemaining(job.Guid));
            Assert.Equal(measured, ((JobTimeManager)host.Acquisition.TimeManager).GetTotalTime());
            host.Acquisition.Start();
            // Starting again first restores the 40 s estimate; measurement picks up again only
            // with the next report.
            Assert.Equal(Estimate, host.Acquisition.TimeRemaining);
            Thread.Sleep(50);
            engine.Report(0.7);
            Assert.NotEqual(measured, service.GetTimeRemaining(job.Guid));
        }

        [Fact]
        public async Task ACompletedJobLeavesTheTotal()
        {
            var host = NewHost(out var engine);
            var next = Scan(host, 1, 3, 2);
            await StartScan(host, queueAlso: next);

            // Finishing the first job makes the director move to the next one, and the total drops
            // to that job's 1 x 3 tiles x 2 s.
            engine.Finish();

            Assert.Same(next, host.Acquisition.CurrentJob);
            Assert.Equal(TimeSpan.FromSeconds(6), host.Acquisition.TimeRemaining);
        }

        [Fact]
        public async Task RequiredSpaceCountsStartableAndRunningJobsAndIsCachedUntilTheJobChanges()
        {
            var host = NewHost(out _);
            var a = Scan(host, 2, 2, 1);
            var blocked = Scan(host, 1, 2, 1);
            blocked.CanBeStarted = false;
            // Only unacquired tiles count toward the space needed, and the blocked job is left
            // out, so the expected size is one tile file.
            a.TileLayer.Tiles[0, 0].Acquired = false;
            blocked.TileLayer.Tiles[0, 0].Acquired = false;
            var tile = a.TileLayer.Tiles[1, 1];
            long tileBytes = new FileInfo(a.TileLayer.GetFullTileName(host.Project.FileSystemLocation, tile.GetImageFilename(0, 0, 0))).Length;
            host.Acquisition.QueueJobs(new IJob[] { a, blocked });
            Assert.Equal(tileBytes, await host.Acquisition.CalculateRequiredSpaceForJobsAsync(CancellationToken.None));

            a.TileLayer.Tiles[1, 0].Acquired = false;
            // A second unacquired tile makes no difference yet, because the result stays cached
            // until the job signals a change.
            Assert.Equal(tileBytes, await host.Acquisition.CalculateRequiredSpaceForJobsAsync(CancellationToken.None));
            int raised = 0;
            host.Acquisition.DataSpaceNeededChanged += (o, e) => raised++;
            // The signal raises DataSpaceNeededChanged exactly once, and the next calculation then
            // counts both tiles.
            a.OnDataSpaceNeededChanged();
            Assert.Equal(1, raised);
            Assert.Equal(2 * tileBytes, await host.Acquisition.CalculateRequiredSpaceForJobsAsync(CancellationToken.None));

            host.Acquisition.Start();
            Assert.Equal(JobState.Running, a.JobState);
            // The job still counts once it is running.
            Assert.Equal(2 * tileBytes, await host.Acquisition.CalculateRequiredSpaceForJobsAsync(CancellationToken.None));
        }

        [Theory]
        [InlineData(double.NaN)]
        [InlineData(0.2)]
        public void EstimatorIgnoresNaNAndBackwardProgress(double progress)
        {
            var estimator = new ProgressEstimator();
            Thread.Sleep(50);
            // The estimator must keep the 0.5 estimate when NaN or a lower value such as 0.2 comes
            // after it.
            estimator.Update(0.5);
            var measured = estimator.TimeRemaining;
            Thread.Sleep(50);

            estimator.Update(progress);

            Assert.NotNull(measured);
            Assert.Equal(measured, estimator.TimeRemaining);
        }

        [Fact]
        public void EstimatorLeavesThePausedTimeOut()
        {
            var estimator = new ProgressEstimator();
            Thread.Sleep(20);
            estimator.Update(0.5);
            estimator.Pause();
            Assert.True(estimator.Pending);
            Thread.Sleep(1000);
            estimator.Resume();
            Assert.False(estimator.Pending);
            Thread.Sleep(20);

            estimator.Update(0.75);

            // The 250 ms bound holds only if the one-second pause is left out of the measured
            // time, which leaves about 40 ms of active work at 75% done.
            Assert.True(estimator.TimeRemaining < TimeSpan.FromMilliseconds(250), estimator.TimeRemaining.ToString());
        }

        [Fact]
        public void TotalAndMissingTimesLeaveOutUnboundedTimes()
        {
            var host = new TestHost();
            var service = host.Application.TimeEstimationService;
            var manager = new JobTimeManager();
            manager.Initialize();
            var open = new TestJob("open");
            manager.LoadJobs(new IJob[] { open });
            // With no estimate for a job, the total is null and MissingTimes is set.
            Assert.Null(manager.GetTotalTime());
            Assert.True(manager.MissingTimes);

            service.SetJobTimeEstimation(open.Guid, TimeSpan.MaxValue);

            // An estimate of TimeSpan.MaxValue counts as present, but it adds nothing to the
            // total.
            Assert.Equal(TimeSpan.Zero, manager.GetTotalTime());
            Assert.False(manager.MissingTimes);
        }

        private static TestHost NewHost(out TestEngine engine)
        {
            var host = new TestHost();
            // The engine takes only ScanJobs.
            engine = new TestEngine(job => job is ScanJob, true);
            host.Engines.AddJobEngine(engine);
            return host;
        }

        /// <summary>
        /// Each 4x4 tile is TIFF-backed; as the assertions above show, the job's calculated
        /// estimate is rows x columns x TimePerTile.
        /// </summary>
        private static ScanJob Scan(TestHost host, int rows, int columns, int secondsPerTile) => new ScanJob
        {
            TileLayer = host.AddTileLayer(rows, columns, (r, c, p, ch) => TestHost.Image(4, 4, (x, y) => x)),
            TimePerTile = TimeSpan.FromSeconds(secondsPerTile)
        };

        /// <summary>Queues a 2x2 scan of 10 s per tile (with <paramref name="queueAlso"/> after it), estimates, starts it and waits a little.</summary>
        private static async Task<ScanJob> StartScan(TestHost host, Action<Guid> plugin = null, ScanJob queueAlso = null)
        {
            var job = Scan(host, 2, 2, 10);
            // A fresh plug-in GUID keeps per-plug-in settings limited to this job.
            job.PluginGuid = Guid.NewGuid();
            plugin?.Invoke(job.PluginGuid.Value);
            host.Acquisition.QueueJobs(queueAlso == null ? new IJob[] { job } : new IJob[] { job, queueAlso });
            await host.Acquisition.CalculateTimeNeededForJobsAsync();
            host.Acquisition.Start();
            Assert.Same(job, host.Acquisition.CurrentJob);
            // The pause lets measurable time pass before the first Report.
            Thread.Sleep(50);
            return job;
        }

        /// <summary>A plug-in's acquisition job on one tile layer.</summary>
        private sealed class ScanJob : Job, IAcquisitionJob
        {
            public TileLayer TileLayer { get; set; }
            public override bool UsesMicroscope => true;
            /// <summary>
            /// The base Job gets its layer through this override.
            /// </summary>
            protected override TileLayer Layer => TileLayer;
            public bool Contains(Guid layerGuid) => TileLayer?.Guid == layerGuid;
            /// <summary>
            /// A scan never involves a layer other than its own.
            /// </summary>
            public bool ContainsAnotherLayerExcept(Guid layerGuid) => false;
        }
    }
}
