/*
 * Reads and writes the 24-byte system details record: device time, newest log time, battery
 * millivolts, log count, an 8-byte serial, a 3-digit version and an input-state byte. The flag
 * properties decode inputstates bit by bit. FromBytes and ToBytes share offsets, so a serial of up
 * to 8 characters and a version of one digit, a dot and two digits come back unchanged.
 */
using System;

namespace Velsavel.Products.SI177
{
	/// <summary>
	/// Bluetooth low energy System Details (24 bytes)
	/// </summary>
	public class ble_af_systemdetails_t
	{
		public UInt32 timestamp { get; set; }
		public UInt32 latestlogtimestamp { get; set; }
		public Int16 batterymv { get; set; }
		public Int16 logcount { get; set; }
		public string serial { get; set; }
		public string version { get; set; }
		public byte inputstates { get; set; }

		public DateTime DateTimeLocal {
			get { return timestamp.ToLocalDateTime(); }
		}

		public DateTime LastLogDateTimeLocal {
			get { return latestlogtimestamp.ToLocalDateTime(); }
		}

		/// <summary>
		/// Bits 0, 1, 2 and 4 to 7 read true when clear; only DigitalIn (bit 3) reads true when
		/// set, so 0xFF makes every flag false except DigitalIn.
		/// </summary>
		public bool PowerGood
		{
			get { return (inputstates & 0x01) == 0; }
		}
		
		public bool Charging
		{
			get { return (inputstates & 0x02) == 0; }
		}

		public bool AquaflexRx
		{
			get { return (inputstates & 0x04) == 0; }
		}

		public bool DigitalIn
		{
			get { return (inputstates & 0x08) > 0; }
		}

		public bool Aquaflex1Sense
		{
			get { return (inputstates & 0x10) == 0; }
		}

		public bool Aquaflex2Sense
		{
			get { return (inputstates & 0x20) == 0; }
		}

		public bool AnalogSense
		{
			get { return (inputstates & 0x40) == 0; }
		}

		public bool DigitalSense
		{
			get { return (inputstates & 0x80) == 0; }
		}

		public static ble_af_systemdetails_t FromBytes(byte[] bytes)
		{
			ble_af_systemdetails_t result = new ble_af_systemdetails_t();
			// Anything other than exactly 24 bytes yields null.
			if (bytes == null || bytes.Length != 24) return null;
			result.timestamp = (UInt32)(bytes[0] | (bytes[1]<<8) | (bytes[2]<<16) | (bytes[3]<<24));
			result.latestlogtimestamp = (UInt32)(bytes [4] | (bytes[5]<<8) | (bytes[6]<<16) | (bytes[7]<<24));
			result.batterymv = (Int16)(bytes[8] | (bytes[9]<<8));
			result.logcount = (Int16)(bytes[10] | (bytes[11]<<8));
			result.serial = string.Empty;
			for (int i = 12; i < 20; i++)
				result.serial += ((char)bytes [i]).ToString();
			// Trims NUL padding from both ends only; unlike the config classes, zero bytes in the
			// middle stay.
			result.serial = result.serial.Trim((char)0);
			result.version = string.Empty;
			// The dot always follows the first byte: bytes '1', '0', '0' become "1.00".
			result.version += ((char)bytes [20]).ToString();
			result.version += ".";
			result.version += ((char)bytes [21]).ToString();
			result.version += ((char)bytes [22]).ToString();
			result.inputstates = bytes [23];
			return result;
		}

		public byte[] ToBytes() 
		{
			byte[] result = new byte[24];
			result[0] = (byte)timestamp;
			result[1] = (byte)(timestamp >> 8);
			result[2] = (byte)(timestamp >> 16);
			result[3] = (byte)(timestamp >> 24);
			result[4] = (byte)latestlogtimestamp;
			result[5] = (byte)(latestlogtimestamp >> 8);
			result[6] = (byte)(latestlogtimestamp >> 16);
			result[7] = (byte)(latestlogtimestamp >> 24);
			result[8] = (byte)batterymv;
			result[9] = (byte)(batterymv >> 8);
			result[10] = (byte)logcount;
			result[11] = (byte)(logcount >> 8);

			// Characters are cast straight to bytes from offset 12; a serial longer than 8 runs
			// into the version area, where the version loop overwrites it, and beyond 12 the index
			// leaves the array and throws.
			for (int i = 12; i - 12 < serial.Length; i++)
				result [i] = (byte)serial [i - 12];

			// Dots are removed so "1.00" is stored as '1', '0', '0'; a fourth digit would land on
			// byte 23 and be replaced by inputstates.
			string sstr = version.Replace(".","");
			for (int i = 20; i - 20 < sstr.Length; i++)
				result [i] = (byte)sstr[i - 20];
			result[23] = inputstates;
			return result; 
		}
	}
}
