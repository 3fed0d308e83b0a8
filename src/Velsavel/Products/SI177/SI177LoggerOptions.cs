/*
 * Static lookup tables that turn display labels into the integer or enum values used for logger
 * settings. Each table is public, static and not readonly, so every caller shares and can alter
 * one instance.
 */
using System.Collections.Generic;

namespace Velsavel.Products.SI177
{
    public class SI177LoggerOptions
    {
        public static Dictionary<string, int> AquaflexCalibrations = new Dictionary<string, int> { 
        {"Disabled", 0}, 
        {"Sand to Silt Loam", 1}, 
        {"Clay", 2}
        };

        /// <summary>
        /// Each value is a power-of-ten exponent matching its label: "÷100" gives -2, that is 10^-2
        /// = 0.01, and "x1000" gives 3, that is 10^3.
        /// </summary>
        public static Dictionary<string, int> SensorScales = new Dictionary<string, int>
        {{"÷1000", -3},
         {"÷100", -2},
         {"÷10", -1},
         {"x1", 0},
         {"x10", 1},
         {"x100", 2},
         {"x1000", 3}
        };

        /// <summary>
        /// All six raingauge labels map to the same Raingauge member, so the value alone cannot
        /// recover which label was chosen, and the resolution in the label is not carried by the
        /// value.
        /// </summary>
        public static Dictionary<string, ble_af_digitalconfig_t.ble_af_raingaugeconfig_t_SensorType> DigitalSensorType = new Dictionary<string, ble_af_digitalconfig_t.ble_af_raingaugeconfig_t_SensorType>
        { {"Disabled",                  ble_af_digitalconfig_t.ble_af_raingaugeconfig_t_SensorType.Disabled}, 
          {"Raingauge .2mm",            ble_af_digitalconfig_t.ble_af_raingaugeconfig_t_SensorType.Raingauge},
          {"Raingauge .3mm",            ble_af_digitalconfig_t.ble_af_raingaugeconfig_t_SensorType.Raingauge},
          {"Raingauge .5mm",            ble_af_digitalconfig_t.ble_af_raingaugeconfig_t_SensorType.Raingauge},
          {"Raingauge 1.0mm",           ble_af_digitalconfig_t.ble_af_raingaugeconfig_t_SensorType.Raingauge},
          {"Raingauge 0.1\"",           ble_af_digitalconfig_t.ble_af_raingaugeconfig_t_SensorType.Raingauge},
          {"Raingauge 0.2\"",           ble_af_digitalconfig_t.ble_af_raingaugeconfig_t_SensorType.Raingauge},
          {"Volume",                    ble_af_digitalconfig_t.ble_af_raingaugeconfig_t_SensorType.Volume}
        };

        /// <summary>
        /// Unlike the digital table, each of the three labels maps to a distinct enum member, so
        /// this mapping can be reversed.
        /// </summary>
        public static Dictionary<string, ble_af_analogconfig_t.ble_af_airtempconfig_t_SensorType> AnalogSensorType = new Dictionary<string, ble_af_analogconfig_t.ble_af_airtempconfig_t_SensorType>
        { {"Disabled",                  ble_af_analogconfig_t.ble_af_airtempconfig_t_SensorType.Disabled}, 
          {"Temperature",               ble_af_analogconfig_t.ble_af_airtempconfig_t_SensorType.Temperature},
          {"Analog",                    ble_af_analogconfig_t.ble_af_airtempconfig_t_SensorType.Analog}
        };
    }
}
