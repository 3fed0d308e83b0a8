using System;
using System.Collections.Generic;
using System.Linq;

using Velsavel.Data.Types;
using Velsavel.Data.Enumerations;
using ServiceStack.DataAnnotations;
using ServiceStack.Text;
using SQLite;

namespace Velsavel.Data.Types
{
	/// <summary>
	/// Sensor data base class
	/// </summary>
	public class SensorData : ISensorData
	{
		private static DateTime _tsBase = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

		private static DateTime BaseUtcTime =	new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);		
		private static DateTime BaseLocalTime =	new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Local);
        private static DateTime BaseLocalUtcTime = BaseLocalTime.ToUniversalTime();

		/// <summary>
		/// Gets the time base configured for the SensorData assembly
		/// </summary>
		/// <value>The data time base.</value>
		public static DateTimeKind DataTimeKind
		{
			get
			{
				return _tsBase.Kind;
			}
		}

		/// <summary>
		/// Sets/gets whether the data timestamps are based on UTC (if set to true), or local time (if set to false)
		/// </summary>
		public static bool UseUTCDataTime
		{
			get
			{
				return _tsBase.Kind == DateTimeKind.Local ? false : true;
			}
			set
			{
				if (value)
				{
					_tsBase = BaseUtcTime;
				}
				else
				{
					_tsBase = BaseLocalTime;
				}
			}
		}

		/// <summary>
		/// Gets the sensor data timestamp base time.
		/// </summary>
		public static DateTime TimestampBase
		{
			get
			{
				return _tsBase;
			}
		}

		public static DateTime TimestampBaseLocal
		{
			get
			{
				return BaseLocalTime;
			}
		}

		public static DateTime TimestampBaseUtc
		{
			get
			{
				return BaseUtcTime;
			}
		}

		private int UtcOffset
		{
			get
			{
				return (int)(BaseLocalTime - BaseLocalUtcTime).TotalSeconds;
			}
		}

		[ServiceStack.DataAnnotations.PrimaryKey]
		[SQLite.PrimaryKey]
		[SQLite.AutoIncrement]
		[ServiceStack.DataAnnotations.AutoIncrement]
		public int Id { 
			get;
			set;
		}

		public int SourceId { 
			get;
			set;
		}

		[SQLite.Indexed(Unique = true)]
		[ServiceStack.DataAnnotations.Index(Unique = true)]
		public long UniqueCode
		{
			get {
				if (SensorId == 0)
				{
					throw new Exception ("SensorId is not set");
				}
				return ((long)(UInt32)Timestamp << 32) | (UInt32)SensorId;
			}
			set {

			}
		}

		[ServiceStack.DataAnnotations.Ignore]
		[SQLite.Ignore]
		[System.Obsolete("Now use the Timestamp field which is UTC time")]
		public int DataDateStamp
		{
			get {
				if (!UseUTCDataTime) {
					return Timestamp + this.UtcOffset;
				}

				return Timestamp;
			}
			set {
				if (Timestamp == 0) {

					if (!UseUTCDataTime) {
						Timestamp = value - this.UtcOffset;
					} else {
						Timestamp = value;
					}
				}
			}
		}

        public int Timestamp { get; set; }

        public int? QCode { get; set; }

		[SQLite.Indexed]
		[ServiceStack.DataAnnotations.Index]
		public int SensorId { get; set; }

        [ServiceStack.DataAnnotations.StringLength(32)]
        [SQLite.MaxLength(32)]
        public string SensorUid { get; set; }

		/// <summary>
		/// Gets the local time of the data. This time will account for daylight savings, GMT differences, plus any permanent time change/shift.
		/// </summary>
		/// <value>The data date time.</value>
		[ServiceStack.DataAnnotations.Ignore]
		[SQLite.Ignore]
		public DateTime DataDateTime {
			get { 
				return BaseUtcTime.AddSeconds(Timestamp).ToLocalTime();
			}
			set {
				Timestamp = (int)(value.ToUniversalTime () - BaseUtcTime).TotalSeconds;
			}
		}

		/// <summary>
		/// Gets the UTC time of the data. Database time is UTC so this is the native DB time format.
		/// </summary>
		/// <value>The data date time UTC.</value>
		[ServiceStack.DataAnnotations.Ignore]
		[SQLite.Ignore]
		public DateTime DataDateTimeUtc {
			get { 
				return BaseUtcTime.AddSeconds(Timestamp);
			}
			set {
				Timestamp = (int)(value.ToUniversalTime () - BaseUtcTime).TotalSeconds;
			}
		}

		[SQLite.Ignore]
		[ServiceStack.DataAnnotations.Ignore]
		[System.Obsolete("Use DataDateTime")]
		public DateTime DataTimestamp {
			get { 
				return this.DataDateTime; 
			}
			set {
				this.DataDateTime = value;
			}
		}

		public virtual string[] GetDataUnitsStrings ()
		{
			return new string[0];
		}

		public virtual string[] GetDataNameStrings ()
		{
			return new string[0];
		}

        static string[] propsToRemove = new [] { "Id", "SourceId", "UniqueCode", "DataDateStamp", "DataDateTime", "DataDateTimeUtc", "DataTimestamp", "SensorId" };

		/// <summary>
		/// Leaves UniqueCode out of the serialized text while the SensorId, which its getter needs, is not set.
		/// </summary>
		public bool? ShouldSerialize(string fieldName)
		{
			return fieldName == nameof(UniqueCode) && SensorId == 0 ? false : (bool?)null;
		}

		public override string ToString()
		{
            string strVal = TypeSerializer.SerializeToString(this, this.GetType());

            foreach(var propName in propsToRemove)
            {
                int propStart = strVal.IndexOf(propName);
                int propEnd = propStart > -1 ? strVal.IndexOf(',', propStart) : -1;
                if (propStart > -1 && propEnd > -1)
                {
                    propEnd+=1; //increment to the next char after the comma as we also need this to be removed too
                    strVal = strVal.Remove(propStart, propEnd-propStart);
                }
            }
			return strVal;
		}

		public virtual double[] ToDataValues()
		{
			return new double [] {Timestamp};
		}

		public static int ConvertDateTime(DateTime value)
		{
			if (value.Kind == DateTimeKind.Unspecified) {
				//Force the DateTime to the sensor timestamp base time
				//If "value" is already either DateTimeKind.Local or DateTimeKind.Utc, then ToUniversalTime() below
				//will give us that time...

				value = DateTime.SpecifyKind(value, _tsBase.Kind);
			}

			DateTime universalTimestamp = value.ToUniversalTime();
			return (int)(universalTimestamp - _tsBase).TotalSeconds;
		}

		public static DateTime ConvertTimestamp(int value)
		{
			return _tsBase.AddSeconds (value);
		}


		/// <summary>
		/// Converts the local timestamp to the sensor timestamp
		/// </summary>
		/// <param name="datetime">DateTime.</param>
		public static int ToLocalTimestamp(DateTime datetime)
		{
			return (int)(datetime - BaseLocalTime).TotalSeconds;
		}

		public static int ToUtcTimestamp(DateTime datetime)
		{
			return (int)(datetime.ToUniversalTime () - BaseUtcTime).TotalSeconds;
		}

		public static int? ToUtcTimestamp(DateTime? datetime)
		{
			if (!datetime.HasValue) {
				return null;
			}

			return ToUtcTimestamp (datetime.Value);
		}

		public static DateTime ToUtcDateTime(int timestamp)
		{
			return BaseUtcTime.AddSeconds (timestamp);
		}

		public static DateTime ToLocalDateTime(int timestamp)
		{
			return ToUtcDateTime (timestamp).ToLocalTime ();
		}

		public static string GenerateUid(string baseUid, int SensorTypeNumber)
		{
			return SensorData.GenerateUid (baseUid, SensorTypeNumber.ToString ("D2"));
		}

		public static string GenerateUid(int NetworkCode, int StationNumber, int SensorTypeNumber)
		{
			return SensorData.GenerateUid (
				NetworkCode.ToString ("D4"),
				StationNumber.ToString ("D2"),
				SensorTypeNumber.ToString ("D2"));
		}

		public static string GenerateUid(string NetworkCode, int StationNumber, int SensorTypeNumber)
		{
			return SensorData.GenerateUid (
				NetworkCode,
				StationNumber.ToString ("D2"),
				SensorTypeNumber.ToString ("D2"));
		}

		public static string GenerateUid(string NetworkCode, string StationNumber, int SensorTypeNumber)
		{
			return SensorData.GenerateUid (
				NetworkCode,
				StationNumber,
				SensorTypeNumber.ToString ("D2"));
		}

		public static string GenerateUid(string NetworkCode, string StationNumber, string SensorTypeNumber)
		{
			return string.Format ("{0}{1}{2}", NetworkCode, StationNumber, SensorTypeNumber);
		}

		public static string GenerateUid(string baseUid, string SensorTypeNumber)
		{
			return string.Format ("{0}{1}", baseUid, SensorTypeNumber);
		}
	}
}
