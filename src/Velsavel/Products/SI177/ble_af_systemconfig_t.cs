/*
 * Reads and writes the 8-byte system configuration: a 32-bit device time and a 32-bit log
 * interval, both low byte first, with the time also exposed as local time through ToLocalDateTime.
 */
using System;

namespace Velsavel.Products.SI177
{
	/// <summary>
	/// Bluetooth low energy System Configuration (8 bytes)
	/// </summary>
	public class ble_af_systemconfig_t
	{
		public UInt32 timestamp { get; set; }
		public UInt32 loginterval { get; set; }

		public DateTime DateTimeLocal {
			get { return timestamp.ToLocalDateTime(); }
		}

		public static ble_af_systemconfig_t FromBytes(byte[] bytes)
		{
			ble_af_systemconfig_t result = new ble_af_systemconfig_t();
			// Anything other than exactly 8 bytes yields null.
			if (bytes == null || bytes.Length != 8) return null;
			result.timestamp = (UInt32)(bytes[0] | (bytes[1]<<8) | (bytes[2]<<16) | (bytes[3]<<24));
			result.loginterval = (UInt32)(bytes[4] | (bytes[5]<<8) | (bytes[6]<<16) | (bytes[7]<<24));
			return result;
		}

		public byte[] ToBytes() 
		{
			byte[] result = new byte[8];
			result[0] = (byte)timestamp;
			result[1] = (byte)(timestamp >> 8);
			result[2] = (byte)(timestamp >> 16);
			result[3] = (byte)(timestamp >> 24);
			// Example: loginterval 900 (0x384) is written as 84 03 00 00.
			result[4] = (byte)loginterval;
			result[5] = (byte)(loginterval >> 8);
			result[6] = (byte)(loginterval >> 16);
			result[7] = (byte)(loginterval >> 24);
			return result; 
		}
	}
}
