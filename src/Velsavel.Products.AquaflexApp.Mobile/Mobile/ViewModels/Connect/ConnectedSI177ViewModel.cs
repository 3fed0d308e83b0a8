/*
 * Backs the page shown while an SI177 logger is connected: it downloads the logger's data, sets
 * its clock and logging interval, opens advanced settings and disconnects. Downloaded data is
 * merged into the local database. That means a logger profile keyed by serial, a sensor profile
 * for each downloaded profile, and one new chart profile for sensors seen for the first time. App
 * messages then announce these additions. Commands use IsBusy, and the download command uses
 * IsDownloading, so device operations don't overlap, and every command resets the last-interaction
 * time. A self-rescheduling loop started in the constructor disconnects and returns to the root
 * page after 300 seconds without interaction, unless a download is running.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Xamarin.Forms;

using Velsavel;
using Velsavel.Data;
using Velsavel.Products;
using Velsavel.Products.SI177;
using Velsavel.Data.Formatting;
using Velsavel.Data.Types;
using Velsavel.Products.AquaflexApp.Mobile.Views;
using Velsavel.Products.AquaflexApp.Mobile.Views.Connect;
using Velsavel.Products.AquaflexApp.Mobile.Views.Converters;
using Velsavel.Products.AquaflexApp.Mobile.ViewModels;

namespace Velsavel.Products.AquaflexApp.Mobile.ViewModels.Connect {
	public class ConnectedSI177ViewModel : BaseViewModel {

        #region Public Properties

        public SI177ConnectableLogger Logger {
            get { return _connectedLogger; } 
        }

        /// <summary>
        /// Kept separate from IsBusy, so the download command stays usable during a download and a
        /// second press acts as cancel.
        /// </summary>
        public bool IsDownloading {
            get { return isDownloading; }
            set {
                SetProperty(ref isDownloading, value, nameof(IsDownloading));
            }
        }

        public List<string> LogIntervals {
            get { return ConnectableLoggerOptions.LogIntervals; }
        }

        public Command DownloadCommand {
            get {
                return new Command(
                    async (arg) => await ExecuteDownloadCommandAsync(),
                    (arg) => !IsBusy
                );
            }
        }

        public Command SetTimeCommand {
            get {
                return new Command(
                    async (arg) => await ExecuteSetTimeCommandAsync(),
                    (arg) => !IsBusy
                );
            }
        }

        public Command SetLogIntervalCommand {
            get {
                return new Command(
                    async (arg) => await ExecuteSetLogIntervalCommandAsync(arg as string),
                    (arg) => !IsBusy
                );
            }
        }

        public Command DisconnectCommand {
            get {
                return new Command(
                    async (arg) => await ExecuteDisconnectCommandAsync(),
                    (arg) => !IsBusy
                );
            }
        }

        public Command OpenAdvancedSettingsCommand {
            get {
                return new Command(
                    async (arg) => await ExecuteOpenAdvancedSettingsCommandAsync(),
                    (arg) => !IsBusy
                );
            }
        }

        #endregion Public Properties

        #region Private Properties

        /// <summary>
        /// The number of idle seconds UserTimeoutLoop allows before it disconnects.
        /// </summary>
        private int _maxNoUserInteractionSeconds = 300;
        /// <summary>
        /// Moved forward by ResetUserTimeoutLoop on every command.
        /// </summary>
        private DateTime _lastUserInteraction = DateTime.Now;

        #endregion Private Properties

        #region Private Properties

        SI177ConnectableLogger _connectedLogger;
        bool isDownloading;

        #endregion Private Properties

        #region Constructor

        public ConnectedSI177ViewModel(SI177ConnectableLogger connectableLogger) {
            _connectedLogger = connectableLogger;
            _connectedLogger.StateChanged += ConnectedLogger_StateChanged;

            // Not awaited. The check repeats every 10000 ms for as long as the logger stays
            // connected or downloading.
            UserTimeoutLoop (10000).ConfigureAwait (false);
        }

		/// <summary>
		/// Logger state changes can affect whether a download may start, so the command's
		/// can-execute state is re-evaluated.
		/// </summary>
		void ConnectedLogger_StateChanged (object sender, ConnectableDeviceEventArgs e)
		{
			DownloadCommand.ChangeCanExecute ();
		}

		async Task CheckIfLoggerNeedsSetup ()
		{
			// The gap counts in either direction. For example, a logger clock 5 days behind gives
			// 120 hours, which is over 96, so the user is asked to reset it to UTC now.
			// DateTime.MinValue means the time has not been read yet, and that case is skipped.
			var t = Math.Abs((DateTime.Now - _connectedLogger.TimeInLogger).TotalHours);
			if (_connectedLogger.TimeInLogger != DateTime.MinValue && t > 96) {
				if (await AppHelpers.DisplayAlert (L10n.Localize("Connect_LoggerNotSetup"), L10n.Localize("Connect_LoggerNotSetupMessage"), L10n.Localize("Label_Clear"), L10n.Localize("Label_No"))) {
					await _connectedLogger.SetTimeAsync (DateTime.UtcNow);
				}
			}
		}

        #endregion Constructor

        #region Command Executions

        async Task ExecuteDownloadCommandAsync()
        {
			ResetUserTimeoutLoop();

			// Pressing the button during a download cancels it. The running call's finally block
			// then clears IsDownloading.
			if (IsDownloading) {
				await ExecuteDownloadCancelCommandAsync ();
				return;
			}
				
			if (IsDownloading) {
				return;
			}
			IsDownloading = true;

			try {
				await StartDataDownloadAsync();
			} catch (Exception e) {
				Debug.WriteException (e);
			} finally {
				// The timer is reset again when the download ends, because the timeout loop
				// ignores idle time only while IsDownloading is true.
				ResetUserTimeoutLoop ();
				IsDownloading = false;
			}
		}

		async Task ExecuteDownloadCancelCommandAsync ()
		{
			try {
				await _connectedLogger.DownloadDataCancelAsync();
			} catch (Exception e) {
				Debug.WriteException (e);
			}
		}

        async Task ExecuteSetTimeCommandAsync()
        {
			ResetUserTimeoutLoop();

			if (IsBusy) {
				return;
			}
			IsBusy = true;

			try {
				if (await AppHelpers.DisplayAlert (L10n.Localize("Connect_AlertSetTime"), L10n.Localize("Connect_AlertSetTimeMessage"), L10n.Localize("Label_Clear"), L10n.Localize("Label_Cancel"))) {
					await Logger.SetTimeAsync(DateTime.Now);
				}
			} catch (Exception e) {
				Debug.WriteException (e);
			} finally {
				IsBusy = false;
			}
		}

        async Task ExecuteSetLogIntervalCommandAsync(string interval)
        {
            ResetUserTimeoutLoop();

			// This value is null when the command parameter is not a string.
			if (interval == null) {
				return;
			}

			if (IsBusy) {
				return;
			}
			IsBusy = true;

			try {
				if (await AppHelpers.DisplayAlert (L10n.Localize("Connect_AlertInterval"), L10n.Localize("Connect_AlertIntervalMessage"), L10n.Localize("Label_ChangeInterval"), L10n.Localize("Label_NotNow"))) {
					// The display text, one of the LogIntervals entries, is turned back into its
					// numeric interval by the same converter that formats it.
					var intValue = (int)LoggingIntervalToTextConverter.Instance.ConvertBack(interval, typeof(int), null, System.Globalization.CultureInfo.CurrentCulture);
					await Logger.SetLoggingIntervalAsync(intValue);
				}
				// The configuration is read again whether or not the user confirmed, so the shown
				// interval matches the logger.
				await Logger.ReadSystemConfig ();
			} catch (Exception e) {
				Debug.WriteException (e);
			} finally {
				IsBusy = false;
			}
		}

        async Task ExecuteDisconnectCommandAsync()
        {
			ResetUserTimeoutLoop();

			try {
				// Drift of more than 10 minutes either way triggers a prompt before disconnecting.
				// For example, a logger 12 minutes behind prompts to reset its clock to UTC now.
				if (Math.Abs((DateTime.Now - _connectedLogger.TimeInLogger).TotalMinutes) > 10) {
					if (await AppHelpers.DisplayAlert (L10n.Localize("Connect_LoggerTimeOut"), L10n.Localize("Connect_LoggerTimeOutMessage"), L10n.Localize("Label_Clear"), L10n.Localize("Label_No"))) {
						await _connectedLogger.SetTimeAsync(DateTime.UtcNow);
					}
				}

                var result = await _connectedLogger.DisconnectAsync();
                // The page is closed only once the logger reports a state other than Connected.
                if(result != ConnectableDeviceState.Connected)
                {
					await NavigationService.PopAsync();
				}
            }
            catch (Exception e)
            {
				Debug.WriteException (e);
            }
        }

        Task ExecuteOpenAdvancedSettingsCommandAsync()
        {
			// The advanced page works on the same logger instance as this one.
			return NavigationService.PushAsync(new ConnectedSI177AdvancedPage(new ConnectedSI177AdvancedViewModel(_connectedLogger)));
		}

		#endregion Command Execution

		#region HelperRoutines

		async Task StartDataDownloadAsync()
		{
			AquaflexLoggerProfile loggerProfile = null;
			using (var db = VelsavelApp.Current.OpenDbConnection()) {
				// The stored profile's LatestDataTimestamp is passed as the download start point.
				// If no profile exists yet, one is created and saved first.
				loggerProfile = GetOrCreateLoggerDatabaseProfile (db, _connectedLogger.Serial, _connectedLogger.Aquaflex1Configuration.serial, _connectedLogger.Aquaflex2Configuration.serial);
			}

			var dataCollection = await Logger.DownloadDataAsync(loggerProfile.LatestDataTimestamp.FromSensorDataTimestampUtc ());
			var loggerState = Logger.LoggerState;
			// A full success saves the data and offers to disconnect. The local-time-updated and
			// preferences-recovered outcomes save without asking. No data and no new data each
			// offer to disconnect, and any other state shows a failure alert.
			if (loggerState == ConnectableLoggerState.Successful) {
				SaveDataCollectionToDatabase (dataCollection);
				if (await AppHelpers.DisplayAlert (L10n.Localize ("Connect_AlertDownloadComplete"), L10n.Localize ("Connect_AlertDownloadCompleteMessage"), L10n.Localize ("Label_Disconnect"), L10n.Localize ("Label_No"))) {
					await ExecuteDisconnectCommandAsync ();
				}
			} else if (loggerState == ConnectableLoggerState.SuccessfulButLocalTimeUpdated) { 
				SaveDataCollectionToDatabase (dataCollection);
			} else if (loggerState == ConnectableLoggerState.SensorPreferencesRecovered) { 
				SaveDataCollectionToDatabase (dataCollection);
			} else if (loggerState == ConnectableLoggerState.DownloadNoData) { 
				if (await AppHelpers.DisplayAlert (L10n.Localize ("Connect_AlertDownloadNoData"), L10n.Localize ("Connect_AlertDownloadCompleteMessage"), L10n.Localize ("Label_Disconnect"), L10n.Localize ("Label_No"))) {
					await ExecuteDisconnectCommandAsync();
				}
			} else if (loggerState == ConnectableLoggerState.DownloadNoNewData) { 
				if (await AppHelpers.DisplayAlert (L10n.Localize ("Connect_AlertDownloadNoNewData"), L10n.Localize ("Connect_AlertDownloadCompleteMessage"), L10n.Localize ("Label_Disconnect"), L10n.Localize ("Label_No"))) {
					await ExecuteDisconnectCommandAsync();
				}
			} else {
				await AppHelpers.DisplayAlert (L10n.Localize("Connect_AlertDownloadFailed"), L10n.Localize("Connect_AlertDownloadFailedMessage"), L10n.Localize("Label_Ok"));
			}
		}

		void SaveDataCollectionToDatabase(SensorDataCollection dataCollection)
		{
			if (dataCollection == null) {
				return;
			}

			List<SensorProfile> newProfiles = new List<SensorProfile>();

			using (var db = VelsavelApp.Current.OpenDbConnection()) {

				var serial0 = Logger.Aquaflex1Configuration.serial;
				var serial1 = Logger.Aquaflex1Configuration.serial;
				var loggerProfile = GetOrCreateLoggerDatabaseProfile(db, _connectedLogger.Serial, serial0, serial1);

				ChartProfile chartProfile = null;

				foreach (var downloadProfile in dataCollection.Keys) {
					// Profiles with no readings are skipped entirely, so they create no sensor or
					// chart entries.
					if (dataCollection [downloadProfile].Count == 0) {
						continue;
					}

					// Sensors are matched to stored profiles by Uid.
					var sensorProfile = db.Select<SensorProfile>(q => q.Uid == downloadProfile.Uid).FirstOrDefault ();
					ISensorData lastData = null;
					if (sensorProfile != null) {
						sensorProfile.ConnectionId = loggerProfile.Id;

						// An existing Aquaflex profile keeps its own preferences, but soil and
						// calibration type are taken from the download. If it has no preferences
						// at all, the downloaded ones are copied whole.
						if (sensorProfile.DataType == "Velsavel.Data.Types.AquaflexData") {
							// Always take the soil and cal type from the downloaded profile!
							var soilPref = sensorProfile.GetPreferences<AquaflexPreferences> ();
							var calPref = downloadProfile.GetPreferences<AquaflexPreferences> ();

							if (soilPref == null) {
								sensorProfile.Preferences = downloadProfile.Preferences;
							} else {
								if (calPref != null) {
									soilPref.SoilType = calPref.SoilType;
									soilPref.CalType = calPref.CalType;
								}
							}
						}

					} else {
						sensorProfile = new SensorProfile () {
							Uid = downloadProfile.Uid,
							Created = DateTime.Now,
							Name = string.Format (downloadProfile.Name),
							DataType = downloadProfile.DataType,
							DataTypeTag = downloadProfile.DataTypeTag,
							ConnectionId = loggerProfile.Id,
							Preferences = downloadProfile.Preferences,
							PreferencesType = downloadProfile.PreferencesType,
							PreferencesModified = downloadProfile.PreferencesModified,
							ProductCode = downloadProfile.ProductCode,
							TypeOfSensor = downloadProfile.TypeOfSensor
						};

						// The new sensor is saved before the chart traces that read its Id are
						// built.
						db.Save (sensorProfile);
						// One chart profile is shared by all sensors first seen in this download,
						// and it is named after the first of them.
						if (chartProfile == null) {
							chartProfile = new ChartProfile () {
								Created = DateTime.Now,
								Name = string.Format (sensorProfile.Name)
							};
						}
						chartProfile.AddSensorTrace (new ChartProfileTrace () {
							Id = sensorProfile.Id,
							Uid = sensorProfile.Uid,
							DataIndex = 0
						});

						// Aquaflex sensors get a second trace with DataIndex 1, in addition to the
						// index 0 trace every new sensor gets.
						if (sensorProfile.DataType == "Velsavel.Data.Types.AquaflexData") {
							chartProfile.AddSensorTrace (new ChartProfileTrace () {
								Id = sensorProfile.Id,
								Uid = sensorProfile.Uid,
								DataIndex = 1
							});
						}
					}

					// These logger fields are overwritten for each non-empty profile in turn. The
					// stored timestamp ends up being the last reading of the last profile visited.
					loggerProfile.LastContactTime = DateTime.UtcNow;
					lastData = dataCollection [downloadProfile].LastOrDefault ();
					if (lastData != null) {
						loggerProfile.LatestDataTimestamp = lastData.DataDateTimeUtc.ToSensorDataTimestampUtc ();
					}

					if (sensorProfile == null) {
						return;
					}

					db.InsertSensorData (sensorProfile, dataCollection [downloadProfile]);
					// Saved again so that ConnectionId and preference changes on existing profiles
					// are persisted.
					db.Save (sensorProfile);

					newProfiles.Add (sensorProfile);
				}

				// The logger profile is saved once, after every profile's readings have been
				// written.
				db.Save (loggerProfile);
				if (chartProfile != null) {
					db.Save (chartProfile);
					// Listeners for these messages receive the new chart profile and the array of
					// updated sensor profiles.
					AppMessaging.Send ("ChartProfileAdded", chartProfile);
				}
                if (newProfiles.Count > 0) {
                    AppMessaging.Send("SensorProfilesDataAdded", newProfiles.ToArray());
                }
            }
		}

		/// <summary>
		/// Throws if the serial is blank, then looks up the profile by serial. When none exists and
		/// allowcreate is true, a new one is created and saved. With allowcreate false, the result
		/// can be null.
		/// </summary>
		AquaflexLoggerProfile GetOrCreateLoggerDatabaseProfile(IVelsavelDbConnection db, string serial, string af1Serial, string af2Serial, bool allowcreate = true) 
		{
			AquaflexLoggerProfile loggerProfile = null;

			if (string.IsNullOrWhiteSpace (serial)) {
				throw new Exception ("Serial number can not be blank");
			}

			loggerProfile = db.Select<AquaflexLoggerProfile> (q => q.Serial == serial).FirstOrDefault ();
			if (loggerProfile == null && allowcreate) {
				loggerProfile = new AquaflexLoggerProfile () {
					Created = DateTime.Now,
					Serial = serial,
					Aquaflex1Serial = af1Serial,
					Aquaflex2Serial = af2Serial,
				};
				db.Save (loggerProfile);
			}

			return loggerProfile;
		}
		#endregion HelperRoutines

		#region User Timeout Loop

		void ResetUserTimeoutLoop()
		{
			_lastUserInteraction = DateTime.Now;
		}

		async Task UserTimeoutLoop(int loopTimeInterval)
		{
			// Returning here without rescheduling ends the loop once the logger is neither
			// connected nor downloading.
			if (_connectedLogger.State != ConnectableDeviceState.Connected && _connectedLogger.State != ConnectableDeviceState.Downloading) {
				return;
			}

			// For example, with the last interaction 310 seconds ago and no download running, 310
			// > 300 triggers the disconnect.
			if(!IsDownloading)
				if ((DateTime.Now - _lastUserInteraction).TotalSeconds > _maxNoUserInteractionSeconds) {
					try
					{
	                    var result = await _connectedLogger.DisconnectAsync();
	                    if(result != ConnectableDeviceState.Connected)
	                    {
							await AppHelpers.DisplayAlert(L10n.Localize("Connect_UserInteractionTimeoutTitle"), L10n.Localize("Connect_UserInteractionTimeoutDescription"), L10n.Localize("Label_Ok"));
							// Navigating back to the root is marshalled to the main thread.
							await AsyncHelpers.BeginInvokeOnMainThreadAsync(async () => {
						    	await NavigationService.PopToRootAsync();
							});
						}
	                }
	                catch (Exception e)
	                {
						Debug.WriteException (e);
	                }
			}

			// The next check is scheduled through a delayed continuation and is not awaited.
			Task.Delay (loopTimeInterval).ContinueWith ((t) => {
				return UserTimeoutLoop (loopTimeInterval);
			}).ConfigureAwait (false);
		}

		#endregion

		#region IDisposable implementation

		/// <summary>
		/// When the finalizer runs, it detaches the StateChanged handler attached in the
		/// constructor.
		/// </summary>
		~ConnectedSI177ViewModel()
		{
			_connectedLogger.StateChanged -= ConnectedLogger_StateChanged;
		}

		#endregion
	}
}
