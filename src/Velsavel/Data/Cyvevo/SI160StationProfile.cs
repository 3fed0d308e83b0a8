/*
 * Extends StationProfile with the settings of one station model. It adds log and upload intervals,
 * an FTP address, alarm numbers, port assignments and network details. Every value is held as a
 * string, so any parsing or validation falls to the code that reads it.
 */
namespace Velsavel.Data.Cyvevo
{
	public class SI160StationProfile : Types.StationProfile
	{
		public string Notes { get; set; }

		public string LogInterval { get; set; }

		public string UploadInterval { get; set; }

		public string FtpAddress { get; set; }

		public string AlarmNumbers { get; set; }

		public string PCBSerial { get; set; }

		public string PcbFirmware { get; set; }

		public string ModemFirmware { get; set; }

		public string PowerType { get; set; }

		public string AntennaType { get; set; }

		public string DigitalIn1 { get; set; }

		public string DigitalIn2 { get; set; }

		public string DigitalIn3 { get; set; }

		public string DigitalIn4 { get; set; }

		public string DigitalOut1 { get; set; }

		public string DigitalOut2 { get; set; }

		public string SDI12 { get; set; }

		public string Aquaflex1 { get; set; }

		public string Aquaflex2 { get; set; }

		public string NetworkAccount { get; set; }
		public string NetworkName { get; set; }
		public string NetworkNumber { get; set; }
	}

	
}
