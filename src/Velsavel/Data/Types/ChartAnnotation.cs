/*
 * Stores a text note pinned to a chart or a sensor series at a data index, an integer timestamp
 * and a vertical position, with id and audit fields from the management table base.
 */
using ServiceStack.DataAnnotations;

namespace Velsavel.Data.Types
{
    public class ChartAnnotation : ManagementTableBase
    {
        [References(typeof(ChartProfile))]
        public int? ChartId { get; set; }

        [References(typeof(SensorProfile))]
        public int? SensorId { get; set; }

        public int DataIndex { get; set; }
        public int Timestamp { get; set; }
        public double YPosition { get; set; }

        public string Content { get; set; }
    }
}
