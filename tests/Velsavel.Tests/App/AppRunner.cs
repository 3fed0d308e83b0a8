using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using Velsavel.Products.AquaflexApp;
using Velsavel.Products.AquaflexApp.Droid;
using Velsavel.Stubs;
using Xamarin.Forms;
using Xunit;

namespace Velsavel.Tests.App
{
    /// <summary>
    /// The app tests share the one screen, main thread and services of the process
    /// </summary>
    [CollectionDefinition("App", DisableParallelization = true)]
    public class AppCollection
    {
    }

    /// <summary>
    /// Starts the app as the host does, on a new phone with the devices given, and works its screen
    /// </summary>
    public static class AppRunner
    {
        public static string Start(string devicesJson = null)
        {
            Phone.Shutdown();
            Phone.Si177Devices.Clear();
            Phone.WifiLoggers.Clear();
            Phone.Root = Path.Combine(Path.GetTempPath(), "velsavel-test-" + Path.GetRandomFileName());
            if (devicesJson != null)
            {
                var file = Path.Combine(Phone.Root, "devices.json");
                File.WriteAllText(file, devicesJson);
                Phone.LoadDevices(file);
            }
            Android.App.Application.Context = new Android.App.Application();
            // a new process: no services (the device manager and its loggers) from an earlier start
            ((System.Collections.IDictionary)typeof(DependencyService).GetField("instances", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Clear();
            typeof(Velsavel.Products.AquaflexApp.AppHelpers).GetField("connectableDeviceManager", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);

            SynchronizationContext.SetSynchronizationContext(null);
            Device.SetMainThread();
            var activity = new MainActivity();
            typeof(MainActivity).GetMethod("OnCreate", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(activity, new object[] { null });
            return WaitFor(() => Application.Current.MainPage is NavigationPage && VelsavelApp.Current != null);
        }

        /// <summary>
        /// Runs the screen until the condition holds, and returns the screen
        /// </summary>
        public static string WaitFor(Func<bool> condition, int seconds = 20)
        {
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < deadline, "timed out on the screen:\n" + TextScreen.Render());
                TextScreen.WaitIdle(50, 1000);
            }
            TextScreen.WaitIdle();
            return TextScreen.Render();
        }

        public static string WaitForText(string text, int seconds = 20)
        {
            return WaitFor(() => TextScreen.Render().Contains(text), seconds);
        }

        public static string Do(string command)
        {
            return TextScreen.Execute(command);
        }

        /// <summary>
        /// Touches the element whose line on the screen holds the text
        /// </summary>
        public static string Tap(string text, string verb = "tap", string value = null)
        {
            var screen = TextScreen.Render();
            var line = screen.Split('\n').FirstOrDefault(q => q.Contains(text) && Regex.IsMatch(q, @"^\s*\[\d+\]"));
            Assert.True(line != null, "no [n] line with \"" + text + "\" on the screen:\n" + screen);
            var n = Regex.Match(line, @"\[(\d+)\]").Groups[1].Value;
            return Do(verb + " " + n + (value != null ? " " + value : ""));
        }

        /// <summary>
        /// Touches the row (the nearest numbered line above) holding the text
        /// </summary>
        public static string TapRow(string text)
        {
            var lines = TextScreen.Render().Split('\n').ToList();
            var at = lines.FindIndex(q => q.Contains(text));
            Assert.True(at >= 0, "no \"" + text + "\" on the screen");
            var row = lines.Take(at + 1).Last(q => Regex.IsMatch(q, @"^\s*\[\d+\]"));
            return Do("tap " + Regex.Match(row, @"\[(\d+)\]").Groups[1].Value);
        }
    }
}
