using System;
using Velsavel.Data.Types;

namespace Velsavel
{
    /// <summary>
    /// Conversions between DateTime, time zones and the loggers' UTC timestamps (seconds since 1970)
    /// </summary>
    public static class DateTimeExtensions
    {
        /// <summary>
        /// Casts SensorData's int seconds to uint with no range check.
        /// </summary>
        public static uint ToUtcTimestamp(this DateTime value)
        {
            return (uint)SensorData.ToUtcTimestamp(value);
        }

        public static DateTime ToLocalDateTime(this uint timestamp)
        {
            return SensorData.ToLocalDateTime((int)timestamp);
        }

        public static DateTime ToTimeZoneFromUtc(this DateTime utc, TimeZoneInfo timeZone)
        {
            // The kind is forced to Utc because ConvertTimeFromUtc throws for a Local value. A
            // null zone means the machine's local zone.
            return TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utc, DateTimeKind.Utc), timeZone ?? TimeZoneInfo.Local);
        }

        public static DateTime ToUTCFromTimezone(this DateTime time, TimeZoneInfo timeZone)
        {
            // Unspecified makes ConvertTimeToUtc read the value as a time in the given zone,
            // whatever kind it arrived with.
            return TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(time, DateTimeKind.Unspecified), timeZone ?? TimeZoneInfo.Local);
        }

        /// <summary>
        /// The time in the standard time of the zone, without daylight saving, as the loggers keep it
        /// </summary>
        public static DateTime ToTimeZoneNonDST(this DateTime time, TimeZoneInfo timeZone)
        {
            // BaseUtcOffset ignores adjustment rules, so summer times are not shifted. Example:
            // 12:00 UTC with a +10:00 base offset gives 22:00, even while daylight saving is on.
            return DateTime.SpecifyKind(time.ToUniversalTime() + (timeZone ?? TimeZoneInfo.Local).BaseUtcOffset, DateTimeKind.Unspecified);
        }

        public static DateTime ToUTCFromNonDST(this DateTime time, TimeZoneInfo timeZone)
        {
            // Inverse of ToTimeZoneNonDST: subtracts the base offset only.
            return DateTime.SpecifyKind(time - (timeZone ?? TimeZoneInfo.Local).BaseUtcOffset, DateTimeKind.Utc);
        }

        /// <summary>
        /// An OLE automation date (as OxyPlot's date axes hold them) as a DateTime of the kind, or in the time zone
        /// </summary>
        public static DateTime FromOADate(this double value, DateTimeKind kind = DateTimeKind.Unspecified, TimeZoneInfo timeZone = null)
        {
            var date = DateTime.FromOADate(value);
            if (timeZone != null)
            {
                // With a zone, the OA date is read as UTC and the kind argument is ignored.
                return TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(date, DateTimeKind.Utc), timeZone);
            }
            return DateTime.SpecifyKind(date, kind);
        }
    }
}
