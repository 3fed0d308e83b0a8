/*
 * One chart trace: its label, 1-based Y axis number, hex colour and points, with Data created
 * empty up front.
 */
using System.Collections.Generic;

namespace Velsavel.Data.Models
{
	public class ChartViewSensor
	{
        public ChartViewSensor()
        {
            this.Data = new List<ChartViewDataPoint>();
        }
        public string Name { get; set; }
        public int Axis { get; set; }
		public string Color { get; set; }
        public List<ChartViewDataPoint> Data { get; set; }   
	}
}
