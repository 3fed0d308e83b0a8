// Stand-in for Mono.Android's Android.Bluetooth and Android.Bluetooth.LE: a scan finds the SI177
// devices of Phone.Si177Devices; a GATT connection serves their characteristics AF01..AF09. Every
// answer comes through the callback later, on a thread-pool thread, one at a time, as Android does.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Java.Util;
using Velsavel.Stubs;
using Velsavel.Stubs.Devices;

namespace Android.Bluetooth
{
    public enum State
    {
        Off = 10,
        TurningOn = 11,
        On = 12,
        TurningOff = 13,
    }

    public enum ProfileState
    {
        Disconnected = 0,
        Connecting = 1,
        Connected = 2,
        Disconnecting = 3,
    }

    public enum GattStatus
    {
        Success = 0,
        ReadNotPermitted = 2,
        WriteNotPermitted = 3,
        InsufficientAuthentication = 5,
        RequestNotSupported = 6,
        InsufficientEncryption = 15,
        Failure = 257,
    }

    public class BluetoothManager : Java.Lang.Object
    {
        internal static readonly BluetoothManager Instance = new BluetoothManager();

        readonly BluetoothAdapter _adapter = new BluetoothAdapter();

        public BluetoothAdapter Adapter { get { return _adapter; } }
    }

    public class BluetoothAdapter : Java.Lang.Object
    {
        public const string ActionStateChanged = "android.bluetooth.adapter.action.STATE_CHANGED";
        public const string ExtraState = "android.bluetooth.adapter.extra.STATE";

        public interface ILeScanCallback
        {
            void OnLeScan(BluetoothDevice device, int rssi, byte[] scanRecord);
        }

        readonly Android.Bluetooth.LE.BluetoothLeScanner _scanner = new Android.Bluetooth.LE.BluetoothLeScanner();
        readonly SerialQueue _queue = new SerialQueue();

        /// <summary>
        /// The adapter always reports On here, while Android reports the radio's real state, which
        /// can be Off or changing.
        /// </summary>
        public State State { get { return State.On; } }

        public Android.Bluetooth.LE.BluetoothLeScanner BluetoothLeScanner { get { return _scanner; } }

        public bool StartLeScan(ILeScanCallback callback)
        {
            foreach (var device in BluetoothDevice.InRange())
            {
                // Each device in range is reported once, 100 ms apart, with a fixed RSSI of -60
                // and an empty scan record. Android repeats reports and passes the advertisement
                // bytes.
                _queue.Post(() => callback.OnLeScan(device, -60, new byte[0]), 100);
            }
            return true;
        }

        /// <summary>
        /// This does nothing here, so results already posted still arrive. On Android this call
        /// stops the scan.
        /// </summary>
        public void StopLeScan(ILeScanCallback callback)
        {
        }
    }

    public class BluetoothDevice : Java.Lang.Object
    {
        static readonly Dictionary<Si177Device, BluetoothDevice> _known = new Dictionary<Si177Device, BluetoothDevice>();

        internal readonly Si177Device Logger;

        BluetoothDevice(Si177Device logger, string address)
        {
            Logger = logger;
            Address = address;
        }

        public string Name { get { return Logger.Name; } }
        public string Address { get; private set; }

        /// <summary>One BluetoothDevice per SI177 device of Phone.Si177Devices.</summary>
        internal static BluetoothDevice[] InRange()
        {
            lock (_known)
            {
                foreach (var logger in Phone.Si177Devices.Where(q => !_known.ContainsKey(q)))
                {
                    _known.Add(logger, new BluetoothDevice(logger, string.Format("AF:17:7A:00:00:{0:X2}", _known.Count + 1)));
                }
                return Phone.Si177Devices.Select(q => _known[q]).ToArray();
            }
        }

        /// <summary>
        /// Context and autoConnect are ignored, and the connection always reports Success. On
        /// Android, autoConnect waits for the device to come in range.
        /// </summary>
        public BluetoothGatt ConnectGatt(Context context, bool autoConnect, BluetoothGattCallback callback)
        {
            var gatt = new BluetoothGatt(this, callback);
            gatt.Connect();
            return gatt;
        }
    }

    public class BluetoothGatt : Java.Lang.Object
    {
        const string ServiceUuid = "0000AF00-5151-efde-1523-785feabcd123";
        const string CharUuid = "0000{0}-5151-efde-1523-785feabcd123";

        readonly BluetoothGattCallback _callback;
        readonly SerialQueue _queue = new SerialQueue();
        readonly List<BluetoothGattService> _services = new List<BluetoothGattService>();

        internal BluetoothGatt(BluetoothDevice device, BluetoothGattCallback callback)
        {
            Device = device;
            _callback = callback;
        }

        public BluetoothDevice Device { get; private set; }

        public IList<BluetoothGattService> Services
        {
            get { lock (_services) { return _services.ToList(); } }
        }

        public bool Connect()
        {
            _queue.Post(() => _callback.OnConnectionStateChange(this, GattStatus.Success, ProfileState.Connected), 50);
            return true;
        }

        public void Disconnect()
        {
            _queue.Post(() => _callback.OnConnectionStateChange(this, GattStatus.Success, ProfileState.Disconnected), 20);
        }

