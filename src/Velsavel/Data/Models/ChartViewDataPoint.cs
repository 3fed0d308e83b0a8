/*
 * A chart point that keeps time and value in a two-slot array. Enumerating it yields time and then
 * value, so code that treats it as a sequence sees a two-element [time, value] pair.
 */
using System.Collections;
using System.Collections.Generic;

namespace Velsavel.Data.Models
{
    public class ChartViewDataPoint : IEnumerable<double>, IEnumerable
    {
        double[] points;

        public ChartViewDataPoint() {
            points = new double[2];
        }

        public double time { get { return points[0]; } set { points[0] = value; } }
        public double value { get { return points[1]; } set { points[1] = value; } }

        IEnumerator IEnumerable.GetEnumerator() {
            foreach (double v in points) {
                yield return v;
            }
        }
        IEnumerator<double> IEnumerable<double>.GetEnumerator()
        {
            foreach (double v in points)
            {
                yield return v;
            }
        }

    }
}
