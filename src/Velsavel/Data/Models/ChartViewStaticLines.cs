/*
 * A horizontal reference line at a fixed Y value, with a label and a hex colour.
 */
namespace Velsavel.Data.Models
{
	public class ChartViewStaticLine
	{
        public double Value { get; set; }
        public string Name { get; set; }
        public string Colour { get; set; }
	}
}
