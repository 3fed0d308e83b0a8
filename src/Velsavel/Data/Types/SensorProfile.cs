using System;
using System.Linq;
using System.Reflection;
using ServiceStack.DataAnnotations;

namespace Velsavel.Data.Types
{
    /// <summary>
    /// A phenometer sensor profile.
    /// </summary>
    public class SensorProfile : StoredPreferencesManagementTable
    {
        /// <summary>
        /// Indexed for both ServiceStack and sqlite-net.
        /// </summary>
        [Index, SQLite.Indexed, References(typeof(CompanyProfile))]
        public int? CompanyId
        {
            get
            {
                return _companyid;
            }
            set
            {
                _companyid = value;
            }
        }

        private int? _companyid;

        public int? ConfigId
        {
            get { return _configid; }
            set
            {
                _configid = value;
            }
        }

        private int? _configid;

        public int? ConnectionId
        {
            get { return _connectionId; }
            set
            {
                _connectionId = value;
            }
        }

        private int? _connectionId;

        /// <summary>
        /// Capped at 300 characters for ServiceStack.
        /// </summary>
        [Index, StringLength(300)]
        public string ReferenceIds { get; set; }

        public string ConnectionType
        {
            get { return _connectiontype; }
            set
            {
                _connectiontype = value;
            }
        }

        public string ProductCode
        {
            get { return _productCode; }
            set
            {
                _productCode = value;
            }
        }

        public string TimeZoneId { get; set; }

        public double? GPSLat
        {
            get { return _gpsLat; }
            set
            {
                _gpsLat = value;
                // Only GPSLat, GPSLong, LatestDataTimeStamp and Name raise PropertyChanged. The
                // other setters change silently.
                OnPropertyChanged("GPSLat");
            }
        }

        public double? GPSLong
        {
            get { return _gpsLong; }
            set
            {
                _gpsLong = value;
                OnPropertyChanged("GPSLong");
            }
        }

        public DateTime? LatestDataTimeStamp
        {
            get { return _latestdata; }
            set
            {
                // The value passes through JavaScriptDateConverter.AsKindUtc before it is stored,
                // so what is read back may differ from what was set.
                _latestdata = JavaScriptDateConverter.AsKindUtc(value);
                OnPropertyChanged("LatestDataTimeStamp");
            }
        }

        private double? _gpsLat;
        private double? _gpsLong;
        private DateTime? _latestdata;

        /// <summary>
        /// The namespace + type of the sensor data to the value. ex: Velsavel.Data.Types.HumidityData
        /// Point to SensorDataTagStrings namespace for these pre-defined sensor device tags.
        /// </summary>
        public string DataType
        {
            get { return _datatype; }
            set
            {
                _datatype = value;
            }
        }

        /// <summary>
        /// A fixed support tag for these sensors. ex: humidity. Set these in SensorData so that each
        /// class data type is always matched with a unique tag.
        /// </summary>
        public string DataTypeTag
        {
            get { return _datatypetag; }
            set
            {
                _datatypetag = value;
            }
        }

        /// <summary>
        /// Ignored by ServiceStack only. It has no SQLite.Ignore attribute.
        /// </summary>
        [ServiceStack.DataAnnotations.Ignore]
        public string ConfigType
        {
            get { return _configtype; }
            set
            {
                _configtype = value;
            }
        }

        /// <summary>
        /// The name of this sensor assigned by the user.
        /// </summary>
        public string Name
        {
            get { return _name; }
            set
            {
                _name = value;
                OnPropertyChanged("Name");
            }
        }

        /// <summary>
        /// The UID of this sensor setting.
        /// </summary>
        [Index(Unique = true), SQLite.Indexed(Unique = true)]
        public string Uid { get { return _uid; } set { _uid = value; } }

        #region Obsolete

        /// <summary>
        /// The type of probe/sensor.  Typically the assembly + type of the probe instance.
        /// </summary>
        [Obsolete("Use DataType and DataTypeTag, where DataTypeTag is defined in SensorDataTagStrings")]
        public string Type { get { return _type; } set { _type = value; } }

        private string _type;
        private string _datatype;
        private string _datatypetag;
        private string _configtype;
        private string _productCode;

        private string _connectiontype;

        private string _name;
        private string _uid;

        #endregion Obsolete

        /// <summary>
        /// Pseudo property set/retrieved when accessed on first item of list from packet argument only.
        /// </summary>
        [ServiceStack.DataAnnotations.Ignore]
        public string TypeOfSensor { get; set; }

        /// <summary>
        /// The shortened form of the DataType. ex: Velsavel.Data.Types.HumidityData = Humidity. Not saved.
        /// </summary>
        [Ignore]
        public string TypeShortName
        {
            get
            {
                // Example: "Velsavel.Data.Types.HumidityData" gives "Humidity". Replace removes
                // every "Data" in the last segment, not just a trailing one.
                return string.IsNullOrWhiteSpace(DataType) ? "" : DataType.Split('.').Last().Replace("Data", "");
            }
        }

