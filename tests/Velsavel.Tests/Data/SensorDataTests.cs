/*
 * Tests the sensor data layer, using a new SQLite file for each test that needs one. It covers
 * storing and listing records, deleting a profile, reading a CSV export back with the import,
 * one-way sync between two databases, chart models, the Aquaflex moisture curve and unit
 * conversion. Shared helpers build three hourly Aquaflex records from a fixed start, save a named
 * profile, and compare record lists by timestamp and two rounded values. Tests that switch the
 * current culture put the old one back themselves.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Velsavel.Data;
using Velsavel.Data.Database;
using Velsavel.Data.Enumerations;
using Velsavel.Data.Formatting;
using Velsavel.Data.Sync;
using Velsavel.Data.SQLiteNet;
using Velsavel.Data.Types;
using Xunit;

namespace Velsavel.Tests.Data
{
    public class SensorDataTests
    {
        /// <summary>
        /// Fixed UTC start of the test records; the listing windows reach one day either side of
        /// it, so all the hourly records fall inside.
        /// </summary>
        static readonly DateTime Start = new DateTime(2024, 3, 1, 6, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Each call makes a new database file with a random name in the temp folder, so tests do
        /// not share stored rows. The CyvevoDatabase instance is not kept; it is built only for
        /// what its constructor does to the manager's file.
        /// </summary>
        static SQLiteDbManager NewDatabase()
        {
            SQLiteInit.Init();
            var manager = new SQLiteDbManager(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".db3"));
            new CyvevoDatabase(manager, doCheck: true);
            return manager;
        }

        // level - corner stays 1.0, so the listing's LmC average gives each record its own moisture
        static List<ISensorData> AquaflexRecords()
        {
            // Three records an hour apart: i = 0 gives corner 14.2, level 15.2 and temperature
            // 12.5, and each later record adds 1 to all three, with moisture worked out from that
            // record's level and corner.
            return Enumerable.Range(0, 3).Select(i => (ISensorData)new AquaflexData
            {
                DataDateTimeUtc = Start.AddHours(i),
                Corner = 14.2 + i,
                Level = 15.2 + i,
                Temperature = 12.5 + i,
                Moisture = AquaflexData.CalculateMoisture(15.2 + i, 14.2 + i),
            }).ToList();
        }

        static SensorProfile SaveProfile(IVelsavelDbConnection con, string uid, Type dataType)
        {
            var profile = new SensorProfile { Uid = uid, Name = "Paddock " + uid, DataType = dataType.FullName, Created = DateTime.Now };
            con.Save(profile);
            return profile;
        }

        static void AssertSameRecords(IEnumerable<ISensorData> expected, IEnumerable<ISensorData> actual)
        {
            Assert.Equal(expected.Select(d => d.Timestamp), actual.Select(d => d.Timestamp));
            // Besides the timestamps, compares the second and third values from ToDataValues
            // written with two decimals, so tiny floating differences after storing or a CSV round
            // trip do not fail the test.
            Assert.Equal(expected.Select(d => string.Join(" ", d.ToDataValues().Skip(1).Take(2).Select(v => v.ToString("F2")))),
                actual.Select(d => string.Join(" ", d.ToDataValues().Skip(1).Take(2).Select(v => v.ToString("F2")))));
        }

        [Fact]
        public void SensorRecordsAreInsertedAndListed()
        {
            using (var con = NewDatabase().OpenConnection())
            {
                var profile = SaveProfile(con, "AF100101", typeof(AquaflexData));
                var records = AquaflexRecords();
                Assert.Contains("Temperature:12.5", records[0].ToString()); // not stored yet, so with no SensorId

                con.InsertSensorData(profile, records);
                con.InsertSensorData(profile, records); // a second download of the same records adds none

                var listed = con.ListSensorRecords(profile, Start.AddDays(-1), Start.AddDays(1));
                AssertSameRecords(records, listed);
                // After being stored and read back, level minus corner must still be 1.0 to six
                // places, e.g. 17.2 - 16.2 for the third record.
                Assert.All(listed.Cast<AquaflexData>(), d => Assert.Equal(d.Level - 1.0, d.Corner, 6));
                // The profile object passed to InsertSensorData must now carry the newest inserted
                // timestamp, which belongs to the third record, two hours after the start.
                Assert.Equal(Start.AddHours(2), profile.LatestDataTimeStamp);
            }
        }

        [Fact]
        public void DeletingASensorKeepsTheRecordsOfTheOthers()
        {
            using (var con = NewDatabase().OpenConnection())
            {
                var kept = SaveProfile(con, "AF100101", typeof(AquaflexData));
                var deleted = SaveProfile(con, "AF100102", typeof(AquaflexData));
                con.InsertSensorData(kept, AquaflexRecords());
                con.InsertSensorData(deleted, AquaflexRecords());
                deleted.ConfigId = con.Select<AquaflexData>().First().Id; // a settings row whose id is also one of kept's records
                con.Save(deleted);

                con.DeleteSensorProfile(deleted);

                // Six records were stored. Three left in all, with all three still listed for
                // kept, means only the deleted profile's records went, including none of kept's,
                // even the one whose id matches the ConfigId.
                Assert.Equal(3, con.ListSensorRecords(kept, Start.AddDays(-1), Start.AddDays(1)).Count);
                Assert.Equal(3, con.Select<AquaflexData>().Count);
                Assert.Equal("AF100101", con.Select<SensorProfile>().Single().Uid);
            }
        }

        // a phone whose numbers are written with a decimal comma
        internal static CultureInfo DecimalComma()
        {
            var culture = (CultureInfo)CultureInfo.InvariantCulture.Clone();
            culture.NumberFormat.NumberDecimalSeparator = ",";
            culture.NumberFormat.NumberGroupSeparator = ".";
            return culture;
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void CsvExportIsReadBackByCsvImport(bool decimalComma)
        {
            // The current culture is saved first and set back after the import. Export and import
            // run under the chosen culture, while the assertions and later tests run under the
            // original one.
            var culture = CultureInfo.CurrentCulture;
            if (decimalComma)
                CultureInfo.CurrentCulture = DecimalComma();
            var profile = new SensorProfile { Uid = "AF100101", Name = "Paddock", DataType = typeof(AquaflexData).FullName };
            var records = AquaflexRecords();
            var stream = new MemoryStream();
            new CSVExport(profile, records, "Farm").WriteContents(stream);

            var imported = new CSVImport().GetSensorsData(stream);
            CultureInfo.CurrentCulture = culture;

            var sensor = imported.Keys.Single();
            Assert.Equal("AF100101", sensor.Uid);
            Assert.Equal(typeof(AquaflexData).FullName, sensor.DataType);
            AssertSameRecords(records, imported[sensor]);
        }

        /// <summary>
        /// A sync device whose other side is a second database. DoSync copies that database one way
        /// into the destination over the same two-day window as the listing, then returns every
        /// profile now in the destination.
        /// </summary>
        class DatabaseSyncDevice : SyncDevice
        {
            readonly IDbManager source;

            public DatabaseSyncDevice(IDbManager source)
            {
                this.source = source;
                Uuid = "device-1";
                Name = "Device";
            }

            protected override List<SensorProfile> DoSync(IDbManager dbManager, CancellationToken cancelToken)
            {
                SyncDeviceDatabase(dbManager, source, new SyncSetting { Mode = SyncSetting.SyncMode.OneWay }, Start.AddDays(-1), Start.AddDays(1), cancelToken);
                using (var con = dbManager.OpenConnection())
                    return con.Select<SensorProfile>();
            }
        }

        [Fact]
        public void SyncDeviceCopiesTheSourceRecordsToTheDestination()
        {
            var source = NewDatabase();
            var destination = NewDatabase();
            var records = Enumerable.Range(0, 3).Select(i => (ISensorData)new TemperatureData { DataDateTimeUtc = Start.AddHours(i), Value = 10.25 + i }).ToList();
            using (var con = source.OpenConnection())
            {
                var profile = SaveProfile(con, "TP200101", typeof(TemperatureData));
                profile.Modified = DateTime.Now;
                con.Save(profile);
                con.InsertSensorData(profile, records);
            }

            // Result waits for the sync task and gives its list of profiles, in which the copy is
            // found by uid.
            var synced = new DatabaseSyncDevice(source).StartSync(destination, CancellationToken.None).Result;

            var copy = synced.Single(p => p.Uid == "TP200101");
            Assert.Equal("Paddock TP200101", copy.Name);
            using (var con = destination.OpenConnection())
            {
                var listed = con.ListSensorRecords(copy, Start.AddDays(-1), Start.AddDays(1));
                Assert.Equal(records.Select(r => r.Timestamp), listed.Select(r => r.Timestamp));
                // The copied values must be exactly 10.25, 11.25 and 12.25, as built from 10.25 +
                // i above.
                Assert.Equal(new[] { 10.25, 11.25, 12.25 }, listed.Cast<TemperatureData>().Select(r => r.Value));
            }
        }

        [Fact]
        public void WebChartModelShowsTheRecordsOfASensorProfile()
        {
            var profile = new SensorProfile { Uid = "1770011", Name = "Paddock 1", DataType = typeof(AquaflexData).FullName };
            // Made straight from the record list and the profile, with no database. Two series of
            // three points are expected, the second starting at the first record's temperature of
            // 12.5.
            var model = AquaflexRecords().MakeChartModel(profile);

            Assert.Equal("Aquaflex", model.Type);
            Assert.Equal(new[] { 3, 3 }, model.Sensors.Select(q => q.Data.Count));
            Assert.Equal(12.5, model.Sensors[1].Data[0].value);
        }

        [Fact]
        public void WebChartModelOfAChartProfileShowsItsSensorsAndStaticLines()
        {
            using (var con = NewDatabase().OpenConnection())
            {
                var aquaflex = SaveProfile(con, "1770011", typeof(AquaflexData));
                var voltage = SaveProfile(con, "1770019", typeof(VoltageData));
                con.InsertSensorData(aquaflex, AquaflexRecords());
                // Two voltage readings, 3.6 at the start and 3.5 an hour later; the model's third
                // series must hold both, with 3.5 as its second point.
                con.InsertSensorData(voltage, new List<ISensorData> { new VoltageData { DataDateTimeUtc = Start, Value = 3.6 }, new VoltageData { DataDateTimeUtc = Start.AddHours(1), Value = 3.5 } });
                var chart = new ChartProfile { Name = "Paddock" };
                // Each trace picks one value series of a profile by uid and data index; indices 0
                // and 1 of the Aquaflex profile come out as the % and °C series expected below.
                chart.AddSensorTrace(new ChartProfileTrace { Uid = aquaflex.Uid, DataIndex = 0 });
                chart.AddSensorTrace(new ChartProfileTrace { Uid = aquaflex.Uid, DataIndex = 1 });
                chart.AddSensorTrace(new ChartProfileTrace { Uid = voltage.Uid, DataIndex = 0 });
                chart.AddStaticTrace(new ChartProfileStaticTrace { Name = "Refill", YValue = 20, Colour = "FF8050" });

                var model = con.MakeChartModel(chart);

                // Series names are the profile name plus a unit, followed here by the point count;
                // the voltage trace is expected as Voltage(V) rather than its profile name.
                Assert.Equal(new[] { "Paddock 1770011 % 3", "Paddock 1770011 °C 3", "Voltage(V) 2" }, model.Sensors.Select(q => q.Name + " " + q.Data.Count));
                Assert.Equal(12.5, model.Sensors[1].Data[0].value);
                Assert.Equal(3.5, model.Sensors[2].Data[1].value);
                Assert.Equal("Refill 20 FF8050", string.Join(";", model.StaticLines.Select(q => q.Name + " " + q.Value + " " + q.Colour)));
            }
        }

        /// <summary>
        /// The same level and corner give 13.52 on the sandy curve and 17.21 on the clay curve,
        /// while readings of 4.0 and 3.0 give 0 on the sandy curve; results are compared to two
        /// decimals.
        /// </summary>
        [Theory]
        [InlineData(AquaflexSoilType.Sandy, 15.2, 14.2, 13.52)]
        [InlineData(AquaflexSoilType.Clay, 15.2, 14.2, 17.21)]
        [InlineData(AquaflexSoilType.Sandy, 4.0, 3.0, 0.0)]
        public void AquaflexMoistureFollowsTheSoilTypeCurve(AquaflexSoilType soil, double level, double corner, double moisture)
        {
            Assert.Equal(moisture, AquaflexData.CalculateMoisture(level, corner, soil), 2);
        }

        /// <summary>
        /// Worked cases: 0.0254 m of rain is 25.4 mm or 1.0 inch, and 20 °C stays 20 or becomes 68
        /// °F (20 × 9 / 5 + 32); results are compared to three decimals.
        /// </summary>
        [Theory]
        [InlineData("mm", "°C", 0.0254, 20.0, 25.4, 20.0)]
        [InlineData("inches", "°F", 0.0254, 20.0, 1.0, 68.0)]
        public void UnitConvertersFollowTheChosenUnits(string rainUnit, string tempUnit, double metres, double celsius, double rain, double temp)
        {
            var converters = new ValueUnitConverters { RainfallUnit = rainUnit, TemperatureUnit = tempUnit };
            Assert.Equal(rain, converters.RainfallConvert(metres), 3);
            Assert.Equal(temp, converters.TemperatureConvert(celsius), 3);
        }
    }
}
