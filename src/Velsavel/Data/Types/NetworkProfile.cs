/*
 * Describes a company's network of devices with management and scheme company links, identifiers,
 * software version, GPS position and last contact time, plus the preferences JSON columns from its
 * base.
 */
using System;
using ServiceStack.DataAnnotations;

namespace Velsavel.Data.Types
{
    /// <summary>
    /// A company's network of phenometers such as an irrigation district, or a collection of city streets.
    /// - Data saved in JSON Format
    /// </summary>
    public class NetworkProfile : StoredPreferencesManagementTable
    {
        [References(typeof(CompanyProfile))]
        public int? CompanyId { get; set; }
        /// <summary>
        /// Only CompanyId carries a References attribute; ManagementCompanyId and SchemeCompanyId
        /// are plain nullable ints.
        /// </summary>
        public int? ManagementCompanyId { get; set; }
        public int? SchemeCompanyId { get; set; }

        [Index, StringLength(300)]
        public string ReferenceIds { get; set; }
        public DateTime? LastContactTime { get; set; }
        /// <summary>
        /// Not stored: setting converts a value to UTC into LastContactTime and null clears it,
        /// while reading passes the stored value through JavaScriptDateConverter.AsKindUtc.
        /// </summary>
        [Ignore, SQLite.Ignore]
        public DateTime? LastContactTimeUtc { get { return JavaScriptDateConverter.AsKindUtc(LastContactTime); } set { LastContactTime = value.HasValue ? value.Value.ToUniversalTime() : value; } }
        public string NetworkType { get; set; }
        public string ProductCode { get; set; }
        public string Name { get; set; }
        public string NetworkLetters { get; set; }
        public string NetworkCode { get; set; }
        public string UID { get; set; }
        public string NetworkAddress { get; set; }
        public string OperatingSystem { get; set; }
        public string Version { get; set; }
        public double? GPSLat { get; set; }
        public double? GPSLong { get; set; }
        public double? GPSAccuracy { get; set; }
        public string Notes { get; set; }
    }
}
