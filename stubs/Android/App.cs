// Stand-in for Mono.Android's Android.App (Application, Activity, ActivityAttribute, Result),
// Android.OS (Bundle, Build, Environment), Android.Util (Log), Android.Runtime (GeneratedEnum),
// Android.Widget (Toast), and the namespaces the app only names in usings.
using System;
using System.IO;
using System.Linq;
using Android.Content;
using Velsavel.Stubs;

namespace Android.App
{
    public enum Result
    {
        Canceled = 0,
        FirstUser = 1,
        Ok = -1,
    }

    public class Application : Context
    {
        static Context _context;

        /// <summary>The application Context; the host sets it (a plain Application if never set).</summary>
        public static Context Context
        {
            get { return _context ?? (_context = new Application()); }
            set { _context = value; }
        }
    }

    public class Activity : Context
    {
        protected virtual void OnCreate(Android.OS.Bundle savedInstanceState)
        {
        }

        protected virtual void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
        }

        /// <summary>
        /// A mail sent through the chooser (ActionSend/ActionSendMultiple) is written to Phone.Outbox as
        /// mail-&lt;time&gt;.txt with its attachments copied beside it, then the result is Ok; any other
        /// activity is Canceled. The result comes later, on the main thread.
        /// </summary>
        public virtual void StartActivityForResult(Intent intent, int requestCode)
        {
            var target = intent.Action == Intent.ActionChooser ? (Intent)intent.GetParcelableExtra(Intent.ExtraIntent) : intent;
            var result = Result.Canceled;
            if (target != null && (target.Action == Intent.ActionSend || target.Action == Intent.ActionSendMultiple))
            {
                WriteMail(target);
                result = Result.Ok;
            }
            else
            {
                Phone.Log("Activity: no activity for intent {0}", target != null ? target.Action : null);
            }
            Xamarin.Forms.Device.BeginInvokeOnMainThread(() => OnActivityResult(requestCode, result, null));
        }

        static void WriteMail(Intent mail)
        {
            var name = "mail-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff");
            var attachments = (mail.GetParcelableArrayListExtra(Intent.ExtraStream) ?? new[] { mail.GetParcelableExtra(Intent.ExtraStream) })
                .OfType<Android.Net.Uri>().ToArray();
            var to = mail.GetStringArrayExtra(Intent.ExtraEmail) ?? new[] { mail.GetStringExtra(Intent.ExtraEmail) };
            var text = string.Format("To: {0}\nSubject: {1}\nType: {2}\n", string.Join(", ", to.Where(q => q != null)),
                mail.GetStringExtra(Intent.ExtraSubject), mail.Type);
            foreach (var uri in attachments)
            {
                var copy = name + "-" + Path.GetFileName(uri.Path);
                File.Copy(uri.Path, Path.Combine(Phone.Outbox, copy), true);
                text += "Attachment: " + copy + "\n";
            }
            text += "\n" + mail.GetStringExtra(Intent.ExtraText) + "\n";
            File.WriteAllText(Path.Combine(Phone.Outbox, name + ".txt"), text);
            Phone.Log("Activity: mail written to {0}", Path.Combine(Phone.Outbox, name + ".txt"));
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public bool MainLauncher { get; set; }
        public string Icon { get; set; }
        public string Theme { get; set; }
        public Android.Content.PM.ConfigChanges ConfigurationChanges { get; set; }
    }
}

namespace Android.OS
{
    public class Bundle : Java.Lang.Object
    {
    }

    public enum BuildVersionCodes
    {
        Lollipop = 21,
        M = 23,
    }

    public static class Build
    {
        public static class VERSION
        {
            public static BuildVersionCodes SdkInt { get { return BuildVersionCodes.M; } }
        }
    }

    public static class Environment
    {
        public const string MediaMounted = "mounted";

        public static string ExternalStorageState { get { return MediaMounted; } }

        /// <summary>Phone.ExternalStorage/&lt;type&gt;, created when missing.</summary>
        public static Java.IO.File GetExternalStoragePublicDirectory(string type)
        {
            var path = Path.Combine(Phone.ExternalStorage, type);
            Directory.CreateDirectory(path);
            return new Java.IO.File(path);
        }
    }
}

namespace Android.Util
{
    public enum LogPriority
    {
        Verbose = 2,
        Debug = 3,
        Info = 4,
        Warn = 5,
        Error = 6,
        Assert = 7,
    }

    public static class Log
    {
        /// <summary>Writes to Phone.LogFile, never to stdout (the text screen).</summary>
        public static int WriteLine(LogPriority priority, string tag, string msg)
        {
            Phone.Log("{0}/{1}: {2}", priority, tag, msg);
            return 0;
        }
    }
}

namespace Android.Runtime
{
    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
    public class GeneratedEnumAttribute : Attribute
    {
    }
}

namespace Android.Widget
{
    public enum ToastLength
    {
        Short = 0,
        Long = 1,
    }

    /// <summary>Shown as a line on the text screen.</summary>
    public class Toast : Java.Lang.Object
    {
        string _text;

        public static Toast MakeText(Context context, string text, ToastLength duration)
        {
            return new Toast { _text = text };
        }

        public void Show()
        {
            Xamarin.Forms.TextScreen.ShowMessage(_text);
        }
    }
}

namespace Android.Views
{
    // Only here so that "using Android.Views;" compiles.
    public class KeyEvent : Java.Lang.Object
    {
    }
}

namespace Android.Support.V4.Net
{
    // Only here so that "using Android.Support.V4.Net;" compiles.
    public static class ConnectivityManagerCompat
    {
    }
}
