/*
 * Drives a sensor through a text command line: each command is written with a trailing carriage
 * return, and the reply is read up to the '>' prompt. Configuration properties map one-to-one onto
 * 'param get' and 'param set' names through GetConfig and SetConfig, which both require the sensor
 * to be awake. SendCommand wakes the sensor on demand through WakeSensor, which also records the
 * UID shown before the prompt. Live readings come from the 'R' command. The stored log is pulled
 * in blocks by DownloadSensorData, which first sizes the log with GetLogCount, then repeats 'dl'
 * commands from the last timestamp received, raising progress events and checking a shared cancel
 * flag. A test-data constructor marks the connector awake without going through WakeSensor.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Diagnostics;
using System.Collections.Generic;
using System.Timers;
using System.Linq;
using Velsavel.Data.Types;
using Velsavel.Data.Enumerations;

namespace Velsavel.Products.SI162
{
	public class SI162ProductConnector : ProductConnector
	{
		/// <summary>
		/// Set only by WakeSensor (true when a prompt was seen, false otherwise) and by the
		/// test-data constructor. GetConfig, SetConfig, every setter and the time and log methods
		/// check it. SendCommand, TakeCurrentReading and DownloadSensorData call WakeSensor first
		/// when it is false.
		/// </summary>
		bool _isAwake = false;
        /// <summary>
        /// Taken from the text before the prompt character in WakeSensor's reply, or from the test
        /// data. It stays null until one of those runs, and DownloadSensorData copies it into the
        /// profile of every block.
        /// </summary>
        string _uid;
        IAfSensorTestData _testData;
        /// <summary>
        /// Set at the start of each download and cleared by DownloadSensorDataCancel. Both the
        /// block loop and the line-reading loop test it, so a cancel takes effect after the line
        /// being handled.
        /// </summary>
        bool _okToDownload = false;

        /// <summary>
        /// Raised once per stored record, once per block with that block's records, and once with
        /// 100 at the end of a download. A handler can set Cancel on the arguments to stop the
        /// download.
        /// </summary>
        public event EventHandler<DownloadProgressEventArgs> OnDownloadProgressChanged;

        /// <summary>
        /// Builds one instance through the object-taking constructor and discards it; nothing is
        /// kept.
        /// </summary>
        public static void ForceAssemblyRegistration()
        {
            new Velsavel.Products.SI162.SI162ProductConnector(new object());
        }

        public bool IsAwake { get { return _isAwake; } }
        public string UID { get { return _uid; } }

        public SI162SensorMode SensorMode
        {
            get
            {
                // GetConfig throws when the sensor is asleep, so reading this property never wakes
                // the device. Text is compared case-insensitively, and anything unrecognised,
                // including an empty reply, maps to unknown.
                switch(GetConfig("sensormode").ToLower())
                {
                    case "currentreading": return SI162SensorMode.currentreading;
                    case "logging": return SI162SensorMode.logging;
                    case "ma": return SI162SensorMode.ma;
                    case "sdi12": return SI162SensorMode.sdi12;
                    case "pulse": return SI162SensorMode.pulse;
                    default: return SI162SensorMode.unknown;
                }
            }
            set
            {
                // Every setter in this class begins with this awake check, so setting any property
                // on a sleeping sensor throws before anything is sent.
                if (!_isAwake)
                    throw (new Exception("Sensor must be awake to write the configuration"));
                // The range test relies on the enum's declared order: anything from currentreading
                // to pulse passes, while unknown or a cast integer outside that span throws.
                if (value < SI162SensorMode.currentreading || value > SI162SensorMode.pulse)
                    throw (new Exception("Value must be a valid sensor mode"));
                // The enum member's name is written as text, so the names must match the words the
                // getter compares against. SetConfig reports success only when the reply holds its
                // confirmation text; every setter turns a false result into this exception.
                if (!SetConfig("sensormode", value.ToString()))
                    throw (new Exception("Config not set"));
            }
        }
        public SI162SoilType SoilType
        {
            get
            {
                switch (GetConfig("soiltype").ToLower())
                {
                    case "sand": return SI162SoilType.sand;
                    case "clay": return SI162SoilType.clay;
                    default: return SI162SoilType.unknown;
                }
            }
            set
            {
                if (!_isAwake)
                    throw (new Exception("Sensor must be awake to write the configuration"));
                // Only sand and clay lie in the accepted span, so unknown cannot be written.
                if (value < SI162SoilType.sand || value > SI162SoilType.clay)
                    throw (new Exception("Value must be a valid soil type"));
                if (!SetConfig("soiltype", value.ToString()))
                    throw (new Exception("Config not set"));
            }
        }
		public int LoggingInterval
        {
            get 
			{
				int val = 0;
				// A missing or non-numeric reply leaves 0, so a stored 0 cannot be told apart from
				// a failed read. Every integer getter here behaves the same way.
				Int32.TryParse(GetConfig("logginginterval"), out val);
				return val;
			}
            set
            {
                if (!_isAwake)
                    throw (new Exception("Sensor must be awake to write the configuration"));
				// Zero passes; only negative minute counts are rejected.
				if (value < 0)
					throw (new Exception("Value must be positive number that represents the number of minutes between log intervals"));
				if (!SetConfig("logginginterval", value.ToString()))
					throw (new Exception("Config not set"));

            }
        }
        public double BatteryVolts
        {
            get
            {
                double val = 0;
				// Uses SendCommand directly rather than GetConfig, so a sleeping sensor is woken
				// instead of causing an exception. SendCommand has already cut off everything from
				// the last line break onward, so the value is usually the final remaining line.
				string resp = SendCommand("t bat");
				int start;
				if ((start = resp.IndexOf("t bat\r\n")) >= 0)
				{
					start += "t bat\r\n".Length;
					int end = resp.IndexOf("\r\n", start);
					// When no further line break follows the value, the rest of the string is
					// parsed instead; 't bat\r\n3.61' yields 3.61. A missing echo or unparsable
					// text leaves 0.
					if (end > start)
						Double.TryParse(resp.Substring(start, (end - start)), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out val);
					else
						Double.TryParse(resp.Substring(start), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out val);
				}
                return val;
            }
        }
		public int RefreshInterval
        {
            get
            {
                int val = 0;
                Int32.TryParse(GetConfig("refreshinterval"), out val);
                return val;
            }
            set
            {
                if (!_isAwake)
                    throw (new Exception("Sensor must be awake to write the configuration"));
                if (value < 0)
                    throw (new Exception("Value must be positive number that represents the number of minutes between log intervals"));
                if (!SetConfig("refreshinterval", value.ToString()))
                    throw (new Exception("Config not set"));

            }
        }
		public int MinVolts
        {
            get
            {
                int val = 0;
                Int32.TryParse(GetConfig("minvolts"), out val);
                return val;
            }
            set
            {
                if (!_isAwake)
                    throw (new Exception("Sensor must be awake to write the configuration"));
                // The value is sent as a plain integer count of millivolts; zero is accepted.
                if (value < 0)
                    throw (new Exception("Value must be positive number that represents the number of millivolts"));
                if (!SetConfig("minvolts", value.ToString()))
                    throw (new Exception("Config not set"));

            }
        }
		public SI162SensorBuadRate BaudRate
        {
            get
            {
                int val = 0;
                // The parsed number is cast straight to the enum, so a rate with no matching
                // member still comes back as that number, and a failed read comes back as 0.
                Int32.TryParse(GetConfig("baudrate"), out val);
                return (SI162SensorBuadRate)val;
            }
            set
            {
                if (!_isAwake)
                    throw (new Exception("Sensor must be awake to write the configuration"));
                // Only Buad9600 is accepted; every other member throws before anything is sent.
                if(value!= SI162SensorBuadRate.Buad9600)
                    throw (new Exception("Value must be a valid baudrate"));
                // Unlike the text-valued enums, the member's numeric value is written, which
                // matches how the getter casts the parsed integer.
                if (!SetConfig("baudrate", ((int)value).ToString()))
                    throw (new Exception("Config not set"));

            }
        }
        #region "4-20mA settings"

        public int Analog4maMoisture
        {
            get
            {
                int val = 0;
                Int32.TryParse(GetConfig("4mamoisture"), out val);
                return val;
            }
            set
            {
                if (!_isAwake)
                    throw (new Exception("Sensor must be awake to write the configuration"));
                // Zero and any positive value are accepted; no upper bound is checked.
                if (value < 0)
                    throw (new Exception("Value must be positive number that represents a percent value"));
                if (!SetConfig("4mamoisture", value.ToString()))
                    throw (new Exception("Config not set"));

            }
        }
        public int Analog20maMoisture
        {
            get
            {
                int val = 0;
                Int32.TryParse(GetConfig("20mamoisture"), out val);
                return val;
            }
            set
            {
                if (!_isAwake)
                    throw (new Exception("Sensor must be awake to write the configuration"));
                if (value < 0)
                    throw (new Exception("Value must be positive number that represents a percent value"));
                if (!SetConfig("20mamoisture", value.ToString()))
                    throw (new Exception("Config not set"));

            }
        }
        public int Analog4maTemperature
        {
            get
            {
                int val = 0;
                Int32.TryParse(GetConfig("4matemperature"), out val);
                return val;
            }
            set
            {
                if (!_isAwake)
                    throw (new Exception("Sensor must be awake to write the configuration"));
                // This setter has no sign check, so negative values are sent to the device as
                // written.
                if (!SetConfig("4matemperature", value.ToString()))
                    throw (new Exception("Config not set"));

            }
        }
        public int Analog20maTemperature
        {
            get
            {
                int val = 0;
                Int32.TryParse(GetConfig("20matemperature"), out val);
                return val;
            }
            set
            {
                if (!_isAwake)
                    throw (new Exception("Sensor must be awake to write the configuration"));
                if (value < 0)
                    throw (new Exception("Value must be positive number that represents a temperature"));
                if (!SetConfig("20matemperature", value.ToString()))
                    throw (new Exception("Config not set"));

            }
        }
        #endregion
        #region "Pulse settings"

        public int PulseMinRateMoisture
        {
            get
            {
                int val = 0;
                Int32.TryParse(GetConfig("minpulseratemoisture"), out val);
                return val;
            }
            set
            {
                if (!_isAwake)
                    throw (new Exception("Sensor must be awake to write the configuration"));
                if (value < 0)
                    throw (new Exception("Value must be positive number that represents a percent value"));
                if (!SetConfig("minpulseratemoisture", value.ToString()))
                    throw (new Exception("Config not set"));

            }
        }
        public int PulseMaxRateMoisture
        {
            get
            {
                int val = 0;
                Int32.TryParse(GetConfig("maxpulseratemoisture"), out val);
                return val;
            }
            set
            {
                if (!_isAwake)
                    throw (new Exception("Sensor must be awake to write the configuration"));
                if (value < 0)
                    throw (new Exception("Value must be positive number that represents a percent value"));
                if (!SetConfig("maxpulseratemoisture", value.ToString()))
                    throw (new Exception("Config not set"));

            }
        }
        public int PulsePPMMinMoisture
        {
            get
            {
                int val = 0;
                Int32.TryParse(GetConfig("ppmforminmoisture"), out val);
                return val;
            }
            set
            {
                if (!_isAwake)
                    throw (new Exception("Sensor must be awake to write the configuration"));
                if (value < 0)
                    throw (new Exception("Value must be positive number that represents pulses per minute"));
                if (!SetConfig("ppmforminmoisture", value.ToString()))
                    throw (new Exception("Config not set"));

            }
        }
        public int PulsePPMMaxMoisture
        {
            get
            {
                int val = 0;
                Int32.TryParse(GetConfig("ppmformaxmoisture"), out val);
                return val;
            }
            set
            {
                if (!_isAwake)
                    throw (new Exception("Sensor must be awake to write the configuration"));
                if (value < 0)
                    throw (new Exception("Value must be positive number that represents pulses per minute"));
                if (!SetConfig("ppmformaxmoisture", value.ToString()))
                    throw (new Exception("Config not set"));

            }
        }
        public int PulseMinRateTemperature
        {
            get
            {
                int val = 0;
                Int32.TryParse(GetConfig("minpulseratetemperature"), out val);
                return val;
            }
            set
            {
                if (!_isAwake)
                    throw (new Exception("Sensor must be awake to write the configuration"));
                // No sign check here either, so negative rates pass straight to SetConfig.
                if (!SetConfig("minpulseratetemperature", value.ToString()))
                    throw (new Exception("Config not set"));

            }
        }
        public int PulseMaxRateTemperature
        {
            get
            {
                int val = 0;
                Int32.TryParse(GetConfig("maxpulseratetemperature"), out val);
                return val;
            }
            set
            {
                if (!_isAwake)
                    throw (new Exception("Sensor must be awake to write the configuration"));
                if (value < 0)
                    throw (new Exception("Value must be positive number that represents a temperature"));
                if (!SetConfig("maxpulseratetemperature", value.ToString()))
                    throw (new Exception("Config not set"));

            }
        }
        public int PulsePPMMinTemperature
        {
            get
            {
                int val = 0;
                Int32.TryParse(GetConfig("ppmformintemperature"), out val);
                return val;
            }
            set
            {
                if (!_isAwake)
                    throw (new Exception("Sensor must be awake to write the configuration"));
                if (value < 0)
                    throw (new Exception("Value must be positive number that represents pulses per minute"));
                if (!SetConfig("ppmformintemperature", value.ToString()))
                    throw (new Exception("Config not set"));

            }
        }
        public int PulsePPMMaxTemperature
        {
            get
            {
                int val = 0;
                Int32.TryParse(GetConfig("ppmformaxtemperature"), out val);
                return val;
            }
            set
            {
                if (!_isAwake)
                    throw (new Exception("Sensor must be awake to write the configuration"));
                if (value < 0)
                    throw (new Exception("Value must be positive number that represents pulses per minute"));
                if (!SetConfig("ppmformaxtemperature", value.ToString()))
                    throw (new Exception("Config not set"));

            }
        }
        public int PulseVeryLowPPMFlag
        {
            get 
			{
				int val = 0;
				Int32.TryParse(GetConfig("verylowppmflag"), out val);
				return val;
			}
            set
            {
                if (!_isAwake)
                    throw (new Exception("Sensor must be awake to write the configuration"));
                if (value < 0)
                    throw (new Exception("Value must be positive number"));
				if (!SetConfig("verylowppmflag", value.ToString()))
					throw (new Exception("Config not set"));

            }
        }
        public int PulseVeryLowPPMScale
        {
            get
            {
                int val = 0;
                Int32.TryParse(GetConfig("verylowppmscale"), out val);
                return val;
            }
            set
            {
                if (!_isAwake)
                    throw (new Exception("Sensor must be awake to write the configuration"));
                if (value < 0)
                    throw (new Exception("Value must be positive number"));
                if (!SetConfig("verylowppmscale", value.ToString()))
                    throw (new Exception("Config not set"));

            }
        }
        public int PulsePPMForBadReading
        {
            get
            {
                int val = 0;
                Int32.TryParse(GetConfig("ppmforbadreading"), out val);
                return val;
            }
            set
            {
                if (!_isAwake)
                    throw (new Exception("Sensor must be awake to write the configuration"));
                if (value < 0)
                    throw (new Exception("Value must be positive number"));
                if (!SetConfig("ppmforbadreading", value.ToString()))
                    throw (new Exception("Config not set"));

            }
        }
        public int PulsePPMForLowBattery
        {
            get
            {
                int val = 0;
                Int32.TryParse(GetConfig("ppmforlowbattery"), out val);
                return val;
            }
            set
            {
                if (!_isAwake)
                    throw (new Exception("Sensor must be awake to write the configuration"));
                if (value < 0)
                    throw (new Exception("Value must be positive number"));
                if (!SetConfig("ppmforlowbattery", value.ToString()))
                    throw (new Exception("Config not set"));

            }
        }
        public int PulsePPMForBadParamRead
        {
			get
			{
				int val = 0;
				Int32.TryParse(GetConfig("ppmforbadparamread"), out val);
				return val;
			}
			set
			{
				if (!_isAwake)
					throw (new Exception("Sensor must be awake to write the configuration"));
				if (value < 0)
					throw (new Exception("Value must be positive number"));
				if (!SetConfig("ppmforbadparamread", value.ToString()))
					throw (new Exception("Config not set"));

			}
		}

        #endregion
        #region "SDI-12 settings"

        public string SDI12Address
        {
            get
            {
                // Returned as the raw text after the echo, without padding or parsing.
                return GetConfig("sdi12address");
            }
            set
            {
                if (!_isAwake)
                    throw (new Exception("Sensor must be awake to write the configuration"));
                // Only a one-character value is tested: a single non-alphanumeric character
                // throws. Values of any other length, including an empty string, pass on to the
                // device.
                if (value.Length == 1 && !ProductConnector.isAlphaNumeric(value))
                    throw (new Exception("Value must be 1 alphanumeric charactor"));
                if(!SetConfig("sdi12address", value.ToString()))
                    throw (new Exception("Config not set"));
            }
        }
        #endregion

		public string BoardSerial
        {
            get
            {
                return GetConfig("boardserial");
            }
            set
            {
                if (!_isAwake)
                    throw (new Exception("Sensor must be awake to write the configuration"));
                // Only the length is checked; four or more characters of any kind are sent.
                if (value.Length < 4)
                    throw (new Exception("Value must be at least 4 charactors long"));
                if (!SetConfig("boardserial", value.ToString()))
                    throw (new Exception("Config not set"));
            }
        }
		public string SensorSerial
        {
            get
            {
                return GetConfig("sensorserial");
            }
            set
            {
                if (!_isAwake)
                    throw (new Exception("Sensor must be awake to write the configuration"));
                if (value.Length < 4)
                    throw (new Exception("Value must be at least 4 charactors long"));
                if (!SetConfig("sensorserial", value.ToString()))
                    throw (new Exception("Config not set"));
            }
        }
		public string BatchNumber
        {
            get
            {
                // A single-character batch is padded with a leading zero, so '7' reads as '07'.
                // Longer or empty text is returned unchanged.
                string val = GetConfig("batchnumber");
				if (val.Length == 1)
					val = "0" + val;
				return val;
            }
            set
            {
                if (!_isAwake)
                    throw (new Exception("Sensor must be awake to write the configuration"));
                if (value.Length < 2)
                    throw (new Exception("Value must be at least 2 charactors long"));
                if (!SetConfig("batchnumber", value.ToString()))
                    throw (new Exception("Config not set"));
            }
        }
		public string FullSerial
        {
            get
            {
                // Makes two separate device queries, serial then batch, and joins them; serial
                // 'S1234' with batch '7' gives 'S123407'.
                return SensorSerial + BatchNumber;
            }
        }
        public string Version
        {
            get
            {
				string resp = SendCommand("de");
                // The version is the four characters after the first 'V' in the 'de' reply. With
                // no 'V', IndexOf gives -1, so the substring starts at index 0.
                return resp.Substring(resp.IndexOf('V') + 1, 4);
            }
        }
        public double TrimCornerConstant
        {
            get 
            {
                double v = 0.0;
                // Parsed with the invariant culture, so '.' is the expected decimal separator;
                // unparsable text gives 0.0.
                Double.TryParse(GetConfig("trimcornerconstant"), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out v);
                return v;
            }
            set
            {
                if (!_isAwake)
                    throw (new Exception("Sensor must be awake to write the configuration"));
                // No range check applies to the trim values; any double is passed to SetConfig as
                // text.
                if (!SetConfig("trimcornerconstant", value.ToString()))
                    throw (new Exception("Config not set"));
            }
        }
        public double TrimCornerScale
        {
            get
            {
                double v = 0.0;
                Double.TryParse(GetConfig("trimcornerscale"), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out v);
                return v;

            }
            set
            {
                if (!_isAwake)
                    throw (new Exception("Sensor must be awake to write the configuration"));
                if (!SetConfig("trimcornerscale", value.ToString()))
                    throw (new Exception("Config not set"));
            }
        }
        public double TrimLevelConstant
        {
            get
            {
                double v = 0.0;
                Double.TryParse(GetConfig("trimlevelconstant"), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out v);
                return v;

            }
            set
            {
                if (!_isAwake)
                    throw (new Exception("Sensor must be awake to write the configuration"));
                if (!SetConfig("trimlevelconstant", value.ToString()))
                    throw (new Exception("Config not set"));
            }
        }
        public double TrimLevelScale
        {
            get
            {
                double v = 0.0;
                Double.TryParse(GetConfig("trimlevelscale"), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out v);
                return v;

            }
            set
            {
                if (!_isAwake)
                    throw (new Exception("Sensor must be awake to write the configuration"));
                if (!SetConfig("trimlevelscale", value.ToString()))
                    throw (new Exception("Config not set"));
            }
        }
        public double MilliVoltsPerCount
        {
            get
            {
                double v = 0.0;
                Double.TryParse(GetConfig("millivoltspercount"), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out v);
                return v;

            }
            set
            {
                if (!_isAwake)
                    throw (new Exception("Sensor must be awake to write the configuration"));
                // Negative values are rejected; zero passes.
                if(value<0)
                    throw (new Exception("Value must be positive number"));
                if (!SetConfig("millivoltspercount", value.ToString()))
                    throw (new Exception("Config not set"));
            }
        }
		public int Moisture4maCounts
		{
			get
			{
				int val = 0;
				Int32.TryParse(GetConfig("moisture4macounts"), out val);
				return val;
			}
			set
			{
				if (!_isAwake)
					throw (new Exception("Sensor must be awake to write the configuration"));
				if (value < 0)
					throw (new Exception("Value must be positive number"));
				if (!SetConfig("moisture4macounts", value.ToString()))
					throw (new Exception("Config not set"));

			}
		}
		public int Moisture20maCounts
		{
			get
			{
				int val = 0;
				Int32.TryParse(GetConfig("moisture20macounts"), out val);
				return val;
			}
			set
			{
				if (!_isAwake)
					throw (new Exception("Sensor must be awake to write the configuration"));
				if (value < 0)
					throw (new Exception("Value must be positive number"));
				if (!SetConfig("moisture20macounts", value.ToString()))
					throw (new Exception("Config not set"));

			}
		}
		public int Temperature4maCounts
		{
			get
			{
				int val = 0;
				Int32.TryParse(GetConfig("temperature4macounts"), out val);
				return val;
			}
			set
			{
				if (!_isAwake)
					throw (new Exception("Sensor must be awake to write the configuration"));
				if (value < 0)
					throw (new Exception("Value must be positive number"));
				if (!SetConfig("temperature4macounts", value.ToString()))
					throw (new Exception("Config not set"));

			}
		}
		public int Temperature20maCounts
		{
			get
			{
				int val = 0;
				Int32.TryParse(GetConfig("temperature20macounts"), out val);
				return val;
			}
			set
			{
				if (!_isAwake)
					throw (new Exception("Sensor must be awake to write the configuration"));
				if (value < 0)
					throw (new Exception("Value must be positive number"));
				if (!SetConfig("temperature20macounts", value.ToString()))
					throw (new Exception("Config not set"));

			}
		}
		public int BadReadingCounts
		{
			get
			{
				int val = 0;
				Int32.TryParse(GetConfig("badreadingcounts"), out val);
				return val;
			}
			set
			{
				if (!_isAwake)
					throw (new Exception("Sensor must be awake to write the configuration"));
				if (value < 0)
					throw (new Exception("Value must be positive number"));
				if (!SetConfig("badreadingcounts", value.ToString()))
					throw (new Exception("Config not set"));

			}
		}
		public int LowBatteryCounts
		{
			get
			{
				int val = 0;
				Int32.TryParse(GetConfig("lowbatterycounts"), out val);
				return val;
			}
			set
			{
				if (!_isAwake)
					throw (new Exception("Sensor must be awake to write the configuration"));
				if (value < 0)
					throw (new Exception("Value must be positive number"));
				if (!SetConfig("lowbatterycounts", value.ToString()))
					throw (new Exception("Config not set"));

			}
		}
		public int BadParamReadCounts
		{
			get
			{
				int val = 0;
				Int32.TryParse(GetConfig("badparamreadcounts"), out val);
				return val;
			}
			set
			{
				if (!_isAwake)
					throw (new Exception("Sensor must be awake to write the configuration"));
				if (value < 0)
					throw (new Exception("Value must be positive number"));
				if (!SetConfig("badparamreadcounts", value.ToString()))
					throw (new Exception("Config not set"));

			}
		}

        public SI162PulseOutputMode PulseOutputMode
        {
            get
            {
                // As with the other text-valued settings, matching is case-insensitive and
                // unrecognised text maps to unknown.
                switch (GetConfig("pulseoutputmode").ToLower())
                {
                    case "opendrain": return SI162PulseOutputMode.opendrain;
                    case "pushpull": return SI162PulseOutputMode.pushpull;
                    default: return SI162PulseOutputMode.unknown;
                }
            }
            set
            {
                if (!_isAwake)
                    throw (new Exception("Sensor must be awake to write the configuration"));
                // Accepts opendrain, pushpull and anything between them in the enum's order; the
                // member name is written as the value.
                if (value < SI162PulseOutputMode.opendrain || value > SI162PulseOutputMode.pushpull)
                    throw (new Exception("Value must be a valid soil type"));
                if (!SetConfig("pulseoutputmode", value.ToString()))
                    throw (new Exception("Config not set"));
            }
        }
        /// <summary>
        /// Use this constructor for actual connections over bluetooth and USB
        /// </summary>
        /// <param name="connection">For Bluetooth and USB devices pass it a stream object</param>
        public SI162ProductConnector(object connection) 
            : base(connection, "SI.162", "Aquaflex", "", "Aquaflex", "")
        {
        }

        /// <summary>
        /// Use this constructor for devices that have a specific stream or are a specific connection client
        /// </summary>
        public SI162ProductConnector(Stream stream) 
            : base(stream, "SI.162", "Aquaflex", "", "Aquaflex", "")
        {
        }

        /// <summary>
        /// Use this constructor for devices wired or connected over wifi
        /// </summary>
        public SI162ProductConnector(TcpClient client) 
            : base(client, "SI.162", "Aquaflex", "", "Aquaflex", "")
        {
        }

        /// <summary>
        /// Use this constructor for devices simulated from test data
        /// </summary>
        public SI162ProductConnector(IAfSensorTestData testdata) 
            : base("SI.162", "Aquaflex", "999999", "Aquaflex Test Data", "999999")
        {
            _testData = testdata;
            _uid = testdata.UID;
            // Nothing in this constructor runs WakeSensor, so the sensor is marked awake here and
            // the UID comes from the test data.
            _isAwake = true;
        }

		public bool WakeSensor()
		{
			// The loop runs once, then repeats while the post-decrement test passes. With 3 it
			// makes up to four attempts: the checks at 3, 2 and 1 succeed, and the check at 0
			// stops it.
			int retries = 3;
			// Pending input is discarded first so an old reply is not mistaken for the prompt.
			Flush();
			string hdr = string.Empty;
			do
			{
				// A bare carriage return asks for the prompt; a positive count from ReadTo up to
				// '>' is treated as awake.
				Write("\r", 1000);
				_isAwake = (ReadTo('>', 1000, out hdr) > 0);
			} while (retries-- > 0 && !_isAwake);

			// The UID is the text on the last line before the prompt character. For
			// '...\r\nAB12>', st points at the break, moves past it by two, and 'AB12' is stored.
			// A header of five characters or fewer, or one whose last break is at index 0 or after
			// the '>', leaves the identity fields as they were.
			if(hdr.Length > 5)
			{
				int st = hdr.LastIndexOf("\r\n");
                int en = hdr.LastIndexOf('>');
                if (st > 0 && en > st)
                {
					st += 2;
                    _uid = hdr.Substring(st, en - st);
                    // The same UID is copied into the base class's identity fields, and the device
                    // name is built from it.
                    DeviceUid = _uid;
                    ProductSerial = _uid;
                    DeviceName = "Aquaflex " + _uid;
                }
			}
			return _isAwake;
        }

		public bool ResetLogging()
		{
			// Success means only that some reply text came back, not that the device confirmed the
			// clear. SendCommand wakes the sensor if needed.
			string _resp = SendCommand("log clear");
			return _resp.Length>0;
		}

        public bool SetTime(DateTime? time = null)
        {
			if (!_isAwake)
                throw (new Exception("Must wake the sensor before reading"));
            // A null argument means the local clock at the moment of the call.
            if (!time.HasValue)
                time = DateTime.Now;

            // The device receives twelve digits, year through minute, with no seconds. Success
            // again means only a non-empty reply.
            string _resp = SendCommand(string.Format("date {0}", time.Value.ToString("yyyyMMddHHmm")));
			return _resp.Length>0;
        }

        public DateTime GetTime()
        {
            if (!_isAwake)
                throw (new Exception("Must wake the sensor before reading"));

			string _resp = SendCommand(string.Format("date"));
            DateTime date = DateTime.MinValue;
			// The timestamp follows the echoed 'date' line, and 6 is the length of 'date\r\n'.
			// Everything after it must match 'yyyy-MM-dd HH:mm:ss' exactly, since SendCommand has
			// already removed the prompt line; otherwise DateTime.MinValue is returned.
			int start = _resp.IndexOf("date\r\n");
            if (start >= 0)
            {
                start += 6;
                _resp = _resp.Substring(start, _resp.Length - start);
                DateTime.TryParseExact(_resp, "yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeLocal, out date);
            }
            return date;
        }

		public int GetLogCount()
		{
			if (!_isAwake)
				throw (new Exception("Must wake the sensor before reading"));
			
			int cnt = 0;

			// Written and read directly rather than through SendCommand, with a 2000 ms wait, so
			// the whole reply up to the prompt is kept, including its last line.
			Write("log read\r", 1000);
			string hdr;
			// A reply without 'Write pointer:' is treated as an empty log and gives 0.
			if (ReadTo(">", 2000, out hdr) > 0 && hdr.IndexOf("Write pointer:")>=0)
			{
				int start;
				bool overwrap = false;
				// The 'Memory wrapped: ' value runs to the next line break, and only the exact
				// text 'Yes' counts as wrapped; 16 is the length of that label.
				if((start = hdr.IndexOf("Memory wrapped: "))>=0)
				{
					start += 16;
					string overstr = hdr.Substring(start);
					int end = overstr.IndexOf("\r\n");
					if (end > 0)
					{
						overstr = overstr.Substring(0, end);
						overwrap = overstr == "Yes";
					}
				}
				if (overwrap)
				{
					// When wrapped, the count is the fixed 14 * 288 = 4032 records rather than a
					// number read from the reply.
					cnt = 14 * 288;
				}
				else if ((start = hdr.IndexOf("Record ")) >= 0)
				{
					start += 7;
					string numstr = hdr.Substring(start);
					int end = numstr.IndexOf(' ');
					if (end > 0)
					{
						Int32.TryParse(numstr.Substring(0, end), out cnt);
					}
				}
			}
			return cnt;
		}

        /// <summary>
        /// Convenience form that returns temperature and moisture from the other overload, or zeros
        /// with false when the reply held no reading.
        /// </summary>
        public bool TakeCurrentReading(out double Moisture, out double Temperature, AquaflexSoilType soilType = AquaflexSoilType.Clay)
        {
            bool retVal = false;
            Temperature = 0;
            Moisture = 0;

            AquaflexData data;

            if (TakeCurrentReading(out data, soilType))
            {
                retVal = true;
                Temperature = data.Temperature;
                Moisture = data.Moisture;
                
            }
            return retVal;
        }
		public bool TakeCurrentReading(out AquaflexData data, AquaflexSoilType soilType = AquaflexSoilType.Clay)
		{
			bool retVal = false;
			// data is always assigned, so callers get a zeroed object even when false is returned.
			data = new AquaflexData();
			data.Temperature = 0;
			data.Moisture = 0;

			// Wakes the sensor on demand, and throws only if that wake failed.
			if (!_isAwake)
				WakeSensor();
			if (!_isAwake)
				throw (new Exception("Must wake the sensor before reading"));

            // A reading gets a 3000 ms wait, longer than the default. The reply must contain a
            // line starting 'R4' to be parsed at all.
            string _resp = SendCommand("R", 3000);
            if (_resp.Contains("\r\nR4"))
            {
                // The offset skips the line break, the 'R' and one more character, starting from
                // the first '\r\nR' in the reply. The remainder is read as space-separated fields:
                // an unused first token, then corner, then level, then temperature as all
                // remaining text. If the text left after the skip is '1 0.52 0.73 -1.5', corner is
                // 0.52, level 0.73 and temperature -1.5.
                int p = _resp.IndexOf("\r\nR") + 4;
                _resp = _resp.Substring(p, _resp.Length - p);

                int q;
                q = _resp.IndexOf(' ');
                string num = _resp.Substring(0, q);
                q++;
                _resp = _resp.Substring(q, _resp.Length - q);

                q = _resp.IndexOf(' ');
                // Corner and level accept only a decimal point and trailing white space, not a
                // sign, and each must be followed by a space. Double.Parse throws on anything
                // else, so a malformed reply raises an exception rather than returning false.
                double c = Double.Parse(_resp.Substring(0, q), System.Globalization.NumberStyles.AllowTrailingWhite | System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.NumberFormatInfo.InvariantInfo);
                q++;
                _resp = _resp.Substring(q, _resp.Length - q);

                q = _resp.IndexOf(' ');
                double l = Double.Parse(_resp.Substring(0, q), System.Globalization.NumberStyles.AllowTrailingWhite | System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.NumberFormatInfo.InvariantInfo);
                q++;
                _resp = _resp.Substring(q, _resp.Length - q);

                // Temperature alone allows a leading sign, and it takes the rest of the text.
                data.Temperature = Double.Parse(_resp.Substring(0, _resp.Length), System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowTrailingWhite | System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.NumberFormatInfo.InvariantInfo);

                data.Level = l;
                data.Corner = c;

                // Moisture is not read from the device but computed from level and corner for the
                // chosen soil type, so those two must be set first.
                data.CalculateMoisture(soilType);

                retVal = true;
            }
			return retVal;
		}

        public SensorDataCollection DownloadData(DateTime? from = null, DateTime? to = null)
        {
			// Uses the undefined soil type, so each record keeps the moisture the device logged.
			List<ISensorData> data = DownloadSensorData(null, from, to, AquaflexSoilType.Undefined, false, 0);
			var last = data.LastOrDefault();

			// LatestDataTimeStamp is the last record's timestamp, or null when nothing was
			// downloaded.
			SensorProfile prof = new SensorProfile() 
			{ 
				Uid = _uid, 
                LatestDataTimeStamp = (last != null ? (DateTime?)last.DataDateTime : null),
				DataType = "Velsavel.Data.Types.AquaflexData"
			};
			return new SensorDataCollection(prof, data);
        }

        public List<ISensorData> DownloadSensorData()
        {
            return DownloadSensorData(null, null, null, AquaflexSoilType.Undefined, false, 0);
        }

        public List<ISensorData> DownloadSensorData(bool ignorefaults = false)
        {
			// Unlike the other shortcuts, this one passes Clay, so moisture is recalculated from
			// level and corner instead of taken from the log.
			return DownloadSensorData(null, null, null, AquaflexSoilType.Clay, ignorefaults);
        }

        public List<ISensorData> DownloadSensorData(int? useSensorId = null)
        {
            return DownloadSensorData(useSensorId, null, null, AquaflexSoilType.Undefined, false, 0);
        }

        public List<ISensorData> DownloadSensorData(
			DateTime? from = null, 
			DateTime? to = null) 
        { 
            return DownloadSensorData(null, from, to, AquaflexSoilType.Undefined, false, 0);
        }

        public void DownloadSensorDataCancel()
        {
            // Only clears the flag. The running download notices it at its next loop test and
            // returns what it has collected so far, still raising the final 100 event.
            _okToDownload = false;
        }
        public List<ISensorData> DownloadSensorData(
            int? useSensorId = null,
			DateTime? from = null, 
			DateTime? to = null, 
            AquaflexSoilType useSoilType = AquaflexSoilType.Undefined, 
			bool ignoreFaults = false,
            double lmcavg = 0) 
        {
			// Collects every record across all blocks. It supplies the percentage, the resume
			// timestamp and the moving average used for soil recalculation.
			List<AquaflexData> retVal = new List<AquaflexData>();
			
            SensorProfile prof = new SensorProfile() 
			{ 
				Uid = _uid,
				DataType = "Velsavel.Data.Types.AquaflexData"
			};

            // Set before waking, so a cancel from an earlier run does not stop this one.
            _okToDownload = true;

            if (!_isAwake)
                WakeSensor();
            if (!_isAwake)
                throw (new Exception("Must wake the sensor before downloading data"));

            Flush();
			// The total from GetLogCount sizes the job: cnt counts records down, and tcnt is the
			// divisor for percentages. With 0 the loop never runs and only the final 100 event is
			// raised, so the divisions below never see zero.
			int tcnt = GetLogCount();
			string resp;
			int cnt = tcnt;
			string cmd = "dl first\r";
			// A from date makes the first block start at that time; with none, the first command
			// asks for the oldest record.
			DateTime? last = from;

            var sw = new Stopwatch();
            while (cnt > 0 && _okToDownload)
            {
                sw.Restart();

                // Each later block resumes from the timestamp of the last record received, written
                // as twelve digits, year through minute.
                if (!last.HasValue)
                    cmd = "dl first\r";
                else
                    cmd = string.Format("dl {0}\r", last.Value.ToString("yyyyMMddHHmm"));

                // Flushing before each block discards any leftovers from the previous block.
                Flush();

                Write(cmd, 2000);
				int state = 0;
				// The first line gets 2000 ms, and later lines get 1500 ms. A timeout, a cancel or
				// a negative state ends the block.
				int timeout = 2000;
                string[] vals = new string[0];

                // Holds only this block's records, so the block event can pass them on separately.
                List<AquaflexData> InProgressXfer = new List<AquaflexData>();

                while (state >= 0 && ReadTo("\r\n", timeout, out resp) > 0 && _okToDownload)
				{
                    var t = sw.ElapsedMilliseconds;
					timeout = 1500;

                    // A 'Bad Date' reply ends the whole download, not just this block.
                    if (resp.EndsWith("Bad Date\r\n"))
                    {
                        cnt = 0;
                        break;
                    }
                    switch (state)
                    {
                        // State 0 expects the echo of the command. cmd already ends with '\r', so
                        // adding '\n' gives the echoed line; anything else aborts the block with
                        // state -1.
                        case 0:
                            if (resp.EndsWith(cmd + "\n"))
                                state++;
                            else
                                state = -1;
                            break;
                        // States 1 and 2 pass over the next two lines without inspecting their
                        // content.
                        case 1:
                            if (resp.EndsWith("\r\n"))
                                state++;
                            else
                                state = -1;
                            break;
                        case 2:
                            if (resp.EndsWith("\r\n"))
                                state++;
                            else
                                state = -1;
                            break;
                        // State 3 handles data lines until a terminator. 'More' means the next
                        // block resumes from the last record collected. 'Complete' and 'No records
                        // to download' also zero cnt, so no further block is sent. State 4 lets
                        // the loop read one more line, which the default case discards before
                        // ending the block.
                        case 3:
                            if (resp.EndsWith("More\r\n"))
                            {
                                state = 4;
								last = retVal.Last().DataDateTime;
                            }
                            else if (resp.EndsWith("Complete\r\n"))
                            {
                                state = 4;
                                cnt = 0;
                            }
                            else if (resp.EndsWith("No records to download\r\n"))
                            {
                                state = 4;
                                cnt = 0;
                            }
                            else
                            {
                                // A data line must split into exactly six comma fields: timestamp,
                                // corner, level, moisture, temperature, and a sixth that is not
                                // read. Other lines are ignored and do not count down.
                                vals = resp.Split(',');
                                if (vals.Length == 6)
                                {
									DateTime date;
                                    // The timestamp uses day/month/year with a 12-hour clock and
                                    // an AM/PM marker. A line whose date fails to parse is dropped
                                    // but still counts toward cnt below.
                                    if(DateTime.TryParseExact(vals[0], "dd/MM/yyyy hh:mm tt", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeLocal, out date))
                                    {
										double lv,cn,tm,mst;
										// Unparsable numbers become 0.
										Double.TryParse(vals[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out cn);
										Double.TryParse(vals[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out lv);
										Double.TryParse(vals[3], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out mst);
										Double.TryParse(vals[4], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out tm);
                                        // With a defined soil type, the logged moisture is
                                        // replaced. The average of level minus corner is taken
                                        // over at most the last 40 records already collected, not
                                        // including this one. For example, three earlier records
                                        // with a level sum of 3.0 and a corner sum of 1.5 give
                                        // (3.0 - 1.5) / 3 = 0.5, while the first record uses 0.
                                        // This overwrites the lmcavg argument.
                                        if (useSoilType != AquaflexSoilType.Undefined)
                                        {
                                            var sum = retVal.Count;
                                            if (sum > 40)
                                                sum = 40;
                                            var levSum = retVal.Skip(Math.Max(0, retVal.Count() - sum)).Take(sum).Sum(q => q.Level);
                                            var cornSum = retVal.Skip(Math.Max(0, retVal.Count() - sum)).Take(sum).Sum(q => q.Corner);
                                            lmcavg = sum > 0 ? (levSum - cornSum) / (double)sum : 0.0;
                                            mst = AquaflexData.CalculateMoisture(lv,cn,useSoilType,lmcavg);
                                        }
                                        // SensorId is 0 when no id is given. The record goes into
                                        // both the block list and the overall list.
                                        AquaflexData ad = new AquaflexData() { SensorId = useSensorId.HasValue ? useSensorId.Value : 0, Corner = cn, Level = lv, DataTimestamp = date, Temperature = tm, Moisture = mst };
                                        InProgressXfer.Add(ad);
                                        retVal.Add(ad);
                                    }
									// cnt falls for every six-field line, parsed or not. Reaching
									// 0 does not stop the current block; it only prevents another
									// one.
									cnt--;
                                    if (OnDownloadProgressChanged != null)
                                    {
                                        // Integer percentage of the expected total: 150 records
                                        // out of 4032 give 15000 / 4032 = 3.
                                        int per_ = retVal.Count * 100 / tcnt;
                                        var ea = new DownloadProgressEventArgs() { PercentComplete = per_ };
                                        OnDownloadProgressChanged(this, ea);
                                        if (ea.Cancel)
                                        {
                                            // A handler's cancel clears the flag, which stops the
                                            // read loop at its next test.
                                            DownloadSensorDataCancel();
                                        }
                                    }
                                }
							}
							break;
						default:
							state = -1;
							break;
					}
                }
				// The resume point is refreshed from the final record even when the block ended
				// without 'More'.
				var lastitem = retVal.LastOrDefault();
				if (lastitem != null)
					last = lastitem.DataDateTime;

                if (OnDownloadProgressChanged != null)
                {
                    int per = retVal.Count * 100 / tcnt;
                    // Carries a copy of this block's records with the shared profile. Because it
                    // is passed to the same event, DownloadBlockProgressEventArgs must derive from
                    // DownloadProgressEventArgs.
                    var ea = new DownloadBlockProgressEventArgs() { PercentComplete = per, BlockSensorDataCollection = new SensorDataCollection(prof,InProgressXfer.ToList<ISensorData>()) };
                    OnDownloadProgressChanged(this, ea);
                    if (ea.Cancel)
                    {
                        DownloadSensorDataCancel();
                    }
                }

                // A block that produced no records ends the download, so a device that keeps
                // answering without data cannot keep the loop running.
                if (InProgressXfer.Count == 0)
                    cnt = 0;

                var t2 = sw.ElapsedMilliseconds;
                sw.Restart();
            }
			
			var data = retVal;
            if (OnDownloadProgressChanged != null)
            {
                // The 100 event is raised even after a cancel or an early stop.
                OnDownloadProgressChanged(this, new DownloadProgressEventArgs() { PercentComplete = 100 });
            }
            return data.ToList<ISensorData>();
        }

        /// <summary>
        /// Sends an SI-12Supra command to a SI162 sensor over its serial connection
        /// </summary>
        /// <example>
        /// string respons = SendCommand("help");
        /// </example>
        /// <remarks>If there is no carriage return on the end of the command one will get added. </remarks>
        /// <param name="cmd">The SI-12 Suprea command to send</param>
        /// <param name="timeout">How long in milliseconds to wait for a response. Defaults to one second.</param>
        public string SendCommand(string cmd, int timeout = 1000)
        {
            string retVal = string.Empty;
            if (!_isAwake)
            {
                WakeSensor();
            }

            if (_isAwake)
            {
                // A carriage return anywhere in cmd, not only at its end, stops one from being
                // added.
                if (cmd.LastIndexOf('\r') == -1)
                    cmd += "\r";
                // The write always uses 1000 ms; the timeout argument applies only to waiting for
                // the prompt.
                Write(cmd, 1000);
                if (ReadTo('>', timeout, out retVal) > 0)
                {
                    // Everything from the last line break onward is removed, which drops the final
                    // line holding the prompt, so 'cmd\r\nvalue\r\nAB12' becomes 'cmd\r\nvalue'. A
                    // break at index 0 is left in place. If the sensor could not be woken, the
                    // empty string is returned.
                    int st = retVal.LastIndexOf("\r\n");
                    if (st > 0)
                        retVal = retVal.Substring(0, st);
                }
            }
            return retVal;
        }

        public string GetConfig(string name)
        {
            // Unlike SendCommand, this does not wake the sensor, so every property getter that
            // reads configuration throws on a sleeping sensor.
            if (!_isAwake)
            {
                throw (new Exception("Sensor must be awake to read the configuration"));
            }

            // The reply is located by its echo of the command, and the value is the text after it
            // with surrounding CR and LF removed; 'param get soiltype\r\nclay' gives 'clay'.
            // Without the echo, the whole reply is returned unchanged.
            string c = string.Format("param get {0}", name);
            string resp = SendCommand(c, 1500);
            int st = resp.IndexOf(c);
            if (st >= 0)
            {
                st += c.Length;
                resp = resp.Substring(st, resp.Length - st).Trim(new char[] { '\r', '\n' });
            }
            return resp;
        }

        public bool SetConfig(string name, string val)
        {
            if (!_isAwake)
            {
                throw (new Exception("Sensor must be awake to write the configuration"));
            }

            //Return  Param set sdi12address 2

            string c = string.Format("param set {0} {1}", name, val);
            // Waits 2000 ms. Success is judged only by the confirmation text, without comparing
            // the value echoed back.
            string resp = SendCommand(c, 2000);
            return resp.Contains("Param set");
        }
    }
}
