/*
 * Single-value reading whose data name is "Analog" and whose one column has the unit "counts".
 */
namespace Velsavel.Data.Types
{
	public class AnalogData : GenericSingleValueData
	{
		public override string[] GetDataUnitsStrings ()
		{
			return new string[] {
                "counts"
			};
		}

		public override string[] GetDataNameStrings ()
		{
			return new string[] {
				"Analog"
			};
		}

	}
}
