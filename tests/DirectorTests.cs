/*
 * Drives the job directors through TestHost with scripted TestEngines. The tests cover queue order
 * and reordering, dequeue rules, stopping, preemption, failed prerequisites answered through the
 * host's dialog service, engine errors, and the acquisition director's own events. Each test
 * builds a fresh host, registers engines and subscribes to events before queuing, since the
 * processing director starts its first job as soon as it is queued; the acquisition director waits
 * for Start. The engine is then either stepped by hand (Finish, Halt, Fail, SetState) or left to
 * finish on its own while the test pumps until an event arrives.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Maps.Common.PerseusBase;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs;
using Rendario.Applications.Perseus.JobDirector;
using Rendario.Applications.Perseus.JobDirector.Services;
using Rendario.Applications.Perseus.Project;
using Xunit;

namespace JobQueue.Tests
{
    public class DirectorTests
    {
        [Fact]
        public void ProcessingDirectorRunsQueueInOrderThroughEachEngineThenIdles()
        {
            // The Auto engine finishes the two TestJobs by itself. The stitch job runs elsewhere
            // in the host, since engine.Started lacks it, and leaves s.tif in the project folder.
            // Busy turns on before the first job and off just before Completed.
            var host = new TestHost();
            var engine = new TestEngine { Auto = true };
            host.Engines.AddJobEngine(engine);
            var busy = host.Busy;
            var log = new List<string>();
            busy.JobQueueIsBusyChanged += (o, e) => Add(log, "busy " + busy.JobQueueIsBusy);
            host.Processing.CurrentJobChanged += (o, e) => Add(log, e.CurrentJob?.DisplayName);
            host.Processing.Completed += (o, e) => Add(log, "Completed");
            var layer = host.AddTileLayer(1, 2, (r, c, p, ch) => TestHost.Image(4, 4, (x, y) => 9));
            var stitch = new StitchJob { DisplayName = "stitch", TileLayer = layer, TargetFilename = "s.tif" };

            // CurrentJobChanged fires for each job in queue order; when it carries no current job,
            // Add drops the null name, so the log holds only the three names.
            host.Processing.QueueJobs(new IJob[] { new TestJob("a"), stitch, new TestJob("b") });
            TestHost.PumpUntil(() => log.Contains("Completed"));

            Assert.Equal(new[] { "busy True", "a", "stitch", "b", "busy False", "Completed" }, log);
            Assert.Equal(new[] { "a", "b" }, engine.Started.Select(j => j.DisplayName));
            Assert.True(File.Exists(Path.Combine(host.Project.FileSystemLocation, "s.tif")));
            Assert.Equal(JobState.Idle, host.Processing.State);
        }

        [Fact]
        public void ReorderingMovesJobsAndTheFrontJobRunsFirst()
        {
            // This engine never finishes its jobs, so after Start the front job stays running and
            // Started holds only that one.
            var host = new TestHost();
            var engine = new TestEngine(null, true);
            host.Engines.AddJobEngine(engine);
            var jobs = "ABCD".Select(n => new TestJob(n.ToString())).ToArray();
            // The acquisition director does not start on queuing, which lets the test reorder the
            // whole queue first.
            host.Acquisition.QueueJobs(jobs);
            var director = host.Acquisition;
            Func<string> order = () => string.Concat(director.QueuedJobs.Select(j => j.DisplayName));

            director.BringJobToFront(jobs[2]);
            Assert.Equal("CABD", order());
            // The second BringJobForward on a job already at the front leaves the order as it is:
            // CABD → ACBD → ACBD.
            director.BringJobForward(jobs[0]);
            director.BringJobForward(jobs[0]);
            Assert.Equal("ACBD", order());
            director.SendJobBack(jobs[0]);
            // SendJobBack on the last job, D, leaves it last.
            director.SendJobBack(jobs[3]);
            Assert.Equal("CABD", order());
            director.SendJobToBack(jobs[2]);
            Assert.Equal("ABDC", order());
            director.SendJobToPosition(jobs[3], 0);
            Assert.Equal("DABC", order());
            // The target index counts the job's own slot: from DABC, A at index 1 goes before the
            // job then at index 3, C, giving DBAC rather than DBCA.
            director.SendJobToPosition(jobs[0], 3);
            Assert.Equal("DBAC", order());

            director.Start();
            Assert.Same(jobs[3], engine.Started.Single());
        }

        [Theory]
        [InlineData("offline", false)]
        [InlineData("automatic", false)]
        [InlineData("automatic unstartable", true)]
        [InlineData("current", false)]
        public void CanDequeueJobFollowsItsRulesAndDequeueSparesTheCurrentJob(string kind, bool expected)
        {
            var host = new TestHost();
            host.Engines.AddJobEngine(new TestEngine());
            var current = new TestJob("current");
            host.Processing.QueueJob(current);
            // "current" reuses the first queued job, which the processing director has already
            // started; every other kind is a second job queued behind it.
            TestJob job = kind == "current" ? current : kind == "offline" ? new OfflineJob() : kind.StartsWith("automatic") ? new AutoJob() : new TestJob(kind);
            job.JobState = kind.EndsWith("unstartable") ? JobState.UnStartable : job.JobState;
            host.Processing.QueueJob(job);
            var dequeued = new List<IJob>();
            host.Processing.JobDequeued += (o, e) => dequeued.Add(e.Job);

            // Of the four cases, CanDequeueJob allows only the unstartable automatic job.
            Assert.Equal(expected, host.Processing.CanDequeueJob(job));
            host.Processing.DequeueJob(job);

            // DequeueJob still removes the offline and automatic jobs that CanDequeueJob refuses.
            // Only the running job stays queued, and no JobDequeued is raised for it.
            Assert.Equal(job != current, !host.Processing.QueuedJobs.Contains(job));
            Assert.Equal(job != current, dequeued.Contains(job));
        }

        [Theory]
        [InlineData(true, false)]
        [InlineData(true, true)]
        [InlineData(false, false)]
        public void StopEndsTheRunningJobAndLeavesTheRestQueued(bool supportsStop, bool starting)
        {
            var host = new TestHost();
            // With starting set, the engine reports Starting when it takes the job, so the stop
            // request arrives before the job is Running.
            var engine = new TestEngine { Stops = supportsStop, State = starting ? JobState.Starting : JobState.Running };
            host.Engines.AddJobEngine(engine);
            var log = new List<string>();
            host.Processing.JobStopped += (o, e) => log.Add("stopped " + e.Job.DisplayName);
            host.Processing.Completed += (o, e) => log.Add("Completed");
            host.Processing.QueueJobs(new[] { new TestJob("a"), new TestJob("b") });

            // Stop reaches the engine at once only if the engine supports stopping and is already
            // Running. While the engine is Starting, the call is held until it reports Running,
            // which is why StopCalls rises only after SetState.
            host.Processing.Stop();
            Assert.Equal(supportsStop && !starting ? 1 : 0, engine.StopCalls);
            engine.SetState(JobState.Running);
            Assert.Equal(supportsStop ? 1 : 0, engine.StopCalls);
            // The director stays Stopping until the engine ends the job by halting or finishing.
            Assert.Equal(JobState.Stopping, host.Processing.State);
            // An engine that cannot stop simply finishes the job, so the director reports
            // Completed rather than JobStopped. In every case b stays queued and never starts.
            if (supportsStop) engine.Halt(); else engine.Finish();

            Assert.Equal(new[] { supportsStop ? "stopped a" : "Completed" }, log);
            Assert.Equal(JobState.Idle, host.Processing.State);
            Assert.Equal(new[] { "a" }, engine.Started.Select(j => j.DisplayName));
            Assert.Contains(host.Processing.QueuedJobs, j => j.DisplayName == "b");
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void PreemptedJobRunsOnceAloneAndLeavesTheQueue(bool processing)
        {
            var host = new TestHost();
            var engine = new TestEngine(null, !processing);
            host.Engines.AddJobEngine(engine);
            JobDirectorBase director = processing ? (JobDirectorBase)host.Processing : host.Acquisition;
            // Waiting is unscheduled in the processing case and scheduled in the acquisition case;
            // in neither case does it start, before or after the preempted job.
            var waiting = new TestJob("waiting") { IsScheduled = !processing };
            var urgent = new TestJob("urgent");
            director.QueueJob(waiting);

            // Preemption puts urgent at the front and runs it. While urgent is pending, a second
            // preemption is refused.
            Assert.True(director.TryPreemptJob(urgent));
            Assert.False(director.CanPreemptJob(new TestJob("other")));
            Assert.Same(urgent, director.QueuedJobs[0]);
            // Once urgent finishes it leaves the queue, and the director goes idle without moving
            // on to waiting.
            engine.Finish();

            Assert.Equal(new IJob[] { urgent }, engine.Started);
            Assert.Equal(new IJob[] { waiting }, director.QueuedJobs);
            Assert.Equal(JobState.Idle, director.State);
        }

        [Theory]
        [InlineData(MessageDialog.Result.Yes, "a1", "a1 a2 b")]
        [InlineData(MessageDialog.Result.No, "b", "a2 b")]
        [InlineData(MessageDialog.Result.Ok, "b", "a2 b")] // no fix offered: the host's Ok preset answers Ok
        [InlineData(MessageDialog.Result.Cancel, null, "a1 a2 b")]
        public void FailedPrerequisitesAskTheHostAndFollowTheAnswer(MessageDialog.Result answer, string started, string queued)
        {
            var host = new TestHost();
            bool fixedUp = false;
            // The failing engine takes jobs whose names start with "a" and reports a missing
            // prerequisite; the other engine takes only b.
            var failing = new TestEngine(job => job.DisplayName.StartsWith("a")) { Missing = "no lamp" };
            failing.Fix = answer == MessageDialog.Result.Ok ? null : (Func<bool>)(() => fixedUp = true);
            var other = new TestEngine(job => job.DisplayName == "b");
            host.Engines.AddJobEngines(new[] { failing, other });
            // Null keeps the dialog's preset answer, which gives Ok in the case where no repair is
            // offered.
            host.Application.DialogService.Answer = answer == MessageDialog.Result.Ok ? (MessageDialog.Result?)null : answer;

            // The check runs once for the whole queue, so a single message names the missing
            // prerequisite. With Yes, the Fix callback runs, a1 starts, and all three jobs stay
            // queued with a2 still scheduled. With No or Ok, a1 leaves the queue, a2 stays but is
            // unscheduled, and b starts. With Cancel, nothing starts and the queue is unchanged.
            host.Processing.QueueJobs(new TestJob[] { new TestJob("a1"), new AutoJob { DisplayName = "a2" }, new TestJob("b") });

            Assert.Contains("no lamp", host.Application.DialogService.Messages.Single());
            Assert.Equal(answer == MessageDialog.Result.Yes, fixedUp);
            Assert.Equal(started, failing.Started.Concat(other.Started).SingleOrDefault()?.DisplayName);
            Assert.Equal(queued, string.Join(" ", host.Processing.QueuedJobs.Select(j => j.DisplayName)));
            Assert.Equal(answer == MessageDialog.Result.Yes || answer == MessageDialog.Result.Cancel, host.Processing.QueuedJobs.Single(j => j.DisplayName == "a2").IsScheduled);
        }

        [Theory]
        [InlineData(false, true)]
        [InlineData(true, true)]
        [InlineData(true, false)]
        public void EngineErrorStopsUnlessTheJobCanBeSkipped(bool skip, bool othersWaiting)
        {
            var host = new TestHost();
            var engine = new TestEngine();
            host.Engines.AddJobEngine(engine);
            var log = new List<string>();
            host.Processing.Error += (o, e) => log.Add("Error " + e.GetException().Message);
            host.Processing.JobStarted += (o, e) => log.Add(e.Job.DisplayName);
            host.Processing.QueueJobs(othersWaiting ? new[] { new TestJob("a"), new TestJob("b") } : new[] { new TestJob("a") });

            // The engine raises an error on the running job a; skip marks it as one the director
            // may skip.
            engine.Fail(skip);

            // The job is skipped only when another job waits. Then b starts at once, a "skipped"
            // message replaces the Error event, and the director keeps Running. Otherwise an Error
            // carrying "broken" is raised and the director goes Idle.
            bool skipped = skip && othersWaiting;
            Assert.Equal(skipped ? new[] { "a", "b" } : new[] { "a", "Error broken" }, log);
            Assert.Equal(skipped, host.Application.DialogService.Messages.Any(m => m.Contains("Job \"a\" skipped")));
            Assert.Equal(skipped ? JobState.Running : JobState.Idle, host.Processing.State);
            // QueuedJobs[0] is still a in every case. A skippable failure unschedules it even when
            // nothing else was waiting; a plain error leaves it scheduled.
            Assert.Equal(!skip, host.Processing.QueuedJobs[0].IsScheduled);
        }

        [Fact]
        public void AcquisitionDirectorReportsCompletionAndIdleAfterError()
        {
            var host = new TestHost();
            host.Engines.AddJobEngine(new TestEngine(null, true) { Auto = true });
            // A concurrent queue, because the pump condition reads it while event handlers append
            // to it.
            var log = new ConcurrentQueue<string>();
            host.Acquisition.AcquisitionCompleted += (o, e) => log.Enqueue("AcquisitionCompleted");
            host.Acquisition.AcqusitionIdleAfterError += (o, e) => log.Enqueue("IdleAfterError " + e.Job.DisplayName);
            host.Acquisition.JobCompleted += (o, e) => log.Enqueue(e.Job.DisplayName);
            host.AddAcquisitionLayer("a");
            host.AddAcquisitionLayer("b", 2);
            host.Acquisition.QueueJob(new TestJob("not acquisition"));

            host.Acquisition.Start();
            TestHost.PumpUntil(() => log.Contains("not acquisition"));
            // AcquisitionCompleted appears once, between the two acquisitions; none follows b
            // before the non-acquisition job runs.
            Assert.Equal(new[] { "Acquire a", "AcquisitionCompleted", "Acquire b", "not acquisition" }, log);

            var broken = host.AddAcquisitionLayer("c");
            // A plain file placed where layer c's tile-set folder belongs (TileSets plus its Guid
            // in "N" form) makes that acquisition fail. The failure ends in
            // AcqusitionIdleAfterError naming the job.
            File.WriteAllText(Path.Combine(host.Project.FileSystemLocation, "TileSets", broken.Guid.ToString("N")), "not a folder");
            host.Acquisition.Start();
            // Five entries means the four from the first run plus exactly one new event.
            TestHost.PumpUntil(() => log.Count == 5);
            Assert.Equal("IdleAfterError Acquire c", log.Last());
            // Waiting for Idle ensures the test does not end with a run still in progress.
            TestHost.PumpUntil(() => host.Acquisition.State == JobState.Idle);
        }

        private static void Add(List<string> log, string entry)
        {
            // Takes a lock on the list so appends from different handlers don't interleave. Null
            // entries, such as a CurrentJobChanged with no current job, are dropped.
            if (entry != null) lock (log) log.Add(entry);
        }
    }
}
