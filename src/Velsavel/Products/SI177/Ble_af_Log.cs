/*
 * Parses and builds the 20-byte log record the logger returns, low byte first, and turns its raw
 * integer fields into the data types used elsewhere. FromBytes and ToBytes use the same offsets,
 * so a record survives a round trip unchanged; in each Aquaflex block the corner reading comes
 * before the level. The flags byte carries soil types and enable bits, and byte 18 carries the
 * upper four bits of both the analog and the digital count, so the conversion methods rebuild
 * 12-bit counts before scaling them.
 */
using System;

namespace Velsavel.Products.SI177
{
	/// <summary>
	/// Bluetooth low energy Log format (20 bytes)
	/// </summary>
	public class ble_af_Log
	{
		/// <summary>
		/// Holds the array given to FromBytes; ToBytes builds a fresh array and never reads this,
		/// so it can drift from the fields once they are changed.
		/// </summary>
		public byte[] RawBytes { get; set; }

		public UInt32 timestamp { get; set; }
		
		public Int16 af1level { get; set; }
		public Int16 af1corner { get; set; }
		public Int16 af1temperature { get; set; }
		
		public Int16 af2level { get; set; }
		public Int16 af2corner { get; set; }
		public Int16 af2temperature { get; set; }
		
		public byte analog { get; set; }
		public byte digital { get; set; }
		public byte analoganddigitalhigh { get; set; }
		public byte logflags { get; set; }

		public DateTime DateTimeLocal {
			get { return timestamp.ToLocalDateTime(); }
		}

		/// <summary>
		/// Bits 4 and 5 of logflags: 0xCF gives (0xC &amp; 3) = 0, so this channel reads as
		/// disabled.
		/// </summary>
		public int Aquaflex1SoilType
		{
			get
			{ return (logflags >> 4) & 0x3; }
		}

		/// <summary>
		/// Bits 6 and 7 of logflags: 0xCF gives 3. Any nonzero soil type counts as enabled below.
		/// </summary>
		public int Aquaflex2SoilType
		{
			get
			{ return (logflags >> 6) & 0x3; }
		}

		public bool Aquaflex1Enabled
		{
			get
			{ return (Aquaflex1SoilType > 0); }
		}

		public bool Aquaflex2Enabled
		{
			get
			{ return (Aquaflex2SoilType > 0); }
		}

		/// <summary>
		/// Bit 2 (0x4) of logflags; bit 3 (0x8) drives DigitalEnabled.
		/// </summary>
		public bool AnalogEnabled
		{
			get
			{ return (logflags & 0x4) > 0; }
		}

		public bool DigitalEnabled
		{
			get
			{ return (logflags & 0x8) > 0; }
		}

		/// <summary>
		/// Returns null unless given exactly 20 bytes, in which case the object built on the line
		/// below is discarded.
		/// </summary>
		public static ble_af_Log FromBytes(byte[] bytes)
		{
			ble_af_Log result = new ble_af_Log { RawBytes = bytes };
			if (bytes == null || bytes.Length != 20) return null;
			// Example: bytes 10 27 00 00 give 0x2710 = 10000.
			result.timestamp = (UInt32)(bytes[0] | (bytes[1] << 8) | (bytes[2] << 16) | (bytes[3] << 24));

			// Corner precedes level in each channel block, the reverse of the property order
			// above; ToBytes writes the same positions.
			result.af1corner = (Int16)(bytes[4] | (bytes[5] << 8));
			result.af1level = (Int16)(bytes[6] | (bytes[7] << 8));
			result.af1temperature	 = (Int16)(bytes[8] | (bytes[9] << 8));

			result.af2corner = (Int16)(bytes[10] | (bytes[11] << 8));
			result.af2level = (Int16)(bytes[12] | (bytes[13] << 8));
			result.af2temperature = (Int16)(bytes[14] | (bytes[15] << 8));

			result.analog = bytes[16];
			result.digital = bytes[17];
			result.analoganddigitalhigh = bytes[18];
			result.logflags = bytes[19];
			return result;
		}

		/// <summary>
		/// Always produces 20 bytes, each field low byte first at the offsets FromBytes reads.
		/// </summary>
		public byte[] ToBytes() 
		{
			byte[] result = new byte[20];
			result[0] = (byte)timestamp;
			result[1] = (byte)(timestamp >> 8);
			result[2] = (byte)(timestamp >> 16);
			result[3] = (byte)(timestamp >> 24);

			result[4] = (byte)af1corner;
			result[5] = (byte)(af1corner >> 8);
			result[6] = (byte)af1level;
			result[7] = (byte)(af1level >> 8);
			result[8] = (byte)af1temperature;
			result[9] = (byte)(af1temperature >> 8);

			result[10] = (byte)af2corner;
			result[11] = (byte)(af2corner >> 8);
			result[12] = (byte)af2level;
			result[13] = (byte)(af2level >> 8);
			result[14] = (byte)af2temperature;
			result[15] = (byte)(af2temperature >> 8);

			result[16] = analog;
			result[17] = digital;
			result[18] = analoganddigitalhigh;
			result[19] = logflags;
			
			return result;
		}

