// Stand-in for Android starting the app: sets up the phone (storage under the data folder, the devices
// of the data file), sets the application Context, creates the activity marked MainLauncher = true,
// calls its OnCreate and runs the text screen on this thread until "quit".
// Usage: dotnet run --project stubs/AndroidHost -- <data folder> [devices.json]
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Velsavel.Stubs;

namespace Velsavel.Stubs.AndroidHost
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: AndroidHost <data folder> [devices.json]");
                return 2;
            }

            Phone.Root = args[0];
            if (args.Length > 1)
            {
                Phone.LoadDevices(args[1]);
            }
            Android.App.Application.Context = new Android.App.Application();

            var activityType = FindMainLauncher();
            if (activityType == null)
            {
                Console.Error.WriteLine("No activity with [Activity(MainLauncher = true)] found.");
                return 1;
            }

            // this thread is the main (UI) thread: OnCreate runs on it, then the text screen
            Xamarin.Forms.Device.SetMainThread();
            Xamarin.Forms.TextScreen.Output = Console.Out;
            var activity = (Android.App.Activity)Activator.CreateInstance(activityType);
            typeof(Android.App.Activity).GetMethod("OnCreate", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(activity, new object[] { null });

            Xamarin.Forms.TextScreen.Run(Console.In, Console.Out);
            Phone.Shutdown();
            return 0;
        }

        static Type FindMainLauncher()
        {
            foreach (var file in Directory.GetFiles(AppContext.BaseDirectory, "*.dll"))
            {
                Type[] types;
                try
                {
                    types = Assembly.LoadFrom(file).GetTypes();
                }
                catch (ReflectionTypeLoadException ex)
                {
                    types = ex.Types.Where(q => q != null).ToArray();
                }
                catch (Exception)
                {
                    continue;
                }
                var type = types.FirstOrDefault(q => q.GetCustomAttributes<Android.App.ActivityAttribute>().Any(a => a.MainLauncher));
                if (type != null)
                {
                    return type;
                }
            }
            return null;
        }
    }
}
