/*
 * Numeric codes for the kinds of sensor reading in the Aquaflex data. Each member has an explicit
 * value, so its number, not its declaration order, identifies it. The numbers are not contiguous:
 * 3, 15 to 17 and 28 are unused, and the block 1415 to 1421 is declared between 14 and 18.
 */
namespace Velsavel.Data.Aquaflex
{
	public enum AquaflexDatabaseSensorType
    {
        Aquaflex = 1,
        AquaflexTemp = 2,

        // Added to support multiple external temp sensors
        AirTemperture = 4,

        FlowMeterInput1 = 5,
        FlowMeterInput2 = 6,
        ActiveTimeInput1 = 7,
        ActiveTimeInput2 = 8,
        AirTempertureImmediate = 9,
        ActiveTimeInput1Immediate = 10,
        ActiveTimeInput2Immediate = 11,
        RainGaugeInput1 = 12,
        RainGaugeInput2 = 13,

        // Added to support multiple external analog sensors
        Analog = 14,

        /// <summary>
        /// These codes sit far above the others, so a range check over 1 to 38 misses them.
        /// </summary>
        Hydrologger = 1415,
        BatteryVoltage = 1416,
        PT12 = 1417,
        SonTekFlow = 1418,
        SonTekStage = 1419,
        SonTekVelocity = 1420,

        // Hands Off
        AirForce = 1421,

        FlowMeterInput3 = 18,
        FlowMeterInput4 = 19,
        ActiveTimeInput3 = 20,
        ActiveTimeInput4 = 21,
        RainGaugeInput3 = 22,
        RainGaugeInput4 = 23,
        StateInput1 = 24,
        StateInput2 = 25,
        StateInput3 = 26,
        StateInput4 = 27,
        SystemTemperature = 29,
        AlarmInput1 = 30,
        AlarmInput2 = 31,
        AlarmInput3 = 32,
        AlarmInput4 = 33,
        Coordinate = 34,

        ModbusPort1 = 35,
        ModbusPort2 = 36,

        // 03 can now receive SDI 12 sensors
        SDI12 = 37,
        Other = 38,
    }
}
