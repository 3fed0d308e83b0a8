/*
 * Builds chart data for the app tests and drives the chart pages. AddChart writes a sensor, its 72
 * hourly records and a two-trace chart straight into the app database, then sends the app a
 * message about the new chart. The tests then open that chart from the list through the text
 * screen. The records start at local midnight three days back, so the expected dates and the last
 * value are worked out from FirstDay rather than fixed. Each test first calls AppRunner.Start,
 * which gives it a fresh phone and database.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Velsavel.Data;
using Velsavel.Data.Types;
using Velsavel.Products.AquaflexApp;
using Velsavel.Products.AquaflexApp.Mobile;
using Velsavel.Stubs;
using Xamarin.Forms;
using Xunit;

namespace Velsavel.Tests.App
{
    [Collection("App")]
    public class ChartsTests
    {
        // Local midnight three days ago: the records lie at half past each hour of three days
        static readonly DateTime FirstDay = DateTime.Today.AddDays(-3);

        /// <summary>
        /// Puts a sensor with 72 hourly records and its chart into the app's database, as a download does, and tells the app
        /// </summary>
        public static ChartProfile AddChart()
        {
            var sensor = new SensorProfile { Uid = "AF100101", Name = "Paddock", DataType = typeof(AquaflexData).FullName, Created = DateTime.Now };
            var chart = new ChartProfile { Name = "Paddock chart", Created = DateTime.Now };
            // Record i lies at FirstDay plus 30 + 60·i minutes. The last one, i = 71, falls 71 h
            // 30 min in, which is 23:30 on FirstDay + 2 days, and its Temperature is 10 + 71 % 24
            // = 33.
            var records = Enumerable.Range(0, 72).Select(i => (ISensorData)new AquaflexData
            {
                // SpecifyKind marks the local clock time as UTC without shifting it.
                DataDateTimeUtc = DateTime.SpecifyKind(FirstDay.AddMinutes(30 + 60 * i), DateTimeKind.Utc), Corner = 14.2, Level = 15.2, Temperature = 10 + i % 24,
                Moisture = AquaflexData.CalculateMoisture(15.2, 14.2),
            });
            using (var con = VelsavelApp.Current.OpenDbConnection())
            {
                con.Save(sensor);
                con.InsertSensorData(sensor, records);
                // The profile is saved a second time so that what InsertSensorData changed on it,
                // such as its latest record time, is stored too.
                con.Save(sensor);
                // Data indexes 0 and 1 give the chart the sensor's moisture and temperature
                // series, which the list test expects by those names.
                chart.AddSensorTrace(new ChartProfileTrace { Id = sensor.Id, Uid = sensor.Uid, DataIndex = 0 });
                chart.AddSensorTrace(new ChartProfileTrace { Id = sensor.Id, Uid = sensor.Uid, DataIndex = 1 });
                con.Save(chart);
            }
            AppMessaging.Send(AppMessaging.ChartProfileAdded, chart);
            return chart;
        }

        /// <summary>
        /// Touches the numbered line holding the text or, if that line has no number, the nearest numbered line above it
        /// </summary>
        public static string TapAt(string text)
        {
            var lines = TextScreen.Render().Split('\n').ToList();
            var at = lines.FindIndex(q => q.Contains(text));
            Assert.True(at >= 0, "no \"" + text + "\" on the screen");
            // Walks up from the first line holding the text to the nearest line that starts with a
            // bracketed number, such as "[3]", and taps that number.
            while (!Regex.IsMatch(lines[at], @"^\s*\[\d+\]"))
                at--;
            return AppRunner.Do("tap " + Regex.Match(lines[at], @"\[(\d+)\]").Groups[1].Value);
        }

        [Fact]
        public void ChartListShowsTheSeriesOfAChartProfileFromItsRecords()
        {
            AppRunner.Start();
            AddChart();

            AppRunner.Tap("image: List");
            TapAt("Paddock chart");
            // Waiting until the temperature series has all 72 points lets the chart finish loading
            // before the screen is checked.
            var screen = AppRunner.WaitForText("Paddock Temperature: 72 points");

            Assert.Contains("plot: Paddock chart", screen);
            Assert.Contains("series Paddock Moisture: 72 points", screen);
            // The last point is record 71, at 23:30 on FirstDay + 2 days, with 10 + 23 = 33
            // degrees.
            Assert.Contains("Temperature: 72 points, last " + FirstDay.AddDays(2).ToString("yyyy-MM-dd") + " 23:30 = 33", screen);
        }

        [Fact]
        public void FileExportHoldsTheRecordsOfTheChosenDays()
        {
            AppRunner.Start();
            AddChart();
            AppRunner.Tap("image: List");
            TapAt("Paddock chart");
            AppRunner.WaitForText("Paddock Moisture: 72 points");

            var share = AppRunner.Tap("image: Share");
            var dates = Regex.Matches(share, @"\[(\d+)\] date:").Cast<Match>().Select(m => m.Groups[1].Value).ToList();
            // Both date fields get the middle day, FirstDay + 1. The export should then hold only
            // that day's 24 hourly records, i = 24 to 47.
            var day = FirstDay.AddDays(1).ToString("yyyy-MM-dd");
            AppRunner.Do("date " + dates[0] + " " + day);
            AppRunner.Do("date " + dates[1] + " " + day);
            TapAt("Export CSV");

            // The export file is named after the chart and sits in the Aquaflex folder under the
            // phone's sdcard.
            var file = Path.Combine(Phone.Root, "sdcard", "Aquaflex", "Paddock chart.csv");
            AppRunner.WaitFor(() => TextScreen.Messages.Contains("Exported to " + file));
            // The first two lines are skipped. Each of the 24 lines left must start with the
            // chosen day written as dd/MM/yyyy.
            var rows = File.ReadAllLines(file).Skip(2).ToList();
            Assert.Equal(24, rows.Count);
            Assert.All(rows, q => Assert.Matches("^" + FirstDay.AddDays(1).ToString("dd/MM/yyyy") + " ", q));
        }
    }
}
