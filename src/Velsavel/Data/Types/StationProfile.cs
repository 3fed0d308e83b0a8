using System;
using System.Linq;
using ServiceStack.DataAnnotations;

namespace Velsavel.Data.Types
{
    /// <summary>
    /// A station such as a spoon, moisture probe, or OLtr.  Phenometers are the device type.
    /// A phenometer contains stations.  Each station contains sensors.
    /// </summary>
    public class StationProfile : StoredPreferencesManagementTable, IStationProfile, IManagementProfile, IStoredPreferences
    {
        /// <summary>
        /// The connection id from the system's database connection settings.
        /// </summary>
        public int? ConnectionId { get; set; }

        /// <summary>
        /// CompanyId is indexed under both mappers. The other two company links are references
        /// without an index.
        /// </summary>
        [References(typeof(CompanyProfile)), Index, SQLite.Indexed]
        public int? CompanyId { get; set; }

        [References(typeof(CompanyProfile))]
        public int? ManagementCompanyId { get; set; }

        [References(typeof(CompanyProfile))]
        public int? SchemeCompanyId { get; set; }

        /// <summary>
        /// ConfigId and ConfigType are stored as given, with no declared reference.
        /// </summary>
        public int? ConfigId { get; set; }

        public string ConfigType { get; set; }

        /// <summary>
        /// Text limited to 300 characters and indexed.
        /// </summary>
        [Index, StringLength(300)]
        public string ReferenceIds { get; set; }

        public string ConnectionType { get; set; }

        public double? GPSLat { get; set; }

        public double? GPSLong { get; set; }
        public double? GPSAccuracy { get; set; }

        public string UID { get; set; }
        public string NetworkAddress { get; set; }
        public string NetworkNumber { get; set; }
        public string NetworkUid { get; set; }

        /// <summary>
        /// The string name/address of the phenometer. ex: 00-00-00
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// The name of the site the phenometer is installed at.
        /// </summary>
        public string Site { get; set; }

        /// <summary>
        /// The location of the station at the physical site.
        /// </summary>
        public string Location { get; set; }

        /// <summary>
        /// The product code
        /// </summary>
        public string ProductCode { get; set; }

        /// <summary>
        /// The version of the phenometer system software it's using.
        /// </summary>
        public string Version { get; set; }

        public string Notes { get; set; }

        public string TimeZoneId { get; set; }

        /// <summary>
        /// Both flags default to false, so a new station counts as active and not ignored.
        /// </summary>
        public bool IsInactive { get; set; }
        public bool IsIgnored { get; set; }

        public DateTime? InstallTime { get; set; }
        
        public DateTime? LastContactTime { get; set; }

        public DateTime? LastestData { get; set; }


        /// <summary>
        /// These three properties are not columns; each wraps the stored time beside it. Setters
        /// convert to UTC first, treating an unspecified kind as local time, and null passes
        /// through. LatestDataTimeUtc reads and writes LastestData.
        /// </summary>
        [ServiceStack.DataAnnotations.Ignore, SQLite.Ignore]
        public DateTime? InstallTimeUtc { get { return JavaScriptDateConverter.AsKindUtc(InstallTime); } set { InstallTime = value.HasValue ? value.Value.ToUniversalTime() : value; } }
        
        [ServiceStack.DataAnnotations.Ignore, SQLite.Ignore]
        public DateTime? LastContactTimeUtc { get { return JavaScriptDateConverter.AsKindUtc(LastContactTime); } set { LastContactTime = value.HasValue ? value.Value.ToUniversalTime() : value; } }
        
        [ServiceStack.DataAnnotations.Ignore, SQLite.Ignore]
        public DateTime? LatestDataTimeUtc { get { return JavaScriptDateConverter.AsKindUtc(LastestData); } set { LastestData = value.HasValue ? value.Value.ToUniversalTime() : value; } }
    }
}
