using System;

namespace Velsavel.Data.Types
{
    public interface ISensorData
    {
        int Id { get; set; }

        int SensorId { get; set; }

        int SourceId { get; set; }

        string SensorUid { get; set; }

        long UniqueCode { get; }

        /// <summary>
        /// Quality code associated with the data.
        /// </summary>
        int? QCode { get; set; }

        /// <summary>
        /// The timestamp of the data in seconds since 2000.
        /// </summary>
        int Timestamp { get; set; }

        /// <summary>
        /// With Timestamp in seconds since 2000, a value of 86400 falls one day after that origin.
        /// The int range reaches about 68 years past it.
        /// </summary>
        System.DateTime DataDateTime { get; }

        System.DateTime DataDateTimeUtc { get; }

        [Obsolete]
        int DataDateStamp { get; }

        /// <summary>
        /// The timestamp of the data in seconds since 2000.
        /// </summary>
        [Obsolete]
        DateTime DataTimestamp { get; }

        /// <summary>
        /// The number and order of the values depend on the implementation.
        /// </summary>
        double[] ToDataValues();
    }
}
