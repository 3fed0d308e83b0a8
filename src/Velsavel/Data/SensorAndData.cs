/*
 * Pairs a SensorProfile with a list of ISensorData items; it holds no logic.
 */
using Velsavel.Data.Types;
using System.Collections.Generic;

namespace Velsavel.Data
{
	public class SensorAndData
	{
		public SensorProfile Profile { get; set; }
		public List<ISensorData> Data { get; set; }
	}
}
