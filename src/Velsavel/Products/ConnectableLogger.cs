/*
 * Models a connected data logger for binding and runs its device operations off the calling
 * thread. Each property setter stores its value and passes the property name to Notify, so views
 * can track state, battery, clock, sensors and download progress. The public async methods wrap
 * the protected virtual operations SetTime, SetLoggingInterval and DownloadData in Task.Run, and
 * subclasses override those operations to talk to the device, while the base versions only log.
 * Time and interval writes share one task slot. Downloads use a second slot with a cancellation
 * source, which the cancel method signals under the same lock that the completion step uses to
 * dispose it.
 */
using System;
using System.Threading.Tasks;
using System.Threading;
using Velsavel.Data.Types;

namespace Velsavel.Products
{
    public abstract class ConnectableLogger : ConnectableDevice
    {
        /// <summary>
        /// Exists only while a download runs: it is created at start, then disposed and set to null
        /// in the completion continuation, and lock(this) guards that step and the Cancel call in
        /// DownloadDataCancelAsync.
        /// </summary>
        private CancellationTokenSource cancelSource;
        /// <summary>
        /// Shared by SetTimeAsync and SetLoggingIntervalAsync, so both kinds of write go through
        /// one slot; each task yields LoggerState as read after its write finishes.
        /// </summary>
        private Task<ConnectableLoggerState> _currentSetTimeTask;

        public event EventHandler<DownloadProgressChangedEventArgs> DownloadProgressChanged;
        /// <summary>
        /// Raised from the download continuation on success, failure and cancellation alike, with
        /// Percent 100 on success and 0 on any fault.
        /// </summary>
        public event EventHandler<DownloadProgressChangedEventArgs> DownloadComplete;

        public string DownloadTimeRemaining
        { 
            get { return downloadTimeRemaining; }
            protected set {
                downloadTimeRemaining = value;
                Notify("DownloadTimeRemaining");
            }
        }
        public int DownloadProgress
        { 
            get { return downloadProgress; }
            protected set {
                downloadProgress = value;
                Notify("DownloadProgress");
            }
        }

        public ConnectableLoggerState LoggerState
        { 
            get { return loggerState; }
            protected set {
                loggerState = value;
                Notify("LoggerState");
            }
        }

        public ConnectableLoggerSensorModel Sensor1
        { 
            get { return sensor1; }
            protected set {
                sensor1 = value;
                Notify("Sensor1");
            }
        }
        public ConnectableLoggerSensorModel Sensor2
        { 
            get { return sensor2; }
            protected set {
                sensor2 = value;
                Notify("Sensor2");
            }
        }
        public ConnectableLoggerSensorModel Sensor3
        { 
            get { return sensor3; }
            protected set {
                sensor3 = value;
                Notify("Sensor3");
            }
        }
        public ConnectableLoggerSensorModel Sensor4
        { 
            get { return sensor4; }
            protected set {
                sensor4 = value;
                Notify("Sensor4");
            }
        }

        /// <summary>
        /// Setting this only stores the value and notifies; it sends nothing to the device, which
        /// is what SetLoggingIntervalAsync does.
        /// </summary>
        public int LoggingInterval
        { 
            get { return loggingInterval; }
            set {
                loggingInterval = value;
                Notify("LoggingInterval");
            }
        }

        /// <summary>
        /// True when LoggerState lies from FirmwareUpdateStarting up to but not including
        /// LoggerError by the enum's declared order, or is DownloadStarting or DownloadScanning, so
        /// reordering enum members changes what counts as busy.
        /// </summary>
        public bool IsBusy { 
            get { 
                return LoggerState >= ConnectableLoggerState.FirmwareUpdateStarting && LoggerState < ConnectableLoggerState.LoggerError ||
                    LoggerState == ConnectableLoggerState.DownloadStarting ||
                    LoggerState == ConnectableLoggerState.DownloadScanning;
            }
        }

        public double BatteryVoltage
        { 
            get { return batteryVoltage; }
            protected set {
                batteryVoltage = value;
                Notify("BatteryVoltage");
            }
        }
        public string Serial
        { 
            get { return serial; }
            protected set {
                serial = value;
                Notify("Serial");
            }
        }
        public string SoftwareVersion
        { 
            get { return softwareVersion; }
            protected set {
                softwareVersion = value;
                Notify("SoftwareVersion");
            }
        }
        public DateTime TimeInLogger
        { 
            get { return timeInLogger; }
            protected set {
                timeInLogger = value;
                Notify("TimeInLogger");
                // TimeInLoggerString is derived from this field, so its change is announced here
                // as well for bound views.
                Notify("TimeInLoggerString");
            }
        }
        public string TimeInLoggerString
        { 
            get { return timeInLogger.ToString(); }
        }

        /// <summary>
        /// If a time or interval write is still running, this value is not applied and the running
        /// task is returned instead.
        /// </summary>
        public Task<ConnectableLoggerState> SetTimeAsync(DateTime value)
        {
            if (_currentSetTimeTask == null || _currentSetTimeTask.IsCompleted)
            {
                _currentSetTimeTask = Task.Run(() =>
                    {
                        SetTime(value);
                    }).ContinueWith(t => LoggerState);
            }
            return _currentSetTimeTask;
        }

