/*
 * Drives an Aquaflex logger reached through its own open WiFi access point on Android. Connect
 * joins the adapter's network through WifiManager, opens a TCP socket to the DHCP server or
 * gateway address, passes the stream to the Velsavel product handshake, and then reads the device
 * details into this model. The connector that comes back, either SI95 or SI162, is kept in a
 * field. Every later operation (setting time and interval, resetting logging, downloading data)
 * dispatches on that concrete type. _connectWaitHandle is signalled on every exit from Connect, so
 * Disconnect can wait for a connect in progress and Dispose can release it. Downloaded readings
 * are stored in a SensorProfile found by the sensor serial, and a chart profile is created the
 * first time that profile is made.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Velsavel.Data;
using Velsavel.Data.Types;
using Velsavel.Products;
using Velsavel.Products.AquaflexApp;
using Velsavel.Products.AquaflexApp.Models;
using Velsavel.Products.SI162;
using Velsavel.Products.SI95;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using Android.Net;
using Android.Net.Wifi;
using Android.Net.Wifi.P2p;
using Android.Bluetooth;

using Android.Content;


namespace Velsavel.Products.AquaflexApp.Droid
{
    /// <summary>
    /// Model and controller for one logger adapter found in a WiFi scan. Inherited properties such
    /// as State, LoggingInterval (held in seconds) and Sensor1 are filled from the device as it is
    /// read.
    /// </summary>
    public class AndroidConnectableWiFiLogger : AquaflexWifiConnectableDevice, IDisposable
    {
        /// <summary>
        /// Unix epoch with local kind; SetTime measures the requested time from it.
        /// </summary>
        public static DateTime BaseTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Local);

        /// <summary>
        /// Milliseconds to pause after disabling the network before re-enabling it. Also the
        /// default delay before each socket attempt in TryConnectToProduct.
        /// </summary>
        const int connectSocketLoopWait = 500;

        string _wifiAdapterSSID;
        string _wifiAdapterSerial;
        /// <summary>
        /// Reset at the start of Connect and set on every way out of it, success or failure.
        /// Disconnect waits on it for up to five seconds, and Dispose sets it to release any
        /// waiter.
        /// </summary>
        ManualResetEvent _connectWaitHandle;
        /// <summary>
        /// Connector returned by the product handshake; null until Connect succeeds and again after
        /// Disconnect.
        /// </summary>
        IProductConnector connectedProduct;
        /// <summary>
        /// Socket underlying the connected product's stream, stored alongside the connector.
        /// </summary>
        IDisposable connectedProductSocket;

        WifiManager _wifimanager;
        WifiConfiguration _wificonfig;

        public AndroidConnectableWiFiLogger(WifiManager wifiManager, string id, string ssid)
        {
            _wifimanager = wifiManager;

            this.Id = id;
            _wifiAdapterSSID = ssid;
            // The serial is the SSID lowercased with the prefix removed. For example,
            // "Aquaflex-AB12" gives "ab12", and Serial and Name are built from it.
            _wifiAdapterSerial = ssid.ToLower().Replace("aquaflex-", "");

            this.Serial = _wifiAdapterSerial;
            this.Name = "WiFi " + _wifiAdapterSerial;
            this.ConnectionType = "WiFi";
            this.State = ConnectableDeviceState.Scanned;

            _connectWaitHandle = new ManualResetEvent(false);
        }

        #region Overrides

        /// <summary>
        /// Blocking connect sequence. Each failure sets State to Error, signals the wait handle and
        /// throws, so callers see the exception and waiters are released.
        /// </summary>
        protected override void Connect()
        {
            Debug.Info("ConnectableWiFiLogger: Connect() Connecting");

            this.State = ConnectableDeviceState.Connecting;
            _connectWaitHandle.Reset();

            // Android stores configured SSIDs wrapped in double quotes, so both the lookup and the
            // new config add them.
            var wifiConfig = _wifimanager.ConfiguredNetworks.FirstOrDefault(q => q.Ssid == "\"" + _wifiAdapterSSID + "\"");

            if (wifiConfig == null)
            {
                wifiConfig = new WifiConfiguration
                {
                    Ssid = "\"" + _wifiAdapterSSID + "\"",
                    Priority = 1,
                };
                // Open network: no key management, so no password is set.
                wifiConfig.AllowedKeyManagement.Set((int)KeyManagementType.None);
                // AddNetwork returns -1 when the system refuses the configuration. In that case
                // the new object is discarded and the error path below runs.
                wifiConfig.NetworkId = _wifimanager.AddNetwork(wifiConfig);

                if (wifiConfig.NetworkId == -1)
                {
                    wifiConfig.Dispose();
                    wifiConfig = null;
                }
            }

            if (wifiConfig == null)
            {
                this.State = ConnectableDeviceState.Error;
                _connectWaitHandle.Set();
                throw new Exception("WiFi failed to create WiFi Config");
            }

            // The configuration is disposed once the association attempt is done; only its
            // NetworkId is used after that.
            using (wifiConfig)
            {
                var currentCon = _wifimanager.ConnectionInfo;
                if (currentCon != null)
                {
                    using (currentCon)
                    {
                        // Already on the adapter's network: disable it and pause, so the enable
                        // and reconnect below force a fresh association.
                        if (currentCon.NetworkId == wifiConfig.NetworkId)
                        {
                            _wifimanager.DisableNetwork(wifiConfig.NetworkId);
                            Task.Delay(connectSocketLoopWait).Wait();
                        }

                        // Passing true disables all other configured networks, so the phone does
                        // not fall back to its previous network while joining the adapter.
                        _wifimanager.EnableNetwork(wifiConfig.NetworkId, true);
                        _wifimanager.Reconnect();

                        if (currentCon.NetworkId != wifiConfig.NetworkId)
                        {
                            var previousNetworkId = currentCon.NetworkId;
                            // About 1.5 s later the previous network is re-enabled without
                            // disabling others, so it stays available. This runs in the background
                            // and is not awaited.
                            Task.Delay(1500).ContinueWith(dt => _wifimanager.EnableNetwork(previousNetworkId, false));
                        }
                    }
                }
                else
                {
                    _wifimanager.EnableNetwork(wifiConfig.NetworkId, true);
                    _wifimanager.Reconnect();
                }

                // Polls up to 8 times, about one second apart, until the supplicant reports
                // Completed. Each wait on the handle also ends early if Dispose sets it.
                for (var i = 8; i > 0; i--)
                {
                    if (currentCon != null)
                    {
                        currentCon.Dispose();
                    }

                    _connectWaitHandle.WaitOne(1000);
                    currentCon = _wifimanager.ConnectionInfo;

                    if (currentCon.SupplicantState == SupplicantState.Completed)
                    {
                        break;
                    }
                }

                // Success needs both a completed association and a network id matching the
                // adapter's config. Associating with any other network does not count.
                if (currentCon != null && currentCon.SupplicantState == SupplicantState.Completed
                    && currentCon.NetworkId == wifiConfig.NetworkId)
                {
                    _connectWaitHandle.Set();
                }

                if (currentCon != null)
                {
                    currentCon.Dispose();
                }

                // WaitOne(0) only tests the handle. It is signalled here if the check above passed
                // or if Dispose ran during the loop.
                if (!_connectWaitHandle.WaitOne(0))
                {
                    this.State = ConnectableDeviceState.Error;
                    _connectWaitHandle.Set();
                    throw new Exception("WiFi failed to connected to adapter");
                }
            }

            // Confirms by SSID as well, since the connection can change after the polling above.
            var network = GetWiFiNetworkSSID();
            if (string.IsNullOrWhiteSpace(network) || network != _wifiAdapterSSID)
            {
                this.State = ConnectableDeviceState.Error;
                _connectWaitHandle.Set();
                throw new Exception("WiFi is not connected to adapter");
            }

            IProductConnector pCon1 = null;
            IDisposable pCon1Socket = null;
            // Up to 10 retries on port 2000, pausing 500 ms before each attempt.
            if (!this.TryConnectToProduct(out pCon1Socket, out pCon1, 2000, 10, connectSocketLoopWait))
            {
                this.State = ConnectableDeviceState.Error;
                _connectWaitHandle.Set();
                throw new Exception("Failed to detect and connected to product");
            }

            this.connectedProduct = pCon1;
            this.connectedProductSocket = pCon1Socket;

            // State may have been changed meanwhile by Disconnect. In that case Connect releases
            // the handle and returns quietly without marking Connected.
            if (this.State != ConnectableDeviceState.Connecting)
            {
                _connectWaitHandle.Set();
                return;
            }

            // Reads serial, battery, interval, clock and a current reading into this model.
            if (!TryToLoadProductDetails(pCon1))
            {
                this.State = ConnectableDeviceState.Error;
                _connectWaitHandle.Set();
                throw new Exception("Failed to read details from product");
            }

            if (this.State != ConnectableDeviceState.Connecting)
            {
                _connectWaitHandle.Set();
                return;
            }

            // Signalled before State becomes Connected, so a Disconnect waiting on the handle can
            // proceed.
            _connectWaitHandle.Set();

            Debug.Info("ConnectableWiFiLogger: Connect() Connected");
            this.State = ConnectableDeviceState.Connected;
        }

        /// <summary>
        /// Setting Disconnecting first lets a running Connect see the change at its next state
        /// check and return. The wait then gives it up to five seconds to signal the handle before
        /// the connector is torn down.
        /// </summary>
        protected override void Disconnect()
        {
            Debug.Info("ConnectableWiFiLogger: Disconnect() Disconnecting");
            this.State = ConnectableDeviceState.Disconnecting;
            _connectWaitHandle.WaitOne(5000);

            if (this.connectedProduct != null)
            {
                Debug.Info("ConnectableWiFiLogger: Disconnect() disposing connectedProduct");
                this.connectedProduct.DisconnectProduct();
                this.connectedProduct.Dispose();
                this.connectedProduct = null;
            }

            Debug.Info("ConnectableWiFiLogger: Disconnect() Disconnected");
            this.State = ConnectableDeviceState.Disconnected;
        }

        /// <summary>
        /// Pushes the stored logging interval, then the clock, then restarts logging. The time is
        /// moved back one hour when the given value falls in daylight saving time. For an SI95
        /// connector each of the three calls ends in TryResetLogging, which writes DateTime.Now as
        /// the device date.
        /// </summary>
        protected override void SetTime(DateTime value)
        {
            DateTime dt = value;
            double TotalSec = (dt - BaseTime).TotalSeconds;
            if (dt.IsDaylightSavingTime())
            {
                dt = dt.AddHours(-1);
            }

            this.TrySetLogInterval(this.connectedProduct, this.LoggingInterval);
            this.TrySetTime(this.connectedProduct, dt);
            this.TryResetLogging(this.connectedProduct);
        }

        /// <summary>
        /// Only stores the interval in seconds; it reaches the device on the next SetTime.
        /// </summary>
        protected override void SetLoggingInterval(int value)
        {
            this.LoggingInterval = value;
        }

        /// <summary>
        /// Progress runs 0–80 during the transfer (scaled from the connector's events), is set to
        /// 80 once downloaded and 90 once saved. The final state is Finished when any returned list
        /// holds rows, otherwise UpToDate.
        /// </summary>
        protected override SensorDataCollection DownloadData(CancellationToken cancelToken, DateTime? from = null, DateTime? to = null)
        {
            SetDownloadProgress(0);
            this.LoggerState = ConnectableLoggerState.Unknown;

            SensorProfile profile = null;
            using (var db = VelsavelApp.Current.OpenDbConnection())
            {
                // The stored profile is keyed by the sensor serial read in PopulateModel.
                profile = db.Select<SensorProfile>(q => q.Uid == this.Sensor1.Serial).FirstOrDefault();
            }

            if (this.connectedProduct == null)
            {
                throw new Exception("Not connected to product");
            }

            if (!from.HasValue)
            {
                // Without an explicit start, downloading begins from the newest timestamp already
                // saved. When no profile exists this stays null.
                from = profile?.LatestDataTimeStamp;
            }

            this.LoggerState = ConnectableLoggerState.StartingDownload;
            var dictionary = this.TryDownloadData(connectedProduct, from);

            SetDownloadProgress(80);
            this.LoggerState = ConnectableLoggerState.SavingDataToProfile;

            using (var db = VelsavelApp.Current.OpenDbConnection())
            {
                ChartProfile chartProfile = null;
                if (dictionary.Count > 0)
                {
                    // Only the first entry of the returned collection is saved.
                    var sensorProfile = dictionary.Keys.First();
                    var sensorDataList = dictionary[sensorProfile];

                    bool isNewProfile = false;
                    if (profile == null)
                    {
                        isNewProfile = true;
                        profile = new SensorProfile
                        {
                            Uid = this.Sensor1.Serial,
                            Created = DateTime.Now,
                            Name = string.Format("Aquaflex {0}", this.Sensor1.Serial),
                            DataType = typeof(AquaflexData).FullName
                        };
                    }

                    if (sensorDataList.Count > 0)
                    {
                        // The last row's UTC time becomes the profile's newest timestamp, and it
                        // only moves forward. For example, a stored 10:00 with a last row of 09:00
                        // keeps 10:00.
                        var timeStamp = sensorDataList.Last().DataDateTimeUtc;
                        if (!profile.LatestDataTimeStamp.HasValue || profile.LatestDataTimeStamp.Value < timeStamp)
                        {
                            profile.LatestDataTimeStamp = timeStamp;
                        }
                    }

                    // The profile is saved before its rows are inserted and before its Id is
                    // copied into the chart traces below.
                    db.Save(profile);
                    db.InsertSensorData(profile, sensorDataList);

                    // Only a newly created profile gets a chart profile, with two traces over the
                    // same sensor at data indexes 0 and 1.
                    if (isNewProfile)
                    {
                        if (chartProfile == null)
                        {
                            chartProfile = new ChartProfile
                            {
                                Created = DateTime.Now,
                                Name = string.Format("Aquaflex {0}", this.Sensor1.Serial)
                            };
                        }
                        chartProfile.AddSensorTrace(new ChartProfileTrace
                        {
                            Id = profile.Id,
                            Uid = profile.Uid,
                            DataIndex = 0
                        });
                        chartProfile.AddSensorTrace(new ChartProfileTrace
                        {
                            Id = profile.Id,
                            Uid = profile.Uid,
                            DataIndex = 1
                        });
                        db.Save(chartProfile);
                    }
                }

                SetDownloadProgress(90);

                // The chart is shown only when one was created in this call and the main view
                // exists.
                if (chartProfile != null && AquaflexApp.AppHelpers.MainView != null)
                {
                    AquaflexApp.AppHelpers.MainView.ChartsPage.ShowChartProfile(chartProfile);
                }
            }

            this.LoggerState = dictionary.Values.Any(q => q.Count > 0) ? ConnectableLoggerState.Finished : ConnectableLoggerState.UpToDate;
            return dictionary;
        }

        #endregion

        #region Product - Lazy Methods 

        /// <summary>
        /// Retries a TCP connect and product handshake until one succeeds, WiFi is off, the phone
        /// leaves the adapter's SSID, or retries run out. Because this is a do-while that checks
        /// retries-- &gt; 0 last, the defaults allow up to 11 attempts, each preceded by a 500 ms
        /// pause. On success pConSocket holds the socket and pCon the connector; otherwise both are
        /// null.
        /// </summary>
        protected bool TryConnectToProduct(out IDisposable pConSocket, out IProductConnector pCon, int port = 2000, int retries = 10, int retryTimeout = connectSocketLoopWait)
        {
            bool rt = false;
            pConSocket = null;
            pCon = null;

            Debug.Info("ConnectableWiFiLogger: TryConnectToProduct()");
            do
            {
                Task.Delay(retryTimeout).Wait();

                var ip = this.GatewayIPAddressValue;
                // IPAddress.Any means no DHCP information yet. The continue jumps to the loop
                // condition, so this case still uses up a retry.
                if (ip == IPAddress.Any)
                {
                    Debug.Info("ConnectableWiFiLogger: TryConnectToProduct() no IP address yet");
                    continue;
                }

                string serverIp = ip.ToString();
                var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                Stream stream = null;
                try
                {
                    Debug.Info("ConnectableWiFiLogger: TryConnectToProduct() socket connect using IP:{0}:{1}", serverIp, port);
                    socket.Connect(ip, port);
                    Task.Delay(200).Wait();
                    // The second argument gives the stream ownership of the socket, so closing the
                    // stream also closes the socket.
                    stream = new NetworkStream(socket, true);
                }
                catch (Exception ex)
                {
                    Debug.Fail("ConnectableWiFiLogger: Opening Wifi socket failed: {0}", ex.Message);
                }

                // The handshake runs only when the connect succeeded; an exception above leaves
                // stream null.
                if (socket != null && socket.Connected && stream != null)
                {
                    Debug.Info("ConnectableWiFiLogger: TryConnectToVelsavelProduct()");
                    try
                    {
                        rt = StreamExtensions.TryConnectToVelsavelProduct(stream, out pCon);
                        if (rt)
                        {
                            pConSocket = socket;
                        }
                    }
                    catch (Exception ex)
                    {
                        Debug.Fail("ConnectableWiFiLogger: TryConnectToVelsavelProduct() failed: {0}", ex.Message);
                    }
                }

                // A failed attempt releases its connector, stream and socket before the next try,
                // so none of them is returned.
                if (!rt)
                {
                    if (pCon != null)
                    {
                        pCon.DisconnectProduct();
                        pCon.Dispose();
                    }

                    if (stream != null)
                    {
                        stream.Close();
                        stream.Dispose();
                    }

                    if (socket != null)
                    {
                        socket.Close();
                        socket.Dispose();
                    }

                    socket = null;
                    pCon = null;
                }

            } while (!rt && this.IsWifiEnabled() && this.IsWiFiConnected() && this.GetWiFiNetworkSSID() == _wifiAdapterSSID && retries-- > 0);

            return rt;
        }

        /// <summary>
        /// Dispatches on the connector's concrete type; null or any other type gives false.
        /// </summary>
        protected bool TryToLoadProductDetails(IProductConnector pCon)
        {
            Debug.Info("ConnectableWiFiLogger: TryToLoadProductDetails()");
            if(pCon == null)
            {
                return false;
            }

            if(pCon is SI95ProductConnector)
            {
                return PopulateModel(pCon as SI95ProductConnector);
            }

            if (pCon is SI162ProductConnector)
            {
                return PopulateModel(pCon as SI162ProductConnector);
            }

            return false;
        }

        /// <summary>
        /// SI162 sets the clock and reads it back into TimeInLogger. SI95 instead resets logging,
        /// which writes DateTime.Now. Returns true for any non-null connector, including
        /// unrecognised types.
        /// </summary>
        protected bool TrySetTime(IProductConnector pCon, DateTime value)
        {
            Debug.Info("ConnectableWiFiLogger: TrySetTime()");
            if (pCon == null)
            {
                return false;
            }

            if (pCon is SI95ProductConnector)
            {
                this.TryResetLogging(pCon);
            }

            else if (pCon is SI162ProductConnector)
            {
                (pCon as SI162ProductConnector).SetTime(value);
                this.TimeInLogger = (pCon as SI162ProductConnector).GetTime();
            }

            return true;
        }

        protected bool TrySetLogInterval(IProductConnector pCon, int value)
        {
            Debug.Info("ConnectableWiFiLogger: TrySetLogInterval()");
            if (pCon == null)
            {
                return false;
            }

            // Converts seconds to minutes, with a floor of 5. For example, 120 s gives 2, which is
            // raised to 5, and for SI162 the model then stores 300 s.
            value /= 60;
            if (value < 5)
            {
                value = 5;
            }

            if (pCon is SI95ProductConnector)
            {
                // For SI95 the passed value is not used; logging is reset from
                // this.LoggingInterval.
                this.TryResetLogging(pCon);
            }

            else if (pCon is SI162ProductConnector)
            {
                (pCon as SI162ProductConnector).LoggingInterval = value;
                this.LoggingInterval = (pCon as SI162ProductConnector).LoggingInterval * 60;
            }

            return true;
        }

        /// <summary>
        /// Writes the interval and current time to the device, restarts logging, then reads the
        /// clock and interval back into the model. The minimum interval is 5 minutes for SI95 and 1
        /// minute for SI162. For example, 30 s gives 0, raised to 1 for SI162 and 5 for SI95. The
        /// SI95 writes happen only if WakeSensor succeeds.
        /// </summary>
        protected bool TryResetLogging(IProductConnector pCon)
        {
            Debug.Info("ConnectableWiFiLogger: TryResetLogging()");
            if (pCon == null)
            {
                return false;
            }

            if (pCon is SI95ProductConnector)
            {
                var pConObj = pCon as SI95ProductConnector;

                var logInterval = this.LoggingInterval / 60;
                if (logInterval < 5)
                {
                    logInterval = 5;
                }

                if (pConObj.WakeSensor())
                {
                    pConObj.LoggingInterval = logInterval;
                    pConObj.Date = DateTime.Now;
                    pConObj.ResetLogging();

                    this.TimeInLogger = (pCon as SI95ProductConnector).GetTime();
                    this.LoggingInterval = pConObj.LoggingInterval * 60;
                }
            }

            else if (pCon is SI162ProductConnector)
            {
                var pConObj = pCon as SI162ProductConnector;

                var logInterval = this.LoggingInterval / 60;
                if (logInterval < 1)
                {
                    logInterval = 1;
                }

                pConObj.LoggingInterval = logInterval;
                pConObj.SetTime(DateTime.Now);
                pConObj.ResetLogging();

                this.TimeInLogger = (pCon as SI162ProductConnector).GetTime();
                this.LoggingInterval = pConObj.LoggingInterval * 60;
            }

            return true;
        }

        /// <summary>
        /// Forwards the connector's progress events while its download runs. A null or unrecognised
        /// connector gives an empty collection.
        /// </summary>
        protected SensorDataCollection TryDownloadData(IProductConnector pCon, DateTime? from = null)
        {
            SensorDataCollection rt = new SensorDataCollection();
            if (pCon == null)
            {
                return rt;
            }

            if (pCon is SI95ProductConnector)
            {
                (pCon as SI95ProductConnector).OnDownloadProgressChanged += connector_OnDownloadProgressChanged;
                var pConObj = pCon as SI95ProductConnector;
                rt = pConObj.DownloadData(from);
                pConObj.OnDownloadProgressChanged -= connector_OnDownloadProgressChanged;
            }

            else if (pCon is SI162ProductConnector)
            {
                (pCon as SI162ProductConnector).OnDownloadProgressChanged += connector_OnDownloadProgressChanged;
                var pConObj = pCon as SI162ProductConnector;
                rt = pConObj.DownloadData(from);
                pConObj.OnDownloadProgressChanged -= connector_OnDownloadProgressChanged;
            }

            return rt;
        }

        private void connector_OnDownloadProgressChanged(object sender, DownloadProgressEventArgs e)
        {
            // Maps connector progress into the first 80 points; for example, 50% becomes 40.
            SetDownloadProgress((int)(e.PercentComplete * 0.8));
        }

        /// <summary>
        /// Values outside 1–100 are ignored, so 0 leaves the state as it is. Accepted values are
        /// stored as the logger state cast from the number.
        /// </summary>
        private void SetDownloadProgress(int value)
        {
            if (value > 0 && value <= 100)
            {
                this.LoggerState = (ConnectableLoggerState)value;
            }
        }

        /// <summary>
        /// Returns the result of TakeCurrentReading. Any exception is logged and swallowed; if it
        /// happens before the model updates, the model is left untouched and false is returned.
        /// </summary>
        private bool PopulateModel(SI95ProductConnector connector)
        {
            Debug.Info("ConnectableWiFiLogger: PopulateModel() SI95");
            var model = this;
            bool wakeSensorSuccess = false;

            try
            {
                Debug.Info("ConnectableWiFiLogger: PopulateModel() SI95 calling WakeSensor()");
                connector.WakeSensor();

                Debug.Info("ConnectableWiFiLogger: PopulateModel() SI95 calling GetConfigBlock()");
                // Config block 0 supplies the battery voltage and the log end date used as
                // TimeInLogger.
                var conf = connector.GetConfigBlock(0);
                var batteryVoltage = conf.BatteryVoltage;
                Debug.Info("ConnectableWiFiLogger: PopulateModel() SI95 calling BoardVersion");
                var softwareVersion = connector.BoardVersion.ToString();
                Debug.Info("ConnectableWiFiLogger: PopulateModel() SI95 calling ProductSerial");
                var sensorSerial = connector.ProductSerial;
                Debug.Info("ConnectableWiFiLogger: PopulateModel() SI95 calling LoggingInterval");
                var loggingInterval = connector.LoggingInterval;
                Debug.Info("ConnectableWiFiLogger: PopulateModel() SI95 calling GetTime()");
                var time = connector.GetTime();

                AquaflexData data = null;
                Debug.Info("ConnectableWiFiLogger: PopulateModel() SI95 calling TakeCurrentReading()");
                wakeSensorSuccess = connector.TakeCurrentReading(out data);

                if (time.IsDaylightSavingTime())
                {
                    time = time.AddHours(1);
                }

                Debug.Info("ConnectableWiFiLogger: PopulateModel() SI95 updating model");
                model.Serial = _wifiAdapterSerial;
                model.TimeInLogger = conf.LogEndDate;
                // The device reports intervals in minutes; the model keeps seconds.
                model.LoggingInterval = loggingInterval * 60;
                model.BatteryVoltage = batteryVoltage;
                model.SoftwareVersion = softwareVersion;

                model.Sensor1.IsLoaded = true;
                model.Sensor1.Serial = sensorSerial;
                model.Sensor1.SoilTemperature = data.Temperature;
                model.Sensor1.SoilVolumetric = data.Moisture;
                model.Sensor1.Value1Text = data.MoistureToString(false);
                model.Sensor1.Value2Text = data.TemperatureToString(false);
            }

            catch (Exception ex)
            {
                Debug.Fail("ConnectableWiFiLogger: PopulateModel() SI95 failed: {0}", ex.Message);
            }

            return wakeSensorSuccess;
        }

        private bool PopulateModel(SI162ProductConnector connector)
        {
            Debug.Info("ConnectableWiFiLogger: PopulateModel() SI162");
            var model = this;
            bool wakeSensorSuccess = false;

            try
            {
                Debug.Info("ConnectableWiFiLogger: PopulateModel() SI162 calling WakeSensor()");
                connector.WakeSensor();

                var batteryVoltage = connector.BatteryVolts;
                // No software version is read from SI162 devices.
                var softwareVersion = "N/A";
                var sensorSerial = connector.ProductSerial;
                var loggingInterval = connector.LoggingInterval;
                var time = connector.GetTime();

                AquaflexData data = null;
                wakeSensorSuccess = connector.TakeCurrentReading(out data);

                model.Serial = _wifiAdapterSerial;
                // For SI162 the device clock is used directly as TimeInLogger.
                model.TimeInLogger = time;
                model.LoggingInterval = loggingInterval * 60;
                model.BatteryVoltage = batteryVoltage;
                model.SoftwareVersion = softwareVersion;

                model.Sensor1.IsLoaded = true;
                model.Sensor1.Serial = sensorSerial;
                model.Sensor1.SoilTemperature = data.Temperature;
                model.Sensor1.SoilVolumetric = data.Moisture;
                model.Sensor1.Value1Text = data.MoistureToString(false);
                model.Sensor1.Value2Text = data.TemperatureToString(false);
            }

            catch (Exception ex)
            {
                Debug.Fail("ConnectableWiFiLogger: PopulateModel() SI162 failed: {0}", ex.Message);
            }

            return wakeSensorSuccess;
        }

        #endregion

        #region WiFi Helper Methods

        /// <summary>
        /// Prefers the DHCP server address and falls back to the gateway. Android packs these ints
        /// least-significant byte first, which matches what IPAddress(long) expects. The uint cast
        /// stops addresses whose last octet is 128 or more from becoming a negative long.
        /// </summary>
        IPAddress GatewayIPAddressValue
        {
            get
            {
                if (_wifimanager != null && _wifimanager.DhcpInfo != null)
                {
                    return new IPAddress((long)(uint)(_wifimanager.DhcpInfo.ServerAddress != 0
                                                    ? _wifimanager.DhcpInfo.ServerAddress : _wifimanager.DhcpInfo.Gateway));
                }

                // Any signals that there is no DHCP info yet; TryConnectToProduct waits and
                // retries on it.
                return IPAddress.Any;
            }
        }

        IPAddress AdapterIPAddressValue
        {
            get
            {
                if (_wifimanager != null && _wifimanager.DhcpInfo != null)
                {
                    return new IPAddress((long)(uint)_wifimanager.DhcpInfo.IpAddress);
                }

                IPAddress retVal = IPAddress.None;
                List<NetworkInterface> en = new List<NetworkInterface>();
                foreach (NetworkInterface intf in NetworkInterface.GetAllNetworkInterfaces())
                {
                    string id = intf.Id == null ? "" : intf.Id.ToLower();
                    if (id.Contains("wlan") || id.Contains("eth"))
                    {
                        en.Add(intf);
                    }

                }

                foreach (NetworkInterface intf in en)
                {
                    foreach (UnicastIPAddressInformation uni in intf.GetIPProperties().UnicastAddresses)
                    {
                        byte[] iba = uni.Address.GetAddressBytes();
                        iba[3] = 2;

                        retVal = new IPAddress(iba);
                    }
                }

                return retVal;
            }
        }

        bool IsWifiEnabled()
        {
            return _wifimanager.IsWifiEnabled;
        }

        /// <summary>
        /// Counts as connected whenever any non-blank SSID is reported.
        /// </summary>
        bool IsWiFiConnected()
        {
            return !string.IsNullOrWhiteSpace(this.GetWiFiNetworkSSID());
        }

        string GetWiFiNetworkSSID()
        {
            if (_wifimanager.ConnectionInfo == null)
            {
                return string.Empty;
            }

            if (string.IsNullOrEmpty(_wifimanager.ConnectionInfo.SSID))
            {
                return string.Empty;
            }

            // Android reports the SSID in double quotes; trimming them lets it compare equal to
            // the bare adapter SSID.
            return _wifimanager.ConnectionInfo.SSID.Trim('"');
        }

        #endregion

        #region IDisposable

        /// <summary>
        /// Setting the handle first wakes a Connect waiting in its polling loop before the handle
        /// is disposed.
        /// </summary>
        public void Dispose()
        {
            _connectWaitHandle.Set();
            _connectWaitHandle.Dispose();

            if (this.connectedProduct != null)
            {
                this.connectedProduct.Dispose();
            }
        }

        #endregion
    }
}
