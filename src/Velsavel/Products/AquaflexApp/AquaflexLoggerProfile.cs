using System;
using Velsavel.Data.Types;

namespace Velsavel.Products.AquaflexApp
{
    /// <summary>
    /// A logger the app has connected to, with the time of its latest downloaded data
    /// </summary>
    public class AquaflexLoggerProfile : ManagementTableBase
    {
        /// <summary>
        /// SQLite keeps an index on this column, so lookups by Serial avoid a table scan.
        /// </summary>
        [SQLite.Indexed]
        public string Serial { get; set; }
        public string Aquaflex1Serial { get; set; }
        public string Aquaflex2Serial { get; set; }
        public string ConnectionType { get; set; }
        public DateTime? LastContactTime { get; set; }

        /// <summary>
        /// UTC timestamp (seconds since 1970) of the latest record downloaded from the logger
        /// </summary>
        public int LatestDataTimestamp { get; set; }
    }
}
