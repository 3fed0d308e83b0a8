/*
 * Builds a health string for a station report by appending warnings, each ending in ", ": logging
 * stopped, battery below 12,200 mV, or last upload more than 48 hours before now (UTC). A null or
 * healthy report gives an empty string.
 */
using System;
using Velsavel.Data.Cyvevo;

namespace Velsavel.Data.Cyvevo
{
	public static class CyvevoDbExtensions
	{
		public static string GetStationHealth(this CyvevoStationReport report)
        {
            string health = string.Empty;
            if (report != null)
            {
                // LastUploadTimeStamp counts seconds from the Unix epoch; a missing value gives
                // 1970, so the report is flagged as stale.
                var dtLastUpload = new DateTime(1970, 01, 01).AddSeconds(report.LastUploadTimeStamp.GetValueOrDefault()); //utctime

                if (!report.IsLogging)
                {
                    health += "Logging stopped, ";
                }
                if (report.BatteryLevelmV.HasValue)
                {
                    if (report.BatteryLevelmV.Value < (12 * 1000) + 200)
                    {
                        health += "Low Battery, ";
                    }
                }
                if ((DateTime.UtcNow - dtLastUpload).TotalHours > 48)
                {
                    health += "Stale data, ";
                }
            }
            return health;
        }
	}
}
