/*
 * Holds the display units and value converters for each reading kind, plus the lists of units a
 * user can pick for rainfall and temperature. Each ValueUnitConverters instance stores unit
 * strings and raises UnitsChanged when one of them changes. It pairs each unit with a converter
 * delegate, whose default methods read the current unit at every call. A static Default instance
 * can be swapped, and DefaultConvertersChanged is raised when it is.
 */
using System;

namespace Velsavel.Data
{
    public class ValueUnitOptions
    {
        /// <summary>
        /// These unit strings match the ones the converters switch on ("mm", "inches", "°C", "°F").
        /// The getters return the same array instances, so any change a caller makes is seen by
        /// every other caller.
        /// </summary>
        private static ValueUnitOption[] rainfallUnitOptions = new ValueUnitOption[]{
                                                                                  new ValueUnitOption("Millimeters", "mm"),
                                                                                  new ValueUnitOption("Inches", "inches")
                                                                              };

        private static ValueUnitOption[] temperatureUnitOptions = new ValueUnitOption[]{
                                                                                     new ValueUnitOption("Celsius", "°C"),
                                                                                     new ValueUnitOption("Fahrenheit", "°F")
                                                                                 };


        public static ValueUnitOption[] RainfallUnitOptions
        {
            get { return rainfallUnitOptions; }
        }

        public static ValueUnitOption[] TemperatureUnitOptions
        {
            get { return temperatureUnitOptions; }
        }

    }

    public class ValueUnitOption
    {
        public string Name
        {
            get;
            private set;
        }

        public string Unit
        {
            get;
            private set;
        }

        public ValueUnitOption(string name, string unit)
        {
            Name = name;
            Unit = unit;
        }
    }

    public class ValueUnitConverters
    {
        // Backing for Default
        private static ValueUnitConverters defaultConverters = new ValueUnitConverters();

        private string _rainfallUnit;
        private string _temperatureUnit;
        private string _voltageUnit;
        private string _volumeUnit;
        private string _moistureUnit;
        private string _depthUnit;
        private string _flowUnit;
        private string _percentUnit;



        /// <summary>
        /// Raised by a unit setter only when the new value differs from the old one; replacing a
        /// converter delegate raises nothing.
        /// </summary>
        public event EventHandler UnitsChanged;

        public string RainfallUnit
        {
            get { return _rainfallUnit; }
            set
            {
                if (_rainfallUnit != value)
                {
                    _rainfallUnit = value;
                    OnUnitsChanged();
                }
            }
        }

        /// <summary>
        /// By default this is bound to this instance's defaultRainfallConvert, which reads
        /// RainfallUnit on every call, so changing the unit changes its output without replacing
        /// the delegate.
        /// </summary>
        public ValueUnitConverter RainfallConvert { get; set; }

        public string TemperatureUnit
        {
            get { return _temperatureUnit; }
            set
            {
                if (_temperatureUnit != value)
                {
                    _temperatureUnit = value;
                    OnUnitsChanged();
                }
            }
        }

        public ValueUnitConverter TemperatureConvert { get; set; }

        /// <summary>
        /// The constructor never sets this unit, so it stays null until assigned.
        /// </summary>
        public string VoltageUnit
        {
            get { return _voltageUnit; }
            set
            {
                if (_voltageUnit != value)
                {
                    _voltageUnit = value;
                    OnUnitsChanged();
                }
            }
        }

        public ValueUnitConverter VoltageConvert { get; set; }

        public string VolumeUnit
        {
            get { return _volumeUnit; }
            set
            {
                if (_volumeUnit != value)
                {
                    _volumeUnit = value;
                    OnUnitsChanged();
                }
            }
        }

        public ValueUnitConverter VolumeConvert { get; set; }

        public string MoistureUnit
        {
            get { return _moistureUnit; }
            set
            {
                if (_moistureUnit != value)
                {
                    _moistureUnit = value;
                    OnUnitsChanged();
                }
            }
        }
        public ValueUnitConverter MoistureConvert { get; set; }

