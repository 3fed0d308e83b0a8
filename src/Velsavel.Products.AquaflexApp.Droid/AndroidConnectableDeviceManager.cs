/*
 * Discovers nearby loggers over Bluetooth LE and Wi-Fi on Android and keeps a list of them between
 * scans. One broadcast receiver is registered for adapter and Wi-Fi intents. BLE results arrive
 * through that receiver below API 21 and through a separate LE scan callback from API 21. Both
 * paths, and the Wi-Fi scan-results broadcast, feed handlers that match names by prefix and add or
 * refresh entries under _deviceListLock. Scan starts both radios and blocks while they run, then
 * marks devices not seen this pass as lost and drops those unseen for 30 seconds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Android.App;
using Android.Bluetooth;
using Android.Content;
using Android.Net;
using Android.Net.Wifi;
using Android.OS;
using Android.Runtime;
using Android.Util;

using Velsavel.Data;
using Velsavel.Products.AquaflexApp;

using Debug = Velsavel.Debug;
using WLAN = Android.Net.Wifi;

namespace Velsavel.Products.AquaflexApp.Droid
{
	public class AndroidConnectableDeviceManager : ConnectableDeviceManager
	{
		/// <summary>
		/// Length in milliseconds of each BLE scan window, and of the final wait for Wi-Fi results
		/// in Scan.
		/// </summary>
		protected const int _scanTimeout = 2500;

		/// <summary>
		/// True from a Wi-Fi StartScan that the system accepted until the scan-results broadcast
		/// arrives; Scan polls it to decide how long to wait.
		/// </summary>
		bool _isWifiScanning;
		/// <summary>
		/// Guards changes to _deviceList made by Scan and by the discovery handlers.
		/// </summary>
		object _deviceListLock;

		class BluetoothAdapterStateChangedEventArgs : EventArgs
		{
			public Android.Bluetooth.State State { get; set; }
		}

		class BluetoothDeviceDiscoveredEventArgs : EventArgs
		{
			public BluetoothDevice device { get; set; }
			public int rssi { get; set; }
			public byte[] scanRecord { get; set; }
		}

		class WiFiAdapterStateChangedEventArgs : EventArgs
		{
			public WifiState State { get; set; }
		}

		class WiFiAdapterNetworkStateChangedEventArgs : EventArgs
		{
			public NetworkInfo.State State { get; set; }
			public NetworkInfo NetworkInfo { get; set; }
			public WifiInfo WiFiInfo { get; set; }
		}

		/// <summary>
		/// One receiver is registered for all four intent actions; below API 21 it also serves as
		/// the legacy LE scan callback.
		/// </summary>
		AndroidBroadcastReceiver _broadcastReceiver;
		/// <summary>
		/// Created only on API 21 and above, where it is passed to the BluetoothLeScanner.
		/// </summary>
		AndroidLEScanCallback _bleScanCallback;

		/// <summary>
		/// The bluetooth manager.
		/// </summary>
		BluetoothManager _bleManager;

		/// <summary>
		/// The bluetooth adapter.
		/// </summary>
		BluetoothAdapter _adapter;

		/// <summary>
		/// The Wi-Fi manager.
		/// </summary>
		WifiManager _wifimanager;

		/// <summary>
		/// All available devices, backing list for .DeviceList.
		/// </summary>
		List<ConnectableDevice> _deviceList;

		/// <summary>
		/// All available devices.
		/// </summary>
		IEnumerable<ConnectableDevice> DeviceList
		{
			// Returns a copy, so callers can enumerate it while _deviceList changes, and Scan can
			// remove items while looping over it.
			get { return _deviceList.ToArray(); }
		}

		public AndroidConnectableDeviceManager()
		{
			_deviceListLock = new object();
			_deviceList = new List<ConnectableDevice>();

			var context = Android.App.Application.Context;

			//
			// Platform BroadcastReceiver
			//
			try
			{
				// Each setup block has its own try, so a failure in one still lets the others run.
				_broadcastReceiver = new AndroidBroadcastReceiver();
				_broadcastReceiver.BluetoothAdapterStateChanged += _broadcastReceiver_BluetoothAdapterStateChanged;
				_broadcastReceiver.WiFiAdapterNetworkStateChange += _broadcastReceiver_WiFiAdapterNetworkStateChange;
				_broadcastReceiver.WiFiAdapterStateChanged += _broadcastReceiver_WiFiAdapterStateChanged;
				_broadcastReceiver.WiFiAdapterScanResultsAvailable += _broadcastReceiver_WiFiAdapterScanResultsAvailable;
			}
			catch (System.Exception ex) {
				Debug.WriteException(ex, "AndroidConnectableDeviceManager()");
			}

			//
			// BLE Bluetooth
			//
			try
			{
				_bleManager = context.GetSystemService("bluetooth") as BluetoothManager;

				if (_bleManager != null)
				{
					_adapter = _bleManager.Adapter;
					var state = _adapter.State;
				}

				if (_broadcastReceiver != null)
				{
					context.RegisterReceiver(_broadcastReceiver, new IntentFilter(BluetoothAdapter.ActionStateChanged));
				}

				// Below API 21, discovery comes through the receiver's OnLeScan; from 21 it comes
				// through the LE scan callback. Both reach the same handler.
				if ((int)Android.OS.Build.VERSION.SdkInt < 21)
				{
					_broadcastReceiver.BluetoothDeviceDiscovered += _broadcastReceiver_BluetoothDeviceDiscovered;
				}
				else
				{
					_bleScanCallback = new AndroidLEScanCallback();
					_bleScanCallback.BluetoothDeviceDiscovered += _broadcastReceiver_BluetoothDeviceDiscovered;
				}
			}
			catch (System.Exception ex) {
				Debug.WriteException(ex, "AndroidConnectableDeviceManager()");
			}


			//
			// Wi-Fi
			//
			try
			{
				_wifimanager = context.GetSystemService("wifi") as WifiManager;

				if (_broadcastReceiver != null)
				{
					// The same receiver is registered once per action; OnReceive tells them apart
					// by intent.Action.
					context.RegisterReceiver(_broadcastReceiver, new IntentFilter(WifiManager.WifiStateChangedAction));
					context.RegisterReceiver(_broadcastReceiver, new IntentFilter(WifiManager.NetworkStateChangedAction));
					context.RegisterReceiver(_broadcastReceiver, new IntentFilter(WifiManager.ScanResultsAvailableAction));
				}
			}
			catch (System.Exception ex) {
				Debug.WriteException(ex, "AndroidConnectableDeviceManager()");
			}

		}

		/// <summary>
		/// Runs synchronously and blocks the caller for the whole pass. If Wi-Fi results arrive
		/// early, it takes 2500 ms of BLE, plus 200 ms, plus the 2500 ms final wait, about 5.2 s.
		/// If they never arrive, polling lasts until about 5 s after scanStart, plus up to one 400
		/// ms step, before the final 2500 ms.
		/// </summary>
		protected override IEnumerable<ConnectableDevice> Scan()
		{
			var scanStart = DateTime.UtcNow;

			if (_wifimanager != null)
			{
				// False here means no results broadcast is awaited, so the polling loop below is
				// skipped.
				_isWifiScanning = _wifimanager.StartScan();
			}

			if (_adapter != null)
			{

				if ((int)Build.VERSION.SdkInt < 21)
				{
					if (!_adapter.StartLeScan(_broadcastReceiver))
					{
						Debug.WriteLine("ConnectableDeviceManager: BLE scan failed to start.");
					}
					// Wait() holds the thread until the legacy scan has been stopped after the
					// timeout.
					Task.Delay(_scanTimeout).ContinueWith(delegate
					{
						Debug.WriteLine("ConnectableDeviceManager: Scan timeout has elapsed.");
						_adapter.StopLeScan(_broadcastReceiver);
					}).Wait();
				}
				else
				{
					var scanner = (_adapter != null) ? _adapter.BluetoothLeScanner : null;
					if (scanner != null)
					{
						scanner.StartScan(_bleScanCallback);
					}

					Task.Delay(_scanTimeout).ContinueWith(delegate
					{
						Debug.WriteLine("ConnectableDeviceManager: Scan timeout has elapsed.");

						if (scanner != null)
						{
							scanner.StopScan(_bleScanCallback);
						}
					}).Wait();
				}

				Task.Delay(200).Wait();
			}

			while (_isWifiScanning)
			{
				// The 5000 ms limit counts from scanStart, so time spent in the BLE window already
				// uses up part of it.
				if ((DateTime.UtcNow - scanStart).TotalMilliseconds >= 5000)
				{
					break;
				}

				Task.Delay(400).Wait();
			}

			// Give a chance for the Wi-fi scan event to be raised
			Task.Delay(_scanTimeout).ContinueWith(delegate
			{
				Debug.WriteLine("ConnectableDeviceManager: Scan timeout has elapsed.");
			}).Wait();

			lock (_deviceListLock)
			{
				var devices = DeviceList;

				// Anything with ScanTime older than scanStart was not reported during this pass.
				foreach (var device in devices.Where(q => q.ScanTime < scanStart))
				{
					// Connected or connecting devices get a fresh ScanTime instead of Lost(),
					// which also keeps them out of the removal pass below.
					if (device.State == ConnectableDeviceState.Connected || device.State == ConnectableDeviceState.Connecting)
					{
						device.ScanTime = DateTime.UtcNow;
					}
					else
					{
						device.Lost();
					}
				}

				// Example: a device last seen 35 s before scanStart is removed and disposed, while
				// one seen 20 s before is only marked lost.
				var minKeepTime = scanStart.AddSeconds(-30);
				// The Where runs lazily over the snapshot, so it sees the ScanTime values just
				// refreshed above.
				foreach (var device in devices.Where(q => q.ScanTime < minKeepTime))
				{
					Debug.Info("ConnectableDeviceManager: removing {0} with state {1}", device.Id, device.State);

					_deviceList.Remove(device);
					if (device is IDisposable)
					{
						((IDisposable)device).Dispose();
					}
				}

				// A new snapshot is taken after the removals, so the result excludes the dropped
				// devices.
				return DeviceList;
			}
		}

		void _broadcastReceiver_BluetoothAdapterStateChanged(object sender, BluetoothAdapterStateChangedEventArgs e)
		{

		}

		void _broadcastReceiver_BluetoothDeviceDiscovered(object sender, BluetoothDeviceDiscoveredEventArgs e)
		{
			Debug.WriteLine("Bluetooth DiscoveredPeripheral: " + e.device.Name);

			// Only named devices starting with "AF-" are tracked. An advertiser named "AF-12" gets
			// the Id "ble_AF-12", and later sightings update that entry instead of adding a second
			// one.
			if (e.device.Name != null && e.device.Name.StartsWith("AF-"))
			{
				var deviceId = "ble_" + e.device.Name;

				lock (_deviceListLock)
				{
					var device = DeviceList.FirstOrDefault(q => q.Id == deviceId);
					if (device != null)
					{
						device.ScanTime = DateTime.UtcNow;
						device.Discovered();
					}
					else
					{
						// New entries get the current ScanTime, so the aging in Scan treats them
						// as seen this pass.
						_deviceList.Add(new AndroidConnectableSI177Logger(deviceId, _bleManager, e.device) { ScanTime = DateTime.UtcNow });
					}
				}
			}
		}

		void _broadcastReceiver_WiFiAdapterScanResultsAvailable(object sender, EventArgs e)
		{
			// Any results broadcast ends the wait in Scan, even one not triggered by its own
			// StartScan.
			_isWifiScanning = false;

			foreach (var result in _wifimanager.ScanResults.ToArray())
			{
				if (result.Ssid == null)
				{
					continue;
				}

				// The match ignores case, but the Id keeps the SSID as broadcast; for example
				// "AquaFlex-7" becomes "wifi_AquaFlex-7".
				if (result.Ssid.ToLower().StartsWith("aquaflex"))
				{
					var deviceId = "wifi_" + result.Ssid;

					lock (_deviceListLock)
					{
						var device = DeviceList.FirstOrDefault(q => q.Id == deviceId);
						if (device != null)
						{
							device.ScanTime = DateTime.UtcNow;
							device.Discovered();
						}
						else
						{
							_deviceList.Add(new AndroidConnectableWiFiLogger(_wifimanager, deviceId, result.Ssid) { ScanTime = DateTime.UtcNow });
						}
					}
				}
			}

		}

		void _broadcastReceiver_WiFiAdapterStateChanged(object sender, WiFiAdapterStateChangedEventArgs e)
		{

		}

		void _broadcastReceiver_WiFiAdapterNetworkStateChange(object sender, WiFiAdapterNetworkStateChangedEventArgs e)
		{

		}

		/// <summary>
		/// Relays API 21+ LE scan results to BluetoothDeviceDiscovered, passing the device and RSSI
		/// but no scan record.
		/// </summary>
		class AndroidLEScanCallback : Android.Bluetooth.LE.ScanCallback
		{
			public event EventHandler<BluetoothAdapterStateChangedEventArgs> BluetoothAdapterStateChanged;
			public event EventHandler<BluetoothDeviceDiscoveredEventArgs> BluetoothDeviceDiscovered;
			
			public override void OnScanResult(Android.Bluetooth.LE.ScanCallbackType callbackType, Android.Bluetooth.LE.ScanResult result)
			{
				base.OnScanResult(callbackType, result);

				// Internal event
				if (BluetoothDeviceDiscovered != null)
				{
					BluetoothDeviceDiscovered(this, new BluetoothDeviceDiscoveredEventArgs
					{
						device = result.Device,
						rssi = result.Rssi,
					});
				}
			}

			public override void OnScanFailed(Android.Bluetooth.LE.ScanFailure errorCode)
			{
				base.OnScanFailed(errorCode);
			}
		}

		/// <summary>
		/// Turns the registered intents into typed events, and implements the legacy LE callback
		/// used below API 21.
		/// </summary>
		class AndroidBroadcastReceiver : BroadcastReceiver, BluetoothAdapter.ILeScanCallback
		{
			public event EventHandler<BluetoothAdapterStateChangedEventArgs> BluetoothAdapterStateChanged;
			public event EventHandler<BluetoothDeviceDiscoveredEventArgs> BluetoothDeviceDiscovered;

			public event EventHandler<WiFiAdapterStateChangedEventArgs> WiFiAdapterStateChanged;
			public event EventHandler<WiFiAdapterNetworkStateChangedEventArgs> WiFiAdapterNetworkStateChange;
			public event EventHandler<EventArgs> WiFiAdapterScanResultsAvailable;

			public override void OnReceive(Context context, Intent intent)
			{
				if (intent.Action == BluetoothAdapter.ActionStateChanged)
				{
					// int.MinValue is the fallback when the extra is absent, so the cast can yield
					// a value outside the named states.
					var state = (Android.Bluetooth.State)intent.GetIntExtra(BluetoothAdapter.ExtraState, int.MinValue);
					if (BluetoothAdapterStateChanged != null)
					{
						BluetoothAdapterStateChanged(this, new BluetoothAdapterStateChangedEventArgs { State = state });
					}
				}

				if (intent.Action == WifiManager.WifiStateChangedAction)
				{
					var state = (WifiState)intent.GetIntExtra(WifiManager.ExtraWifiState, (int)WifiState.Unknown);
					if (WiFiAdapterStateChanged != null)
					{
						WiFiAdapterStateChanged(this, new WiFiAdapterStateChangedEventArgs { State = state });
					}
				}

				if (intent.Action == WifiManager.NetworkStateChangedAction)
				{
					var networkInfo = (NetworkInfo)intent.GetParcelableExtra(WifiManager.ExtraNetworkInfo);
					var wifiInfo = (WifiInfo)intent.GetParcelableExtra(WifiManager.ExtraWifiInfo);
					// Falls back to Unknown when the intent carries no NetworkInfo.
					var state = (networkInfo != null) ? networkInfo.GetState() : NetworkInfo.State.Unknown;
					
					if (WiFiAdapterNetworkStateChange != null)
					{
						WiFiAdapterNetworkStateChange(this, new WiFiAdapterNetworkStateChangedEventArgs { State = state, NetworkInfo = networkInfo, WiFiInfo = wifiInfo });
					}
				}

				if (intent.Action == WifiManager.ScanResultsAvailableAction)
				{
					if (WiFiAdapterScanResultsAvailable != null)
					{
						WiFiAdapterScanResultsAvailable(this, new EventArgs());
					}
				}
			}

			public void OnLeScan(BluetoothDevice device, int rssi, byte[] scanRecord)
			{
				if (BluetoothDeviceDiscovered != null)
				{
					BluetoothDeviceDiscovered(this, new BluetoothDeviceDiscoveredEventArgs
					{
						device = device,
						rssi = rssi,
						scanRecord = scanRecord
					});
				}
			}
		}
	}
}
