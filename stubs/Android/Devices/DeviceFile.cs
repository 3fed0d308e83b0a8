// Stand-in input: the data file that describes the logger devices the Android stand-in shows
// (SI177 Bluetooth loggers, SI95 and SI162 WiFi loggers): their serials, interval, clock, sensors
// and stored records. Read with System.Text.Json; see stubs/devices.json for a sample.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace Velsavel.Stubs.Devices
{
    public class DeviceFile
    {
        public List<Si177Device> Si177 { get; private set; }
        public List<WifiLoggerDevice> Wifi { get; private set; }

        public DeviceFile()
        {
            Si177 = new List<Si177Device>();
            Wifi = new List<WifiLoggerDevice>();
        }

        public static DeviceFile Load(string path)
        {
            return Parse(File.ReadAllText(path));
        }

        public static DeviceFile Parse(string json)
        {
            var options = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
                ReadCommentHandling = JsonCommentHandling.Skip,
                AllowTrailingCommas = true
            };
            var root = JsonSerializer.Deserialize<DeviceFileEntry>(json, options);
            var file = new DeviceFile();
            if (root == null || root.Devices == null)
                return file;

            foreach (var entry in root.Devices)
            {
                string kind = (entry.Kind ?? "").ToUpperInvariant().Replace(".", "");
                if (kind == "SI177")
                    file.Si177.Add(new Si177Device(entry));
                else if (kind == "SI95" || kind == "SI162")
                    file.Wifi.Add(new WifiLoggerDevice(entry));
                else
                    throw new FormatException(string.Format("Unknown device kind '{0}' (SI177, SI95 or SI162)", entry.Kind));
            }
            return file;
        }

        // Times in the file: ISO 8601. A time without zone is the device's own clock time (SI177
        // keeps UTC, SI162 local time, SI95 local standard time); a time with a zone is converted.
        internal static DateTime ParseTime(string text, DeviceClock clock)
        {
            var time = DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            if (time.Kind == DateTimeKind.Unspecified)
                return clock == DeviceClock.Utc ? DateTime.SpecifyKind(time, DateTimeKind.Utc) : time;
            var utc = time.ToUniversalTime();
            switch (clock)
            {
                case DeviceClock.Utc:
                    return utc;
                case DeviceClock.LocalStandard:
                    return DateTime.SpecifyKind(utc + TimeZoneInfo.Local.BaseUtcOffset, DateTimeKind.Unspecified);
                default:
                    return DateTime.SpecifyKind(utc.ToLocalTime(), DateTimeKind.Unspecified);
            }
        }
    }

    public class DeviceFileEntry
    {
        public List<DeviceEntry> Devices { get; set; }
    }

    public class DeviceEntry
    {
        public string Kind { get; set; }                 // SI177, SI95 or SI162
        public string Serial { get; set; }               // logger serial: "AF-<serial>" / "Aquaflex-<serial>"
        public int Interval { get; set; }                // SI177: seconds; SI95, SI162: minutes
        public double ClockOffset { get; set; }          // seconds the device clock runs ahead
        public int BatteryMv { get; set; }
        public string Version { get; set; }
        public bool? Logging { get; set; }               // keeps logging as time passes (default true)
        public int Capacity { get; set; }                // records kept (SI95: blocks*42-1)
        public SensorEntry Aquaflex1 { get; set; }       // SI177
        public SensorEntry Aquaflex2 { get; set; }       // SI177
        public InputEntry Analog { get; set; }           // SI177
        public InputEntry Digital { get; set; }          // SI177
        public SensorEntry Sensor { get; set; }          // SI95 / SI162: the Aquaflex UID
        public Dictionary<string, string> Params { get; set; } // SI162 "param" values
        public List<RecordEntry> Records { get; set; }
        public GeneratorEntry Generate { get; set; }
    }

    public class SensorEntry
    {
        public string Serial { get; set; }
        public int SoilType { get; set; }                // 0 disabled, 1 sandy, 2 clay
        public int SensorType { get; set; }
    }

    public class InputEntry
    {
        public int Type { get; set; }                    // analog: 1 temperature, 2 analog; digital: 1 rain gauge, 2 volume
        public int Scaler { get; set; }                  // power of ten, 7-bit signed
        public int Multiplier { get; set; }
        public bool Forced { get; set; }
        public string Serial { get; set; }
    }

    public class RecordEntry
    {
        public string Time { get; set; }
        public double[] Af1 { get; set; }                // corner, level, temperature
        public double[] Af2 { get; set; }
        public int Analog { get; set; }                  // raw 12-bit counts
        public int Digital { get; set; }                 // raw 12-bit counts
    }

    public class GeneratorEntry
    {
        public string Start { get; set; }                // first record; none: the last record is the latest interval before now
        public int Count { get; set; }
        public RecordEntry Base { get; set; }
        public RecordEntry Step { get; set; }
        public int Period { get; set; }                  // the step pattern repeats every Period records (0: never)
    }
}
