/*
 * Reads and writes the 12-byte Aquaflex channel configuration: four single-byte fields then an
 * 8-byte serial area. ToBytes leaves bytes 4 to 11 zero, so the serial is read but never sent.
 */
namespace Velsavel.Products.SI177
{
	/// <summary>
	/// Bluetooth low energy Aquaflex Configuration (12 bytes)
	/// </summary>
	public class ble_af_aquaflexconfig_t
	{
		public byte soiltype { get; set; }
		public byte sensortype { get; set; }
		public byte reserved0 { get; set; }
		public byte reserved1 { get; set; }
		public string serial { get; set; }

		public static ble_af_aquaflexconfig_t FromBytes(byte[] bytes)
		{
			ble_af_aquaflexconfig_t result = new ble_af_aquaflexconfig_t();
			// Anything other than exactly 12 bytes yields null.
			if (bytes == null || bytes.Length != 12) return null;

			result.soiltype = bytes [0];
			result.sensortype = bytes [1];
			result.reserved0 = bytes[2];
			result.reserved1 = bytes[3];
			result.serial = string.Empty;
			// Zero bytes are dropped wherever they occur in the serial area.
			for (int i = 4; i < 12; i++)
				if (bytes[i] != 0)
					result.serial += ((char)bytes [i]).ToString();
			return result;
		}

		public byte[] ToBytes() 
		{
			byte[] result = new byte[12];
			result [0] = soiltype;
			result[1] = sensortype;
			result[2] = reserved0;
			result[3] = reserved1;
			return result;
		}
	}
}
