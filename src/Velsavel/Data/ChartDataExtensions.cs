/*
 * Turns sensor records into chart view models, and gives per-type trace colours and one-line
 * summaries. The colour lookups on a record, a Type or a TypeDetails all pass through the string
 * overload, which is keyed on the full type name. One MakeChartModel builds a chart from a stored
 * chart profile: it loads each sensor's records, hands them to ChartViewModel.AddSensorAndData and
 * then adds static lines. The other builds a single-sensor chart straight from an in-memory record
 * sequence and fills the axes and traces itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Velsavel.Data.Models;
using Velsavel.Data.Types;

namespace Velsavel.Data
{
    public static class ChartDataExtensions
    {
        /// <summary>
        /// Takes colours from the record's runtime type, so a subclass gets the entry for its own
        /// full name rather than its base type's.
        /// </summary>
        public static string[] GetChartTraceColour(this ISensorData data) {
            var t = data.GetType();
            return t.GetChartTraceColour();
            
        }

        public static string ToSummaryString(this ISensorData data) {
            string ret = string.Empty;
            
            // Switches on the full name that GetTypeDetails reports. An Aquaflex record with
            // Moisture 31.2 and Temperature 14.5 gives "31.2% 14.5&deg;C at " followed by the
            // timestamp, with an HTML entity for the degree sign. A type with no matching case and
            // no GenericSingleValueData ancestry returns an empty string.
            switch (data.GetType().GetTypeDetails().FullName) {
                case "Velsavel.Data.Types.AquaflexData":
                    ret = string.Format("{0}% {1}&deg;C at {2}", (data as AquaflexData).Moisture,(data as AquaflexData).Temperature, data.DataTimestamp);
                    break;
                case "Velsavel.Data.Types.GenericSingleValueData":
                    ret = string.Format("{0}{1} at {2}", (data as GenericSingleValueData).Value, (data as GenericSingleValueData).GetDataUnitsStrings()[0], data.DataTimestamp);
                    break;
                default:
                    // Any other type that derives from GenericSingleValueData jumps into the
                    // generic case, so subclasses get the value-plus-first-unit summary.
                    if (data is GenericSingleValueData)
                        goto case "Velsavel.Data.Types.GenericSingleValueData";
                    break;
            }

            return ret;
        }

        public static string[] GetChartTraceColour(this Type dataType)
        {
            return dataType.FullName.GetChartTraceColour();
        }

        /// <summary>
        /// Maps a full type name to trace colours given as six-digit hex codes with no leading '#'.
        /// Aquaflex gets four entries, and AddSensorAndData reads the first three as upper
        /// moisture, temperature and lower moisture. Every other listed type gets one entry, and an
        /// unlisted name falls back to black. Each call returns a new array.
        /// </summary>
        public static string[] GetChartTraceColour(this string dataTypeName)
        {
            switch (dataTypeName)
            {
                case "Velsavel.Data.Types.AnalogData":
                    return new string[] { "FF00FF" };
                case "Velsavel.Data.Types.AquaflexData":
                    return new string[] { ChartViewModel.HTMLColours.BLUE, ChartViewModel.HTMLColours.RED, ChartViewModel.HTMLColours.DARKBLUE, "8B0000" };
                case "Velsavel.Data.Types.DepthData":
                    return new string[] { ChartViewModel.HTMLColours.AQUA };
                case "Velsavel.Data.Types.DigitalActiveTimeData":
                    return new string[] { "C0C0C0" };
                case "Velsavel.Data.Types.DigitalStateData":
                    return new string[] { "C0C0C0" };
                case "Velsavel.Data.Types.TemperatureData":
                    return new string[] { ChartViewModel.HTMLColours.RED };
                case "Velsavel.Data.Types.VoltageData": 
                    return new string[] { "00FF00" };
                case "Velsavel.Data.Types.VolumeData": 
                    return new string[] { ChartViewModel.HTMLColours.AQUA };
                default:
                    return new string[] { ChartViewModel.HTMLColours.BLACK };
            }
        }
        public static string[] GetChartTraceColour(this TypeDetails dataTypeInfo)
        {
            return dataTypeInfo.FullName.GetChartTraceColour();
        }

        /// <summary>
        /// Builds a named chart from a stored profile. Sensor traces are grouped by Uid and
        /// lower-sensor flag, and only the first of each group is used. Repeated entries for the
        /// same pairing therefore add one set of series, while an Aquaflex sensor's upper and lower
        /// entries still give separate series. A trace whose Uid matches no SensorProfile is
        /// skipped.
        /// </summary>
        public static ChartViewModel MakeChartModel(this IVelsavelDbConnection Db, ChartProfile chartProfile)
        {
            ChartViewModel chartModel = new ChartViewModel { TimeNow = DateTime.Now, Name = chartProfile.Name };

            // an Aquaflex sensor's moisture and temperature traces make its series at once
            foreach (var trace in chartProfile.GetSensorTraces().GroupBy(q => new { q.Uid, q.IsLowerSensor }).Select(q => q.First()))
            {
                var profile = Db.Select<SensorProfile>(q => q.Uid == trace.Uid).FirstOrDefault();
                if (profile != null)
                {
                    chartModel.AddSensorAndData(profile, Db.ListSensorRecords(profile), trace.Colour, null, trace.IsLowerSensor);
                }
            }

            // Static lines are added after the sensors; AddStaticTrace drops any line whose name
            // or Y value is already present.
            foreach (var trace in chartProfile.GetStaticTraces())
            {
                chartModel.AddStaticTrace(trace.Name, trace.YValue, trace.Colour);
            }

            return chartModel;
        }

        /// <summary>
        /// Builds a chart for one record sequence. Records are expected in ascending time order,
        /// because the first and last elements are taken as the time range. The sequence is
        /// enumerated several times, so a lazy query runs again on each pass.
        /// </summary>
        public static ChartViewModel MakeChartModel(this IEnumerable<ISensorData> records, SensorProfile sp = null)
        {
            ChartViewModel chartModel = new ChartViewModel();

            chartModel.TimeNow = DateTime.Now;

            // Local offset from UTC in seconds, such as 43200 at UTC+12. It is subtracted from
            // each DataDateStamp, and point times are then multiplied by 1000 to give
            // milliseconds.
            double DT_NOW_OFFSET_SECONDS = (DateTime.Now - DateTime.UtcNow).TotalSeconds;

            string dataType = string.Empty;
            
            TypeDetails typeDetails=null;

            // A profile sets the type, Id and name. Without one, the type comes from the first
            // record, and an empty sequence leaves the type empty.
            if (sp != null)
            {
                typeDetails = sp.GetDataType().GetTypeDetails();
                dataType = sp.DataType;
                chartModel.Id = sp.Uid;

                // Short type label: the last dotted segment with "Data" removed, so
                // Velsavel.Data.Types.TemperatureData becomes Temperature.
                chartModel.Type = sp.DataType.Split('.').Last().Replace("Data", "");
                chartModel.Name = sp.Name;
            }
            else {
                var firstRecord = records.FirstOrDefault();
                typeDetails = firstRecord != null ? firstRecord.GetType().GetTypeDetails() : null;
                dataType = typeDetails != null ? typeDetails.FullName : string.Empty;
            }

            // An empty sequence returns once the profile fields are set, with no axes, no sensors
            // and no time range.
            if (records.Count() == 0) {
                return chartModel;
            }
            uint minTimeSeconds = (uint)(records.First().DataDateStamp - DT_NOW_OFFSET_SECONDS);
            uint maxTimeSeconds = (uint)(records.Last().DataDateStamp - DT_NOW_OFFSET_SECONDS);

            chartModel.DataMinSeconds = minTimeSeconds;
            chartModel.DataMaxSeconds = maxTimeSeconds;
            // On a fresh model the span starts at 0, so it becomes the last record's seconds minus
            // the first record's.
            if (maxTimeSeconds - minTimeSeconds > chartModel.DataMaxSecondsSpan) {
                chartModel.DataMaxSecondsSpan = maxTimeSeconds - minTimeSeconds;
            }

            switch (dataType) {
                case "Velsavel.Data.Types.AquaflexData":
                    //x axis
                    //y axes
                    if (typeDetails != null)
                    {
                        // Axes are shared by unit, so an existing percent axis is reused rather
                        // than added again.
                        ChartViewAxis axisMoisture = chartModel.YAxes.Where(q => q.Unit == "%").FirstOrDefault();
                        if (axisMoisture == null)
                        {
                            axisMoisture = new ChartViewAxis { Max = 60, Min = 0, Name = "Volumetric Moisture", Unit = "%" };
                            chartModel.YAxes.Add(axisMoisture);
                        }

                        ChartViewAxis axisTemp = chartModel.YAxes.Where(q => q.Unit == "°C").FirstOrDefault();
                        if (axisTemp == null)
                        {
                            axisTemp = new ChartViewAxis { Max = 30, Min = 0, Name = "Soil Temperature", Unit = "&deg;C" };
                            chartModel.YAxes.Add(axisTemp);
                        }

                        // A sensor's Axis number is its axis's 1-based position in YAxes: the
                        // first axis added has index 0 and is referred to as Axis 1.
                        int iAxisMoisture = chartModel.YAxes.IndexOf(axisMoisture);
                        int iAxisTemp = chartModel.YAxes.IndexOf(axisTemp);

                        //Traces
                        var sensorMoisture = new ChartViewSensor { Name = "Moisture "+Char.ConvertFromUtf32(37), Axis = iAxisMoisture + 1, Color = typeDetails.GetChartTraceColour()[0], Data = new List<ChartViewDataPoint>() };
                        chartModel.Sensors.Add(sensorMoisture);
                        var sensorTemp = new ChartViewSensor { Name = "Temperature "+Char.ConvertFromUtf32(176)+"C", Axis = iAxisTemp + 1, Color = typeDetails.GetChartTraceColour()[1], Data = new List<ChartViewDataPoint>() };
                        chartModel.Sensors.Add(sensorTemp);

                        // The loop variable is typed AquaflexData, so every record must be one, or
                        // InvalidCastException is thrown. Each record adds one point with the same
                        // time to both traces.
                        foreach (AquaflexData rec in records)
                        {
                            sensorMoisture.Data.Add(new ChartViewDataPoint { time = (rec.DataDateStamp - DT_NOW_OFFSET_SECONDS) * 1000, value = rec.Moisture });
                            sensorTemp.Data.Add(new ChartViewDataPoint { time = (rec.DataDateStamp - DT_NOW_OFFSET_SECONDS) * 1000, value = rec.Temperature });
                        }
                    }
                    
                    break;
                default://generic single value
                    // Only types whose details report GenericSingleValueData as the base type are
                    // charted. Other types give a model with a time range but no sensors.
                    if (typeDetails != null && typeDetails.BaseType != null && typeDetails.BaseType == typeof(GenericSingleValueData)) {
                        var firstRecord = records.First();
                        // The axis unit and name come from the first record's first unit and name
                        // strings, so all records are taken to share them.
                        string axisUnit = (firstRecord as GenericSingleValueData).GetDataUnitsStrings()[0];
                        string axisName = (firstRecord as GenericSingleValueData).GetDataNameStrings()[0];

                        ChartViewAxis axis = chartModel.YAxes.Where(q => q.Unit == axisUnit).FirstOrDefault();
                        if (axis == null)
                        {
                            axis = new ChartViewAxis { Max = 60, Min = 0, Name = axisName, Unit = axisUnit };
                            chartModel.YAxes.Add(axis);
                        }

                        int iAxis = chartModel.YAxes.IndexOf(axis);

                        var sensor = new ChartViewSensor { Name = string.Format("{0}({1})",axisName,axisUnit), Axis = iAxis + 1, Color = typeDetails.GetChartTraceColour()[0], Data = new List<ChartViewDataPoint>() };
                        chartModel.Sensors.Add(sensor);
                        double maxVal = 0;
                        foreach (GenericSingleValueData rec in records)
                        {
                            if (rec.Value > maxVal) {
                                maxVal = rec.Value;
                            }
                            sensor.Data.Add(new ChartViewDataPoint { time = (rec.DataDateStamp - DT_NOW_OFFSET_SECONDS) * 1000, value = rec.Value });
                            
                        }
                        // The axis top is the largest value plus 10%, so a peak of 20 gives 22.
                        // maxVal starts at 0, so if no value is above zero the axis Max becomes 0.
                        maxVal = maxVal + (maxVal * 0.1);
                        axis.Max = maxVal;
                    }
                    break;
            }

            return chartModel;
        }
    }
}
