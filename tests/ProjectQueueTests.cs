using System;
using System.Collections.Generic;
using System.Linq;
using Maps.Common.PerseusBase;
using Maps.Plugins.Data;
using Maps.Plugins.Interfaces;
using Rendario.Applications.Perseus.JobDirector;
using Rendario.Applications.Perseus.Project;
using Xunit;

namespace JobQueue.Tests
{
    /// <summary>The directors with the project: queue kept with it, layers followed, acquisition requests.</summary>
    public class ProjectQueueTests
    {
        private static readonly Guid Plugin = Guid.NewGuid();
        private readonly TestHost host = new TestHost();
        private readonly TestEngine engine = new TestEngine(job => job is AcqJob, true) { Stops = false };
        private readonly Manager manager = new Manager();
        private readonly Creator creator = new Creator();

        public ProjectQueueTests()
        {
            host.Engines.AddJobEngine(engine);
            host.Acquisition.AddJobManager(manager);
            host.Processing.AddJobManager(manager);
            host.Application.PluginContainer.Register(creator, Plugin);
        }

        [Fact]
        public void SavingStoresPersistableJobsThroughTheManagerAndDescriptorsPerDirector()
        {
            host.Processing.AddJobEngine(engine);
            var kept = new AcqJob(Guid.NewGuid()) { DisplayName = "kept" };
            host.Acquisition.QueueJobs(new IJob[] { kept, new AcqJob(Guid.NewGuid()) { JobState = JobState.UnStartable } });
            var processing = new AcqJob(Guid.NewGuid()) { IsScheduled = false };
            host.Processing.QueueJob(processing);

            host.Application.ProjectService.Save();

            Assert.Equal(new IJob[] { kept, processing }, manager.Saved);
            var descriptor = Assert.IsType<QueuedJob>(Assert.Single(host.Project.QueuedJobs));
            Assert.Equal((kept.Guid, (Guid?)Plugin, "kept"), (descriptor.Guid, descriptor.PluginGuid, descriptor.DisplayName));
            Assert.Equal(processing.Guid, Assert.Single(host.Project.ProcessingQueuedJobs).Guid);
        }

        [Fact]
        public void OpeningAProjectClearsTheOldQueueAndLoadsItsJobsThroughThePlugins()
        {
            var old = new AcqJob(Guid.NewGuid());
            host.Acquisition.QueueJob(old);
            var next = new PerseusProject(host.Project.FileSystemLocation + "-next");
            TileLayer loadedLayer = Layer(next), freshLayer = Layer(next);
            var loaded = new AcqJob(loadedLayer.Guid);
            manager.Store[loaded.Guid] = loaded;
            var foreign = new QueuedJob(new AcqJob(Guid.NewGuid()) { PluginGuid = Guid.NewGuid() });
            var unservable = new StitchJob { PluginGuid = Plugin };
            manager.Store[unservable.Guid] = unservable;
            next.QueuedJobs = new List<IJob> { new QueuedJob(loaded), foreign, new QueuedJob(unservable) };

            host.Application.ProjectService.Open(next);

            Assert.Equal(new IJob[] { old }, manager.Disposed);
            var queue = host.Acquisition.QueuedJobs;
            Assert.Same(loaded, queue[0]);
            Assert.All(new[] { queue[1], queue[2] }, job => Assert.IsType<QueuedJob>(job));
            Assert.Equal(freshLayer.Guid, ((AcqJob)Assert.Single(creator.Created)).TileLayerGuid);
            Assert.Equal(new[] { loaded.Guid, foreign.Guid, unservable.Guid, creator.Created[0].Guid }, queue.Select(job => job.Guid));
            Assert.Empty(host.Processing.QueuedJobs);
        }

        [Fact]
        public void ClosingDisposesQueuedJobsAndRemovesUnstartableOnes()
        {
            var idle = new AcqJob(Guid.NewGuid());
            var unstartable = new AcqJob(Guid.NewGuid()) { JobState = JobState.UnStartable };
            host.Acquisition.QueueJobs(new IJob[] { idle, unstartable });

            host.Application.Close();

            Assert.Equal(new IJob[] { idle }, manager.Disposed);
            Assert.Equal(new IJob[] { unstartable }, manager.Removed);
        }

