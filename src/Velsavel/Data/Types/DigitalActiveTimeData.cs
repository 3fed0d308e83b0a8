/*
 * Single-value reading whose data name is "State Time" and whose one column is measured in "s".
 */
namespace Velsavel.Data.Types
{
	public class DigitalActiveTimeData : GenericSingleValueData
	{
		public override string[] GetDataUnitsStrings ()
		{
			return new string[] {
				"s"
			};
		}

		public override string[] GetDataNameStrings ()
		{
			return new string[] {
				"State Time"
			};
		}
	}
}
