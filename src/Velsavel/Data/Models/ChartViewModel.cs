/*
 * Holds what a chart view needs: the time range of its data, the Y axes, the sensor traces and
 * horizontal static lines. AddSensorAndData is called once per sensor. Each call widens the shared
 * time range, reuses or creates a Y axis by unit, and appends one or two traces whose Axis numbers
 * are 1-based positions in YAxes. AddStaticTrace appends reference lines and picks a default
 * colour from HTMLColours by the current line count. An axis must exist before the traces that
 * refer to it, and removing an axis would shift the numbers held by later traces.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Velsavel.Data.Types;

namespace Velsavel.Data.Models
{
    public class ChartViewModel
    {        
        /// <summary>
        /// All three lists start empty, so the Add methods can append and search without null
        /// checks.
        /// </summary>
        public ChartViewModel() {
            this.StaticLines = new List<ChartViewStaticLine>();
            this.Sensors = new List<ChartViewSensor>();
            this.YAxes = new List<ChartViewAxis>();
        }

        public DateTime TimeNow { get; set; }
        public string Id { get; set; }
        public string Type { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// DataMinSeconds and DataMaxSeconds bound the whole chart across all sensors, in seconds
        /// after the UTC-offset shift. DataMaxSecondsSpan is the longest range of any single
        /// sensor, not the max minus the min.
        /// </summary>
        public uint DataMinSeconds { get; set; }
        public uint DataMaxSeconds { get; set; }
        public uint DataMaxSecondsSpan { get; set; }
        public List<ChartViewStaticLine> StaticLines { get; set; }
        public List<ChartViewSensor> Sensors { get; set; }
        public List<ChartViewAxis> YAxes { get; set; }

        public class HTMLColours {
            public const string BLACK = "000000";
            public const string CHARCOAL="34282C";
            public const string DARKGRAY="A0A8A0";
            public const string DARKGOLDENROD="B08800";
            public const string ALICEBLUE="F0F8FF";
            public const string ANTIQUEWHITE="F0E8D0";
            public const string AQUA="00FFFF";
			public const string BLUE="0000FF";
			public const string BLUEVIOLET="8028E0";
            public const string BROWN="A02820";
			public const string BURLYWOOD="E0B880";
            public const string CADETBLUE="60A0A0";
			public const string CHARTREUSE="80FF00";
			public const string CHOCOLATE="D06820";
            public const string CORAL="FF8050";
			public const string CORNFLOWERBLUE="6090F0";
			public const string DARKBLUE="000080";
			public const string CYAN="00FFFF";
			public const string DARKCYAN="008880";
			public const string GOLD="FFD800";
			public const string LIMEGREEN="30C830";
			public const string FORESTGREEN="208820";
			public const string GREEN="008000";
			public const string RED = "FF0000";
            public const string PURPLE = "800080";
            public const string SALMON="F08070";
            public const string YELLOW = "FFFF00";
            public const string WHITE = "FFFFFF";
            /// <summary>
            /// Default static-line colours, in order, starting with black. There are 28 entries,
            /// and the index used is the number of lines already present, so a default exists while
            /// fewer than 28 lines are held.
            /// </summary>
            public static string[] ColourCodes = { BLACK, CHARCOAL, DARKGRAY, DARKGOLDENROD, ALICEBLUE, ANTIQUEWHITE, AQUA, BLUE, BLUEVIOLET, BROWN, BURLYWOOD, CADETBLUE, CHARTREUSE, CHOCOLATE, CORAL, CORNFLOWERBLUE, DARKBLUE, CYAN, DARKCYAN, GOLD, LIMEGREEN, FORESTGREEN, GREEN, RED, PURPLE, SALMON, YELLOW, WHITE };
        }

        public void AddStaticTrace(string name, double yValue, string colour = null) {
            // A line counts as existing if either its name or its Y value matches. With "Full" at
            // 35 present, adding "Refill" at 35 is ignored.
            var t = this.StaticLines.Where(q => q.Name == name || q.Value == yValue).FirstOrDefault();
            if (t != null) {
                return;//exists
            }

            // The default index counts all current lines, coloured or not, so the third line gets
            // ColourCodes[2] even if the first two had explicit colours.
            if (colour == null) {
                colour = HTMLColours.ColourCodes[this.StaticLines.Count];
            }

            this.StaticLines.Add(new ChartViewStaticLine { Name = name, Value = yValue, Colour = colour });
        }

        /// <summary>
        /// Appends the traces for one sensor. When colours is given for Aquaflex it must hold at
        /// least three entries, used as upper moisture, temperature and lower moisture.
        /// isAquaflexLower selects a single lower-moisture trace instead of the moisture and
        /// temperature pair.
        /// </summary>
        public void AddSensorAndData(SensorProfile profile, IEnumerable<ISensorData> data, string colour = null, string[] colours = null, bool isAquaflexLower = false) {
            double DT_NOW_OFFSET_SECONDS = (DateTime.Now - DateTime.UtcNow).TotalSeconds;
            string dataType = string.Empty;
            TypeDetails typeDetails = null;

            // With a profile, the type comes from the profile. Otherwise it comes from the first
            // record, and with no records the type stays empty.
            if (profile != null)
            {
                typeDetails = profile.GetDataType().GetTypeDetails();
                dataType = profile.DataType;

            }
            else
            {
                var firstRecord = data.FirstOrDefault();
                typeDetails = firstRecord != null ? firstRecord.GetType().GetTypeDetails() : null;
                dataType = typeDetails != null ? typeDetails.FullName : string.Empty;
            }

            // Empty data adds nothing and leaves the time range unchanged.
            if (data.Count() == 0)
            {
                return;
            }

            // The first sensor is detected by Sensors.Count, so if an earlier call added no
            // traces, the next call resets the range as if it were first.
            if (this.Sensors.Count == 0)
            {
                //first sensor, so set data array stats
                uint minTimeSeconds = (uint)(data.First().DataDateStamp - DT_NOW_OFFSET_SECONDS);
                uint maxTimeSeconds = (uint)(data.Last().DataDateStamp - DT_NOW_OFFSET_SECONDS);
                this.DataMaxSeconds = maxTimeSeconds;
                this.DataMinSeconds = minTimeSeconds;
                this.DataMaxSecondsSpan = maxTimeSeconds - minTimeSeconds;
            }
            else
            {
                //2nd sensor onwards, so update min and max
                uint minTimeSeconds = (uint)(data.First().DataDateStamp - DT_NOW_OFFSET_SECONDS);
                uint maxTimeSeconds = (uint)(data.Last().DataDateStamp - DT_NOW_OFFSET_SECONDS);
                // Example: a first sensor spanning 1000–5000 s gives a range of 1000–5000 and a
                // span of 4000. A second sensor spanning 3000–9000 raises the max to 9000, keeps
                // the min at 1000, and sets the span to 6000, not 8000.
                if (maxTimeSeconds > this.DataMaxSeconds) {
                    this.DataMaxSeconds = maxTimeSeconds;
                }
                if (minTimeSeconds < this.DataMinSeconds)
                {
                    this.DataMinSeconds = minTimeSeconds;
                }   
                //update span
                if (maxTimeSeconds - minTimeSeconds > this.DataMaxSecondsSpan)
                {
                    this.DataMaxSecondsSpan = maxTimeSeconds - minTimeSeconds;
                }
            }

            
            switch (dataType)
            {
                case "Velsavel.Data.Types.AquaflexData":
                    //x axis
                    //y axes
                    if (typeDetails != null)
                    {
                        // The moisture and temperature axes are looked up by unit and reused, so
                        // several Aquaflex sensors share the same two axes.
                        ChartViewAxis axisMoisture = this.YAxes.Where(q => q.Unit == "%").FirstOrDefault();
                        if (axisMoisture == null)
                        {
                            axisMoisture = new ChartViewAxis { Max = 60, Min = 0, Name = "Volumetric Moisture", Unit = "%" };
                            this.YAxes.Add(axisMoisture);
                        }

                        ChartViewAxis axisTemp = this.YAxes.Where(q => q.Unit == "°C").FirstOrDefault();
                        if (axisTemp == null)
                        {
                            axisTemp = new ChartViewAxis { Max = 30, Min = 0, Name = "Soil Temperature", Unit = "°C" };
                            this.YAxes.Add(axisTemp);
                        }

                        int iAxisMoisture = this.YAxes.IndexOf(axisMoisture);
                        int iAxisTemp = this.YAxes.IndexOf(axisTemp);
                     
                        // Without explicit colours, the first three Aquaflex entries from
                        // GetChartTraceColour are used.
                        if (colours == null) {
                            colours = new string[] { typeDetails.GetChartTraceColour()[0], typeDetails.GetChartTraceColour()[1], typeDetails.GetChartTraceColour()[2] };
                        }
                        // An upper sensor adds moisture and temperature traces named after the
                        // profile. A lower sensor adds only a moisture trace, on the same percent
                        // axis, in the third colour.
                        if (!isAquaflexLower)
                        {
                            //Traces
                            var sensorMoisture = new ChartViewSensor { Name = string.Format("{0} {1}", profile != null ? profile.Name : string.Empty, "%"), Axis = iAxisMoisture + 1, Color = colours[0], Data = new List<ChartViewDataPoint>() };
                            this.Sensors.Add(sensorMoisture);
                            var sensorTemp = new ChartViewSensor { Name = string.Format("{0} {1}", profile != null ? profile.Name : string.Empty, "°C"), Axis = iAxisTemp + 1, Color = colours[1], Data = new List<ChartViewDataPoint>() };
                            this.Sensors.Add(sensorTemp);
                            // Each record must be an AquaflexData, or the typed foreach throws
                            // InvalidCastException.
                            foreach (AquaflexData record in data)
                            {
                                sensorMoisture.Data.Add(new ChartViewDataPoint { time = (record.DataDateStamp - DT_NOW_OFFSET_SECONDS) * 1000, value = record.Moisture });
                                sensorTemp.Data.Add(new ChartViewDataPoint { time = (record.DataDateStamp - DT_NOW_OFFSET_SECONDS) * 1000, value = record.Temperature });
                            }
                        }
                        else {
                            var sensorMoistureLower = new ChartViewSensor { Name = string.Format("{0} Lower {1}", profile != null ? profile.Name : string.Empty, "%"), Axis = iAxisMoisture + 1, Color = colours[2], Data = new List<ChartViewDataPoint>() };
                            this.Sensors.Add(sensorMoistureLower);
                            foreach (AquaflexData record in data)
                            {
                                sensorMoistureLower.Data.Add(new ChartViewDataPoint { time = (record.DataDateStamp - DT_NOW_OFFSET_SECONDS) * 1000, value = record.Moisture });
                            }
                        }
                    }

                    break;
                default://generic single value
                    // Only types whose details report GenericSingleValueData as the base type get
                    // a trace. Other types still widen the time range but add nothing.
                    if (typeDetails != null && typeDetails.BaseType != null && typeDetails.BaseType == typeof(GenericSingleValueData))
                    {
                        // The axis unit and name come from the first record alone.
                        var firstRecord = data.First() as GenericSingleValueData;
                        string axisUnit = firstRecord.GetDataUnitsStrings()[0];
                        string axisName = firstRecord.GetDataNameStrings()[0];

                        ChartViewAxis axis = this.YAxes.Where(q => q.Unit == axisUnit).FirstOrDefault();
                        if (axis == null)
                        {
                            axis = new ChartViewAxis { Max = 60, Min = 0, Name = axisName, Unit = axisUnit };
                            this.YAxes.Add(axis);
                        }

                        int iAxis = this.YAxes.IndexOf(axis);

                        var sensor = new ChartViewSensor { Name = string.Format("{0}({1})", axisName, axisUnit), Axis = iAxis + 1, Color = typeDetails.GetChartTraceColour()[0], Data = new List<ChartViewDataPoint>() };
                        this.Sensors.Add(sensor);
                        double maxVal = 0;
                        foreach (GenericSingleValueData record in data)
                        {
                            if (record.Value > maxVal)
                            {
                                maxVal = record.Value;
                            }
                            sensor.Data.Add(new ChartViewDataPoint { time = (record.DataDateStamp - DT_NOW_OFFSET_SECONDS) * 1000, value = record.Value });
                            
                        }
                        // A new axis starts at Max 60, but that is overwritten here because this
                        // sensor is the only one on it. On a shared axis, Max is only ever raised.
                        // Example: a first sensor peaking at 20 sets 22, and a second peaking at
                        // 10 gives 11, which leaves the Max at 22.
                        maxVal = maxVal + (maxVal * 0.1);
                        if (maxVal > axis.Max || this.Sensors.Count(q => q.Axis == sensor.Axis) == 1)
                        {
                            axis.Max = maxVal;
                        }
                    }
                    break;
            }
        }
    }
}