        /// <summary>
        /// This does nothing here, so callbacks already posted still arrive after Close. Android
        /// releases the client and sends no further callbacks.
        /// </summary>
        public void Close()
        {
        }

        /// <summary>One service holding the device's characteristics (AF01..AF09).</summary>
        public bool DiscoverServices()
        {
            _queue.Post(() =>
            {
                lock (_services)
                {
                    if (_services.Count == 0)
                    {
                        _services.Add(new BluetoothGattService(UUID.FromString(ServiceUuid),
                            Si177Device.CharacteristicIds.Select(id => new BluetoothGattCharacteristic(UUID.FromString(string.Format(CharUuid, id)), id))));
                    }
                }
                _callback.OnServicesDiscovered(this, GattStatus.Success);
            }, 50);
            return true;
        }

        public bool ReadCharacteristic(BluetoothGattCharacteristic characteristic)
        {
            _queue.Post(() =>
            {
                var status = GattStatus.Success;
                try
                {
                    characteristic.SetValue(Device.Logger.Read(characteristic.Id));
                }
                catch (Exception ex)
                {
                    Phone.Log("BluetoothGatt: read {0} failed: {1}", characteristic.Id, ex.Message);
                    characteristic.SetValue(new byte[0]);
                    status = GattStatus.Failure;
                }
                _callback.OnCharacteristicRead(this, characteristic, status);
            });
            return true;
        }

        public bool WriteCharacteristic(BluetoothGattCharacteristic characteristic)
        {
            var value = characteristic.GetValue();
            _queue.Post(() =>
            {
                var status = GattStatus.Success;
                try
                {
                    Device.Logger.Write(characteristic.Id, value);
                }
                catch (Exception ex)
                {
                    Phone.Log("BluetoothGatt: write {0} failed: {1}", characteristic.Id, ex.Message);
                    status = GattStatus.Failure;
                }
                _callback.OnCharacteristicWrite(this, characteristic, status);
            });
            return true;
        }

        /// <summary>
        /// Nothing is held back here: each write reaches the device at once, and
        /// ExecuteReliableWrite brings no completion callback, unlike Android's
        /// onReliableWriteCompleted.
        /// </summary>
        public bool BeginReliableWrite()
        {
            return true;
        }

        public bool ExecuteReliableWrite()
        {
            return true;
        }
    }

    public class BluetoothGattService : Java.Lang.Object
    {
        internal BluetoothGattService(UUID uuid, IEnumerable<BluetoothGattCharacteristic> characteristics)
        {
            Uuid = uuid;
            Characteristics = characteristics.ToList();
        }

        public UUID Uuid { get; private set; }
        public IList<BluetoothGattCharacteristic> Characteristics { get; private set; }
    }

    public class BluetoothGattCharacteristic : Java.Lang.Object
    {
        byte[] _value = new byte[0];

        internal BluetoothGattCharacteristic(UUID uuid, string id)
        {
            Uuid = uuid;
            Id = id;
        }

        internal string Id { get; private set; }

        public UUID Uuid { get; private set; }

        public bool SetValue(byte[] value)
        {
            _value = value != null ? (byte[])value.Clone() : null;
            return true;
        }

        public byte[] GetValue()
        {
            return _value;
        }
    }

    public abstract class BluetoothGattCallback : Java.Lang.Object
    {
        public virtual void OnConnectionStateChange(BluetoothGatt gatt, GattStatus status, ProfileState newState)
        {
        }

        public virtual void OnServicesDiscovered(BluetoothGatt gatt, GattStatus status)
        {
        }

        public virtual void OnCharacteristicRead(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic, GattStatus status)
        {
        }

        public virtual void OnCharacteristicWrite(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic, GattStatus status)
        {
        }
    }
}

namespace Android.Bluetooth.LE
{
    public enum ScanCallbackType
    {
        AllMatches = 1,
        FirstMatch = 2,
        MatchLost = 4,
    }

    public enum ScanFailure
    {
        AlreadyStarted = 1,
        ApplicationRegistrationFailed = 2,
        InternalError = 3,
        FeatureUnsupported = 4,
    }

    public class ScanResult : Java.Lang.Object
    {
        public BluetoothDevice Device { get; set; }
        public int Rssi { get; set; }
    }

    public abstract class ScanCallback : Java.Lang.Object
    {
        public virtual void OnScanResult(ScanCallbackType callbackType, ScanResult result)
        {
        }

        public virtual void OnScanFailed(ScanFailure errorCode)
        {
        }
    }

    public class BluetoothLeScanner : Java.Lang.Object
    {
        readonly SerialQueue _queue = new SerialQueue();

        public void StartScan(ScanCallback callback)
        {
            foreach (var device in BluetoothDevice.InRange())
            {
                // As with StartLeScan, each device gets one AllMatches result with no scan record,
                // and OnScanFailed is never called.
                _queue.Post(() => callback.OnScanResult(ScanCallbackType.AllMatches, new ScanResult { Device = device, Rssi = -60 }), 100);
            }
        }

        public void StopScan(ScanCallback callback)
        {
        }
    }
}
