/*
 * Date helpers: one marks a nullable time as UTC without shifting its clock value, the others are
 * extension forms of SensorData's int timestamp conversions.
 */
using System;
using Velsavel.Data.Types;

namespace Velsavel.Data
{
    public static class JavaScriptDateConverter
    {
        /// <summary>
        /// The stored time marked as UTC, so that it serializes as UTC
        /// </summary>
        public static DateTime? AsKindUtc(DateTime? value)
        {
            // Null stays null; only the Kind changes, so 14:00 Local becomes 14:00 Utc, not a
            // converted time.
            return value.HasValue ? DateTime.SpecifyKind(value.Value, DateTimeKind.Utc) : value;
        }
    }

    public static class VelsavelDataDateTimeConverter
    {
        /// <summary>
        /// Both directions forward to SensorData, so the timestamp rules live there only.
        /// </summary>
        public static int ToSensorDataTimestampUtc(this DateTime value)
        {
            return SensorData.ToUtcTimestamp(value);
        }

        public static DateTime FromSensorDataTimestampUtc(this int timestamp)
        {
            return SensorData.ToUtcDateTime(timestamp);
        }
    }
}
