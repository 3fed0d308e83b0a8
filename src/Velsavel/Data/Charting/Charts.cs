/*
 * Converts raw sensor readings into chart points. The conversion is picked from the first
 * reading's runtime type name and applies the config's unit converters and timestamp converter,
 * skipping readings that ApplyDataFilter rejects. Rain-gauge depth readings become daily totals
 * drawn as four-point bars. The result is sorted by X, which ChartModel relies on for the data
 * range.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Velsavel.Data.Types;

namespace Velsavel.Data.Charting
{
    public class Charts
    {
        /// <summary>
        /// Uses the default timestamp converter when no config is involved.
        /// </summary>
        public static ChartDataPoint CreateDataPoint(double time, double value)
        {
            return CreateDataPoint(time, value, new TimestampConverter(ChartConfig.DefaultTimestampConverter));
        }

        public static ChartDataPoint CreateDataPoint(double time, double value, TimestampConverter timestampConverter)
        {
            return new ChartDataPoint(timestampConverter(time), value);
        }

        public static List<ChartDataPoint> ConvertToDataPoint(SensorProfile sensor, IEnumerable<ISensorData> data, int dataIndex, ChartConfig config = null)
        {
            var points = new List<ChartDataPoint>();

            // A null config falls back to ChartConfig.Default.
            if (config == null)
            {
                config = ChartConfig.Default;
            }

            ValueUnitConverters unitConverters = config.UnitConverters;
            TimestampConverter timeConverter = config.TimeConverter;

            // Empty data yields an empty list. The sequence is enumerated several times (Count,
            // First, the loop, rain sums), so it must be re-readable.
            if (data.Count() > 0)
            {
                // Only the first reading's type is checked; every reading is cast as that type.
                Type dataType = data.First().GetType();
                foreach (ISensorData d in data)
                {
                    if (!config.ApplyDataFilter(sensor, d, dataIndex))
                    {
                        continue;
                    }

                    //we have to use the string name here (rather than a typeof), because the dataType value may be a custom type
                    //and we don't want to assume that we always have that type avaliable to us here
                    string typeName = dataType.FullName;
                    switch (typeName)
                    {
                        case "Velsavel.Data.Types.AquaflexData":
                            // Index 0 is moisture and any other index temperature, matching the
                            // DataSetIndex values in CreateSeriesFromSensorProfile.
                            if (dataIndex == 0)
                            {
                                points.Add(CreateDataPoint(d.Timestamp, unitConverters.MoistureConvert(((AquaflexData)d).Moisture), timeConverter));
                            }
                            else
                            {
                                points.Add(CreateDataPoint(d.Timestamp, unitConverters.TemperatureConvert(((AquaflexData)d).Temperature), timeConverter));
                            }
                            break;
                        case "Velsavel.Data.Types.DepthData":
                            var dvalue = ((GenericSingleValueData)d).Value;
                            if (sensor.DataTypeTag == "raingauge"
                                || sensor.DataTypeTag == "raingauge1"
                                || sensor.DataTypeTag == "raingauge2"
                                || sensor.DataTypeTag == "raingauge3"
                                || sensor.DataTypeTag == "raingauge4"
                                || sensor.DataTypeTag == "raingaugemanual")
                            {
                                // Day boundaries are local midnights in config.LocalTimeZoneInfo,
                                // converted back to UTC timestamps.
                                var thisTime = d.DataDateTimeUtc.ToTimeZoneFromUtc(config.LocalTimeZoneInfo);
                                var thisDate = thisTime.Date;
                                var thisDateUtc = thisDate.ToUTCFromTimezone(config.LocalTimeZoneInfo);
                                var tsDayStart = SensorData.ToUtcTimestamp(thisDateUtc);
                                var xDayStart = timeConverter(tsDayStart);
                                var startPoint = points.FirstOrDefault(q => q.X == xDayStart);
                                // Only the first reading of a local day adds points; later ones
                                // find the day-start point and add nothing.
                                if (startPoint == null)
                                {
                                    var nextDay = thisDate.AddDays(1);
                                    var nextDayUtc = nextDay.ToUTCFromTimezone(config.LocalTimeZoneInfo);
                                    var tsEnd = SensorData.ToUtcTimestamp(nextDayUtc);
                                    var xDayEnd = timeConverter(tsEnd);
                                    // Sums every reading in the day from data, including readings
                                    // the filter skipped. Example: 2, 3 and 1.5 give
                                    // RainfallConvert(6.5).
                                    var sum = data.Where(x => x.Timestamp >= tsDayStart && x.Timestamp < tsEnd).Sum(x => ((GenericSingleValueData)x).Value);
                                    sum = unitConverters.RainfallConvert(sum);
                                    // Four points (0 at day start, the total one second later, the
                                    // total two seconds before the next day, then 0) draw a flat
                                    // bar over the day.
                                    points.Add(new ChartDataPoint(xDayStart, 0));
                                    points.Add(new ChartDataPoint(timeConverter(tsDayStart + 1), sum));
                                    points.Add(new ChartDataPoint(timeConverter(tsEnd - 2), sum));
                                    points.Add(new ChartDataPoint(timeConverter(tsEnd - 1), 0));
                                }
                            }
                            else
                            {
                                var depthValue = ((GenericSingleValueData)d).Value;
                                depthValue = unitConverters.DepthConvert(depthValue);
                                points.Add(CreateDataPoint(d.Timestamp, depthValue, timeConverter));
                            }
                            break;
                        case "Velsavel.Data.Types.TemperatureData":
                            points.Add(CreateDataPoint(d.Timestamp, unitConverters.TemperatureConvert(((GenericSingleValueData)d).Value), timeConverter));
                            break;
                        case "Velsavel.Data.Types.SensorData":
                        case "Velsavel.Data.Types.VolumeData":
                        case "Velsavel.Data.Types.VoltageData":
                        case "Velsavel.Data.Types.AnalogData":
                        case "Velsavel.Data.Types.DigitalStateData":
                        case "Velsavel.Data.Types.DigitalActiveTimeData":
                            points.Add(CreateDataPoint(d.Timestamp, ((GenericSingleValueData)d).Value, timeConverter));
                            break;
                        case "Velsavel.Data.Types.PercentData":
                            points.Add(CreateDataPoint(d.Timestamp, ((GenericSingleValueData)d).Value, timeConverter));
                            break;
                        // Unrecognised types add no points.
                        default:
                            break;
                    }
                }
            }

            // Sorting restores time order after the rain bars and the filter.
            return points.OrderBy(q => q.X).ToList();
        }
    }
}
