/*
 * Bundles a job, a message and a bool-returning callback into one tuple and exposes the three
 * items under readable names.
 */
using Maps.Common.PerseusBase;
using System;

namespace Rendario.Applications.Perseus.JobDirector
{
    public class JobError : Tuple<IJob, string, Func<bool>>
    {
        public JobError(IJob job, string message, Func<bool> action) : base(job, message, action)
        {
        }

        public IJob Job => Item1;
        public string Message => Item2;
        public Func<bool> Action => Item3;
    }
}
