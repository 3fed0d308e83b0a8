/*
 * Station record contract that combines the management audit fields with stored preferences. It
 * adds optional connection, company and config references and a GPS position. It also carries
 * identifying strings, inactive and ignored flags, and an optional last contact time.
 */
using System;

namespace Velsavel.Data.Types
{
    public interface IStationProfile : IManagementProfile, IStoredPreferences
    {
        int? ConnectionId { get; set; }

        /// <summary>
        /// These are three separate nullable company references, and none of them is required.
        /// </summary>
        int? CompanyId { get; set; }
        int? ManagementCompanyId { get; set; }
        int? SchemeCompanyId { get; set; }
        int? ConfigId { get; set; }
        
        string ConfigType { get; set; }
        
        double? GPSLat { get; set; }
        
        double? GPSLong { get; set; }
        
        /// <summary>
        /// Unique identifier for a device.
        /// </summary>
        string UID { get; set; }

        string ProductCode { get; set; }

        string Name { get; set; }

        string Site { get; set; }

        string Location { get; set; }

        string NetworkUid { get; set; }

        bool IsInactive { get; set; }
        
        bool IsIgnored { get; set; }
        
        DateTime? LastContactTime { get; set; }
    }
}
