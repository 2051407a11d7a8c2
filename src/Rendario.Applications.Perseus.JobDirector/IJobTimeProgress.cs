/*
 * Extends IJobTime with members that start, update and pause job progress, switch remaining-time
 * estimation and reset that estimate.
 */
using Maps.Common.PerseusBase;

namespace Rendario.Applications.Perseus.JobDirector
{
    public interface IJobTimeProgress : IJobTime
    {
        bool IsRemainingTimeEstimationEnabled { get; set; }

        bool Pending { get; }

        void StartProgress();

        void UpdateProgress(double progress);
                
        void PauseProgress();

        void ResetRemainingTime();
    }
}
