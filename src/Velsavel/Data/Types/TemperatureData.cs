/*
 * Single-value temperature reading whose unit label and formatted text both take the shared
 * default converter's TemperatureUnit, so the two always agree.
 */
using System;

namespace Velsavel.Data.Types
{
	public class TemperatureData : GenericSingleValueData
	{
		public string TemperatureToString(bool allowErrorMessage = false)
		{
			// Converts the raw Value, rounds it to one decimal place and appends the unit;
			// allowErrorMessage is not used.
			return string.Format ("{0}{1}", Math.Round(ValueUnitConverters.Default.TemperatureConvert (Value), 1), ValueUnitConverters.Default.TemperatureUnit);
		}

		public override string[] GetDataUnitsStrings ()
		{
			return new string[] {
				ValueUnitConverters.Default.TemperatureUnit
			};
		}

		public override string[] GetDataNameStrings ()
		{
			return new string[] {
				"Temperature"
			};
		}

	}
}
