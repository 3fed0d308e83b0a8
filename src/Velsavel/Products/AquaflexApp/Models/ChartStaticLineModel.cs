/*
 * Holds a fixed-value chart line with its name and colour.
 */
namespace Velsavel.Products.AquaflexApp.Models
{
    public class ChartStaticLineModel
    {
        public double Value { get; set; }
        public string Name { get; set; }
        public string Colour { get; set; }
    }
}
