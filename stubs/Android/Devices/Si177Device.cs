// Stand-in for the SI177 Aquaflex Bluetooth LE logger: its GATT characteristics AF01..AF09
// (0000AFxx-5151-efde-1523-785feabcd123) as SI177ConnectableLogger reads and writes them,
// little-endian, in the layouts of ble_af_systemdetails_t, ble_af_systemconfig_t, Ble_af_Log,
// ble_af_aquaflexconfig_t, ble_af_analogconfig_t and ble_af_digitalconfig_t.
using System;
using System.Collections.Generic;
using System.Text;

namespace Velsavel.Stubs.Devices
{
    public class Si177Device : LoggerDevice
    {
        public static readonly string[] CharacteristicIds = { "AF01", "AF02", "AF03", "AF05", "AF06", "AF07", "AF08", "AF09" };
        public static readonly Guid ServiceUuid = new Guid("0000af00-5151-efde-1523-785feabcd123");

        static readonly DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        // AF06..AF09 as last written (12 bytes each)
        readonly Dictionary<string, byte[]> configs = new Dictionary<string, byte[]>();
        uint cursor;

        public Si177Device(DeviceEntry entry)
            : base(entry, DeviceClock.Utc, entry.Interval, 32000)
        {
            Version = string.IsNullOrEmpty(entry.Version) ? "1.14" : entry.Version;
            configs["AF06"] = SensorConfig(entry.Aquaflex1);
            configs["AF07"] = SensorConfig(entry.Aquaflex2);
            configs["AF08"] = InputConfig(entry.Analog);
            configs["AF09"] = InputConfig(entry.Digital);
            while (records.Count > Capacity)
                records.RemoveAt(0);
            byte flags = CurrentFlags();
            foreach (var r in records)
                r.Flags = flags;
        }

        public string Name { get { return "AF-" + Serial; } }

        public static Guid CharacteristicUuid(string id)
        {
            return new Guid(string.Format("0000{0}-5151-efde-1523-785feabcd123", id));
        }

        public static string CharacteristicId(Guid uuid)
        {
            return uuid.ToString("D").Substring(4, 4).ToUpperInvariant();
        }

        public static bool CanWrite(string id)
        {
            id = Id(id);
            return id == "AF02" || id == "AF05" || id == "AF06" || id == "AF07" || id == "AF08" || id == "AF09";
        }

        public byte[] Read(Guid uuid)
        {
            return Read(CharacteristicId(uuid));
        }

        public void Write(Guid uuid, byte[] value)
        {
            Write(CharacteristicId(uuid), value);
        }

        public byte[] Read(string id)
        {
            id = Id(id);
            lock (sync)
            {
                CatchUp();
                switch (id)
                {
                    case "AF01": return SystemDetails();
                    case "AF02": return NextLog();
                    case "AF03": return Log(Generated(Now));
                    case "AF05": return SystemConfig();
                    case "AF06":
                    case "AF07":
                    case "AF08":
                    case "AF09": return (byte[])configs[id].Clone();
                }
            }
            throw new ArgumentException("No such characteristic: " + id);
        }

        public void Write(string id, byte[] value)
        {
            id = Id(id);
            lock (sync)
            {
                CatchUp();
                switch (id)
                {
                    case "AF02":
                        Expect(id, value, 4);
                        cursor = U32(value, 0);
                        return;
                    case "AF05":
                        Expect(id, value, 8);
                        SetClock(epoch.AddSeconds(U32(value, 0)));
                        uint interval = U32(value, 4);
                        if (interval > 0 && interval != IntervalSeconds)
                            IntervalSeconds = (int)interval;
                        return;
                    case "AF06":
                    case "AF07":
                    case "AF08":
                    case "AF09":
                        Expect(id, value, 12);
                        var config = (byte[])value.Clone();
                        bool noSerial = true;
                        for (int i = 4; i < 12; i++)
                            if (config[i] != 0) noSerial = false;
                        if (noSerial)
                            Array.Copy(configs[id], 4, config, 4, 8);
                        configs[id] = config;
                        return;
                }
            }
            throw new InvalidOperationException("Characteristic is not writable: " + id);
        }

        // AF01: ble_af_systemdetails_t, 24 bytes
        byte[] SystemDetails()
        {
            var b = new byte[24];
            PutU32(b, 0, Timestamp(Now));
            PutU32(b, 4, records.Count > 0 ? Timestamp(records[records.Count - 1].Time) : 0);
            PutI16(b, 8, BatteryMv);
            PutI16(b, 10, Math.Min(records.Count, short.MaxValue));
            var serial = Encoding.ASCII.GetBytes(Serial);
            Array.Copy(serial, 0, b, 12, Math.Min(8, serial.Length));
            var version = Version.Replace(".", "");
            for (int i = 0; i < 3 && i < version.Length; i++)
                b[20 + i] = (byte)version[i];
            b[23] = InputStates();
            return b;
        }

