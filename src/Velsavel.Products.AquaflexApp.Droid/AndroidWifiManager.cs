/*
 * Finds Wi-Fi networks whose SSID begins with "aquaflex" in any letter case, treats each as a
 * device and tracks which one the phone has joined. BeginScanningForDevices asks the Wi-Fi service
 * for a scan. The scan-results broadcast feeds every result through OnWifiScanComplete and then
 * calls StopScanningForDevices, which prunes stale entries and raises ScanComplete; a 10-second
 * timer is the fallback. The same receiver follows Wi-Fi on/off changes for IsAvailable. It also
 * follows network state changes, mapping the joined SSID back to a registered device and
 * disconnecting all connected devices when the link drops.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Android.App;
using Android.Content;
using Android.Net;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Content.Res;
using Android.Net.Wifi;
using Android.Support.V4.Net;

using Velsavel.Products.AquaflexApp.Mobile;


using Xamarin.Forms;
using System.Threading.Tasks;

namespace Velsavel.Products.AquaflexApp.Droid
{
    public class AndroidWifiManager : BroadcastReceiver, IWifiManager
    {
        #region Variables
        protected WifiManager _manager;

        /// <summary>
        /// Registry of known networks matched by exact SSID and kept across scans; connected
        /// devices are never pruned from it.
        /// </summary>
        protected List<AndroidWifiVelsavelDevice> _devices;
        List<AndroidWifiVelsavelDevice> _discovereddevices;

        /// <summary>
        /// Fallback in milliseconds for when no scan-results broadcast arrives.
        /// </summary>
        protected const int _scanTimeout = 10000;

        List<IVelsavelDevice> _connecteddevices;

        bool _isAvailable;
        public bool IsAvailable => _isAvailable;

        bool _isScanning;
        public bool IsScanning => _isScanning;

        public List<IVelsavelDevice> DiscoveredDevices => _devices.ConvertAll<IVelsavelDevice>(ConvertToIVelsavelDevice);
        public List<IVelsavelDevice> ConnectedDevices => _connecteddevices;
        #endregion

        #region Events
        public event EventHandler<VelsavelServiceStatusEventArg> ServiceStatus = delegate { };
        public event EventHandler<VelsavelDeviceDiscoveredEventArg> DeviceDiscovered = delegate { };
        /// <summary>
        /// Unlike the connection events, DeviceLost carries a VelsavelDeviceDiscoveredEventArg.
        /// </summary>
        public event EventHandler<VelsavelDeviceDiscoveredEventArg> DeviceLost = delegate { };
        public event EventHandler<VelsavelDeviceConnectionEventArg> DeviceConnected = delegate { };
        public event EventHandler<VelsavelDeviceConnectionEventArg> DeviceDisconnected = delegate { };
        public event EventHandler<VelsavelDeviceScanCompleteEventArg> ScanComplete = delegate { };
        #endregion

        #region Ctor
        public AndroidWifiManager()
        {
            var context = Android.App.Application.Context;
            _manager = (WifiManager)context.GetSystemService(Context.WifiService);

            _devices = new List<AndroidWifiVelsavelDevice>();
            _connecteddevices = new List<IVelsavelDevice>();

            // Three separate registrations route Wi-Fi state, network state and scan-result
            // broadcasts to OnReceive.
            context.RegisterReceiver(this, new IntentFilter(WifiManager.WifiStateChangedAction));
            context.RegisterReceiver(this, new IntentFilter(WifiManager.NetworkStateChangedAction));
            context.RegisterReceiver(this, new IntentFilter(WifiManager.ScanResultsAvailableAction));

            // False when the Wi-Fi service is missing or Wi-Fi is not enabled.
            _isAvailable = _manager != null && _manager.WifiState == WifiState.Enabled;
        }
        #endregion

        #region Scanning
        public void BeginScanningForDevices()
        {
            _discovereddevices = new List<AndroidWifiVelsavelDevice>();

            _isScanning = true;
            _manager.StartScan();

            // Only the timer path logs; if the results broadcast already called
            // StopScanningForDevices, _isScanning is false and nothing happens.
            Task.Delay(_scanTimeout).ContinueWith(task =>
            {
                if (_isScanning)
                {
                    Velsavel.Debug.WriteLine("WifiManager: Scan timeout has elapsed.");
                    StopScanningForDevices();
                }
            });
        }

        /// <summary>
        /// Cancels nothing in the Wi-Fi service. It clears the flag, prunes entries unseen for over
        /// 30 seconds that are not connected, and reports a fresh snapshot of the registry.
        /// </summary>
        public void StopScanningForDevices()
        {
            _isScanning = false;

            UpdateDevicesFromDiscovered();

            ScanComplete(this, new VelsavelDeviceScanCompleteEventArg() { Devices = DiscoveredDevices });
        }
        #endregion

        #region Connections
        public void ConnectToDevice(IVelsavelDevice device)
        {
            if (device is AndroidWifiVelsavelDevice)
            {
                (device as AndroidWifiVelsavelDevice).Connect();
            }
        }

        public void DisconnectDevice(IVelsavelDevice device)
        {
            if (device is AndroidWifiVelsavelDevice)
            {
                (device as AndroidWifiVelsavelDevice).Disconnect();
            }
        }
        #endregion

        #region Util
        private void UpdateDevicesFromDiscovered()
        {
            // Two passes, so _devices is not modified while it is being enumerated.
            List<AndroidWifiVelsavelDevice> remove = new List<AndroidWifiVelsavelDevice>();
            foreach (AndroidWifiVelsavelDevice discovered in _devices)
            {
                if ((DateTime.Now - discovered.LastCommunication).TotalSeconds > 30)
                {
                    remove.Add(discovered);
                }
            }

            foreach (AndroidWifiVelsavelDevice device in remove)
            {
                if (!device.IsConnected)
                {
                    _devices.Remove(device);
                    DeviceLost(this, new VelsavelDeviceDiscoveredEventArg() { Device = device });
                }
            }
        }

        static IVelsavelDevice ConvertToIVelsavelDevice(IVelsavelDevice device) => device;
        #endregion

        #region WifiManager Impl
        public override void OnReceive(Context context, Intent intent)
        {
            if (intent.Action == WifiManager.WifiStateChangedAction)
            {
                // A missing extra reads as WifiState.Unknown and so counts as disabled;
                // ServiceStatus fires only on the change to enabled.
                bool wifiEnabled = intent.GetIntExtra(WifiManager.ExtraWifiState, (int)WifiState.Unknown) ==
                    (int)WifiState.Enabled;

                if (_isAvailable != wifiEnabled)
                {
                    _isAvailable = wifiEnabled;

                    if (wifiEnabled)
                    {
                        ServiceStatus(this, new VelsavelServiceStatusEventArg() { IsAvailable = _isAvailable });
                    }
                }
            }

            if (intent.Action == WifiManager.NetworkStateChangedAction)
            {
                NetworkInfo state = (NetworkInfo)intent.GetParcelableExtra(WifiManager.ExtraNetworkInfo);

                // Lets through only settled states, either fully connected or neither connected
                // nor connecting; a connecting state matches neither branch and is ignored.
                if (!state.IsConnectedOrConnecting || state.IsConnected)
                {
                    if (state.IsConnected)
                    {
                        WifiInfo extraInfo = (WifiInfo)intent.GetParcelableExtra(WifiManager.ExtraWifiInfo);
                        if (extraInfo != null)
                        {
                            // Android reports the SSID wrapped in double quotes, so they are
                            // stripped before comparing with the scan result SSID.
                            string ssid = extraInfo.SSID.Trim('\"');

                            AndroidWifiVelsavelDevice device = _devices.FirstOrDefault(q =>
                            {
                                return q.WifiScanResult.Ssid == ssid;
                            });

                            if (device != null)
                            {
                                device.OnConnected();
                            }
                        }
                    }
                    else
                    {
                        // Iterates a copy because handlers reached from OnDisconnected may remove
                        // entries from the same list; Clear then leaves it empty either way.
                        foreach (IVelsavelDevice device in ConnectedDevices.ToList())
                        {
                            if (device is AndroidWifiVelsavelDevice)
                                (device as AndroidWifiVelsavelDevice).OnDisconnected();
                        }
                        ConnectedDevices.Clear();
                    }
                }
            }

            // Runs for every results broadcast the receiver gets, even one not started by
            // BeginScanningForDevices, and always ends in StopScanningForDevices and ScanComplete.
            if (intent.Action == WifiManager.ScanResultsAvailableAction)
            {
                foreach (var result in _manager.ScanResults)
                {
                    OnWifiScanComplete(result, result.Level);
                }

                StopScanningForDevices();
            }
        }
        #endregion

        /// <summary>
        /// Lowercasing before the prefix test makes "AquaFlex-12" match as well as "aquaflex-12".
        /// Unlike the Bluetooth scan there is no signal threshold, and rssi is the result's level.
        /// </summary>
        public void OnWifiScanComplete(global::Android.Net.Wifi.ScanResult result, int rssi)
        {
            if (result.Ssid != null && result.Ssid.ToLower().StartsWith("aquaflex"))
            {
                AndroidWifiVelsavelDevice newdevice = _devices.FirstOrDefault(x => {
                    return x.WifiScanResult.Ssid == result.Ssid;
                });

                if (newdevice == null)
                {
                    // The device keeps the WifiManager and the scan result it was created from;
                    // later results with the same SSID refresh only time and RSSI, not the stored
                    // result.
                    newdevice = new AndroidWifiVelsavelDevice(_manager, result)
                    {
                        LastCommunication = DateTime.Now,
                        Rssi = rssi
                    };

                    // Attached only on first registration, so these handlers keep
                    // _connecteddevices in step without duplicates from repeated scans.
                    newdevice.Connected += (s, e) =>
                    {
                        _connecteddevices.Add(newdevice);
                        DeviceConnected(this, new VelsavelDeviceConnectionEventArg() { Device = newdevice });
                    };

                    newdevice.Disconnected += (s, e) =>
                    {
                        _connecteddevices.Remove(newdevice);
                        DeviceDisconnected(this, new VelsavelDeviceConnectionEventArg() { Device = newdevice });
                    };

                    _devices.Add(newdevice);
                }
                else
                {
                    newdevice.LastCommunication = DateTime.Now;
                    newdevice.Rssi = rssi;
                }

                // The null-conditional covers results that arrive before any scan has created the
                // list.
                _discovereddevices?.Add(newdevice);
                DeviceDiscovered(this, new VelsavelDeviceDiscoveredEventArg() { Device = newdevice });
            }
        }
    }
}
