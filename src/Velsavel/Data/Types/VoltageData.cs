/*
 * Single-value reading whose data name is "Voltage" and whose one column uses the unit "V".
 */
namespace Velsavel.Data.Types
{
	public class VoltageData : GenericSingleValueData
	{
		public override string[] GetDataUnitsStrings ()
		{
			return new string[] {
				"V"
			};
		}

		public override string[] GetDataNameStrings ()
		{
			return new string[] {
				"Voltage"
			};
		}

	}
}
