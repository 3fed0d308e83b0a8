/*
 * Runs the upload from the Settings page against a local web API server, then checks what the
 * server stored and what the app remembers. The server starts with one user and writes each
 * request it receives as a JSON file into a temporary store. The app is pointed at the server
 * through VELSAVEL_WEBAPI_URL, and the variable's earlier value is put back in the finally block.
 * Sensor data and charts are written straight into the database. The test then logs in, turns off
 * the Orchard sensor and chart, uploads, and reads both the stored files and the uploader items.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Velsavel.Data;
using Velsavel.Data.Types;
using Velsavel.Products.AquaflexApp;
using Velsavel.Stubs.WebApi;
using Xunit;

namespace Velsavel.Tests.App
{
    [Collection("App")]
    public class UploadTests
    {
        [Fact]
        public void SettingsUploadSendsTheChosenSensorInBatchesAndTheChosenChart()
        {
            var store = Path.Combine(Path.GetTempPath(), "velsavel-store-" + Path.GetRandomFileName());
            var url = Environment.GetEnvironmentVariable("VELSAVEL_WEBAPI_URL");
            // Port 0, and a single user, grower, whose password is aquaflex. The store folder
            // receives the files that are sent.
            using (var server = WebApiServer.Start(0, new Dictionary<string, string> { { "grower", "aquaflex" } }, store, null))
            {
                Environment.SetEnvironmentVariable("VELSAVEL_WEBAPI_URL", server.BaseUrl + "/");
                try
                {
                    AppRunner.Start();
                    var start = new DateTime(2024, 3, 1, 6, 0, 0, DateTimeKind.Utc);
                    var paddock = new SensorProfile { Uid = "AF100101", Name = "Paddock", DataType = typeof(AquaflexData).FullName, Created = DateTime.Now };
                    var orchard = new SensorProfile { Uid = "TP200101", Name = "Orchard", DataType = typeof(TemperatureData).FullName, Created = DateTime.Now };
                    using (var con = VelsavelApp.Current.OpenDbConnection())
                    {
                        con.Save(paddock);
                        // 1200 hourly Paddock records, enough for the 500-record batches to come
                        // out as 500, 500 and 200.
                        con.InsertSensorData(paddock, Enumerable.Range(0, 1200).Select(i => (ISensorData)new AquaflexData
                        {
                            DataDateTimeUtc = start.AddHours(i), Corner = 14.2, Level = 15.2 + i % 10 * 0.1, Temperature = 12.5,
                            Moisture = AquaflexData.CalculateMoisture(15.2 + i % 10 * 0.1, 14.2),
                        }));
                        con.Save(orchard);
                        con.InsertSensorData(orchard, Enumerable.Range(0, 10).Select(i => (ISensorData)new TemperatureData { DataDateTimeUtc = start.AddHours(i), Value = 11 + i }));
                        var chart = new ChartProfile { Name = "Paddock chart", Created = DateTime.Now };
                        chart.AddSensorTrace(new ChartProfileTrace { Id = paddock.Id, Uid = paddock.Uid, DataIndex = 0, Colour = "Blue" });
                        // Besides the sensor trace, the Paddock chart gets a static Refill line.
                        chart.AddStaticTrace(new ChartProfileStaticTrace { Name = "Refill", YValue = 20, Colour = "Red" });
                        con.Save(chart);
                        con.Save(new ChartProfile { Name = "Orchard chart", Created = DateTime.Now });
                    }

                    AppRunner.Tap("image: Settings");
                    AppRunner.Tap("button: Upload");
                    // A wrong password must show the login error first. After that, the password
                    // entry shows as *****, and that text is how it is found for the correct
                    // password.
                    AppRunner.Tap("entry: (User Name)", "text", "grower");
                    AppRunner.Tap("entry: (Password)", "text", "wrong");
                    AppRunner.Tap("button: Login");
                    Assert.Contains("Login Error. Invalid UserName or Password", AppRunner.WaitForText("Login Error"));
                    AppRunner.Tap("entry: *****", "text", "aquaflex");
                    AppRunner.Tap("button: Login");
                    AppRunner.WaitForText("button: Upload to the Cloud");
                    // choose the Paddock sensor and chart: switch the Orchard ones off
                    ToggleSwitchBelow("label: Orchard chart");
                    ToggleSwitchBelow("label: Orchard");
                    AppRunner.Tap("button: Upload to the Cloud");
                    AppRunner.WaitForText("Upload Complete", 60);
                    // The closing message names the date of the last record, start + 1199 hours,
                    // in local time.
                    Assert.Contains("From " + start.AddHours(1199).ToLocalTime().ToString("yyyy-MM-dd"), AppRunner.Do("answer OK"));

                    // The files are sorted by name and each one is parsed as one sent batch. Every
                    // batch must be for the Paddock sensor.
                    var sent = Directory.GetFiles(store, "*-senddata-*.json").OrderBy(f => f).Select(f => JsonDocument.Parse(File.ReadAllText(f)).RootElement).ToList();
                    Assert.All(sent, e => Assert.Equal("AF100101", e.GetProperty("Uid").GetString()));
                    Assert.Equal(new[] { 500, 500, 200 }, sent.Select(e => e.GetProperty("Data").GetArrayLength()));
                    // The first value of each sent row is the record time. Taken together, the
                    // batches must hold all 1200 times in order.
                    Assert.Equal(Enumerable.Range(0, 1200).Select(i => (double)start.AddHours(i).ToSensorDataTimestampUtc()),
                        sent.SelectMany(e => e.GetProperty("Data").EnumerateArray().Select(r => r[0].GetDouble())));
                    var chartSent = JsonDocument.Parse(File.ReadAllText(Directory.GetFiles(store, "*-sendchart-*.json").Single())).RootElement;
                    Assert.Equal("Paddock chart", chartSent.GetProperty("Title").GetString());
                    // The chart's Blue trace colour is sent as "#0000FF".
                    Assert.Equal("#0000FF", chartSent.GetProperty("SensorSeries")[0].GetProperty("Colour").GetString());

                    using (var con = VelsavelApp.Current.OpenDbConnection())
                    {
                        // The uploader keeps each choice. The Paddock sensor stays on with its
                        // latest sent time and Orchard is off. Items with UploaderProfileId 2 hold
                        // the chart choices, keyed by chart name.
                        var items = con.Select<UploaderProfileItem>();
                        var item = items.Single(q => q.SensorProfileId == paddock.Id);
                        Assert.True(item.Enabled);
                        Assert.Equal(start.AddHours(1199).ToSensorDataTimestampUtc(), item.LatestTimestamp);
                        Assert.False(items.Single(q => q.SensorProfileId == orchard.Id).Enabled);
                        Assert.True(items.Single(q => q.UploaderProfileId == 2 && q.PortableUid == "Paddock chart").Enabled);
                        Assert.False(items.Single(q => q.UploaderProfileId == 2 && q.PortableUid == "Orchard chart").Enabled);
                    }
                }
                finally
                {
                    Environment.SetEnvironmentVariable("VELSAVEL_WEBAPI_URL", url);
                }
            }
        }

        /// <summary>
        /// Finds the line that equals the label once trimmed, then toggles the first switch line at
        /// or below it.
        /// </summary>
        static void ToggleSwitchBelow(string label)
        {
            var lines = Xamarin.Forms.TextScreen.Render().Split('\n').ToList();
            var at = lines.FindIndex(q => q.Trim() == label);
            Assert.True(at >= 0, label);
            var line = lines.Skip(at).First(q => q.Contains("switch:"));
            AppRunner.Do("toggle " + System.Text.RegularExpressions.Regex.Match(line, @"\[(\d+)\]").Groups[1].Value);
        }
    }
}
