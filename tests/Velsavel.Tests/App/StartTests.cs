/*
 * Checks app start-up and page navigation on the text screen, and also runs the separate Android
 * host process. The in-process tests start through AppRunner and read the rendered screen. The
 * host test reads the host's standard output until the Help icon appears, then sends quit and
 * checks what was printed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Velsavel.Products.AquaflexApp;
using Velsavel.Products.AquaflexApp.Mobile.Views;
using Xamarin.Forms;
using Xamarin.Velsavel.Controls;
using Xunit;

namespace Velsavel.Tests.App
{
    [Collection("App")]
    public class StartTests
    {
        [Fact]
        public void StartReachesTheMainLayoutWithItsFourPages()
        {
            var screen = AppRunner.Start();

            Assert.Contains("image: Charts", screen);
            Assert.Contains("Welcome to Aquaflex", screen);
            var master = AppHelpers.MainView;
            // The main view must hold the four pages in this order.
            Assert.Equal(new[] { "Charts", "Connect", "Settings", "Help" }, master.Children.OfType<IPageLayout>().Select(q => q.Title));
            using (var db = VelsavelApp.Current.OpenDbConnection())
            {
                Assert.True(db.TableExists("AquaflexLoggerProfile"));
            }
        }

        [Fact]
        public void HostStartsTheAppThroughItsMainActivity()
        {
            // The host dll is run under dotnet with a new temporary path as its argument.
            var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "AndroidHost.dll") + " " + Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()))
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            using (var host = Process.Start(start))
            {
                var screen = new StringBuilder();
                // Reads the host's output on another task until the Help icon has been printed or
                // the stream ends. A stalled host then cannot hold the test beyond the 30-second
                // wait.
                var reading = System.Threading.Tasks.Task.Run(() => {
                    string line;
                    while (!screen.ToString().Contains("image: Help") && (line = host.StandardOutput.ReadLine()) != null)
                        screen.AppendLine(line);
                });
                // If reading times out, the host is killed. Quit is written either way, and the
                // process must exit within 20 seconds.
                if (!reading.Wait(30000))
                    host.Kill();
                host.StandardInput.WriteLine("quit");
                Assert.True(host.WaitForExit(20000));

                Assert.Contains("=== StartupPage ===", screen.ToString());
                Assert.Contains("[1] image: Charts", screen.ToString());
            }
        }

        [Fact]
        public void TappingAPageIconShowsThatPage()
        {
            AppRunner.Start();

            var help = AppRunner.Tap("image: Help");
            Assert.Contains("web: Aquaflex Help", help);
            Assert.Contains("Version 1.00", help);

            var settings = AppRunner.Tap("image: Settings");
            Assert.Contains("picker: Celsius", settings);
            Assert.DoesNotContain("web: Aquaflex Help", settings);
        }

        [Fact]
        public void BackKeyReachesTheShownPage()
        {
            AppRunner.Start();

            Assert.Contains("Chart name", AppRunner.Tap("image: Add"));
            // The back command leaves the Add chart page and returns to the page that showed the
            // Add icon.
            var back = AppRunner.Do("back");
            Assert.DoesNotContain("Chart name", back);
            Assert.Contains("image: Add", back);
        }

        [Fact]
        public void TheTextsAreInEnglish()
        {
            Assert.Equal("Download", L10n.Localize("Label_Download"));
            // A key with no text comes back unchanged.
            Assert.Equal("Connect_NoSuchKey", L10n.Localize("Connect_NoSuchKey"));
        }
    }
}
