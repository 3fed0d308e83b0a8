/*
 * Single-value reading whose data name is "State" and whose unit string is "1".
 */
namespace Velsavel.Data.Types
{
	public class DigitalStateData : GenericSingleValueData
	{
		public override string[] GetDataUnitsStrings ()
		{
			return new string[] {
				"1"
			};
		}

		public override string[] GetDataNameStrings ()
		{
			return new string[] {
				"State"
			};
		}
	}
}
