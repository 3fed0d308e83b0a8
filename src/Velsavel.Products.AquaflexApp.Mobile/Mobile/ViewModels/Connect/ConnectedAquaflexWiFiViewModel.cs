/*
 * Drives the page for a connected Aquaflex WiFi logger, with commands to download data, set the
 * logger clock, change the logging interval and disconnect. The shared IsBusy flag guards each
 * command except cancel and disconnect. A download looks up the stored logger profile to find the
 * latest saved timestamp, asks the device for data after it, and then branches on the logger state
 * the download left behind. Downloaded data is written per sensor into the app database, which
 * creates sensor profiles and one chart profile for sensors seen for the first time. The logger's
 * StateChanged event is subscribed in the constructor and unsubscribed only in the finalizer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Velsavel.Data;
using Velsavel.Data.Types;
using Velsavel.Products.AquaflexApp.Models;
using Velsavel.Products.AquaflexApp.Mobile.Views.Converters;
using Xamarin.Forms;

namespace Velsavel.Products.AquaflexApp.Mobile.ViewModels.Connect
{
    public class ConnectedAquaflexWiFiViewModel : BaseViewModel
    {
        private int _maxNoUserInteractionSeconds = 300;
        private DateTime _lastUserInteraction = DateTime.Now;
        private AquaflexWifiConnectableDevice _connectedLogger;

        public ConnectedAquaflexWiFiViewModel(AquaflexWifiConnectableDevice connectableLogger)
        {
            _connectedLogger = connectableLogger;
            // Every logger state change re-evaluates the download command, whose label or enabled
            // state depends on IsDownloading.
            _connectedLogger.StateChanged += ConnectedLogger_StateChanged;
        }

        ~ConnectedAquaflexWiFiViewModel()
        {
            _connectedLogger.StateChanged -= ConnectedLogger_StateChanged;
        }

        public AquaflexWifiConnectableDevice Logger
        {
            get { return _connectedLogger; }
        }

        public bool IsDownloading
        {
            get
            {
                var state = _connectedLogger.LoggerState;
                // This relies on the enum's declared order: every state strictly between Idle and
                // Complete counts as downloading, and so do the two teardown states listed.
                return (state > ConnectableLoggerState.Idle && state < ConnectableLoggerState.Complete)
                    || state == ConnectableLoggerState.DisconnectingFromLogger
                    || state == ConnectableLoggerState.DownloadCanceling;
            }
        }

        public List<string> LogIntervals
        {
            get { return ConnectableLoggerOptions.LogIntervals; }
        }

        public Command DownloadCommand
        {
            get
            {
                // Like the other commands here, a fresh Command is built on each read, and it is
                // enabled only while IsBusy is false.
                return new Command(
                    async arg => await this.ExecuteDownloadCommandAsync(),
                    arg =>
                    {
                        return !IsBusy;
                    });
            }
        }

        public Command SetTimeCommand
        {
            get
            {
                return new Command(
                    async arg => await this.ExecuteSetTimeCommandAsync(),
                    arg =>
                    {
                        return !IsBusy;
                    });
            }
        }

        public Command SetLogIntervalCommand
        {
            get
            {
                return new Command(
                    async arg => await this.ExecuteSetLogIntervalCommandAsync(arg as string),
                    arg => !IsBusy);
            }
        }

        public Command DisconnectCommand
        {
            get
            {
                return new Command(
                    async arg => await this.ExecuteDisconnectCommandAsync(),
                    arg =>
                    {
                        return !IsBusy;
                    });
            }
        }

        private void ConnectedLogger_StateChanged(object sender, ConnectableDeviceEventArgs e)
        {
            DownloadCommand.ChangeCanExecute();
        }

        private async Task CheckIfLoggerNeedsSetup()
        {
            // The absolute gap is used, so a logger clock running ahead counts the same as one
            // behind. For example, a logger 5 days off gives 120 hours, which is over the 96-hour
            // limit.
            var difference = Math.Abs((DateTime.Now - _connectedLogger.TimeInLogger).TotalHours);
            // DateTime.MinValue is treated as "no time read yet", so that case never prompts.
            if (_connectedLogger.TimeInLogger != DateTime.MinValue && difference > 4 * 24)
            {
                if (await AppHelpers.DisplayAlert(L10n.Localize("Connect_LoggerNotSetup"), L10n.Localize("Connect_LoggerNotSetupMessage"), L10n.Localize("Label_Clear"), L10n.Localize("Label_No")))
                {
                    // If the user agrees, the clock is set to UTC here, while the set-time and
                    // interval commands pass local time.
                    await _connectedLogger.SetTimeAsync(DateTime.UtcNow);
                }
            }
        }

        private async Task ExecuteDownloadCommandAsync()
        {
            // The cancel check comes before the IsBusy check because a running download keeps
            // IsBusy true, and the same command doubles as cancel.
            if (IsDownloading)
            {
                await ExecuteDownloadCancelCommandAsync();
                return;
            }

            if (IsBusy)
                return;

            IsBusy = true;

            try
            {
                await StartDataDownloadAsync();
            }
            catch (Exception ex)
            {
                Debug.WriteException(ex);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// IsBusy is not touched here because the download that owns it is still awaiting and
        /// clears it when it ends.
        /// </summary>
        private async Task ExecuteDownloadCancelCommandAsync()
        {
            try
            {
                await _connectedLogger.DownloadDataCancelAsync();
            }
            catch (Exception ex)
            {
                Debug.WriteException(ex);
            }
        }

        private async Task ExecuteSetTimeCommandAsync()
        {
            if (IsBusy)
                return;

            IsBusy = true;

            try
            {
                if (await AppHelpers.DisplayAlert(L10n.Localize("Connect_AlertSetTime"), L10n.Localize("Connect_AlertSetTimeMessage"), L10n.Localize("Label_Clear"), L10n.Localize("Label_Cancel")))
                {
                    // The logger clock is set to the phone's local time, and only after the user
                    // confirms.
                    await this.Logger.SetTimeAsync(DateTime.Now);
                }
            }
            catch (Exception ex)
            {
                Debug.WriteException(ex);
            }
            finally
            {
                IsBusy = false;
            }
        }

        private async Task ExecuteSetLogIntervalCommandAsync(string interval)
        {
            // A null interval, for example from a non-string command parameter, is ignored before
            // the busy flag is taken.
            if (interval == null)
                return;

            if (IsBusy)
                return;

            IsBusy = true;

            try
            {
                if (await AppHelpers.DisplayAlert(L10n.Localize("Connect_AlertInterval"), L10n.Localize("Connect_AlertIntervalMessage"), L10n.Localize("Label_ChangeInterval"), L10n.Localize("Label_NotNow")))
                {
                    // The converter turns the chosen display text back into the integer the logger
                    // expects.
                    var intervalInt = (int)LoggingIntervalToTextConverter.Instance.ConvertBack(interval, typeof(int), null, CultureInfo.CurrentCulture);
                    await this.Logger.SetLoggingIntervalAsync(intervalInt);
                    // The clock is written right after the interval, always in that order, both
                    // inside the same confirmed branch.
                    await this.Logger.SetTimeAsync(DateTime.Now);
                }
            }
            catch (Exception ex)
            {
                Debug.WriteException(ex);
            }
            finally
            {
                IsBusy = false;
            }
        }

        private async Task ExecuteDisconnectCommandAsync()
        {
            try
            {
                // The logger clock is compared in minutes. For example, a 15-minute gap is over
                // the 10-minute limit and offers a clock reset before the disconnect.
                var difference = Math.Abs((DateTime.Now - _connectedLogger.TimeInLogger).TotalMinutes);
                if (difference > 10)
                {
                    if (await AppHelpers.DisplayAlert(L10n.Localize("Connect_LoggerTimeOut"), L10n.Localize("Connect_LoggerTimeOutMessage"), L10n.Localize("Label_Clear"), L10n.Localize("Label_No")))
                    {
                        await _connectedLogger.SetTimeAsync(DateTime.UtcNow);
                    }
                }

                var result = await _connectedLogger.DisconnectAsync();

                // The page is popped for any result other than Connected, so a failed disconnect
                // keeps the user on this page.
                if (result != ConnectableDeviceState.Connected)
                {
                    await NavigationService.PopAsync();
                }
            }
            catch (Exception ex)
            {
                Debug.WriteException(ex);
            }
        }

        private async Task StartDataDownloadAsync()
        {
            AquaflexLoggerProfile dbProfile = null;

            // first get the profile for the logger so we can get 
            // get the latest data timestamp
            using (var db = VelsavelApp.Current.OpenDbConnection())
            {
                // The database connection is disposed before the long download await, so it is not
                // held open while data transfers. An unknown serial gets a new profile here.
                dbProfile = GetOrCreateLoggerDatabaseProfile(db, _connectedLogger.Serial, "", "", allowcreate: true);
            }

            // Download new data
            var dataCollection = await _connectedLogger.DownloadDataAsync(
                VelsavelDataDateTimeConverter.FromSensorDataTimestampUtc(dbProfile.LatestDataTimestamp));

            // The outcome is read from LoggerState, which the download leaves set, rather than
            // from the returned collection.
            switch (_connectedLogger.LoggerState)
            {
                case ConnectableLoggerState.Complete:
                    this.SaveDataCollectionToDatabase(dataCollection);
                    if (await AppHelpers.DisplayAlert(
                        L10n.Localize("Connect_AlertDownloadComplete"),
                        L10n.Localize("Connect_AlertDownloadCompleteMessage"),
                        L10n.Localize("Label_Disconnect"),
                        L10n.Localize("Label_No")))
                    {
                        await this.ExecuteDisconnectCommandAsync();
                    }
                    break;

                // A canceled download still saves whatever partial data came back, without any
                // prompt.
                case ConnectableLoggerState.DownloadCanceled:
                    this.SaveDataCollectionToDatabase(dataCollection);
                    break;

                // The no-data and no-new-data cases save nothing and only offer to disconnect,
                // reusing the download-complete message body.
                case ConnectableLoggerState.DownloadNoData:
                    if (await AppHelpers.DisplayAlert(
                        L10n.Localize("Connect_AlertDownloadNoData"),
                        L10n.Localize("Connect_AlertDownloadCompleteMessage"),
                        L10n.Localize("Label_Disconnect"),
                        L10n.Localize("Label_No")))
                    {
                        await this.ExecuteDisconnectCommandAsync();
                    }
                    break;

                case ConnectableLoggerState.DownloadNoNewData:
                    if (await AppHelpers.DisplayAlert(
                        L10n.Localize("Connect_AlertDownloadNoNewData"),
                        L10n.Localize("Connect_AlertDownloadCompleteMessage"),
                        L10n.Localize("Label_Disconnect"),
                        L10n.Localize("Label_No")))
                    {
                        await this.ExecuteDisconnectCommandAsync();
                    }
                    break;

                // Any other state, including failures, shows an OK-only alert and leaves the
                // logger connected.
                default:
                    await AppHelpers.DisplayAlert(
                        L10n.Localize("Connect_AlertDownloadFailed"),
                        L10n.Localize("Connect_AlertDownloadFailedMessage"),
                        L10n.Localize("Label_Ok"));
                    break;
            }
        }

        /// <summary>
        /// Keys are sensor profiles reported by the logger, and values are their downloaded
        /// readings. Each key is matched to an app sensor profile by Uid.
        /// </summary>
        private void SaveDataCollectionToDatabase(SensorDataCollection dataCollection)
        {
            if (dataCollection == null)
                return;

            AquaflexLoggerProfile loggerProfile;
            ChartProfile chartProfile = null;

            // save the data to the application database
            using (var db = VelsavelApp.Current.OpenDbConnection())
            {
                var connectedSerial = _connectedLogger.Serial;

                // get the aquaflex logger profile
                loggerProfile = GetOrCreateLoggerDatabaseProfile(db, _connectedLogger.Serial, "", "", allowcreate: true);

                foreach (var downloadProfile in dataCollection.Keys)
                {
                    // skip any that don't have data...should never happen
                    if (dataCollection[downloadProfile].Count == 0)
                        continue;

                    // see if we have a sensor profile for this guy
                    SensorProfile sensorProfile = db.Select<SensorProfile>(q => q.Uid == downloadProfile.Uid).FirstOrDefault();

                    if (sensorProfile != null)
                    {
                        // update any missing information
                        sensorProfile.ConnectionId = loggerProfile.Id;
                        // Stored preferences are replaced only when the modified stamps differ and
                        // the download actually carries a stamp, so a null stamp never wipes local
                        // preferences.
                        if (sensorProfile.PreferencesModified != downloadProfile.PreferencesModified)
                        {
                            if (downloadProfile.PreferencesModified != null)
                            {
                                sensorProfile.Preferences = downloadProfile.Preferences;
                                sensorProfile.PreferencesModified = downloadProfile.PreferencesModified;
                                sensorProfile.PreferencesType = downloadProfile.PreferencesType;
                            }
                        }
                    }
                    else
                    {
                        // create an app profile and save it to the database
                        sensorProfile = new SensorProfile
                                        {
                                            Uid = downloadProfile.Uid,
                                            Created = DateTime.Now,
                                            Name = string.Format(downloadProfile.Name),
                                            DataType = downloadProfile.DataType,
                                            DataTypeTag = downloadProfile.DataTypeTag,
                                            ConnectionId = loggerProfile.Id,
                                            Preferences = downloadProfile.Preferences,
                                            PreferencesType = downloadProfile.PreferencesType,
                                            PreferencesModified = downloadProfile.PreferencesModified,
                                            ProductCode = downloadProfile.ProductCode,
                                            TypeOfSensor = downloadProfile.TypeOfSensor,
                                        };

                        // The new profile is saved before the trace is built so that
                        // sensorProfile.Id is populated for the chart trace.
                        db.Save(sensorProfile);

                        // create and save a plot profile with
                        if (chartProfile == null)
                        {
                            // One chart profile is shared by all sensors first seen in this
                            // download, and it is named after the first of them.
                            chartProfile = new ChartProfile
                            {
                                Created = DateTime.Now,
                                Name = string.Format(sensorProfile.Name)
                            };
                        }

                        chartProfile.AddSensorTrace(new ChartProfileTrace { Id = sensorProfile.Id, Uid = sensorProfile.Uid, DataIndex = 0 });
                        // AquaflexData sensors get a second trace for data index 1, while all
                        // other types chart index 0 only.
                        if (sensorProfile.DataType == "Velsavel.Data.Types.AquaflexData")
                        {
                            chartProfile.AddSensorTrace(new ChartProfileTrace { Id = sensorProfile.Id, Uid = sensorProfile.Uid, DataIndex = 1 });
                        }
                    }

                    // update any information in the aquaflex profile
                    loggerProfile.LastContactTime = DateTime.UtcNow;
                    // The latest timestamp is taken as the last list element, which assumes
                    // readings arrive in time order. Each key overwrites it, so the last processed
                    // sensor's value is what gets saved.
                    var latestDataPoint = ((List<ISensorData>)dataCollection[downloadProfile]).LastOrDefault();
                    if (latestDataPoint != null)
                    {
                        loggerProfile.LatestDataTimestamp = VelsavelDataDateTimeConverter.ToSensorDataTimestampUtc(latestDataPoint.DataDateTimeUtc);
                    }

                    if (sensorProfile == null)
                        return;

                    // save the data that was downloaded for this sensor profile
                    db.InsertSensorData(sensorProfile, dataCollection[downloadProfile]);
                    db.Save(sensorProfile);
                }

                // The logger profile is saved once after the loop, carrying the last contact time
                // and latest timestamp used by the next download.
                db.Save(loggerProfile);

                // A chart is saved and shown only when at least one new sensor profile was
                // created.
                if (chartProfile != null)
                {
                    db.Save(chartProfile);
                    AppHelpers.MainView.ChartsPage.ShowChartProfile(chartProfile);
                }
            }
        }

        private AquaflexLoggerProfile GetOrCreateLoggerDatabaseProfile(IVelsavelDbConnection db, string serial, string af1Serial, string af2Serial, bool allowcreate = true)
        {
            AquaflexLoggerProfile dbProfile = null;
            if (String.IsNullOrWhiteSpace(serial))
            {
                // A blank serial throws, and both callers let that surface as a logged failure of
                // the calling command.
                throw new Exception("Serial number can not be blank");
            }

            dbProfile = db.Select<AquaflexLoggerProfile>(q => q.Serial == serial).FirstOrDefault();
            // With allowcreate false, a missing profile makes this method return null. Both
            // callers pass true and empty Aquaflex serials.
            if (dbProfile == null && allowcreate)
            {
                dbProfile = new AquaflexLoggerProfile
                {
                    Created = DateTime.Now,
                    Serial = serial,
                    Aquaflex1Serial = af1Serial,
                    Aquaflex2Serial = af2Serial
                };

                db.Save(dbProfile);
            }

            return dbProfile;
        }
    }
}