        /// <summary>
        /// Unlike SetTimeAsync, a call made while a write is running is queued: the new write
        /// starts after the previous task completes, and Unwrap makes the returned task finish only
        /// when that write does.
        /// </summary>
        public Task<ConnectableLoggerState> SetLoggingIntervalAsync(int value)
        {
            if (_currentSetTimeTask == null || _currentSetTimeTask.IsCompleted)
            {
                _currentSetTimeTask = Task.Run(() =>
                    {
                        SetLoggingInterval(value);
                    }).ContinueWith(t => LoggerState);
            }
            else
            {
                _currentSetTimeTask = _currentSetTimeTask.ContinueWith(prev => Task.Run(() =>
                    {
                        SetLoggingInterval(value);
                    })).Unwrap().ContinueWith(t => LoggerState);
            }
            return _currentSetTimeTask;
        }

        private Task<SensorDataCollection> _currentDownloadTask;

        /// <summary>
        /// A call made while a download runs returns the running task and ignores from and to; the
        /// result is null when DownloadData throws.
        /// </summary>
        public Task<SensorDataCollection> DownloadDataAsync(DateTime? from = null, DateTime? to = null)
        {
            if (_currentDownloadTask == null || _currentDownloadTask.IsCompleted)
            {
                cancelSource = new CancellationTokenSource();
                _currentDownloadTask = Task.Run<SensorDataCollection>(() => { return DownloadData(cancelSource.Token, from, to); }).
                    ContinueWith<SensorDataCollection>(
                        t => { 
                            // Same lock as the cancel method, so Cancel is never called on a
                            // source that has already been disposed.
                            lock (this)
                            {
                                cancelSource.Dispose();
                                cancelSource = null;
                            }   
                            // The fault arrives wrapped in an AggregateException, so a
                            // TaskCanceledException as its first inner exception means
                            // cancellation and any other fault means failure; on success
                            // LoggerState is left as DownloadData set it.
                            if (t.IsFaulted && t.Exception.InnerException is TaskCanceledException)
                            {
                                LoggerState = ConnectableLoggerState.DownloadCancelled;
                            }
                            else if (t.IsFaulted)
                                LoggerState = ConnectableLoggerState.DownloadFailed;

                            if (DownloadComplete != null)
                                DownloadComplete(this, new DownloadProgressChangedEventArgs{
                                    Data = t.IsFaulted ? null : t.Result,
                                    State = LoggerState,
                                    Percent = t.IsFaulted ? 0 : 100
                                });
                            
                            return t.IsFaulted ? null : t.Result;
                        }
                );
            }
            return _currentDownloadTask;
        }

        /// <summary>
        /// Signals the running download's token and waits for its continuation, so on return
        /// LoggerState and DownloadComplete have been settled; with no running download it
        /// completes at once, and value is not read.
        /// </summary>
        public Task DownloadDataCancelAsync(DateTime? value = null)
        {
            return Task.Run(
                async () => {
                    if (_currentDownloadTask != null && !_currentDownloadTask.IsCompleted)
                    {
                        lock (this)
                        {
                            if (cancelSource != null)
                                cancelSource.Cancel();
                        }
                        await _currentDownloadTask;
                    }
                });
        }

        private ConnectableLoggerSensorModel sensor1 = new ConnectableLoggerSensorModel();
        private ConnectableLoggerSensorModel sensor2 = new ConnectableLoggerSensorModel();
        private ConnectableLoggerSensorModel sensor3 = new ConnectableLoggerSensorModel();
        private ConnectableLoggerSensorModel sensor4 = new ConnectableLoggerSensorModel();
        private ConnectableLoggerState loggerState;
        private double batteryVoltage;
        private string serial;
        private string softwareVersion;
        private DateTime timeInLogger;
        private int loggingInterval;
        private string downloadTimeRemaining;

        /// <summary>
        /// The base implementations only log, while overrides supply the device I/O and run on
        /// thread-pool threads through Task.Run.
        /// </summary>
        protected virtual void SetLoggingInterval(int value)
        {
            Debug.Info("ConnectableLogger SetLoggingInterval");
        }

        protected virtual void SetTime(DateTime value)
        {
            Debug.Info("ConnectableLogger SetTime");
        }

        /// <summary>
        /// cancelToken comes from cancelSource, and an override that throws TaskCanceledException
        /// ends with LoggerState set to DownloadCancelled.
        /// </summary>
        protected virtual SensorDataCollection DownloadData(CancellationToken cancelToken, DateTime? from = null, DateTime? to = null)
        {
            Debug.Info("ConnectableLogger DownloadData");
            return new SensorDataCollection();
        }

        /// <summary>
        /// Every handler receives the same args object, so the result is whatever Cancel the last
        /// handler left, or false when nobody is subscribed; for example, if one handler sets
        /// Cancel at 40 percent, the call returns true.
        /// </summary>
        protected bool OnDownloadProgressChanged(int percent, SensorDataCollection dataSofar)
        {
            if (DownloadProgressChanged != null)
            {
                var e = new DownloadProgressChangedEventArgs { Cancel = false, Percent = percent, Data = dataSofar };
                DownloadProgressChanged(this, e);
                return e.Cancel;
            }
            return false;
        }

        private int downloadProgress;
    }
}
