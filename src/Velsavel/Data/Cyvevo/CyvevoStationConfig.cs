using Velsavel.Data.Types;

namespace Velsavel.Data.Cyvevo
{
    /// <summary>
    /// Cyvevo data source component for outdoor weather stations
    /// </summary>
    public class CyvevoStationConfig : SensorSourcePreferences
    {
        /// <summary>
        /// Cyvevo station ID.
        /// </summary>
        public int? StationId { get; set; }
        /// <summary>
        /// Network ID, based on stations linked to a defined network.
        /// </summary>
        public int? NetworkId { get; set; }
        /// <summary>
        /// Cyvevo name: station name
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// Cyvevo serial name: station serial number
        /// </summary>
        public string Serial { get; set; }
        /// <summary>
        /// Cyvevo hardware serial
        /// </summary>
        public string HardwareSerial { get; set; }
        /// <summary>
        /// Cyvevo network name: weather station network containing one or more stations
        /// </summary>
        public string NetworkName { get; set; }
        /// <summary>
        /// Cyvevo network code: weather station network code
        /// </summary>
        public string NetworkCode { get; set; }
        /// <summary>
        /// Cyvevo network number: weather station network number
        /// </summary>
        public string NetworkNumber { get; set; }
        /// <summary>
        /// cyvevo product code
        /// </summary>
        public string ProductCode { get; set; }
        /// <summary>
        /// cyvevo power source text
        /// </summary>
        public string PowerSource { get; set; }
        /// <summary>
        /// Cyvevo GPS Latitude (hemisphere and degree etc.)
        /// </summary>
        public double? GPSLat { get; set; }
        /// <summary>
        /// Cyvevo GPS Longitude (hemisphere and degree etc.)
        /// </summary>
        public double? GPSLong { get; set; }
        /// <summary>
        /// The firmware version
        /// </summary>
        public string FirmwareVersion { get; set; }
        /// <summary>
        /// The radio version
        /// </summary>
        public string RadioVersion { get; set; }
        /// <summary>
        /// Useful notes
        /// </summary>
        public string Notes { get; set; }
        /// <summary>
        /// Active on the radio network
        /// </summary>
        public bool IsActiveOnBase { get; set; }
        /// <summary>
        /// Exclude this station from the import
        /// </summary>
        public bool IsIgnored { get; set; }
    }

}
