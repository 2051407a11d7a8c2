/*
 * Tests grid detection of dark squares on tile layers in two ways: the queued GridDetectionJob end
 * to end through the processing director, and GridDetectionHelper's overlap merging and filtering
 * called directly. GridLayer builds a 1×2 layer of 200×100 px tiles cut from one global image with
 * a 180 px horizontal step. This matches 200 µm × 100 µm fields with 10 % overlap, so one pixel is
 * one micrometre and positions read back in metres × 1e6 are global pixel coordinates. Record
 * turns director events into strings whose sequence each test compares. Square and Microns build
 * rectangles and lengths from micrometres.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Maps.Common.PerseusBase;
using Maps.Plugins.DataTypes;
using Rendario.Applications.Perseus.JobDirector;
using Rendario.Applications.Perseus.JobDirector.Helpers;
using Rendario.Applications.Perseus.Project;
using Rendario.Types;
using Xunit;
using FovRectangle = Rendario.Applications.Perseus.Base.Types.FovRectangle;

namespace JobQueue.Tests
{
    /// <summary>
    /// In Grid, squares start at x = 5 + 30k up to 365, giving 13 columns with centres at 10 + 30k.
    /// Rows have y centres 10, 40 and 70. The seventh column, centred at 190, falls inside both
    /// tiles, because tile 1 starts at global x = 180.
    /// </summary>
    public class GridDetectionJobTests
    {
        /// <summary>The global image: 10 px dark squares at a 30 px pitch from (5, 5), three rows; the column at x=185 lies in both tiles' overlap.</summary>
        private static int Grid(int x, int y) => x >= 5 && y >= 5 && y < 95 && (x - 5) % 30 < 10 && (y - 5) % 30 < 10 ? 20 : 200;

        [Fact]
        public void QueuedGridDetectionJobFindsEachDrawnSquareOnceAndCompletes()
        {
            var (host, layer, _) = GridLayer(Grid);
            var events = Record(host);
            var job = new GridDetectionJob { DisplayName = "grid", TileLayer = layer };

            host.Processing.QueueJob(job);
            TestHost.PumpUntil(() => events.Contains("Completed"));

            Assert.Equal(new[] { "JobCompleted", "Completed" }, events);
            Assert.Equal(JobState.Completed, job.JobState);
            var squares = host.Application.GridDetectionService.GetSquares(layer.Guid);
            // 13 columns × 3 rows = 39 squares. The overlap column must appear once, so the sorted
            // centres match exactly.
            var drawn = from col in Enumerable.Range(0, 13) from row in Enumerable.Range(0, 3) select (10 + 30 * col, 10 + 30 * row);
            Assert.Equal(drawn.OrderBy(p => p), squares.Select(s => ((int)Math.Round(s.X.Meters * 1e6), (int)Math.Round(s.Y.Meters * 1e6))).OrderBy(p => p));
            // Rounding to six decimals after scaling absorbs floating error from the metre
            // conversion.
            Assert.All(squares, s => Assert.Equal((10.0, 10.0), (Math.Round(s.Width.Meters * 1e6, 6), Math.Round(s.Height.Meters * 1e6, 6))));
        }

        [Fact]
        public void LayerWithoutSquaresCompletesWithTheNoGridWarning()
        {
            var (host, layer, _) = GridLayer((x, y) => 200);
            var events = Record(host);
            var job = new GridDetectionJob { DisplayName = "grid", TileLayer = layer };

            host.Processing.QueueJob(job);
            TestHost.PumpUntil(() => events.Contains("Completed"));

            // On a blank layer the warning comes first, and the job still ends Completed.
            Assert.StartsWith("Warning No grid found.", events.First());
            Assert.Equal(new[] { "JobCompleted", "Completed" }, events.Skip(1));
            Assert.Equal(JobState.Completed, job.JobState);
            Assert.Empty(host.Application.GridDetectionService.GetSquares(layer.Guid));
        }

        [Fact]
        public void AcquiredTileWithoutItsFileStopsTheJobWithAnError()
        {
            var (host, layer, engine) = GridLayer(Grid);
            // Tiles[1, 0] is column 1, row 0, the second tile (the index order is column then
            // row). The Error entry names the root exception type, here FileNotFoundException.
            File.Delete(layer.GetFullTileName(host.Project.FileSystemLocation, layer.Tiles[1, 0].GetImageFilename(0, 0, 0)));
            var events = Record(host);

            host.Processing.QueueJob(new GridDetectionJob { DisplayName = "grid", TileLayer = layer });
            TestHost.PumpUntil(() => events.Contains("JobStopped") && engine.State == JobState.Idle);

            Assert.Equal(new[] { "Error FileNotFoundException", "JobStopped" }, events);
            Assert.Equal(JobState.Idle, host.Processing.State);
        }

        [Fact]
        public void ChannelIndexPastTheLayersChannelsStopsTheJobWithAnError()
        {
            var (host, layer, _) = GridLayer(Grid);
            var events = Record(host);

            // Channel 1 lies past the layer's channels, which ends in an IndexOutOfRangeException
            // at the root.
            host.Processing.QueueJob(new GridDetectionJob { DisplayName = "grid", TileLayer = layer, DetectionChannelIndex = 1 });
            TestHost.PumpUntil(() => events.Contains("JobStopped"));

            Assert.Equal(new[] { "Error IndexOutOfRangeException", "JobStopped" }, events);
        }

        [Fact]
        public void StopWhileEarlierSquaresAreClearedEndsStoppedAndLeavesTheJobStartable()
        {
            var (host, layer, _) = GridLayer(Grid);
            // Seeds one earlier square that the job removes before detecting again.
            host.Application.GridDetectionService.AddSquaresDetectedOnLayer(layer.Guid, new[] { Square(10, 10, 10, 10) });
            var events = Record(host);
            // Calls Stop as soon as the job reports removing earlier squares. The layer ends with
            // no squares: the seeded one is gone and no new ones are added.
            host.Processing.CurrentActivityDescriptionChanged += (o, e) =>
            {
                if (host.Processing.CurrentActivityDescription?.StartsWith("Removed") == true)
                {
                    host.Processing.Stop();
                }
            };
            var job = new GridDetectionJob { DisplayName = "grid", TileLayer = layer };

            host.Processing.QueueJob(job);
            TestHost.PumpUntil(() => events.Contains("JobStopped"));
            // The sleep and one extra pump round let late events and state changes arrive before
            // the asserts.
            Thread.Sleep(100);
            int rounds = 0;
            TestHost.PumpUntil(() => rounds++ > 0);

            Assert.Equal(new[] { "JobStopped" }, events);
            // The job returns to Idle rather than Completed, so it can be queued again.
            Assert.Equal(JobState.Idle, job.JobState);
            Assert.Equal(JobState.Idle, host.Processing.State);
            Assert.Empty(host.Application.GridDetectionService.GetSquares(layer.Guid));
        }

        [Theory]
        [InlineData(188, 10, 189, 10, 0)] // alike, farther from its tile's centre: averaged into the first tile's square
        [InlineData(192, 10, 192, 10, 1)] // closer to its tile's centre: replaces it
        [InlineData(188, 13, 188, 13, 1)] // over 1.5 times the surface, though farther: replaces it
        [InlineData(192, 8, 191, 9, 0)] // under 1/1.5 of the surface, though closer: averaged
        [InlineData(170, 10, 190, 10, 0)] // centre outside the second tile: ignored
        public void SquareSeenInTheOverlapIsKeptOnce(double candidateX, double size, double expectedX, double expectedSize, int expectedColumn)
        {
            // Tile 0 spans 0–200 µm with its centre at 100, and tile 1 spans 180–380 with its
            // centre at 280. The first square at 190 is 90 µm from both centres. A candidate at
            // 188 is 92 from 280, so it is farther and is averaged to 189. A candidate at 192 is
            // 88 away, so it is closer and replaces the first square. Size 13 gives 169/100 = 1.69
            // > 1.5, so it replaces. Size 8 gives 64/100 = 0.64 < 1/1.5, so it averages to x 191
            // and size 9. A candidate at 170 lies outside tile 1.
            var layer = new TileLayer("L", 1, 2) { TileHfw = Microns(200), TileVfw = Microns(100), OverlapHorizontal = new Percentage(10) };
            var found = new Dictionary<TileData, List<FovRectangle>>();

            // Coordinates are global micrometres; 30e-6 is the grid pitch in metres passed with
            // each tile's result.
            GridDetectionHelper.PopulateSquaresWithOverlap(layer, 0, 0, new TileGridDetectionResult(new[] { Square(190, 50, 10, 10) }, 30e-6), found);
            GridDetectionHelper.PopulateSquaresWithOverlap(layer, 0, 1, new TileGridDetectionResult(new[] { Square(candidateX, 50, size, size) }, 30e-6), found);

            var kept = Assert.Single(found.SelectMany(tile => tile.Value));
            // The kept square must sit only in the expected column's list, not in both.
            Assert.Same(kept, Assert.Single(found[layer.Tiles[expectedColumn, 0]]));
            Assert.Equal(expectedX, kept.X.Meters * 1e6, 6);
            Assert.Equal(expectedSize, kept.Width.Meters * 1e6, 6);
            Assert.Equal(expectedSize, kept.Height.Meters * 1e6, 6);
        }

        [Theory]
        [InlineData(9, 0, 0.5, 10, 10, 8)] // rotated away from the median: dropped
        [InlineData(9, 0, 0, 20, 5, 8)] // not square: dropped
        [InlineData(9, 0, 0, 4, 25, 8)] // a bar taller than wide, of the median surface: dropped
        [InlineData(9, 0, 0, 15, 15, 8)] // surface too large, in a corner without four neighbours: dropped
        [InlineData(9, 4, 0, 15, 15, 9)] // surface too large amid four neighbours: resized to the median, centred among them
        [InlineData(4, 0, 0.5, 10, 10, 0)] // three left after filtering: the tile's squares are cleared
        [InlineData(3, -1, 0, 10, 10, 0)] // fewer than four found: cleared
        public void FilterKeepsOnlyRegularSquaresOfTilesWithAtLeastFour(int count, int odd, double rotation, double width, double height, int expected)
        {
            var layer = new TileLayer("L", 1, 1);
            // Squares lie on a 3-wide grid at a 30 µm pitch. The square at index odd is moved 3 µm
            // right and given its own size and rotation; odd = -1 leaves all squares regular.
            var squares = Enumerable.Range(0, count).Select(i => i == odd
                ? Square(30 * (i % 3) + 3, 30 * (i / 3), width, height, rotation)
                : Square(30 * (i % 3), 30 * (i / 3), 10, 10)).ToList();
            var found = new Dictionary<TileData, List<FovRectangle>> { { layer.Tiles[0, 0], squares } };

            // The median surface is 100 µm², so 15 × 15 = 225 µm² counts as too large. At index 4
            // the odd square sits at (33, 30) with neighbours at (0, 30), (60, 30), (30, 0) and
            // (30, 60). It is resized to 10 × 10 and moved to (30, 30), which is why every kept x
            // is a multiple of 30.
            GridDetectionHelper.Filter(found, 30e-6);

            Assert.Equal(expected, found[layer.Tiles[0, 0]].Count);
            Assert.All(found[layer.Tiles[0, 0]], s =>
            {
                Assert.Equal((10.0, 10.0, 0.0), (Math.Round(s.Width.Meters * 1e6, 6), Math.Round(s.Height.Meters * 1e6, 6), s.RotationAngle.Radians));
                Assert.Equal(0, Math.Round(s.X.Meters * 1e6, 6) % 30);
            });
        }

        [Fact]
        public void FilterTakesRotationsOfEitherSignOrAQuarterTurnApartAsAlike()
        {
            var layer = new TileLayer("L", 1, 1);
            var rotations = new[] { 0.05, -0.05, Math.PI / 2 };
            // Rows rotated by 0.05, -0.05 and π/2 radians differ only in sign or by a quarter
            // turn, so all nine squares survive.
            var squares = Enumerable.Range(0, 9).Select(i => Square(30 * (i % 3), 30 * (i / 3), 10, 10, rotations[i / 3])).ToList();
            var found = new Dictionary<TileData, List<FovRectangle>> { { layer.Tiles[0, 0], squares } };

            GridDetectionHelper.Filter(found, 30e-6);

            Assert.Equal(9, found[layer.Tiles[0, 0]].Count);
        }

        [Fact]
        public void FilterDropsAnOutlierWithoutFourNeighboursFromItsTile()
        {
            var layer = new TileLayer("L", 1, 2);
            // Taken over all nine squares, the median surface is 100 µm². Tile 1's four 225 µm²
            // squares, 100 µm apart, have no neighbours at the 30 µm pitch, so all are dropped and
            // tile 1 is left empty, while tile 0 keeps its five.
            var found = new Dictionary<TileData, List<FovRectangle>>
            {
                { layer.Tiles[0, 0], Enumerable.Range(0, 5).Select(i => Square(30 * i, 0, 10, 10)).ToList() },
                { layer.Tiles[1, 0], Enumerable.Range(0, 4).Select(i => Square(1000 + 100 * i, 0, 15, 15)).ToList() }
            };

            GridDetectionHelper.Filter(found, 30e-6);

            Assert.Equal(5, found[layer.Tiles[0, 0]].Count);
            Assert.Empty(found[layer.Tiles[1, 0]]);
        }

        private static (TestHost, TileLayer, GridDetectionJobEngine) GridLayer(Func<int, int, int> global)
        {
            var host = new TestHost();
            var engine = host.Engine<GridDetectionJobEngine>();
            // Tile col reads the global image shifted by 180·col pixels, matching the 10 % overlap
            // set below.
            var layer = host.AddTileLayer(1, 2, (row, col, plane, channel) => TestHost.Image(200, 100, (x, y) => global(x + 180 * col, y)));
            layer.TileHfw = Microns(200);
            layer.TileVfw = Microns(100);
            layer.OverlapHorizontal = new Percentage(10);
            return (host, layer, engine);
        }

        private static ConcurrentQueue<string> Record(TestHost host)
        {
            var events = new ConcurrentQueue<string>();
            host.Processing.JobCompleted += (o, e) => events.Enqueue("JobCompleted");
            host.Processing.JobStopped += (o, e) => events.Enqueue("JobStopped");
            host.Processing.Completed += (o, e) => events.Enqueue("Completed");
            host.Processing.Warning += (o, e) => events.Enqueue("Warning " + e.Warning);
            // Reporting the root exception's type name makes wrapped exceptions compare by their
            // underlying cause.
            host.Processing.Error += (o, e) => events.Enqueue("Error " + e.GetException().GetBaseException().GetType().Name);
            return events;
        }

        private static Length Microns(double value) => new Length(value * 1e-6, LinearUnit.Meters);

        /// <summary>
        /// Takes micrometres, stores metres, and treats rotation as radians.
        /// </summary>
        private static FovRectangle Square(double x, double y, double width, double height, double rotation = 0) => new FovRectangle
        {
            X = new LengthValue(x * 1e-6),
            Y = new LengthValue(y * 1e-6),
            Width = new LengthValue(width * 1e-6),
            Height = new LengthValue(height * 1e-6),
            RotationAngle = new AngleValue(rotation)
        };
    }
}
