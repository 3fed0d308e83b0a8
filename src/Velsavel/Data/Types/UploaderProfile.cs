using System;
using ServiceStack.DataAnnotations;

namespace Velsavel.Data.Types
{
    /// <summary>
    /// An upload profile that sets what to upload to each remote end point and when.
    /// </summary>
    public class UploaderProfile : StoredPreferencesManagementTable
    {
        public string Name { get; set; }
        public string RemoteUrl { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string UploadType { get; set; }
        /// <summary>
        /// Both counts default to 0 when not set.
        /// </summary>
        public int MaxDataPerFile { get; set; }
        public int UploadPeriodMinutes { get; set; }
        /// <summary>
        /// Defaults to false, so a new profile is off until enabled.
        /// </summary>
        public bool Enabled { get; set; }
        public DateTime? LastUploadTime { get; set; }
    }

    /// <summary>
    /// Pairs of sensor + station id's that are associated with a Upload Type.
    /// When querying, see if no items are present, which means to upload all.
    /// </summary>
    public class UploaderProfileItem : ManagementTableBase
    {
        /// <summary>
        /// The upload profile scope to use for these items.
        /// </summary>
        [Index, SQLite.Indexed]
        public int UploaderProfileId { get; set; }
        /// <summary>
        /// The item scope is an indexed, required profile id without a declared reference. The
        /// station and sensor links are optional.
        /// </summary>
        public int? StationProfileId { get; set; }
        public int? SensorProfileId { get; set; }
        public string SensorUid { get; set; }
        
        /// <summary>
        /// This is the latest timestamp uploaded for this given sensor + station item.
        /// </summary>
        public int? LatestTimestamp { get; set; }

        /// <summary>
        /// A switch for this specific item.  The master switch is in the UploaderProfile table.
        /// </summary>
        public bool Enabled { get; set; }

        public string PortableUid { get; set; }
    }
}
