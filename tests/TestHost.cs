using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Threading;
using Maps.Common.PerseusBase;
using Rendario.Applications.Perseus.Host;
using Rendario.Applications.Perseus.Project;
using Rendario.Imaging;
using Rendario.Imaging.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JobQueue.Tests
{
    /// <summary>The host as the example joins it, with a project in a temporary folder.</summary>
    internal sealed class TestHost : JobQueueHost
    {
        public TestHost()
        {
            // A fresh GUID folder for each host keeps the tile and output files of separate tests
            // apart.
            Project = new PerseusProject(Path.Combine(Path.GetTempPath(), "jobqueue-tests", Guid.NewGuid().ToString("N")));
            Application.ProjectService.Open(Project);
        }

        public PerseusProject Project { get; }

        /// <summary>
        /// Single throws unless exactly one engine of that type is registered.
        /// </summary>
        public T Engine<T>() => JobEngines.OfType<T>().Single();

        /// <summary>Has the processing director stop its job as soon as the job reports progress.</summary>
        public void StopProcessingAtFirstProgress() => Processing.ProgressChanged += (o, e) =>
        {
            // CanStop keeps the later progress reports from calling Stop again.
            if (Processing.Progress > 0 && Processing.CanStop)
            {
                Processing.Stop();
            }
        };

        /// <summary>A tile layer of the host's tile acquisition plug-in, no tile acquired, added to the project (the open one by default): the acquisition director queues its job.</summary>
        public TileLayer AddAcquisitionLayer(string name = "L", int columns = 1, PerseusProject project = null)
        {
            var layer = new TileLayer(name, 1, columns) { PluginGuid = Application.TileAcquisition.PluginGuid };
            (project ?? Project).GetCurrentLayerGroup().Layers.Add(layer);
            return layer;
        }

        /// <summary>
        /// The cast throws if the director returns a job of another type for this layer.
        /// </summary>
        public TileAcquisitionJob JobOf(TileLayer layer) => (TileAcquisitionJob)Acquisition.GetJobFromLayer<IAcquisitionJob>(layer.Guid, true);

        /// <summary>A tile layer whose tiles are TIFF files made by <paramref name="image"/>(row, column, plane, channel), added to the project.</summary>
        public TileLayer AddTileLayer(int rows, int columns, Func<int, int, int, int, RawImage> image, int planes = 1, int channels = 1, string name = "Tiles")
        {
            var layer = new TileLayer(name, rows, columns, planes, channels);
            foreach (TileData tile in layer.Tiles)
            {
                for (int plane = 0; plane < planes; plane++)
                {
                    for (int channel = 0; channel < channels; channel++)
                    {
                        // The file name comes from the image data service, so tiles are named the
                        // way the application names them.
                        string file = Application.ImageDataService.GetTileFilename(tile.Row, tile.Column, plane, channel, 0, null);
                        TiffFileWriter.Write(layer.GetFullTileName(Project.FileSystemLocation, file), image(tile.Row, tile.Column, plane, channel), "<Tile row=\"" + tile.Row + "\"/>");
                        // SetImageFilename takes channel before plane, the reverse of the plane,
                        // channel order passed to GetTileFilename above.
                        tile.SetImageFilename(channel, plane, 0, file);
                    }
                }
                // Every tile starts out acquired. Tests that need missing data set Acquired back
                // to false.
                tile.Acquired = true;
            }
            Project.GetCurrentLayerGroup().Layers.Add(layer);
            return layer;
        }

        public static RawImage Image(int width, int height, Func<int, int, int> pixel, int bits = 8)
        {
            var image = new RawImage(width, height, bits);
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    // Pixels are stored as ushort whatever the bit depth.
                    image[x, y] = (ushort)pixel(x, y);
                }
            }
            return image;
        }

        public static RawImage Read(string path)
        {
            using (var reader = new TiffFileReader(path))
            {
                return reader.Read();
            }
        }

        /// <summary>Runs this thread's dispatcher, as the host's UI thread does, until the condition holds.</summary>
        public static void PumpUntil(Func<bool> condition, int timeoutMilliseconds = 20000)
        {
            var watch = Stopwatch.StartNew();
            // The condition is checked before the first pump, so one that already holds returns at
            // once.
            while (!condition())
            {
                // Failing here ends the test instead of letting it hang when the condition never
                // holds.
                Assert.True(watch.ElapsedMilliseconds < timeoutMilliseconds, "timed out");
                var frame = new DispatcherFrame();
                // A Background-priority callback runs after the dispatcher work queued at higher
                // priorities, so PushFrame returns once that work has run.
                Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => frame.Continue = false));
                Dispatcher.PushFrame(frame);
                // The short sleep gives worker threads time between pumps.
                Thread.Sleep(5);
            }
        }
    }
}
