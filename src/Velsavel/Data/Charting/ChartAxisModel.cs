#region File Description And Using Statements
/*
ChartAxisModel.
*/
#endregion

using System;
using Velsavel.Data.Types;

namespace Velsavel.Data.Charting
{
    /// <summary>
    /// グラフ縦軸のモデルです．
    /// </summary>
    public class ChartAxisModel
    {
        #region Axis keys and Axis default values.

        /// <summary>
        /// http://oxyplot.org/documentation/axes
        ///  - X axis : time, flow, temperature,
        ///  - Y left axis : moisture
        ///  - Y right axis : analog voltage, rain gauge, depth, digital active time, digital state, temperature, voltage,volume
        /// </summary>
        public const string Key_XAxis = "Time";
        /// <summary>
        /// Keys that CreateAxisByKey switches on; matching is exact and case-sensitive, so "depth"
        /// or "Rain Gauge" land in the Unknown default branch.
        /// </summary>
        public const string Key_Analog = "Analog";
        public const string Key_Percent = "Percent";
        public const string Key_Moisture = "Moisture";
        /// <summary>
        /// The stored text is DepthRaingauge, which differs from the constant's name; callers
        /// should pass the constant rather than typing the word.
        /// </summary>
        public const string Key_RainGauge = "DepthRaingauge";
        public const string Key_Depth = "Depth";
        public const string Key_DigitalActiveTime = "DigitalActiveTime";
        public const string Key_DigitalState = "DigitalState";
        public const string Key_Temperaturee = "Temperature";
        public const string Key_Voltage = "Voltage";
        public const string Key_Volume = "Volume";
        public const string Key_Flow = "Flow";

        #endregion
        /// <summary>
        /// Copied from the requested key in every branch, including the default one, so an unknown
        /// key stays visible on the axis it produced.
        /// </summary>
        public string Key { get; set; }
        /// <summary>
        /// Outer limits; each preset in CreateAxisByKey keeps its Minimum..Maximum view inside
        /// them, e.g. Analog shows 0 to 1024 within 0 to 2048.
        /// </summary>
        public double AbsoluteMinimum { get; set; }
        public double AbsoluteMaximum { get; set; }
        /// <summary>
        /// Initial visible range, narrower than the absolute limits in most presets; DigitalState
        /// and Percent make the two ranges equal.
        /// </summary>
        public double Minimum { get; set; }
        public double Maximum { get; set; }
        public double MinorStep { get; set; }
        /// <summary>
        /// Spacing of major ticks; with Moisture's 0 to 30 view and a step of 5 this gives seven
        /// ticks at 0, 5, 10, 15, 20, 25 and 30.
        /// </summary>
        public double MajorStep { get; set; }
        /// <summary>
        /// Presets take the unit from the config's UnitConverters, except Voltage, which is fixed
        /// to "V", and Analog, DigitalActiveTime, DigitalState and the default branch, which leave
        /// it empty.
        /// </summary>
        public string Unit { get; set; }
        public string Title { get; set; }
        /// <summary>
        /// Moisture is the only preset placed on the left; every other branch, including unknown
        /// keys, puts its axis on the right.
        /// </summary>
        public AxisPosition Position { get; set; }
        /// <summary>
        /// Only the Temperature branch sets this, from ChartConfig.TemperatureSeriesType; all other
        /// presets keep AxisType's zero value.
        /// </summary>
        public AxisType DisplayType { get; set; }

        /// <summary>
        /// Starts the absolute limits at the full double range so an axis built directly is
        /// unbounded; the object initialisers in CreateAxisByKey run after this constructor and
        /// replace both limits in every branch.
        /// </summary>
        public ChartAxisModel()
        {
            AbsoluteMinimum = Double.MinValue;
            AbsoluteMaximum = Double.MaxValue;
        }

