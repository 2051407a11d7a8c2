// The host's part that joins the module, used by Program and by the tests: the application with its plug-ins,
// the two job directors with the plug-ins' job managers and engines and the module's own engines, and the
// services the host registers for them.
using System.Linq;
using Maps.Common.PerseusBase;
using Maps.Common.Services;
using Maps.Plugins.Interfaces.Services;
using Rendario.Applications.Perseus.Host;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.JobDirector;
using Rendario.Applications.Perseus.JobDirector.Services;

public class JobQueueHost
{
    public JobQueueHost()
    {
        Application = new PerseusApplication();
        Acquisition = new AcquisitionJobDirector(Application);
        Processing = new ProcessingJobDirector(Application);
        Acquisition.Initialize();
        Processing.Initialize();
        Acquisition.AddJobManagers(Application.PluginContainer.GetServices<IJobManager>());
        Processing.AddJobManagers(Application.PluginContainer.GetServices<IJobManager>());

        MapsServices.Register<ICoreStitchingNotificationService>(StitchingNotification);
        MapsServices.Register<IStitchingNotificationService>(StitchingNotification);
        var mipEngine = new MipJobEngine();
        mipEngine.Initialize(Application.PluginContainer);
        JobEngines = Application.PluginContainer.GetServices<IJobEngine>().Concat(new IJobEngine[]
        {
            new StitchJobEngine(Application.StitchManager, StitchingNotification),
            new RegistrationJobEngine(Application.StitchManager, Application.ProjectService),
            mipEngine,
            new MipJobEnginePyramid(Application),
            new DeepFocusJobEngine(),
            new GridDetectionJobEngine(Application.ProjectService, Application.GridDetectionService),
            new HolderFiducialAcquireJobEngine(Application, Application.Services)
        }).ToArray();
        Engines = new AddJobEngineService(Acquisition, Processing);
        Engines.AddJobEngines(JobEngines);
        MapsServices.Register<IAddJobEngineService>(Engines);
        Busy = new JobQueueIsBusyService(new IJobDirector[] { Acquisition, Processing });
        MapsServices.Register<IJobQueueIsBusyService>(Busy);
    }

    public PerseusApplication Application { get; }
    public AcquisitionJobDirector Acquisition { get; }
    public ProcessingJobDirector Processing { get; }
    public StitchingNotificationService StitchingNotification { get; } = new StitchingNotificationService();

    /// <summary>The plug-ins' engines and the module's, as handed to the directors.</summary>
    public IJobEngine[] JobEngines { get; }
    public AddJobEngineService Engines { get; }
    public JobQueueIsBusyService Busy { get; }
}
