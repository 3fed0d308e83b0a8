/*
 * Backs a chart view with a bindable OxyPlot PlotModel, a name, static lines and an observable
 * list of SensorModel entries, all tied to a ChartProfile fixed at construction. LoadFromDatabase
 * clears Sensors, then looks up the SensorProfile for each trace of the profile over one
 * connection. OnSensorsAdded queries each sensor's records for the last fourteen days.
 * UpdateChartWithSensor finds the ChartSensorLineModel for a sensor, or makes one, and sets its
 * name from the sensor.
 */
using OxyPlot;
using Velsavel.Data.Types;
using Velsavel.Data;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;

namespace Velsavel.Products.AquaflexApp.Models
{
    public class ChartsModel : ModelBase
    {
        PlotModel plot;
        public PlotModel Plot
        {
            get { return plot; }
            set { plot = value; Notify("Plot"); }
        }

        string name;
        public string Name
        {
            get { return name; }
            set { name = value; Notify("Name"); }
        }

        ObservableCollection<ChartStaticLineModel> staticLines;
        public ObservableCollection<ChartStaticLineModel> StaticLines
        {
            get { return staticLines; }
            set { staticLines = value; Notify("StaticLines"); }
        }

        ObservableCollection<SensorModel> sensors;
        public ObservableCollection<SensorModel> Sensors
        {
            get { return sensors; }
            set
            {
                sensors = value;
                Notify("Sensors");
            }
        }

        /// <summary>
        /// UpdateChartWithSensor searches this list by SensorModel reference, since SensorModel
        /// does not override equality.
        /// </summary>
        List<ChartSensorLineModel> loadedSensorLines;

        ChartProfile chartprofile;

        public ChartProfile Profile { get { return chartprofile; } }

        public ChartsModel(ChartProfile Profile)
            : base()
        {
            loadedSensorLines = new List<ChartSensorLineModel>();

            sensors = new ObservableCollection<SensorModel>();
            // The handler is attached only to the collection made here; a collection later
            // assigned through the Sensors setter gets no handler.
            sensors.CollectionChanged += SensorListChanged;

            chartprofile = Profile;
        }

        public void LoadFromDatabase()
        {
            // Clear raises a Reset change, which SensorListChanged's switch does not match, so
            // nothing runs for it.
            this.Sensors.Clear();

            using (var db = VelsavelApp.Current.OpenDbConnection())
            {
                foreach (var trace in chartprofile.GetSensorTraces())
                {
                    // FirstOrDefault yields null when no SensorProfile has the trace's Id.
                    var sensor = db.Select<SensorProfile>(q => q.Id == trace.Id).FirstOrDefault();
                }
            }
        }

        public void SaveToDatabase()
        {

        }

        void SensorListChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    break;
            }
        }

        void OnSensorsAdded(IEnumerable<SensorModel> items)
        {
            using (var db = VelsavelApp.Current.OpenDbConnection())
            {
                // DateTime.Now is read twice, so the window is the fourteen days up to the moment
                // 'to' is read, give or take the time between the two reads.
                var from = DateTime.Now.AddDays(-14);
                var to = DateTime.Now;

                foreach (var sensor in items)
                {
                    db.ListSensorRecords(sensor.Profile, from, to);
                }
            }
        }

        void UpdateChartWithSensor(SensorModel model, List<ISensorData> data)
        {
            //find and update chart line from sensor
            var cl = loadedSensorLines.FirstOrDefault(q => q.Model == model);
            // A sensor with no line in loadedSensorLines gets a new line object bound to that
            // model.
            if (cl == null)
            {
                cl = new ChartSensorLineModel
                {
                    Model = model
                };
            }

            cl.Name = model.Name;

            // The name is set before this check, so empty data still renames the line.
            if (data.Count == 0)
                return;

            var first = data.First();
            Type type = first.GetType();
        }
    }
}