        /// <summary>
        /// 指定されたデータキーから，グラフのY軸オブジェクトを生成します．
        /// </summary>
        /// <param name="axisKey">ChartAxisModelキー</param>
        /// <param name="config">チャート設定です．nullを指定すると<see cref="ChartConfig.Default"/>が利用されます．</param>
        /// <returns>生成されたY軸の構造体</returns>
        public static ChartAxisModel CreateAxisByKey(string axisKey, ChartConfig config = null)
        {
            // A null config falls back to the shared ChartConfig.Default instance, so unit changes
            // made on that instance show up in axes built without a config.
            if (config == null)
            {
                config = ChartConfig.Default;
            }
            ChartAxisModel axis;
            // The unit converters supply the unit strings; in the RainGauge and Temperature
            // branches the unit text also chooses the numeric ranges.
            var cfg = config.UnitConverters;
            // A null axisKey matches no case and reaches the default branch, giving an Unknown
            // axis whose Key is null.
            switch (axisKey)
            {
                // Unitless fixed scale; majors every 256 over 0 to 1024 give ticks at 0, 256, 512,
                // 768 and 1024.
                case Key_Analog:
                    axis = new ChartAxisModel
                    {
                        Title = Key_Analog,
                        Key = axisKey,
                        Position = AxisPosition.Right,
                        AbsoluteMinimum = 0,
                        AbsoluteMaximum = 2048,
                        Minimum = 0,
                        Maximum = 1024,
                        MinorStep = 64,
                        MajorStep = 256,
                        Unit = "" // None
                    };
                    break;
                // The range stays 0 to 30 whatever MoistureUnit is; only the unit label follows
                // the config.
                case Key_Moisture:
                    axis = new ChartAxisModel
                    {
                        Title = Key_Moisture,
                        Key = axisKey,
                        Position = AxisPosition.Left,
                        AbsoluteMinimum = 0,
                        AbsoluteMaximum = 80,
                        Minimum = 0,
                        Maximum = 30,
                        MinorStep = 0,
                        MajorStep = 5,
                        Unit = cfg.MoistureUnit
                    };
                    break;
                // Maximum compares RainfallUnit with exactly "mm": "mm" opens the view at 0 to 25,
                // any other string (including a different case) at 0 to 1, while the steps stay 5
                // and 10 either way.
                case Key_RainGauge:
                    axis = new ChartAxisModel
                    {
                        Title = "Rain Gauge",
                        Key = axisKey,
                        Position = AxisPosition.Right,
                        AbsoluteMinimum = 0,
                        AbsoluteMaximum = 100,
                        Minimum = 0,
                        Maximum = cfg.RainfallUnit == "mm" ? 25 : 1,
                        MinorStep = 5,
                        MajorStep = 10,
                        Unit = cfg.RainfallUnit
                    }; break;
                // The range does not change with DepthUnit; only the label follows it.
                case Key_Depth:
                    axis = new ChartAxisModel
                    {
                        Title = Key_Depth,
                        Key = axisKey,
                        Position = AxisPosition.Right,
                        Minimum = 0,
                        Maximum = 200,
                        AbsoluteMinimum = 0,
                        AbsoluteMaximum = 500,
                        MinorStep = 10,
                        MajorStep = 50,
                        Unit = cfg.DepthUnit
                    };
                    break;
                case Key_DigitalActiveTime:
                    axis = new ChartAxisModel
                    {
                        Title = "Time active",
                        Key = axisKey,
                        Position = AxisPosition.Right,
                        Minimum = 0,
                        Maximum = 20,
                        AbsoluteMinimum = 0,
                        AbsoluteMaximum = 100,
                        MinorStep = 10,
                        MajorStep = 50,
                        Unit = ""
                    };
                    break;
                case Key_DigitalState:
                    axis = new ChartAxisModel
                    {
                        Title = "State",
                        Key = axisKey,
                        Position = AxisPosition.Right,
                        Minimum = 0,
                        Maximum = 2,
                        AbsoluteMinimum = 0,
                        AbsoluteMaximum = 2,
                        MinorStep = 0,
                        MajorStep = 1,
                        Unit = ""
                    };
                    break;
                // Ranges key on an exact "°C" match: with it the view is 0 to 35 inside -20 to
                // 150, with any other unit string 32 to 110 inside -20 to 250.
                case Key_Temperaturee:
                    axis = new ChartAxisModel
                    {
                        Title = Key_Temperaturee,
                        Key = axisKey,
                        Position = AxisPosition.Right,
                        DisplayType = config.TemperatureSeriesType,
                        AbsoluteMinimum = cfg.TemperatureUnit == "°C" ? -20 : -20,
                        AbsoluteMaximum = cfg.TemperatureUnit == "°C" ? 150 : 250,
                        Minimum = cfg.TemperatureUnit == "°C" ? 0 : 32,
                        Maximum = cfg.TemperatureUnit == "°C" ? 35 : 110,
                        MinorStep = 0,
                        MajorStep = 5,
                        Unit = cfg.TemperatureUnit
                    };
                    break;
                // The unit is fixed to "V" and does not consult the unit converters.
                case Key_Voltage:
                    axis = new ChartAxisModel
                    {
                        Title = Key_Voltage,
                        Key = axisKey,
                        Position = AxisPosition.Right,
                        Minimum = 0,
                        Maximum = 30,
                        AbsoluteMinimum = 0,
                        AbsoluteMaximum = 230,
                        MinorStep = 2.5,
                        MajorStep = 5,
                        Unit = "V"
                    };
                    break;
                // The unit label follows VolumeUnit; the numeric range stays 0 to 1000 inside 0 to
                // 200000 whatever the unit.
                case Key_Volume:
                    axis = new ChartAxisModel
                    {
                        Title = Key_Volume,
                        Key = axisKey,
                        Position = AxisPosition.Right,
                        Minimum = 0,
                        Maximum = 1000,
                        AbsoluteMinimum = 0,
                        AbsoluteMaximum = 200000,
                        MinorStep = 10,
                        MajorStep = 50,
                        Unit = cfg.VolumeUnit
                    };
                    break;
                // Uses the same numbers as Depth (0 to 200 view, 0 to 500 limits, steps 10 and 50)
                // but takes its unit from FlowUnit.
                case Key_Flow:
                    axis = new ChartAxisModel
                    {
                        Title = Key_Flow,
                        Key = axisKey,
                        Position = AxisPosition.Right,
                        Minimum = 0,
                        Maximum = 200,
                        AbsoluteMinimum = 0,
                        AbsoluteMaximum = 500,
                        MinorStep = 10,
                        MajorStep = 50,
                        Unit = cfg.FlowUnit
                    };
                    break;
                // View and absolute limits are both 0 to 100, so this axis has no range outside
                // its starting view; majors every 20 give six ticks.
                case Key_Percent:
                    axis = new ChartAxisModel
                    {
                        Title = Key_Depth,
                        Key = axisKey,
                        Position = AxisPosition.Right,
                        Minimum = 0,
                        Maximum = 100,
                        AbsoluteMinimum = 0,
                        AbsoluteMaximum = 100,
                        MinorStep = 10,
                        MajorStep = 20,
                        Unit = cfg.PercentUnit
                    };
                    break;
                // Every key not listed above, null included, gets this wide unitless axis spanning
                // -1000 to 1000 with a 0 to 200 view.
                default:
                    axis = new ChartAxisModel
                    {
                        Title = "Unknown",
                        Key = axisKey,
                        Position = AxisPosition.Right,
                        Minimum = 0,
                        Maximum = 200,
                        AbsoluteMinimum = -1000,
                        AbsoluteMaximum = 1000,
                        MinorStep = 50,
                        MajorStep = 100,
                        Unit = ""
                    };
                    break;
            }
            // Each branch assigns a fresh instance, so the result is never null and callers may
            // change it without affecting other axes.
            return axis;
        }
    }
}
