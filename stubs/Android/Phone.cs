// Stand-in for the phone around Mono.Android: its storage folders, the devices in radio range and
// the threads Android answers on. The host sets it up; the Android classes below use it.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Velsavel.Stubs.Devices;

namespace Velsavel.Stubs
{
    public static class Phone
    {
        static string _root;
        static readonly object _logLock = new object();

        /// <summary>The folder holding all the phone's storage; created when set. Default: a folder in the temp path.</summary>
        public static string Root
        {
            get { return _root ?? (Root = Path.Combine(Path.GetTempPath(), "velsavel-android")); }
            set { _root = Path.GetFullPath(value); Directory.CreateDirectory(_root); }
        }

        /// <summary>The app's private data folder (Context.FilesDir).</summary>
        public static string DataDir { get { return Folder("files"); } }

        /// <summary>The shared storage (Environment.GetExternalStoragePublicDirectory).</summary>
        public static string ExternalStorage { get { return Folder("sdcard"); } }

        /// <summary>Where mails sent through the email chooser are written.</summary>
        public static string Outbox { get { return Folder("outbox"); } }

        /// <summary>The log file Android.Util.Log and the stand-in write to (not stdout: that is the text screen).</summary>
        public static string LogFile { get { return Path.Combine(Root, "android.log"); } }

        /// <summary>SI177 loggers seen by a Bluetooth LE scan.</summary>
        public static readonly List<Si177Device> Si177Devices = new List<Si177Device>();

        /// <summary>WiFi loggers seen by a WiFi scan; the one whose network the phone joins serves 127.0.0.1:2000.</summary>
        public static readonly List<WifiLoggerDevice> WifiLoggers = new List<WifiLoggerDevice>();

        /// <summary>Adds the devices of a data file (see Devices/DeviceFile.cs).</summary>
        public static void LoadDevices(string path)
        {
            var file = DeviceFile.Load(path);
            Si177Devices.AddRange(file.Si177);
            WifiLoggers.AddRange(file.Wifi);
        }

        /// <summary>Stops the WiFi logger servers.</summary>
        public static void Shutdown()
        {
            Android.Net.Wifi.WifiManager.Instance.StopServer();
        }

        public static void Log(string format, params object[] args)
        {
            var line = string.Format("{0:HH:mm:ss.fff} {1}", DateTime.Now, args.Length > 0 ? string.Format(format, args) : format);
            lock (_logLock)
            {
                try
                {
                    File.AppendAllText(LogFile, line + "\n");
                }
                catch (IOException)
                {
                    Console.Error.WriteLine(line);
                }
            }
        }

        static string Folder(string name)
        {
            var path = Path.Combine(Root, name);
            Directory.CreateDirectory(path);
            return path;
        }
    }

    /// <summary>Runs actions one at a time, in order, on a thread of its own, after the caller returns
    /// (as Android answers on its binder threads: the callbacks never wait for the .NET thread pool).</summary>
    public class SerialQueue
    {
        readonly BlockingCollection<Tuple<DateTime, Action>> _actions = new BlockingCollection<Tuple<DateTime, Action>>();

        public SerialQueue()
        {
            var thread = new Thread(() =>
            {
                foreach (var item in _actions.GetConsumingEnumerable())
                {
                    var wait = item.Item1 - DateTime.UtcNow;
                    if (wait > TimeSpan.Zero)
                        Thread.Sleep(wait);
                    try
                    {
                        item.Item2();
                    }
                    catch (Exception ex)
                    {
                        Phone.Log("stand-in: callback failed: {0}", ex);
                    }
                }
            });
            thread.IsBackground = true;
            thread.Start();
        }

        public void Post(Action action, int delayMs = 0)
        {
            _actions.Add(Tuple.Create(DateTime.UtcNow.AddMilliseconds(Math.Max(delayMs, 1)), action));
        }
    }
}
