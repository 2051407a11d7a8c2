/*
 * Tests the host's acquisition and processing directors together with the project and the tile
 * acquisition plug-in. Each test adds tile layers, which are expected to gain plug-in-created jobs
 * in the acquisition queue. It then saves, opens or closes the project, edits layers or tiles, or
 * sends acquisition requests, and checks queue order, scheduling, tile flags and what the plug-in
 * stored. StartAndHold and Release share two events: the engine's worker blocks in an activity
 * handler until released, so a test can change the project while one job is known to be running.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Maps.Common.PerseusBase;
using Maps.Plugins.Data;
using Rendario.Applications.Perseus.Host;
using Rendario.Applications.Perseus.JobDirector;
using Rendario.Applications.Perseus.Project;
using Xunit;

namespace JobQueue.Tests
{
    /// <summary>The directors with the project and the host's tile acquisition plug-in: queue kept with the project, layers followed, acquisition requests.</summary>
    public class ProjectQueueTests
    {
        private readonly TestHost host = new TestHost();
        /// <summary>
        /// held is set once the chosen activity is reached, go lets the worker continue; xUnit
        /// creates a new instance per test, so each test gets fresh events.
        /// </summary>
        private readonly ManualResetEventSlim held = new ManualResetEventSlim(), go = new ManualResetEventSlim();

        private TileAcquisition Plugin => host.Application.TileAcquisition;

        [Fact]
        public void LayerWithTilesToAcquireGetsTheJobThatAcquiresThemWhenStarted()
        {
            var layer = host.AddAcquisitionLayer("L", 2);
            var events = new ConcurrentQueue<string>();
            host.Acquisition.JobCompleted += (o, e) => events.Enqueue("JobCompleted " + e.Job.DisplayName);
            host.Acquisition.Completed += (o, e) => events.Enqueue("Completed");
            // Adding the layer already queued a job that refers to this same layer instance.
            Assert.Same(layer, host.JobOf(layer).TileLayer);

            host.Acquisition.Start();
            TestHost.PumpUntil(() => events.Contains("Completed"));

            Assert.Equal(new[] { "JobCompleted Acquire L", "Completed" }, events);
            Assert.True(layer.AllTilesAreAcquired);
            // The completed job stays in the queue, marked Completed.
            Assert.Equal(JobState.Completed, Assert.Single(host.Acquisition.QueuedJobs).JobState);
        }

        [Fact]
        public void SavingStoresPersistableJobsThroughThePluginAndDescriptorsPerDirector()
        {
            var jobs = new[] { host.AddAcquisitionLayer("kept"), host.AddAcquisitionLayer(), host.AddAcquisitionLayer() }.Select(host.JobOf).ToArray();
            // jobs[1] becomes UnStartable and jobs[2] is moved, unscheduled, to the processing
            // director, which is given the plug-in's engine.
            jobs[1].JobState = JobState.UnStartable;
            host.Acquisition.DequeueJob(jobs[2]);
            jobs[2].IsScheduled = false;
            host.Processing.AddJobEngine(Plugin.Engine);
            host.Processing.QueueJob(jobs[2]);

            host.Application.ProjectService.Save();

            // The UnStartable job is not stored, while the one moved to processing is.
            Assert.Equal(new IJob[] { jobs[0], null, jobs[2] }, jobs.Select(job => Plugin.LoadJob(job.Guid)));
            var descriptor = Assert.IsType<QueuedJob>(Assert.Single(host.Project.QueuedJobs));
            // The acquisition descriptor carries the job's Guid, the plug-in's id and the display
            // name "Acquire " plus the layer name.
            Assert.Equal((jobs[0].Guid, (Guid?)Plugin.PluginGuid, "Acquire kept"), (descriptor.Guid, descriptor.PluginGuid, descriptor.DisplayName));
            // The processing queue is saved in its own project list.
            Assert.Equal(jobs[2].Guid, Assert.Single(host.Project.ProcessingQueuedJobs).Guid);
        }

        [Fact]
        public void OpeningAProjectDisposesTheOldQueueAndLoadsItsJobsThroughThePlugins()
        {
            var old = host.AddAcquisitionLayer();
            var next = new PerseusProject(host.Project.FileSystemLocation + "-next");
            TileLayer loadedLayer = host.AddAcquisitionLayer(project: next), freshLayer = host.AddAcquisitionLayer(project: next);
            var loaded = Plugin.CreateJobForTileLayer(loadedLayer.CreateAdapter());
            var layerGone = Plugin.CreateJobForTileLayer(new TileLayer("gone", 1, 1).CreateAdapter());
            Plugin.SaveJob(loaded);
            Plugin.SaveJob(layerGone);
            var foreign = new QueuedJob(new StitchJob { PluginGuid = Guid.NewGuid() });
            // The next project's saved queue holds a job the plug-in saved, a descriptor for a
            // plug-in no engine serves, and a saved job whose layer is not in the project.
            next.QueuedJobs = new List<IJob> { new QueuedJob(loaded), foreign, new QueuedJob(layerGone) };
            var announced = new List<IJob>();
            host.Acquisition.JobQueued += (o, e) => announced.Add(e.Job);

            host.Application.ProjectService.Open(next);

            // The old project's layer has its tile flags cleared as its queue is disposed.
            Assert.False(old.Tiles[0, 0].Queued);
            var queue = host.Acquisition.QueuedJobs;
            Assert.Same(loaded, queue[0]);
            // Only the job whose layer exists is loaded as itself; the other two stay descriptors,
            // in saved order, and the layer with no saved job gets a new job appended.
            Assert.All(new[] { queue[1], queue[2] }, job => Assert.IsType<QueuedJob>(job));
            Assert.Equal(new[] { loaded.Guid, foreign.Guid, layerGone.Guid }, queue.Take(3).Select(job => job.Guid));
            Assert.Same(freshLayer, ((TileAcquisitionJob)queue[3]).TileLayer);
            // Nothing from the opened project lands in the processing queue.
            Assert.Empty(host.Processing.QueuedJobs);
            // Every job in the new queue is announced through JobQueued, in order.
            Assert.Equal(queue, announced);
        }

        [Fact]
        public void ClosingDisposesQueuedJobsAndRemovesUnstartableOnes()
        {
            TileLayer idle = host.AddAcquisitionLayer(), unstartable = host.AddAcquisitionLayer();
            TileAcquisitionJob idleJob = host.JobOf(idle), unstartableJob = host.JobOf(unstartable);
            // Saving before the state change stores both jobs, so the later check shows that
            // closing removes the UnStartable one from the plug-in.
            host.Application.ProjectService.Save();
            unstartableJob.JobState = JobState.UnStartable;

            host.Application.Close();

            // Closing frees the idle job's tiles, while the UnStartable job's tiles stay queued.
            Assert.False(idle.Tiles[0, 0].Queued);
            Assert.True(unstartable.Tiles[0, 0].Queued);
            Assert.Same(idleJob, Plugin.LoadJob(idleJob.Guid));
            Assert.Null(Plugin.LoadJob(unstartableJob.Guid));
        }

        [Theory]
        [InlineData(false, false, false, 1)]
        [InlineData(true, false, false, 0)]  // generated layer
        [InlineData(false, true, false, 0)]  // no creator serves the layer's plug-in
        [InlineData(false, false, true, 0)]  // all tiles acquired: the plug-in wants no job
        public void AddedTileLayerGetsTheJobItsPluginCreates(bool generated, bool otherPlugin, bool acquired, int jobs)
        {
            // The layer's plug-in id is the plug-in's own unless otherPlugin is set.
            var layer = new TileLayer("L", 1, 1) { PluginGuid = otherPlugin ? Guid.NewGuid() : Plugin.PluginGuid, IsGeneratedLayer = generated };
            layer.Tiles[0, 0].Acquired = acquired;

            // Adding the layer alone triggers job creation; no other call is made.
            host.Project.GetCurrentLayerGroup().Layers.Add(layer);

            Assert.Equal(jobs, host.Acquisition.QueuedJobs.Count);
            Assert.Empty(host.Processing.QueuedJobs);
        }

        [Fact]
        public void RemovedLayerTakesAwayItsJobButNotTheRunningOne()
        {
            TileLayer running = host.AddAcquisitionLayer(), waiting = host.AddAcquisitionLayer();
            var runningJob = host.JobOf(running);
            // The first layer's job is running and held, so the removals below happen
            // mid-acquisition.
            StartAndHold(host.Acquisition.Start);

            host.Project.GetCurrentLayerGroup().Layers.Remove(running);
            host.Project.GetCurrentLayerGroup().Layers.Remove(waiting);

            // Only the running job survives the removal of both layers.
            Assert.Equal(new IJob[] { runningJob }, host.Acquisition.QueuedJobs);
            Release();
        }

        [Fact]
        public void LayerLosesItsJobWhenAllTilesAreAcquiredAndGetsOneWhenATileIsNot()
        {
            var layer = host.AddAcquisitionLayer("L", 2);
            var first = host.JobOf(layer);
            var tiles = layer.Tiles.Cast<TileData>().ToList();

            // Marking every tile acquired drops the job at once and clears the Queued flags.
            tiles.ForEach(tile => tile.Acquired = true);
            Assert.Empty(host.Acquisition.QueuedJobs);
            Assert.All(tiles, tile => Assert.False(tile.Queued));

            tiles[1].Acquired = false;
            // Unacquiring one tile creates a new job rather than requeuing the old one.
            Assert.NotSame(first, Assert.Single(host.Acquisition.QueuedJobs));
            Assert.Same(layer, host.JobOf(layer).TileLayer);
        }

        [Fact]
        public void ResetLayerGetsAJobAndItsJobsRemainingTimeIsReset()
        {
            var layer = host.AddAcquisitionLayer("L", 2);
            var running = host.JobOf(layer);
            var times = host.Application.TimeEstimationService;
            times.SetJobTimeEstimation(running.Guid, TimeSpan.FromHours(1));
            // Held at the second tile, after the first tile has lowered the remaining time below
            // one hour.
            StartAndHold(host.Acquisition.Start, "Acquiring tile [1,0]");
            Assert.True(times.GetTimeRemaining(running.Guid) < TimeSpan.FromHours(1));

            // Resetting adds a second job for the layer behind the running one and restores the
            // running job's estimate to the full hour.
            host.Application.ProjectWatcher.ResetTileLayer(layer);

            Assert.Equal(2, host.Acquisition.QueuedJobs.Count);
            Assert.Same(running, host.Acquisition.QueuedJobs[0]);
            Assert.Equal(TimeSpan.FromHours(1), times.GetTimeRemaining(running.Guid));
            Release();
        }

        [Fact]
        public void RequestAcquisitionPutsTheLayersStartableJobsFirstInTheGivenOrderAndStarts()
        {
            var layers = Enumerable.Range(0, 4).Select(i => host.AddAcquisitionLayer()).ToArray();
            var jobs = layers.Select(host.JobOf).ToArray();
            jobs[1].CanBeStarted = false;

            // Requested order is 3, 1, 2: job 1 cannot start, so 3 and 2 go first, then the
            // unrequested job 0, then job 1 last; job 3 is the one started.
            StartAndHold(() => host.Acquisition.RequestAcquisition(new[] { layers[3].Guid, layers[1].Guid, layers[2].Guid }));

            Assert.Equal(new IJob[] { jobs[3], jobs[2], jobs[0], jobs[1] }, host.Acquisition.QueuedJobs);
            Assert.Same(jobs[3], host.Acquisition.CurrentJob);
            Release();
        }

        [Fact]
        public void RequestDequeueAndRequestQueueUnscheduleAndRescheduleTheLayersJobs()
        {
            TileLayer first = host.AddAcquisitionLayer(), second = host.AddAcquisitionLayer();
            IJob firstJob = host.JobOf(first), secondJob = host.JobOf(second);

            // The unknown Guid in the list is ignored; with both jobs unscheduled the director
            // cannot start.
            host.Acquisition.RequestDequeue(new[] { first.Guid, second.Guid, Guid.NewGuid() });
            Assert.False(firstJob.IsScheduled || secondJob.IsScheduled || host.Acquisition.CanStart);

            host.Acquisition.RequestQueue(new[] { second.Guid });
            Assert.True(secondJob.IsScheduled && host.Acquisition.CanStart);
            Assert.False(firstJob.IsScheduled);
            // Requeueing moves the second job ahead of the still unscheduled first.
            Assert.Equal(new[] { secondJob, firstJob }, host.Acquisition.QueuedJobs);
        }

        [Fact]
        public void MarkAsDoneFreesQueuedUnacquiredTilesAndCompletesTheLayersJob()
        {
            var layer = host.AddAcquisitionLayer("L", 2);
            var job = host.JobOf(layer);
            // Dequeued before MarkAsDone, so MarkAsDone acts on an unscheduled job.
            host.Acquisition.RequestDequeue(new[] { layer.Guid });
            TileData acquired = layer.Tiles[0, 0], missing = layer.Tiles[1, 0];
            // Tile [0,0] is acquired and in progress, tile [1,0] only in progress.
            acquired.Acquired = acquired.InProgress = missing.InProgress = true;
            var completed = new List<IJob>();
            host.Acquisition.JobCompleted += (o, e) => completed.Add(e.Job);

            host.Acquisition.MarkAsDone(layer.CreateAdapter());
            // A layer with no job raises no completion.
            host.Acquisition.MarkAsDone(new TileLayer("no job", 1, 1).CreateAdapter());

            Assert.Equal(new IJob[] { job }, completed);
            Assert.True(acquired.Queued && acquired.InProgress);
            // The unacquired tile loses both flags; the acquired one keeps them.
            Assert.False(missing.Queued || missing.InProgress);
        }

        [Fact]
        public void MarkAsDoneOnAnotherLayerLeavesTheRunningJobToFinish()
        {
            TileLayer running = host.AddAcquisitionLayer(), other = host.AddAcquisitionLayer();
            var runningJob = host.JobOf(running);
            StartAndHold(host.Acquisition.Start);

            // MarkAsDone on another layer neither replaces nor ends the running job, which
            // acquires all its tiles after release.
            host.Acquisition.MarkAsDone(other.CreateAdapter());
            var current = host.Acquisition.CurrentJob;
            Release();

            Assert.Same(runningJob, current);
            Assert.True(running.AllTilesAreAcquired);
        }

        /// <summary>Starts the acquisition and holds its engine's worker at the tile named until <see cref="Release"/>.</summary>
        private void StartAndHold(Action start, string activity = "Acquiring tile [0,0]")
        {
            // Blocking inside the handler halts the raising thread at the named activity; the
            // handler stays attached, but go remains set after Release, so later matches pass
            // straight through.
            host.Acquisition.CurrentActivityDescriptionChanged += (o, e) =>
            {
                if (host.Acquisition.CurrentActivityDescription == activity)
                {
                    held.Set();
                    go.Wait();
                }
            };
            start();
            // Fails the test if the activity is not reached within 20 seconds.
            Assert.True(held.Wait(20000));
        }

        /// <summary>Lets the held engine go on and waits until the director is idle.</summary>
        private void Release()
        {
            go.Set();
            TestHost.PumpUntil(() => host.Acquisition.State == JobState.Idle);
        }
    }
}
