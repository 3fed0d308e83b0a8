/*
 * Series drawn at a fixed Y position: YValue is where it sits and Size its height, which
 * ChartModel sets to 0 for a single limit line and to High − Low for a band. Setters call Notify.
 */
using Velsavel.Data.Types;

namespace Velsavel.Data.Charting
{
    public class ChartStaticSeriesModel : ChartSeriesModel, IChartSeriesModel
    {
        private double _size { get; set; }

        private double _yvalue { get; set; }

        public double Size
        {
            get
            {
                return _size;
            }
            set
            {
                _size = value;
                Notify("Size");
            }
        }
        public double YValue
        {
            get
            {
                return _yvalue;
            }
            set
            {
                _yvalue = value;
                Notify("YValue");
            }
        }
    }
}
