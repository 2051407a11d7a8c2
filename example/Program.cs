// The host's start: joins the module as Perseus does (JobQueueHost), opens a project with a small tile layer,
// queues a stitch job and prints what the director reports.
using System;
using System.IO;
using System.Threading;
using System.Windows.Threading;
using Maps.Common.PerseusBase;
using Maps.Plugins.Data;
using Rendario.Applications.Perseus.Project;
using Rendario.Imaging;
using Rendario.Imaging.IO;
using Rendario.Types;

/// <summary>
/// Builds the host, opens a temporary project holding a 2×2 tile layer of generated 32×32 images
/// written as TIFF files, queues one stitch job on the processing director, and prints the
/// director's events. The stitched-tile-set handler reads the resulting TIFF back to report its
/// size. Main keeps pumping this thread's dispatcher until Completed has fired and the director
/// reports Idle, then returns 0.
/// </summary>
internal static class Program
{
    private static int Main()
    {
        var host = new JobQueueHost();
        var application = host.Application;
        var processingDirector = host.Processing;
        var stitchingNotification = host.StitchingNotification;

        // A fresh GUID in the folder name keeps each run's project apart.
        var project = new PerseusProject(Path.Combine(Path.GetTempPath(), "perseus-example-" + Guid.NewGuid().ToString("N")));
        application.ProjectService.Open(project);
        var tileLayer = new TileLayer("Sample", 2, 2) { OverlapHorizontal = new Percentage(10), OverlapVertical = new Percentage(10) };
        foreach (TileData tile in tileLayer.Tiles)
        {
            var image = new RawImage(32, 32, 8);
            for (int i = 0; i < image.Data.Length; i++)
            {
                // Each pixel is 60 per row plus 30 per column plus i % 32, so tile row 1, column 1
                // at i = 5 gets 60 + 30 + 5 = 95, and the largest value is 60 + 30 + 31 = 121.
                image.Data[i] = (ushort)(60 * tile.Row + 30 * tile.Column + i % 32);
            }
            string name = application.ImageDataService.GetTileFilename(tile.Row, tile.Column, 0, 0, 0, null);
            TiffFileWriter.Write(tileLayer.GetFullTileName(project.FileSystemLocation, name), image);
            // The tile stores the short name from the service, while the file is written under the
            // full path built from the project location.
            tile.SetImageFilename(0, 0, 0, name);
            tile.Acquired = true;
        }
        project.GetCurrentLayerGroup().Layers.Add(tileLayer);

        processingDirector.JobStarted += (o, e) => Console.WriteLine($"JobStarted: {e.Job.DisplayName}");
        processingDirector.ProgressChanged += (o, e) => Console.WriteLine($"Progress: {processingDirector.Progress:P0}");
        processingDirector.CurrentActivityDescriptionChanged += (o, e) => Console.WriteLine($"Activity: {processingDirector.CurrentActivityDescription}");
        processingDirector.JobCompleted += (o, e) => Console.WriteLine($"JobCompleted: {e.Job.DisplayName} ({((Job)e.Job).JobState})");
        processingDirector.JobStopped += (o, e) => Console.WriteLine($"JobStopped: {e.Job?.DisplayName}");
        processingDirector.Error += (o, e) => Console.WriteLine($"Error: {e.GetException().Message}");
        stitchingNotification.OnTileSetStitched += (o, e) =>
        {
            // The event gives an adapter, so it is unwrapped to reach FullPath.
            var stitched = (ImageLayer)((ImageLayerAdapter)e.ImageLayer).Layer;
            using (var reader = new TiffFileReader(stitched.FullPath))
            using (var image = reader.Read())
            {
                Console.WriteLine($"Stitched layer: {e.TileLayer.DisplayName} -> {stitched.DisplayName}, {e.TargetFileName}, {image.Width}x{image.Height} pixels");
            }
        };

        var finished = false;
        processingDirector.Completed += (o, e) => finished = true;
        processingDirector.QueueJob(new StitchJob { DisplayName = "Stitch Sample", TileLayer = tileLayer, TargetFilename = Path.Combine("Stitched", "Sample.tif") });

        // Both conditions matter: Completed may fire before State returns to Idle.
        while (!finished || processingDirector.State != JobState.Idle)
        {
            var frame = new DispatcherFrame();
            // The Background-priority callback ends the frame only after higher-priority queued
            // work has run, so events marshalled to this thread get delivered.
            Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => frame.Continue = false));
            Dispatcher.PushFrame(frame);
            Thread.Sleep(10);
        }
        Console.WriteLine($"Director: {processingDirector.State}");
        return 0;
    }
}
