#region File Description And Using Statements
/*
ChartExtensions.
*/
#endregion

using System;
using System.Linq;
using Velsavel.Data.Types;
using System.Xml.Serialization;

namespace Velsavel.Data.Charting
{
    /// <summary>
    /// チャートのための拡張メソッドです．
    /// </summary>
    public static class ChartExtensions
    {
        /// <summary>
        /// Uses the runtime type, so a subclass instance is looked up by its own full name rather
        /// than its declared type; a null data throws.
        /// </summary>
        public static string[] GetChartTraceColour(this ISensorData data)
        {
            Type dt = data.GetType();
            return GetChartTraceColour(dt);
        }

        /// <summary>
        /// Looks the colours up from the profile's declared DataType, not from any loaded data
        /// instance.
        /// </summary>
        public static string[] GetChartTraceColour(this SensorProfile sprofile)
        {
            return GetChartTraceColour(sprofile.DataType);
        }

        /// <summary>
        /// FullName carries the namespace, so only types under Velsavel.Data.Types match the table
        /// below; any other type gets 000000.
        /// </summary>
        public static string[] GetChartTraceColour(this Type dataType)
        {
            return GetChartTraceColour(dataType.FullName);
        }


        public static string[] GetChartTraceColour(this TypeDetails dataTypeInfo)
        {
            return GetChartTraceColour(dataTypeInfo.FullName);
        }

        /// <summary>
        /// Maps an exact full type name to hex RGB strings without a leading #; AquaflexData is the
        /// only type with four entries, Depth and Volume share 00FFFF, the two digital types share
        /// C0C0C0, and a null or unmatched name yields 000000.
        /// </summary>
        public static string[] GetChartTraceColour(this string dataTypeName)
        {
            string[] chtcolour;
            if (dataTypeName == "Velsavel.Data.Types.AnalogData")
            {
                chtcolour = new string[] { "FF00FF" };
            }
            else if (dataTypeName == "Velsavel.Data.Types.AquaflexData")
            {
                chtcolour = new string[] { "0000FF", "FF0000", "000080", "8B0000" };
            }
            else if (dataTypeName == "Velsavel.Data.Types.DepthData")
            {
                chtcolour = new string[] { "00FFFF" };
            }
            else if (dataTypeName == "Velsavel.Data.Types.DigitalActiveTimeData")
            {
                chtcolour = new string[] { "C0C0C0" };
            }
            else if (dataTypeName == "Velsavel.Data.Types.DigitalStateData")
            {
                chtcolour = new string[] { "C0C0C0" };
            }
            else if (dataTypeName == "Velsavel.Data.Types.TemperatureData")
            {
                chtcolour = new string[] { "FF0000" };
            }
            else if (dataTypeName == "Velsavel.Data.Types.VoltageData")
            {
                chtcolour = new string[] { "00FF00" };
            }
            else if (dataTypeName == "Velsavel.Data.Types.VolumeData")
            {
                chtcolour = new string[] { "00FFFF" };
            }
            else
            {
                chtcolour = new string[] { "000000" };
            }

            // A new array is built on every call, so callers may modify it freely.
            return chtcolour;

        }

        /// <summary>
        /// SensorProfileからそれが扱うSensorData型のデータから，
        /// それが表示するデータのシリーズのモデルを生成します．
        /// </summary>
        /// <param name="sprofile"></param>
        /// <returns>ChartSeriesModelを要素とする配列</returns>
        public static ChartSensorSeriesModel[] ToSensorSeries(this SensorProfile sprofile)
        {
            return ChartSeriesModel.CreateSeriesFromSensorProfile(sprofile);
        }

        /// <summary>
        /// センサプロファイルプロパティから，対応するデフォルトのY軸オブジェクトを生成します．
        /// </summary>
        /// <param name="series">生成元となるシリーズモデルオブジェクトです．</param>
        /// <param name="config">チャート設定です．nullを指定すると<see cref="ChartConfig.Default"/>が利用されます．</param>
        /// <returns>生成されたY軸オブジェクト</returns>
        public static ChartAxisModel ToAxisModel(this ChartSensorSeriesModel series, ChartConfig config = null)
        {
            // The axis choice rests solely on the series' YAxisKey; a null config reaches
            // CreateAxisByKey, which substitutes ChartConfig.Default.
            return ChartAxisModel.CreateAxisByKey(series.YAxisKey, config);
        }

        /// <summary>
        /// Builds a new ChartModel and fills it from the chart profile; from and to default to null
        /// and, like config, pass through unchanged.
        /// </summary>
        public static ChartModel LoadChartModelFromProfile(this IVelsavelDbConnection db, ChartProfile chartProfile, DateTime? from = default(DateTime?), DateTime? to = default(DateTime?), ChartConfig config = null)
        {
            ChartModel chart = new ChartModel();
            chart.PopulateFromProfile(db, chartProfile, from, to, true, config);
            return chart;
        }

        /// <summary>
        /// Same as the chart-profile overload but fills the model from a single sensor profile.
        /// </summary>
        public static ChartModel LoadChartModelFromProfile(this IVelsavelDbConnection db, SensorProfile sensorProfile, DateTime? from = default(DateTime?), DateTime? to = default(DateTime?), ChartConfig config = null)
        {
            ChartModel chart = new ChartModel();
            chart.PopulateFromProfile(db, sensorProfile, from, to, true, config);
            return chart;
        }
    }
}
