// Stand-in for what the Aquaflex loggers (SI177, SI95, SI162) have in common: a clock, a log
// interval and a memory of records, filled from the device data file and, while the clock runs,
// by logging a new record at each interval (values from the file's generator, else the last record).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Velsavel.Stubs.Devices
{
    public class LogRecord
    {
        public DateTime Time { get; set; }
        public double[] Af1 { get; set; }                // corner, level, temperature; null: no sensor
        public double[] Af2 { get; set; }
        public int Analog { get; set; }
        public int Digital { get; set; }
        public byte Flags { get; set; }                  // SI177 log flags, fixed when logged
    }

    // UTC (SI177), local wall time (SI162), local standard time all year (SI95, set with ToTimeZoneNonDST)
    public enum DeviceClock { Utc, Local, LocalStandard }

    public abstract class LoggerDevice
    {
        protected readonly object sync = new object();
        protected readonly List<LogRecord> records = new List<LogRecord>();

        readonly DeviceClock clock;
        readonly GeneratorEntry generator;
        readonly DateTime generatorStart;
        readonly int generatorInterval;
        readonly LogRecord lastFileRecord;
        protected DateTime firstLogTime;

        public string Kind { get; private set; }
        public string Serial { get; private set; }
        public int BatteryMv { get; set; }
        public string Version { get; protected set; }
        public bool Logging { get; set; }
        public int Capacity { get; protected set; }

        // seconds between records
        public int IntervalSeconds { get; protected set; }

        // how far the device clock runs ahead of this computer's clock, kept the device's way (DeviceClock)
        public TimeSpan ClockOffset { get; protected set; }

        protected LoggerDevice(DeviceEntry entry, DeviceClock clock, int intervalSeconds, int capacity)
        {
            this.clock = clock;
            Kind = (entry.Kind ?? "").ToUpperInvariant().Replace(".", "");
            Serial = entry.Serial ?? "000000";
            BatteryMv = entry.BatteryMv > 0 ? entry.BatteryMv : 3900;
            Logging = entry.Logging ?? true;
            Capacity = entry.Capacity > 0 ? entry.Capacity : capacity;
            IntervalSeconds = intervalSeconds > 0 ? intervalSeconds : 900;
            ClockOffset = TimeSpan.FromSeconds(entry.ClockOffset);

            if (entry.Records != null)
            {
                foreach (var r in entry.Records)
                {
                    var rec = FromEntry(r);
                    rec.Time = DeviceFile.ParseTime(r.Time, clock);
                    records.Add(rec);
                }
            }

            generator = entry.Generate;
            generatorInterval = IntervalSeconds;
            if (generator != null)
            {
                if (!string.IsNullOrEmpty(generator.Start))
                    generatorStart = DeviceFile.ParseTime(generator.Start, clock);
                else
                    generatorStart = AlignDown(Now).AddSeconds(-(double)(generator.Count - 1) * generatorInterval);
                for (int i = 0; i < generator.Count; i++)
                    records.Add(Generated(generatorStart.AddSeconds((double)i * generatorInterval)));
            }

            records.Sort((a, b) => a.Time.CompareTo(b.Time));
            lastFileRecord = records.LastOrDefault();
            firstLogTime = AlignUp(Now);
        }

        public DateTime Now
        {
            get { return HostNow(clock) + ClockOffset; }
        }

        protected void SetClock(DateTime deviceNow)
        {
            ClockOffset = deviceNow - HostNow(clock);
        }

        // this computer's clock, kept the device's way
        public static DateTime HostNow(DeviceClock clock)
        {
            switch (clock)
            {
                case DeviceClock.Utc:
                    return DateTime.UtcNow;
                case DeviceClock.LocalStandard:
                    return DateTime.SpecifyKind(DateTime.UtcNow + TimeZoneInfo.Local.BaseUtcOffset, DateTimeKind.Unspecified);
                default:
                    return DateTime.SpecifyKind(DateTime.Now, DateTimeKind.Unspecified);
            }
        }

        // The records in memory now, oldest first.
        public List<LogRecord> GetRecords()
        {
            lock (sync)
            {
                CatchUp();
                return records.ToList();
            }
        }

        public DateTime NextLogTime
        {
            get { return records.Count > 0 ? records[records.Count - 1].Time.AddSeconds(IntervalSeconds) : firstLogTime; }
        }

        // Logs the records whose time has come since the last one.
        protected void CatchUp()
        {
            if (!Logging)
                return;
            var now = Now;
            var next = NextLogTime;
            if (next > now)
                return;
            long due = (long)((now - next).TotalSeconds / IntervalSeconds) + 1;
            if (due > Capacity)
            {
                // the memory would be filled many times over: only the last ones remain
                next = next.AddSeconds((double)(due - Capacity) * IntervalSeconds);
                records.Clear();
                OnRecordsDropped();
            }
            for (; next <= now; next = next.AddSeconds(IntervalSeconds))
            {
                records.Add(Generated(next));
                if (records.Count > Capacity)
                {
                    records.RemoveAt(0);
                    OnRecordsDropped();
                }
            }
        }

        protected virtual void OnRecordsDropped()
        {
        }

        protected void ClearLog(DateTime firstLog)
        {
            records.Clear();
            firstLogTime = firstLog;
        }

        // What the sensors read at a time: the file's generator, else the last record, else nothing.
        protected LogRecord Generated(DateTime time)
        {
            LogRecord rec;
            if (generator != null)
            {
                long n = (long)Math.Round((time - generatorStart).TotalSeconds / generatorInterval);
                if (generator.Period > 0)
                    n = ((n % generator.Period) + generator.Period) % generator.Period;
                var b = generator.Base ?? new RecordEntry();
                var s = generator.Step ?? new RecordEntry();
                rec = new LogRecord
                {
                    Af1 = Add(b.Af1, s.Af1, n),
                    Af2 = Add(b.Af2, s.Af2, n),
                    Analog = (int)(b.Analog + s.Analog * n),
                    Digital = (int)(b.Digital + s.Digital * n)
                };
            }
            else
            {
                var last = records.LastOrDefault() ?? lastFileRecord ?? new LogRecord();
                rec = new LogRecord { Af1 = last.Af1, Af2 = last.Af2, Analog = last.Analog, Digital = last.Digital };
            }
            rec.Time = time;
            rec.Flags = CurrentFlags();
            return rec;
        }

        protected virtual byte CurrentFlags()
        {
            return 0;
        }

        static double[] Add(double[] b, double[] s, long n)
        {
            if (b == null)
                return null;
            var r = new double[3];
            for (int i = 0; i < 3 && i < b.Length; i++)
                r[i] = b[i] + (s != null && i < s.Length ? s[i] * n : 0);
            return r;
        }

        static LogRecord FromEntry(RecordEntry r)
        {
            return new LogRecord { Af1 = r.Af1, Af2 = r.Af2, Analog = r.Analog, Digital = r.Digital };
        }

        protected DateTime AlignDown(DateTime time)
        {
            long ticks = TimeSpan.FromSeconds(IntervalSeconds).Ticks;
            return new DateTime(time.Ticks - time.Ticks % ticks, time.Kind);
        }

        protected DateTime AlignUp(DateTime time)
        {
            return AlignDown(time).AddSeconds(IntervalSeconds);
        }
    }
}
