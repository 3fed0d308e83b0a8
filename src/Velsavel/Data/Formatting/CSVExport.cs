/*
 * Writes sensor readings as UTF-8 CSV text, either to a caller's stream or to a returned string.
 * Readings are held per sensor profile and are added through the constructors or AddSensorAndData.
 * WriteContents(Stream) writes an optional site line, then a header with one or more columns per
 * sensor, chosen by its DataType and, for depth data, its DataTypeTag. It then writes one row for
 * each reading of the first sensor. Each other sensor's readings join a row only on an exact
 * Timestamp match. Times and numbers are formatted with ExportCultureInfo, and text reaches the
 * stream only through the Append and AppendLine stream extensions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Velsavel.Data.Types;
using System.IO;
using System.Globalization;

namespace Velsavel.Data.Formatting
{
    public class CSVExport : CSVFileTool
    {
        /// <summary>
        /// Written into the Version= field of the site details line.
        /// </summary>
        public const string CSVFileFormatVersion = "11";

        /// <summary>
        /// Maps each sensor profile to its list of readings. The first key it yields is the master
        /// sensor, and the master's readings decide which rows exist.
        /// </summary>
        private SensorDataCollection sensorsAndData = new SensorDataCollection();
        private string fileSiteName = string.Empty;
        /// <summary>
        /// A blank location or identifier name is filled from the master sensor's Uid or Name
        /// during WriteContents, and the filled value stays in the field for later writes.
        /// </summary>
        private string fileLocationName = string.Empty;
        private string fileIdentifierName = string.Empty;
        /// <summary>
        /// Zone passed to ToTimeZoneFromUtc for every row's time; it stays UTC unless
        /// ExportTimeZoneInfo or AssumeUtcDateTime changes it.
        /// </summary>
        private TimeZoneInfo exportTimeZone = TimeZoneInfo.Utc;
        /// <summary>
        /// Every constructor chain reaches the parameterless constructor, so this starts as the
        /// CSVCommon culture and formats all date and number text.
        /// </summary>
        private CultureInfo exportCulture;

        private Boolean _assumeUtc = SensorData.DataTimeKind == DateTimeKind.Utc;
        private bool _exportSiteDetailsHeader = true;
        /// <summary>
        /// Chooses the header column form: with a sensor Uid of S7, a voltage column is headed
        /// Voltage[S7] when true and Voltage when false.
        /// </summary>
        private bool _exportIncludeSensorIdInHeader = true;
        /// <summary>
        /// When true, the header gains a leading Sensor Number column and each row starts with the
        /// master sensor's Uid.
        /// </summary>
        private bool _exportIncludeSensorIdInRows = false;
        private string _exportTimeDateHeaderLabel = "Date/Time";


        public string SiteName
        {
            get { return fileSiteName; }
            set { fileSiteName = value; }
        }

        public string LocationName
        {
            get { return fileLocationName; }
            set { fileLocationName = value; }
        }

        public string IdentifierName
        {
            get { return fileIdentifierName; }
            set { fileIdentifierName = value; }
        }

        /// <summary>
        /// Reports the collection's own Count for sensorsAndData.
        /// </summary>
        public int Count
        {
            get { return sensorsAndData.Count; }
        }

        /// <summary>
        /// Used to set export time-zone for date-time fields when calling ToString
        /// </summary>
        public TimeZoneInfo ExportTimeZoneInfo
        {
            get { return exportTimeZone; }
            set { exportTimeZone = value; }
        }

        /// <summary>
        /// Replacing this changes how both dates and numbers are written, so a culture with a comma
        /// decimal separator would place extra commas inside fields.
        /// </summary>
        public CultureInfo ExportCultureInfo
        {
            get { return exportCulture; }
            set { exportCulture = value; }
        }

        [Obsolete("Set Timezone using ExportTimeZoneInfo")]
        public Boolean AssumeUtcDateTime
        {
            // True for any zone whose base offset is zero, not only UTC, and daylight saving is
            // not considered. The setter maps false to the machine's local zone.
            get { return exportTimeZone.BaseUtcOffset == new TimeSpan(0); }
            set { exportTimeZone = value ? TimeZoneInfo.Utc : TimeZoneInfo.Local; }
        }


        public bool IncludeSiteDetails
        {
            get { return _exportSiteDetailsHeader; }
            set { _exportSiteDetailsHeader = value; }
        }

        public bool IncludeSensorUIDInHeader
        {
            get { return _exportIncludeSensorIdInHeader; }
            set { _exportIncludeSensorIdInHeader = value; }
        }

        public bool IncludeSensorUIDInRows
        {
            get { return _exportIncludeSensorIdInRows; }
            set { _exportIncludeSensorIdInRows = value; }
        }



        public CSVExport()
        {
            exportCulture = CSVCommon.GetCSVCulture();
        }

        /// <summary>
        /// Keeps the caller's collection instance rather than copying it, so later AddSensorAndData
        /// calls also change the caller's collection.
        /// </summary>
        public CSVExport(SensorDataCollection SensorsAndData) : this()
        {
            sensorsAndData = SensorsAndData;
        }

        public CSVExport(SensorDataCollection SensorsAndData, string SiteName) : this(SensorsAndData)
        {
            fileSiteName = SiteName;
        }

        public CSVExport(SensorDataCollection SensorsAndData, string SiteName, string LocationName, string IdentifierName) : this(SensorsAndData)
        {
            fileSiteName = SiteName;
            fileLocationName = LocationName;
            fileIdentifierName = IdentifierName;
        }

        public CSVExport(Dictionary<SensorProfile, IEnumerable<ISensorData>> SensorsAndData)
            : this()
        {
            // Copies each sequence into a new list and adds the profiles in the dictionary's
            // enumeration order, which fixes column order and the master sensor.
            foreach (SensorProfile spr in SensorsAndData.Keys)
                sensorsAndData.Add(spr, SensorsAndData[spr].ToList());
        }

        public CSVExport(Dictionary<SensorProfile, IEnumerable<ISensorData>> SensorsAndData, string SiteName)
            : this(SensorsAndData)
        {
            fileSiteName = SiteName;
        }

        public CSVExport(Dictionary<SensorProfile, IEnumerable<ISensorData>> SensorsAndData, string SiteName, string LocationName, string IdentifierName)
            : this(SensorsAndData, SiteName)
        {
            fileLocationName = LocationName;
            fileIdentifierName = IdentifierName;
        }

        public CSVExport(SensorProfile profile, IEnumerable<ISensorData> data)
            : this()
        {
            // The sequence is copied with ToList, so later changes to the caller's source do not
            // reach the export.
            sensorsAndData.Add(profile, data.ToList());
        }

        public CSVExport(SensorProfile profile, IEnumerable<ISensorData> data, string SiteName)
            : this(profile, data)
        {
            fileSiteName = SiteName;
        }

        /// <summary>
        /// For a profile already present, the new readings are appended to its stored list. For a
        /// new profile, a List argument is stored as the same instance, so this class and the
        /// caller then share it; any other sequence is copied.
        /// </summary>
        public void AddSensorAndData(SensorProfile profile, IEnumerable<ISensorData> data)
        {
            if (sensorsAndData.ContainsKey(profile))
            {
                List<ISensorData> newData = sensorsAndData[profile];
                newData.AddRange(data);
                sensorsAndData[profile] = newData;
                return;
            }
            if(data is List<ISensorData>)
                sensorsAndData.Add(profile, data as List<ISensorData>);
            else
                sensorsAndData.Add(profile, data.ToList());
        }

        /// <summary>
        /// Returns the live collection, not a copy, so edits made through it change later output.
        /// </summary>
        public SensorDataCollection GetSensorAndData()
        {
            return sensorsAndData;
        }

        /// <summary>
        /// The string overloads go through the stream overloads, and only WriteContents(Stream)
        /// builds the CSV text.
        /// </summary>
        public string GenerateContents()
        {
            return WriteContents();
        }

        public void GenerateContents(Stream stream)
        {
            WriteContents(stream);
        }

        public string WriteContents()
        {
            string filePath;
            // Writes into memory, then rewinds to the start so the reader sees the bytes just
            // written. StreamReader decodes with UTF-8 by default, which matches the extensions'
            // encoding. An empty collection yields an empty string.
            using (var stream = new MemoryStream())
            {
                GenerateContents(stream);
                stream.Position = 0;
                using (var sr = new StreamReader(stream))
                {
                    filePath = sr.ReadToEnd();
                }
            }
            return filePath;
        }

        public void WriteContents(Stream stream)
        {
            Stream sb = stream;
            // With no sensors, nothing is written, not even the header.
            if (sensorsAndData.Keys.Count == 0)
                return;
            SensorProfile masterSensor = sensorsAndData.Keys.First();
            string columnDataFormat = (_exportIncludeSensorIdInHeader) ? ",{0}[{1}]" : ",{0}";
            // Only null, empty or whitespace names are replaced, and a null Uid or Name gives an
            // empty value.
            if (string.IsNullOrWhiteSpace(fileLocationName))
                fileLocationName = masterSensor.Uid == null ? "" : masterSensor.Uid;//build from datasource
            if (string.IsNullOrWhiteSpace(fileIdentifierName))
                fileIdentifierName = masterSensor.Name == null ? "" : masterSensor.Name;//build from datasource

            //Header
            if (_exportSiteDetailsHeader)
                sb.AppendLine(string.Format("Site={0},Location={1},Name={2},Version={3}",
                    (fileSiteName == null ? "" : fileSiteName).Replace(',', '.'),
                    (fileLocationName == null ? "" : fileLocationName).Replace(',', '.'),
                    (fileIdentifierName == null ? "" : fileIdentifierName).Replace(',', '.'),
                    CSVFileFormatVersion));

            // This leading header column lines up with the Uid prefix that each data row gets when
            // the same flag is on.
            if (_exportIncludeSensorIdInRows)
                sb.Append("Sensor Number,");
            sb.Append(_exportTimeDateHeaderLabel);

            // Columns follow the collection's key order, so the master comes first. AquaflexData
            // adds two columns and CoordinateData four, in the same order AppendDataToRow writes
            // their values.
            foreach (SensorProfile sensor in sensorsAndData.Keys)
            {
                switch (sensor.DataType)
                {
                    case "Velsavel.Data.Types.VoltageData":
                        sb.Append(string.Format(columnDataFormat, "Voltage", sensor.Uid));
                        break;
                    case "Velsavel.Data.Types.TemperatureData":
                        sb.Append(string.Format(columnDataFormat, "Temperature", sensor.Uid));
                        break;
                    case "Velsavel.Data.Types.VolumeData":
                        sb.Append(string.Format(columnDataFormat, "Volume", sensor.Uid));
                        break;
                    case "Velsavel.Data.Types.AquaflexData":
                        sb.Append(string.Format(columnDataFormat, "AquaflexM", sensor.Uid));
                        sb.Append(string.Format(columnDataFormat, "AquaflexT", sensor.Uid));
                        break;
                    case "Velsavel.Data.Types.CoordinateData":
                        sb.Append(string.Format(columnDataFormat, "CoordLat", sensor.Uid));
                        sb.Append(string.Format(columnDataFormat, "CoordLong", sensor.Uid));
                        sb.Append(string.Format(columnDataFormat, "CoordElev", sensor.Uid));
                        sb.Append(string.Format(columnDataFormat, "CoordAccu", sensor.Uid));
                        break;
                    case "Velsavel.Data.Types.DepthData":
                        // These tag lists must match those in AppendDataToRow so that a RainGauge
                        // or WellDepth label sits over a value scaled by 1000. Other tags get a
                        // Depth label over the unscaled value.
                        switch (sensor.DataTypeTag)
                        {
                            case "raingauge":
                            case "raingaugemanual":
                            case "raingauge1":
                            case "raingauge2":
                            case "raingauge3":
                            case "raingauge4":
                                sb.Append(string.Format(columnDataFormat, "RainGauge", sensor.Uid));
                                break;
                            case "welldepth":
                            case "hydrologger":
                            case "pt12":
                                sb.Append(string.Format(columnDataFormat, "WellDepth", sensor.Uid));
                                break;
                            default:
                                sb.Append(string.Format(columnDataFormat, "Depth", sensor.Uid));
                                break;
                        }
                        break;
                    case "Velsavel.Data.Types.DigitalActiveTimeData":
                        sb.Append(string.Format(columnDataFormat, "TimeActive", sensor.Uid));
                        break;
                    case "Velsavel.Data.Types.DigitalStateData":
                        sb.Append(string.Format(columnDataFormat, "State", sensor.Uid));
                        break;
                    case "Velsavel.Data.Types.AnalogData":
                        sb.Append(string.Format(columnDataFormat, "Analog", sensor.Uid));
                        break;
                    case "Velsavel.Data.Types.PercentData":
                        sb.Append(string.Format(columnDataFormat, "Percent", sensor.Uid));
                        break;
                    default:
                        // An unknown type still gets one column, written as ",[]" with Uid headers
                        // on and "," with them off, to match the single blank field written in
                        // each row.
                        sb.Append(string.Format(columnDataFormat, "", ""));
                        break;
                }
            }
            sb.AppendLine();

            //Data
            List<SensorProfile> minorSensors = sensorsAndData.Keys.ToList();
            // Removing the master, which was the first key, leaves the other sensors in the same
            // order as their header columns.
            minorSensors.Remove(masterSensor);

            // Rows are written in the master's stored order. A reading from another sensor whose
            // Timestamp matches no master reading is never written.
            foreach (ISensorData data in sensorsAndData[masterSensor])
            {
                if (_exportIncludeSensorIdInRows)
                    sb.Append(string.Format("{0},", masterSensor.Uid));
                string dateTime = "";
                DateTime d = DateTime.SpecifyKind(data.DataDateTimeUtc, DateTimeKind.Utc);
                if (d.Kind != DateTimeKind.Utc)
                    throw new Exception("CSV export time kind is not UTC");
                // DateTime.ToString with a culture uses its short date plus long time pattern, so
                // the field reads as day/month/year then hh:mm with a.m. or p.m., with no seconds.
                dateTime = d.ToTimeZoneFromUtc(exportTimeZone).ToString(exportCulture);
                sb.Append(dateTime);

                AppendDataToRow(data, sb, masterSensor.DataType, masterSensor.DataTypeTag);

                foreach (SensorProfile sensor in minorSensors)
                {
                    // For each row, this scans the sensor's whole list for the first reading with
                    // exactly the same Timestamp. When there is no match, a single comma is
                    // written, which fills one column.
                    ISensorData syncSensorEval = sensorsAndData[sensor].Where(item => item.Timestamp == data.Timestamp).FirstOrDefault();
                    if (syncSensorEval == null)
                        sb.Append(",");
                    else
                        AppendDataToRow(syncSensorEval, sb, sensor.DataType, sensor.DataTypeTag);
                        
                }

                sb.AppendLine();
            }
        }

        /// <summary>
        /// Takes the branch from the reading's runtime type name with an empty subtype, so a
        /// DepthData reading takes the unscaled default branch.
        /// </summary>
        private void AppendDataToRow(ISensorData data, Stream sb)
        {
            AppendDataToRow(data, sb, data.GetType().FullName, "");
        }

        /// <summary>
        /// Writes a leading comma before each value. Each reading is cast to the type named by
        /// dataType, so a dataType that differs from the reading's real type makes the cast throw.
        /// </summary>
        private void AppendDataToRow(ISensorData data, Stream sb, string dataType, string subtype = "")
        {
            switch (dataType)
            {
                case "Velsavel.Data.Types.VoltageData":
                    // Value times 1000, rounded to a whole number; for example, 3.2714 becomes
                    // 3271.4 and prints as 3271.
                    sb.Append(",{0}", (((VoltageData)data).Value * 1000d).ToString("0", exportCulture));
                    break;
                case "Velsavel.Data.Types.TemperatureData":
                    // F2 keeps two decimals, so 21.456 prints as 21.46.
                    sb.Append(",{0}", ((TemperatureData)data).Value.ToString("F2", exportCulture));
                    break;
                case "Velsavel.Data.Types.VolumeData":
                    // Convert.ToString uses the value's default format with exportCulture, so the
                    // number of decimals is not fixed.
                    sb.Append(",{0}", Convert.ToString(((VolumeData)data).Value, exportCulture));
                    break;
                case "Velsavel.Data.Types.AquaflexData":
                    sb.Append(",{0}", ((AquaflexData)data).Moisture.ToString("F2", exportCulture));
                    sb.Append(",{0}", ((AquaflexData)data).Temperature.ToString("F2", exportCulture));
                    break;
                case "Velsavel.Data.Types.CoordinateData":
                    // Latitude and longitude get seven decimals, and elevation and accuracy get
                    // three.
                    sb.Append(",{0}", ((CoordinateData)data).Latitude.ToString("F7", exportCulture));
                    sb.Append(",{0}", ((CoordinateData)data).Longitude.ToString("F7", exportCulture));
                    sb.Append(",{0}", ((CoordinateData)data).Elevation.ToString("F3", exportCulture));
                    sb.Append(",{0}", ((CoordinateData)data).Accuracy.ToString("F3", exportCulture));
                    break;
                case "Velsavel.Data.Types.DepthData":
                    // Each of the three tag groups multiplies by 1000. A Value of 0.0125 therefore
                    // prints as 12.50 under a rain gauge tag but as 0.01 in the default branch.
                    switch (subtype)
                    {
                        case "raingauge":
                        case "raingaugemanual":
                        case "raingauge1":
                        case "raingauge2":
                        case "raingauge3":
                        case "raingauge4":
                            sb.Append(",{0}", (((DepthData)data).Value * 1000d).ToString("F2", exportCulture));
                            break;
                        case "welldepth":
                        case "hydrologger":
                            sb.Append(",{0}", (((DepthData)data).Value * 1000d).ToString("F2", exportCulture));
                            break;
                        case "pt12":
                            sb.Append(",{0}", (((DepthData)data).Value * 1000d).ToString("F2", exportCulture));
                            break;
                        default:
                            sb.Append(",{0}", ((DepthData)data).Value.ToString("F2", exportCulture));
                            break;
                    }
                    break;
                case "Velsavel.Data.Types.DigitalActiveTimeData":
                    sb.Append(",{0}", Convert.ToString(((DigitalActiveTimeData)data).Value, exportCulture));
                    break;
                case "Velsavel.Data.Types.DigitalStateData":
                    sb.Append(",{0}", Convert.ToString(((DigitalStateData)data).Value, exportCulture));
                    break;
                case "Velsavel.Data.Types.AnalogData":
                    sb.Append(",{0}", ((AnalogData)data).Value.ToString("F2", exportCulture));
                    break;
                case "Velsavel.Data.Types.PercentData":
                    sb.Append(",{0}", ((PercentData)data).Value.ToString("F2", exportCulture));
                    break;
                default:
                    // One blank field for an unknown type, matching its single header column.
                    sb.Append(",");//Add blank 
                    break;
            }
        }

    }
}
