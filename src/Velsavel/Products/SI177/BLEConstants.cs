namespace Velsavel.Products.SI177
{
	public class BLEConstants
	{
		/// <summary>
		/// All members are static; this constructor sets nothing.
		/// </summary>
		public BLEConstants ()
		{
		}

		public const string service_uuid = "5151-efde-1523-785feabcd123";

		// Services
		public const string systemdetails_characteristic = "AF01"; // READ - System detail
		public const string log_characteristic = "AF02"; // READ - Download a log entry
		public const string currentreading_characteristic = "AF03"; // READ - Current real-time reading
		public const string systemconfig_characteristic = "AF05"; // READ/WRITE actual device time
		public const string aqua1config_characteristic = "AF06"; // Aquaflex 1 config
		public const string aqua2config_characteristic = "AF07"; // Aquaflex 2 config
		public const string airtempconfig_characteristic = "AF08"; // Airtemp 2 config
		public const string raingaugeconfig_characteristic = "AF09"; // Raingauge 2 config

		public static string ServiceUuid {
			get {
				return service_uuid;
			}
		}

		/// <summary>
		/// Builds the full characteristic UUID from a four-hex-digit short id, e.g. "AF01" gives
		/// "0000AF01-5151-efde-1523-785feabcd123".
		/// </summary>
		public static string MakeCharUuid(string uuid) {
			return string.Format("0000{0}-{1}", uuid, service_uuid);
		}
	}
}
