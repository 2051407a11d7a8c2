using Maps.Common.PerseusBase;
using System;

namespace Rendario.Applications.Perseus.JobDirector
{
    public class JobError : Tuple<IJob, string, Func<bool>>
    {
        public JobError(IJob item1, string item2, Func<bool> item3) : base(item1, item2, item3)
        {
        }

        public IJob Job => Item1;
        public string Message => Item2;
        public Func<bool> Action => Item3;
    }
}
