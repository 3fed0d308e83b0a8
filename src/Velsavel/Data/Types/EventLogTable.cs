/*
 * Defines an event log row with a priority, time, source, message, data, an indexed category and
 * an indexed object type. The nested enum and constants give the fixed priority levels and
 * category strings written into it.
 */
using System;
using ServiceStack.DataAnnotations;

namespace Velsavel.Data.Types
{
    public class EventLogTable
    {
        [AutoIncrement, PrimaryKey, SQLite.AutoIncrement, SQLite.PrimaryKey]
        public int Id { get; set; }

        public int Priority { get; set; }
        public DateTime Time { get; set; }
        public string Source { get; set; }

        /// <summary>
        /// Category and ObjectType carry only the ServiceStack index attribute, not the SQLite one.
        /// </summary>
        [Index]
        public string Category { get; set; }

        public string Message { get; set; }
        public string Data { get; set; }

        [Index]
        public string ObjectType { get; set; }
        public string ObjectId { get; set; }

        /// <summary>
        /// Default numbering gives Info 0, Warning 1, Error 2 and Critical 3, the range an int
        /// Priority can hold from this enum.
        /// </summary>
        public enum Priorities
        {
            Info,
            Warning,
            Error,
            Critical
        }

        public class Categories
        {
            public const string ServerEvent = "ServerEvent";
            public const string LoginEvent = "LoginEvent";
            public const string UploaderEvent = "UploaderEvent";
            public const string DatabaseModifed = "DatabaseModifed";
            public const string DeviceEvent = "DeviceEvent";
            public const string DeviceReport = "DeviceReport";
            public const string DeviceError = "DeviceError";
        }
    }
}
