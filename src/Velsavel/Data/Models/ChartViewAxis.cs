/*
 * One Y axis of a chart: its value range, unit string and display label.
 */
namespace Velsavel.Data.Models
{
	public class ChartViewAxis
	{
        public double Min { get; set; }
        public double Max { get; set; }
        public string Unit { get; set; }
        public string Name { get; set; }
	}
}
