// Stand-in for Mono.Android's Android.Content (Context, BroadcastReceiver, IntentFilter, Intent) and
// Android.Net (NetworkInfo, Uri). Broadcasts reach the receivers registered for their action,
// one at a time on a thread-pool thread, after SendBroadcast returns, as Android delivers them.
using System;
using System.Collections.Generic;
using System.Linq;
using Velsavel.Stubs;

namespace Android.Content
{
    public class Context : Java.Lang.Object
    {
        public const string BluetoothService = "bluetooth";
        public const string WifiService = "wifi";

        static readonly List<KeyValuePair<BroadcastReceiver, IntentFilter>> _receivers = new List<KeyValuePair<BroadcastReceiver, IntentFilter>>();
        static readonly SerialQueue _broadcasts = new SerialQueue();

        public Java.Lang.Object GetSystemService(string name)
        {
            if (name == BluetoothService)
            {
                return Android.Bluetooth.BluetoothManager.Instance;
            }
            if (name == WifiService)
            {
                return Android.Net.Wifi.WifiManager.Instance;
            }
            // Only the Bluetooth and WiFi services exist here, so any other name gives null, where
            // Android serves many more services.
            return null;
        }

        public Intent RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter)
        {
            lock (_receivers)
            {
                _receivers.Add(new KeyValuePair<BroadcastReceiver, IntentFilter>(receiver, filter));
            }
            // This always returns null, while Android returns the current sticky broadcast that
            // matches the filter, if there is one.
            return null;
        }

        public void UnregisterReceiver(BroadcastReceiver receiver)
        {
            lock (_receivers)
            {
                // A receiver that was never registered is silently ignored here, while Android
                // throws IllegalArgumentException.
                _receivers.RemoveAll(q => q.Key == receiver);
            }
        }

        public void SendBroadcast(Intent intent)
        {
            BroadcastReceiver[] receivers;
            lock (_receivers)
            {
                receivers = _receivers.Where(q => q.Value.Actions.Contains(intent.Action)).Select(q => q.Key).Distinct().ToArray();
            }
            foreach (var receiver in receivers)
            {
                _broadcasts.Post(() => receiver.OnReceive(Android.App.Application.Context, intent));
            }
        }

        public Java.IO.File FilesDir
        {
            get { return new Java.IO.File(Phone.DataDir); }
        }

        public Java.IO.File GetExternalFilesDir(string type)
        {
            // The path has no package name: Android uses Android/data/<package>/files/<type>,
            // while here it is Android/data/files/<type>.
            var path = System.IO.Path.Combine(Phone.ExternalStorage, "Android", "data", "files", type ?? "");
            System.IO.Directory.CreateDirectory(path);
            return new Java.IO.File(path);
        }
    }

    public abstract class BroadcastReceiver : Java.Lang.Object
    {
        public abstract void OnReceive(Context context, Intent intent);
    }

    public class IntentFilter : Java.Lang.Object
    {
        internal readonly List<string> Actions = new List<string>();

        public IntentFilter(string action)
        {
            Actions.Add(action);
        }

        public void AddAction(string action)
        {
            Actions.Add(action);
        }
    }

    public class Intent : Java.Lang.Object
    {
        public const string ActionSend = "android.intent.action.SEND";
        public const string ActionSendMultiple = "android.intent.action.SEND_MULTIPLE";
        public const string ActionChooser = "android.intent.action.CHOOSER";
        public const string ExtraEmail = "android.intent.extra.EMAIL";
        public const string ExtraSubject = "android.intent.extra.SUBJECT";
        public const string ExtraText = "android.intent.extra.TEXT";
        public const string ExtraStream = "android.intent.extra.STREAM";
        public const string ExtraIntent = "android.intent.extra.INTENT";
        public const string ExtraTitle = "android.intent.extra.TITLE";

        readonly Dictionary<string, object> _extras = new Dictionary<string, object>();

        public Intent()
        {
        }

        public Intent(string action)
        {
            Action = action;
        }

        public string Action { get; set; }
        public string Type { get; set; }

        public Intent SetAction(string action)
        {
            Action = action;
            return this;
        }

        public Intent SetType(string type)
        {
            Type = type;
            return this;
        }

        public Intent PutExtra(string name, string value) { return Put(name, value); }
        public Intent PutExtra(string name, string[] value) { return Put(name, value); }
        public Intent PutExtra(string name, int value) { return Put(name, value); }
        public Intent PutExtra(string name, bool value) { return Put(name, value); }
        public Intent PutExtra(string name, Java.Lang.Object value) { return Put(name, value); }

        public Intent PutParcelableArrayListExtra(string name, IList<Java.Lang.Object> value)
        {
            return Put(name, value);
        }

        public bool HasExtra(string name)
        {
            return _extras.ContainsKey(name);
        }

        public int GetIntExtra(string name, int defaultValue)
        {
            object value;
            return _extras.TryGetValue(name, out value) && value is int ? (int)value : defaultValue;
        }

        public string GetStringExtra(string name)
        {
            object value;
            return _extras.TryGetValue(name, out value) ? value as string : null;
        }

        public string[] GetStringArrayExtra(string name)
        {
            object value;
            return _extras.TryGetValue(name, out value) ? value as string[] : null;
        }

        public Java.Lang.Object GetParcelableExtra(string name)
        {
            object value;
            return _extras.TryGetValue(name, out value) ? value as Java.Lang.Object : null;
        }

        public IList<Java.Lang.Object> GetParcelableArrayListExtra(string name)
        {
            object value;
            return _extras.TryGetValue(name, out value) ? value as IList<Java.Lang.Object> : null;
        }

        public static Intent CreateChooser(Intent target, string title)
        {
            return new Intent(ActionChooser).PutExtra(ExtraIntent, target).PutExtra(ExtraTitle, title);
        }

        Intent Put(string name, object value)
        {
            _extras[name] = value;
            return this;
        }
    }
}

namespace Android.Content.PM
{
    [Flags]
    public enum ConfigChanges
    {
        Keyboard = 16,
        KeyboardHidden = 32,
        Orientation = 128,
        ScreenSize = 1024,
    }
}

namespace Android.Content.Res
{
    // Only here so that "using Android.Content.Res;" compiles.
    public class Resources : Java.Lang.Object
    {
    }
}

namespace Android.Net
{
    public class NetworkInfo : Java.Lang.Object
    {
        public enum State
        {
            Connecting = 0,
            Connected = 1,
            Suspended = 2,
            Disconnecting = 3,
            Disconnected = 4,
            Unknown = 5,
        }

        State _state;

        internal NetworkInfo(State state)
        {
            _state = state;
        }

        public bool IsConnected { get { return _state == State.Connected; } }
        public bool IsConnectedOrConnecting { get { return _state == State.Connected || _state == State.Connecting; } }

        public State GetState()
        {
            return _state;
        }
    }

    public class Uri : Java.Lang.Object
    {
        Uri(string text)
        {
            _text = text;
        }

        readonly string _text;

        /// <summary>
        /// This is parsed with System.Uri, so a relative or unparsable string throws
        /// UriFormatException here, whereas Android's getPath does not throw.
        /// </summary>
        public string Path { get { return new System.Uri(_text).LocalPath; } }

        public static Uri FromFile(Java.IO.File file)
        {
            return new Uri(new System.Uri(file.AbsolutePath).AbsoluteUri);
        }

        public static Uri Parse(string uriString)
        {
            return new Uri(uriString);
        }

        public override string ToString()
        {
            return _text;
        }
    }
}
