/*
 * Reads and writes the 12-byte digital input configuration with the same layout as the analog one:
 * sensor type in byte 0, 7-bit scaler plus forced flag in byte 1, little-endian multiplier in
 * bytes 2 and 3, serial in bytes 4 to 11. ToBytes writes only the first four bytes, leaving the
 * serial area zero.
 */
using System;

namespace Velsavel.Products.SI177
{
	/// <summary>
	/// Bluetooth low energy Raingauge Configuration (12 bytes)
	/// </summary>
	public class ble_af_digitalconfig_t
	{
		public int raingaugetype { get; set; }
		public string serial { get; set; }

		public enum ble_af_raingaugeconfig_t_SensorType : int { Disabled=0, Raingauge=1, Volume=2, Unknown=3 }

		public ble_af_raingaugeconfig_t_SensorType SensorType { get; set; }

		public sbyte ValueScaler { get; set; }
		public bool Forced { get; set; }
		public Int16 ValueMultiplier { get; set; }

		/// <summary>
		/// The getter applies multiplier and scaler to 1; the setter updates both only when
		/// TryConvertToMultiplierAndPower succeeds.
		/// </summary>
		public double ConvertedValueMultiplier {
			get {
				return 1D.ConvertToValue(ValueMultiplier, ValueScaler);
			}
			set {
				Int16 multi;
				sbyte scaler;
				if (value.TryConvertToMultiplierAndPower(out multi, out scaler)) {
					ValueMultiplier = multi;
					ValueScaler = scaler;
				}
			}
		}

		public static ble_af_digitalconfig_t FromBytes(byte[] bytes)
		{
			ble_af_digitalconfig_t result = new ble_af_digitalconfig_t();
			if (bytes == null || bytes.Length != 12) return null;

			// Packs the first four bytes into one int, overlapping the sensor type, scaler byte
			// and multiplier.
			result.raingaugetype = (bytes [0] | (bytes[1]<<8) | (bytes[2]<<16) | (bytes[3]<<24));
			result.serial = string.Empty;
			// Byte 0 is cast directly, so values above 3 become unnamed enum values.
			result.SensorType = (ble_af_raingaugeconfig_t_SensorType)bytes[0];

			// 7-bit scaler
			result.ValueScaler = (sbyte)((bytes [1] & 0x7F).ConvertFrom7Bit());
			// Bit 7 of byte 1 is the forced flag, masked off before the scaler is decoded.
			result.Forced = (bytes [1] & 0x80) > 0;

			result.ValueMultiplier = (Int16)(bytes[2] | (bytes[3]<<8));
			result.serial = string.Empty;
			// Zero bytes are skipped anywhere in the serial area.
			for (int i = 4; i < 12; i++)
				if (bytes[i] != 0)
					result.serial += ((char)bytes [i]).ToString();
			return result;
		}

		public byte[] ToBytes() 
		{
			// Example from the mock: multiplier 2 gives bytes 2 and 3 as 02 00.
			byte[] result = new byte[12];
			result[0] = unchecked((byte)SensorType);
			result[1] = unchecked((byte)(ValueScaler.ConvertTo7Bit() | (Forced ? 0x80 : 0) ));
			result[2] = unchecked((byte)ValueMultiplier);
			result[3] = unchecked((byte)(ValueMultiplier >> 8));
			return result;
		}	
	}
}
