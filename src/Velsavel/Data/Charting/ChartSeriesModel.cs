/*
 * Holds the fields every chart series shares, each setter storing the value and calling Notify
 * with the property name. CreateSeriesFromSensorProfile maps a sensor profile to one or more
 * series by its DataType name string. Each series' DataSetIndex is the index
 * Charts.ConvertToDataPoint uses to choose a value, and its YAxisKey decides which series share an
 * axis in ChartModel. XAxisKey is always "Time".
 */
using System.Collections.Generic;
using Velsavel.Data.Types;

namespace Velsavel.Data.Charting
{
    public class ChartSeriesModel : ModelBase, IChartSeriesModel
    {
        private int _dataSetIndex { get; set; }

        private string _title { get; set; }

        private string _uid { get; set; }

        private string _xAxisKey { get; set; }

        private string _yAxisKey { get; set; }

        private string _colour { get; set; }

        /// <summary>
        /// Each setter passes the literal property name to Notify, so renaming a property needs
        /// that string changed too.
        /// </summary>
        public int DataSetIndex
        {
            get
            {
                return _dataSetIndex;
            }
            set
            {
                _dataSetIndex = value;
                Notify("DataSetIndex");
            }
        }
        public string Title
        {
            get
            {
                return _title;
            }
            set
            {
                _title = value;
                Notify("Title");
            }
        }
        public string Uid
        {
            get
            {
                return _uid;
            }
            set
            {
                _uid = value;
                Notify("Uid");
            }
        }
        public string XAxisKey
        {
            get
            {
                return _xAxisKey;
            }
            set
            {
                _xAxisKey = value;
                Notify("XAxisKey");
            }
        }
        public string YAxisKey
        {
            get
            {
                return _yAxisKey;
            }
            set
            {
                _yAxisKey = value;
                Notify("YAxisKey");
            }
        }
        public string Colour
        {
            get
            {
                return _colour;
            }
            set
            {
                _colour = value;
                Notify("Colour");
            }
        }

        /// <summary>
        /// Series are built with the profile attached, so SensorProfile is set on every one.
        /// </summary>
        public static ChartSensorSeriesModel[] CreateSeriesFromSensorProfile(SensorProfile sprofile)
        {
            var list = new List<ChartSensorSeriesModel>();
            switch (sprofile.DataType)
            {
                // Aquaflex sensors give two series from one profile: index 0 for moisture and
                // index 1 for temperature, taking colours from the Aquaflex and temperature
                // palettes, matching the dataIndex branch in Charts.ConvertToDataPoint.
                case "Velsavel.Data.Types.AquaflexData":
                    list.Add(new ChartSensorSeriesModel(sprofile)
                    {
                        Title = sprofile.Name + " Moisture",
                        Uid = sprofile.Uid,
                        DataSetIndex = 0,
                        Colour = ChartExtensions.GetChartTraceColour("Velsavel.Data.Types.AquaflexData")[0],
                        XAxisKey = "Time",
                        YAxisKey = "Moisture"
                    });
                    list.Add(new ChartSensorSeriesModel(sprofile)
                    {
                        Title = sprofile.Name + " Temperature",
                        Uid = sprofile.Uid,
                        DataSetIndex = 1,
                        Colour = ChartExtensions.GetChartTraceColour("Velsavel.Data.Types.TemperatureData")[0],
                        XAxisKey = "Time",
                        YAxisKey = "Temperature"
                    });
                    break;
                case "Velsavel.Data.Types.DepthData":
                    // All rain-gauge tags share the "DepthRaingauge" axis key, so every rain gauge
                    // plots on one axis; other depth sensors use their TypeShortName.
                    switch (sprofile.DataTypeTag)
                    {
                        case "raingauge":
                        case "raingauge1":
                        case "raingauge2":
                        case "raingauge3":
                        case "raingauge4":
                        case "raingaugemanual":
                            list.Add(new ChartSensorSeriesModel(sprofile)
                            {
                                Title = sprofile.Name,
                                Uid = sprofile.Uid,
                                DataSetIndex = 0,
                                Colour = sprofile.GetChartTraceColour()[0],
                                XAxisKey = "Time",
                                YAxisKey = "DepthRaingauge"
                            });
                            break;
                        default:
                            list.Add(new ChartSensorSeriesModel(sprofile)
                            {
                                Title = sprofile.Name,
                                Uid = sprofile.Uid,
                                DataSetIndex = 0,
                                Colour = sprofile.GetChartTraceColour()[0],
                                XAxisKey = "Time",
                                YAxisKey = sprofile.TypeShortName
                            });
                            break;
                    }
                    break;
                // Any other type yields a single index-0 series keyed by TypeShortName.
                default:
                    list.Add(new ChartSensorSeriesModel(sprofile)
                    {
                        Title = sprofile.Name,
                        Uid = sprofile.Uid,
                        DataSetIndex = 0,
                        Colour = sprofile.GetChartTraceColour()[0],
                        XAxisKey = "Time",
                        YAxisKey = sprofile.TypeShortName
                    });
                    break;
            }
            return list.ToArray();
        }
    }
}