        [Theory]
        [InlineData(false, false, true, true, 1)]
        [InlineData(true, false, true, true, 0)]   // generated layer
        [InlineData(false, true, true, true, 0)]   // no creator serves the layer's plug-in
        [InlineData(false, false, false, true, 0)] // the creator wants no job
        [InlineData(false, false, true, false, 0)] // no engine serves the job made
        public void AddedTileLayerGetsTheJobItsPluginCreates(bool generated, bool otherPlugin, bool wanted, bool servable, int jobs)
        {
            creator.Wanted = wanted;
            creator.Make = servable ? creator.Make : guid => new QueuedJob(new AcqJob(guid));
            var layer = new TileLayer("L", 1, 1) { PluginGuid = otherPlugin ? Guid.NewGuid() : Plugin, IsGeneratedLayer = generated };

            host.Project.GetCurrentLayerGroup().Layers.Add(layer);

            Assert.Equal(jobs, host.Acquisition.QueuedJobs.Count);
            Assert.Empty(host.Processing.QueuedJobs);
        }

        [Fact]
        public void RemovedLayerTakesAwayTheJobsHoldingOnlyItButNotTheRunningOne()
        {
            TileLayer first = Layer(), second = Layer();
            host.Acquisition.Start();
            var both = new AcqJob(first.Guid, second.Guid);
            var onlyFirst = new AcqJob(first.Guid);
            host.Acquisition.QueueJobs(new IJob[] { both, onlyFirst });

            host.Project.GetCurrentLayerGroup().Layers.Remove(first);

            Assert.Equal(new[] { creator.Created[0] }, engine.Started);
            Assert.Equal(new[] { creator.Created[0], creator.Created[1], both }, host.Acquisition.QueuedJobs);
            Assert.Equal(new IJob[] { onlyFirst }, manager.Removed);
        }

        [Fact]
        public void LayerLosesItsJobWhenAllTilesAreAcquiredAndGetsOneWhenATileIsNot()
        {
            var tiles = Layer(2).Tiles.Cast<TileData>().ToList();

            tiles.ForEach(tile => tile.Acquired = true);
            Assert.Empty(host.Acquisition.QueuedJobs);
            Assert.Equal(new[] { creator.Created[0] }, manager.Disposed);

            tiles[1].Acquired = false;
            Assert.Equal(new[] { creator.Created[1] }, host.Acquisition.QueuedJobs);
        }

        [Fact]
        public void ResetLayerGetsAJobAndItsJobsRemainingTimeIsReset()
        {
            var layer = Layer();
            var running = creator.Created[0];
            var times = host.Application.TimeEstimationService;
            times.SetJobTimeEstimation(running.Guid, TimeSpan.FromHours(1));
            host.Acquisition.Start();
            engine.Report(0.5);
            Assert.True(times.GetTimeRemaining(running.Guid) < TimeSpan.FromHours(1));

            host.Application.ProjectWatcher.ResetTileLayer(layer);

            Assert.Equal(new[] { running, creator.Created[1] }, host.Acquisition.QueuedJobs);
            Assert.Equal(TimeSpan.FromHours(1), times.GetTimeRemaining(running.Guid));
        }

        [Fact]
        public void RequestAcquisitionPutsTheLayersStartableJobsFirstInTheGivenOrderAndStarts()
        {
            var layers = new[] { Layer(), Layer(), Layer(), Layer() };
            var jobs = creator.Created;
            ((Job)jobs[1]).CanBeStarted = false;

            host.Acquisition.RequestAcquisition(new[] { layers[3].Guid, layers[1].Guid, layers[2].Guid });

            Assert.Equal(new[] { jobs[3], jobs[2], jobs[0], jobs[1] }, host.Acquisition.QueuedJobs);
            Assert.Equal(new[] { jobs[3] }, engine.Started);
        }

        [Fact]
        public void RequestDequeueAndRequestQueueUnscheduleAndRescheduleTheLayersJobs()
        {
            TileLayer first = Layer(), second = Layer();
            IJob firstJob = creator.Created[0], secondJob = creator.Created[1];

            host.Acquisition.RequestDequeue(new[] { first.Guid, second.Guid, Guid.NewGuid() });
            Assert.False(firstJob.IsScheduled || secondJob.IsScheduled || host.Acquisition.CanStart);

            host.Acquisition.RequestQueue(new[] { second.Guid });
            Assert.True(secondJob.IsScheduled && host.Acquisition.CanStart);
            Assert.False(firstJob.IsScheduled);
            Assert.Equal(new[] { secondJob, firstJob }, host.Acquisition.QueuedJobs);
        }