        /// <summary>
        /// The shortened form of the DataType. ex: Velsavel.Data.Types.HumidityData = Humidity. Not saved.
        /// </summary>
        [Ignore]
        public string DataTypeShortName
        {
            get
            {
                return GetDataTypeShortName(DataType);
            }
        }

        public override int GetHashCode()
        {
            // Uses the same two fields as Equals, so equal profiles hash equally. Null counts as
            // an empty string here.
            return (Uid ?? "").GetHashCode() ^ (DataType ?? "").GetHashCode();
        }

        public override bool Equals(object obj)
        {
            // Also true for subclasses such as SensorProfileExtended.
            if (obj is SensorProfile)
            {
                var ok = false;
                var profile = obj as SensorProfile;

                // Equality uses Uid and DataType only; Id and every other field are ignored.
                ok = Uid == profile.Uid && DataType == profile.DataType;
                return ok;
            }
            return base.Equals(obj);
        }

        public Type GetDataType()
        {
            var datatype = DataType;
            Type sensorDataType = null;
            if (!string.IsNullOrWhiteSpace(datatype))
            {
                // The type is looked up only in the assembly that holds SensorData. With
                // throwOnError set to true, a name not found there throws. A null or blank
                // DataType returns null.
                var aname = typeof(SensorData).GetTypeDetails().Assembly.FullName;
                sensorDataType = System.Type.GetType(string.Format("{0},{1}", datatype, aname), true);
            }
            return sensorDataType;
        }

        public static string GetConnectionTypeName(object conobj)
        {
            if (conobj != null)
            {
                return conobj.GetType().FullName;
            }
            else return null;
        }

        public static string GetDataTypeShortName(string dataType)
        {
            // Must stay in step with TypeShortName, which repeats this logic.
            return string.IsNullOrWhiteSpace(dataType) ? "" : dataType.Split('.').Last().Replace("Data", "");
        }

        public static string NewUid()
        {
            // 32 hex digits with no hyphens.
            return System.Guid.NewGuid().ToString("N");
        }
    }

    /// <summary>
    /// An extended version of a SensorProfile to include information affiliated with the Device
    /// </summary>
    public class SensorProfileExtended : SensorProfile
    {
        /// <summary>
        /// The server requires each device to be associated with at least one scheme company
        /// </summary>
        public int SchemeCompanyId { get; set; }
    }

    /// <summary>
    /// Type tags to set for the Type column.  Used to help with searching for queries.
    /// Although the DataType property is the full type name, this handy key is used for proper switch statements
    /// when iterating throug sensor profiles.
    /// </summary>
    public class SensorDataTagStrings
    {
        /// <summary>
        /// Null, the same as a DataTypeTag that was never set.
        /// </summary>
        public const string None = null;

        /// <summary>
        /// Type tag for waterlevel sensor
        /// </summary>
        public const string Depth = "depth";

        public const string Welldepth = "welldepth";

        /// <summary>
        /// Type tag for hydrologger sensor
        /// </summary>
        public const string Hydrologger = "hydrologger";

        /// <summary>
        /// Type tag for atmospheric pressure sensor
        /// </summary>
        public const string PT12 = "pt12";

        /// <summary>
        /// Type tag for raingauge sensor
        /// </summary>
        public const string Raingauge = "raingauge";

        /// <summary>
        /// Type tag for raingauge 1
        /// </summary>
        public const string Raingauge1 = "raingauge1";

        /// <summary>
        /// Type tag for raingauge 2
        /// </summary>
        public const string Raingauge2 = "raingauge2";

        /// <summary>
        /// Type tag for raingauge 3
        /// </summary>
        public const string Raingauge3 = "raingauge3";

        /// <summary>
        /// Type tag for raingauge 4
        /// </summary>
        public const string Raingauge4 = "raingauge4";

        /// <summary>
        /// Type tag for a raingauge in hydrologgers.
        /// </summary>
        public const string RaingaugeManual = "raingaugemanual";

        /// <summary>
        /// Type tag for flowmeter sensor
        /// </summary>
        public const string FlowMeter1 = "flowmeter1";

        public const string FlowMeter2 = "flowmeter2";
        public const string FlowMeter3 = "flowmeter3";
        public const string FlowMeter4 = "flowmeter4";

        public const string State1 = "state1";
        public const string State2 = "state2";
        public const string State3 = "state3";
        public const string State4 = "state4";

        public const string Alarm1 = "alarm1";
        public const string Alarm2 = "alarm2";
        public const string Alarm3 = "alarm3";
        public const string Alarm4 = "alarm4";
    }
}
