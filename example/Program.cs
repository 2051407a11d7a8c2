// The host's part: creates the application, the two job directors and their engines the way Perseus
// does, opens a project with a small tile layer, queues a stitch job and prints what the director reports.
using System;
using System.IO;
using System.Threading;
using System.Windows.Threading;
using Maps.Common.PerseusBase;
using Maps.Common.Services;
using Maps.Plugins.Data;
using Maps.Plugins.Interfaces.Services;
using Rendario.Applications.Perseus.Host;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.JobDirector;
using Rendario.Applications.Perseus.JobDirector.Services;
using Rendario.Applications.Perseus.Project;
using Rendario.Imaging;
using Rendario.Imaging.IO;
using Rendario.Types;

internal static class Program
{
    private static int Main()
    {
        var application = new PerseusApplication();
        var acquisitionDirector = new AcquisitionJobDirector(application);
        var processingDirector = new ProcessingJobDirector(application);
        acquisitionDirector.Initialize();
        processingDirector.Initialize();
        acquisitionDirector.AddJobManagers(application.PluginContainer.GetServices<IJobManager>());
        processingDirector.AddJobManagers(application.PluginContainer.GetServices<IJobManager>());

        var stitchingNotification = new StitchingNotificationService();
        MapsServices.Register<ICoreStitchingNotificationService>(stitchingNotification);
        MapsServices.Register<IStitchingNotificationService>(stitchingNotification);
        var mipEngine = new MipJobEngine();
        mipEngine.Initialize(application.PluginContainer);
        var engines = new AddJobEngineService(acquisitionDirector, processingDirector);
        engines.AddJobEngines(new IJobEngine[]
        {
            new StitchJobEngine(application.StitchManager, stitchingNotification),
            new RegistrationJobEngine(application.StitchManager, application.ProjectService),
            mipEngine,
            new MipJobEnginePyramid(application),
            new DeepFocusJobEngine(),
            new GridDetectionJobEngine(application.ProjectService, application.GridDetectionService),
            new HolderFiducialAcquireJobEngine(application, application.Services)
        });
        MapsServices.Register<IAddJobEngineService>(engines);
        MapsServices.Register<IJobQueueIsBusyService>(new JobQueueIsBusyService(new IJobDirector[] { acquisitionDirector, processingDirector }));

        var project = new PerseusProject(Path.Combine(Path.GetTempPath(), "perseus-example-" + Guid.NewGuid().ToString("N")));
        application.ProjectService.Open(project);
        var tileLayer = new TileLayer("Sample", 2, 2) { OverlapHorizontal = new Percentage(10), OverlapVertical = new Percentage(10) };
        foreach (TileData tile in tileLayer.Tiles)
        {
            var image = new RawImage(32, 32, 8);
            for (int i = 0; i < image.Data.Length; i++)
            {
                image.Data[i] = (ushort)(60 * tile.Row + 30 * tile.Column + i % 32);
            }
            string name = application.ImageDataService.GetTileFilename(tile.Row, tile.Column, 0, 0, 0, null);
            TiffFileWriter.Write(tileLayer.GetFullTileName(project.FileSystemLocation, name), image);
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

        while (!finished || processingDirector.State != JobState.Idle)
        {
            var frame = new DispatcherFrame();
            Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => frame.Continue = false));
            Dispatcher.PushFrame(frame);
            Thread.Sleep(10);
        }
        Console.WriteLine($"Director: {processingDirector.State}");
        return 0;
    }
}
