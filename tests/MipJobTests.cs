/*
 * Tests the MIP job on the host's processing director. Run builds a fresh host with a source tile
 * layer of two rows and one column, each tile with three 3×2 planes, registers a fake layer
 * manager for the source's plug-in, queues a MipJob and waits for Completed or JobStopped. Pixel
 * gives every source sample from tile row, plane and position, so AssertTiles can recompute each
 * expected projection from the same formula and compare it with the TIFF the job wrote. GridCopier
 * records grid copies so a test can check that the job copied the source grid to its new layer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Maps.Common.PerseusBase;
using Maps.Common.Utils;
using Maps.Plugins.Data;
using Maps.Plugins.Interfaces;
using Rendario.Applications.Perseus.JobDirector;
using Rendario.Applications.Perseus.Project;
using Xunit;
using ProjectionTechnique = Rendario.Applications.Perseus.Project.ProjectionTechnique;

namespace JobQueue.Tests
{
    public class MipJobTests
    {
        // Plane p of tile (row, 0): 1000 + 500 row + 10 y + 100 ((x + p) % 3): per pixel, a different plane holds the maximum.
        private static int Pixel(int row, int plane, int x, int y) => 1000 + 500 * row + 10 * y + 100 * ((x + plane) % 3);

        /// <summary>
        /// Each call builds its own host, so tests share no state; stopAfterFirstTile asks the host
        /// to stop processing at the first progress report.
        /// </summary>
        private static (TestHost host, TileLayer source, MipJob job, List<string> events, GridCopier copier) Run(ProjectionTechnique technique, bool inverse, int[] planes, bool stopAfterFirstTile = false)
        {
            var host = new TestHost();
            // Plane p of tile (row, col) is a 3×2 image built from Pixel; col plays no part
            // because the layer has a single column.
            var source = host.AddTileLayer(2, 1, (row, col, plane, channel) => TestHost.Image(3, 2, (x, y) => Pixel(row, plane, x, y), 16), planes: 3);
            // A fresh plug-in id, so the registration below ties the copier to this source alone.
            source.PluginGuid = Guid.NewGuid();
            var copier = new GridCopier();
            host.Application.PluginContainer.Register(copier, source.PluginGuid);
            var events = new List<string>();
            host.Processing.JobCompleted += (o, e) => events.Add("JobCompleted");
            host.Processing.Error += (o, e) => events.Add("Error");
            host.Processing.Completed += (o, e) => events.Add("Completed");
            host.Processing.JobStopped += (o, e) => events.Add("JobStopped");
            if (stopAfterFirstTile)
            {
                // Set up before queueing, so the stop lands after the first tile.
                host.StopProcessingAtFirstProgress();
            }
            var job = new MipJob { DisplayName = "mip", SourceTileLayer = source, MipLayerName = "Tiles", Technique = technique, InverseProjection = inverse, PlaneList = planes };
            host.Processing.QueueJob(job);
            // Returns on either ending, so tests that fail or stop also get their results.
            TestHost.PumpUntil(() => events.Contains("Completed") || events.Contains("JobStopped"));
            return (host, source, job, events, copier);
        }

        private static void AssertTiles(TestHost host, TileLayer mip, Func<int, int, int, int> expected)
        {
            foreach (TileData tile in mip.Tiles)
            {
                Assert.True(tile.Acquired);
                // Each tile is read back from its file for image index (0, 0, 0) under the project
                // folder.
                string file = mip.GetFullTileName(host.Project.FileSystemLocation, tile.GetImageFilename(0, 0, 0));
                var image = TestHost.Read(file);
                Assert.Equal(16, image.BitsPerPixel);
                // Data is row-major 3×2: index i is x = i % 3, y = i / 3, e.g. i = 4 is (1, 1);
                // expected values are cast to ushort to match the 16-bit samples.
                Assert.Equal(Enumerable.Range(0, 6).Select(i => (ushort)expected(tile.Row, i % 3, i / 3)), image.Data);
                using (var helper = new ImageFileHelper(file))
                {
                    // Tag 0x10e is the TIFF ImageDescription; its text must carry a Tile element
                    // for this tile's row.
                    Assert.Contains("<Tile row=\"" + tile.Row + "\"", helper.GetTiffTag(0x10e, 0));
                }
            }
        }

        private sealed class GridCopier : ITileLayerManager
        {
            /// <summary>
            /// Grid copies the job requested, in call order.
            /// </summary>
            public List<(ITileLayer source, ITileLayer target)> Copies { get; } = new List<(ITileLayer, ITileLayer)>();
            public bool CanServe(ITileLayer tileLayer) => true;
            /// <summary>
            /// Returning true reports the copy as done.
            /// </summary>
            public bool OnCopyGrid(ITileLayer source, ITileLayer target) { Copies.Add((source, target)); return true; }
        }

        [Fact]
        public void QueuedMipJobWritesPerPixelMaximumIntoNewSelectedLayer()
        {
            // At row 0, x 0, y 0 the planes hold 1000, 1100 and 1200, so the maximum is 1200; at x
            // 1 they hold 1100, 1200 and 1000, so a different plane wins.
            var (host, source, job, events, copier) = Run(ProjectionTechnique.MAXIMUM, false, new[] { 0, 1, 2 });

            var mip = job.MipTileLayer;
            Assert.Equal(new[] { "JobCompleted", "Completed" }, events);
            Assert.Equal(JobState.Completed, job.JobState);
            Assert.Contains(mip, host.Project.GetCurrentLayerGroup().Layers);
            // The test expects MipLayerName with a " (2)" suffix.
            Assert.Equal("Tiles (2)", mip.DisplayName);
            Assert.True(mip.Visible && mip.IsGeneratedLayer);
            Assert.Equal(1, mip.Planes);
            // Exactly one grid copy, from source to the new layer; fresh adapters must compare
            // equal to the ones the copier recorded.
            Assert.Equal(new[] { (source.CreateAdapter(), mip.CreateAdapter()) }, copier.Copies);
            // The new layer ends up as the selected layer.
            Assert.Equal(mip.CreateAdapter(), host.Application.SelectionService.SelectedLayer);
            AssertTiles(host, mip, (row, x, y) => Enumerable.Range(0, 3).Max(p => Pixel(row, p, x, y)));
        }

        [Theory]
        [InlineData(ProjectionTechnique.SUM, false, new[] { 1, 2 })]
        [InlineData(ProjectionTechnique.MAXIMUM, true, new[] { 0, 1, 2 })]
        public void MipJobProjectsChosenPlanesBySumOrInverted(ProjectionTechnique technique, bool inverse, int[] planes)
        {
            var (host, _, job, events, _) = Run(technique, inverse, planes);

            Assert.Equal(new[] { "JobCompleted", "Completed" }, events);
            AssertTiles(host, job.MipTileLayer, (row, x, y) =>
            {
                // Inverse flips each value against 65535 before combining; e.g. SUM of planes 1
                // and 2 at row 0, x 0, y 0 gives 1100 + 1200 = 2300, and inverted MAXIMUM there
                // gives 65535 - 1000 = 64535.
                var values = planes.Select(p => inverse ? 65535 - Pixel(row, p, x, y) : Pixel(row, p, x, y));
                return technique == ProjectionTechnique.SUM ? values.Sum() : values.Max();
            });
        }

        [Fact]
        public void MipJobWithoutPlanesCompletesWithoutWritingTiles()
        {
            // An empty plane list still creates and adds the layer but writes no tile.
            var (host, _, job, events, _) = Run(ProjectionTechnique.MAXIMUM, false, new int[0]);

            Assert.Equal(new[] { "JobCompleted", "Completed" }, events);
            Assert.Equal(JobState.Completed, job.JobState);
            Assert.Contains(job.MipTileLayer, host.Project.GetCurrentLayerGroup().Layers);
            Assert.DoesNotContain(job.MipTileLayer.Tiles.Cast<TileData>(), tile => tile.Acquired);
        }

        [Fact]
        public void MipJobWithUnsupportedTechniqueReachesDirectorAsError()
        {
            // MinIntensity is the unsupported technique; the failure reaches the director as Error
            // followed by JobStopped.
            var (host, _, job, events, _) = Run(ProjectionTechnique.MinIntensity, false, new[] { 0, 1, 2 });

            Assert.Equal(new[] { "Error", "JobStopped" }, events);
            Assert.DoesNotContain(job.MipTileLayer.Tiles.Cast<TileData>(), tile => tile.Acquired);
            TestHost.PumpUntil(() => host.Engine<MipJobEngine>().State == JobState.Idle);
            // The short sleep after the engine reaches Idle gives the job's own state time to
            // settle before it is checked.
            Thread.Sleep(100);
            Assert.Equal(JobState.Idle, job.JobState);
        }

        [Fact]
        public void StopAfterTheFirstTileLeavesTheSecondUnwrittenAndEndsStopped()
        {
            var (_, _, job, events, _) = Run(ProjectionTechnique.MAXIMUM, false, new[] { 0, 1, 2 }, true);

            // A stopped job raises only JobStopped: no JobCompleted and no Completed.
            Assert.Equal(new[] { "JobStopped" }, events);
            Assert.Equal(JobState.Idle, job.JobState);
            // Tiles ordered by row: row 0 was written before the stop, row 1 was not.
            Assert.Equal(new[] { true, false }, job.MipTileLayer.Tiles.Cast<TileData>().OrderBy(t => t.Row).Select(t => t.Acquired));
        }
    }
}
