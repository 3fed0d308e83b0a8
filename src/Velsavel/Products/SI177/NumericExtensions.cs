using System;

namespace Velsavel.Products.SI177
{
	/// <summary>
	/// The SI177's scaled values: value = raw x multiplier x 10^power, the power a 7-bit signed number
	/// </summary>
	public static class NumericExtensions
	{
		public static double ConvertToValue(this double raw, double multiplier, double power)
		{
			return raw * multiplier * Math.Pow(10, power);
		}

		/// <summary>
		/// Splits the value into a 16-bit multiplier and a power of ten, exactly where it can
		/// </summary>
		public static bool TryConvertToMultiplierAndPower(this double value, out Int16 multiplier, out sbyte power)
		{
			// First tries an exact split, preferring the largest power. For example, 2500 gives 25
			// and 2.
			for (sbyte p = 9; p >= -9; p--)
			{
				var m = value / Math.Pow(10, p);
				if (Math.Abs(m) <= Int16.MaxValue && Math.Abs(m - Math.Round(m)) < 1e-9 * Math.Max(1, Math.Abs(m)) && (Math.Round(m) != 0 || value == 0))
				{
					multiplier = (Int16)Math.Round(m);
					power = value == 0 ? (sbyte)0 : p;
					return true;
				}
			}
			// Otherwise it takes the smallest power whose rounded multiplier fits in Int16, which
			// loses precision. 63 is the largest 7-bit power.
			for (sbyte p = -9; p <= 63; p++)
			{
				var m = value / Math.Pow(10, p);
				if (Math.Abs(m) <= Int16.MaxValue)
				{
					multiplier = (Int16)Math.Round(m);
					power = p;
					return true;
				}
			}
			multiplier = 0;
			power = 0;
			return false;
		}

		/// <summary>
		/// Bit 6 is the sign: 0x7C gives 124 − 128 = −4.
		/// </summary>
		public static int ConvertFrom7Bit(this int value)
		{
			return (value & 0x40) != 0 ? (value & 0x7F) - 0x80 : value & 0x7F;
		}

		/// <summary>
		/// Keeps the low 7 bits: −4 gives 0x7C.
		/// </summary>
		public static int ConvertTo7Bit(this sbyte value)
		{
			return value & 0x7F;
		}
	}
}
