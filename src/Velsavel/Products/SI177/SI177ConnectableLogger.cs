/*
 * Drives a Bluetooth LE soil and weather logger through characteristics AF01 to AF09, and every
 * read and write goes through the overridable ReadCharacteristic and WriteCharacteristic pair. The
 * public Task methods push or pull the four sensor configurations and the system state on a pool
 * thread. A self-rescheduling heartbeat polls system details every two seconds while the device is
 * connected. DownloadData writes a start timestamp to the device, reads log records back, then
 * splits them by the cached sensor configurations into per-sensor SensorProfile entries of a
 * SensorDataCollection. Those cached configuration fields are shared state: downloads and live
 * readings decode values with whatever was last read or assigned, or with the defaults before any
 * read. Properties bound to the logger's display are applied through InvokeOnMainThread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using Velsavel.Data.Types;
using Velsavel.Data.Enumerations;
using Velsavel.Data;
namespace Velsavel.Products.SI177
{
    /// <summary>
    /// Subclasses supply the transport by overriding ReadCharacteristic and WriteCharacteristic;
    /// everything else here builds on those two calls.
    /// </summary>
    public class SI177ConnectableLogger : ConnectableLogger
    {

        public SI177ConnectableLogger() { }


        /// <summary>
        /// Latest system details from characteristic AF01, refreshed by the heartbeat and by
        /// ReadSystemFromDevice through the notifying property.
        /// </summary>
        private ble_af_systemdetails_t systemDetails = new ble_af_systemdetails_t();
        public ble_af_systemdetails_t SystemDetails
        {
            get { return systemDetails; }
            // Setting through the property raises a change notification named after the property;
            // code that assigns the backing field directly raises none.
            protected set
            {
                systemDetails = value;
                this.Notify("SystemDetails");
            }
        }

        /// <summary>
        /// Configuration of the first Aquaflex channel, kept on AF06; its soiltype decodes moisture
        /// in downloads and live readings, and its serial becomes that sensor's profile Uid.
        /// </summary>
        private ble_af_aquaflexconfig_t aquaflex1Configuration = new ble_af_aquaflexconfig_t();
        public ble_af_aquaflexconfig_t Aquaflex1Configuration
        {
            get { return aquaflex1Configuration; }
            protected set
            {
                aquaflex1Configuration = value;
                this.Notify("Aquaflex1Configuration");
            }
        }

        /// <summary>
        /// Configuration of the second Aquaflex channel, kept on AF07, used the same way as the
        /// first.
        /// </summary>
        private ble_af_aquaflexconfig_t aquaflex2Configuration = new ble_af_aquaflexconfig_t();
        public ble_af_aquaflexconfig_t Aquaflex2Configuration
        {
            get { return aquaflex2Configuration; }
            protected set
            {
                aquaflex2Configuration = value;
                this.Notify("Aquaflex2Configuration");
            }
        }

        /// <summary>
        /// Configuration of the analog channel, kept on AF08; its SensorType decides whether analog
        /// log values are read as air temperature or as a scaled analog value.
        /// </summary>
        private ble_af_analogconfig_t analogConfiguration = new ble_af_analogconfig_t();
        public ble_af_analogconfig_t AnalogConfiguration
        {
            get { return analogConfiguration; }
            protected set
            {
                analogConfiguration = value;
                this.Notify("AnalogConfiguration");
            }
        }

        /// <summary>
        /// Configuration of the digital channel, kept on AF09; its SensorType decides whether
        /// digital log values are read as rain gauge depth or as volume.
        /// </summary>
        private ble_af_digitalconfig_t digitalConfiguration = new ble_af_digitalconfig_t();
        public ble_af_digitalconfig_t DigitalConfiguration
        {
            get { return digitalConfiguration; }
            protected set
            {
                digitalConfiguration = value;
                this.Notify("DigitalConfiguration");
            }
        }

        /// <summary>
        /// Unix epoch in UTC; static, so one value is shared by all instances.
        /// </summary>
        public static DateTime BaseTimeUtc = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        #region heatbeat
        /// <summary>
        /// Holds the pending heartbeat pulse; HeartBeatAsync starts a new pulse only when this is
        /// null or completed, so repeated starts share one chain.
        /// </summary>
        private Task _heartbeatTask;
        /// <summary>
        /// Starts polling at 2000 ms with restart on; the returned task completes after the first
        /// pulse, while the chain carries on in the background for as long as the device stays
        /// connected.
        /// </summary>
        public Task StartHeatbeat()
        {
            return HeartBeatAsync(2000, true);
        }
        #endregion

        #region Logger Intialising and Reading

        /// <summary>
        /// Pushes the four cached configurations on a pool thread; the task reports no per-write
        /// result.
        /// </summary>
        public Task SetConfigs()
        {
            return Task.Run(() =>
            {
                SendSensorConfigsToDevice();
            });
        }

        /// <summary>
        /// A parse failure on any characteristic surfaces as a faulted task, and the cached
        /// configurations are then left as they were.
        /// </summary>
        public Task ReadConfigs()
        {
            return Task.Run(() =>
            {
                ReadSensorConfigsFromDevice();
            });
        }

        /// <summary>
        /// The task's bool is true on success; a failure faults the task instead of yielding false,
        /// because ReadSystemFromDevice throws.
        /// </summary>
        public Task ReadSystemConfig()
        {
            return Task.Run(() =>
            {
                return ReadSystemFromDevice();
            });
        }

        /// <summary>
        /// Time and logging interval share characteristic AF05, so setting the time also rewrites
        /// the current LoggingInterval in the same write.
        /// </summary>
        protected override void SetTime(DateTime value)
        {
            var timestamp =  value.ToUtcTimestamp();
            byte[] bytes = (new ble_af_systemconfig_t
            {
                loginterval = (uint)LoggingInterval,
                timestamp = timestamp,
            }.ToBytes());

            // AF05 is read back only after a successful write, and the logger takes its values
            // from the device's reply rather than from the request; a false write returns with no
            // change and no error.
            if (WriteCharacteristic(BLEConstants.MakeCharUuid("AF05"), bytes))
            {
                var sysConfig = ble_af_systemconfig_t.FromBytes(ReadCharacteristic(BLEConstants.MakeCharUuid("AF05")));
                if (sysConfig == null)
                    throw new Exception("Failed to read back setting systemconfig_characteristic");

                TimeInLogger = sysConfig.DateTimeLocal;
                LoggingInterval = (int)sysConfig.loginterval;
            }
        }

        /// <summary>
        /// The field is set first so the SetTime write carries the new interval alongside the
        /// current TimeInLogger; the read-back then replaces LoggingInterval with what the device
        /// stored.
        /// </summary>
        protected override void SetLoggingInterval(int value)
        {
            LoggingInterval = value;
            SetTime(TimeInLogger);
        }

        #endregion

        #region Download


        /// <summary>
        /// Returns an empty collection when the device has no logs or when from is at or past the
        /// newest log; otherwise it returns whatever was collected, partial results included.
        /// </summary>
        protected override SensorDataCollection DownloadData(CancellationToken cancelToken, DateTime? from = null, DateTime? to = null)
        {
            var data = new SensorDataCollection();
            var logs = new List<ble_af_Log>();

            // -1 is outside 1 to 100, so SetDownloadProgress leaves the state alone here, and the
            // next line sets Downloading.
            SetDownloadProgress(-1);
            LoggerState = ConnectableLoggerState.Downloading;

            var current_systemdetails = ble_af_systemdetails_t.FromBytes(ReadCharacteristic(BLEConstants.MakeCharUuid("AF01")));
            if (current_systemdetails == null)
                throw new Velsavel.Data.ConnectableDeviceException("Download failed to read system details from device");

            var current_systemconfig = ble_af_systemconfig_t.FromBytes(ReadCharacteristic(BLEConstants.MakeCharUuid("AF05")));
            if (current_systemconfig == null)
                throw new Velsavel.Data.ConnectableDeviceException("Download failed to read system config from device");

            // The oldest stored log time is derived backwards from the newest: latestlogtimestamp
            // 1,000,000, logcount 100 and an interval of 600 give 940,000.
            var logStartTimestamp = (uint)(current_systemdetails.latestlogtimestamp - (((int)current_systemdetails.logcount) * LoggingInterval));
            var logEndTimeStamp = current_systemdetails.latestlogtimestamp;
            // A from value replaces the derived start; without it, reading begins at the oldest
            // log.
            var logCurrentTimeStamp = from != null ? from.Value.ToUtcTimestamp() : logStartTimestamp;

            // A zero latest timestamp means the device holds no logs, which is reported as NoData.
            if (logEndTimeStamp == 0)
            {
                SetDownloadProgress(100);
                LoggerState = ConnectableLoggerState.NoData;
                return data;
            }

            // A from at or after the newest log means there is nothing new, which is reported as
            // UpToDate.
            if (from != null && from.Value.ToUtcTimestamp() >= logEndTimeStamp)
            {
                SetDownloadProgress(100);
                LoggerState = ConnectableLoggerState.UpToDate;
                return data;
            }

            if (from != null && from.Value.ToUtcTimestamp() > logCurrentTimeStamp)
            {
                logCurrentTimeStamp = from.Value.ToUtcTimestamp();
            }

            int progress = 0;
            int lastProgress = -1;
            // Expected record count for progress, kept at least 1 so the later division is never
            // by zero: (1,000,000 − 940,000) / 600 = 100.
            int estimatedTotal = Math.Max(1, (int)((long)(logEndTimeStamp - logCurrentTimeStamp) / LoggingInterval));
            // Counts consecutive reads that failed to parse; any parsed read resets it.
            int fails = 0;
            // Counts consecutive reads that returned the same timestamp as the one before; the
            // loop gives up after 50 such repeats.
            int pageIndex = 0;
            bool tooManyFails = false;

            uint current_timestamp = logCurrentTimeStamp;

            var watch = new Stopwatch();
            watch.Start();

            LoggerState = ConnectableLoggerState.Downloading;

            // A from earlier than the oldest stored log is raised to it, so the start that is
            // written is never below the derived oldest log.
            if (logCurrentTimeStamp < logStartTimestamp)
            {
                logCurrentTimeStamp = logStartTimestamp;
            }

            // The start time goes out as four bytes, least significant first: 0x12345678 is sent
            // as 78 56 34 12.
            var startTimeStampBytes = new byte[] { 
                (byte)(logCurrentTimeStamp),
                (byte)(logCurrentTimeStamp >> 8),
                (byte)(logCurrentTimeStamp >> 16),
                (byte)(logCurrentTimeStamp >> 24),
            };
            // After the start is written to AF02, the loop below reads records back from the same
            // characteristic.
            if (!WriteCharacteristic(BLEConstants.MakeCharUuid("AF02"), startTimeStampBytes))
                throw new Exception("Download failed to write log start time to device");

            SetDownloadProgress(progress);
            watch.Restart();
            DateTime start = DateTime.Now;
            DateTime last = start;

            // Stops when the last seen timestamp reaches the newest log, on cancellation, or after
            // 50 repeated timestamps; inside, it also breaks on too many failed reads or when the
            // progress callback asks it to stop.
            while (current_timestamp < logEndTimeStamp && !cancelToken.IsCancellationRequested && pageIndex < 50)
            {
                ble_af_Log current_log = null;
                var current_characteristic = ReadCharacteristic(BLEConstants.MakeCharUuid("AF02"));
                current_log = ble_af_Log.FromBytes(current_characteristic);

                if (current_log != null)
                {
                    // Records with a zero timestamp and timestamps already collected are skipped;
                    // the duplicate check scans the whole list, so each read costs time in
                    // proportion to the records gathered so far.
                    if (current_log.timestamp > 0 && (logs.FirstOrDefault(q => q.timestamp == current_log.timestamp) == null))
                    {
                        logs.Add(current_log);
                        // Collection fills progress from 0 to 80 and leaves the rest for
                        // processing: 50 records out of an estimated 100 gives 40. Only changed
                        // values are reported.
                        progress = (logs.Count * 80) / estimatedTotal;
                        if (lastProgress != progress)
                        {
                            lastProgress = progress;
                            SetDownloadProgress(progress);
                            // A true return from OnDownloadProgressChanged stops reading; the
                            // records gathered so far are still processed, and the state ends as
                            // Completed unless cancellation was requested.
                            if (OnDownloadProgressChanged(progress, null))
                                break;
                        }
                    }

                    fails = 0;
                    // Any parsed record, even a skipped one, resets fails; pageIndex climbs only
                    // while the device keeps returning the same timestamp.
                    pageIndex = (current_timestamp == current_log.timestamp) ? pageIndex + 1 : 0;
                    current_timestamp = current_log.timestamp;
                }
                else
                {
                    fails++;
                    // Eleven consecutive parse failures end the loop and mark the result
                    // TooManyReadFails.
                    if (fails > 10)
                    {
                        tooManyFails = true;
                        break;
                    }
                }

                // Checked about every two seconds: a run of repeated timestamps is shown as the
                // Erasing state.
                if ((DateTime.Now - last).TotalSeconds > 2)
                {
                    last = DateTime.Now;
                    if (pageIndex > 1)
                        LoggerState = ConnectableLoggerState.Erasing;
                }
            }

            watch.Restart();

            // Decoding below switches on the cached configuration fields, so it uses whatever was
            // last read from the device or assigned to them.
            LoggerState = ConnectableLoggerState.Processing;
            var aquaflexRecords1 = new List<ISensorData>();
            var aquaflexRecords2 = new List<ISensorData>();
            var airtemperatureRecords = new List<ISensorData>();
            var raingaugeRecords = new List<ISensorData>();
            uint lastRecordTimestamp = 0;
            // Sorting by timestamp keeps each per-sensor list in time order, which the Save
            // methods rely on when they take the last record as the newest.
            foreach (var log in logs.OrderBy(q => q.timestamp))
            {
                if (log.timestamp > lastRecordTimestamp)
                    lastRecordTimestamp = log.timestamp;

                if (log.Aquaflex1Enabled)
                    aquaflexRecords1.Add(log.Aquaflex1Data((AquaflexSoilType)aquaflex1Configuration.soiltype));

                if (log.Aquaflex2Enabled)
                    aquaflexRecords2.Add(log.Aquaflex2Data((AquaflexSoilType)aquaflex2Configuration.soiltype));

                if (log.AnalogEnabled)
                {
                    // Both analog kinds go into the same list, and SaveAnalogData picks the
                    // profile by the same SensorType; any other SensorType drops the record.
                    switch (analogConfiguration.SensorType)
                    {
                        case ble_af_analogconfig_t.ble_af_airtempconfig_t_SensorType.Temperature:
                            airtemperatureRecords.Add(log.AirTemperatureData());
                            break;

                        case ble_af_analogconfig_t.ble_af_airtempconfig_t_SensorType.Analog:
                            airtemperatureRecords.Add(log.AnalogData(
                                    analogConfiguration.ValueScaler,
                                    analogConfiguration.ValueMultiplier
                                ));
                            break;
                    }
                }

                if (log.DigitalEnabled)
                {
                    // Both digital kinds go into the same list, and SaveDigitalData picks the
                    // profile by the same SensorType; any other SensorType drops the record.
                    switch (digitalConfiguration.SensorType)
                    {
                        case ble_af_digitalconfig_t.ble_af_raingaugeconfig_t_SensorType.Raingauge:
                            raingaugeRecords.Add(log.RaingaugeData(
                                    digitalConfiguration.ValueScaler,
                                    digitalConfiguration.ValueMultiplier
                                ));
                            break;

                        case ble_af_digitalconfig_t.ble_af_raingaugeconfig_t_SensorType.Volume:
                            raingaugeRecords.Add(log.DigitalVolumeData(
                                    digitalConfiguration.ValueScaler,
                                    digitalConfiguration.ValueMultiplier
                                ));
                            break;
                    }
                }
            }

            // The saving steps advance progress through 80, 84, 88 and 92; each list is saved only
            // when it is non-empty, because the Save methods call Last() on it.
            SetDownloadProgress(80);
            if (aquaflexRecords1.Count > 0)
            {
                SaveAquaflexData(data, aquaflex1Configuration, aquaflexRecords1);
            }
            SetDownloadProgress(84);

            if (aquaflexRecords2.Count > 0)
            {
                SaveAquaflexData(data, aquaflex2Configuration, aquaflexRecords2);
            }
            SetDownloadProgress(88);

            if (airtemperatureRecords.Count > 0)
            {
                SaveAnalogData(data, analogConfiguration, airtemperatureRecords);
            }
            SetDownloadProgress(92);

            if (raingaugeRecords.Count > 0)
            {
                SaveDigitalData(data, digitalConfiguration, raingaugeRecords);
            }

            // Cancellation takes precedence over read failures, which take precedence over
            // Completed; the collected data is returned in every case.
            if (cancelToken.IsCancellationRequested)
            {
                LoggerState = ConnectableLoggerState.DownloadCancelled;
            }
            else if (tooManyFails)
            {
                LoggerState = ConnectableLoggerState.TooManyReadFails;
            }
            else
            {
                LoggerState = ConnectableLoggerState.Completed;
            }

            watch.Stop();
            Velsavel.Debug.WriteLine("Downloaded {0} records in {1}", logs.Count, watch.ToString());
            
            return data;
        }

        /// <summary>
        /// Every device exchange in this class goes through this pair; these bodies throw
        /// NotImplementedException, so a subclass has to override both.
        /// </summary>
        public virtual bool WriteCharacteristic(string uuid, byte[] value)
        {
            throw new NotImplementedException();
        }
        public virtual byte[] ReadCharacteristic(string uuid)
        {
            throw new NotImplementedException();
        }


        /// <summary>
        /// Values from 1 to 100 are stored by casting the number into ConnectableLoggerState, so
        /// progress is reported through LoggerState; zero and negative values leave the state
        /// unchanged.
        /// </summary>
        protected void SetDownloadProgress(int value)
        {
            if (value > 0 && value <= 100)
                LoggerState = (ConnectableLoggerState)((int)value);
        }
        #endregion

        #region Private methods

        /// <summary>
        /// Builds one pulse: wait pulseMs, then, if the device is connected and idle, read AF01 and
        /// publish it on the main thread. With restart on, a second continuation logs any fault
        /// and, while still connected, calls back in; by then the pulse has completed, so a new one
        /// is created. While a pulse is pending, a call just returns it.
        /// </summary>
        private Task HeartBeatAsync(int pulseMs = 2000, bool restart = true)
        {
            if (_heartbeatTask == null || _heartbeatTask.IsCompleted)
            {
                _heartbeatTask = Task.Delay(pulseMs).ContinueWith(dt =>
                {
                    // If we're busy don't bother retrieving system details
                    if (this.State == ConnectableDeviceState.Connected && !this.IsBusy)
                    {
                        var systemDetailsBytes = ReadCharacteristic(BLEConstants.MakeCharUuid("AF01"));
                        var system_details = ble_af_systemdetails_t.FromBytes(systemDetailsBytes);

                        // An unparsable reply leaves the details unchanged for this pulse.
                        if (system_details != null)
                        {
                            InvokeOnMainThread(() =>
                            {
                                this.SystemDetails = system_details;
                                TimeInLogger = system_details.DateTimeLocal;
                            });
                        }
                    }
                    else
                    {
                        Debug.Info("ConnectableSI177Logger.HeartBeat skipped because device is busy or disconnected");
                    }
                });

                if (restart)
                {
                    _heartbeatTask.ContinueWith(dtt =>
                    {
                        if (dtt.IsFaulted)
                        {
                            Debug.WriteException(dtt, "ConnectableSI177Logger.HeartBeat");
                        }

                        // Once the device is no longer connected the chain ends; a later
                        // StartHeatbeat starts it again.
                        if (this.State == ConnectableDeviceState.Connected)
                        {
                            HeartBeatAsync(pulseMs, restart);
                        }
                    });
                }
            }

            return _heartbeatTask;
        }

        
        /// <summary>
        /// Finds or creates the profile keyed by the Aquaflex serial, appends the records, moves
        /// LatestDataTimeStamp forward to the last record's time if that is later, and stores the
        /// soil type in the profile's AquaflexPreferences.
        /// </summary>
        private SensorProfile SaveAquaflexData(SensorDataCollection dataCollection, ble_af_aquaflexconfig_t config, IEnumerable<ISensorData> records)
        {
            var dataTypeName = typeof(Velsavel.Data.Types.AquaflexData).FullName;
            string dataTypeTag = null;
            var sensorName = String.Format("Aquaflex {0}", config.serial);
            var sensorUid = config.serial;

            var sensor = dataCollection.Keys.FirstOrDefault(q => q.Uid == sensorUid);
            if (sensor == null)
            {
                sensor = new SensorProfile
                {
                    Uid = sensorUid,
                    Created = DateTime.Now,
                    Name = sensorName,
                    DataType = dataTypeName,
                    DataTypeTag = dataTypeTag,
                };

                dataCollection[sensor] = new List<ISensorData>();
            }

            // records must be non-empty and in time order; DownloadData provides both.
            var endTimestamp = records.Last().DataDateTimeUtc;
            if (!sensor.LatestDataTimeStamp.HasValue || sensor.LatestDataTimeStamp.Value < endTimestamp)
                sensor.LatestDataTimeStamp = endTimestamp;

            dataCollection[sensor].AddRange(records);

            // Existing preferences are kept, and only SoilType is overwritten.
            var preferences = sensor.GetPreferences<AquaflexPreferences>();
            if (preferences == null) preferences = new AquaflexPreferences();
            preferences.SoilType = (AquaflexSoilType)(int)config.soiltype;
            sensor.SetPreferences<AquaflexPreferences>(preferences);

            return sensor;
        }

        /// <summary>
        /// The profile Uid is a two-character code followed by the logger serial: a serial of 5678
        /// gives 095678 for temperature and 145678 for analog.
        /// </summary>
        private SensorProfile SaveAnalogData(SensorDataCollection dataCollection, ble_af_analogconfig_t config, IEnumerable<ISensorData> records)
        {
            var dataTypeName = "";
            string dataTypeTag = null;
            var sensorName = "";
            var sensorUid = "";

            switch (analogConfiguration.SensorType)
            {
                case ble_af_analogconfig_t.ble_af_airtempconfig_t_SensorType.Temperature:
                    dataTypeName = typeof(Velsavel.Data.Types.TemperatureData).FullName;
                    sensorName = String.Format("Air Temperature {0}", this.Serial);
                    sensorUid = String.Format("09{0}", this.Serial);
                    break;

                case ble_af_analogconfig_t.ble_af_airtempconfig_t_SensorType.Analog:
                    dataTypeName = typeof(Velsavel.Data.Types.AnalogData).FullName;
                    sensorName = String.Format("Analog {0}", this.Serial);
                    sensorUid = String.Format("14{0}", this.Serial);
                    break;

                default:
                    return null; // we don't save type 0 (disabled), only 2 out of the three others...
            }

            // Reusing an existing profile with the same Uid lets records from repeated calls on
            // one collection go to a single list.
            var sensor = dataCollection.Keys.FirstOrDefault(q => q.Uid == sensorUid);
            if (sensor == null)
            {
                sensor = new SensorProfile
                {
                    Uid = sensorUid,
                    Created = DateTime.Now,
                    Name = sensorName,
                    DataType = dataTypeName,
                    DataTypeTag = dataTypeTag,
                };

                dataCollection[sensor] = new List<ISensorData>();
            }

            var endTimestamp = records.Last().DataDateTimeUtc;
            if (!sensor.LatestDataTimeStamp.HasValue || sensor.LatestDataTimeStamp.Value < endTimestamp)
                sensor.LatestDataTimeStamp = endTimestamp;

            dataCollection[sensor].AddRange(records);

            return sensor;
        }

        /// <summary>
        /// Uses the same find-or-create pattern as SaveAnalogData: a rain gauge gets DepthData
        /// tagged raingauge with Uid 12 plus the serial, and a volume sensor gets VolumeData with
        /// 05 plus the serial.
        /// </summary>
        private SensorProfile SaveDigitalData(SensorDataCollection dataCollection, ble_af_digitalconfig_t config, IEnumerable<ISensorData> records)
        {
            var dataTypeName = "";
            string dataTypeTag = null;
            var sensorName = "";
            var sensorUid = "";

            switch (digitalConfiguration.SensorType)
            {
                case ble_af_digitalconfig_t.ble_af_raingaugeconfig_t_SensorType.Raingauge:
                    dataTypeName = typeof(Velsavel.Data.Types.DepthData).FullName;
                    dataTypeTag = "raingauge";
                    sensorName = String.Format("Rain gauge {0}", this.Serial);
                    sensorUid = String.Format("12{0}", this.Serial);
                    break;

                case ble_af_digitalconfig_t.ble_af_raingaugeconfig_t_SensorType.Volume:
                    dataTypeName = typeof(Velsavel.Data.Types.VolumeData).FullName;
                    sensorName = String.Format("Volume {0}", this.Serial);
                    sensorUid = String.Format("05{0}", this.Serial);
                    break;

                default:
                    return null; // we don't save type 0 (disabled), only 2 out of the three others...
            }

            var sensor = dataCollection.Keys.FirstOrDefault(q => q.Uid == sensorUid);
            if (sensor == null)
            {
                sensor = new SensorProfile
                {
                    Uid = sensorUid,
                    Created = DateTime.Now,
                    Name = sensorName,
                    DataType = dataTypeName,
                    DataTypeTag = dataTypeTag,
                };

                dataCollection[sensor] = new List<ISensorData>();
            }

            var endTimestamp = records.Last().DataDateTimeUtc;
            if (!sensor.LatestDataTimeStamp.HasValue || sensor.LatestDataTimeStamp.Value < endTimestamp)
                sensor.LatestDataTimeStamp = endTimestamp;

            dataCollection[sensor].AddRange(records);
            return sensor;
        }

        /// <summary>
        /// Writes AF06 to AF09 in order from the cached fields, and each bool result is discarded.
        /// </summary>
        private void SendSensorConfigsToDevice()
        {

            WriteCharacteristic(BLEConstants.MakeCharUuid("AF06"), aquaflex1Configuration.ToBytes());
            WriteCharacteristic(BLEConstants.MakeCharUuid("AF07"), aquaflex2Configuration.ToBytes());
            WriteCharacteristic(BLEConstants.MakeCharUuid("AF08"), analogConfiguration.ToBytes());
            WriteCharacteristic(BLEConstants.MakeCharUuid("AF09"), digitalConfiguration.ToBytes());
        }

        /// <summary>
        /// All four are parsed before any is kept, so a failure on any one leaves every cached
        /// configuration unchanged.
        /// </summary>
        protected void ReadSensorConfigsFromDevice()
        {
            byte[] current_characteristic;
            current_characteristic = ReadCharacteristic(BLEConstants.MakeCharUuid("AF06"));
            var current_aquaflexconfig1 = ble_af_aquaflexconfig_t.FromBytes(current_characteristic);
            if (current_aquaflexconfig1 == null)
                throw new Exception("Failed to load setting aqua1config_characteristic");

            current_characteristic = ReadCharacteristic(BLEConstants.MakeCharUuid("AF07"));
            var current_aquaflexconfig2 = ble_af_aquaflexconfig_t.FromBytes(current_characteristic);
            if (current_aquaflexconfig2 == null)
                throw new Exception("Failed to load setting aqua2config_characteristic");

            current_characteristic = ReadCharacteristic(BLEConstants.MakeCharUuid("AF08"));
            var current_airtempconfig = ble_af_analogconfig_t.FromBytes(current_characteristic);
            if (current_airtempconfig == null)
                throw new Exception("Failed to load setting airtempconfig_characteristic");

            current_characteristic = ReadCharacteristic(BLEConstants.MakeCharUuid("AF09"));
            var current_raingaugeconfig = ble_af_digitalconfig_t.FromBytes(current_characteristic);
            if (current_raingaugeconfig == null)
                throw new Exception("Failed to load setting raingaugeconfig_characteristic");

            // These assign the backing fields directly, so no change notifications are raised for
            // them.
            aquaflex1Configuration = current_aquaflexconfig1;
            aquaflex2Configuration = current_aquaflexconfig2;
            analogConfiguration = current_airtempconfig;
            digitalConfiguration = current_raingaugeconfig;
        }

        /// <summary>
        /// Reads AF05 and then AF01, followed by the sensor configurations and the current
        /// readings; any parse failure throws, so true is the only value returned.
        /// </summary>
        protected bool ReadSystemFromDevice()
        {
            byte[] characteristic;
            characteristic = ReadCharacteristic(BLEConstants.MakeCharUuid("AF05"));
            var current_systemconfig = ble_af_systemconfig_t.FromBytes(characteristic);
            if (current_systemconfig == null)
                throw new Exception("Failed to load setting systemconfig_characteristic");

            characteristic = ReadCharacteristic(BLEConstants.MakeCharUuid("AF01"));
            var current_systemdetails = ble_af_systemdetails_t.FromBytes(characteristic);
            if (current_systemdetails == null)
                throw new Exception("Failed to load setting systemdetails_characteristic");
            else SystemDetails = current_systemdetails;

            // The logger's interval, clock, battery, version and serial are applied through
            // InvokeOnMainThread.
            InvokeOnMainThread(() =>
            {
                LoggingInterval = (int)current_systemconfig.loginterval;
                TimeInLogger = current_systemdetails.DateTimeLocal;
                // Battery arrives in millivolts and is shown in volts to two decimals: 3712 gives
                // 3.71.
                BatteryVoltage = Math.Round(((double)current_systemdetails.batterymv) / 1000, 2);
                SoftwareVersion = current_systemdetails.version;
                Serial = current_systemdetails.serial;
            });

            ReadSensorConfigsFromDevice();
            ReadCurrentReadingsFromDevice();
            return true;
        }

        /// <summary>
        /// Reads the live record from AF03 and fills four display slots: Sensor1 and Sensor2 for
        /// the Aquaflex channels, Sensor3 for analog and Sensor4 for digital; a disabled channel is
        /// marked as not loaded.
        /// </summary>
        protected void ReadCurrentReadingsFromDevice()
        {
            var characteristic = ReadCharacteristic(BLEConstants.MakeCharUuid("AF03"));
            var current_log = ble_af_Log.FromBytes(characteristic);

            if (current_log == null)
                throw new Exception("Failed to load setting currentreading_characteristic");

            InvokeOnMainThread(() =>
            {
                if (current_log.Aquaflex1Enabled)
                {
                    // Soil type comes from the cached configuration, so moisture is decoded with
                    // the last configuration that was read.
                    var aquaflex = current_log.Aquaflex1Data((AquaflexSoilType)aquaflex1Configuration.soiltype);
                    Sensor1.IsLoaded = true;
                    Sensor1.Serial = aquaflex1Configuration.serial;
                    Sensor1.SoilTemperature = aquaflex.Temperature;
                    Sensor1.SoilVolumetric = aquaflex.Moisture;
                    Sensor1.Value1Text = aquaflex.MoistureToString(false);
                    Sensor1.Value2Text = aquaflex.TemperatureToString(false);
                    Sensor1.Name = "Aquaflex 1";
                }
                else Sensor1.IsLoaded = false;

                if (current_log.Aquaflex2Enabled)
                {
                    var aquaflex = current_log.Aquaflex2Data((AquaflexSoilType)aquaflex2Configuration.soiltype);
                    Sensor2.IsLoaded = true;
                    Sensor2.Serial = aquaflex2Configuration.serial;
                    Sensor2.SoilTemperature = aquaflex.Temperature;
                    Sensor2.SoilVolumetric = aquaflex.Moisture;
                    Sensor2.Value1Text = aquaflex.MoistureToString(false);
                    Sensor2.Value2Text = aquaflex.TemperatureToString(false);
                    Sensor2.Name = "Aquaflex 2";
                }
                else Sensor2.IsLoaded = false;

                if (current_log.AnalogEnabled)
                {
                    Sensor3.IsLoaded = true;
                    switch (analogConfiguration.SensorType)
                    {
                        case ble_af_analogconfig_t.ble_af_airtempconfig_t_SensorType.Temperature:
                            Sensor3.Value1Text = current_log.AirTemperatureData().TemperatureToString(false);
                            // Serial and name are set only once the logger serial is known; the
                            // display serial is the logger serial followed by the type code, so
                            // 5678 and 09 give 567809.
                            if (!String.IsNullOrWhiteSpace(this.Serial))
                            {
                                Sensor3.Serial = String.Format("{0}{1}", this.Serial, "09");
                                Sensor3.Name = "Analog";
                            }
                            break;
                        case ble_af_analogconfig_t.ble_af_airtempconfig_t_SensorType.Analog:
                            Sensor3.Value1Text = string.Format("{0}", current_log.AnalogData(analogConfiguration.ValueScaler, analogConfiguration.ValueMultiplier).Value);
                            if (!String.IsNullOrWhiteSpace(this.Serial))
                            {
                                Sensor3.Serial = String.Format("{0}{1}", this.Serial, "14");
                                Sensor3.Name = "Analog";
                            }
                            break;
                        default:
                            Sensor4.Serial = "------";
                            Sensor4.Name = "";
                            Sensor4.Value1Text = "";
                            break;
                    }
                }
                else Sensor3.IsLoaded = false;

                if (current_log.DigitalEnabled)
                {
                    Sensor4.IsLoaded = true;
                    switch (digitalConfiguration.SensorType)
                    {
                        case ble_af_digitalconfig_t.ble_af_raingaugeconfig_t_SensorType.Raingauge:
                            // With no logger serial, only the value text is filled in.
                            if (!String.IsNullOrWhiteSpace(this.Serial))
                            {
                                Sensor4.Serial = String.Format("{0}{1}", this.Serial, "12");
                                Sensor4.Name = "Raingauge";
                                var data = current_log.RaingaugeData(digitalConfiguration.ValueScaler, digitalConfiguration.ValueMultiplier);
                                Sensor4.Value1Text = data.RainfallToString(false);
                            }
                            else Sensor4.Value1Text = current_log.RaingaugeData(digitalConfiguration.ValueScaler, digitalConfiguration.ValueMultiplier).RainfallToString(false);
                            break;
                        case ble_af_digitalconfig_t.ble_af_raingaugeconfig_t_SensorType.Volume:
                            // Volume text is filled whether or not the logger serial is known;
                            // serial and name follow only when it is.
                            Sensor4.Value1Text = current_log.DigitalVolumeData(digitalConfiguration.ValueScaler, digitalConfiguration.ValueMultiplier).VolumeToString(false);
                            if (!String.IsNullOrWhiteSpace(this.Serial))
                            {
                                Sensor4.Serial = String.Format("{0}{1}", this.Serial, "05");
                                Sensor4.Name = "Volume";
                            }
                            break;
                        default:
                            Sensor4.Serial = "------";
                            Sensor4.Name = "";
                            Sensor4.Value1Text = "--";
                            break;
                    }
                }
                else Sensor4.IsLoaded = false;
            });

        }

        #endregion
    }
}