        [Fact]
        public void MarkAsDoneFreesQueuedUnacquiredTilesAndCompletesTheLayersJob()
        {
            var layer = Layer(2);
            host.Acquisition.RequestDequeue(new[] { layer.Guid });
            TileData acquired = layer.Tiles[0, 0], missing = layer.Tiles[1, 0];
            acquired.Acquired = acquired.Queued = acquired.InProgress = missing.Queued = missing.InProgress = true;
            var completed = new List<IJob>();
            host.Acquisition.JobCompleted += (o, e) => completed.Add(e.Job);

            host.Acquisition.MarkAsDone(layer.CreateAdapter());
            host.Acquisition.MarkAsDone(new TileLayer("no job", 1, 1).CreateAdapter());

            Assert.Equal(new[] { creator.Created[0] }, completed);
            Assert.True(acquired.Queued && acquired.InProgress);
            Assert.False(missing.Queued || missing.InProgress);
        }

        [Fact]
        public void OlderDirectorTakesEnginesAndManagersFromPluginsAndSavesAllButCompletedJobs()
        {
            var director = new JobDirector(host.Application); // subscribes last: its QueuedJobs are the ones kept
            host.Application.PluginContainer.Register(engine, Plugin);
            host.Application.PluginContainer.Register(manager, Plugin);
            director.Initialize();
            var idle = new AcqJob(Guid.NewGuid());
            var unstartable = new AcqJob(Guid.NewGuid()) { JobState = JobState.UnStartable };
            director.QueueJobs(new IJob[] { idle, new AcqJob(Guid.NewGuid()) { JobState = JobState.Completed }, unstartable });

            host.Application.ProjectService.Save();

            Assert.Equal(new IJob[] { idle, unstartable }, manager.Saved);
            Assert.Equal(new[] { idle.Guid, unstartable.Guid }, host.Project.QueuedJobs.Select(job => job.Guid));
        }

        private TileLayer Layer(int tiles = 1) => Layer(host.Project, tiles);

        private static TileLayer Layer(PerseusProject project, int tiles = 1)
        {
            var layer = new TileLayer("L", 1, tiles) { PluginGuid = Plugin };
            project.GetCurrentLayerGroup().Layers.Add(layer);
            return layer;
        }

        /// <summary>A plug-in's acquisition job over one or more tile layers.</summary>
        private class AcqJob : Job, ISingleAcquisitionJob, IPersistableJob
        {
            private readonly Guid[] layers;

            public AcqJob(params Guid[] layers)
            {
                this.layers = layers;
                PluginGuid = Plugin;
            }

            public override bool UsesMicroscope => true;
            public Guid TileLayerGuid => layers[0];
            public bool Contains(Guid layerGuid) => layers.Contains(layerGuid);
            public bool ContainsAnotherLayerExcept(Guid layerGuid) => layers.Any(guid => guid != layerGuid);
        }

        private class Manager : IJobManager
        {
            public Dictionary<Guid, IJob> Store { get; } = new Dictionary<Guid, IJob>();
            public List<IJob> Saved { get; } = new List<IJob>();
            public List<IJob> Removed { get; } = new List<IJob>();
            public List<IJob> Disposed { get; } = new List<IJob>();
            public Guid PluginGuid => Plugin;
            public IJob LoadJob(Guid jobGuid) => Store.TryGetValue(jobGuid, out var job) ? job : null;
            public bool CanServe(IJob job) => job.PluginGuid == Plugin;
            public void SaveJob(IJob job) => Saved.Add(job);
            public void RemoveJob(IJob job) => Removed.Add(job);
            public void DisposeJob(IJob job) => Disposed.Add(job);
        }

        private class Creator : ITileLayerJobCreator
        {
            public bool Wanted { get; set; } = true;
            public Func<Guid, IJob> Make { get; set; } = guid => new AcqJob(guid);
            public List<IJob> Created { get; } = new List<IJob>();
            public bool CanServe(ITileLayer tileLayer) => tileLayer.PluginGuid == Plugin;
            public bool ShouldCreateJobForTileLayer(ITileLayer tileLayer) => Wanted;
            public IJob CreateJobForTileLayer(ITileLayer tileLayer)
            {
                Created.Add(Make(tileLayer.Guid));
                return Created.Last();
            }
        }
    }
}
