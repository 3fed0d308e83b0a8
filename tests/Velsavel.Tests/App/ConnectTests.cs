/*
 * Connects the app to simulated loggers described in JSON and checks what reaches the database and
 * the devices. Each test starts the app with a device list, opens the Connect page, taps the named
 * device and waits for its page. The Set time button on that page marks that the connection is up.
 * The tests then download, change the interval or write advanced settings. They answer the prompt
 * the app raises after a download so that none is left open.
 */
using System.Linq;
using Velsavel.Data;
using Velsavel.Data.Types;
using Velsavel.Products.AquaflexApp;
using Velsavel.Stubs;
using Xunit;

namespace Velsavel.Tests.App
{
    [Collection("App")]
    public class ConnectTests
    {
        /// <summary>
        /// Describes one SI177 logger with a 900-second interval, an Aquaflex sensor and an analog
        /// input. Its generator yields 8 records that start at the base values and move by the step
        /// for each record.
        /// </summary>
        const string Si177 = @"{ ""devices"": [ { ""kind"": ""SI177"", ""serial"": ""177901"", ""interval"": 900, ""logging"": false,
            ""aquaflex1"": { ""serial"": ""1779011"", ""soilType"": 1 }, ""analog"": { ""type"": 1, ""scaler"": -2, ""multiplier"": 25 },
            ""generate"": { ""count"": 8, ""base"": { ""af1"": [15.6, 15.9, 16.5], ""analog"": 230 }, ""step"": { ""af1"": [-0.02, -0.02, 0.05], ""analog"": 1 } } } ] }";

        /// <summary>
        /// Describes one SI95 WiFi logger with a single sensor and 10 generated records. The WiFi
        /// test swaps the "17.0" in its base values.
        /// </summary>
        const string Si95 = @"{ ""devices"": [ { ""kind"": ""SI95"", ""serial"": ""95901"", ""interval"": 15, ""logging"": false,
            ""sensor"": { ""serial"": ""209901"", ""soilType"": 1 },
            ""generate"": { ""count"": 10, ""base"": { ""af1"": [15.4, 15.7, 17.0] }, ""step"": { ""af1"": [-0.03, -0.03, 0.1] } } } ] }";

        /// <summary>
        /// TapRow taps the nearest numbered line at or above the device name, so the row is reached
        /// even if the name's own line has no number.
        /// </summary>
        static void Connect(string devices, string name)
        {
            AppRunner.Start(devices);
            AppRunner.Tap("image: Connect");
            AppRunner.WaitForText(name);
            AppRunner.TapRow(name);
            AppRunner.WaitForText("button: Set time");
        }

        [Fact]
        public void Si177DownloadStoresTheRecordsAndASecondFindsNothingNew()
        {
            Connect(Si177, "AF-177901");

            AppRunner.Tap("button: Download");
            AppRunner.WaitForText("Download complete");
            using (var db = VelsavelApp.Current.OpenDbConnection())
            {
                // One logger download gives two sensor profiles. The Aquaflex and temperature
                // tables each get one record per generated record, 8 in all.
                Assert.Equal(new[] { "09177901", "1779011" }, db.Select<SensorProfile>().Select(q => q.Uid).OrderBy(q => q));
                Assert.Equal(8, db.Select<AquaflexData>().Count);
                Assert.Equal(8, db.Select<TemperatureData>().Count);
                Assert.Single(db.Select<AquaflexLoggerProfile>(q => q.Serial == "177901"));
                Assert.Single(db.Select<ChartProfile>());
            }

            // Answers the question the app asks after a download. The second download then finds
            // every record already stored and reports No new data.
            AppRunner.Do("answer No");
            AppRunner.Tap("button: Download");
            AppRunner.WaitForText("No new data");
            AppRunner.Do("answer No");
        }

        [Fact]
        public void Si177SetIntervalChangesTheDevicesInterval()
        {
            Connect(Si177, "AF-177901");

            // Choosing 1h asks for confirmation. Once it is given, the simulated device's interval
            // goes from 900 to 3600 seconds.
            AppRunner.Tap("picker: -", "pick", "1h");
            AppRunner.WaitForText("[Change interval]");
            AppRunner.Do("answer Change interval");
            AppRunner.WaitFor(() => Phone.Si177Devices[0].IntervalSeconds == 3600);
        }

        [Fact]
        public void Si177AdvancedSettingsAreWrittenToTheDevice()
        {
            // the logger also has a rain gauge on its digital input, raw 3..10
            Connect(Si177.Replace(@"""analog"": {", @"""digital"": { ""type"": 1, ""scaler"": 0, ""multiplier"": 1 }, ""analog"": {")
                .Replace(@"""analog"": 230 }", @"""analog"": 230, ""digital"": 3 }").Replace(@"""analog"": 1 }", @"""analog"": 1, ""digital"": 1 }"), "AF-177901");
            // Opens the advanced settings page of the connected logger.
            AppRunner.Tap("button: Open");
            AppRunner.WaitForText("Aquaflex 1 calibration");

            // The soil type, input types and multipliers are changed on the page, and the device
            // is checked only after Back is tapped.
            AppRunner.Tap("picker: Sand to Silt Loam {", "pick", "Clay");
            AppRunner.Tap("picker: Temperature {", "pick", "Analog");
            // The analog multiplier goes from 0.25 to 3. Further down, the volume multiplier goes
            // from 1 to 0.5.
            AppRunner.Tap("entry: 0.25", "text", "3");
            AppRunner.Tap("picker: Raingauge .2mm {", "pick", "Volume");
            AppRunner.Tap("entry: 1", "text", "0.5");
            AppRunner.Tap("button: Back");

            var device = Phone.Si177Devices[0];
            // Polls the simulated device until both settings read back as 2.
            AppRunner.WaitFor(() => device.Read("AF06")[0] == 2 && device.Read("AF08")[0] == 2);

            // the inputs' records are read through their sensors' profiles: analog raw 230..237 x 3, volume raw 3..10 x 0.5
            AppRunner.Tap("button: Download");
            AppRunner.WaitForText("Download complete");
            using (var db = VelsavelApp.Current.OpenDbConnection())
            {
                // Analog raw values run from 230 to 237 over the 8 records. With multiplier 3, the
                // largest stored value is 237 × 3 = 711.
                var records = db.ListSensorRecords(db.Select<SensorProfile>(q => q.Uid == "14177901").Single()).Cast<AnalogData>();
                Assert.Equal(8, records.Count());
                Assert.Equal(237 * 3, records.Max(q => q.Value), 6);
                var volume = db.ListSensorRecords(db.Select<SensorProfile>(q => q.Name == "Volume 177901").Single()).Cast<VolumeData>();
                // Digital raw values run from 3 to 10, so the largest volume is 10 × 0.5 = 5.
                Assert.Equal(10 * 0.5, volume.Max(q => q.Value), 6);
            }
            AppRunner.Do("answer No");
        }

        [Theory]
        [InlineData("17.0")]
        [InlineData("-2.0")] // frost: the logger's current reading has a minus sign
        public void WifiDownloadStoresTheRecords(string temperature)
        {
            // The second case puts -2.0 in place of 17.0 among the generator's base values.
            Connect(Si95.Replace("17.0", temperature), "WiFi 95901");

            AppRunner.Tap("button: Download");
            AppRunner.WaitForText("Download complete");
            using (var db = VelsavelApp.Current.OpenDbConnection())
            {
                Assert.Equal("209901", db.Select<SensorProfile>().Single().Uid);
                // All 10 generated records are stored under the one sensor profile.
                Assert.Equal(10, db.Select<AquaflexData>().Count);
                Assert.Single(db.Select<AquaflexLoggerProfile>(q => q.Serial == "95901"));
                Assert.Single(db.Select<ChartProfile>());
            }
            AppRunner.Do("answer No");
        }
    }
}
