/*
 * Checks the Settings page. The unit pickers store the choice both in the app database and in the
 * live settings that the charts use. Clear all, once confirmed, empties the sensor, chart and
 * record tables, and the chart page then shows its empty message.
 */
using Velsavel.Data;
using Velsavel.Data.Types;
using Velsavel.Products.AquaflexApp;
using Xunit;

namespace Velsavel.Tests.App
{
    [Collection("App")]
    public class SettingsTests
    {
        [Fact]
        public void UnitPickerChangesAndStoresAquaflexAppSettings()
        {
            AppRunner.Start();
            ChartsTests.AddChart();

            AppRunner.Tap("image: Settings");
            AppRunner.Tap("picker: Celsius", "pick", "Fahrenheit");
            AppRunner.Tap("picker: Millimeters", "pick", "Inches");

            // A fresh settings object reads the values back from the database, so this check does
            // not rest on the in-memory copy.
            var stored = new AquaflexAppSettings(VelsavelApp.Current.OpenDbConnection);
            Assert.Equal("°F", stored.TemperatureUnits);
            Assert.Equal("inches", stored.RainfallUnits);
            Assert.Equal("°F", VelsavelApp.Settings.TemperatureUnits);
            AppRunner.Tap("image: Charts");
            var chart = AppRunner.WaitForText("Paddock Temperature: 72 points");
            Assert.Contains("axis Right Temperature °F", chart);
            // The chart's last temperature, 33 °C, shows as 33 × 9/5 + 32 = 91.4 °F.
            Assert.Contains("= 91.4", chart); // 33 °C
        }

        [Fact]
        public void ClearAllEmptiesTheDataTablesAfterItsConfirmation()
        {
            AppRunner.Start();
            ChartsTests.AddChart();

            AppRunner.Tap("image: Settings");
            Assert.Contains("Clear all data:", AppRunner.Tap("button: Clear"));
            AppRunner.Do("answer Clear");

            using (var db = VelsavelApp.Current.OpenDbConnection())
            {
                Assert.Empty(db.Select<SensorProfile>());
                Assert.Empty(db.Select<ChartProfile>());
                Assert.Empty(db.Select<AquaflexData>());
            }
            Assert.Contains("There is no sensor data to chart yet.", AppRunner.Tap("image: Charts"));
        }
    }
}
