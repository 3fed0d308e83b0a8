/*
 * Holds the app's user settings: auto-connect, plus units for rainfall, temperature and soil
 * readings. It also holds collections of sensors and chart uploader profiles. Each setting's
 * setter hands SaveSettings to SetProperty as a callback. In this class SaveSettings does nothing;
 * it is virtual, so a derived class can supply storage. TestModel builds a filled instance with
 * fixed sample values.
 */
using System;
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using Velsavel.Data.Types;
using Velsavel.Data.Database;

namespace Velsavel.Products.AquaflexApp.Models
{
    public class SettingsModel : ModelBase
    {
        /// <summary>
        /// Being protected, this field lets a derived class load a value straight into it. Doing so
        /// skips SetProperty and with it the save callback.
        /// </summary>
        protected bool allowAutoConnect;
        public bool AllowAutoConnect
        {
            get { return allowAutoConnect; }
            // Every setting setter below passes the same SaveSettings callback, so each change
            // goes through one persistence path.
            set { SetProperty(ref allowAutoConnect, value, "AllowAutoConnect", async () => { await SaveSettings(); }); }
        }

        protected string rainfallUnits;
        public string RainfallUnits
        {
            get { return rainfallUnits; }
            set { SetProperty(ref rainfallUnits, value, "RainfallUnits", async () => { await SaveSettings(); }); }
        }
        protected string temperatureUnits;
        public string TemperatureUnits
        {
            get { return temperatureUnits; }
            set { SetProperty(ref temperatureUnits, value, "TemperatureUnits", async () => { await SaveSettings(); }); }
        }
        protected string aquaflexSoilUnits;
        public string AquaflexSoilUnits
        {
            get { return aquaflexSoilUnits; }
            set { SetProperty(ref aquaflexSoilUnits, value, "AquaflexSoilUnits", async () => { await SaveSettings(); }); }
        }



        public ObservableCollection<SensorModel> Sensors { get; set; }
        public ObservableCollection<ChartNUploadProfile> ChartUploaders { get; set; }

        /// <summary>
        /// Both collections are created here so callers can add to them at once. Their setters are
        /// public, so either can be replaced later.
        /// </summary>
        public SettingsModel()
            : base()
        {
            this.Sensors = new ObservableCollection<SensorModel>();
            this.ChartUploaders = new ObservableCollection<ChartNUploadProfile>();
        }

        /// <summary>
        /// In this class settings live only in memory. An override is the place to write them
        /// somewhere lasting.
        /// </summary>
        protected virtual async Task SaveSettings()
        {
        }
        // dummy data
        public static SettingsModel TestModel()
        {
            // Setting AllowAutoConnect in the initializer goes through the setter, so it hands the
            // save callback to SetProperty too. With the base SaveSettings that callback does
            // nothing.
            SettingsModel model = new SettingsModel() { AllowAutoConnect = true };
            model.Sensors.Add(new SensorModel() { Name = "Aquaflex sensor 1", Serial = "185799", SoilTemperature = 13.8, SoilVolumetric = 15.6, SoftwareVersion = "2.15" });
            // Sensors 2 to 10 share one serial number and the same readings; only the name
            // differs.
            model.Sensors.Add(new SensorModel() { Name = "Aquaflex sensor 2", Serial = "186719", SoilTemperature = 10.8, SoilVolumetric = 18.9, SoftwareVersion = "2.15" });
            model.Sensors.Add(new SensorModel() { Name = "Aquaflex sensor 3", Serial = "186719", SoilTemperature = 10.8, SoilVolumetric = 18.9, SoftwareVersion = "2.15" });
            model.Sensors.Add(new SensorModel() { Name = "Aquaflex sensor 4", Serial = "186719", SoilTemperature = 10.8, SoilVolumetric = 18.9, SoftwareVersion = "2.15" });
            model.Sensors.Add(new SensorModel() { Name = "Aquaflex sensor 5", Serial = "186719", SoilTemperature = 10.8, SoilVolumetric = 18.9, SoftwareVersion = "2.15" });
            model.Sensors.Add(new SensorModel() { Name = "Aquaflex sensor 6", Serial = "186719", SoilTemperature = 10.8, SoilVolumetric = 18.9, SoftwareVersion = "2.15" });
            model.Sensors.Add(new SensorModel() { Name = "Aquaflex sensor 7", Serial = "186719", SoilTemperature = 10.8, SoilVolumetric = 18.9, SoftwareVersion = "2.15" });
            model.Sensors.Add(new SensorModel() { Name = "Aquaflex sensor 8", Serial = "186719", SoilTemperature = 10.8, SoilVolumetric = 18.9, SoftwareVersion = "2.15" });
            model.Sensors.Add(new SensorModel() { Name = "Aquaflex sensor 9", Serial = "186719", SoilTemperature = 10.8, SoilVolumetric = 18.9, SoftwareVersion = "2.15" });
            model.Sensors.Add(new SensorModel() { Name = "Aquaflex sensor 10", Serial = "186719", SoilTemperature = 10.8, SoilVolumetric = 18.9, SoftwareVersion = "2.15" });
            return model;
        }
    }
}
