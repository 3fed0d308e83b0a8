/*
 * Builds UID strings by joining a network code padded to four digits, a station number padded to
 * two, and an optional sensor type written as two digits. Each overload normalizes its inputs and
 * passes them down to the prefix-plus-type form, e.g. network 12, station 3 and type 5 give
 * "00120305", while a null type leaves the prefix alone.
 */
using Velsavel.Data.Aquaflex;

namespace Velsavel.Data
{
    public class Uid
    {
        public static string GetCyvevoUID(int networkCode, int networkNumber, int? aquaflexSensorType = null)
        {
            var strnetworkCode = networkCode.ToString("D4");
            var strstationNumber = networkNumber.ToString("D2");
            return GetCyvevoUID(strnetworkCode, strstationNumber, aquaflexSensorType);
        }

        public static string GetCyvevoUID(string network, string stationNumber, int? aquaflexSensorType = null)
        {
            while (network.Length < 4)
                network = "0" + network;
            // Adds at most one zero, so "" becomes "0"; longer values are never shortened, here or
            // in the network loop above.
            if (stationNumber.Length < 2) stationNumber = "0" + stationNumber;
            return GetCyvevoUID(string.Format("{0}{1}", network, stationNumber), aquaflexSensorType);
        }

        public static string GetCyvevoUID(string prefix, AquaflexDatabaseSensorType aquaflexSensorType)
        {
            return GetCyvevoUID(prefix, (int)aquaflexSensorType);
        }

        public static string GetCyvevoUID(string prefix, int? aquaflexSensorType = null)
        {
            return string.Format
                    ("{0}{1}", prefix, (aquaflexSensorType != null) ? aquaflexSensorType.Value.ToString("D2") : "");
        }
    }
}
