using System;
using System.Collections.Generic;
using ServiceStack;
using Velsavel.Data.Types;

namespace Velsavel.Data.SyncModels
{
    /// <summary>
    /// Request a sync using the local server
    /// NOT used for the raw sqlite connection
    /// </summary>
    [Route("/sync/request")]
    public class SyncRequest
    {
        /// <summary>
        /// The same DeviceId and DeviceName pair also appears on SyncList and SyncListResponse, so
        /// a device is identified the same way at each step of the sync.
        /// </summary>
        public string DeviceId { get; set; }
        public string DeviceName { get; set; }
    }

    /// <summary>
    /// Response to some one who is requesting a connection
    /// </summary>
    public class SyncRequestResponse
    {
        /// <summary>
        /// We are waiting on the user to accept the request
        /// </summary>
        public Boolean WaitingOnUser { get; set; }
        /// <summary>
        /// The connection was accepted
        /// You should proceed to list sensors
        /// </summary>
        public Boolean SyncAllowed { get; set; }
    }

    /// <summary>
    /// List sensors in the database
    /// NOT used for the raw sqlite connection
    /// </summary>
    [Route("/sync/list")]
    public class SyncList
    {
        public string DeviceId { get; set; }
        public string DeviceName { get; set; }

        /// <summary>
        /// Each entry is a SyncSensor, which needs a Uid; its Data list is meant for submitting
        /// records, with the other properties left at their defaults.
        /// </summary>
        public List<SyncSensor> Sensors { get; set; }

    }

    /// <summary>
    /// Response for the sync list
    /// NOT used for the raw sqlite connection
    /// </summary>
    public class SyncListResponse
    {
        public string DeviceId { get; set; }
        public string DeviceName { get; set; }
        /// <summary>
        /// This mirrors SyncList, so sensor entries travel as the same SyncSensor type in both
        /// directions, including the nullable earliest and latest timestamps.
        /// </summary>
        public List<SyncSensor> Sensors { get; set; }
    }

    /// <summary>
    /// Requests a sensor
    /// </summary>
    [Route("/sync/sensor")]
    public class SyncSensor
    {
        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        ///
        /// <value>
        /// The name.
        /// </value>
        public String Name { get; set; }

        /// <summary>
        /// The sensor UID, this is required
        /// </summary>
        public String Uid { get; set; }

        /// <summary>
        /// Gets or sets the type of the data.
        /// </summary>
        ///
        /// <value>
        /// The type of the data.
        /// </value>
        public String DataType { get; set; }

        /// <summary>
        /// Gets or sets the data type tag.
        /// </summary>
        ///
        /// <value>
        /// The data type tag.
        /// </value>
        public String DataTypeTag { get; set; }

        /// <summary>
        /// Gets or sets the earliest data time stamp.
        /// </summary>
        ///
        /// <value>
        /// The earliest data time stamp.
        /// </value>
        public DateTime? EarliestDataTimeStamp { get; set; }

        /// <summary>
        /// Gets or sets the latest data time stamp.
        /// </summary>
        ///
        /// <value>
        /// The latest data time stamp.
        /// </value>
        public DateTime? LatestDataTimeStamp { get; set; }

        /// <summary>
        /// Gets or sets the data.
        /// This is used for submitting sensor data records. If submitting, all other properties should be left at their defaults
        /// </summary>
        ///
        /// <value>
        /// The data.
        /// </value>
        public List<ISensorData> Data { get; set; }
    }

    /// <summary>
    /// Response of which records we should actually send
    /// </summary>
    public class SyncSensorResponse
    {
        
    }


}
