// Stand-in for the Aquaflex WiFi logger: its access point "Aquaflex-<serial>" and the TCP console
// on port 2000 (here 127.0.0.1), speaking the SI95 console as SI95ProductConnector,
// AquaflexConfigBlock and AquaflexDataBlock read it, or, for kind SI162, the SI162 "comv2" console
// as SI162ProductConnector reads it; ProductLoader tells them apart by the banner.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Velsavel.Stubs.Devices
{
    public class WifiLoggerDevice : LoggerDevice
    {
        const int RecordsPerBlock = 42;
        const int Si162PageSize = 100;
        static readonly CultureInfo inv = CultureInfo.InvariantCulture;

        readonly object clientLock = new object();
        TcpListener listener;
        TcpClient client;
        int readingCounter;

        // SI95
        readonly int totalBlocks;
        int? startDay, startHour, startMinute;

        // SI162
        readonly Dictionary<string, string> parameters = new Dictionary<string, string>();
        readonly int soilType;
        bool wrapped;

        public WifiLoggerDevice(DeviceEntry entry)
            : base(entry, Clock(entry), entry.Interval * 60, 0)
        {
            IsSi162 = Kind == "SI162";
            Uid = entry.Sensor != null && !string.IsNullOrEmpty(entry.Sensor.Serial) ? entry.Sensor.Serial : Serial;
            soilType = entry.Sensor != null ? entry.Sensor.SoilType : 1;
            if (IsSi162)
            {
                Version = string.IsNullOrEmpty(entry.Version) ? "1.00" : entry.Version;
                if (entry.Capacity <= 0) Capacity = 14 * 288;
                parameters["sensormode"] = "logging";
                parameters["soiltype"] = soilType == 2 ? "clay" : "sand";
                parameters["refreshinterval"] = "1";
                parameters["minvolts"] = "3300";
                parameters["baudrate"] = "9600";
                parameters["boardserial"] = Serial;
                parameters["sensorserial"] = Uid;
                parameters["batchnumber"] = "01";
                if (entry.Params != null)
                    foreach (var p in entry.Params)
                        parameters[p.Key.ToLowerInvariant()] = p.Value;
            }
            else
            {
                Version = string.IsNullOrEmpty(entry.Version) ? "3.20" : entry.Version;
                totalBlocks = entry.Capacity > 0 ? (entry.Capacity + RecordsPerBlock) / RecordsPerBlock : 240;
                Capacity = totalBlocks * RecordsPerBlock - 1;
                // the SI95 keeps no times: record i is logged at the log start + i intervals
                if (records.Count > 0)
                    Regrid(records[0].Time);
                else
                    firstLogTime = AlignUp(Now);
            }
            while (records.Count > Capacity)
                records.RemoveAt(0);
        }

        static DeviceClock Clock(DeviceEntry entry)
        {
            return (entry.Kind ?? "").ToUpperInvariant().Replace(".", "") == "SI162" ? DeviceClock.Local : DeviceClock.LocalStandard;
        }

        public bool IsSi162 { get; private set; }
        public string Uid { get; private set; }
        public string Ssid { get { return "Aquaflex-" + Serial; } }
        public int Port { get; private set; }

        public void Start(int port = 2000)
        {
            lock (clientLock)
            {
                if (listener != null)
                    return;
                listener = new TcpListener(IPAddress.Loopback, port);
                listener.Start();
                Port = ((IPEndPoint)listener.LocalEndpoint).Port;
                var thread = new Thread(AcceptLoop) { IsBackground = true, Name = Ssid };
                thread.Start(listener);
            }
        }

        public void Stop()
        {
            lock (clientLock)
            {
                if (listener != null)
                    listener.Stop();
                listener = null;
                if (client != null)
                    client.Close();
                client = null;
            }
        }

        void AcceptLoop(object state)
        {
            var l = (TcpListener)state;
            while (true)
            {
                TcpClient c;
                try
                {
                    c = l.AcceptTcpClient();
                }
                catch (SocketException)
                {
                    return;
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                TcpClient old;
                lock (clientLock)
                {
                    old = client;
                    client = c;
                }
                // one client at a time: a new connection replaces the old one
                if (old != null)
                    old.Close();
                new Thread(Serve) { IsBackground = true, Name = Ssid + " client" }.Start(c);
            }
        }

        void Serve(object state)
        {
            var c = (TcpClient)state;
            try
            {
                c.NoDelay = true;
                var stream = c.GetStream();
                var buffer = new byte[512];
                var line = new StringBuilder();
                int n;
                while ((n = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    for (int i = 0; i < n; i++)
                    {
                        byte b = buffer[i];
                        if (b == '\n')
                            continue;
                        if (b != '\r')
                        {
                            // echoed at once, as the connectors wait for it
                            line.Append((char)b);
                            stream.WriteByte(b);
                            continue;
                        }
                        byte[] reply;
                        lock (sync)
                        {
                            CatchUp();
                            reply = IsSi162 ? Si162Command(line.ToString().Trim()) : Si95Command(line.ToString().Trim());
                        }
                        line.Clear();
                        stream.Write(reply, 0, reply.Length);
                    }
                }
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            catch (InvalidOperationException)
            {
            }
            finally
            {
                c.Close();
                lock (clientLock)
                {
                    if (client == c)
                        client = null;
                }
            }
        }

        byte[] Banner()
        {
            return Text(string.Format("\r\nSI.95 V{0}{1}\r\n{2}>", Version, IsSi162 ? " comv2" : "", Uid));
        }

        // the end of the command line, the reply's lines and the prompt
        static byte[] Reply(params string[] lines)
        {
            var sb = new StringBuilder("\r\n");
            foreach (var l in lines)
                sb.Append(l).Append("\r\n");
            sb.Append('>');
            return Text(sb.ToString());
        }

        static byte[] Text(string s)
        {
            return s.Select(ch => (byte)ch).ToArray();
        }

        string Reading(string prefix)
        {
            var r = Generated(Now);
            var af = r.Af1 ?? new double[3];
            readingCounter++;
            return string.Format(inv, "{0}{1} {2:0.00} {3:0.00} {4:0.0}", prefix, readingCounter, af[0], af[1], af[2]);
        }

        #region SI95

        DateTime LogStart
        {
            get { return records.Count > 0 ? records[0].Time : firstLogTime; }
        }

        void Regrid(DateTime start)
        {
            for (int i = 0; i < records.Count; i++)
                records[i].Time = start.AddSeconds((double)i * IntervalSeconds);
        }

        byte[] Si95Command(string cmd)
        {
            int value;
            if (cmd.Length == 0)
                return Banner();
            if (cmd == "I")
                return Reply((IntervalSeconds / 60).ToString(inv));
            if (cmd == "R")
                return Reply(Reading("R"));
            if (cmd == "StartDay")
                return Reply(((int)LogStart.ToOADate()).ToString(inv));
            if (cmd == "StartHour")
                return Reply(LogStart.Hour.ToString(inv));
            if (cmd == "StartMin")
                return Reply(LogStart.Minute.ToString(inv));
            if (cmd == "ResetLog")
            {
                DateTime start = AlignUp(Now);
                if (startDay.HasValue)
                    start = DateTime.FromOADate(startDay.Value).Date.AddHours(startHour ?? 0).AddMinutes(startMinute ?? 0);
                ClearLog(start);
                startDay = startHour = startMinute = null;
                return Reply("OK", "");
            }
            if (cmd.StartsWith("DB") && int.TryParse(cmd.Substring(2), NumberStyles.Integer, inv, out value))
                return Block(value);

            int eq = cmd.IndexOf('=');
            if (eq > 0 && int.TryParse(cmd.Substring(eq + 1), NumberStyles.Integer, inv, out value))
            {
                switch (cmd.Substring(0, eq))
                {
                    case "I":
                        if (value <= 0)
                            return Reply("ERR");
                        var start = LogStart;
                        IntervalSeconds = value * 60;
                        if (records.Count > 0)
                            Regrid(start);
                        return Reply("OK", "");
                    case "StartDay":
                        startDay = value;
                        return Reply("OK", "");
                    case "StartHour":
                        startHour = value;
                        return Reply("OK", "");
                    case "StartMin":
                        startMinute = value;
                        return Reply("OK", "");
                    case "WaitMin":
                        // the clock is the time left until the first log of the new start
                        var first = startDay.HasValue
                            ? DateTime.FromOADate(startDay.Value).Date.AddHours(startHour ?? 0).AddMinutes(startMinute ?? 0)
                            : LogStart;
                        SetClock(first.AddMinutes(-value));
                        return Reply("OK", "");
                }
            }
            return Reply("?");
        }

        // DB0: the 64-byte configuration block; DB<n>: 42 records of 6 bytes; each with a BE16 sum
        byte[] Block(int number)
        {
            byte[] data = number == 0 ? ConfigBlock() : DataBlock(number);
            int sum = 0;
            foreach (var b in data)
                sum += b;
            var result = new byte[data.Length + 2];
            data.CopyTo(result, 0);
            result[data.Length] = (byte)(sum >> 8);
            result[data.Length + 1] = (byte)sum;
            return result;
        }

        byte[] ConfigBlock()
        {
            var b = new byte[64];
            int count = records.Count;
            var start = LogStart;
            double untilNext = Math.Ceiling((NextLogTime - Now).TotalMinutes);
            PutBE16(b, 0, totalBlocks);
            PutBE16(b, 2, RecordsPerBlock);
            PutBE16(b, 4, 256);
            PutBE16(b, 6, 258);
            PutBE16(b, 8, (int)Math.Max(0, Math.Min(65535, untilNext)));
            PutBE16(b, 10, 95);
            PutBE16(b, 18, BatteryMv / 10);
            int day = (int)start.ToOADate();
            b[24] = (byte)(day >> 24);
            b[25] = (byte)(day >> 16);
            b[26] = (byte)(day >> 8);
            b[27] = (byte)day;
            PutBE16(b, 30, start.Hour);
            PutBE16(b, 32, start.Minute);
            PutBE16(b, 34, IntervalSeconds / 60);
            PutBE16(b, 36, count);
            PutBE16(b, 38, count / RecordsPerBlock + 1);
            PutBE16(b, 40, (count % RecordsPerBlock) * 6);
            return b;
        }

        byte[] DataBlock(int number)
        {
            var b = new byte[256];
            for (int i = 0; i < b.Length; i++)
                b[i] = 0xFF;
            for (int k = 0; k < RecordsPerBlock; k++)
            {
                int index = (number - 1) * RecordsPerBlock + k;
                if (index < 0 || index >= records.Count)
                    continue;
                var af = records[index].Af1 ?? new double[3];
                int o = k * 6;
                PutBE16(b, o, (int)Math.Round(af[0] * 100));
                PutBE16(b, o + 2, (int)Math.Round(af[1] * 100));
                int t = Math.Max(0, Math.Min(0xFFF, (int)Math.Round(af[2] * 10)));
                b[o + 4] = (byte)((t >> 8) & 0x0F);
                b[o + 5] = (byte)t;
            }
            return b;
        }

        static void PutBE16(byte[] b, int o, int v)
        {
            b[o] = (byte)(v >> 8);
            b[o + 1] = (byte)v;
        }

        #endregion

        #region SI162

        protected override void OnRecordsDropped()
        {
            wrapped = true;
        }

        byte[] Si162Command(string cmd)
        {
            if (cmd.Length == 0)
                return Banner();
            if (cmd == "t bat")
                return Reply((BatteryMv / 1000.0).ToString("0.00", inv));
            if (cmd == "de")
                return Reply(string.Format("Aquaflex SI162 V{0} comv2 {1}", Version, Serial));
            if (cmd == "date")
                return Reply(Now.ToString("yyyy-MM-dd HH:mm:ss", inv));
            if (cmd == "R")
                return Reply(Reading("R4"));
            if (cmd == "log clear")
            {
                ClearLog(AlignUp(Now));
                wrapped = false;
                return Reply("Log cleared");
            }
            if (cmd == "log read")
                return Reply(string.Format(inv, "Write pointer: {0}", records.Count * 16),
                    "Memory wrapped: " + (wrapped ? "Yes" : "No"),
                    string.Format(inv, "Record {0} of {1}", records.Count, Capacity));
            if (cmd.StartsWith("date "))
            {
                DateTime time;
                if (!DateTime.TryParseExact(cmd.Substring(5), "yyyyMMddHHmm", inv, DateTimeStyles.None, out time))
                    return Reply("Bad Date");
                SetClock(time);
                return Reply(Now.ToString("yyyy-MM-dd HH:mm:ss", inv));
            }
            if (cmd.StartsWith("param get "))
            {
                string name = cmd.Substring(10).Trim().ToLowerInvariant();
                if (name == "logginginterval")
                    return Reply((IntervalSeconds / 60).ToString(inv));
                string v;
                return Reply(parameters.TryGetValue(name, out v) ? v : "Unknown param " + name);
            }
            if (cmd.StartsWith("param set "))
            {
                var parts = cmd.Substring(10).Trim().Split(new[] { ' ' }, 2);
                if (parts.Length < 2)
                    return Reply("Bad param");
                string name = parts[0].ToLowerInvariant();
                if (name == "logginginterval")
                {
                    int minutes;
                    if (!int.TryParse(parts[1], NumberStyles.Integer, inv, out minutes) || minutes <= 0)
                        return Reply("Bad value");
                    IntervalSeconds = minutes * 60;
                }
                else
                {
                    parameters[name] = parts[1];
                }
                return Reply(string.Format("Param set {0} {1}", name, parts[1]));
            }
            if (cmd.StartsWith("dl "))
                return Download(cmd.Substring(3).Trim());
            return Reply("Unknown command");
        }

        // dl first / dl yyyyMMddHHmm: a page of the records after that time
        byte[] Download(string from)
        {
            IEnumerable<LogRecord> after = records;
            if (from != "first")
            {
                DateTime time;
                if (!DateTime.TryParseExact(from, "yyyyMMddHHmm", inv, DateTimeStyles.None, out time))
                    return Reply("Bad Date");
                after = records.Where(r => r.Time > time);
            }
            var page = after.Take(Si162PageSize + 1).ToList();
            var lines = new List<string>();
            lines.Add(string.Format("Aquaflex {0} log", Uid));
            lines.Add("Date,Corner,Level,Moisture,Temperature,Status");
            if (page.Count == 0)
            {
                lines.Add("No records to download");
                return Reply(lines.ToArray());
            }
            bool clay = parameters["soiltype"] == "clay";
            foreach (var r in page.Take(Si162PageSize))
            {
                var af = r.Af1 ?? new double[3];
                lines.Add(string.Format(inv, "{0},{1:0.00},{2:0.00},{3:0.00},{4:0.0},0",
                    r.Time.ToString("dd/MM/yyyy hh:mm tt", inv), af[0], af[1], Moisture(af[1], af[0], clay), af[2]));
            }
            lines.Add(page.Count > Si162PageSize ? "More" : "Complete");
            return Reply(lines.ToArray());
        }

        // the sensor's moisture from level and corner (the formula of AquaflexData.CalculateMoisture)
        static double Moisture(double level, double corner, bool clay)
        {
            double lmc = level - corner;
            double lp = corner, lp1 = lp * lp, lp2 = lp1 * lp, lp3 = lp2 * lp;
            double m = clay
                ? 100 * (1.0 - 0.32 * (lmc - 0.36)) * (1.7875 - 0.3674 * lp + 0.01945 * lp1 + 5.12e-05 * lp2 - 1.039e-05 * lp3)
                : 100 * (1.0 - 0.30 * (lmc - 0.30)) * (-2.282 + 0.6685 * lp - 0.07623 * lp1 + 0.003813 * lp2 - 6.361e-05 * lp3);
            return Math.Round(Math.Max(0, m), 2);
        }

        #endregion
    }
}
