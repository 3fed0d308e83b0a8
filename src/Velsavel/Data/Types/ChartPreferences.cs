using System;
using System.Collections.Generic;

namespace Velsavel.Data.Types
{
    /// <summary>
    /// The preferences of a chart profile: its shown range and its fixed axis ranges
    /// </summary>
    public class ChartPreferences
    {
        public class AxisSetting
        {
            public string Key { get; set; }
            public double Min { get; set; }
            public double Max { get; set; }
        }

        /// <summary>
        /// Axes starts as an empty list, so callers can add axis settings without a null check.
        /// </summary>
        public ChartPreferences()
        {
            Axes = new List<AxisSetting>();
        }

        public DateTime? FromUtc { get; set; }
        public DateTime? ToUtc { get; set; }
        public List<AxisSetting> Axes { get; set; }
        public bool Use9amTemperature { get; set; }
    }

    /// <summary>
    /// The preferences of a sensor profile: its limits, shown as static lines on charts
    /// </summary>
    public class SensorPreferences
    {
        public class Limit
        {
            public bool Enabled { get; set; }
            public double? Low { get; set; }
            public double? High { get; set; }
            public string Name { get; set; }
        }

        /// <summary>
        /// Unlike Axes, this list is not created by a constructor and stays null until it is set.
        /// </summary>
        public List<Limit> Limits { get; set; }
    }
}
