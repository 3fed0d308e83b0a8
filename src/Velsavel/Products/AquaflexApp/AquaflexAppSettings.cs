/*
 * Keeps the app's settings as name/value rows in the AppSettingRow table. The AquaflexAppSettings
 * constructor starts from the ValueUnitConverters defaults and overrides each unit that has a
 * stored row of the same name; SaveSettings writes every setting back and can raise
 * SettingsChanged. GetValueUnitConverters turns the chosen units into a converter set. Each
 * database access opens its own connection through the supplied factory and disposes it
 * afterwards.
 */
using System;
using System.Linq;
using Velsavel.Data;

namespace Velsavel.Products.AquaflexApp
{
    /// <summary>
    /// A named setting of the app, stored in the app's database
    /// </summary>
    public class AppSettingRow
    {
        [SQLite.PrimaryKey, SQLite.AutoIncrement]
        public int Id { get; set; }

        [SQLite.Indexed]
        public string Name { get; set; }

        public string Value { get; set; }
    }

    /// <summary>
    /// The app's settings, kept in the AppSettingRow table
    /// </summary>
    public class AquaflexAppSettings
    {
        readonly Func<IVelsavelDbConnection> openDbConnection;

        public event EventHandler SettingsChanged;

        public bool AllowAutoConnect { get; set; }
        public string AquaflexSoilUnits { get; set; }
        public string RainfallUnits { get; set; }
        public string TemperatureUnits { get; set; }

        public AquaflexAppSettings(Func<IVelsavelDbConnection> openDbConnection)
        {
            this.openDbConnection = openDbConnection;
            var defaults = new ValueUnitConverters();
            AquaflexSoilUnits = defaults.MoistureUnit;
            RainfallUnits = defaults.RainfallUnit;
            TemperatureUnits = defaults.TemperatureUnit;

            using (var db = openDbConnection())
            {
                // ToDictionary throws on a duplicate Name, so the table must hold at most one row
                // per setting, which SaveSetting keeps by updating an existing row.
                var rows = db.Select<AppSettingRow>().ToDictionary(q => q.Name, q => q.Value);
                string value;
                // Only the exact text of bool.TrueString, as bool.ToString writes it on save,
                // turns the flag on; any other stored value leaves it false.
                if (rows.TryGetValue("AllowAutoConnect", out value)) AllowAutoConnect = value == bool.TrueString;
                if (rows.TryGetValue("AquaflexSoilUnits", out value)) AquaflexSoilUnits = value;
                if (rows.TryGetValue("RainfallUnits", out value)) RainfallUnits = value;
                if (rows.TryGetValue("TemperatureUnits", out value)) TemperatureUnits = value;
            }
        }

        /// <summary>
        /// The unit converters for the chosen units
        /// </summary>
        public ValueUnitConverters GetValueUnitConverters()
        {
            return new ValueUnitConverters { MoistureUnit = AquaflexSoilUnits, TemperatureUnit = TemperatureUnits, RainfallUnit = RainfallUnits };
        }

        public void SaveSettings(bool notifyChanged)
        {
            using (var db = openDbConnection())
            {
                SaveSetting(db, "AllowAutoConnect", AllowAutoConnect.ToString());
                SaveSetting(db, "AquaflexSoilUnits", AquaflexSoilUnits);
                SaveSetting(db, "RainfallUnits", RainfallUnits);
                SaveSetting(db, "TemperatureUnits", TemperatureUnits);
            }

            // With notifyChanged false the rows are still written but no handler is called.
            if (notifyChanged && SettingsChanged != null)
            {
                SettingsChanged(this, EventArgs.Empty);
            }
        }

        static void SaveSetting(IVelsavelDbConnection db, string name, string value)
        {
            // Reuses the row with this name when one exists, else adds a new one.
            var row = db.Select<AppSettingRow>(q => q.Name == name).FirstOrDefault() ?? new AppSettingRow { Name = name };
            row.Value = value;
            db.Save(row);
        }
    }
}
