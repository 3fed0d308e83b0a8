/*
 * Drives one SI177 logger over Android Bluetooth GATT, turning the callback-based Android API into
 * blocking calls that the base logger class can use. Each operation queues its GATT call on the
 * main thread with Device.BeginInvokeOnMainThread and then blocks on a ManualResetEvent until the
 * matching callback sets it or a timeout passes. Connect opens the link, discovers services once
 * and caches them, calls ReadSystemFromDevice and then starts the heartbeat. Characteristic reads
 * and writes look up the cached characteristic by UUID and are serialised by a single lock. A drop
 * to the Disconnected state closes the GATT and clears the cache, so the next Connect starts from
 * scratch.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Linq;

using Android.Bluetooth;
using Android.App;

using Java.Util;

using Xamarin.Forms;

using Velsavel.Products.SI177;

namespace Velsavel.Products.AquaflexApp.Droid
{
    public class AndroidConnectableSI177Logger : SI177ConnectableLogger, IDisposable
    {
        /// <summary>
        /// Both timeouts are in milliseconds and apply to each single wait, not to a whole
        /// operation.
        /// </summary>
        private const int connectWaitTimeout = 5000;
        private const int disconnectWaitTimeout = 2000;

        /// <summary>
        /// Set by two callbacks: on the Connected state, and when service discovery completes.
        /// Connect resets it before each of its two waits.
        /// </summary>
        private ManualResetEvent _connectWaitHandle;
        private ManualResetEvent _disconnectWaitHandle;
        private ManualResetEvent _readCharacteristicReset;
        private ManualResetEvent _writeCharacteristicReset;
        // the GATT answers one request at a time: the heartbeat's reads wait for the download's
        private readonly object _gattRequestLock = new object();

        private BluetoothManager _manager;
        private BluetoothDevice _device;
        private BluetoothGatt _gatt;
        private AndroidGattCallback _gattCallback;

        /// <summary>
        /// Services cached after discovery, added only by the discovery callback. The list object
        /// is also the lock that guards lookups against that callback.
        /// </summary>
        private List<BluetoothGattService> _gattServices { get; set; }

        public AndroidConnectableSI177Logger(string id, BluetoothManager manager, BluetoothDevice device)
        {
            Id = id;
            Name = device.Name;
            _device = device;
            _manager = manager;
            // Requires a non-null device name; for example, a name of "AF-1234" gives the serial
            // "1234".
            Serial = device.Name.Replace("AF-", "");
            ConnectionType = "Bluetooth";
            ScanTime = DateTime.UtcNow;

            State = ConnectableDeviceState.Scanned;

            _gattCallback = new AndroidGattCallback();
            _gattServices = new List<BluetoothGattService>();

            _connectWaitHandle = new ManualResetEvent(false);
            _disconnectWaitHandle = new ManualResetEvent(false);
            _readCharacteristicReset = new ManualResetEvent(false);
            _writeCharacteristicReset = new ManualResetEvent(false);

            _gattCallback.ConnectionStateChange += _gattCallback_ConnectionStateChange;
            _gattCallback.ServicesDiscovered += _gattCallback_ServicesDiscovered;
            _gattCallback.CharacteristicRead += _gattCallback_CharacteristicRead;
            _gattCallback.CharacteristicWrite += _gattCallback_CharacteristicWrite;
        }

        /// <summary>
        /// The State checks after each wait let a concurrent Disconnect, which sets State to
        /// Disconnecting, end the connect without an error. Only a full pass reaches Connected.
        /// </summary>
        protected override void Connect()
        {
            State = ConnectableDeviceState.Connecting;
            // Reset before posting the request, so a signal left over from an earlier connect
            // cannot satisfy this wait.
            _connectWaitHandle.Reset();
            Device.BeginInvokeOnMainThread(() =>
            {
                // A GATT object closed by CloseGatt is null here, so a fresh one is created;
                // otherwise the existing object reconnects.
                if (_gatt == null)
                {
                    _gatt = _device.ConnectGatt(Android.App.Application.Context, false, _gattCallback);
                }
                else
                {
                    _gatt.Connect();
                }
            });

            if (!_connectWaitHandle.WaitOne(connectWaitTimeout))
            {
                State = ConnectableDeviceState.FailedToConnect;
                throw new TimeoutException("Bluetooth failed to connect");
            }
            if(State != ConnectableDeviceState.Connecting)
            {
                return;
            }

            // Discovery is skipped when services are already cached. This wait reuses the connect
            // handle, which the ServicesDiscovered callback sets.
            if (_gattServices.Count < 1)
            {
                _connectWaitHandle.Reset();
                Device.BeginInvokeOnMainThread(() =>
                {
                    _gatt?.DiscoverServices();
                });

                if (!_connectWaitHandle.WaitOne(connectWaitTimeout))
                {
                    State = ConnectableDeviceState.FailedToRead;
                    throw new Exception("Bluetooth connect read services and characteristics failed");
                }
            }
            if (State != ConnectableDeviceState.Connecting)
            {
                return;
            }

            ReadSystemFromDevice();
            if (State != ConnectableDeviceState.Connecting)
            {
                return;
            }

            State = ConnectableDeviceState.Connected;
            StartHeatbeat();
        }

        /// <summary>
        /// Setting State first makes an in-flight Connect stop at its next State check.
        /// </summary>
        protected override void Disconnect()
        {
            State = ConnectableDeviceState.Disconnecting;

            // Gives a pending connect or read up to 2 seconds each to finish. The results are
            // ignored, so disconnecting goes ahead either way.
            _connectWaitHandle.WaitOne(disconnectWaitTimeout);
            _readCharacteristicReset.WaitOne(disconnectWaitTimeout);

            _disconnectWaitHandle.Reset();

            // Local copy, because the Disconnected callback can null _gatt on another thread while
            // this method runs.
            BluetoothGatt gatt = _gatt;
            if(gatt != null)
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    gatt.Disconnect();
                });

                if (!_disconnectWaitHandle.WaitOne(disconnectWaitTimeout))
                {
                    // On timeout the GATT is closed here anyway and State stays Disconnecting. A
                    // later Connect will then create a new GATT.
                    CloseGatt();
                    throw new TimeoutException("Bluetooth failed to disconnect");
                }
            }

            State = ConnectableDeviceState.Disconnected;
        }

        /// <summary>
        /// Returns false when not connected or the UUID is not in the cached services. True means
        /// only that a write callback arrived within 800 ms, because the callback's status is not
        /// passed on.
        /// </summary>
        public override bool WriteCharacteristic(string uuid, byte[] value)
        {
            BluetoothGatt gatt = _gatt;
            if(gatt == null)
            {
                return false;
            }

            BluetoothGattCharacteristic ch = GetGattCharacteristic(uuid);
            if(ch == null)
            {
                return false;
            }

            lock (_gattRequestLock)
            {
                ch.SetValue(value);

                _writeCharacteristicReset.Reset();
                Device.BeginInvokeOnMainThread(() =>
                {
                    gatt.WriteCharacteristic(ch);
                });

                return _writeCharacteristicReset.WaitOne(800);
            }
        }

        /// <summary>
        /// Returns an empty array when there is no GATT, the UUID is unknown or no read callback
        /// arrives within 800 ms. Otherwise it returns the value the characteristic holds after the
        /// callback.
        /// </summary>
        public override byte[] ReadCharacteristic(string uuid)
        {
            byte[] v = new byte[0];

            BluetoothGatt gatt = _gatt;
            if (gatt == null)
            {
                return v;
            }

            BluetoothGattCharacteristic ch = GetGattCharacteristic(uuid);
            if (ch == null)
            {
                return v;
            }

            lock (_gattRequestLock)
            {
                _readCharacteristicReset.Reset();
                Device.BeginInvokeOnMainThread(() =>
                {
                    gatt.ReadCharacteristic(ch);
                });

                if (_readCharacteristicReset.WaitOne(800))
                {
                    v = ch.GetValue();
                }
            }

            return v;
        }

        private BluetoothGattCharacteristic GetGattCharacteristic(string uuid)
        {
            // UUID.FromString throws for a string that is not in UUID form.
            UUID uuidobj = UUID.FromString(uuid);
            BluetoothGattCharacteristic GattCharacteristic = null;

            lock (_gattServices)
            {
                foreach(BluetoothGattService service in _gattServices)
                {
                    // Compares both 64-bit halves, so two different UUID objects with equal values
                    // still match. The first match in service order wins.
                    var ch = service.Characteristics.FirstOrDefault(q => q.Uuid.LeastSignificantBits == uuidobj.LeastSignificantBits && q.Uuid.MostSignificantBits == uuidobj.MostSignificantBits);
                    if(ch != null)
                    {
                        GattCharacteristic = ch;
                        break;
                    }
                }
            }

            return GattCharacteristic;
        }

        /// <summary>
        /// Nulls _gatt before closing it, so other threads stop using it and the next Connect calls
        /// ConnectGatt again. Clearing the cache makes the next Connect rediscover the services.
        /// </summary>
        private void CloseGatt()
        {
            Debug.Info("ConnectableSI177Logger : Closing Gatt and services for {0}", Name);

            BluetoothGatt gatt = _gatt;
            if (gatt != null)
            {
                _gatt = null;
                gatt.Close();
                gatt.Dispose();
            }

            foreach (BluetoothGattService service in _gattServices)
            {
                service.Dispose();
            }

            _gattServices.Clear();
        }

        #region BluetoothGatt callbacks

        private void _gattCallback_CharacteristicWrite(object sender, EventArgs e)
        {
            _writeCharacteristicReset.Set();
        }

        private void _gattCallback_CharacteristicRead(object sender, EventArgs e)
        {
            _readCharacteristicReset.Set();
        }

        private void _gattCallback_ServicesDiscovered(object sender, EventArgs e)
        {
            lock (_gattServices)
            {
                // Uses _gatt directly, which is set once ConnectGatt has returned. Services
                // already cached with the same Uuid are skipped.
                foreach (BluetoothGattService service in _gatt.Services)
                {
                    BluetoothGattService existingService = _gattServices.FirstOrDefault(q => q.Uuid == service.Uuid);
                    if (existingService == null)
                    {
                        _gattServices.Add(service);
                    }
                }
            }

            _connectWaitHandle.Set();
            Debug.Info("ConnectableSI177Logger : ServicesDiscovered complete for {0}", Name);
        }

        /// <summary>
        /// Other profile states are only logged. A Disconnected state also arrives when the link
        /// drops on its own, so the GATT is closed then too.
        /// </summary>
        private void _gattCallback_ConnectionStateChange(object sender, AndroidGattCallbackEventArgs e)
        {
            Debug.Info("ConnectableSI177Logger : ConnectionStateChange for {0} {1}", Name, e.ConnectionState);
            if(e.ConnectionState == ProfileState.Connected)
            {
                _connectWaitHandle.Set();
            }
            else if (e.ConnectionState == ProfileState.Disconnected)
            {
                // The waiter is signalled before the close, so Disconnect can return while
                // CloseGatt is still running.
                _disconnectWaitHandle.Set();
                CloseGatt();
            }
        }
        #endregion

        #region IDisposable Support

        /// <summary>
        /// Carries the new profile state and status; only the connection-state event gets these
        /// args.
        /// </summary>
        private class AndroidGattCallbackEventArgs : EventArgs
        {
            public ProfileState ConnectionState { get; set; }
            public GattStatus Status { get; set; }
        }

        /// <summary>
        /// Re-raises the Android GATT callbacks as plain .NET events. Apart from connection state,
        /// the events drop the status and characteristic, so listeners learn only that a callback
        /// happened.
        /// </summary>
        private class AndroidGattCallback : BluetoothGattCallback
        {
            public event EventHandler<AndroidGattCallbackEventArgs> ConnectionStateChange;
            public event EventHandler ServicesDiscovered;
            public event EventHandler CharacteristicRead;
            public event EventHandler CharacteristicWrite;

            public override void OnConnectionStateChange(BluetoothGatt gatt, GattStatus status, ProfileState newState)
            {
                base.OnConnectionStateChange(gatt, status, newState);
                Debug.Info("AndroidGattCallback: OnConnectionStateChange {0} for {1} {2}", status, gatt.Device.Name, newState);

                if (ConnectionStateChange != null)
                {
                    ConnectionStateChange(gatt, new AndroidGattCallbackEventArgs { Status = status, ConnectionState = newState });
                }
            }

            public override void OnServicesDiscovered(BluetoothGatt gatt, GattStatus status)
            {
                base.OnServicesDiscovered(gatt, status);
                Debug.Info("AndroidGattCallback: OnServicesDiscovered {0} for {1}", status, gatt.Device.Name);

                if (ServicesDiscovered != null)
                {
                    ServicesDiscovered(gatt, new EventArgs());
                }
            }

            public override void OnCharacteristicRead(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic, GattStatus status)
            {
                base.OnCharacteristicRead(gatt, characteristic, status);
                Debug.Info("AndroidGattCallback: OnCharacteristicRead {0} for {1}", status, gatt.Device.Name);

                if (CharacteristicRead != null)
                {
                    CharacteristicRead(gatt, new EventArgs());
                }
            }

            public override void OnCharacteristicWrite(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic, GattStatus status)
            {
                base.OnCharacteristicWrite(gatt, characteristic, status);
                Debug.Info("AndroidGattCallback: OnCharacteristicWrite {0} for {1}", status, gatt.Device.Name);

                if (CharacteristicWrite != null)
                {
                    CharacteristicWrite(gatt, new EventArgs());
                }
            }
        }

        /// <summary>
        /// Setting the connect and disconnect handles first releases any thread blocked in Connect
        /// or Disconnect before the handles are disposed. After the GATT is closed, the callback
        /// and device are released.
        /// </summary>
        public void Dispose()
        {
            _connectWaitHandle.Set();
            _disconnectWaitHandle.Set();
            _connectWaitHandle.Dispose();
            _disconnectWaitHandle.Dispose();
            _readCharacteristicReset.Dispose();
            _writeCharacteristicReset.Dispose();

            CloseGatt();

            _gattCallback.Dispose();
            _device.Dispose();
        }
        #endregion
    }
}
