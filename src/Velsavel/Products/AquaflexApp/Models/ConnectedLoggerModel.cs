/*
 * Models one data logger for binding: readings, four sensor slots, a logging interval in seconds
 * with index and text views of it, and download and busy flags. Setters notify every property
 * derived from the one they change. DoConnect starts a ConnectToLoggerTimerTask and calls
 * DoDeviceConnect. When the timer ends, a continuation turns whichever of SetConnected, Cancel,
 * ThrowException or the timeout ended it into a State value and a connect event. Device code
 * reports back through the OnDevice methods. The database helpers find, create or update the
 * AquaflexLoggerProfile whose Serial matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Velsavel.Products.AquaflexApp.Models
{
    public class ConnectedLoggerModel : ConnectedItemModel
    {
        /// <summary>
        /// constant for timestamp conversion, all timestamps are based from 1970,1,1
        /// </summary>
        public static DateTime BaseTime = new DateTime(1970, 1, 1);
        /// <summary>
        /// [Arrays][Translation] Logger download intervals
        /// </summary>
        public static Dictionary<string, int> logIntervals = new Dictionary<string, int>
        {
            {"5m" , 300},
            {"15m" , 900},
            {"20m" , 1200},
            {"30m" , 1800},
            {"1h" , 3600},
            {"2h" , 7200},
        };

        string address;
        public string Address
        {
            get { return address; }
            set { address = value; Notify("Address"); }
        }

        double batteryVoltage;
        public double BatteryVoltage
        {
            get { return batteryVoltage; }
            set { batteryVoltage = value; Notify("BatteryVoltage"); }
        }

        string serial;
        public string Serial
        {
            get { return serial; }
            set { serial = value; Notify("Serial"); }
        }
        string softwareVersion;
        public string SoftwareVersion
        {
            get { return softwareVersion; }
            set { softwareVersion = value; Notify("SoftwareVersion"); }
        }

        DateTime timeInLogger;
        public DateTime TimeInLogger
        {
            get { return timeInLogger; }
            // TimeInLoggerString is computed from this field and has no setter of its own, so it
            // is notified here too.
            set { timeInLogger = value; Notify("TimeInLogger"); Notify("TimeInLoggerString"); }
        }
        public string TimeInLoggerString
        {
            // ToString uses the current culture's default date and time format.
            get { return timeInLogger.ToString(); }
        }

        /// <summary>
        /// Held in seconds, like the logIntervals values. LoggingIntervalIndex and
        /// LoggingIntervalText are both derived from it, so the setter notifies all three.
        /// </summary>
        int loggingInterval;
        /// <summary>
        /// Logging interval, must match values corresponding to actual list
        /// </summary>
        public int LoggingInterval
        {
            get { return loggingInterval; }
            set
            {
                loggingInterval = value;
                Notify("LoggingInterval");
                Notify("LoggingIntervalIndex");
                Notify("LoggingIntervalText");
            }
        }

        bool isBusy;
        public bool IsBusy
        {
            get { return isBusy; }
            set
            {
                isBusy = value;
                Notify("IsBusy");
                Notify("IsNotBusy");
            }
        }
        /// <summary>
        /// IsNotBusy is the inverse of the same field. Setting either property notifies both, so
        /// bindings on either one refresh; setting IsNotBusy to true makes IsBusy false.
        /// </summary>
        public bool IsNotBusy
        {
            get { return !isBusy; }
            set
            {
                isBusy = !value;
                Notify("IsBusy");
                Notify("IsNotBusy");
            }
        }

        SensorModel sensor1;
        public SensorModel Sensor1
        {
            get { return sensor1; }
            set { sensor1 = value; Notify("Sensor1"); }
        }

        SensorModel sensor2;
        public SensorModel Sensor2
        {
            get { return sensor2; }
            set { sensor2 = value; Notify("Sensor2"); }
        }

        SensorModel sensor3;
        public SensorModel Sensor3
        {
            get { return sensor3; }
            set { sensor3 = value; Notify("Sensor3"); }
        }

        SensorModel sensor4;
        public SensorModel Sensor4
        {
            get { return sensor4; }
            set { sensor4 = value; Notify("Sensor4"); }
        }

        public bool HasEnabledSensors
        {
            get
            {
                // True when any slot holds a SensorModel with IsLoaded set. The value is computed
                // on each read, and no setter in this class notifies it.
                return 
                    (sensor1 != null && sensor1.IsLoaded) ||
                    (sensor2 != null && sensor2.IsLoaded) ||
                    (sensor3 != null && sensor3.IsLoaded) ||
                    (sensor4 != null && sensor4.IsLoaded);
            }
        }

        string downloadMessageText = L10n.Localize("Connect_DefaultDownloadMessage");
        public string DownloadMessageText
        {
            get { return downloadMessageText; }
            set { downloadMessageText = value; Notify("DownloadMessageText"); }
        }

        string downloadButtonText = L10n.Localize("Label_Download");
        public string DownloadButtonText
        {
            get { return downloadButtonText; }
            set { downloadButtonText = value; Notify("DownloadButtonText"); }
        }

        bool isDownloadCancelled;
        public bool IsDownloadCancelled
        {
            get { return isDownloadCancelled; }
            set { isDownloadCancelled = value; Notify("IsDownloadCancelled"); }
        }

        bool isDownloading;
        public bool IsDownloading
        {
            get { return isDownloading; }
            set { isDownloading = value; Notify("IsDownloading"); }
        }

        public Dictionary<string, int> LoggingIntervalItems { get { return logIntervals; } }

        /// <summary>
        /// Gets or sets the logging interval index.  Index based on items in LoggingIntervalItems
        /// </summary>
        public int LoggingIntervalIndex
        {
            get
            {
                // Returns the position of the first entry whose value equals LoggingInterval, in
                // the dictionary's enumeration order; with the entries in listed order, 900 gives
                // 1. An interval that is not listed, such as 0 or 120, gives 0, the same as the
                // first entry.
                var i = 0;
                foreach (var item in logIntervals)
                {
                    if (item.Value == LoggingInterval)
                    {
                        return i;
                    }
                    i++;
                }
                return 0;
            }
            set
            {
                // Negative indexes are ignored, and an index past the last entry throws from the
                // array access. The setter writes the field directly, so it raises the three
                // notifications itself. Values.ToArray uses the same enumeration order as the
                // getter's loop, so index 4 maps to 3600 and reads back as 4.
                if (value > -1)
                {
                    loggingInterval = logIntervals.Values.ToArray()[value];
                    Notify("LoggingInterval");
                    Notify("LoggingIntervalText");
                    Notify("LoggingIntervalIndex");
                }
            }
        }

        public string LoggingIntervalText
        {
            get
            {
                string interval = string.Empty;
                // Integer division truncates. Examples: 1800 s is 30 minutes, giving "30 mins".
                // 5400 s is 90 minutes and 90/60 is 1, giving "1 hour". 7200 s is 120 minutes,
                // giving "2 hours". Anything under 60 s gives 0 minutes, shown as "Disabled".
                var mins = LoggingInterval / 60;
                if (mins == 0) interval = "Disabled";
                else if (mins < 60) interval = string.Format("{0} mins", mins);
                else if (mins < 120) interval = string.Format("{0} hour", mins / 60);
                else interval = string.Format("{0} hours", mins / 60);
                return interval;
            }
        }

        /// <summary>
        /// Defaults to 15 seconds. DoConnect passes this value to the timer task as its wait, so a
        /// change only affects later connects.
        /// </summary>
        int connectTimeoutMilliseconds = 15 * 1000;
        /// <summary>
        /// Connection timeout in milliseconds
        /// </summary>
        public int ConnectTimeoutMilliseconds
        {
            get { return connectTimeoutMilliseconds; }
            set
            {
                connectTimeoutMilliseconds = value;
                Notify("ConnectTimeoutMilliseconds");
            }
        }

        /// <summary>
        /// Each event starts with an empty handler, so raising it needs no null check even when
        /// nothing has subscribed.
        /// </summary>
        public event EventHandler<ConnectedItemEventArgs> DownloadFinished = (d,e) => { };

        public event EventHandler<ConnectedItemEventArgs> LoadFinished = (d, e) => { };

        public ConnectedLoggerModel()
            : base()
        {
        }

        public virtual void SetTime(DateTime value)
        {
        }

        public virtual void DownloadData(DateTime? value = null)
        {
            // The base implementation only clears the cancel flag, so a cancel from an earlier
            // download does not carry over.
            IsDownloadCancelled = false;
        }

        protected void ClearSensors()
        {
            // Each slot gets a new unloaded SensorModel rather than null. This keeps the
            // Sensor1.Serial and Sensor2.Serial reads in the database helpers from hitting null,
            // and it makes HasEnabledSensors false.
            Sensor1 = new SensorModel { IsLoaded = false };
            Sensor2 = new SensorModel { IsLoaded = false };
            Sensor3 = new SensorModel { IsLoaded = false };
            Sensor4 = new SensorModel { IsLoaded = false };
        }

        protected virtual void DownloadStarting()
        {
            IsDownloading = true;
        }

        protected virtual void DownloadEnding()
        {
            IsDownloading = false;
        }

        public virtual void CancelDownloadData()
        {
            IsDownloadCancelled = true;
        }
        /// <summary>
        /// One-shot connect timer. Its task waits on an auto-reset handle for up to Delay
        /// milliseconds, and Cancel, SetConnected or ThrowException can wake it early. Each sets
        /// its flag or exception before signalling, so whoever reads the task's outcome can tell
        /// why the wait ended. After the wait the task disposes the handle and token source and
        /// marks itself disposed, and the public calls then return early.
        /// </summary>
        public class ConnectToLoggerTimerTask : IDisposable
        {
            public bool IsConnected { get; private set; }

            public bool IsCancelled { get; private set; }

            public bool IsTimedOut
            {
                get
                {
                    // A wait ended by Cancel also finishes as RanToCompletion with IsConnected
                    // false, so this property is true after a cancel as well. Callers must test
                    // IsCancelled first. While the task is still running this is false.
                    return cancelTimerTask.Status == TaskStatus.RanToCompletion && !IsConnected;
                }
            }

            public bool IsFaulted
            {
                get
                {
                    // The task faults only when TimerThread rethrows an exception stored by
                    // ThrowException.
                    return cancelTimerTask.Status == TaskStatus.Faulted;
                }
            }

            /// <summary>
            /// Task.Start throws if called twice, so this flag makes repeated Start calls return
            /// the same task.
            /// </summary>
            bool hasStarted;


            bool isDisposed;
            public bool IsDisposed
            {
                get
                {
                    return this.isDisposed;
                }
            }

            public int Delay { get; private set; }
            DateTime startTime;
            Task cancelTimerTask;
            CancellationTokenSource cancelTimerToken;

            EventWaitHandle stopTimerWaitHandle;

            Exception cancelTimerTaskException;

            public ConnectToLoggerTimerTask(int delay)
            {
                Delay = delay;
                // The handle starts unsignalled, so WaitOne blocks until a Set or until Delay
                // elapses.
                stopTimerWaitHandle = new EventWaitHandle(false, EventResetMode.AutoReset);
                cancelTimerToken = new CancellationTokenSource();
                // The task is created but not started; Start runs it.
                cancelTimerTask = new Task(() =>
                {
                    TimerThread();
                }, cancelTimerToken.Token);
            }

            public Task Start()
            {
                if (!hasStarted)
                {
                    hasStarted = true;
                    startTime = DateTime.Now;
                    cancelTimerTask.Start();
                }
                return cancelTimerTask;
            }

            public void Cancel()
            {
                // IsCancelled is set before the handle is signalled so the flag is visible once
                // the wait wakes. The catch absorbs failures such as ObjectDisposedException,
                // raised when the timer thread disposes the handle after the IsDisposed check.
                if (IsDisposed) return;
                try
                {
                    IsCancelled = true;
                    cancelTimerToken.Cancel();
                    stopTimerWaitHandle.Set();
                }
                catch (Exception)
                {
                }
            }

            public void SetConnected()
            {
                if (IsDisposed) return;
                try
                {
                    // The flag is set before Set, so a reader sees IsConnected true as soon as the
                    // task finishes.
                    IsConnected = true;
                    stopTimerWaitHandle.Set();
                }
                catch (Exception)
                {
                }
            }

            public void ThrowException(Exception except)
            {
                if (IsDisposed) return;
                try
                {
                    // A null argument is replaced by a generic exception, so the task still
                    // faults.
                    cancelTimerTaskException = except != null ? except : new Exception("Timer ThrowException requested");
                    stopTimerWaitHandle.Set();
                }
                catch (Exception)
                {
                }
            }

            private void TimerThread()
            {
                // WaitOne's result is ignored. The flags and stored exception alone say why the
                // wait ended, and a plain timeout leaves them all unset.
                stopTimerWaitHandle.WaitOne(Delay);
                stopTimerWaitHandle.Dispose();

                cancelTimerToken.Dispose();

                isDisposed = true;

                // Throwing here moves the task to Faulted, which IsFaulted reports.
                if (cancelTimerTaskException != null)
                    throw cancelTimerTaskException;
            }

            /// <summary>
            /// While the timer is running, cancelling the token does not signal the handle. The
            /// wait therefore lasts until Delay or another Set, and TimerThread then disposes both
            /// objects itself. When the timer never started or has already finished, both are
            /// disposed here.
            /// </summary>
            public void Dispose()
            {
                if (hasStarted && !isDisposed)
                {
                    cancelTimerToken.Cancel();
                }
                else
                {
                    stopTimerWaitHandle.Dispose();
                    cancelTimerToken.Dispose();
                }
            }
        }

        ConnectToLoggerTimerTask connectTimerTask;

        protected override void DoConnect()
        {
            // A call made while already connecting returns without starting a second timer.
            if (IsConnecting) return;

            IsConnecting = true;
            State = ConnectedItemState.Connecting;

            // Disposes the previous timer before it is replaced.
            if (connectTimerTask != null)
                connectTimerTask.Dispose();

            connectTimerTask = new ConnectToLoggerTimerTask(ConnectTimeoutMilliseconds);
            // ContinueWith with default options runs after any outcome of the timer task,
            // including a fault.
            connectTimerTask.Start().ContinueWith((task) =>
            {
                // Cleared first so a new DoConnect is accepted while this continuation runs.
                IsConnecting = false;

                // The order of checks matters. A cancelled wait also matches IsTimedOut, so
                // IsCancelled must be tested before it, and IsConnected wins even if
                // ThrowException was also called.
                if (connectTimerTask.IsConnected)
                {
                    //successfully connected
                    IsConnected = true;
                    State = ConnectedItemState.Connected;
                    
                    OnConnected(new ConnectedItemEventArgs { Success = true, Message = "Connected" });

                    //This is a hacky way of having the Aquaflex connect screen 'open' the logger
                    this.DoDeviceConnected();
                }
                else if (connectTimerTask.IsCancelled)
                {
                    //user cancelled
                    State = ConnectedItemState.ConnectCancelled;

                    OnConnectCancelled(new ConnectedItemEventArgs { Success = false, Message = "Connect cancelled" });
                }
                else if (connectTimerTask.IsTimedOut)
                {
                    //timed out
                    State = ConnectedItemState.ConnectTimedOut;

                    OnConnectFailed(new ConnectedItemEventArgs { Success = false, Message = "Timed out" });
                }
                else if (connectTimerTask.IsFaulted)
                {
                    State = ConnectedItemState.ConnectFailed;

                    OnConnectFailed(new ConnectedItemEventArgs { Success = false, Message = "Faulted" });
                }
            });

            // Called after the timer starts, so a device reply through OnDeviceConnectSuccessful
            // finds connectTimerTask. A false result stores an exception and wakes the timer, and
            // the continuation then sets ConnectFailed with message "Faulted".
            if (!DoDeviceConnect())
            {
                connectTimerTask.ThrowException(new Exception("Connecting failed to start"));
            }
        }

        /// <summary>
        /// Perform the disconnect work in device-specific implementation
        /// </summary>
        protected override void DoDisconnect()
        {
            // The result of DoDeviceDisconnect is ignored here.
            DoDeviceDisconnect();
        }

        public bool TryDisconnect()
        {
            // Cancelling a pending connect timer makes its continuation report ConnectCancelled.
            // The return value is the device's disconnect result.
            if (connectTimerTask != null && !connectTimerTask.IsDisposed)
                connectTimerTask.Cancel();

            return DoDeviceDisconnect();
        }

        /// <summary>
        /// Attempt to connect to device, the resulting success/fail
        /// should be processed by device-specific methods
        /// </summary>
        /// <returns>True if attempting to connect, if false connection will terminate</returns>
        public virtual bool DoDeviceConnect()
        {
            // The base hooks do nothing and report success. With this default, a connect completes
            // only if OnDeviceConnectSuccessful is called; otherwise it times out after
            // ConnectTimeoutMilliseconds.
            return true;
        }

        /// <summary>
        /// Attempt to disconnect from device, the resulting success/fail
        /// should be processed by device-specific methods.  Device still
        /// operates the disconnect even if method returns false
        /// </summary>
        /// <returns>True on success</returns>
        public virtual bool DoDeviceDisconnect()
        {
            return true;
        }

        /// <summary>
        /// Called from the connect continuation after State becomes Connected and the Connected
        /// event is raised.
        /// </summary>
        public virtual void DoDeviceConnected()
        {
        }

        /// <summary>
        /// Finsh connecting the device.  Sucessful or failed is determined
        /// by IsConnected property and the final processing will be done accordingly.
        /// </summary>
        public virtual void OnDeviceConnectSuccessful()
        {
            // Returns when DoConnect has never run. If the timer has already ended by cancel,
            // fault or timeout, its continuation has already reported that outcome, so the device
            // is disconnected instead. Otherwise SetConnected wakes the wait and the continuation
            // reports Connected.
            if (connectTimerTask == null) return;
            if (connectTimerTask.IsCancelled || connectTimerTask.IsFaulted || connectTimerTask.IsTimedOut)
            {
                //the connect timertask has either been cancelled or faulted,
                //which would have triggered the corresponding responses
                //disconnect the device
                DoDeviceDisconnect();
            }
            else
            {
                connectTimerTask.SetConnected();
            }
        }

        public void OnDeviceDisconnectSuccessful()
        {
            // Any running download is flagged cancelled before the model is marked disconnected.
            CancelDownloadData();
            IsConnected = false;
            State = ConnectedItemState.Disconnected;
        }

        public void OnDeviceConnectFailed(string message)
        {
            // The device's message becomes the timer's stored exception. The continuation then
            // reports ConnectFailed with the fixed message "Faulted", not this text.
            IsConnected = false;
            if (connectTimerTask != null)
                connectTimerTask.ThrowException(new Exception(message));
        }

        public virtual void OnLoadFinished(ConnectedItemEventArgs args)
        {
            LoadFinished(this, args);
        }

        public void OnDownloadFinished(ConnectedItemEventArgs args)
        {
            DownloadFinished(this, args);
        }

        public AquaflexLoggerProfile GetDatabaseProfile()
        {
            // Looks the profile up without creating one, so the result is null when no row has
            // this Serial.
            return GetOrCreateDatabaseProfile(false);
        }

        public AquaflexLoggerProfile GetOrCreateDatabaseProfile(bool allowcreate = true)
        {
            AquaflexLoggerProfile profile = null;

            // A blank or whitespace Serial is rejected before any database connection is opened.
            if (string.IsNullOrWhiteSpace(Serial))
            {
                throw new Exception("Serial number can not be blank");
            }

            using (var db = VelsavelApp.Current.OpenDbConnection())
            {
                // Takes the first row whose Serial matches, or null when there is none.
                profile = db.Select<AquaflexLoggerProfile>(q => q.Serial == Serial).FirstOrDefault();

                if (profile == null && allowcreate)
                {
                    // Only the first two sensor slots are stored. Sensor1 and Sensor2 must be
                    // non-null here, as ClearSensors leaves them.
                    profile = new AquaflexLoggerProfile
                    {
                        Created = DateTime.Now,
                        Serial = Serial,
                        Aquaflex1Serial = Sensor1.Serial,
                        Aquaflex2Serial = Sensor2.Serial,
                    };
                    db.Save(profile, false);
                }
            }

            return profile;
        }

        public void UpdateDatabaseProfile(DateTime latestDataTime)
        {
            int? t = null;
            // Seconds since BaseTime, truncated to a whole number by the cast; for example, one
            // day after BaseTime gives 86400. This overload keeps allowcreate false, so it only
            // updates an existing row.
            t = (int?)(latestDataTime - BaseTime).TotalSeconds;
            this.UpdateDatabaseProfile(t);
        }

        public void UpdateDatabaseProfile(int? latestDataTimestamp = null, bool allowcreate = false)
        {
            AquaflexLoggerProfile profile = null;

            if (string.IsNullOrWhiteSpace(Serial))
            {
                throw new Exception("Serial number can not be blank");
            }

            using (var db = VelsavelApp.Current.OpenDbConnection())
            {
                profile = db.Select<AquaflexLoggerProfile>(q => q.Serial == Serial).FirstOrDefault();

                // With allowcreate false, a missing row means nothing is saved.
                if (profile == null && allowcreate)
                {
                    profile = new AquaflexLoggerProfile
                    {
                        Created = DateTime.Now,
                        Serial = Serial,
                    };
                }

                if (profile != null)
                {
                    // Modified and LastContactTime are always set to now. LatestDataTimestamp is
                    // overwritten only when a value is passed, so a null keeps the stored one.
                    profile.Modified = DateTime.Now;
                    profile.Aquaflex1Serial = Sensor1.Serial;
                    profile.Aquaflex2Serial = Sensor2.Serial;
                    profile.LastContactTime = DateTime.Now;
                    if (latestDataTimestamp != null)
                        profile.LatestDataTimestamp = latestDataTimestamp.Value;

                    db.Save(profile, false);
                }
            }
        }

        public static ConnectedLoggerModel FromAquaflexSmartProfile(AquaflexLoggerProfile profile)
        {
            // Builds a model that is not connectable from a stored profile, named after the
            // serial. The sensor slots stay null, so HasEnabledSensors reads false.
            var model = new ConnectedLoggerModel();
            model.Name = string.Format("Device {0}", profile.Serial);
            model.Serial = profile.Serial;
            model.ConnectionType = profile.ConnectionType;
            model.IsConnectable = false;
            model.LastContactTime = profile.LastContactTime;
            return model;
        }

        public static ConnectedLoggerModel TestModel()
        {
            // Sample values. LoggingInterval 120 is not in logIntervals, so LoggingIntervalIndex
            // reads 0 and LoggingIntervalText gives "2 mins".
            return new ConnectedLoggerModel
            {
                BatteryVoltage = 9.88,
                SoftwareVersion = "1.01",
                TimeInLogger = new DateTime(2014, 10, 7, 13, 0, 0),
                LoggingInterval = 120,
                Sensor1 = new SensorModel
                {
                    IsLoaded = true,
                    Name = "Aquaflex sensor 1",
                    Serial = "185799",
                    SoilTemperature = 13.8,
                    SoilVolumetric = 15.6,
                    SoftwareVersion = "2.15",
                },
                Sensor2 = new SensorModel
                {
                    IsLoaded = true,
                    Name = "Aquaflex sensor 2",
                    Serial = "186719",
                    SoilTemperature = 10.8,
                    SoilVolumetric = 18.9,
                    SoftwareVersion = "2.15",
                }
            };
        }
    }
}
