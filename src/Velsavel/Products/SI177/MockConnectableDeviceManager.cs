/*
 * Simulates device discovery and an SI177 logger that answers characteristic reads from generated
 * records instead of a radio link. The manager's Scan blocks for two seconds and returns a copy of
 * two test loggers, one with no records and one with three days of 15-minute records. The logger's
 * Connect and Disconnect block the caller for fixed delays, and its Action hooks let tests observe
 * connecting, reads, writes and state changes. Writing a timestamp to the log characteristic sets
 * a cursor; each later log read returns a record at or after it and moves the cursor there.
 */
using Velsavel.Data;
using Velsavel.Data.Types;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Velsavel.Products.SI177
{
	public class MockConnectableDeviceManager : ConnectableDeviceManager
	{
		/// <summary>
		/// Backing list shared by Scan and TestDevices.
		/// </summary>
		List<ConnectableDevice> _devices;

		#region ConnectableDeviceManager Interface

		protected override IEnumerable<ConnectableDevice> Scan()
		{
			// Blocks the calling thread for two seconds, then returns a copy so later edits
			// through TestDevices do not change a sequence already returned.
			Task.Delay(2000).Wait();
			return _devices.ToArray();
		}

		#endregion

		/// <summary>
		/// Returns the live list, so devices added or removed here appear in the next Scan.
		/// </summary>
		public ICollection<ConnectableDevice> TestDevices { 
			get { return _devices;}
		}

		public MockConnectableDeviceManager() : base()
		{
			// The first logger has no records, so its log reads return an all-zero record; the
			// second gets records from three days before today's midnight up to, not including,
			// today's midnight at 15-minute steps, 288 in all.
			_devices = new List<ConnectableDevice>() {
				new MockConnectableSI177Logger("99177"),
				new MockConnectableSI177Logger("88177", DateTime.Now.Date.AddDays(-3), DateTime.Now.Date.AddDays(0), TimeSpan.FromMinutes(15))
			};
		}
	}

	public class MockConnectableSI177Logger : SI177ConnectableLogger
	{
		/// <summary>
		/// Runs the base handling first, then reports the new State to the OnStateChange hook.
		/// </summary>
		protected override void OnStateChanged ()
		{
			base.OnStateChanged ();
			OnStateChange.Invoke (State);
		}


		/// <summary>
		/// Hooks default to empty delegates so the Invoke calls below need no null checks while
		/// they stay unassigned.
		/// </summary>
		public Action OnConnecting = ()=> {};
		public Action OnConnected = ()=> {};

		public Action<string, byte[]> OnReadingFromDevice = (q, x) => {};
		public Action<string, byte[]> OnWritingToDevice = (q, x) => {};
		public Action OnDisconnecting = ()=> {};
		public Action OnDisconnected = ()=> {};
		public Action<ConnectableDeviceState> OnStateChange = q=> {};

		public MockConnectableSI177Logger(string serial)
		{
			Id = "test_AF-" + serial;
			Name = "AF-" + serial + "(test)";
			Serial = serial;
			ConnectionType = "Bluetooth";
			State = ConnectableDeviceState.Disconnected;
		}

		public MockConnectableSI177Logger(string serial, DateTime logStart, DateTime logEnd, TimeSpan logInterval) : this(serial) {
			var data = new SensorDataCollection();
			// One series per channel over the same range and interval, so each step of the loop
			// below finds values for all four.
			Testing.AddToCollection(data, Testing.GenerateSensorAndData<AquaflexData>(Serial+"01", "af1", null, logStart, logEnd, logInterval));
			Testing.AddToCollection(data, Testing.GenerateSensorAndData<AquaflexData>(Serial+"02", "af2", null, logStart, logEnd, logInterval));
			Testing.AddToCollection(data, Testing.GenerateSensorAndData<AnalogData>(Serial+"18", "an", null, logStart, logEnd, logInterval));
			Testing.AddToCollection(data, Testing.GenerateSensorAndData<VolumeData>(Serial+"20", "di", "raingauge", logStart, logEnd, logInterval));
			while (logStart < logEnd)
			{
				// Add log
				var values = data[logStart].Values.ToArray();
				var af1 = values[0] as AquaflexData;
				var af2 = values[1] as AquaflexData;
				var an1 = values[2] as AnalogData;
				var di1 = values[3] as VolumeData;
				// Scaling is the inverse of Aquaflex1Data (times 100 and times 10), analog and
				// digital keep only their low byte here, and logflags 0xCF decodes as analog and
				// digital enabled with soil type 0 for channel 1 and 3 for channel 2.
				_logs.Add(new ble_af_Log() {
					timestamp = logStart.ToUtcTimestamp(),
					af1corner = (Int16)(af1.Corner*100),
					af1level = (Int16)(af1.Level*100),
					af1temperature = (Int16)(af1.Temperature*10),
					af2corner = (Int16)(af2.Corner*100),
					af2level = (Int16)(af2.Level*100),
					af2temperature = (Int16)(af2.Temperature*10),
					analog = (byte)an1.Value,
					digital = (byte)di1.Value,
					analoganddigitalhigh = (byte)(((byte)((int)an1.Value >> 8) << 4) | ((byte)((int)di1.Value >> 8) << 4)),
					logflags = 0xCF
				} );
				logStart = logStart.Add(logInterval);				
			}
		}

		#region ConnectableDevice Interface

		/// <summary>
		/// Raises Connecting, waits 2.5 seconds, then reads system details, raises OnConnected and
		/// sets Connected; Wait blocks the caller until all of that has run, and only then is the
		/// download counter reset.
		/// </summary>
		protected override void Connect()
		{
			State = ConnectableDeviceState.Connecting;
			OnConnecting.Invoke();
			Task.Delay(2500).ContinueWith((dt)=>{
				ReadSystemFromDevice();
				OnConnected.Invoke();
				State = ConnectableDeviceState.Connected;
			}).Wait();
			downloadProgress = 0;
		}

		/// <summary>
		/// After half a second sets the state to Disconnecting; Wait makes the delay synchronous.
		/// </summary>
		protected override void Disconnect()
		{
			Task.Delay(500).ContinueWith((dt)=>{
				State = ConnectableDeviceState.Disconnecting;
			}).Wait();
		}
	
		/// <summary>
		/// Always reports success; the only stored effect is the log cursor set below.
		/// </summary>
		public override bool WriteCharacteristic(string uuid, byte[] value)
		{
			return DoWriteCharacteristic(uuid, value);
		}
		
		/// <summary>
		/// The read hook receives exactly the bytes returned to the caller.
		/// </summary>
		public override byte[] ReadCharacteristic(string uuid)
		{
			var bytes = DoReadCharacteristic(uuid);
			OnReadingFromDevice.Invoke(uuid, bytes);
			return bytes;
		}
	
		private bool DoWriteCharacteristic(string uuid, byte[] value)
		{
			OnWritingToDevice.Invoke(uuid, value);
			// These literals equal BLEConstants.MakeCharUuid of the short codes. A write to the
			// log characteristic sets the cursor from its first four bytes, low byte first; fewer
			// than four bytes throws.
			if (!string.IsNullOrEmpty(uuid) && uuid == "0000AF02-5151-efde-1523-785feabcd123")
			{
				UInt32 timestamp = (UInt32)(value[0] | (value[1]<<8) | (value[2]<<16) | (value[3]<<24));
				lastReadTimeStamp = timestamp;
			}
			return true;
		}
		#endregion

		private int downloadProgress;
		/// <summary>
		/// Log cursor; it starts at 0, so the first log read returns the second record.
		/// </summary>
		private UInt32 lastReadTimeStamp;

		/// <summary>
		/// Filled in ascending timestamp order by the constructor, which the cursor lookup depends
		/// on.
		/// </summary>
		private List<ble_af_Log> _logs = new List<ble_af_Log>();

		/// <summary>
		/// Null, empty or unknown ids get an empty array, which fails the length check in every
		/// FromBytes.
		/// </summary>
		private byte[] DoReadCharacteristic(string uuid)
		{
			if (!string.IsNullOrEmpty(uuid))
			{
				// latestlogtimestamp is the newest record or 0 when there are none; inputstates
				// 0xFF decodes as DigitalIn true and every other flag false, and version "1.00" is
				// sent as the digits 1, 0, 0.
				if (uuid == "0000AF01-5151-efde-1523-785feabcd123")
				{
					// Test SystemDetails Reading from device
					var data = new ble_af_systemdetails_t() {	
						latestlogtimestamp = _logs.Count == 0 ? 0 : _logs.Last().timestamp,
						timestamp = DateTimeExtensions.ToUtcTimestamp(DateTime.UtcNow),						
						logcount = 0,
						batterymv = 3890,
						serial = this.Serial,
						version = "1.00",
						inputstates = 0xFF
					};
					return data.ToBytes();
				}
				if (uuid == "0000AF02-5151-efde-1523-785feabcd123")
				{
					// Test reading a Log from Device
					var log = _logs.Count == 0 ? new ble_af_Log ()  : _logs.Where( q => q.timestamp >= lastReadTimeStamp).Take(2).DefaultIfEmpty(_logs.Last()).Last();
					lastReadTimeStamp = log.timestamp;
					return log.ToBytes();
				}
				if (uuid == "0000AF03-5151-efde-1523-785feabcd123")
				{
					// The current reading is simply the newest record.
					var log = _logs.Count == 0 ? new ble_af_Log ()  : _logs.Last();
					return log.ToBytes();
				}
				if (uuid == "0000AF05-5151-efde-1523-785feabcd123")
				{
					// loginterval 900 (0x384) goes out as bytes 84 03 00 00.
					var data = new ble_af_systemconfig_t() {
						timestamp = DateTimeExtensions.ToUtcTimestamp(DateTime.UtcNow),
						loginterval = 900
					};
					return data.ToBytes();
				}
				if (uuid == "0000AF06-5151-efde-1523-785feabcd123")
				{
					var data = new ble_af_aquaflexconfig_t() {
						soiltype = 0x01
					};
					return data.ToBytes();
				}
				if (uuid == "0000AF07-5151-efde-1523-785feabcd123")
				{
					var data = new ble_af_aquaflexconfig_t() {
						soiltype = 0x02
					};
					return data.ToBytes();
				}
				if (uuid == "0000AF08-5151-efde-1523-785feabcd123")
				{
					var data = new ble_af_analogconfig_t() {
						SensorType = ble_af_analogconfig_t.ble_af_airtempconfig_t_SensorType.Temperature
					};
					return data.ToBytes();
				}
				// Multiplier 2 becomes bytes 2 and 3 as 02 00; the scaler goes into the low seven
				// bits of byte 1.
				if (uuid == "0000AF09-5151-efde-1523-785feabcd123")
				{
					var data = new ble_af_digitalconfig_t() {
						SensorType = ble_af_digitalconfig_t.ble_af_raingaugeconfig_t_SensorType.Raingauge,
						ValueMultiplier = 2,
						ValueScaler = -4
					};
					return data.ToBytes();
				}
			}
			return new byte[]{};
		}
	}
}
