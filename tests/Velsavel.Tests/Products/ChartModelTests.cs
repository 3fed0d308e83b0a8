/*
 * Checks that a chart model built from a chart profile, saved in a fresh temporary SQLite
 * database, plots the stored sensor records, and that a chart profile keeps only one trace per
 * sensor value and one static trace per name. The first test saves a sensor with three hourly
 * records and a two-trace chart. It then fills the model the way its comment describes, waits for
 * the background load and compares the plotted points with the records.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Velsavel.Data;
using Velsavel.Data.SQLiteNet;
using Velsavel.Data.Types;
using Velsavel.Products.AquaflexApp;
using Velsavel.Products.AquaflexApp.Database;
using Velsavel.Products.AquaflexApp.Models;
using Xunit;

namespace Velsavel.Tests.Products
{
    public class ChartModelTests
    {
        [Fact]
        public void ChartModelShowsTheRecordsOfTheChartProfile()
        {
            SQLiteInit.Init();
            // The database file gets a random name in the temp folder, so each run starts empty.
            // The constructor's check is turned off and CheckDatabaseAsync is waited on instead,
            // so the check has finished before anything is saved.
            var database = new MobileDatabase(new SQLiteDbManager(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".db3")), doCheck: false);
            database.CheckDatabaseAsync().Wait();
            // VelsavelApp.Init registers this database, which is the one that
            // VelsavelApp.Current.OpenDbConnection opens below.
            VelsavelApp.Init("", database);

            var start = new DateTime(2024, 3, 1, 6, 0, 0, DateTimeKind.Utc);
            // Record i is i hours after start, with corner 14.2+i, level 15.2+i and temperature
            // 12.5+i. For example, record 2 is at 08:00 UTC with corner 16.2, level 17.2 and
            // temperature 14.5, and its moisture is computed from that level and corner.
            var records = Enumerable.Range(0, 3).Select(i => new AquaflexData
            {
                DataDateTimeUtc = start.AddHours(i), Corner = 14.2 + i, Level = 15.2 + i, Temperature = 12.5 + i,
                Moisture = AquaflexData.CalculateMoisture(15.2 + i, 14.2 + i),
            }).ToList();
            var sensor = new SensorProfile { Uid = "AF100101", Name = "Paddock", DataType = typeof(AquaflexData).FullName, Created = DateTime.Now };
            var chart = new ChartProfile { Name = "Paddock chart", Created = DateTime.Now };
            using (var con = VelsavelApp.Current.OpenDbConnection())
            {
                con.Save(sensor);
                con.InsertSensorData(sensor, records.Cast<ISensorData>());
                con.Save(sensor);
                // The traces take sensor.Id after both saves. DataIndex selects which value a
                // trace plots, and the assertions below expect index 0 to give moisture and index
                // 1 temperature.
                chart.AddSensorTrace(new ChartProfileTrace { Id = sensor.Id, Uid = sensor.Uid, DataIndex = 0, Colour = "Blue" });
                chart.AddSensorTrace(new ChartProfileTrace { Id = sensor.Id, Uid = sensor.Uid, DataIndex = 1, Colour = "Red" });
                con.Save(chart);
            }

            // as the Charts page loads a chart profile into its model
            var model = new ChartModel { Profile = chart };
            // The X range runs from a week before the first record to the third record's time, so
            // all three records fall inside it.
            model.SetXAxisRange(start.AddDays(-7), start.AddHours(2));
            model.AddSensors(chart.GetSensorTraces().Select(t => new SensorChartTrace(t, sensor)));
            // Sorting by DataIndex makes series[0] the moisture trace and series[1] the
            // temperature trace. The cast to DataPointSeries exposes Points.
            var series = model.GetSensorSeries().OrderBy(s => s.ChartTrace.DataIndex).Select(s => (OxyPlot.Series.DataPointSeries)s.GetSeries()).ToList();
            Assert.Equal(2, series.Count);
            // Polls up to 100 times at 100 ms, about ten seconds in all, until every series holds
            // at least as many points as there are records.
            for (int i = 0; i < 100 && series.Any(s => s.Points.Count < records.Count); i++)
                Thread.Sleep(100); // the model loads its data on a background task
            Assert.Equal(records.Select(r => r.Moisture), series[0].Points.Select(p => p.Y));
            Assert.Equal(records.Select(r => r.Temperature), series[1].Points.Select(p => p.Y));
            // X values are OLE Automation dates. Both sides are rounded to four decimals of a day,
            // about 8.6 seconds, so tiny floating point differences in the conversion don't fail
            // the comparison.
            Assert.Equal(records.Select(r => Math.Round(r.DataDateTimeUtc.ToOADate(), 4)), series[0].Points.Select(p => Math.Round(p.X, 4)));
        }
    
        [Fact]
        public void ChartProfileKeepsOneTracePerSensorValue()
        {
            var chart = new ChartProfile();
            chart.AddSensorTrace(new ChartProfileTrace { Id = 1, Uid = "A", DataIndex = 0, Colour = "Blue" });
            chart.AddSensorTrace(new ChartProfileTrace { Id = 1, Uid = "A", DataIndex = 1, Colour = "Red" });
            chart.AddSensorTrace(new ChartProfileTrace { Id = 1, Uid = "A", DataIndex = 0, Colour = "Green" });
            chart.AddStaticTrace(new ChartProfileStaticTrace { Name = "Refill", YValue = 20, Colour = "Red" });
            chart.AddStaticTrace(new ChartProfileStaticTrace { Name = "Refill", YValue = 25, Colour = "Red" });

            // Adding DataIndex 0 again replaces the Blue trace with Green instead of adding a
            // third trace, and index 0 stays first.
            Assert.Equal(new[] { "0 Green", "1 Red" }, chart.GetSensorTraces().Select(t => t.DataIndex + " " + t.Colour));
            // Both static traces are named Refill, so only one remains, and it carries the later
            // value, 25.
            Assert.Equal(25, chart.GetStaticTraces().Single().YValue);
        }
    }
}
