/*
 * A view model for one Aquaflex logger reached over Wi-Fi. It drives connecting, loading, setting
 * the clock and downloading data through an IWifiVelsavelDevice. Device events are forwarded to
 * the base class handlers. After a connect, DoDeviceConnected waits 750 ms and then LoadFromDevice
 * reads the logger into this model; OnLoadFinished may then offer to reset the logger clock. Long
 * operations run on Task.Run and take deviceBusyLock, so only one of them uses the device at a
 * time. They also set IsBusy, which the public entry points check so they can ignore new requests.
 * A download saves readings under a SensorProfile and, for a first-time sensor, creates a chart.
 */
using System;
using System.Threading.Tasks;
using System.Linq;
using System.Net.NetworkInformation;

using Xamarin.Forms;

using Velsavel.Data;
using Velsavel.Data.Types;

namespace Velsavel.Products.AquaflexApp.Models
{
    [Obsolete]
    public class AquaflexWifiConnectModel : ConnectedLoggerModel
    {
        /// <summary>
        /// Re-entry guards for DownloadData and LoadFromDevice. They are set before the worker task
        /// starts, so a repeat call made before IsBusy becomes true is still ignored.
        /// </summary>
        bool isDownloadingFromDevice;
        bool isLoadingFromDevice;
        /// <summary>
        /// Set by a successful load and cleared by DoDeviceConnect. DoDeviceDisconnect only offers
        /// the clock reset when this is true.
        /// </summary>
        bool hasLoadedFromDevice = false;

        /// <summary>
        /// Serializes device I/O between worker tasks and the continuations of the alert dialogs.
        /// </summary>
        private object deviceBusyLock = new object();

        private IWifiVelsavelDevice device;

        public AquaflexWifiConnectModel(IWifiVelsavelDevice Device)
        {
            ConnectionType = "SI95";
            device = Device;
            ConnectTimeoutMilliseconds = 20000;
            // Only the first sensor slot is used; slots 2 to 4 are marked as not loaded.
            Sensor1 = new SensorModel { Name = "Aquaflex sensor" };

            Sensor2 = new SensorModel { IsLoaded = false };
            Sensor3 = new SensorModel { IsLoaded = false };
            Sensor4 = new SensorModel { IsLoaded = false };

            // These subscriptions are never removed, so the device keeps a reference to this model
            // for as long as the device lives.
            device.Connected += (s, e) => OnDeviceConnectSuccessful();
            device.ConnectFailed += (s, e) => OnDeviceConnectFailed(e.Message);
            device.Disconnected += (s, e) => OnDeviceDisconnectSuccessful();
        }

        #region IConnectableItem

        public override bool DoDeviceConnect()
        {
            hasLoadedFromDevice = false;
            // The connect runs in the background. Returning true only means the attempt started;
            // the outcome arrives later through the Connected or ConnectFailed events.
            Task.Run(() =>
            {
                device.Connect();
            });

            return true;
        }

