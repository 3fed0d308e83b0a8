/*
 * Talks to an SI.95 soil sensor over the connection held by ProductConnector, using a text
 * protocol where a carriage return wakes the device and each reply runs up to a '>' prompt.
 * WakeSensor keeps an awake flag that expires after 3.5 seconds and reads the device UID and board
 * version from the wake reply. SendCommand and the block readers call WakeSensor themselves when
 * the flag has lapsed. Logged data is fetched by reading config block 0, mapping the requested
 * time window onto the sensor's circular record store, and pulling checksummed data blocks that
 * are turned into AquaflexData. Progress and cancellation go through OnDownloadProgressChanged and
 * the shared _okToDownload flag.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;

using Velsavel;
using Velsavel.Data.Enumerations;
using Velsavel.Data.Types;

namespace Velsavel.Products.SI95
{
    public class SI95ProductConnector : ProductConnector
    {


        /// <summary>
        /// Creates and discards one instance, passing a bare object as the connection, so only the
        /// constructor's side effects matter.
        /// </summary>
        public static void ForceAssemblyRegistration()
        {
            new SI95ProductConnector(new object());
        }

        /// <summary>
        /// Last known awake state. It is only honoured for 3500 ms after _isAwakeTime.
        /// </summary>
        private bool _isAwake;
        /// <summary>
        /// Reading the flag expires it: once more than 3500 ms have passed since it was last set
        /// true, the getter clears it. For example, if it was set at t=0, a read at t=3600 ms
        /// returns false with no I/O.
        /// </summary>
        private bool isAwake
        {
            get
            {
                if ((DateTime.Now - _isAwakeTime).TotalMilliseconds > 3500)
                {
                    _isAwake = false;
                }
                return _isAwake;
            }
            set
            {
                // Only a true value restamps the time, so setting false leaves the old stamp in
                // place.
                if (value)
                    _isAwakeTime = DateTime.Now;

                _isAwake = value;
            }
        }

        /// <summary>
        /// Starting at MinValue makes the getter report asleep until the first successful wake.
        /// </summary>
        private DateTime _isAwakeTime = DateTime.MinValue;

        /// <summary>
        /// Raised once per downloaded block with a DownloadBlockProgressEventArgs, then once more
        /// at the end with PercentComplete 100. A handler that sets Cancel stops the download
        /// before the next block.
        /// </summary>
        public event EventHandler<DownloadProgressEventArgs> OnDownloadProgressChanged;

        private string _uid;
        private string _version;
        /// <summary>
        /// Config block 0 as read by the last download call. Its interval, pointers and dates drive
        /// all record arithmetic.
        /// </summary>
        private AquaflexConfigBlock _configblk = null;
        /// <summary>
        /// Cleared at the start of each download and then set to the first fault collected, if
        /// there is one.
        /// </summary>
        private AquaflexDataBlockFault _datafault = null;
        /// <summary>
        /// Only assigned in DownloadSensorDataOld and never cleared, so it keeps the last warning
        /// seen by any earlier download.
        /// </summary>
        private AquaflexDataBlockFault _datawarning = null;
        /// <summary>
        /// When set, GetBlock and GetBlockWithChecksum return blocks from this source instead of
        /// reading the device.
        /// </summary>
        private IAfSensorTestData _testData = null;
        /// <summary>
        /// Set true when a download starts and cleared by DownloadSensorDataCancel. The download
        /// loops check it between records and between blocks.
        /// </summary>
        private bool _okToDownload = false;

        /// <summary>
        /// Goes through the expiring getter, so it can turn false simply because time passed.
        /// </summary>
        public bool IsAwake { get { return isAwake; } }
        public bool DataHasFault { get { return _datafault != null; } }
        public bool DataHasWarning { get { return _datawarning != null; } }
        public AquaflexDataBlockFault DataFault { get { return _datafault; } }
        public AquaflexDataBlockFault DataWarning { get { return _datawarning; } }
        public string UID { get { return _uid; } }
        /// <summary>
        /// Parses the four-character version text captured by WakeSensor with the invariant
        /// culture. It gives 0.0 when no version was captured or the text is not a number. For
        /// example, "1.23" becomes 1.23.
        /// </summary>
        public double BoardVersion
        {
            get
            {
                double ver = 0.0;
                if (!String.IsNullOrWhiteSpace(_version))
                {
                    double.TryParse(_version, NumberStyles.Float, NumberFormatInfo.InvariantInfo, out ver);
                }
                return ver;
            }
        }

        /// <summary>
        /// Sends "I" and parses the reply as the number of minutes between log records.
        /// </summary>
        public int LoggingInterval
        {
            get
            {
                if (!WakeSensor())
                {
                    throw new Exception("Sensor must be awake to read the configuration");
                }

                string response = SendCommand("I");
                int val = -1;

                // Drops the echoed "I " prefix, so a reply of "I 15" yields 15.
                if (response.StartsWith("I "))
                {
                    response = response.Substring(2, (response.Length - 2));
                }

                int.TryParse(response, out val);

                // A failed TryParse leaves val at 0, so an unreadable reply and a non-positive
                // value both come back as -1.
                if (val <= 0)
                    return -1;

                return val;
            }
            // Rejects negative values but lets 0 through. It writes "I=<minutes>" and ignores the
            // reply.
            set
            {
                if (!WakeSensor())
                {
                    throw new Exception("Sensor must be awake to write the configuration");
                }
                if(value < 0)
                {
                    throw new Exception("Value must be positive number that represents the number of minutes between log intervals");
                }

                SendCommand(String.Format("I={0}", value));
            }
        }

        /// <summary>
        /// The getter derives the time from config block 0, while the setter rounds forward to the
        /// next log boundary. A value that is set is therefore not read back exactly.
        /// </summary>
        public DateTime Date
        {
            get
            {
                return GetTime();
            }
            set
            {
                SetTime(value);
            }
        }

        public SI95ProductConnector(object connection) : base(connection, "SI.95", "Aquaflex", "", "Aquaflex", "")
        {
        }
        public SI95ProductConnector(Stream stream) : base(stream, "SI.95", "Aquaflex", "", "Aquaflex", "")
        {
        }
        public SI95ProductConnector(TcpClient client) : base(client, "SI.95", "Aquaflex", "", "Aquaflex", "")
        {
        }

        /// <summary>
        /// Binds the connector to a test data source. The UID comes from that source, and the awake
        /// flag is set so the first calls skip the wake exchange until the 3.5 s window lapses.
        /// </summary>
        public SI95ProductConnector(IAfSensorTestData testdata) : base("SI.95", "Aquaflex", "999999", "Aquaflex Test Data", "999999")
        {
            _testData = testdata;
            _uid = testdata.UID;
            isAwake = true;
        }

        /// <summary>
        /// Returns at once while the cached flag is still valid. Otherwise it sends "\r" and waits
        /// up to 1000 ms for a '&gt;' prompt.
        /// </summary>
        public bool WakeSensor()
        {
            if (isAwake == true)
            {
                return true;
            }

            int retryCount = 5;
            string response;
            // The post-decrement check runs against 5, 4, 3, 2, 1 and 0, so the loop makes at most
            // six wake attempts.
            do
            {
                Write("\r", 1000);
                isAwake = ReadTo('>', 1000, out response) > 0;
            } while (retryCount-- > 0 && isAwake == false);

            // The UID is the text between the last CRLF and the last '>', so it is only taken when
            // a CRLF exists past index 0 and the prompt follows it. For "…\r\nABC123>" the UID is
            // "ABC123".
            if (response.Length > 5)
            {
                int indexuid = response.LastIndexOf("\r\n");
                int indexprompt = response.LastIndexOf('>');
                if (indexuid > 0 && indexprompt > indexuid)
                {
                    indexuid += 2;
                    _uid = response.Substring(indexuid, indexprompt - indexuid);
                    DeviceUid = _uid;
                    ProductSerial = _uid;
                    DeviceName = "Aquaflex " + _uid;
                }

                // The version is the four characters right after the seven-character marker "SI.95
                // V". For example, "SI.95 V1.23" yields "1.23".
                var index = response.IndexOf("SI.95 V");
                if (index >= 0)
                {
                    index += 7;
                    _version = response.Substring(index, 4);
                }
            }

            return isAwake;
        }

        /// <summary>
        /// Sends "ResetLog" and reports success only when the reply returned by SendCommand ends
        /// with "OK\r\n".
        /// </summary>
        public bool ResetLogging()
        {
            string response = SendCommand("ResetLog");
            return response.EndsWith("OK\r\n");
        }

        /// <summary>
        /// Converts the requested time into the sensor's non-DST zone. It then schedules the
        /// sensor's next log record at the next multiple of the logging interval.
        /// </summary>
        public bool SetTime(DateTime? time = null)
        {
            if (time == null)
            {
                time = DateTime.Now;
            }

            DateTime useDate = time.Value.ToTimeZoneNonDST(TimeZoneInfo);

            if (!WakeSensor())
            {
                throw new Exception("Sensor must be awake to write the configuration");
            }

            int interval = LoggingInterval;
            if (interval <= 0)
            {
                throw new Exception("Sensor has invalid log interval");
            }
            // Rounds to the nearest minute: more than 30 seconds moves to the next minute, while
            // exactly 30 does not.
            if (useDate.Second > 30)
            {
                useDate = useDate.AddMinutes(1);
            }

            // Example with a 15-minute interval: 10:07:45 rounds to 10:08, waitMinutes is 15 - 8 %
            // 15 = 7, and the start is 10:15. At 10:15:10 the result is 15 - 0 = 15, giving 10:30,
            // a full interval ahead.
            int waitMinutes = interval - useDate.Minute % interval;
            DateTime date = new DateTime(useDate.Year, useDate.Month, useDate.Day, useDate.Hour, useDate.Minute, 0).AddMinutes(waitMinutes);

            // StartDay is the whole-day part of the OLE Automation date, counted from 30 Dec 1899.
            int startDay = (int)date.ToOADate();
            int startHour = date.Hour;
            int startMinutes = date.Minute;
            string response = String.Empty;

            // Hour and minute come from a DateTime, so they are always in range. Only startDay can
            // fail this check, which it does for dates on or before the OLE epoch.
            if (startDay > 0 && startHour >= 0 && startHour < 24 && startMinutes >= 0 && startMinutes < 60)
            {
                // The four settings are sent in this order, and only the reply to WaitMin decides
                // the return value.
                response = SendCommand(String.Format("StartDay={0}", startDay));
                response = SendCommand(String.Format("StartHour={0}", startHour));
                response = SendCommand(String.Format("StartMin={0}", startMinutes));
                response = SendCommand(String.Format("WaitMin={0}", waitMinutes));
            }
            else
            {
                throw new Exception("Date or time values are out of range");
            }

            return response.EndsWith("OK\r\n");
        }

        /// <summary>
        /// Rebuilds the sensor clock from config block 0 as log start, plus records saved times
        /// interval, minus minutes until the next log.
        /// </summary>
        public DateTime GetTime()
        {
            if (!WakeSensor())
            {
                throw new Exception("Sensor must be awake to read the configuration");
            }

            AquaflexConfigBlock config = GetConfigBlock(0);

            DateTime date = config.LogStartDate;
            // Example: start 08:00 with 10 records at 15 minutes gives 10:30. Subtracting 5
            // minutes until the next log gives 10:25 in sensor time, which is then shifted from
            // the non-DST zone to UTC and on to local time.
            date = date.AddMinutes((config.LogRecordsSaved * config.LogIntervalMinutes));
            date = date.AddMinutes((-1 * config.MinutesUntilNextLog));

            return date.ToUTCFromNonDST(TimeZoneInfo).ToLocalTime();
        }

        /// <summary>
        /// Reads StartDay, StartHour and StartMin with separate commands and combines them into a
        /// local-kind OLE Automation date.
        /// </summary>
        public DateTime GetTimeOld()
        {
            if (!WakeSensor())
            {
                throw new Exception("Sensor must be awake to read the configuration");
            }

            int day = 0;
            int hours = 0;
            int minutes = 0;

            string response = SendCommand("StartDay");
            if (response.StartsWith("StartDay "))
            {
                response = response.Substring("StartDay ".Length, (response.Length - "StartDay ".Length));
            }
            int.TryParse(response, out day);

            // A day past DateTime.MaxValue's OLE value falls back to 0, which is the OLE epoch.
            if (day > DateTime.MaxValue.ToOADate())
            {
                day = 0;
            }

            response = SendCommand("StartHour");
            if (response.StartsWith("StartHour "))
            {
                response = response.Substring("StartHour ".Length, (response.Length - "StartHour ".Length));
            }
            int.TryParse(response, out hours);

            if (hours > 23)
            {
                hours = 0;
            }

            response = SendCommand("StartMin");
            if (response.StartsWith("StartMin "))
            {
                response = response.Substring("StartMin ".Length, (response.Length - "StartMin ".Length));
            }
            int.TryParse(response, out minutes);

            if (minutes > 59)
            {
                minutes = 0;
            }

            // Example: day 45000, hour 6 and minute 30 give 45000 + 0.25 + 0.0208…, which is 06:30
            // on that day.
            return DateTime.SpecifyKind(DateTime.FromOADate(day + hours / 24.0 + minutes / 1440.0), DateTimeKind.Local);
        }

        /// <summary>
        /// Wraps the AquaflexData overload. Both out values stay 0.0 when the reading fails.
        /// </summary>
        public bool TakeCurrentReading(out double Moisture, out double Temperature, AquaflexSoilType soilType = AquaflexSoilType.Sandy)
        {
            bool success = false;

            Temperature = 0.0;
            Moisture = 0.0;

            AquaflexData data;
            if (TakeCurrentReading(out data, soilType))
            {
                success = true;
                Temperature = data.Temperature;
                Moisture = data.Moisture;
            }

            return success;
        }

        /// <summary>
        /// Sends "R" with a 3000 ms reply timeout.
        /// </summary>
        public bool TakeCurrentReading(out AquaflexData data, AquaflexSoilType soilType = AquaflexSoilType.Sandy)
        {
            bool success = false;

            data = new AquaflexData();


            data.Temperature = 0.0;
            data.Moisture = 0.0;

            string response = SendCommand("R", 3000);

            // Any parse exception is swallowed and reported as false. A reply without the "\r\nR"
            // marker parses without throwing, so it returns true with zero values.
            try
            {
                data = ParseCurrentReading(response, soilType);
                success = true;
            }
            catch
            {

            }

            return success;
        }

        /// <summary>
        /// Downloads with Sandy soil and wraps the records in a SensorDataCollection. The list
        /// comes back sorted by Timestamp, so its last element gives the latest time stamp, or null
        /// when it is empty.
        /// </summary>
        public SensorDataCollection DownloadData(DateTime? from = null, DateTime? to = null)
        {
            List<ISensorData> data = DownloadSensorData(null, from, to, AquaflexSoilType.Sandy);

            ISensorData latestdata = data.LastOrDefault();
            SensorProfile sproperties = new SensorProfile()
            {
                Uid = this._uid,
                LatestDataTimeStamp = latestdata?.DataDateTime,
                DataType = "Velsavel.Data.Types.AquaflexData"
            };
            SensorDataCollection sdc = new SensorDataCollection(sproperties, data);

            return sdc;
        }

        /// <summary>
        /// These overloads forward to the full DownloadSensorData with Sandy soil and no sensor id
        /// unless one is given.
        /// </summary>
        public List<ISensorData> DownloadSensorData()
        {
            return DownloadSensorData(null, null, null, AquaflexSoilType.Sandy);
        }
        public List<ISensorData> DownloadSensorData(bool ignorefaults = false)
        {
            return DownloadSensorData(null, null, null, AquaflexSoilType.Sandy, ignorefaults);
        }
        public List<ISensorData> DownloadSensorData(int? useSensorId = null)
        {
            return DownloadSensorData(useSensorId, null, null, AquaflexSoilType.Sandy);
        }
        public List<ISensorData> DownloadSensorData(DateTime? from = null, DateTime? to = null)
        {
            return DownloadSensorData(null, from, to, AquaflexSoilType.Sandy);
        }

        /// <summary>
        /// Only clears the flag. A running download notices it at its next record or block check
        /// and returns what it has collected.
        /// </summary>
        public void DownloadSensorDataCancel()
        {
            _okToDownload = false;
        }

        /// <summary>
        /// Reads config block 0, turns the from/to window into a record count and a starting
        /// position in the circular store, then downloads blocks until the count is reached. The
        /// loop also ends on cancellation or on a block that cannot be read. ignoreFaults and
        /// lmcavg are not read in this method.
        /// </summary>
        public List<ISensorData> DownloadSensorData(int? useSensorId = null, DateTime? from = null, DateTime? to = null, AquaflexSoilType useSoilType = AquaflexSoilType.Sandy, bool ignoreFaults = false, double lmcavg = 0.0)
        {
            List<AquaflexData> data = new List<AquaflexData>();
            SensorProfile sproperties = new SensorProfile()
            {
                Uid = this._uid,
                DataType = "Velsavel.Data.Types.AquaflexData"
            };
            List<AquaflexDataBlockFault> downloadfaults = new List<AquaflexDataBlockFault>();
            _datafault = null;

            _okToDownload = true;

            if (!WakeSensor())
            {
                throw new ProductConnectorException((IProductConnector)this, "Must wake the sensor before downloading data");
            }

            _configblk = GetConfigBlock(0);


            // A caller's from that falls after the log start is moved one interval later, so the
            // record stamped exactly at from is not returned again.
            if (from == null || from < _configblk.LogStartDate)
            {
                from = _configblk.LogStartDate;
            }
            else
            {
                from = from.Value.AddMinutes(_configblk.LogIntervalMinutes);
            }
            if (to == null || to > _configblk.LogEndDate)
            {
                to = _configblk.LogEndDate;
            }


            if (from.Value.Kind == DateTimeKind.Utc)
            {
                from = from.Value.ToLocalTime();
            }

            if (to.Value.Kind == DateTimeKind.Utc)
            {
                to = to.Value.ToLocalTime();
            }

            // A reversed window collapses to zero length, giving totalrecords 0, so no block is
            // read and the result is empty.
            if (to < from)
            {
                to = from;
            }

            // Example with a 15-minute interval: from = start+60 and to = start+240 give minutes
            // 180, totalrecords 12, minutesfromstart 60 and currentrecord 4.
            int minutes = (int)(to.Value - from.Value).TotalMinutes;
            int minutesfromstart = (int)(from.Value - _configblk.LogStartDate).TotalMinutes;

            // grab the number of records needed to read by getting the total amount of minutes between the two times and dividing it by the log interval
            int totalrecords = minutes / _configblk.LogIntervalMinutes;

            // identify what record the log interval would be in at index 0 of the sensor blocks
            int currentrecord = minutesfromstart / _configblk.LogIntervalMinutes;

            // adjust all values if the sensor log has completed the first cycle
            if (_configblk.LogRecordsSaved >= _configblk.TotalRecords)
            {
                // Once the store has filled, the offset is counted from the config block's record
                // pointer instead of from record 0.
                int datarecordpointer = _configblk.DataEepromRecordPointer;
                currentrecord = datarecordpointer + currentrecord;
            }

            // A single subtraction wraps back into the store. For example, with TotalRecords 1000,
            // a pointer of 980 and an offset of 50, the sum is 1030, which becomes 30.
            if (currentrecord >= _configblk.TotalRecords)
            {
                currentrecord = currentrecord - _configblk.TotalRecords;
            }

            int recordindex = currentrecord;
            while (data.Count < totalrecords)
            {
                if (!_okToDownload)
                {
                    break;
                }

                // Wraps to record 0 when a read crosses the end of the circular store.
                if (recordindex >= _configblk.TotalRecords)
                {
                    recordindex = 0;
                }

                // identify what block and record of the block the current record is in
                int currentblock = recordindex / _configblk.RecordsPerBlocks;
                // lastblockrecord is the exclusive end index in this block: records still needed
                // plus the start offset, capped at the block size. Example with 40 records per
                // block: recordindex 95 gives block 2, record 15. Needing 12 more gives an end of
                // 27, while needing 50 caps the end at 40.
                int currentblockrecord = recordindex % _configblk.RecordsPerBlocks;
                int lastblockrecord = totalrecords - data.Count + currentblockrecord;
                if (lastblockrecord > _configblk.RecordsPerBlocks)
                {
                    lastblockrecord = _configblk.RecordsPerBlocks;
                }

                AquaflexDataBlock block = null;
                // Each block gets up to four attempts. A timeout pauses 50 ms before the next
                // attempt, and any other exception, such as a checksum mismatch, retries at once.
                int retrycount = 4;

                //read block up to four times in case not correct the first time
                do
                {
                    try
                    {
                        // Data blocks are numbered on the device from 1, since block 0 holds the
                        // configuration.
                        block = GetDataBlock(currentblock + 1, _configblk.CharactersPerBlockDownload);
                    }
                    catch (TimeoutException)
                    {
                        System.Threading.Thread.Sleep(50);
                    }
                    catch (Exception)
                    {
                    }

                    retrycount--;
                } while (block == null && retrycount > 0);

                // An unreadable block is recorded as a fault and ends the download, keeping the
                // records gathered so far.
                if (block == null)
                {
                    downloadfaults.Add(new AquaflexDataBlockFault()
                    {
                        BlockNumber = currentblock + 1
                    });
                    break;
                }

                List<AquaflexData> datalist = new List<AquaflexData>();
                AquaflexRecord[] records = block.GetRecords(0, 42).ToArray();

                for (int i = currentblockrecord; i < lastblockrecord; i++)
                {
                    // Time stamps follow the running record count, not the ring index. With
                    // minutesfromstart 60, 5 records already taken and a 15-minute interval, the
                    // next record is stamped start+135.
                    int timestamp = minutesfromstart + ((datalist.Count + data.Count) * _configblk.LogIntervalMinutes);
                    AquaflexData adata = new AquaflexData()
                    {
                        SensorId = (useSensorId.HasValue ? useSensorId.Value : 0),
                        DataDateTime = _configblk.LogStartDate.AddMinutes((double)timestamp),
                        Corner = records[i].Corner / 100.0,
                        Level = records[i].Level / 100.0,
                        Temperature = records[i].Temperature / 10.0,
                        Moisture = AquaflexData.CalculateMoisture(records[i].Level / 100.0, records[i].Corner / 100.0, useSoilType)
                    };

                    datalist.Add(adata);

                    // A cancel in the middle of a block keeps the records read so far, and they
                    // are still added below.
                    if (!_okToDownload)
                    {
                        break;
                    }
                }

                // keep track of failed downloads when blocks are downloaded
                downloadfaults.AddRange(block.Faults);


                data.AddRange(datalist);
                // Advances by the records this block was asked for. Any records still needed start
                // at the next block's first record.
                recordindex += (lastblockrecord - currentblockrecord);

                // totalrecords is above zero whenever the loop body runs, so this division is
                // safe. For example, 12 of 48 records gives 25.
                int percentcomplete = 100 * data.Count / totalrecords;
                if(OnDownloadProgressChanged != null)
                {
                    // The handler receives only this block's records, not the running total.
                    DownloadBlockProgressEventArgs args = new DownloadBlockProgressEventArgs()
                    {
                        PercentComplete = percentcomplete,
                        BlockSensorDataCollection = new SensorDataCollection(sproperties, datalist.ToList<ISensorData>())
                    };
                    OnDownloadProgressChanged(this, args);
                    if(args.Cancel == true)
                    {
                        DownloadSensorDataCancel();
                    }
                }
            }

            // Only the first collected fault is exposed through DataFault.
            if (downloadfaults.Count > 0)
            {
                _datafault = downloadfaults.First();
            }

            // The final 100 percent event is raised even after a cancel or a failed block.
            if(OnDownloadProgressChanged != null)
            {
                OnDownloadProgressChanged(this, new DownloadProgressEventArgs() { PercentComplete = 100 });
            }

            return data.OrderBy(q => q.Timestamp).ToList<ISensorData>();
        }

        /// <summary>
        /// Works out the block and record directly from minutes instead of a flat record index. It
        /// also records block warnings, and unless ignoreFaults is set it shortens the download at
        /// the first fault inside the range being read.
        /// </summary>
        public List<ISensorData> DownloadSensorDataOld(int? useSensorId = null, DateTime? from = null, DateTime? to = null, AquaflexSoilType useSoilType = AquaflexSoilType.Sandy, bool ignoreFaults = false, double lmcavg = 0.0)
        {
            List<AquaflexData> data = new List<AquaflexData>();
            SensorProfile sproperties = new SensorProfile()
            {
                Uid = this._uid,
                DataType = "Velsavel.Data.Types.AquaflexData"
            };
            List<AquaflexDataBlockFault> downloadfaults = new List<AquaflexDataBlockFault>();
            _datafault = null;

            _okToDownload = true;

            if (!WakeSensor())
            {
                throw new ProductConnectorException((IProductConnector)this, "Must wake the sensor before downloading data");
            }

            _configblk = GetConfigBlock(0);


            if (from == null || from < _configblk.LogStartDate)
            {
                from = _configblk.LogStartDate;
            }
            if (to == null || to > _configblk.LogEndDate)
            {
                to = _configblk.LogEndDate;
            }

            if (to < from)
            {
                to = from;
            }

            int minutes = (int)(to.Value - from.Value).TotalMinutes;
            // Example with a 15-minute interval and 40 records per block: blocktime is 600. A
            // 900-minute window rounds up to 2 blocks. Starting 660 minutes in gives currentblock
            // 1 and currentrecord (660 - 600) / 15 = 4.
            int blocktime = _configblk.LogIntervalMinutes * _configblk.RecordsPerBlocks;
            int recordstocollect = minutes / _configblk.LogIntervalMinutes;
            int minutesfromstart = (int)(from.Value - _configblk.LogStartDate).TotalMinutes;
            int blockstocollect = (minutes / blocktime) + (minutes % blocktime > 0 ? 1 : 0);
            int currentblock = minutesfromstart / blocktime;
            int currentrecord = (minutesfromstart - (currentblock * _configblk.RecordsPerBlocks * _configblk.LogIntervalMinutes)) / _configblk.LogIntervalMinutes;

            // Once the store has filled, both device pointers are added, with the block pointer
            // reduced by one.
            if (_configblk.LogRecordsSaved >= (_configblk.RecordsPerBlocks * _configblk.TotalBlocks))
            {
                currentrecord += _configblk.DataEepromRecordPointer;
                currentblock += (_configblk.DataEepromBlockPointer - 1);
            }
            // Carries a record overflow into the next block, but only when the record is strictly
            // past the block size.
            if(currentrecord > _configblk.RecordsPerBlocks)
            {
                currentblock++;
                currentrecord -= _configblk.RecordsPerBlocks;
            }
            if(currentblock > _configblk.TotalBlocks)
            {
                currentblock -= _configblk.TotalBlocks;
            }

            int totalrecords = recordstocollect;
            int currentincrement = 0;
            while (data.Count < recordstocollect)
            {
                if (!_okToDownload)
                {
                    break;
                }

                // Block indexes are zero-based here and wrap to 0. A negative index is also
                // clamped to 0.
                if (currentblock >= _configblk.TotalBlocks)
                {
                    currentblock = 0;
                }
                if (currentblock < 0) currentblock = 0;

                AquaflexDataBlock block = null;
                int retrycount = 4;

                //read block up to four times in case not correct the first time
                do
                {
                    try
                    {
                        block = GetDataBlock(currentblock + 1, _configblk.CharactersPerBlockDownload);
                    } catch(TimeoutException)
                    {
                        System.Threading.Thread.Sleep(50); 
                    }
                    catch (Exception)
                    {
                    }

                    retrycount--;
                } while (block == null && retrycount > 0);

                if (block == null)
                {
                    downloadfaults.Add(new AquaflexDataBlockFault()
                    {
                        BlockNumber = currentblock + 1
                    });
                    break;
                }

                List<AquaflexData> datalist = new List<AquaflexData>();
                AquaflexRecord[] records2 = block.GetRecords(0, 42).ToArray();
                
                // keep track of failed downloads when blocks are downloaded
                downloadfaults.AddRange(block.Faults);

                currentincrement++;

                // Reads to the end of the block until the last expected block, then stops after
                // the number of records still needed.
                int usecharcount = currentincrement < blockstocollect ? records2.Length : (recordstocollect - data.Count);

                // Keeps the last warning of the block, with its BlockNumber replaced by the
                // zero-based count of blocks read in this call.
                if(block.HasWarnings)
                {
                    _datawarning = block.Warnings.Last();
                    _datawarning.BlockNumber = (currentincrement - 1);
                }

                // A fault counts only when it sits before the end index. Unless ignoreFaults is
                // set, the download is cut off at the fault's record.
                if (block.HasFaults)
                {
                    var firstfault = block.Faults.First();

                    if (firstfault.RecordNumber < usecharcount)
                    {
                        _datafault = firstfault;
                        _datafault.BlockNumber = (currentincrement - 1);

                        if (ignoreFaults == false)
                        {
                            recordstocollect = data.Count() + _datafault.RecordNumber;
                            usecharcount = currentincrement <= blockstocollect ? _datafault.RecordNumber : (recordstocollect - data.Count);
                        }
                    }
                }


                while (currentrecord < usecharcount)
                {
                    // As in DownloadSensorData, time stamps come from the running count. For
                    // example, 3 records in at a 15-minute interval gives minutesfromstart + 45.
                    int increment = minutesfromstart + (data.Count * _configblk.LogIntervalMinutes);

                    AquaflexData adata = new AquaflexData()
                    {
                        SensorId = (useSensorId.HasValue ? useSensorId.Value : 0),
                        DataDateTime = _configblk.LogStartDate.AddMinutes((double)increment),
                        Corner = records2[currentrecord].Corner / 100.0,
                        Level = records2[currentrecord].Level / 100.0,
                        Temperature = records2[currentrecord].Temperature / 10.0,
                        Moisture = AquaflexData.CalculateMoisture(records2[currentrecord].Level / 100.0, records2[currentrecord].Corner / 100.0, useSoilType)
                    };

                    datalist.Add(adata);
                    data.Add(adata);

                    if (!_okToDownload)
                    {
                        break;
                    }
                    currentrecord++;
                }
                int percentcomplete = 100 * data.Count / totalrecords;
                if (OnDownloadProgressChanged != null)
                {
                    DownloadBlockProgressEventArgs args = new DownloadBlockProgressEventArgs()
                    {
                        PercentComplete = percentcomplete,
                        BlockSensorDataCollection = new SensorDataCollection(sproperties, datalist.ToList<ISensorData>())
                    };
                    OnDownloadProgressChanged(this, args);
                    if (args.Cancel == true)
                    {
                        DownloadSensorDataCancel();
                    }
                }

                // Only the first block starts part-way through. Every later block is read from
                // record 0.
                currentrecord = 0;
                currentblock++;
            }

            if (OnDownloadProgressChanged != null)
            {
                OnDownloadProgressChanged(this, new DownloadProgressEventArgs() { PercentComplete = 100 });
            }

            return data.OrderBy(q => q.Timestamp).ToList<ISensorData>();
        }



        /// <summary>
        /// Wakes the sensor if needed and returns an empty string when it stays asleep. Trailing
        /// carriage returns are stripped and exactly one is appended before sending.
        /// </summary>
        public string SendCommand(string cmd, int timeout = 1500)
        {
            string response = string.Empty;

            if (!isAwake)
            {
                WakeSensor();
            }

            if (isAwake)
            {
                cmd = cmd.TrimEnd('\r');
                string cmd2 = cmd + "\r";

                Write(cmd2, 1000);

                byte[] b = new byte[1];
                string resptemp = String.Empty;
                // Discards bytes until the echoed command text appears, or until Read returns 0.
                // Each byte is taken as one char.
                while (!resptemp.Contains(cmd))
                {
                    int bytesread = Read(b, 0, 1);
                    if (bytesread == 0) break;
                    resptemp += ((char)b[0]).ToString();
                }

                // After the echo, reads up to the prompt within the timeout. Everything from the
                // last CRLF onward is dropped, while a CRLF at index 0 is kept.
                if (ReadTo('>', timeout, out response) > 0)
                {
                    //remove the last CRLF
                    int j = response.LastIndexOf("\r\n");
                    if (j > 0)
                    {
                        response = response.Substring(0, j);
                    }
                }
            }
            return response;
        }

        /// <summary>
        /// Reads block 0 with a 66-byte transfer. GetBlock keeps 64 payload bytes after checking
        /// the two-byte checksum.
        /// </summary>
        public AquaflexConfigBlock GetConfigBlock(int blocknumber = 0)
        {
            return new AquaflexConfigBlock(GetBlock(blocknumber, 66));
        }

        /// <summary>
        /// With the default 258 bytes, GetBlock returns 256 payload bytes.
        /// </summary>
        public AquaflexDataBlock GetDataBlock(int blocknumber = 1, int charactorsperblock = 258)
        {
            return new AquaflexDataBlock(GetBlock(blocknumber, charactorsperblock));
        }

        /// <summary>
        /// Dumps block 0 and data blocks 1 through TotalBlocks as hex strings keyed
        /// "BLOCK&lt;n&gt;". It pauses 500 ms at the start and 300 ms before each data block.
        /// </summary>
        public Dictionary<string, string> DownloadMemory(Action<double> progressCallback = null)
        {
            Dictionary<string, string> datablocks = new Dictionary<string, string>();
            SI95ProductConnector connector = this;

            System.Threading.Thread.Sleep(500);

            AquaflexConfigBlock config = this.GetConfigBlock(0);

            {
                // Uses GetBlockWithChecksum, so each dump keeps its two trailing checksum bytes
                // and none is verified. The config read above does go through GetBlock's checksum
                // check.
                byte[] response = this.GetBlockWithChecksum(0, 66);
                datablocks.Add("BLOCK0", DataBlockToString(response));
            }

            for (int i = 1; i < (1 + config.TotalBlocks); i++)
            {

                // Progress is reported before each read, so 100 is reported just before the last
                // block is fetched.
                double percentageComplete = (i * 100.0) / config.TotalBlocks;
                if (progressCallback != null)
                {
                    progressCallback(percentageComplete);
                }
                System.Threading.Thread.Sleep(300);
                byte[] response = connector.GetBlockWithChecksum(i, 258);
                datablocks.Add("BLOCK" + i.ToString(), DataBlockToString(response));
            }

            return datablocks;
        }



        /// <summary>
        /// retryCount drops before each attempt, so the default of 2 allows two attempts. Only
        /// SI95BlockException is retried, and any other exception propagates at once. An initial
        /// value of 1 or less rethrows on the first failure.
        /// </summary>
        public byte[] GetBlockWithRetry(int blocknumber = 1, int charactorsperblock = 258, int retryCount = 2)
        {
            byte[] result = null;

            do
            {
                retryCount--;
                try
                {
                    result = GetBlock(blocknumber, charactorsperblock);
                }
                catch (SI95BlockException e)
                {
                    if (retryCount <= 0)
                    {
                        throw e;
                    }
                }
            } while (result == null);

            return result;
        }

        /// <summary>
        /// Send DB command to the sensor to download the data from the block
        /// </summary>
        /// <param name="blocknumber">Index number of the block to download</param>
        /// <param name="charactorsperblock">Total amount of bytes per block value can be from 66(config) or 256(data)</param>
        /// <returns>Byte array representing the download block from the sensor</returns>
        public byte[] GetBlock(int blocknumber = 1, int charactorsperblock = 258)
        {
            List<byte> block = new List<byte>();

            // check if test data is attached, then return the test data if found
            if (_testData != null)
            {
                // Test blocks are looked up by the same block number, with 0 as config. They are
                // returned as stored, with no checksum handling.
                return _testData.Blocks[blocknumber];
            }

            bool success = isAwake;

            if (!success)
            {
                success = WakeSensor();
            }

            if (success)
            {
                // Restamps the awake window so it runs from the start of this transfer.
                isAwake = true;

                Flush();

                string cmd = string.Format("DB{0}", blocknumber);
                Write(cmd + "\r", 1000);

                int bytesread = 0;
                UInt16 checksum = 0;
                byte[] cksmbytes = new byte[2];

                byte[] b = new byte[1];
                string resptemp = String.Empty;
                // Skips the echoed "DB<n>" text so the first byte read after it is block data.
                while (!resptemp.Contains(cmd))
                {
                    int bytesread2 = Read(b, 0, 1);
                    if (bytesread2 == 0) break;
                    resptemp += ((char)b[0]).ToString();
                }

                // Reads exactly charactorsperblock bytes. All but the last two are payload added
                // to a 16-bit sum that wraps modulo 65536, and the last two hold the expected sum.
                while (bytesread < charactorsperblock)
                {
                    byte[] temp = new byte[1];
                    if (Read(temp, 0, 1) > 0)
                    {
                        if (bytesread < (charactorsperblock - 2))
                        {
                            block.Add(temp[0]);
                            checksum += temp[0];
                        }
                        else
                        {
                            // Maps the final two byte positions to 0 and 1. For 258 bytes, these
                            // are positions 256 and 257.
                            byte index = (byte)(bytesread - (charactorsperblock - 2));
                            cksmbytes[index] = temp[0];
                        }
                        bytesread++;
                    }
                    else
                    {
                        // A zero-byte read aborts the block, and the exception carries the payload
                        // received so far.
                        throw new SI95BlockException("Block download incomplete", block.ToArray());
                    }
                }

                // The checksum is big-endian: 0x12 followed by 0x34 reads as 0x1234.
                UInt16 foundsum = (UInt16)(cksmbytes[0] << 8 | cksmbytes[1]);

                if (foundsum != checksum)
                {
                    throw new SI95BlockException("Block checksum mismatch", block.ToArray());
                }

                System.Threading.Thread.Sleep(10);
            }

            // Returns an empty array, without throwing, when the sensor cannot be woken.
            return block.ToArray();
        }

        /// <summary>
        /// Send DB command to the sensor to download the data from the block
        /// </summary>
        /// <param name="blocknumber">Index number of the block to download</param>
        /// <param name="charactorsperblock">Total amount of bytes per block value can be from 66(config) or 256(data)</param>
        /// <returns>Byte array representing the download block from the sensor</returns>
        public byte[] GetBlockWithChecksum(int blocknumber = 1, int charactorsperblock = 258)
        {
            // Performs the same DB exchange as GetBlock, but returns all charactorsperblock bytes,
            // including the two checksum bytes, and does not verify the sum.
            List<byte> block = new List<byte>();

            // check if test data is attached, then return the test data if found
            if (_testData != null)
            {
                return _testData.Blocks[blocknumber];
            }

            bool success = isAwake;

            if (!success)
            {
                success = WakeSensor();
            }

            if (success)
            {
                isAwake = true;

                Flush();

                string cmd = string.Format("DB{0}", blocknumber);
                Write(cmd + "\r", 1000);

                int bytesread = 0;

                byte[] b = new byte[1];
                string resptemp = String.Empty;
                while (!resptemp.Contains(cmd))
                {
                    int bytesread2 = Read(b, 0, 1);
                    if (bytesread2 == 0) break;
                    resptemp += ((char)b[0]).ToString();
                }

                while (bytesread < charactorsperblock)
                {
                    byte[] temp = new byte[1];
                    Read(temp, 0, 1);
                    block.Add(temp[0]);
                    bytesread++;
                }

                System.Threading.Thread.Sleep(10);
            }

            return block.ToArray();
        }







        /// <summary>
        /// Parses the reply after the "\r\nR" marker as space-separated counter, corner, level and
        /// temperature. A reply without the marker returns zeros.
        /// </summary>
        public static AquaflexData ParseCurrentReading(string response, AquaflexSoilType soilType = AquaflexSoilType.Sandy)
        {
            AquaflexData data = new AquaflexData()
            {
                Temperature = 0.0,
                Moisture = 0.0
            };

            if (response.Contains("\r\nR"))
            {
                int len = response.IndexOf("\r\nR") + 3;
                response = response.Substring(len, (response.Length - len));

                // The counter token is cut out but not used. For the text "5 31.20 45.10 -2.5"
                // after the marker, c is 31.20, l is 45.10 and t is -2.5.
                len = response.IndexOf(' ');
                string counter = response.Substring(0, len);
                len++;
                response = response.Substring(len, (response.Length - len));

                len = response.IndexOf(' ');
                // Corner and level do not allow a sign, but temperature does. A missing space or a
                // bad number throws, and TakeCurrentReading catches it.
                double c = double.Parse((response.Substring(0, len)), NumberStyles.AllowTrailingWhite | NumberStyles.AllowDecimalPoint, NumberFormatInfo.InvariantInfo);
                len++;
                response = response.Substring(len, (response.Length - len));

                len = response.IndexOf(' ');
                double l = double.Parse((response.Substring(0, len)), NumberStyles.AllowTrailingWhite | NumberStyles.AllowDecimalPoint, NumberFormatInfo.InvariantInfo);
                len++;
                response = response.Substring(len, (response.Length - len));

                double t = double.Parse((response.Substring(0, response.Length)), NumberStyles.AllowLeadingSign | NumberStyles.AllowTrailingWhite | NumberStyles.AllowDecimalPoint, NumberFormatInfo.InvariantInfo);

                data.Temperature = t;
                data.Level = l;
                data.Corner = c;
                // Moisture is computed from the level and corner just assigned, for the chosen
                // soil type.
                data.CalculateMoisture(soilType);
            }
            return data;
        }

        /// <summary>
        /// Writes each byte as two uppercase hex digits, so {0x0A, 0xFF} becomes "0AFF".
        /// </summary>
        public static string DataBlockToString(byte[] bytes)
        {
            string str = string.Empty;

            for (int i = 0; i < bytes.Length; i++)
            {
                str += bytes[i].ToString("X2");

            }

            return str;
        }

        /// <summary>
        /// The inverse of DataBlockToString: it reads two hex digits per byte in either case. A
        /// string of odd length throws on the final Substring.
        /// </summary>
        public static byte[] DataBlockToBytes(string bytes)
        {
            List<byte> tempbytes = new List<byte>();

            for (int i = 0; i < bytes.Length; i += 2)
            {
                string ss = bytes.Substring(i, 2);

                tempbytes.Add(byte.Parse(ss, NumberStyles.HexNumber));
            }

            return tempbytes.ToArray();
        }


        /// <summary>
        /// Thrown by GetBlock on a short read or checksum mismatch. It carries the payload bytes
        /// received, without the checksum bytes.
        /// </summary>
        public class SI95BlockException : Exception
        {
            public byte[] Bytes { get; set; }

            public SI95BlockException(string message, byte[] bytes) : base(message)
            {
                this.Bytes = bytes;
            }
        }
    }
}
