/*
 * Sensor contract that extends the management fields with optional company, config and GPS values,
 * plus name, UID, type and latest data time.
 */
using System;
using BF = System.Reflection.BindingFlags;

namespace Velsavel.Data.Types
{
    public interface ISensor : IManagementProfile
    {
        int? CompanyId { get; set; }
		
        int? ConfigId { get; set; }

        DateTime LatestDataTimeStamp { get; set; }

        double? GPSLat { get; set; }

        double? GPSLong { get; set; }

        string Name { get; set; }

        string UID { get; set; }

        string Type { get; set; }
    }
}