		/// <summary>
		/// Level and corner are stored in hundredths and temperature in tenths, so af1level 2345
		/// becomes 23.45 and af1temperature 215 becomes 21.5; CalculateMoisture is then called with
		/// the given soil type.
		/// </summary>
		public Velsavel.Data.Types.AquaflexData Aquaflex1Data(Velsavel.Data.Enumerations.AquaflexSoilType soilType)
		{
			var result = new Velsavel.Data.Types.AquaflexData();
			result.Timestamp = (int)timestamp;
			result.Level = af1level / 100.0;
			result.Corner = af1corner / 100.0;
			result.Temperature = af1temperature / 10.0;
			result.CalculateMoisture(soilType);
			return result;
		}

		/// <summary>
		/// Same scaling as Aquaflex1Data, applied to the second channel's fields.
		/// </summary>
		public Velsavel.Data.Types.AquaflexData Aquaflex2Data(Velsavel.Data.Enumerations.AquaflexSoilType soilType)
		{
			var result = new Velsavel.Data.Types.AquaflexData();
			result.Timestamp = (int)timestamp;
			result.Level = af2level / 100.0;
			result.Corner = af2corner / 100.0;
			result.Temperature = af2temperature / 10.0;
			result.CalculateMoisture(soilType);
			return result;
		}

		public Velsavel.Data.Types.TemperatureData AirTemperatureData() 
		{
			// The low nibble of byte 18 supplies bits 8 to 11: analog 0x20 with
			// analoganddigitalhigh 0x35 gives 0x20 + 0x500 = 0x520 (1312).
			var raw = analog + ((analoganddigitalhigh << 8) & 0xF00);
			// The scaled count is fed into a fourth-order polynomial whose result becomes the
			// temperature value.
			var voltage = raw * 1.1316371681415929;

			var result = new Velsavel.Data.Types.TemperatureData() {
				Timestamp = (int)timestamp,
				Value = 5.858e-10*Math.Pow(voltage,4) - 1.192e-06*Math.Pow(voltage, 3) + 0.0009199*Math.Pow(voltage, 2) - 0.397*voltage + 83.69
			};
			return result;
		}

		/// <summary>
		/// Uses the same 12-bit count as AirTemperatureData; ConvertToValue receives the multiplier
		/// before the scaler, the order the config classes also use.
		/// </summary>
		public Velsavel.Data.Types.AnalogData AnalogData(double scaler, double multiplier) 
		{
			var raw = analog + ((analoganddigitalhigh << 8) & 0xF00);
			var result = new Velsavel.Data.Types.AnalogData() {
				Timestamp = (int)timestamp,
				Value = ((double)raw).ConvertToValue(multiplier, scaler)
			};
			return result;
		}

		public Velsavel.Data.Types.DepthData RaingaugeData(double scaler, double multiplier) 
		{
			// The digital count takes bits 8 to 11 from the high nibble of byte 18: digital 0x10
			// with 0x35 gives 0x10 + 0x300 = 0x310 (784).
			var raw = digital + ((analoganddigitalhigh << 4) & 0xF00);
			var result = new Velsavel.Data.Types.DepthData() {
				Timestamp = (int)timestamp,
				Value = ((double)raw).ConvertToValue(multiplier, scaler)
			};
			return result;
		}

		/// <summary>
		/// Decodes the same count and scaling as RaingaugeData and returns the same DepthData type.
		/// </summary>
		public Velsavel.Data.Types.DepthData DigitalDepthData(double scaler, double multiplier) 
		{
			var raw = digital + ((analoganddigitalhigh << 4) & 0xF00);
			var result = new Velsavel.Data.Types.DepthData() {
				Timestamp = (int)timestamp,
				Value = ((double)raw).ConvertToValue(multiplier, scaler)
			};
			return result;
		}

		/// <summary>
		/// Same count and scaling as RaingaugeData, returned as VolumeData.
		/// </summary>
		public Velsavel.Data.Types.VolumeData DigitalVolumeData(double scaler, double multiplier) 
		{
			var raw = digital + ((analoganddigitalhigh << 4) & 0xF00);
			var result = new Velsavel.Data.Types.VolumeData() {
				Timestamp = (int)timestamp,
				Value = ((double)raw).ConvertToValue(multiplier, scaler)
			};
			return result;
		}
	}
}
