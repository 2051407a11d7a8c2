/*
 * Holds one tile's grid detection output, the square FOVs and the average square spacing, both set
 * only by the constructor.
 */
using System.Collections.Generic;
using Rendario.Applications.Perseus.Base.Types;

namespace Rendario.Applications.Perseus.JobDirector
{
    internal class TileGridDetectionResult
    {
        public TileGridDetectionResult(IList<FovRectangle> squareFovs, double averageSquareSpacing)
        {
            SquareFovs = squareFovs;
            AverageSquareSpacing = averageSquareSpacing;
        }

        public IList<FovRectangle> SquareFovs { get; private set; }
        public double AverageSquareSpacing { get; private set; }
    }
}