        public override bool DoDeviceDisconnect()
        {
            if (IsNotBusy)
            {
                // The drift in seconds between the phone clock and the logger clock, compared with
                // twice LoggingInterval. Example: with LoggingInterval 600, a drift of 1500 s
                // exceeds 1200, so the user is asked before disconnecting.
                var lastDownloadTimeValue = Math.Abs((DateTime.Now - TimeInLogger).TotalSeconds);
                if (IsConnected && hasLoadedFromDevice && lastDownloadTimeValue > LoggingInterval * 2)
                {
                    // The alert is shown on the UI thread, but its continuation runs on a pool
                    // thread. Accepting writes the time under deviceBusyLock before disconnecting.
                    // Declining disconnects without writing.
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        AppHelpers.DisplayAlert(L10n.Localize("Connect_LoggerTimeOut"),
                                                L10n.Localize("Connect_LoggerTimeOutMessage"),
                                                L10n.Localize("Label_Ok"),
                                                L10n.Localize("Label_No")).ContinueWith(task =>
                        {
                            if (task.Result)
                            {
                                lock (deviceBusyLock)
                                {
                                    IsBusy = true;
                                    DoSetTimeToDevice(DateTime.Now);
                                    IsBusy = false;
                                }
                                device.Disconnect();
                            }
                            else
                            {
                                device.Disconnect();
                            }
                        });
                    });
                }
                else
                {
                    device.Disconnect();
                }
                // True means the disconnect was started or is queued behind the prompt. False
                // means the model was busy and nothing was done.
                return true;
            }
            return false;
        }

        public override void DoDeviceConnected()
        {
            State = ConnectedItemState.Loading;

            // State reads Loading during the 750 ms wait before the load starts.
            Task.Delay(750).ContinueWith(task =>
            {
                LoadFromDevice();
            });
        }

        #endregion

        #region Time Settings

        public override void SetTime(DateTime value)
        {
            if (IsBusy) return;

            Task.Run(() =>
            {
                lock (deviceBusyLock)
                {
                    IsBusy = true;
                    DoSetTimeToDevice(value);
                }
            }).ContinueWith(task =>
            {
                IsBusy = false;
            });
        }

        #endregion

        #region Download Data

        public override void DownloadData(DateTime? value = null)
        {
            if (IsBusy) return;
            if (isDownloadingFromDevice) return;

            base.DownloadData();

            // Set before the task starts, so a second tap in the gap before IsBusy is set is
            // rejected.
            isDownloadingFromDevice = true;


            Task.Run(() =>
            {
                lock (deviceBusyLock)
                {
                    IsDownloading = true;
                    IsBusy = true;

                    DoDownloadFromDevice(value);
                }
            }).ContinueWith(task =>
            {
                IsDownloading = false;
                IsBusy = false;
                isDownloadingFromDevice = false;

                // A faulted download resets the button and shows the failure message. In every
                // case OnDownloadFinished fires once, with Success set from the outcome.
                if (task.IsFaulted)
                {
                    task.HandleExceptions();
                    SetDownloadProgress(100);
                    DownloadMessageText = L10n.Localize("Connect_DownloadFailed");
                }
                else
                {
                    SetDownloadProgress(100);
                }

                OnDownloadFinished(new ConnectedItemEventArgs { Success = !task.IsFaulted });
            });
        }

        /// <summary>
        /// Maps a progress value to the button and message text. A negative value means error, 0
        /// means starting, 1 to 99 shows for example "45%", and 100 or more restores the Download
        /// label.
        /// </summary>
        public void SetDownloadProgress(int value)
        {
            if (value < 0)
            {
                DownloadButtonText = L10n.Localize("Connect_Error");
            }
            else if (value == 0)
            {
                DownloadButtonText = L10n.Localize("Connect_Starting");
            }
            else if (value < 100)
            {
                DownloadMessageText = L10n.Localize("Connect_Downloading");
                DownloadButtonText = string.Format("{0}%", value);
            }
            else
            {
                DownloadButtonText = L10n.Localize("Label_Download");
            }
        }

        #endregion

        #region Load From Device

        public void LoadFromDevice()
        {
            if (IsBusy) return;
            if (isLoadingFromDevice) return;
            isLoadingFromDevice = true;

            // The result is true only if both the product handshake and the model load succeed. A
            // thrown exception is reported as Success false.
            Task.Run<bool>(() =>
            {
                lock (deviceBusyLock)
                {
                    IsBusy = true;
                    hasLoadedFromDevice = DoLoadFromDevice();
                }
                return hasLoadedFromDevice;
            }).ContinueWith(task =>
            {
                if (task.IsFaulted)
                {
                    task.HandleExceptions();
                    OnLoadFinished(new ConnectedItemEventArgs { Success = false });
                }
                else
                {
                    OnLoadFinished(new ConnectedItemEventArgs { Success = task.Result });
                }

                // The guards are released only after OnLoadFinished, so a load started from inside
                // that handler is ignored.
                IsBusy = false;
                isLoadingFromDevice = false;
            });
        }

        #endregion

        bool DoLoadFromDevice()
        {
            // Each step short-circuits: if the product handshake fails, the model load is never
            // tried.
            if (!device.TryConnectToProduct()) return false;
            if (!device.TryToLoadProductToModel(this)) return false;

            return true;
        }

        /// <summary>
        /// Runs on a worker thread inside deviceBusyLock. Progress goes to 0 at the start, 80 after
        /// the fetch, 90 after storage and 100 at the end. Any exception propagates to the
        /// continuation in DownloadData.
        /// </summary>
        void DoDownloadFromDevice(DateTime? from = null, bool isAutoDownload = false)
        {
            SetDownloadProgress(0);
            DownloadMessageText = L10n.Localize("Connect_DownloadStarting");

            SensorProfile systemProfile = null;
            using (var db = VelsavelApp.Current.OpenDbConnection())
            {
                // Finds the stored profile by the serial read during the load. Null means this
                // sensor has never been downloaded before.
                systemProfile = db.Select<SensorProfile>(q => q.Uid == Sensor1.Serial).FirstOrDefault();
            }


            if (!device.TryConnectToProduct())
            {
                throw new Exception("Failed to find sensor");
            }

            // Without an explicit start, the download continues from the newest stored timestamp.
            // For a new sensor the start stays null.
            if (from == null)
                from = systemProfile?.LatestDataTimeStamp;

            var data = device.TryDownloadData(this, from);

            SetDownloadProgress(80);

            DownloadMessageText = L10n.Localize("Connect_Processing");

            using (var dest = VelsavelApp.Current.OpenDbConnection())
            {
                ChartProfile chartProfile = null;

                #region Process items from data
                if (data.Count > 0)
                {
                    // Only the first sensor key in the result is stored; any other keys are
                    // skipped.
                    var sensor = data.Keys.First();
                    var items = data[sensor];

                    var isNew = false;
                    if (systemProfile == null)
                    {
                        isNew = true;
                        systemProfile = new SensorProfile
                        {
                            Uid = Sensor1.Serial,
                            Created = DateTime.Now,
                            Name = string.Format("Aquaflex {0}", Sensor1.Serial),
                            DataType = typeof(AquaflexData).FullName
                        };
                    }

                    if (items.Count > 0)
                    {
                        // The last item is taken as the newest, and the stored timestamp only ever
                        // moves forward.
                        var lastItem = items.Last().DataTimestamp;
                        if (systemProfile.LatestDataTimeStamp == null || systemProfile.LatestDataTimeStamp.Value < lastItem)
                            systemProfile.LatestDataTimeStamp = lastItem;
                    }

                    // The profile is saved before its readings are inserted and before its Id is
                    // copied into chart traces.
                    dest.Save(systemProfile);
                    dest.InsertSensorData(systemProfile, items);

                    // A chart is created only for a first-time sensor, with traces for data
                    // indexes 0 and 1.
                    if (isNew)
                    {
                        if (chartProfile == null)
                        {
                            chartProfile = new ChartProfile
                            {
                                Created = DateTime.Now,
                                Name = string.Format("Aquaflex {0}", Sensor1.Serial)
                            };
                        }
                       
                        chartProfile.AddSensorTrace(new ChartProfileTrace { Id = systemProfile.Id, Uid = systemProfile.Uid, DataIndex = 0 });
                        chartProfile.AddSensorTrace(new ChartProfileTrace { Id = systemProfile.Id, Uid = systemProfile.Uid, DataIndex = 1 });

                    }
                }
                #endregion Process items from data

                SetDownloadProgress(90);

                if (chartProfile != null)
                {
                    dest.Save(chartProfile);
                    // Only a manual download navigates to the new chart.
                    if (!isAutoDownload)
                        AppHelpers.MainView.ChartsPage.ShowChartProfile(chartProfile);
                }
            }
            SetDownloadProgress(100);

            DownloadMessageText = L10n.Localize("Connect_DownloadComplete");
        }

        void DoSetTimeToDevice(DateTime time)
        {
            var dbg = (time - BaseTime).TotalSeconds;

            // During daylight saving the time is moved back one hour before it is sent. Example:
            // 14:00 in summer is written to the logger as 13:00.
            if (time.IsDaylightSavingTime())
                time = time.AddHours(-1);

            device.TrySetLogInterval(this, LoggingInterval);
            device.TrySetTime(this, time);
            device.TryResetLogging(this);
        }

        public override void OnLoadFinished(ConnectedItemEventArgs args)
        {
            base.OnLoadFinished(args);

            if (args.Success)
            {
                // Hours between the phone clock and the logger clock. Example: a logger two days
                // and one hour behind gives 49 h, which is over 48, so the setup prompt appears.
                var timeInLogger = Math.Abs((DateTime.Now - TimeInLogger).TotalHours);

                if (IsConnected && timeInLogger > 48)
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        AppHelpers.DisplayAlert(L10n.Localize("Connect_LoggerNotSetup"),
                                                L10n.Localize("Connect_LoggerNotSetupMessage"),
                                                L10n.Localize("Label_Ok"),
                                                L10n.Localize("Label_No")).ContinueWith(task =>
                        {
                            // Runs on the continuation's thread rather than the UI thread. The
                            // time write is therefore guarded by deviceBusyLock, as in the worker
                            // tasks.
                            if (task.Result)
                            {
                                lock (deviceBusyLock)
                                {
                                    IsBusy = true;
                                    DoSetTimeToDevice(DateTime.Now);
                                    IsBusy = false;
                                }
                            }
                        });
                    });
                }
            }
            else
            {
                // A failed load marks the state as LoadingFailed and drops the connection.
                State = ConnectedItemState.LoadingFailed;

                device.Disconnect();
            }

        }

        public override void Notify(string propertyName)
        {
            base.Notify(propertyName);
        }
    }
}
