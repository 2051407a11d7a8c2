/*
 * Routes job engines to one of two directors: engines that use the microscope go to the
 * acquisition director, all others to the processing director.
 */
using Maps.Common.PerseusBase;
using System.Collections.Generic;

namespace Rendario.Applications.Perseus.JobDirector.Services
{
    public class AddJobEngineService : IAddJobEngineService
    {
        private readonly AcquisitionJobDirector acquisitionJobDirector;
        private readonly ProcessingJobDirector processingJobDirector;

        public AddJobEngineService(AcquisitionJobDirector acquisitionJobDirector, ProcessingJobDirector processingJobDirector)
        {
            this.acquisitionJobDirector = acquisitionJobDirector;
            this.processingJobDirector = processingJobDirector;
        }

        /// <summary>
        /// Passes each engine through AddJobEngine in sequence order; an empty sequence adds
        /// nothing.
        /// </summary>
        public void AddJobEngines(IEnumerable<IJobEngine> engines)
        {
            foreach (var engine in engines)
            {
                this.AddJobEngine(engine);
            }
        }

        public void AddJobEngine(IJobEngine jobEngine)
        {
            // RegistrationJobEngine and StitchJobEngine both report false here, so they end up
            // with the processing director.
            if (jobEngine.UsesMicroscope)
            {
                this.acquisitionJobDirector.AddJobEngine(jobEngine);
            }
            else
            {
                this.processingJobDirector.AddJobEngine(jobEngine);
            }
        }
    }
}
