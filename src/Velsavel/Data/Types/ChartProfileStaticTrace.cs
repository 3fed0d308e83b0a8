/*
 * Plain record for a fixed horizontal chart line: name, Y value, size and colour.
 */
namespace Velsavel.Data.Types
{
	public class ChartProfileStaticTrace : ModelBase
	{
		public string Name { get; set; }

		public double YValue { get; set; }

		public double Size { get; set; }

		public string Colour { get; set; }
	}
}