        public string DepthUnit
        {
            get { return _depthUnit; }
            set
            {
                if (_depthUnit != value)
                {
                    _depthUnit = value;
                    OnUnitsChanged();
                }
            }
        }

        public ValueUnitConverter DepthConvert { get; set; }

        public string FlowUnit
        {
            get { return _flowUnit; }
            set
            {
                if (_flowUnit != value)
                {
                    _flowUnit = value;
                    OnUnitsChanged();
                }
            }
        }

        public ValueUnitConverter FlowConvert { get; set; }

        public string PercentUnit
        {
            get
            {
                return _percentUnit;
            }
            set
            {
                if (_percentUnit != value)
                {
                    _percentUnit = value;
                    OnUnitsChanged();
                }
            }
        }

        public ValueUnitConverter PercentConvert { get; set; }

        public static event EventHandler DefaultConvertersChanged;

        /// <summary>
        /// Assigning null installs a fresh instance with the constructor defaults. The event fires
        /// only when the reference actually changes, with the new default as sender; unit changes
        /// on the current default raise that instance's UnitsChanged instead.
        /// </summary>
        public static ValueUnitConverters Default
        {
            get
            {
                return defaultConverters;
            }
            set
            {
                if (value == null)
                    value = new ValueUnitConverters();

                if (value != defaultConverters)
                {
                    defaultConverters = value;

                    if (DefaultConvertersChanged != null)
                    {
                        DefaultConvertersChanged(defaultConverters, new EventArgs());
                    }
                }
            }
        }

        /// <summary>
        /// The unit setters run here before anyone can subscribe, so no UnitsChanged handler runs
        /// during construction. All converters except rainfall, temperature and flow pass values
        /// through unchanged.
        /// </summary>
        public ValueUnitConverters()
        {
            RainfallUnit = "mm";
            TemperatureUnit = "°C";
            VolumeUnit = "l";
            MoistureUnit = "%";
            DepthUnit = "m";
            FlowUnit = "l/s";
            PercentUnit = "%";

            RainfallConvert = new ValueUnitConverter(defaultRainfallConvert);
            TemperatureConvert = new ValueUnitConverter(defaultTempConvert);
            VolumeConvert = new ValueUnitConverter(defaultConvert);
            MoistureConvert = new ValueUnitConverter(defaultConvert);
            VoltageConvert = new ValueUnitConverter(defaultConvert);
            DepthConvert = new ValueUnitConverter(defaultConvert);
            FlowConvert = new ValueUnitConverter(defaultFlowConvert);
            PercentConvert = new ValueUnitConverter(defaultConvert);
        }

        private double defaultConvert(double value)
        {
            return value;
        }

        /// <summary>
        /// Multiplies by 1000 for mm or by 39.3701, the number of inches per metre, for inches; any
        /// unknown unit falls back to mm. For example, 0.003 becomes 3 mm or about 0.118 inches.
        /// </summary>
        private double defaultRainfallConvert(double value)
        {
            switch (RainfallUnit)
            {
                case "inches":
                    return value * 39.3701;
                case "mm":
                default:
                    return value * 1000;
            }
        }

        /// <summary>
        /// Converts Fahrenheit as × 1.8 + 32, so 20 becomes 68; any other unit returns the value
        /// unchanged.
        /// </summary>
        private double defaultTempConvert(double value)
        {
            switch (TemperatureUnit)
            {
                case "°F":
                    return (value * 1.8) + 32.0;
                case "°C":
                default:
                    return value;
            }
        }

        /// <summary>
        /// Ignores FlowUnit and always divides by 3,600,000, so 7,200,000 becomes 2.
        /// </summary>
        private double defaultFlowConvert(double value)
        {
            return value / (1000.0 * 3600.0);
        }

        private void OnUnitsChanged()
        {
            if (UnitsChanged != null)
            {
                UnitsChanged(this, new EventArgs());
            }
        }
    }
}
