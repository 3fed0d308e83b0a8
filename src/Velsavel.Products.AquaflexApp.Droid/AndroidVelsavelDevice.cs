/*
 * Adapters that let shared app code reach a sensor logger over Wi-Fi or Bluetooth LE. The Wi-Fi
 * adapter joins the logger's open access point and remembers the network it displaced so
 * Disconnect can return to it. It then opens a TCP socket to the DHCP gateway and turns it into an
 * SI95 or SI162 connector, and each Try method branches on that connector type to read, configure
 * or download into the model. The Bluetooth adapter serves as its own GATT callback, turning
 * Android's asynchronous callbacks into blocking reads and writes by pairing each request with an
 * event that the matching callback sets.
 */
using Android.Bluetooth;
using Android.Content;
using Android.Net.Wifi;
using Android.OS;
using Android.Runtime;
using Java.Util;
using Velsavel.Data.Enumerations;
using Velsavel.Data.Types;
using Velsavel.Products.AquaflexApp.Models;
using Velsavel.Products.SI95;
using Velsavel.Products.SI162;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Velsavel.Products.AquaflexApp.Droid
{
    public class AndroidWifiVelsavelDevice : IWifiVelsavelDevice
    {
        WifiManager manager;
        /// <summary>
        /// Profile for the logger's access point, found or created by Connect; Disconnect compares
        /// its NetworkId with the current connection to decide whether to drop the link.
        /// </summary>
        WifiConfiguration wificonfig = null;
        WifiInfo existingWifiInfo = null;
        public AndroidWifiVelsavelDevice(WifiManager wifiManager, ScanResult result)
        {
            this.manager = wifiManager;
            this.WifiScanResult = result;
            this.ConnectionType = "Wifi";

            // The SSID is lowercased before the prefix is removed, so a scan result named
            // "Aquaflex-AB12" gives the address "ab12".
            this.Address = result.Ssid.ToLower().Replace("aquaflex-", "");
            this.Rssi = result.Level;
        }

        public DateTime LastCommunication { get; set; }
        public int Rssi { get; set; }
        public byte[] ScanRecord { get; set; }

        public ScanResult WifiScanResult { get; set; }


        public bool IsConnected { get; private set; }
        public string Address { get; private set; }
        public string ConnectionType { get; private set; }

        public void Connect()
        {
            isDisconnecting = false;

            // Android keeps configured SSIDs wrapped in double quotes, so the lookup and any new
            // profile both add quotes around the scanned SSID.
            wificonfig = manager.ConfiguredNetworks.FirstOrDefault(q => q.Ssid == "\"" + WifiScanResult.Ssid + "\"");

            if (wificonfig == null)
            {
                wificonfig = new WifiConfiguration();
                wificonfig.Ssid = "\"" + WifiScanResult.Ssid + "\"";
                wificonfig.Priority = 1;
                // The logger's network is set up as an open network, allowing only the None
                // key-management scheme.
                wificonfig.AllowedKeyManagement.Set((int)KeyManagementType.None);

                // AddNetwork returns -1 when the profile cannot be added; the profile is then
                // disposed and cleared so the code below reports ConnectFailed.
                wificonfig.NetworkId = manager.AddNetwork(wificonfig);

                if (wificonfig.NetworkId == -1)
                {
                    wificonfig.Dispose();
                    wificonfig = null;
                }
            }

            if (wificonfig != null)
            {
                // Records the network the phone is on, but only when it differs from the logger's
                // network. Repeated Connect calls while already on the logger therefore keep the
                // earlier network for Disconnect to restore.
                existingWifiInfo = manager.ConnectionInfo == null ? existingWifiInfo : 
                    manager.ConnectionInfo.NetworkId == wificonfig.NetworkId ?
                    existingWifiInfo : manager.ConnectionInfo;

                // Passing true asks Android to connect to this network in preference to the other
                // configured ones.
                manager.EnableNetwork(wificonfig.NetworkId, true);

                bool mustReconnect = false;

                var info = manager.ConnectionInfo;
                if (info != null && info.NetworkId == wificonfig.NetworkId)
                {
                    // Even when already on the logger's network, the code waits 3.5 seconds and
                    // checks again. A link that drops in that window leads to a reconnect instead
                    // of a Connected event, and if Disconnect ran meanwhile, neither happens.
                    Task.Delay(3500).Wait();

                    info = manager.ConnectionInfo;
                    if(!isDisconnecting)
                    {
                        if (info != null && info.NetworkId == wificonfig.NetworkId)
                        {
                            OnConnected();
                        }
                        else
                        {
                            mustReconnect = true;
                        }
                    }
                }
                else
                {
                    mustReconnect = true;
                }

                // On this path Connect raises no event, so IsConnected stays false until
                // OnConnected is called.
                if(mustReconnect)
                {
                    manager.EnableNetwork(wificonfig.NetworkId, true);
                    manager.Reconnect();
                }
            }
            else
            {
                this.OnConnectFailed("Could not find wifi config");
            }
        }

        /// <summary>
        /// Set by Disconnect and cleared at the start of Connect. It stops both the delayed check
        /// in Connect and OnConnected from reporting a link once a disconnect has begun.
        /// </summary>
        bool isDisconnecting = false;
        public void Disconnect()
        {
            isDisconnecting = true;

            // The connector is released before the socket it runs over. pCon is cleared so the
            // next TryConnectToProduct opens a fresh socket instead of returning early.
            if (pCon != null)
            {
                pCon.DisconnectProduct();
                pCon = null;

                pConSocket.Close();
                pConSocket.Dispose();
            }

            var info = manager.ConnectionInfo;
            // The Wi-Fi link is dropped only when the phone is still on the logger's network, so a
            // phone that has already moved elsewhere is left alone.
            if (info != null && wificonfig != null && info.NetworkId == wificonfig.NetworkId)
            {
                manager.Disconnect();
            }

            // Re-enabling and reassociating with the remembered network returns the phone to the
            // network it used before Connect; a NetworkId of -1 means there is no saved profile to
            // go back to.
            if (existingWifiInfo != null && existingWifiInfo.NetworkId > -1)
            {
                manager.EnableNetwork(existingWifiInfo.NetworkId, true);
                manager.Reassociate();
            }
            
            IsConnected = false;
        }

        public event EventHandler Connected;
        public event EventHandler<VelsavelDeviceConnectFailedEventArgs> ConnectFailed;
        public event EventHandler Disconnected;

        /// <summary>
        /// While a disconnect is in progress this does nothing, so IsConnected is set and Connected
        /// is raised only for a link that is still wanted.
        /// </summary>
        public void OnConnected()
        {
            if (this.isDisconnecting)
                return;

            this.IsConnected = true;

            if (this.Connected != null)
            {
                this.Connected(this, new EventArgs());
            }
        }

        /// <summary>
        /// Only raises the event; IsConnected is not changed here.
        /// </summary>
        public void OnConnectFailed(string message)
        {
            if (this.ConnectFailed != null)
            {
                this.ConnectFailed(this, new VelsavelDeviceConnectFailedEventArgs() { Message = message });
            }
        }

        public void OnDisconnected()
        {
            this.IsConnected = false;

            if (this.Disconnected != null)
            {
                this.Disconnected(this, new EventArgs());
            }
        }

        public System.Net.IPAddress AdapterIPAddressValue
        {
            get
            {
                // The gateway of the DHCP lease is taken as the logger's address. BitConverter
                // splits the int into its four bytes in the device's byte order, and those bytes
                // build the IPv4 address.
                return new System.Net.IPAddress(BitConverter.GetBytes(manager.DhcpInfo.Gateway));
            }
        }

        public bool IsWifiConnectedToAdapter
        {
            get
            {
                // Android reports the SSID inside quotes, so it is trimmed before being compared
                // with the bare SSID of the scan result; an empty SSID counts as not connected.
                if (string.IsNullOrEmpty(manager.ConnectionInfo.SSID))
                    return false;

                return manager.ConnectionInfo.SSID.Trim('"') == this.WifiScanResult.Ssid;
            }
        }

        Velsavel.Products.IProductConnector pCon;
        Socket pConSocket;
        /// <summary>
        /// Both loops share one budget of 10 attempts. For example, if Wi-Fi needs 4 polls (about 3
        /// s) to associate, at most 6 socket attempts remain. The method returns true as soon as a
        /// connector exists, including one kept from an earlier call, in which case no socket is
        /// opened.
        /// </summary>
        public bool TryConnectToProduct()
        {
            const int PORT = 2000;

            int attempts = 10;

            //Wait for wifi to assign us an address
            while (!IsWifiConnectedToAdapter && attempts-- > 0)
            {
                Thread.Sleep(750);
            }

            // Retries only while Connect has marked the device connected and the phone is still on
            // the logger's network; the loop stops once a connector is obtained.
            while ((pCon == null && IsConnected && IsWifiConnectedToAdapter) && attempts-- > 0)
            {
                string addr = AdapterIPAddressValue.ToString();

                Socket opCon = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

                try
                {
                    // Connection errors are caught and logged, so a failed attempt uses up one
                    // unit of the budget instead of throwing.
                    opCon.Connect(AdapterIPAddressValue, PORT);
                }
                catch (Exception ex)
                {
                    Debug.WriteLine("Opening Wifi socket failed: {0}", ex.Message);
                }

                bool connectSuccess = false;
                if (opCon != null && opCon.Connected)
                {
                    // The socket is stored before the handshake so that Disconnect can close it
                    // once pCon has been set.
                    pConSocket = opCon;

                    connectSuccess = opCon.TryConnectToVelsavelProduct(out pCon); 
                }

                // A socket that failed to connect, or whose handshake failed, is closed and
                // disposed, and there is a 750 ms pause before the next try.
                if(!connectSuccess)
                {
                    opCon.Close();
                    opCon.Dispose();

                    Thread.Sleep(750);
                }
            }

            return pCon != null;
        }

        /// <summary>
        /// Returns false when there is no connector or when its type is neither SI95 nor SI162.
        /// </summary>
        public bool TryToLoadProductToModel(AquaflexWifiConnectModel model)
        {
            if (pCon == null)
                return false;

            // Every Try method calls ConnectProduct on the connector before using it.
            pCon.ConnectProduct();

            if (pCon is SI95ProductConnector)
            {
                return PopulateModel(pCon as SI95ProductConnector, model);
            }
            else if (pCon is SI162ProductConnector)
            {
                return PopulateModel(pCon as SI162ProductConnector, model);
            }

            return false;
        }

        /// <summary>
        /// The SI95 branch ignores the time argument and restarts logging through TryResetLogging,
        /// which sets the logger date to the next interval boundary. SI162 sets its clock directly
        /// and reads it back into the model. The method returns true whenever a connector exists.
        /// </summary>
        public bool TrySetTime(AquaflexWifiConnectModel model, DateTime time)
        {
            if (pCon == null)
                return false;

            pCon.ConnectProduct();

            if (pCon is SI95ProductConnector)
            {
                this.TryResetLogging(model);
            }
            else if (pCon is SI162ProductConnector)
            {
                (pCon as SI162ProductConnector).SetTime(time);

                model.TimeInLogger = (pCon as SI162ProductConnector).GetTime();
            }

            return true;
        }

        public bool TrySetLogInterval(AquaflexWifiConnectModel model, int interval)
        {
            if (pCon == null)
                return false;

            pCon.ConnectProduct();

            // The interval arrives in seconds and connectors take minutes, with a floor of 5. For
            // example, 120 s becomes 2 and is then raised to 5. The SI95 branch does not use this
            // value; it resets logging with the interval already in the model.
            interval /= 60;

            if (interval < 5)
                interval = 5;

            if (pCon is SI95ProductConnector)
            {
                this.TryResetLogging(model);
            }
            else if (pCon is SI162ProductConnector)
            {
                var sensor = pCon as SI162ProductConnector;

                sensor.LoggingInterval = interval;

                // The model is refreshed from what the connector reports back, converted to
                // seconds again.
                model.LoggingInterval = sensor.LoggingInterval * 60;
            }

            return true;
        }
        /// <summary>
        /// Returns true whenever a connector exists, even if the SI95 sensor did not wake and
        /// nothing was written.
        /// </summary>
        public bool TryResetLogging(Models.AquaflexWifiConnectModel model)
        {
            if (pCon == null)
                return false;

            pCon.ConnectProduct();

            if (pCon is SI95ProductConnector)
            {
                var sensor = pCon as SI95ProductConnector;

                // The model holds seconds, while SI95 takes whole minutes with a minimum of 5.
                int interval = model.LoggingInterval / 60;

                if (interval < 5)
                    interval = 5;

                // Starts at the top of the current hour and steps forward by the interval until it
                // passes now, so logging starts on the next interval boundary. For example, at
                // 10:17 with 15 minutes the steps are 10:00, 10:15 and 10:30, and 10:30 is used.
                DateTime time = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, DateTime.Now.Hour, 0, 0);

                while (time < DateTime.Now)
                {
                    time = time.AddMinutes(interval);
                }

                // Settings are written and the model updated only if the sensor wakes; otherwise
                // the model keeps its previous values.
                if (sensor.WakeSensor())
                {
                    sensor.LoggingInterval = interval;
                    sensor.Date = time;
                    sensor.ResetLogging();

                    model.TimeInLogger = sensor.GetTime();
                    model.LoggingInterval = sensor.LoggingInterval * 60;
                }

            }
            else if (pCon is SI162ProductConnector)
            {
                var sensor = pCon as SI162ProductConnector;

                // SI162 allows intervals down to 1 minute and starts logging from the current time
                // instead of an interval boundary.
                int interval = model.LoggingInterval / 60;

                if (interval < 1)
                    interval = 1;

                sensor.LoggingInterval = interval;
                sensor.SetTime(DateTime.Now);
                sensor.ResetLogging();

                model.TimeInLogger = sensor.GetTime();
                model.LoggingInterval = sensor.LoggingInterval * 60;
            }

            return true;
        }

        /// <summary>
        /// Returns an empty collection rather than null when there is no connector or its type is
        /// not recognised.
        /// </summary>
        public SensorDataCollection TryDownloadData(AquaflexWifiConnectModel model, DateTime? from = null)
        {
            if (pCon == null)
                return new SensorDataCollection();

            pCon.ConnectProduct();

            if (pCon is SI95ProductConnector)
            {
                return DownloadDataForModel(pCon as SI95ProductConnector, model, from);
            }
            else if (pCon is SI162ProductConnector)
            {
                return DownloadDataForModel(pCon as SI162ProductConnector, model, from);
            }

            return new SensorDataCollection();
        }

        /// <summary>
        /// Reads config block 0 for battery voltage and log end date, plus the serial, the interval
        /// and a live reading taken as fresh soil. Here TimeInLogger comes from the log end date,
        /// not the clock. The model's Serial is the address taken from the SSID, while
        /// Sensor1.Serial is the product serial. Exceptions are rethrown to the caller, and the
        /// return value is the success of the reading.
        /// </summary>
        private bool PopulateModel(Velsavel.Products.SI95.SI95ProductConnector connector, AquaflexWifiConnectModel model)
        {
            bool success = false;

            try
            {
                var info = connector.GetConfigBlock(0);
                double volts = info.BatteryVoltage;
                string boardversion = connector.BoardVersion.ToString();
                string serial = connector.ProductSerial;
                int interval = connector.LoggingInterval;
                DateTime dTime = connector.GetTime();

                AquaflexData data = null;
                success = connector.TakeCurrentReading(out data, AquaflexSoilType.Fresh);


                if (dTime.IsDaylightSavingTime())
                {
                    dTime = dTime.AddHours(1);
                }

                model.Serial = this.Address;
                model.TimeInLogger = info.LogEndDate;
                model.LoggingInterval = interval * 60;
                model.BatteryVoltage = volts;
                model.SoftwareVersion = boardversion;

                model.Sensor1.IsLoaded = true;
                model.Sensor1.Serial = serial;
                model.Sensor1.SoilTemperature = data.Temperature;
                model.Sensor1.SoilVolumetric = data.Moisture;
                model.Sensor1.Value1Text = data.MoistureToString(false);
                model.Sensor1.Value2Text = data.TemperatureToString(false);
            }
            catch(Exception ex)
            {
                throw ex;
            }

            return success;
        }


        /// <summary>
        /// Unlike the SI95 version, the battery voltage comes straight from the connector, the
        /// software version is stored as "N/A", and TimeInLogger is the logger clock.
        /// </summary>
        private bool PopulateModel(Velsavel.Products.SI162.SI162ProductConnector connector, AquaflexWifiConnectModel model)
        {
            bool success = false;

            try
            {
                double volts = connector.BatteryVolts;
                string boardversion = "N/A";
                string serial = connector.ProductSerial;
                int interval = connector.LoggingInterval;
                DateTime dTime = connector.GetTime();

                AquaflexData data = null;
                success = connector.TakeCurrentReading(out data, AquaflexSoilType.Fresh);

                // During daylight saving time, an hour is added to the logger time before it
                // reaches the model; for example, a summer reading of 09:00 is shown as 10:00.
                if (dTime.IsDaylightSavingTime())
                {
                    dTime = dTime.AddHours(1);
                }

                model.Serial = this.Address;
                model.TimeInLogger = dTime;
                model.LoggingInterval = interval * 60;
                model.BatteryVoltage = volts;
                model.SoftwareVersion = boardversion;

                model.Sensor1.IsLoaded = true;
                model.Sensor1.Serial = serial;
                model.Sensor1.SoilTemperature = data.Temperature;
                model.Sensor1.SoilVolumetric = data.Moisture;
                model.Sensor1.Value1Text = data.MoistureToString(false);
                model.Sensor1.Value2Text = data.TemperatureToString(false);
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return success;
        }

        private SensorDataCollection DownloadDataForModel(Velsavel.Products.SI95.SI95ProductConnector connector, AquaflexWifiConnectModel model, DateTime? from = null)
        {
            // The model is stored for the progress handler, which both connector types share.
            activeDownloadModel = model;
            connector.OnDownloadProgressChanged += connector_OnDownloadProgressChanged;

            return connector.DownloadData(from);
        }

        /// <summary>
        /// A single field holds the target for progress, so only the most recently started
        /// download's model receives updates.
        /// </summary>
        AquaflexWifiConnectModel activeDownloadModel = null;
        private SensorDataCollection DownloadDataForModel(Velsavel.Products.SI162.SI162ProductConnector connector, AquaflexWifiConnectModel model, DateTime? from = null)
        {
            activeDownloadModel = model;
            connector.OnDownloadProgressChanged += connector_OnDownloadProgressChanged;

            return connector.DownloadData(from);
        }

        void connector_OnDownloadProgressChanged(object sender, Products.DownloadProgressEventArgs e)
        {
            if (activeDownloadModel == null)
                return;

            // Connector progress is scaled to 80 percent, so 50 percent complete shows as 40 and
            // this stage never fills the bar past 80.
            activeDownloadModel.SetDownloadProgress((int)(e.PercentComplete * 0.8));
        }
    }

    /// <summary>
    /// Acts as its own GATT callback. Connect opens the link, the callbacks discover services and
    /// track IsConnected, and the same callbacks release the blocking ReadCharacteristic and
    /// WriteCharacteristic calls.
    /// </summary>
    [Obsolete]
    public class AndroidBLEVelsavelDevice : BluetoothGattCallback, IBluetoothVelsavelDevice
    {
        public AndroidBLEVelsavelDevice(BluetoothDevice device)
        {
            this.BluetoothDevice = device;
            this.Services = new List<BluetoothGattService>();
            this.ConnectionType = "Bluetooth";

            // The device name without its prefix gives the address, so "AF-1234" becomes "1234";
            // an unnamed device shows as "-----".
            this.Address = string.IsNullOrEmpty(device.Name) ? "-----" : device.Name.Replace("AF-", "");
        }
        public DateTime LastCommunication { get; set; }
        public int Rssi { get; set; }
        public byte[] ScanRecord { get; set; }


        public BluetoothDevice BluetoothDevice { get; set; }
        public List<BluetoothGattService> Services { get; set; }
        public BluetoothGatt Gatt { get; set; }


        public bool IsConnected { get; private set; }
        public string Address { get; private set; }
        public string ConnectionType { get; private set; }

        public void Connect()
        {
            // When already connected, Connected is raised again instead of reopening the link.
            if (IsConnected)
            {
                OnConnected();
                return;
            }

            // Any previous GATT handle is disconnected, closed and disposed first, so each Connect
            // starts from a new link.
            var prevGatt = this.Gatt;
            if (prevGatt != null)
            {
                prevGatt.Disconnect();
                prevGatt.Close();
                prevGatt.Dispose();
                Gatt = null;
            }

            if (Gatt == null)
            {
                // With autoConnect false this requests a direct connection. The outcome arrives
                // later through OnConnectionStateChange on this object.
                Gatt = BluetoothDevice.ConnectGatt(Android.App.Application.Context, false, this);
            }
            else
            {
                this.OnConnectFailed("Connect failed to start");
            }
        }

        public void Disconnect()
        {
            // With a live handle, IsConnected is cleared later by the Disconnected callback; only
            // when there is no handle is it cleared here.
            if (Gatt != null)
            {
                Gatt.Disconnect();
            }
            else
            {
                IsConnected = false;
            }
        }

        public event EventHandler Connected;
        public event EventHandler<VelsavelDeviceConnectFailedEventArgs> ConnectFailed;
        public event EventHandler Disconnected;

        public void OnConnected()
        {
            if (this.Connected != null)
            {
                this.Connected(this, new System.EventArgs());
            }
        }

        public void OnConnectFailed(string message)
        {
            if (this.ConnectFailed != null)
            {
                this.ConnectFailed(this, new VelsavelDeviceConnectFailedEventArgs() { Message = message });
            }
        }

        public void OnDisconnected()
        {
            if (this.Disconnected != null)
            {
                this.Disconnected(this, new System.EventArgs());
            }
        }
        object readCharacteristicLock = new object();
        object writeCharacteristicLock = new object();

        /// <summary>
        /// Each event blocks a read or write caller until the matching GATT callback arrives. Each
        /// event serves one request at a time, which is why reads and writes each take their own
        /// lock.
        /// </summary>
        ManualResetEvent readCharacteristicReset = new ManualResetEvent(false);
        ManualResetEvent writeCharacteristicReset = new ManualResetEvent(false);

        public override void OnConnectionStateChange(BluetoothGatt gatt, GattStatus status, ProfileState newState)
        {
            base.OnConnectionStateChange(gatt, status, newState);

            // A non-success status is reported as ConnectFailed only before a connection exists;
            // encryption and authentication errors get their own messages.
            if (status != GattStatus.Success)
            {
                if (!IsConnected && status == GattStatus.InsufficientEncryption)
                {
                    OnConnectFailed("Insufficient encryption");
                }
                else if (!IsConnected && status == GattStatus.InsufficientAuthentication)
                {
                    OnConnectFailed("Insufficient authentication");
                }
                else if (!IsConnected)
                {
                    OnConnectFailed("A bluetooth operation failed");
                }
            }

            switch (newState)
            {
                // On disconnect the service cache is emptied and the handle closed and dropped, so
                // the next Connect discovers services again.
                case ProfileState.Disconnected:
                    IsConnected = false;
                    Services.Clear();
                    gatt.Close();
                    gatt.Dispose();
                    Gatt = null;
                    OnDisconnected();
                    break;

                case ProfileState.Connecting:
                case ProfileState.Disconnecting:
                    break;

                case ProfileState.Connected:
                    // Connected is raised only once services are known. With none cached,
                    // discovery starts here and OnServicesDiscovered completes the connection.
                    if (Services.Count == 0)
                    {
                        gatt.DiscoverServices();
                        return;
                    }

                    IsConnected = true;
                    OnConnected();
                    break;

                default:
                    break;
            }
        }

        public override void OnServicesDiscovered(BluetoothGatt gatt, GattStatus status)
        {
            base.OnServicesDiscovered(gatt, status);

            // Discovered services are merged by UUID, so a repeated discovery adds no duplicates.
            foreach (var service in gatt.Services)
            {
                if (Services.FirstOrDefault(q => q.Uuid == service.Uuid) == null)
                {
                    Services.Add(service);
                }
            }

            if (!IsConnected)
            {
                IsConnected = true;
                OnConnected();
            }
        }

        public override void OnCharacteristicRead(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic, GattStatus status)
        {
            base.OnCharacteristicRead(gatt, characteristic, status);

            // Either status releases the waiting reader, which then takes whatever value the
            // characteristic currently holds.
            if (status == GattStatus.Success)
            {
                readCharacteristicReset.Set();
            }
            else
            {
                readCharacteristicReset.Set();
            }
        }

        public override void OnCharacteristicWrite(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic, GattStatus status)
        {
            base.OnCharacteristicWrite(gatt, characteristic, status);

            writeCharacteristicReset.Set();
        }

        /// <summary>
        /// Begin and execute reliable write on the current handle; both do nothing without one.
        /// </summary>
        public void BeginReliableConnection()
        {
            if (Gatt != null)
                Gatt.BeginReliableWrite();
        }

        public void EndReliableConnection()
        {
            if (Gatt != null)
                Gatt.ExecuteReliableWrite();
        }

        /// <summary>
        /// The event is reset before the write is issued, so a callback from an earlier write
        /// cannot satisfy this wait. Returns true only if the write was queued and its callback
        /// arrived within 800 ms; an unknown UUID gives false.
        /// </summary>
        public bool WriteCharacteristic(string uuid, byte[] value)
        {
            lock (writeCharacteristicLock)
            {
                var c = GetCharacteristic(uuid);

                if (c != null)
                {
                    c.SetValue(value);
                    writeCharacteristicReset.Reset();

                    if (Gatt.WriteCharacteristic(c))
                    {
                        return writeCharacteristicReset.WaitOne(800);
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// Returns an empty array when the UUID is unknown, when the read cannot start, or when no
        /// callback arrives within 800 ms.
        /// </summary>
        public byte[] ReadCharacteristic(string uuid)
        {
            var ret = new byte[0];

            lock (readCharacteristicLock)
            {
                var c = GetCharacteristic(uuid);

                if (c != null)
                {
                    readCharacteristicReset.Reset();

                    if (Gatt.ReadCharacteristic(c))
                    {
                        if (readCharacteristicReset.WaitOne(800))
                        {
                            ret = c.GetValue();
                        }
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Compares both 64-bit halves of the UUID against the characteristics of the cached
        /// services and returns the first match, or null. Only services found by discovery are
        /// searched.
        /// </summary>
        private BluetoothGattCharacteristic GetCharacteristic(string uuid)
        {
            var uuidobj = UUID.FromString(uuid);

            BluetoothGattCharacteristic ret = null;

            foreach (var service in Services)
            {
                var characteristic = service.Characteristics.FirstOrDefault(q => q.Uuid.LeastSignificantBits == uuidobj.LeastSignificantBits && 
                                                                             q.Uuid.MostSignificantBits == uuidobj.MostSignificantBits);
                if (characteristic != null)
                {
                    ret = characteristic;
                    break;
                }
            }

            return ret;
        }
    }
}
