/*
 * Single-value reading whose data name is "Percent" and whose one column uses the unit "%".
 */
namespace Velsavel.Data.Types
{
	public class PercentData : GenericSingleValueData
	{
		public override string[] GetDataUnitsStrings ()
		{
			return new string[] {
				"%"
			};
		}

		public override string[] GetDataNameStrings ()
		{
			return new string[] {
				"Percent"
			};
		}

	}
}
