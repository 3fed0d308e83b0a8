#region File Description And Using Statements
/*
ChartConfig.
*/
#endregion

using System;
using Velsavel.Data.Types;

namespace Velsavel.Data.Charting
{
    /// <summary>
    /// Groups per-chart settings: unit converters, timestamp conversion, a row filter, a time zone
    /// and series types; CreateAxisByKey uses Default when given no instance.
    /// </summary>
    public class ChartConfig
    {
        #region Singleton

        /// <summary>
        /// One instance is shared by every caller that asks for Default; changing its properties
        /// changes behaviour for all of them.
        /// </summary>
        private static ChartConfig _default = new ChartConfig();

        /// <summary>
        /// デフォルト設定です．
        /// </summary>
        /// <remarks>
        /// あらかじめ設定したいデフォルト値はこちらに反映しておいてください．
        /// </remarks>
        public static ChartConfig Default { get { return _default; } }

        #endregion

        #region 高速タイムスタンプ変換

        /// <summary>
        /// The OLE Automation day zero, from which OxyPlot date values count days; the converters
        /// below measure against this UTC value.
        /// </summary>
        private static DateTime oxyPlotTimeOriginUtc = new DateTime(1899, 12, 30, 0, 0, 0, DateTimeKind.Utc);
        private static DateTime oxyPlotTimeOriginLocal = new DateTime(1899, 12, 30, 0, 0, 0, DateTimeKind.Local);
        /// <summary>
        /// 特化: DefaultTimestampConverter
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static double DefaultTimestampConverter(double value)
        {
            // Identity: timestamps keep their incoming numeric form.
            return value;
        }
        /// <summary>
        /// 特化: JSTimestampConverter
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static double JSTimestampConverter(double value)
        {
            // Treats the value as seconds, as the OxyPlot converter does, and scales it to
            // milliseconds: 1.5 becomes 1500.
            return value * 1000;
        }
        /// <summary>
        /// 特化: OxyPlotTimestampConverter
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static double OxyPlotTimestampConverter(double value)
        {
            // Adds the value as seconds to SensorData's UTC base and measures days from the
            // origin; a moment twelve hours after the origin gives 0.5.
            var ts = SensorData.TimestampBaseUtc.AddSeconds(value) - oxyPlotTimeOriginUtc;
            // Rounding to six decimals keeps a resolution of one millionth of a day, 0.0864
            // seconds.
            return Math.Round(ts.TotalDays, 6);
        }

        #endregion

        #region 各特化タイムスタンプ変換メソッド

        /// <summary>
        /// 特化: DefaultTimestampConverter
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static double DefaultDateTimeConverter(DateTime value)
        {
            return SensorData.ConvertDateTime(value);
        }
        /// <summary>
        /// 特化: JSTimestampConverter
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static double JSDateTimeConverter(DateTime value)
        {
            return DefaultDateTimeConverter(value) * 1000;
        }
        /// <summary>
        /// 特化: OxyPlotTimestampConverter
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static double OxyPlotDateTimeConverter(DateTime value)
        {
            // DateTime subtraction ignores Kind, so the value's clock reading is measured against
            // the UTC origin without conversion; a Local value is treated as if it were UTC.
            return Math.Round((value - oxyPlotTimeOriginUtc).TotalDays, 6);
        }
        public static DateTime OxyPlotOAToDateTimeConverter(double value)
        {
            // Inverse of OxyPlotDateTimeConverter before rounding: 0.5 gives twelve hours past the
            // origin, with Kind Utc.
            return oxyPlotTimeOriginUtc.AddDays(value);
        }
        public static int OxyPlotOAToTimestampConverter(double value)
        {
            return SensorData.ConvertDateTime(OxyPlotOAToDateTimeConverter(value));
        }
        #endregion

        #region Propertis

        private ValueUnitConverters unitConverters = ValueUnitConverters.Default;
        /// <summary>
        /// Defaults to the identity converter; assigning another, such as JSTimestampConverter,
        /// switches the time form.
        /// </summary>
        private TimestampConverter timeConverter = new TimestampConverter(DefaultTimestampConverter);
        /// <summary>
        /// The default filter accepts every row.
        /// </summary>
        private ChartDataFilter dataFilter = new ChartDataFilter((SensorProfile sensor, ISensorData dataItem, int dataIndex) => true);
        /// <summary>
        /// Captured when each instance is constructed, so Default holds the system zone as it was
        /// when Default was created.
        /// </summary>
        private TimeZoneInfo localTimeZoneInfo = TimeZoneInfo.Local;

        /// <summary>
        /// 出力側のセンサデータ値単位を得る．
        /// </summary>
        public ValueUnitConverters UnitConverters { get { return unitConverters; } set { unitConverters = value; } }

        /// <summary>
        /// 出力側のデータ時刻表記を得る．
        /// </summary>
        public TimestampConverter TimeConverter { get { return timeConverter; } set { timeConverter = value; } }

        /// <summary>
        /// チャート化する履歴データをフィルタします．
        /// </summary>
        public ChartDataFilter DataFilter { get { return dataFilter; } set { dataFilter = value; } }

        /// <summary>
        /// 地域日付時刻を使うときのタイムゾーン．
        /// </summary>
        public TimeZoneInfo LocalTimeZoneInfo { get { return localTimeZoneInfo; } set { localTimeZoneInfo = value; } }
        /// <summary>
        /// TemperatureSeriesType feeds the Temperature axis's DisplayType in CreateAxisByKey; when
        /// unset, each of these holds AxisType's zero value.
        /// </summary>
        public AxisType SoilTemperatureSeriesType { get; set; }
        public AxisType MoistureSeriesType { get; set; }
        public AxisType TemperatureSeriesType { get; set; }
        #endregion

        /// <summary>
        /// ChartModelの生成時，履歴データの各行ごとにチャート利用の前処理を行います．
        /// </summary>
        /// <param name="sensor">表示しようとするデータのセンサプロファイル</param>
        /// <param name="dataItem">履歴データの単位．(型はセンサプロファイルのデータ型です．)</param>
        /// <param name="dataIndex">センサの履歴データのインデックス</param>
        /// <returns>チャートに利用するかを指定します．falseを返した場合は，この行は無視されます．</returns>
        public bool ApplyDataFilter(SensorProfile sensor, ISensorData dataItem, int dataIndex)
        {
            // Invokes the delegate directly; setting DataFilter to null makes this throw
            // NullReferenceException.
            return DataFilter(sensor, dataItem, dataIndex);
        }
    }

}
