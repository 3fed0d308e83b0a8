/*
 * Discovers Bluetooth LE devices whose advertised name starts with "AF-", keeps a registry of them
 * and relays their connect and disconnect events. BeginScanningForDevices starts an adapter LE
 * scan, and each advertisement reaches OnLeScan. After 850 ms, or an earlier
 * StopScanningForDevices call, the scan stops. Entries unseen for over 30 seconds that are not
 * connected are then pruned, and ScanComplete reports the registry. The instance also acts as a
 * broadcast receiver for adapter on/off changes, which keep IsAvailable current. A small locale
 * helper at the end reports the Java default locale with hyphens.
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
using Android.Views;
using Android.Widget;
using Android.Bluetooth;

using Velsavel.Products.AquaflexApp.Mobile;


using Xamarin.Forms;
using System.Threading.Tasks;

namespace Velsavel.Products.AquaflexApp.Droid
{
    [Obsolete]
    public class AndroidBluetoothManager : BroadcastReceiver, BluetoothAdapter.ILeScanCallback, IBluetoothManager
    {
        #region Variables
        protected BluetoothManager _manager;
        protected BluetoothAdapter _adapter;

        /// <summary>
        /// Registry of every accepted device, kept across scans and matched by hardware address;
        /// _discovereddevices only collects what the current scan reported.
        /// </summary>
        protected List<AndroidBLEVelsavelDevice> _devices;
        List<AndroidBLEVelsavelDevice> _discovereddevices;

        /// <summary>
        /// Scan window in milliseconds, used by the timer in BeginScanningForDevices.
        /// </summary>
        protected const int _scanTimeout = 850;

        /// <summary>
        /// Holds devices whose Connected event fired, kept in step by the handlers attached in
        /// OnLeScan.
        /// </summary>
        List<IVelsavelDevice> _connecteddevices;

        bool _isAvailable;
        public bool IsAvailable => _isAvailable;

        bool _isScanning;
        public bool IsScanning => _isScanning;

        /// <summary>
        /// ConvertAll builds a new list on each read, so callers get a snapshot of the registry;
        /// ConvertToIVelsavelDevice is only an upcast.
        /// </summary>
        public List<IVelsavelDevice> DiscoveredDevices => _devices.ConvertAll<IVelsavelDevice>(ConvertToIVelsavelDevice);
        public List<IVelsavelDevice> ConnectedDevices => _connecteddevices;
        #endregion

        #region Events
        /// <summary>
        /// Each event starts with an empty delegate, so raising it without subscribers needs no
        /// null check.
        /// </summary>
        public event EventHandler<VelsavelServiceStatusEventArg> ServiceStatus = delegate { };
        public event EventHandler<VelsavelDeviceDiscoveredEventArg> DeviceDiscovered = delegate { };
        public event EventHandler<VelsavelDeviceConnectionEventArg> DeviceLost = delegate { };
        public event EventHandler<VelsavelDeviceConnectionEventArg> DeviceConnected = delegate { };
        public event EventHandler<VelsavelDeviceConnectionEventArg> DeviceDisconnected = delegate { };

        public event EventHandler<VelsavelDeviceScanCompleteEventArg> ScanComplete = delegate { };
        #endregion

        #region Ctor
        public AndroidBluetoothManager()
        {
            _devices = new List<AndroidBLEVelsavelDevice>();
            _connecteddevices = new List<IVelsavelDevice>();

            Context context = Android.App.Application.Context;

            _manager = (BluetoothManager)context.GetSystemService(Context.BluetoothService);

            // Without a Bluetooth service the adapter stays null and IsAvailable stays false.
            if (_manager != null)
            {
                _adapter = _manager.Adapter;
                _isAvailable = _adapter.State == State.On;
            }

            // Registers this instance for adapter state broadcasts, which are delivered to
            // OnReceive.
            context.RegisterReceiver(this, new IntentFilter(BluetoothAdapter.ActionStateChanged));
        }
        #endregion

        #region Scanning
        public void BeginScanningForDevices()
        {
            _discovereddevices = new List<AndroidBLEVelsavelDevice>();

            _isScanning = true;
            _adapter.StartLeScan(this);

            // After the window the continuation stops the scan, unless StopScanningForDevices
            // already ran and cleared _isScanning.
            Task.Delay(_scanTimeout).ContinueWith(task =>
            {
                if (_isScanning)
                {
                    StopScanningForDevices();
                }
            });
        }

        /// <summary>
        /// Ends the LE scan and prunes stale devices before raising ScanComplete, so the snapshot
        /// in the event never lists a device just removed.
        /// </summary>
        public void StopScanningForDevices()
        {
            _adapter.StopLeScan(this);
            _isScanning = false;

            UpdateDevicesFromDiscovered();

            ScanComplete(this, new VelsavelDeviceScanCompleteEventArg() { Devices = DiscoveredDevices });
        }
        #endregion

        #region Connections
        public void ConnectToDevice(IVelsavelDevice device)
        {
            if (device is AndroidBLEVelsavelDevice)
            {
                (device as AndroidBLEVelsavelDevice).Connect();
            }
        }

        public void DisconnectDevice(IVelsavelDevice device)
        {
            if (device is AndroidBLEVelsavelDevice)
            {
                (device as AndroidBLEVelsavelDevice).Disconnect();
            }
        }
        #endregion

        #region Util
        /// <summary>
        /// Collects stale entries first and removes them in a second loop, because removing from
        /// _devices while enumerating it would throw. A device last heard 31 seconds ago is dropped
        /// and reported through DeviceLost unless it is connected; one heard exactly 30 seconds ago
        /// stays.
        /// </summary>
        private void UpdateDevicesFromDiscovered()
        {
            List<AndroidBLEVelsavelDevice> remove = new List<AndroidBLEVelsavelDevice>();
            foreach (AndroidBLEVelsavelDevice discovered in _devices)
            {
                if ((DateTime.Now - discovered.LastCommunication).TotalSeconds > 30)
                {
                    remove.Add(discovered);
                }
            }

            foreach (AndroidBLEVelsavelDevice device in remove)
            {
                if (!device.IsConnected)
                {
                    _devices.Remove(device);
                    DeviceLost(this, new VelsavelDeviceConnectionEventArg() { Device = device });
                }
            }
        }

        static IVelsavelDevice ConvertToIVelsavelDevice(IVelsavelDevice device) => device;
        #endregion

        #region Adapter Impl
        public override void OnReceive(Context context, Intent intent)
        {
            if (intent.Action == BluetoothAdapter.ActionStateChanged)
            {
                // A missing extra falls back to int.MinValue, which never equals State.On, so it
                // counts as disabled.
                bool btEnabled = intent.GetIntExtra(BluetoothAdapter.ExtraState, int.MinValue) ==
                    (int)State.On;

                // ServiceStatus is raised only on the change to enabled; a change to disabled just
                // updates IsAvailable.
                if (_isAvailable != btEnabled)
                {
                    _isAvailable = btEnabled;

                    if (btEnabled)
                    {
                        ServiceStatus(this, new VelsavelServiceStatusEventArg() { IsAvailable = _isAvailable });
                    }
                }
            }
        }

        /// <summary>
        /// Accepts only named devices starting with "AF-" with RSSI above -85 dBm: -80 passes,
        /// while -85 and -90 are ignored.
        /// </summary>
        public void OnLeScan(BluetoothDevice device, int rssi, byte[] scanRecord)
        {
            if(device.Name != null)
            {
                if (device.Name.StartsWith("AF-"))
                {
                    if (rssi > -85)
                    {
                        AndroidBLEVelsavelDevice newdevice = _devices.FirstOrDefault(x => {
                            return x.BluetoothDevice.Address == device.Address;
                        });

                        // Handlers are attached only when the device first enters the registry, so
                        // repeated advertisements add no duplicate handlers.
                        if (newdevice == null)
                        {
                            newdevice = new AndroidBLEVelsavelDevice(device)
                            {
                                LastCommunication = DateTime.Now,
                                Rssi = rssi,
                                ScanRecord = scanRecord
                            };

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
                            newdevice.ScanRecord = scanRecord;
                        }

                        // Runs for every accepted advertisement, so the same device can be added
                        // and announced several times in one scan.
                        _discovereddevices.Add(newdevice);
                        DeviceDiscovered(this, new VelsavelDeviceDiscoveredEventArg() { Device = newdevice });
                    }
                }
            }
        }
        #endregion
    }

    public class Locale_Android : ILocale
    {
        public string GetCurrent()
        {
            // Java writes language and country with an underscore, e.g. en_US, which becomes
            // en-US.
            return Java.Util.Locale.Default.ToString().Replace("_", "-");
        }
    }
}
