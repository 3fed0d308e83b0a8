/*
 * Reads a sensor-logger CSV stream with two header lines followed by timestamped data rows, and
 * turns it into per-sensor lists of typed readings. ProcessFileHeaders reads the first line for
 * site details and the second for column definitions, then builds the `sensors` list that
 * ProcessFile later fills by column position. ProcessFile must therefore run after a header pass,
 * and GetSensorsData does both in that order on the same seekable stream. Rows that fail to parse
 * are recorded in ProcessingExceptions rather than thrown. GuessFileUid derives one identifier
 * from the trimmed column UIDs collected during the header pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Globalization;
using System.IO;
using Velsavel.Data.Types;

namespace Velsavel.Data.Formatting
{
	/// <summary>
	/// CSV data file 
	/// </summary>
	public class CSVImport : CSVFileTool
	{
        #region private field

        /// <summary>
        /// Text found between the brackets of each second-line header column that the loop visits,
        /// in column order.
        /// </summary>
        private List<string> _uids = new List<string>();
        /// <summary>
        /// UIDs of non-Aquaflex columns with a trailing suffix removed; GuessFileUid works only
        /// from this list.
        /// </summary>
        private List<string> _uidstrimed = new List<string>();
        private string _site = null;
        private string _location = null;
        private string _name = null;
        private string _version = null;
        private string[] dataColumns;
		private string _filename;
		/// <summary>
		/// Culture used for both date and number parsing of data rows; set from
		/// CSVCommon.GetCSVCulture in the constructor.
		/// </summary>
		private CultureInfo importCulture;


        /// <summary>
        /// One entry per sensor in header order; ProcessFile maps each data column to an entry here
        /// by its position.
        /// </summary>
        private List<ProcessedSensor> sensors;
        private List<Exception> processingExceptions = new List<Exception>();

		/// <summary>
		/// Zone whose offset is applied to parsed row timestamps before they are converted to UTC.
		/// </summary>
		private TimeZoneInfo importTimeZone = TimeZoneInfo.Utc;

		private bool _assumeUtc = (SensorData.DataTimeKind==DateTimeKind.Utc);
		
		#endregion

		#region properties

		/// <summary>
		/// Get Site value from CSV Header
		/// </summary>
		public string Site
		{
			get
			{
				return _site;
			}
		}
		
		/// <summary>
		/// Get Location value from CSV Header
		/// </summary>
		public string Location
		{
			get
			{
				return _location;
			}
		}

		/// <summary>
		/// Get Name value from CSV header
		/// </summary>
		public string Name
		{
			get
			{
				return _name;
			}
		}

		public string Version
		{
			get
			{
				return _version;
			}
		}

		public IEnumerable<Exception> ProcessingExceptions
		{
			get
			{
				return processingExceptions;
			}
		}

		public TimeZoneInfo ImportTimeZoneInfo
		{
			get
			{
				return importTimeZone;
			}
			set
			{
				importTimeZone=value;
			}
		}

        public CultureInfo ImportCultureInfo
        {
            get
            {
                return importCulture;
            }
            set
            {
                importCulture = value;
            }
        }

		[Obsolete("Set Timezone using ExportTimeZoneInfo")]
		public bool AssumeUtcDateTime
		{
			get
			{
				// Any zone with a zero base offset reports true, not only UTC itself.
				return (importTimeZone.BaseUtcOffset==TimeSpan.Zero);
			}
			set
			{
				// False selects the machine's local zone instead of UTC.
				importTimeZone= value?TimeZoneInfo.Utc:TimeZoneInfo.Local;
			}
		}

		public IEnumerable<SensorProfile> Sensors
		{
			get
			{
				return sensors.AsEnumerable<SensorProfile>();
			}
		}

		#endregion

		#region ctor

		/// <summary>
		/// Ctor for CSVImport. Sets default import culture.
		/// </summary>
        public CSVImport()
		{
          importCulture = CSVCommon.GetCSVCulture();
		}

		/// <summary>
		/// Reads both header lines at once, so Site, Name and the sensor list are usable before any
		/// data rows are read.
		/// </summary>
		public CSVImport(Stream filestream, string filename):this()
        {
            _filename = filename;
            ProcessFileHeaders(filestream);
        }

		#endregion

		#region public methods
        /// <summary>
        /// Parses the data values from a stream, and returns them grouped by sensor
        /// </summary>
		/// <param name="filestream"></param>
        /// <returns>SensorDataCollection</returns>
        public SensorDataCollection GetSensorsData(Stream filestream)
        {
            // A fresh header pass runs first so new empty DataList collections exist, and
            // ProcessFile appends into those lists.
            SensorDataCollection newSensors = new SensorDataCollection();

            ProcessFileHeaders(filestream);
            foreach (var sensor in ProcessFile(filestream))
            {
                SensorProfile descriptor=sensor;
                // Each sensor is both the key and the source of its readings; ToList copies the
                // readings into a new list for the collection.
                newSensors.Add(descriptor, sensor.DataList.ToList());
            }

            return newSensors;
        }

       

		private void ProcessFileHeaders(Stream filestream)
		{  
			// Both passes rewind the stream, so it must support setting Position.
			filestream.Position=0;
			// The reader is created with leaveOpen true so the caller's stream stays open for the
			// later ProcessFile pass.
			using (StreamReader reader = new StreamReader(filestream, Encoding.UTF8, false, 2048, true))
            {
				string headerLine = string.Empty;
				string[] dataColumns = new string[0];
				List<ProcessedSensor> sensors=new List<ProcessedSensor>();

				// Reset on every header pass so UIDs from a previous read do not accumulate.
				_uids = new List<string>();
				_uidstrimed = new List<string>();

                if (reader.BaseStream.Position!=0 && reader.BaseStream.CanSeek)
                {
                    reader.BaseStream.Seek(0, SeekOrigin.Begin);
                }
                if (reader.EndOfStream)
                {
                    throw new Exception(string.Format("Stream contains no data"));
                }
                
                headerLine = reader.ReadLine();
										
				// process the first line which contains site info
				string[] headers = headerLine.Split(',');
				for(int i = 0; i < headers.Length; i++)
				{
					string header = headers[i];
					// Only the first '=' splits the field, so "Name=a=b" yields the value "a=b".
					int length = header.IndexOf('=');
					if(length < 0)
						throw new Exception(string.Format("File header column {0} has malformed entry", i));

					// The post-increment moves `length` past the '=', so the Substring calls below
					// start at the value.
					string key = header.Substring(0, length++);
					switch(i)
					{
					      case 0:
							        _site = header.Substring(length, header.Length - length);
							        break;

					      case 1:
							        _location = header.Substring(length, header.Length - length);
							        break;

					      case 2:
							        _name = header.Substring(length, header.Length - length);
							        break;

					      case 3:
							        _version = header.Substring(length, header.Length - length);
							        break;
					}
				}

				// process the second line which contains sensor info
                headerLine = reader.ReadLine();
                
                // Trailing commas are trimmed first so empty columns at the end of the line create
                // no sensor.
                dataColumns = headerLine.TrimEnd(',').Split(',');
				int i2=0;

				// cycle through the sensor columns to ensure that we have a known type
				for(int i = 0; i < dataColumns.Length; i++)
                {
                    string name = dataColumns[i];
					if (i==0)
					{
						if (!name.Contains("Time/Date") && !name.Contains("Date/Time"))
						{
							throw new Exception(string.Format("Time/Date header is not in the expected place"));
						}
						continue;	//because this is the column time or date column
					}

					// Each data column header has the form Type[UID], for example "Volume[0A1B]",
					// which gives type "Volume" and UID "0A1B".
					int end=name.IndexOf('[');
					int endEnd=name.IndexOf(']');
					if (end<0 || endEnd<0 || endEnd<end)
						throw new Exception(string.Format("Data header {0} has malformed UID", i));
					string tmp=name.Substring(0,end);
					string uids = name.Substring(end+1,endEnd-(end+1));
                    _uids.Add(uids);
					if(tmp != "AquaflexM" && tmp != "AquaflexT")
					{
						string uid = uids;

						// UIDs longer than two characters lose a suffix: four characters if the
						// last "14" starts exactly four from the end and is not at index 0,
						// otherwise two. For example, "XYZ1400" becomes "XYZ" and "XYZ0203"
						// becomes "XYZ02".
						if(uid.Length > 2)
						{
							int ind = uid.LastIndexOf("14");
							if(ind > 0 && ind == (uid.Length - 4))
								uid = uid.Remove(uid.Length - 4, 4);
							else
								uid = uid.Remove(uid.Length - 2, 2);
						}
						_uidstrimed.Add(uid);
					}
					i2++;
					switch (tmp)
					{
						case "Volume": sensors.Add(new ProcessedSensor { DataType = typeof(VolumeData).FullName, Uid = uids, Name = _name, SourceName = _site, DataList = new List<VolumeData>(), ColumnNumber = i, ColumnName=tmp });
							break;
						// An AquaflexM column absorbs the following AquaflexT column through i++,
						// so AquaflexT reaches its own case only when it appears alone.
						case "AquaflexM": sensors.Add(new ProcessedSensor { DataType = typeof(AquaflexData).FullName, Uid = uids, Name = _name, SourceName = _site, DataList = new List<AquaflexData>(), ColumnNumber = i, ColumnName = "Aquaflex" });
							i2++;
							i++;
							break;
						case "AquaflexT": throw new Exception("Malformed header, AquaflexT found without a proceeding AquaflexM");
						// A CoordLat column absorbs the next two header columns, CoordLong and
						// CoordElev, through i+=2; CoordLong or CoordElev on their own throw.
						case "CoordLat": sensors.Add(new ProcessedSensor { DataType = typeof(CoordinateData).FullName, Uid = uids, Name = _name, SourceName = _site, DataList = new List<CoordinateData>(), ColumnNumber = i, ColumnName="Coordinate" });
							i2+=2;
							i+=2;
							break;
						case "CoordLong": throw new Exception("Malformed header, CoordLong found without a proceeding CoordLat");
						case "CoordElev": throw new Exception("Malformed header, CoordElev found without a proceeding CoordLat or CoordLong");
						case "Voltage": sensors.Add(new ProcessedSensor { DataType = typeof(VoltageData).FullName, Uid = uids, Name = _name, SourceName = _site, DataList = new List<VoltageData>(), ColumnNumber = i, ColumnName=tmp });
							break;
						case "State": sensors.Add(new ProcessedSensor { DataType = typeof(DigitalStateData).FullName, Uid = uids, Name = _name, SourceName = _site, DataList = new List<DigitalStateData>(), ColumnNumber = i, ColumnName=tmp });
							break;
						case "TimeActive": sensors.Add(new ProcessedSensor { DataType = typeof(DigitalActiveTimeData).FullName, Uid = uids, Name = _name, SourceName = _site, DataList = new List<DigitalActiveTimeData>(), ColumnNumber = i, ColumnName=tmp });
							break;
						// Depth, WellDepth and RainGauge share DepthData and differ by
						// TypeOfSensor and DataTypeTag; ProcessFile also scales them differently.
						case "Depth": sensors.Add(new ProcessedSensor {DataType=typeof(DepthData).FullName,Uid=uids,Name=_name,SourceName=_site,DataList=new List<DepthData>(),TypeOfSensor=tmp,DataTypeTag="depth", ColumnNumber=i, ColumnName=tmp }); 
							break;
						case "WellDepth": sensors.Add(new ProcessedSensor { DataType = typeof(DepthData).FullName,Uid=uids,Name=_name,SourceName=_site,DataList=new List<DepthData>(),TypeOfSensor=tmp,DataTypeTag="welldepth", ColumnNumber=i, ColumnName=tmp }); 
							break;
						case "RainGauge": sensors.Add(new ProcessedSensor { DataType = typeof(DepthData).FullName, Uid = uids, Name = _name, SourceName = _site, DataList = new List<DepthData>(), TypeOfSensor = tmp, DataTypeTag = "raingauge", ColumnNumber = i, ColumnName=tmp }); 
							break;
						case "Temperature": sensors.Add(new ProcessedSensor { DataType = typeof(TemperatureData).FullName, Uid = uids, Name = _name, SourceName = _site, DataList = new List<TemperatureData>(), ColumnNumber = i, ColumnName=tmp });
							break;
						case "Analog": sensors.Add(new ProcessedSensor { DataType = typeof(AnalogData).FullName, Uid = uids, Name = _name, SourceName = _site, DataList = new List<AnalogData>(), ColumnNumber = i, ColumnName=tmp });
							break;
						case "Percent": sensors.Add(new ProcessedSensor { DataType = typeof(PercentData).FullName, Uid = uids, Name = _name, SourceName = _site, DataList = new List<PercentData>(), ColumnNumber = i, ColumnName=tmp });
							break;
					}
				}
				// The new list is published only after every column has been checked, so a header
				// that throws leaves the previous list in place.
				this.sensors=sensors;
			}
		}

        /// <summary>
        /// Iterates the contents of a CSV filestream, and returns the processed sensors with their data.
        /// We are coding straight to streams to avoid the FileIO code requirements.
        /// </summary>
        /// <param name="filestream"></param>
        /// <returns></returns>
		public List<ProcessedSensor> ProcessFile(Stream filestream)
        {
            List<ProcessedSensor> pSensors = new List<ProcessedSensor>(sensors);
            int count = 0;
			int columnStart;

			// Replaced on each call, so ProcessingExceptions reports only problems from the most
			// recent pass.
			processingExceptions=new List<Exception>();

			// Rewinding means the header lines are read again and then skipped by the line count
			// below.
			filestream.Position=0;

			// Readings are appended to the DataList objects built by the last header pass, so a
			// second ProcessFile call without a new header pass adds duplicate readings.
			using(StreamReader reader = new StreamReader(filestream, Encoding.UTF8, false, 2048, true))
            {
				while(!reader.EndOfStream)
				{
					string dataLine = reader.ReadLine();
					count++;
					                    
					// if were not at the header, then process them
					if(count > 2)
					{
						// Column 0 holds the timestamp, so column i maps to sensor i-1.
						// Multi-column sensors raise this offset as they consume extra columns.
						columnStart=1;
						int time = 0;
						// process the incoming data
						string[] dataLineValues = dataLine.TrimEnd(',').Split(',');
						for(int i = 0; i < dataLineValues.Length; i++)
						{
							string value = dataLineValues[i];
							
							// if its the first value, its the timestamp
							if(i == 0)
							{
								// A row with an unparsable timestamp is logged and skipped
								// entirely.
								if(!DateTime.TryParse(value,importCulture,DateTimeStyles.None,out DateTime dateStamp))
								{
									processingExceptions.Add(new Exception(string.Format("Malformed date string on line {0}",count)));
									break;
								}

								// The offset is looked up for the parsed local time, so daylight
								// saving in importTimeZone is applied per row before conversion to
								// UTC.
								TimeSpan ts=importTimeZone.GetUtcOffset(dateStamp);
								DateTimeOffset asOffset = new DateTimeOffset(dateStamp,ts);
								time=SensorData.ToUtcTimestamp(asOffset.UtcDateTime);
								continue;
							}
							
							// More values than sensors ends processing of the row; readings
							// already added from this row remain.
							if ((i - columnStart) >= sensors.Count)
							{
								processingExceptions.Add(new Exception(string.Format("Malformed data string on line {0} row {1}", count, i)));
								break;
							}

							ProcessedSensor psensor=sensors[i-columnStart];
							try
							{
							// Dispatch uses ColumnName from the header pass, so both Aquaflex
							// variants arrive here as "Aquaflex" and all coordinate parts arrive
							// as "Coordinate".
							switch (psensor.ColumnName)
							{
							    case "Volume": ((List< VolumeData>)psensor.DataList).Add(new VolumeData { Timestamp = time, Value = double.Parse(value, importCulture) });
								    break;

							    case "Aquaflex":
								    double moisture = double.Parse(value, importCulture);
								    // The temperature value is read from the next column. Raising
								    // columnStart by one keeps the next column mapped to the next
								    // sensor: column i+2 minus the new offset gives the following
								    // index.
								    value = dataLineValues[++i];
								    double temperature = double.Parse(value, importCulture);
								    columnStart++;
								    // Level and corner are not present in the file and are stored
								    // as 0.
								    double level = 0.0;
								    double corner = 0.0;
								    ((List< AquaflexData>)psensor.DataList).Add(new AquaflexData { Timestamp = time,
                                                                                                    Moisture = moisture,
                                                                                                    Temperature = temperature,
                                                                                                    Level = Math.Round(level, 2),
                                                                                                    Corner = Math.Round(corner, 2) });

								    break;
							    case "Coordinate":
								    double latitude = double.Parse(value, importCulture);
								    // Latitude is followed by three more values: longitude,
								    // elevation and accuracy. Advancing both i and columnStart by
								    // 3 maps the column after them to the next sensor.
								    value = dataLineValues[i+1];
								    double longitude = double.Parse(value, importCulture);
								    value = dataLineValues[i+2];
								    double elevation = double.Parse(value, importCulture);
								    value = dataLineValues[i+3];
								    double accuracy = double.Parse(value, importCulture);
								    i+=3;
								    columnStart+=3;
								
									((List<CoordinateData>)psensor.DataList).Add(new CoordinateData { Timestamp = time, 
                                                                                            Latitude = Math.Round(latitude, 8), 
                                                                                            Longitude = Math.Round(longitude, 8), 
                                                                                            Elevation = Math.Round(elevation, 3), 
                                                                                            Accuracy = Math.Round(accuracy, 3) });
								    break;

							    // The raw value is divided by 1000, so 2500 is stored as 2.5;
							    // WellDepth and RainGauge are scaled the same way, while Depth is
							    // stored unscaled.
							    case "Voltage": ((List< VoltageData>)psensor.DataList).Add(new VoltageData { Timestamp = time, Value = double.Parse(value, importCulture) / 1000 });
								    break;
							    case "State": ((List< DigitalStateData>)psensor.DataList).Add(new DigitalStateData { Timestamp = time, Value = double.Parse(value, importCulture) });
								    break;
							    case "TimeActive": ((List< DigitalActiveTimeData>)psensor.DataList).Add(new DigitalActiveTimeData { Timestamp = time, Value = double.Parse(value, importCulture) });
								    break;
							    case "Analog": ((List< AnalogData>)psensor.DataList).Add(new AnalogData { Timestamp = time, Value = double.Parse(value, importCulture) });
								    break;
							    case "Depth": 
									    ((List< DepthData>)psensor.DataList).Add(new DepthData {Timestamp = time, Value = double.Parse(value, importCulture)}); 
								    break;
							    case "WellDepth":
									    ((List< DepthData>)psensor.DataList).Add(new DepthData {Timestamp = time, Value = double.Parse(value, importCulture)/1000}); 
								    break;
							    case "RainGauge":
									    ((List< DepthData>)psensor.DataList).Add(new DepthData {Timestamp = time, Value = double.Parse(value, importCulture)/1000}); 
								    break;
							    case "Temperature": ((List<TemperatureData> )psensor.DataList).Add(new TemperatureData { Timestamp = time, Value = double.Parse(value, importCulture) });
									    break;
							    case "Percent": ((List< PercentData>)psensor.DataList).Add(new PercentData { Timestamp = time, Value = double.Parse(value, importCulture) });
									    break;
							}
							}
							catch (FormatException)
							{
								processingExceptions.Add(new Exception(string.Format("Malformed data string on line {0} row {1}", count, i)));
								break;
							}
						}
                    }
                }
            }
            // return the data
            return sensors;
        }

		public string GuessFileUid()
		{
			// With zero or one trimmed UID there is nothing to compare, so the only UID or null is
			// returned.
			if (_uidstrimed.Count<2)
			{
				return _uidstrimed.FirstOrDefault();
			}
			// Collects the common prefix of each consecutive pair of trimmed UIDs, dropping pairs
			// that share nothing. For example, "AB1", "AB2" and "AB3" give the prefixes "AB" and
			// "AB".
			List<string> uids = new List<string>();
			string prevUid = _uidstrimed.First();
			for (int i = 1; i < _uidstrimed.Count; i++)
			{
			  string uid = _uidstrimed[i];
			  string commonString = CommonString(prevUid, uid);
			  if (!string.IsNullOrWhiteSpace(commonString))
				uids.Add(CommonString(prevUid, uid));
			  prevUid = uid;
			}
			// With fewer than two prefixes, the single prefix or null is returned.
			if (uids.Count<2)
			{
				return uids.FirstOrDefault();
			}

			string finalUid = null;
			// The result is the last prefix that equals the one before it, so in the example "AB"
			// is returned; if no two neighbours match, the result is null.
			for (int i = 1; i < uids.Count; i++)
			{
			    if (uids[i-1] == uids[i])
			            finalUid = uids[i];
			}
			return finalUid;
		}

		/// <summary>
		/// Returns the longest shared leading run, compared with ordinal characters, so "AB12" and
		/// "AB19" give "AB1"; an empty input or a differing first character gives "".
		/// </summary>
		public static string CommonString( string left, string right )
		{
			string ret = "";

			for( int i=0; i<left.Length; i++ )
			{
				if( right.Length <= i ) break;
				if( left[i] != right[i] ) break;

				ret += left[i].ToString();
			}

			return ret;
		}

		#endregion

	}

    #region additional helper classes
	/// <summary>
	/// Sensor profile enriched with import details: ColumnName selects the parse rule in
	/// ProcessFile, and DataList holds a concrete List of the matching reading type so it can be
	/// cast back for appending.
	/// </summary>
	public class ProcessedSensor: SensorProfile
	{
		public int ColumnNumber {get;set;}
		public string ColumnName { get; set; }
		public string SourceName { get; set; }
		public string SourceUid {get;set; }
		public string SourceType { get; set; }

		public DateTime Time { get; set; }
		public IEnumerable<ISensorData> DataList {get;set;}
	}

	/// <summary>
	/// Dictionary from a sensor profile to that sensor's readings.
	/// </summary>
	public class SensorsWithData : Dictionary<SensorProfile, IEnumerable<ISensorData>>
	{
	}
    #endregion
}