        // bits 0-2 power good, charging, Aquaflex rx (0 = yes); 4-7 sensed (0 = yes)
        byte InputStates()
        {
            int s = 0;
            if (configs["AF06"][0] == 0) s |= 0x10;
            if (configs["AF07"][0] == 0) s |= 0x20;
            if (configs["AF08"][0] == 0) s |= 0x40;
            if (configs["AF09"][0] == 0) s |= 0x80;
            return (byte)s;
        }

        // AF05: ble_af_systemconfig_t, 8 bytes
        byte[] SystemConfig()
        {
            var b = new byte[8];
            PutU32(b, 0, Timestamp(Now));
            PutU32(b, 4, (uint)IntervalSeconds);
            return b;
        }

        // AF02: the next record after the cursor; at the end the last one again
        byte[] NextLog()
        {
            if (records.Count == 0)
                return new byte[20];
            foreach (var r in records)
            {
                uint t = Timestamp(r.Time);
                if (t > cursor)
                {
                    cursor = t;
                    return Log(r);
                }
            }
            return Log(records[records.Count - 1]);
        }

        // Ble_af_Log, 20 bytes
        static byte[] Log(LogRecord r)
        {
            var b = new byte[20];
            PutU32(b, 0, Timestamp(r.Time));
            PutAquaflex(b, 4, r.Af1);
            PutAquaflex(b, 10, r.Af2);
            int analog = Math.Max(0, Math.Min(0xFFF, r.Analog));
            int digital = Math.Max(0, Math.Min(0xFFF, r.Digital));
            b[16] = (byte)analog;
            b[17] = (byte)digital;
            b[18] = (byte)(((analog >> 8) & 0x0F) | ((digital >> 4) & 0xF0));
            b[19] = r.Flags;
            return b;
        }

        static void PutAquaflex(byte[] b, int offset, double[] v)
        {
            if (v == null || v.Length < 3)
                return;
            PutI16(b, offset, (int)Math.Round(v[0] * 100));
            PutI16(b, offset + 2, (int)Math.Round(v[1] * 100));
            PutI16(b, offset + 4, (int)Math.Round(v[2] * 10));
        }

        // bits 4-5 Aquaflex 1 soil type (0 = off), 6-7 Aquaflex 2, bit 2 analog on, bit 3 digital on
        protected override byte CurrentFlags()
        {
            if (configs.Count < 4)
                return 0;
            int f = ((configs["AF06"][0] & 3) << 4) | ((configs["AF07"][0] & 3) << 6);
            if (configs["AF08"][0] != 0) f |= 0x04;
            if (configs["AF09"][0] != 0) f |= 0x08;
            return (byte)f;
        }

        static byte[] SensorConfig(SensorEntry e)
        {
            var b = new byte[12];
            if (e == null)
                return b;
            b[0] = (byte)e.SoilType;
            b[1] = (byte)e.SensorType;
            PutSerial(b, e.Serial);
            return b;
        }

        static byte[] InputConfig(InputEntry e)
        {
            var b = new byte[12];
            if (e == null)
                return b;
            b[0] = (byte)e.Type;
            b[1] = (byte)((e.Scaler & 0x7F) | (e.Forced ? 0x80 : 0));
            PutI16(b, 2, e.Multiplier);
            PutSerial(b, e.Serial);
            return b;
        }

        static void PutSerial(byte[] b, string serial)
        {
            if (string.IsNullOrEmpty(serial))
                return;
            var s = Encoding.ASCII.GetBytes(serial);
            Array.Copy(s, 0, b, 4, Math.Min(8, s.Length));
        }

        static string Id(string id)
        {
            if (id != null && id.Length > 4)
                return CharacteristicId(new Guid(id));
            return (id ?? "").ToUpperInvariant();
        }

        static void Expect(string id, byte[] value, int length)
        {
            if (value == null || value.Length != length)
                throw new ArgumentException(string.Format("{0} takes {1} bytes", id, length));
        }

        static uint Timestamp(DateTime utc)
        {
            return (uint)(utc - epoch).TotalSeconds;
        }

        static uint U32(byte[] b, int o)
        {
            return (uint)(b[o] | (b[o + 1] << 8) | (b[o + 2] << 16) | (b[o + 3] << 24));
        }

        static void PutU32(byte[] b, int o, uint v)
        {
            b[o] = (byte)v;
            b[o + 1] = (byte)(v >> 8);
            b[o + 2] = (byte)(v >> 16);
            b[o + 3] = (byte)(v >> 24);
        }

        static void PutI16(byte[] b, int o, int v)
        {
            b[o] = (byte)v;
            b[o + 1] = (byte)(v >> 8);
        }
    }
}
