/*
 * Defines sensor test data as a UID paired with a list of byte blocks.
 */
using Velsavel.Data;
using System.Collections.Generic;

namespace Velsavel.Products.SI95
{
	public interface IAfSensorTestData
	{
		List<byte[]> Blocks { get; }
		string UID { get; }
	}
}
