/*
 * Each constant is spelled as the namespace-qualified name of a data class in this namespace. The
 * compiler does not tie these strings to the types, so a class that is renamed or moved leaves its
 * constant unchanged. PercentData appears last, out of the alphabetical order that the others
 * follow.
 */
namespace Velsavel.Data.Types
{
    public class SensorDataTypes
    {
        public const string AnalogData = "Velsavel.Data.Types.AnalogData";
        public const string AquaflexData = "Velsavel.Data.Types.AquaflexData";
        public const string CoordinateData = "Velsavel.Data.Types.CoordinateData";
        public const string DepthData = "Velsavel.Data.Types.DepthData";
        public const string DigitalActiveTimeData = "Velsavel.Data.Types.DigitalActiveTimeData";
        public const string DigitalStateData = "Velsavel.Data.Types.DigitalStateData";
        public const string TemperatureData = "Velsavel.Data.Types.TemperatureData";
        public const string VoltageData = "Velsavel.Data.Types.VoltageData";
        public const string VolumeData = "Velsavel.Data.Types.VolumeData";
        public const string PercentData = "Velsavel.Data.Types.PercentData";
    }
}
