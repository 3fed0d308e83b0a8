/*
 * Single-value volume reading that has two unit labels: VolumeToString appends the converter's
 * VolumeUnit, while the data column label is the fixed "L".
 */
using System;

namespace Velsavel.Data.Types
{
	public class VolumeData : GenericSingleValueData
	{
		public string VolumeToString(bool allowErrorMessage = false)
		{
			// The raw Value is converted and rounded to one decimal place; allowErrorMessage is
			// not used.
			return string.Format ("{0}{1}", Math.Round(ValueUnitConverters.Default.VolumeConvert (Value), 1), ValueUnitConverters.Default.VolumeUnit);
		}

		public override string[] GetDataUnitsStrings ()
		{
			return new string[] {
				"L"
			};
		}

		public override string[] GetDataNameStrings ()
		{
			return new string[] {
				"Volume"
			};
		}

	}
}
