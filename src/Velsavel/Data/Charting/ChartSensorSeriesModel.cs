/*
 * Adds to the shared series fields the source sensor profile, set only by the constructor, and a
 * point list replaced whole by SetDataPoints. Points is null until SetDataPoints is called, and
 * neither change calls Notify.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using Velsavel.Data.Types;

namespace Velsavel.Data.Charting
{
    public class ChartSensorSeriesModel : ChartSeriesModel, IChartSeriesModel
    {
        private SensorProfile _sensorProfile { get; set; }

        private List<ChartDataPoint> _points { get; set; }

        public SensorProfile SensorProfile
        {
            get
            {
                return _sensorProfile;
            }
        }

        public List<ChartDataPoint> Points
        {
            get
            {
                return _points;
            }
        }

        public ChartSensorSeriesModel() { }

        public ChartSensorSeriesModel(SensorProfile profile)
        {
            _sensorProfile = profile;
        }

        public void SetDataPoints(List<ChartDataPoint> points)
        {
            _points = points;
        }
    }
}
