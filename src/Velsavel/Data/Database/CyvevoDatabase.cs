/*
 * Manages a sensor-data store on top of GenericDatabase: it builds and upgrades the schema step by
 * step, seeds default rows, keeps user-to-sensor links and reads typed sensor readings.
 * Construction can run CheckDatabase, which opens one connection, runs UpgradeDatabase, seeds the
 * system, admin and two SensorSource rows unless only essential tables are wanted, and then raises
 * CheckComplete. UpgradeDatabase reads the newest recorded version and runs, in ascending order,
 * each version block numbered above it. After each successful block it appends a version entry and
 * reports through the Upgrade events. The reading methods map a profile's DataType string to a
 * concrete reading class, using a switch over full type names and reflection, and query that
 * class's table by sensor id and numeric timestamps. The two instance flags set in the constructor
 * decide which table groups are created or altered, and the static HasUTCTimestamps flag steers
 * timestamp conversion during the 1.53 data migration.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Velsavel.Data.Types;

namespace Velsavel.Data.Database
{
    public partial class CyvevoDatabase : GenericDatabase
    {
        /// <summary>
        /// Target schema version. A fresh database is stamped with it right after its tables are
        /// created, and the last upgrade block compares against it and records it once its work
        /// succeeds.
        /// </summary>
        public const double DatabaseVersion = 1.63;

        /// <summary>
        /// On a fresh database this leaves out the user, company, source, mapping, station, network
        /// and event log tables. It narrows the 1.61 and 1.62 steps to their data-table changes,
        /// and it makes DoCheckDatabase skip seeding the system, admin and SensorSource rows.
        /// </summary>
        bool _essentialTablesOnly = false;
        /// <summary>
        /// When true, the fresh-schema build and the 1.58 step also create or alter the company
        /// mapping, production, product, service and uploader tables, and the final step adds the
        /// three logger config tables.
        /// </summary>
        bool _enableVelsavelBusinessTables = false;

        /// <summary>
        /// Raised once, before any version block runs, and only when an existing database carries a
        /// nonzero recorded version below the target.
        /// </summary>
        public event EventHandler<CyvevoDatabaseCheckEventArgs> UpgradeStarting;
        /// <summary>
        /// Raised at the start of each version block that runs while upgrading an existing
        /// database, carrying that block's version number as text.
        /// </summary>
        public event EventHandler<CyvevoDatabaseCheckEventArgs> UpgradeStarted;
        /// <summary>
        /// Carries a percent and a message from inside the version blocks. Unlike UpgradeStarted it
        /// fires whenever a block runs, whether or not the upgrading flag is set, and the final
        /// block reports only its 0 percent step.
        /// </summary>
        public event EventHandler<CyvevoDatabaseCheckProgressEventArgs> UpgradeProgress;
        /// <summary>
        /// Raised after all version blocks when an existing database was upgraded; a block that
        /// throws stops the method before this point, so it is not raised then.
        /// </summary>
        public event EventHandler<CyvevoDatabaseCheckEventArgs> UpgradeComplete;
        /// <summary>
        /// Raised by DoCheckDatabase after its connection is closed, with DatabaseVersionString as
        /// the version, whether or not an upgrade was allowed.
        /// </summary>
        public event EventHandler<CyvevoDatabaseCheckEventArgs> CheckComplete;

        /// <summary>
        /// Takes the connection manager for the base class; with the default arguments it checks
        /// and, where needed, upgrades and seeds the database during construction.
        /// </summary>
        public CyvevoDatabase(IDbManager DatabaseManager, bool doCheck = true,
            bool essentialTablesOnly = false, bool allowUpgrade = true, bool enableVelsavelBusinessTables = false)
            : base(DatabaseManager)
        {
            // Both flags are stored before the optional check because UpgradeDatabase and
            // DoCheckDatabase read them to choose which tables to touch.
            _essentialTablesOnly = essentialTablesOnly;
            _enableVelsavelBusinessTables = enableVelsavelBusinessTables;

            // The check runs synchronously inside the constructor, before any caller can attach
            // handlers, so events raised during this first run reach no outside subscriber.
            if (doCheck)
            {
                CheckDatabase(allowUpgrade);
            }
        }

        /// <summary>
        /// Text form of DatabaseVersion. It is the version payload of the check events, and
        /// UpgradeDatabase parses it back with double.TryParse to get the number it compares
        /// against.
        /// </summary>
        public static string DatabaseVersionString = DatabaseVersion.ToString();

        /// <summary>
        /// Process-wide switch shared by every instance. When false, the 1.53 migration reads each
        /// stored timestamp as seconds from SensorData.TimestampBaseLocal and converts it to a UTC
        /// timestamp; when true it leaves the stored value as is.
        /// </summary>
        static bool hasUTCTimestamps = false;
        public static bool HasUTCTimestamps 
        { 
            get 
            { 
                return hasUTCTimestamps;
            }
            set
            { 
                hasUTCTimestamps = value;
            }
        }

        static object locker = new object();

        /// <summary>
        /// Process-wide setting shared by every instance through AverageAquaflexLmc; it starts as
        /// true.
        /// </summary>
        static bool averageAquaflexLmc = true;
        public static bool AverageAquaflexLmc
        { 
            get 
            { 
                return averageAquaflexLmc;
            }
            set
            { 
                averageAquaflexLmc = value;
            }
        }

        /// <summary>
        /// Returns the Version text of the last DatabaseInformation row after ordering the rows by
        /// Version, or an empty string when the table has no rows.
        /// </summary>
        public string GetDatabaseVersion()
        {
            var ret = string.Empty;

            using (var db = DatabaseManager.OpenConnection())
            {
                var list = db.Select<DatabaseInformation>().OrderBy(q => q.Version);

                var last = list.LastOrDefault();
                if (last != null)
                {
                    ret = last.Version;
                }
            }

            return ret;
        }

        public void CheckDatabase(bool allowUpgrade = true)
        {
            DoCheckDatabase(allowUpgrade);
        }

        /// <summary>
        /// Runs the same check on a task started with Task.Factory.StartNew, so the upgrade and
        /// check events are raised on that task's thread and any upgrade exception surfaces through
        /// the returned Task.
        /// </summary>
        public Task CheckDatabaseAsync(bool allowUpgrade = true)
        {
            return Task.Factory.StartNew(() => DoCheckDatabase(allowUpgrade));
        }

        /// <summary>
        /// Returns the DatabaseInformation row with the latest Created value, or null when the
        /// table is empty.
        /// </summary>
        public DatabaseInformation GetDatabaseInformation()
        {
            DatabaseInformation info = null;

            using (var db = DatabaseManager.OpenConnection())
            {
                var list = db.Select<DatabaseInformation>().OrderBy(q => q.Created);
                var last = list.LastOrDefault();
                info = last;
            }

            return info;
        }

        /// <summary>
        /// Inserts one UserToSensor row per call, built from the given ids and permission value,
        /// and returns that object to the caller.
        /// </summary>
        public UserToSensor AddUserIdToSensorIdMap(int userId, int sensorId, int permissions)
        {
            var map = new UserToSensor() { Permissions = permissions, UserProfileId = userId, SensorProfileId = sensorId };
            Insert(map);
            return map;
        }

        public void RemoveUserToSensorMap(UserToSensor map)
        {
            Delete(map);
        }

        /// <summary>
        /// Delegates by the profile's Id, so the user passed in must not be null.
        /// </summary>
        public List<SensorProfile> GetSensorProfilesForUserId(UserProfile user)
        {
            return this.GetSensorProfilesForUserId(user.Id);
        }

        /// <summary>
        /// Selects every link for the user, then runs one sensor query per link. A link whose
        /// sensor row is gone adds nothing, and a sensor linked twice appears twice in the result.
        /// </summary>
        public List<SensorProfile> GetSensorProfilesForUserId(int userId)
        {
            var query = Select<UserToSensor>(q => q.UserProfileId == userId);
            var sensors = new List<SensorProfile>();
            foreach (var map in query)
            {
                sensors.AddRange(Select<SensorProfile>(q => q.Id == map.SensorProfileId));
            }
            return sensors;
        }

        public List<SensorProfile> GetSensorProfiles()
        {
            return Select<SensorProfile>();
        }

	    /// <summary>
	    /// Reads the user by id on its own connection, taking the last match, and closes it before
	    /// delegating; an unknown id gives a null profile and so an empty list.
	    /// </summary>
	    public List<SensorProfile> ListSensorsForUser(int userid)
	    {
		    UserProfile user = null;
		    using (var db = DatabaseManager.OpenConnection())
		    {
			    user = db.Select<UserProfile>(q => q.Id == userid).LastOrDefault();
		    }
		    return ListSensorsForUser(user);
	    }

		/// <summary>
		/// Visibility follows permissions. SystemAdmin is tested first and gets every sensor,
		/// otherwise CyvevoAdmin gets only sensors whose CompanyId equals the user's, and any other
		/// user or a null profile gets an empty list.
		/// </summary>
		public List<SensorProfile> ListSensorsForUser(UserProfile profile)
        {
	        var ret = new List<SensorProfile>();
            using (var db = DatabaseManager.OpenConnection())
            {
				if (profile != null)
				{
		            if (profile.HasPermissions(PermissionLevel.SystemAdmin))
		            {
			            ret.AddRange(db.Select<SensorProfile>());
		            }
		            else if (profile.HasPermissions(PermissionLevel.CyvevoAdmin))
		            { 
			            ret.AddRange(db.Select<SensorProfile>(q => q.CompanyId == profile.CompanyId));
			        }
				}
			}

	        return ret;
        }

	    /// <summary>
	    /// Same lookup as ListSensorsForUser: the user is read by id on a separate connection, then
	    /// the profile overload opens its own.
	    /// </summary>
	    public List<SensorProfile> ListSensorsNoCompanyForUser(int userid)
	    {
		    UserProfile user = null;
		    using (var db = DatabaseManager.OpenConnection())
		    {
			    user = db.Select<UserProfile>(q => q.Id == userid).LastOrDefault();
		    }
		    return ListSensorsNoCompanyForUser(user);
	    }

		/// <summary>
		/// Lists sensors that have no company assigned, and only for a SystemAdmin; every other
		/// user and a null profile get an empty list.
		/// </summary>
		public List<SensorProfile> ListSensorsNoCompanyForUser(UserProfile profile)
		{
		    var ret = new List<SensorProfile>();
		    using (var db = DatabaseManager.OpenConnection())
		    {
				if (profile != null && profile.HasPermissions(PermissionLevel.SystemAdmin))
		        {
	               ret.AddRange(db.Select<SensorProfile>(q => q.CompanyId == null));
		        }
		    }

		    return ret;
		}		

		/// <summary>
		/// Reads the user by id on its own connection, then hands off to the profile overload,
		/// which opens a second connection.
		/// </summary>
		public List<SensorProfile> ListMappedSensorsForUser(int userid)
		{
			UserProfile user = null;
			using (var db = DatabaseManager.OpenConnection())
			{
				user = db.Select<UserProfile>(q => q.Id == userid).LastOrDefault();
			}
			return ListMappedSensorsForUser(user);
		}


		/// <summary>
		/// Follows the user's UserToSensor links on a single connection and returns the linked
		/// sensors in link order; a null profile gives an empty list.
		/// </summary>
		public List<SensorProfile> ListMappedSensorsForUser(UserProfile profile)
        {
		    var ret = new List<SensorProfile>();
		    using (var db = DatabaseManager.OpenConnection())
		    {
				if (profile != null)
				{  
					var maps = db.Select<UserToSensor>(q => q.UserProfileId == profile.Id);
					foreach(var map in maps)
					{
						// When a link points to a sensor row that no longer exists, the link row
						// is deleted during the read, so this listing method can change the
						// database.
						var mapped = db.Select<SensorProfile>(q => q.Id == map.SensorProfileId).FirstOrDefault();
						if (mapped != null)
						{
							ret.Add(mapped);
						}
						else
						{
							// Orphaned record. Remove it
							db.Delete(map);
						}
					}
				}
		    }
				
			return ret;
        }

        /// <summary>
        /// Resolves the sensor by id and returns an empty list for an unknown id rather than
        /// passing null on, since the profile overloads read profile.DataType.
        /// </summary>
        public List<ISensorData> ListSensorRecords(int SensorId, string From, string To)
        {
	        SensorProfile profile = null;
	        using (var db = DatabaseManager.OpenConnection())
	        {
		        profile = db.Select<SensorProfile>(q => q.Id == SensorId).LastOrDefault();
	        }
	        if (profile == null)
	        {
				return new List<ISensorData>();
	        }

			return ListSensorRecords(profile, From, To);
        }

        /// <summary>
        /// DateTime counterpart of the id-based lookup above, with the same empty result for an
        /// unknown sensor id.
        /// </summary>
        public List<ISensorData> ListSensorRecords(int SensorId, DateTime From, DateTime To)
        {
	        SensorProfile profile = null;
	        using (var db = DatabaseManager.OpenConnection())
	        {
		        profile = db.Select<SensorProfile>(q => q.Id == SensorId).LastOrDefault();
	        }
	        if (profile == null)
	        {
				return new List<ISensorData>();
	        }

			return ListSensorRecords(profile, From, To);
        }

		/// <summary>
		/// Bounds left null or empty default to the window from the start of eight days ago to the
		/// start of tomorrow, in local time.
		/// </summary>
		public List<ISensorData> ListSensorRecords(SensorProfile profile, string From, string To)
        {
			// Default dates are eight days ago and tomorrow.
			DateTime to = DateTime.Now.Date.AddDays(1);
			DateTime from = DateTime.Now.Date.AddDays(-8);

			// DateTime.TryParse writes DateTime.MinValue into the out variable when the text
			// cannot be parsed, so a malformed bound replaces the default instead of keeping it.
			if(!string.IsNullOrEmpty(To))
			{
				DateTime.TryParse(To, out to);
			}
			if(!string.IsNullOrEmpty(From))
			{
				DateTime.TryParse(From, out from);
			}

			return ListSensorRecords(profile, from, to);
        }

		/// <summary>
		/// Loads the profile's readings whose Timestamp is strictly after From and at or before To,
		/// from the table of the class named by DataType.
		/// </summary>
		public List<ISensorData> ListSensorRecords(SensorProfile profile, DateTime From, DateTime To)
        {
			var list = new List<ISensorData>();

			using (var db = DatabaseManager.OpenConnection())
			{
				// A blank DataType gives a null type, and a name that does not resolve makes
				// Type.GetType throw before any query runs.
				var type = SensorTypeNameToType(profile.DataType);
				// Both bounds become whole seconds since 1970-01-01, computed straight from the
				// DateTime values without any time zone conversion; a To exactly one day after
				// that base gives 86400.
				double fromtime = Math.Round((From - new DateTime(1970, 1, 1)).TotalSeconds, 0);
				double totime = Math.Round((To - new DateTime(1970, 1, 1)).TotalSeconds, 0);

				// Dispatches on the stored full type name to choose the reading class. A DataType
				// not listed here, such as CoordinateData, PercentData or DigitalActiveTimeData,
				// leaves the list empty.
				switch (profile.DataType)
				{
					case ("Velsavel.Data.Types.SensorData"):
						// Every case uses the same filter text with the sensor id and the two
						// second counts; only the reading class differs.
						list = db.Select<SensorData>(type, "SensorId = {0} AND Timestamp > {1} AND  Timestamp <= {2}", 
							profile.Id, fromtime.ToString(), totime.ToString()).ToList<ISensorData>();
						break;
					case ("Velsavel.Data.Types.VolumeData"):
						list = db.Select<VolumeData>(type, "SensorId = {0} AND Timestamp > {1} AND  Timestamp <= {2}", 
							profile.Id, fromtime.ToString(), totime.ToString()).ToList<ISensorData>();
						break;
					case ("Velsavel.Data.Types.VoltageData"):
						list = db.Select<VoltageData>(type, "SensorId = {0} AND Timestamp > {1} AND  Timestamp <= {2}", 
							profile.Id, fromtime.ToString(), totime.ToString()).ToList<ISensorData>();
						break;
					case ("Velsavel.Data.Types.AnalogData"):
						list = db.Select<AnalogData>(type, "SensorId = {0} AND Timestamp > {1} AND  Timestamp <= {2}", 
							profile.Id, fromtime.ToString(), totime.ToString()).ToList<ISensorData>();
						break;
					case ("Velsavel.Data.Types.DepthData"):
						list = db.Select<DepthData>(type, "SensorId = {0} AND Timestamp > {1} AND  Timestamp <= {2}", 
							profile.Id, fromtime.ToString(), totime.ToString()).ToList<ISensorData>();
						break;
					case ("Velsavel.Data.Types.DigitalStateData"):
						list = db.Select<DigitalStateData>(type, "SensorId = {0} AND Timestamp > {1} AND  Timestamp <= {2}", 
							profile.Id, fromtime.ToString(), totime.ToString()).ToList<ISensorData>();
						break;
					case ("Velsavel.Data.Types.TemperatureData"):
						list = db.Select<TemperatureData>(type, "SensorId = {0} AND Timestamp > {1} AND  Timestamp <= {2}", 
							profile.Id, fromtime.ToString(), totime.ToString()).ToList<ISensorData>();
						break;
					case ("Velsavel.Data.Types.AquaflexData"):
						list = db.Select<AquaflexData>(type, "SensorId = {0} AND Timestamp > {1} AND  Timestamp <= {2}", 
							profile.Id, fromtime.ToString(), totime.ToString()).ToList<ISensorData>();
						break;
				}
			}
	
			return list;
        }

		/// <summary>
		/// Fetches the reading stored at exactly the given timestamp, which is formatted with
		/// double.ToString and matched with an equals test. Only the first match is returned, and
		/// null comes back when nothing matches or the DataType is unlisted.
		/// </summary>
		public ISensorData GetSensorRecord(SensorProfile profile, double timestamp)
        {
			var list = new List<ISensorData>();

			using (var db = DatabaseManager.OpenConnection())
			{
				var type = SensorTypeNameToType(profile.DataType);

				switch (profile.DataType)
				{
					case ("Velsavel.Data.Types.SensorData"):
						list = db.Select<SensorData>(type, "SensorId = {0} AND Timestamp = {1}", 
							profile.Id, timestamp.ToString()).ToList<ISensorData>();
						break;
					case ("Velsavel.Data.Types.VolumeData"):
						list = db.Select<VolumeData>(type, "SensorId = {0} AND Timestamp = {1}", 
							profile.Id, timestamp.ToString()).ToList<ISensorData>();
						break;
					case ("Velsavel.Data.Types.VoltageData"):
						list = db.Select<VoltageData>(type, "SensorId = {0} AND Timestamp = {1}", 
							profile.Id, timestamp.ToString()).ToList<ISensorData>();
						break;
					case ("Velsavel.Data.Types.AnalogData"):
						list = db.Select<AnalogData>(type, "SensorId = {0} AND Timestamp = {1}", 
							profile.Id, timestamp.ToString()).ToList<ISensorData>();
						break;
					case ("Velsavel.Data.Types.DepthData"):
						list = db.Select<DepthData>(type, "SensorId = {0} AND Timestamp = {1}", 
							profile.Id, timestamp.ToString()).ToList<ISensorData>();
						break;
					case ("Velsavel.Data.Types.DigitalStateData"):
						list = db.Select<DigitalStateData>(type, "SensorId = {0} AND Timestamp = {1}", 
							profile.Id, timestamp.ToString()).ToList<ISensorData>();
						break;
					case ("Velsavel.Data.Types.TemperatureData"):
						list = db.Select<TemperatureData>(type, "SensorId = {0} AND Timestamp = {1}", 
							profile.Id, timestamp.ToString()).ToList<ISensorData>();
						break;
					case ("Velsavel.Data.Types.AquaflexData"):
						list = db.Select<AquaflexData>(type, "SensorId = {0} AND Timestamp = {1}", 
							profile.Id, timestamp.ToString()).ToList<ISensorData>();
						break;
				}
			}

			return list.FirstOrDefault<ISensorData>();
        }

		/// <summary>
		/// Finds the newest reading in two queries: first every timestamp for the sensor, read from
		/// the table named after the class, then the row with the largest of them. Returns null
		/// when the sensor has no readings or its DataType is not in the switch.
		/// </summary>
		public ISensorData GetSensorLastRecord(SensorProfile profile)
        {
			var list = new List<ISensorData>();

			using (var db = DatabaseManager.OpenConnection())
			{
				var type = SensorTypeNameToType(profile.DataType);

				// The table name is the text after the last dot; Velsavel.Data.Types.DepthData
				// becomes DepthData.
				var start = profile.DataType.LastIndexOf('.') + 1;
				var typename = profile.DataType.Substring(start);

				// Timestamps are read as int in ascending order, so Last below is the largest one.
				var query = db.List<int>(String.Format("select Timestamp from {0} where SensorId = {1} order by Timestamp ASC", typename, profile.Id));

				if (query.Count > 0)
				{
				var last = query.Last();
				
					switch (profile.DataType)
					{
						case ("Velsavel.Data.Types.SensorData"):
							list = db.Select<SensorData>(type, "SensorId = {0} AND Timestamp = {1}", 
								profile.Id, last).ToList<ISensorData>();
							break;
						case ("Velsavel.Data.Types.VolumeData"):
							list = db.Select<VolumeData>(type, "SensorId = {0} AND Timestamp = {1}", 
								profile.Id, last).ToList<ISensorData>();
							break;
						case ("Velsavel.Data.Types.VoltageData"):
							list = db.Select<VoltageData>(type, "SensorId = {0} AND Timestamp = {1}", 
								profile.Id, last).ToList<ISensorData>();
							break;
						case ("Velsavel.Data.Types.AnalogData"):
							list = db.Select<AnalogData>(type, "SensorId = {0} AND Timestamp = {1}", 
								profile.Id, last).ToList<ISensorData>();
							break;
						case ("Velsavel.Data.Types.DepthData"):
							list = db.Select<DepthData>(type, "SensorId = {0} AND Timestamp = {1}", 
								profile.Id, last).ToList<ISensorData>();
							break;
						case ("Velsavel.Data.Types.DigitalStateData"):
							list = db.Select<DigitalStateData>(type, "SensorId = {0} AND Timestamp = {1}", 
								profile.Id, last).ToList<ISensorData>();
							break;
						case ("Velsavel.Data.Types.TemperatureData"):
							list = db.Select<TemperatureData>(type, "SensorId = {0} AND Timestamp = {1}", 
								profile.Id, last).ToList<ISensorData>();
							break;
						case ("Velsavel.Data.Types.AquaflexData"):
							list = db.Select<AquaflexData>(type, "SensorId = {0} AND Timestamp = {1}", 
								profile.Id, last).ToList<ISensorData>();
							break;
					}
				}
			}

			return list.FirstOrDefault<ISensorData>();
        }

		/// <summary>
		/// Formats the newest reading as text: a timestamp prefix plus a value labelled by the
		/// record's runtime type. The result is an empty string when there is no reading.
		/// </summary>
		public string GetSensorLastRecordAsString(SensorProfile profile)
        {
		    var ret = string.Empty;
			var record = GetSensorLastRecord(profile);

			if (record != null)
			{
				ret += string.Format("Data timestamp: {0} ", record.DataTimestamp.ToString());
				// Plain SensorData adds only the timestamp part. Volume, voltage, depth and
				// temperature values get L, V, m and °C suffixes, and analog and digital values
				// get none.
				switch (record.GetType().FullName)
				{
					case ("Velsavel.Data.Types.SensorData"):
					break;
					case ("Velsavel.Data.Types.VolumeData"):
						ret += string.Format("Reading: {0}L", ((VolumeData)record).Value);
					break;
					case ("Velsavel.Data.Types.VoltageData"):
						ret += string.Format("Reading: {0}V", ((VoltageData)record).Value);
					break;
					case ("Velsavel.Data.Types.AnalogData"):
						ret += string.Format("Reading: {0}", ((AnalogData)record).Value);
					break;
					case ("Velsavel.Data.Types.DepthData"):
						ret += string.Format("Reading: {0}m", ((DepthData)record).Value);
					break;
					case ("Velsavel.Data.Types.DigitalStateData"):
						ret += string.Format("Reading: {0}", ((DigitalStateData)record).Value);
					break;
					case ("Velsavel.Data.Types.TemperatureData"):
						ret += string.Format("Reading: {0}°C", ((TemperatureData)record).Value);
					break;
					case ("Velsavel.Data.Types.AquaflexData"):
						// Aquaflex shows both moisture and temperature, each fixed to two
						// decimals.
						ret += string.Format("Moisture: {0}% and Temperature: {1}°C", ((AquaflexData)record).Moisture.ToString("F2"), ((AquaflexData)record).Temperature.ToString("F2"));
					break;
				}
			}

		    return ret;
        }

        /// <summary>
        /// Builds an assembly-qualified name from the given full type name and the assembly that
        /// holds SensorData, so only types in that assembly resolve. Blank input returns null.
        /// </summary>
        Type SensorTypeNameToType(string typename)
        {
            Type type = null;

            if(!string.IsNullOrWhiteSpace(typename))
            {
                var assemblyName = typeof(SensorData).GetTypeDetails().Assembly.FullName;
                // throwOnError is true, so a name that cannot be resolved throws here instead of
                // returning null.
                type = Type.GetType(string.Format("{0},{1}", typename, assemblyName), true);
            }

            return type;
        }

        /// <summary>
        /// Inverse of SensorTypeNameToType: the full type name is the form the DataType switches
        /// match against.
        /// </summary>
        string TypeToSensorTypeName(Type sensortype)
        {
            return sensortype.FullName;
        }

        /// <summary>
        /// Works on one connection. The upgrade runs first when allowed, so that seeding works
        /// against the current schema, and seeding is skipped in essential-only mode.
        /// </summary>
        void DoCheckDatabase(bool allowUpgrade)
        {
            using (var db = DatabaseManager.OpenConnection())
            {
                if (allowUpgrade)
                {
                    // The target handed over is DatabaseVersionString; any exception from an
                    // upgrade block propagates out of this method.
                    UpgradeDatabase(db, DatabaseVersionString);
                }
                if (!_essentialTablesOnly)
                {
					GetOrAddSystem(db);
					GetOrAddAdmin(db);

					// Each default source is looked up by name and saved only when absent, so
					// repeated checks do not add a second CSVParser or CyvevoSync row.
					var source = db.Select<SensorSource>(q => q.Name == "CSVParser").FirstOrDefault();
					if (source == null)
					{
						source = new SensorSource()
						{
							Created = DateTime.Now,
							CreatedBy = "System",
							Name = "CSVParser",
							Type = "Software",
						};
						db.Save(source);
					}

					source = db.Select<SensorSource>(q => q.Name == "CyvevoSync").FirstOrDefault();
					if (source == null)
					{
						source = new SensorSource()
						{
							Created = DateTime.Now,
							CreatedBy = "System",
							Name = "CyvevoSync",
							Type = "Software",
						};
						db.Save(source);
					}
                }
            }

            // Raised only after the connection above has been disposed, and only if the upgrade
            // and seeding finished without throwing.
            if(CheckComplete != null)
            {
				CheckComplete(this, new CyvevoDatabaseCheckEventArgs()
				{
					Version = DatabaseVersionString,
				});                
            }
        }

        /// <summary>
        /// Brings the schema up to DatabaseVersion in ordered steps. A blank version argument is
        /// replaced with DatabaseVersionString, while the comparisons below always use the number
        /// parsed from DatabaseVersionString.
        /// </summary>
        void UpgradeDatabase(IVelsavelDbConnection db, string version = null)
        {
            // Newest recorded version entry, or null for a database that has never been stamped.
            var last = db.GetLatestDatabaseVersionEntry();

			if (string.IsNullOrWhiteSpace(version))
			{
				version = DatabaseVersionString;
			}

            // Missing or unparseable version text leaves lastVersion at 0.0, which sends the
            // database down the fresh-schema path.
            double lastVersion = 0.0, thisVersion = 0.0;

            double.TryParse(DatabaseVersionString, out thisVersion);

            if(last != null)
            {
                double.TryParse(last.Version, out lastVersion);
            }

            // Upgrading is true only for an existing stamp below the target; for example 1.55
            // against 1.63 is true, while a fresh database at 0.0 or one already at 1.63 is false.
            // False keeps UpgradeStarting, UpgradeStarted and UpgradeComplete from firing.
            var upgrading = (lastVersion < thisVersion && lastVersion != 0.0) == true;
            if (upgrading && UpgradeStarting != null)
            {
                UpgradeStarting(this, new CyvevoDatabaseCheckEventArgs()
                {
                    Version = DatabaseVersionString,
                });                
            }

            // Fresh database: every table in the enabled groups is created or altered inside one
            // transaction. The database is then stamped with the target version, which makes every
            // later block's condition false.
            if (lastVersion == 0.0)
            {
                using (var transaction = db.BeginTransaction())
                {
                    db.AlterTable<DatabaseInformation>(DatabaseManager);
                    db.AlterTable<ConnectionProfile>(DatabaseManager);
                    db.AlterTable<SensorProfile>(DatabaseManager);
                    db.AlterTable<AquaflexData>(DatabaseManager);
                    db.AlterTable<AnalogData>(DatabaseManager);
                    db.AlterTable<CoordinateData>(DatabaseManager);
                    db.AlterTable<DepthData>(DatabaseManager);
                    db.AlterTable<DigitalStateData>(DatabaseManager);
                    db.AlterTable<DigitalActiveTimeData>(DatabaseManager);
                    db.AlterTable<TemperatureData>(DatabaseManager);
                    db.AlterTable<VoltageData>(DatabaseManager);
                    db.AlterTable<VolumeData>(DatabaseManager);
                    db.AlterTable<PercentData>(DatabaseManager);
                    db.AlterTable<ChartProfile>(DatabaseManager);
                    db.AlterTable<ChartAnnotation>(DatabaseManager);

                    // The optional groups follow the two constructor flags: user and station
                    // tables unless in essential-only mode, and business tables only when they are
                    // enabled.
                    if (!_essentialTablesOnly)
                    {
                        db.AlterTable<UserProfile>(DatabaseManager);
                        db.AlterTable<CompanyProfile>(DatabaseManager);
                        db.AlterTable<SensorSource>(DatabaseManager);
                        db.AlterTable<UserToSensor>(DatabaseManager);
                        db.AlterTable<UserToCompany>(DatabaseManager);
                        db.AlterTable<Cyvevo.SI160StationProfile>(DatabaseManager);
                        db.AlterTable<Cyvevo.SI88StationProfile>(DatabaseManager);
                        db.AlterTable<StationProfile>(DatabaseManager);
                        db.AlterTable<NetworkProfile>(DatabaseManager);
                        db.AlterTable<EventLogTable>(DatabaseManager);
                    }

                    if (_enableVelsavelBusinessTables)
                    {
                        db.AlterTable<CompanyMapping>(DatabaseManager);
                        db.AlterTable<ProductionRecord>(DatabaseManager);
                        db.AlterTable<ProductProfile>(DatabaseManager);
                        db.AlterTable<ServiceRecord>(DatabaseManager);
						db.AlterTable<UploaderProfile>(DatabaseManager);
						db.AlterTable<UploaderProfileItem>(DatabaseManager);
                    }

                    transaction.Commit();
                }

                // The stamp is written after the commit, so if the transaction fails no entry is
                // added and the next check takes the fresh path again.
                lastVersion = thisVersion;
                last = db.AddDatabaseVersionEntry(lastVersion.ToString());
            }
            // Each block below runs while the running lastVersion is still under its number and
            // raises that number afterwards. A database stamped 1.61, for example, runs the 1.62
            // block and then the final block in the same call.
            if (lastVersion < 1.51)
            {
                if (upgrading && UpgradeStarted != null)
                {
                    UpgradeStarted(this, new CyvevoDatabaseCheckEventArgs()
                    {
                        Version = "1.51",
                    });
                }

                if (UpgradeProgress != null)
                {
                    UpgradeProgress(this, new CyvevoDatabaseCheckProgressEventArgs()
                    {
                        Version = "1.51",
                        Percent = 0,
                        Message = "Modifying sensor profiles",
                    });
                }

                // SensorProfile is altered first so the DataType column exists before the profiles
                // are rewritten.
                db.AlterTable<SensorProfile>(DatabaseManager);
                foreach (var profile in db.Select<SensorProfile>())
                {
                    // An empty DataType is filled from Type: a profile with no DataType and Type
                    // Velsavel.Data.Types.DepthData ends with that DataType, while one that
                    // already has a DataType is written back unchanged.
                    profile.DataType = string.IsNullOrEmpty(profile.DataType) ? profile.Type : profile.DataType;
                    db.Update(profile, false);
                }

                lastVersion = 1.51;
                last = db.AddDatabaseVersionEntry(lastVersion.ToString());

                if (UpgradeProgress != null)
                {
                    UpgradeProgress(this, new CyvevoDatabaseCheckProgressEventArgs()
                    {
                        Version = "1.51",
                        Percent = 100,
                    });
                }
            }
            if (lastVersion < 1.53)
            {
                if (upgrading && UpgradeStarted != null)
                {
                    UpgradeStarted(this, new CyvevoDatabaseCheckEventArgs()
                    {
                        Version = "1.53",
                    });
                }

                // Unlike later blocks, a failure in one data table is recorded and the remaining
                // tables are still tried. The exception is thrown only after all eight, and the
                // 1.53 stamp is written only if every table passed.
                var passed = true;
                if (UpgradeProgress != null)
                {
                    UpgradeProgress(this, new CyvevoDatabaseCheckProgressEventArgs()
                    {
                        Version = "1.53",
                        Percent = 0,
                        Message = "Modifying sensor charts",
                    });
                }

                // Chart tables are altered before the data-table migrations; an error here is not
                // caught by the passed flag and propagates at once.
                db.AlterTable<ChartAnnotation>(DatabaseManager);
                db.AlterTable<ChartProfile>(DatabaseManager);

                if (UpgradeProgress != null)
                {
                    UpgradeProgress(this, new CyvevoDatabaseCheckProgressEventArgs()
                    {
                        Version = "1.53",
                        Percent = 10,
                        Message = "Modifying depth data",
                    });
                }
                // UpdateDataTypeToV153 already absorbs a missing table and a missing DataDateStamp
                // column, so only other errors reach this catch.
                try
                {
                    this.UpdateDataTypeToV153<DepthData>(db);
                }
                catch
                {
                    passed = false;
                    Debug.WriteLine("DATABASE UPGRADE FAILED FOR DepthData");
                }
                if (UpgradeProgress != null)
                {
                    UpgradeProgress(this, new CyvevoDatabaseCheckProgressEventArgs()
                    {
                        Version = "1.53",
                        Percent = 20,
                        Message = "Modifying analog data",
                    });
                }
                try
                {
                    this.UpdateDataTypeToV153<AnalogData>(db);
                }
                catch
                {
                    passed = false;
                    Debug.WriteLine("DATABASE UPGRADE FAILED FOR AnalogData");
                }
                if (UpgradeProgress != null)
                {
                    UpgradeProgress(this, new CyvevoDatabaseCheckProgressEventArgs()
                    {
                        Version = "1.53",
                        Percent = 30,
                        Message = "Modifying aquaflex data",
                    });
                }
                try
                {
                    this.UpdateDataTypeToV153<AquaflexData>(db);
                }
                catch
                {
                    passed = false;
                    Debug.WriteLine("DATABASE UPGRADE FAILED FOR AquaflexData");
                }
                if (UpgradeProgress != null)
                {
                    UpgradeProgress(this, new CyvevoDatabaseCheckProgressEventArgs()
                    {
                        Version = "1.53",
                        Percent = 40,
                        Message = "Modifying digital data",
                    });
                }
                try
                {
                    this.UpdateDataTypeToV153<DigitalStateData>(db);
                }
                catch
                {
                    passed = false;
                    Debug.WriteLine("DATABASE UPGRADE FAILED FOR DigitalStateData");
                }
                if (UpgradeProgress != null)
                {
                    UpgradeProgress(this, new CyvevoDatabaseCheckProgressEventArgs()
                    {
                        Version = "1.53",
                        Percent = 50,
                        Message = "Modifying active time data",
                    });
                }
                try
                {
                    this.UpdateDataTypeToV153<DigitalActiveTimeData>(db);
                }
                catch
                {
                    passed = false;
                    Debug.WriteLine("DATABASE UPGRADE FAILED FOR DigitalActiveTimeData");
                }
                if (UpgradeProgress != null)
                {
                    UpgradeProgress(this, new CyvevoDatabaseCheckProgressEventArgs()
                    {
                        Version = "1.53",
                        Percent = 60,
                        Message = "Modifying temperature data",
                    });
                }
                try
                {
                    this.UpdateDataTypeToV153<TemperatureData>(db);
                }
                catch
                {
                    passed = false;
                    Debug.WriteLine("DATABASE UPGRADE FAILED FOR TemperatureData");
                }
                if (UpgradeProgress != null)
                {
                    UpgradeProgress(this, new CyvevoDatabaseCheckProgressEventArgs()
                    {
                        Version = "1.53",
                        Percent = 70,
                        Message = "Modifying voltage data",
                    });
                }
                try
                {
                    this.UpdateDataTypeToV153<VoltageData>(db);
                }
                catch
                {
                    passed = false;
                    Debug.WriteLine("DATABASE UPGRADE FAILED FOR VoltageData");
                }
                if (UpgradeProgress != null)
                {
                    UpgradeProgress(this, new CyvevoDatabaseCheckProgressEventArgs()
                    {
                        Version = "1.53",
                        Percent = 80,
                        Message = "Modifying volume data",
                    });
                }
                try
                {
                    this.UpdateDataTypeToV153<VolumeData>(db);
                }
                catch
                {
                    passed = false;
                    Debug.WriteLine("DATABASE UPGRADE FAILED FOR VolumeData");
                }
                if (passed)
                {
                    lastVersion = 1.53;
                    last = db.AddDatabaseVersionEntry(lastVersion.ToString());
                }
                else
                {
                    // No stamp is written on this path, so the next check repeats the whole 1.53
                    // block, including tables that already succeeded.
                    throw new Exception("Database upgrade failed");
                }

                if (UpgradeProgress != null)
                {
                    UpgradeProgress(this, new CyvevoDatabaseCheckProgressEventArgs()
                    {
                        Version = "1.53",
                        Percent = 100,
                        Message = "",
                    });
                }
            }
            if (lastVersion < 1.54)
            {
                if (upgrading && UpgradeStarted != null)
                {
                    UpgradeStarted(this, new CyvevoDatabaseCheckEventArgs()
                    {
                        Version = "1.54",
                    });
                }

                var passed = true;

                if (UpgradeProgress != null)
                {
                    UpgradeProgress(this, new CyvevoDatabaseCheckProgressEventArgs()
                    {
                        Version = "1.54",
                        Percent = 0,
                        Message = "Modifying sensor profiles",
                    });
                }

                // From this block on, an error is logged and rethrown at once, so the stamp line
                // is reached only when the alter succeeded.
                try
                {
                    db.AlterTable<SensorProfile>(DatabaseManager);
                }
                catch
                {
                    passed = false;
                    Debug.WriteLine("DATABASE UPGRADE FAILED FOR SensorProfile");
                    throw;
                }
                if (passed)
                {
                    lastVersion = 1.54;
                    last = db.AddDatabaseVersionEntry(lastVersion.ToString());
                }

                if (UpgradeProgress != null)
                {
                    UpgradeProgress(this, new CyvevoDatabaseCheckProgressEventArgs()
                    {
                        Version = "1.54",
                        Percent = 100,
                        Message = "",
                    });
                }
            }
            if (lastVersion < 1.55)
            {
                if (upgrading && UpgradeStarted != null)
                {
                    UpgradeStarted(this, new CyvevoDatabaseCheckEventArgs()
                    {
                        Version = "1.55",
                    });
                }

                var passed = true;

                if (UpgradeProgress != null)
                {
                    UpgradeProgress(this, new CyvevoDatabaseCheckProgressEventArgs()
                    {
                        Version = "1.55",
                        Percent = 0,
                        Message = "Modifying coordinate data",
                    });
                }

                try
                {
                    // Alters or creates the coordinate data table; a failure stops the whole
                    // upgrade before this block is stamped.
                    db.AlterTable<CoordinateData>(DatabaseManager);
                }
                catch
                {
                    passed = false;
                    Debug.WriteLine("DATABASE UPGRADE FAILED ADDING CoordinateData");
                    throw;
                }

                if (passed)
                {
                    lastVersion = 1.55;
                    last = db.AddDatabaseVersionEntry(lastVersion.ToString());
                }

                if (UpgradeProgress != null)
                {
                    UpgradeProgress(this, new CyvevoDatabaseCheckProgressEventArgs()
                    {
                        Version = "1.55",
                        Percent = 100,
                        Message = "",
                    });
                }
            }
            if (lastVersion < 1.56)
            {
                if (upgrading && UpgradeStarted != null)
                {
                    UpgradeStarted(this, new CyvevoDatabaseCheckEventArgs()
                    {
                        Version = "1.56",
                    });
                }

                var passed = true;

                // Progress is reported at 0, 33 and 66 percent before each of the three station
                // alters, then at 100 after the stamp; all three share one catch.
                try
                {
                    if (UpgradeProgress != null)
                    {
                        UpgradeProgress(this, new CyvevoDatabaseCheckProgressEventArgs()
                        {
                            Version = "1.56",
                            Percent = 0,
                            Message = "Modifying station profiles",
                        });
                    }

                    db.AlterTable<StationProfile>(DatabaseManager);

                    if (UpgradeProgress != null)
                    {
                        UpgradeProgress(this, new CyvevoDatabaseCheckProgressEventArgs()
                        {
                            Version = "1.56",
                            Percent = 33,
                            Message = "Modifying station profiles",
                        });
                    }

                    db.AlterTable<Cyvevo.SI160StationProfile>(DatabaseManager);

                    if (UpgradeProgress != null)
                    {
                        UpgradeProgress(this, new CyvevoDatabaseCheckProgressEventArgs()
                        {
                            Version = "1.56",
                            Percent = 66,
                            Message = "Modifying station profiles",
                        });
                    }

                    db.AlterTable<Cyvevo.SI88StationProfile>(DatabaseManager);
                }
                catch
                {
                    passed = false;
                    Debug.WriteLine("DATABASE UPGRADE FAILED ADDING GPSAccuracy to StationProfile");
                    throw;
                }

                if (passed)
                {
                    lastVersion = 1.56;
                    last = db.AddDatabaseVersionEntry(lastVersion.ToString());
                }

                if (UpgradeProgress != null)
                {
                    UpgradeProgress(this, new CyvevoDatabaseCheckProgressEventArgs()
                    {
                        Version = "1.56",
                        Percent = 100,
                        Message = "",
                    });
                }
            }
            if (lastVersion < 1.57)
            {
                if (upgrading && UpgradeStarted != null)
                {
                    UpgradeStarted(this, new CyvevoDatabaseCheckEventArgs()
                    {
                        Version = "1.57",
                    });
                }

                var passed = true;

                try
                {
                    if (UpgradeProgress != null)
                    {
                        UpgradeProgress(this, new CyvevoDatabaseCheckProgressEventArgs()
                        {
                            Version = "1.57",
                            Percent = 0,
                            Message = "Modifying sensor profiles",
                        });
                    }

                    db.AlterTable<SensorProfile>(DatabaseManager);
                }
                catch
                {
                    passed = false;
                    Debug.WriteLine("DATABASE UPGRADE FAILED ADDING changes to SensorProfile");
                    throw;
                }

                if (passed)
                {
                    lastVersion = 1.57;
                    last = db.AddDatabaseVersionEntry(lastVersion.ToString());
                }

                if (UpgradeProgress != null)
                {
                    UpgradeProgress(this, new CyvevoDatabaseCheckProgressEventArgs()
                    {
                        Version = "1.57",
                        Percent = 100,
                        Message = "",
                    });
                }
            }
            if (lastVersion < 1.58)
            {
                if (upgrading && UpgradeStarted != null)
                {
                    UpgradeStarted(this, new CyvevoDatabaseCheckEventArgs()
                    {
                        Version = "1.58",
                    });
                }

                var passed = true;

                try
                {
                    if (UpgradeProgress != null)
                    {
                        UpgradeProgress(this, new CyvevoDatabaseCheckProgressEventArgs()
                        {
                            Version = "1.58",
                            Percent = 0,
                            Message = "Modifying charts",
                        });
                    }

					// Charts are altered first at 0 percent, and progress moves to 15 percent
					// before the station, coordinate and profile tables.
					db.AlterTable<ChartProfile>(DatabaseManager);

					if (UpgradeProgress != null)
					{
						UpgradeProgress(this, new CyvevoDatabaseCheckProgressEventArgs()
						{
							Version = "1.58",
							Percent = 15,
							Message = "Modifying stations",
						});
					}

                    db.AlterTable<StationProfile>(DatabaseManager);
                    db.AlterTable<CoordinateData>(DatabaseManager);

                    db.AlterTable<SensorProfile>(DatabaseManager);
                    db.AlterTable<UserProfile>(DatabaseManager);
                    db.AlterTable<StationProfile>(DatabaseManager);
                    db.AlterTable<CompanyProfile>(DatabaseManager);
                    db.AlterTable<NetworkProfile>(DatabaseManager);

                    if (!_essentialTablesOnly)
                    {
                        db.AlterTable<StationProfile>(DatabaseManager);
                        db.AlterTable<UserProfile>(DatabaseManager);
                        db.AlterTable<CompanyProfile>(DatabaseManager);
                        db.AlterTable<NetworkProfile>(DatabaseManager);
                    }

                    // Business tables are altered only when they are enabled for this instance;
                    // any failure in the block is logged and rethrown.
                    if (_enableVelsavelBusinessTables)
                    {
                        db.AlterTable<CompanyMapping>(DatabaseManager);
                        db.AlterTable<ProductionRecord>(DatabaseManager);
                        db.AlterTable<ProductProfile>(DatabaseManager);
                        db.AlterTable<ServiceRecord>(DatabaseManager);
						db.AlterTable<UploaderProfile>(DatabaseManager);
						db.AlterTable<UploaderProfileItem>(DatabaseManager);
                    }
                }
                catch (Exception)
                {
                    passed = false;
                    Debug.WriteLine("DATABASE UPGRADE FAILED ADDING production and service tables");
                    throw;
                }

                if (passed)
                {
                    lastVersion = 1.59;
                    last = db.AddDatabaseVersionEntry(lastVersion.ToString());
                }

                if (UpgradeProgress != null)
                {
                    UpgradeProgress(this, new CyvevoDatabaseCheckProgressEventArgs()
                    {
                        Version = "1.58",
                        Percent = 100,
                        Message = "",
                    });
                }
            }
            if (lastVersion < 1.61)
            {
                if (upgrading && UpgradeStarted != null)
                {
                    UpgradeStarted(this, new CyvevoDatabaseCheckEventArgs()
                    {
                        Version = "1.61",
                    });
                }

                var passed = true;

                if (UpgradeProgress != null)
                {
                    UpgradeProgress(this, new CyvevoDatabaseCheckProgressEventArgs()
                    {
                        Version = "1.61",
                        Percent = 0,
                        Message = "Adding PercentType data type",
                    });
                }
                try
                {
                    // PercentData is altered in every mode; the profile tables follow only outside
                    // essential-only mode.
                    db.AlterTable<PercentData>(DatabaseManager);

                    if (!_essentialTablesOnly)
                    {
                        db.AlterTable<SensorProfile>(DatabaseManager);
                        db.AlterTable<StationProfile>(DatabaseManager);
                        db.AlterTable<UserProfile>(DatabaseManager);
                        db.AlterTable<CompanyProfile>(DatabaseManager);
                        db.AlterTable<NetworkProfile>(DatabaseManager);
                    }
                }
                catch
                {
                    passed = false;
                    Debug.WriteLine("DATABASE UPGRADE FAILED FOR PercentData");
                    throw;
                }
                if (passed)
                {
                    lastVersion = 1.61;
                    last = db.AddDatabaseVersionEntry(lastVersion.ToString());
                }

                if (UpgradeProgress != null)
                {
                    UpgradeProgress(this, new CyvevoDatabaseCheckProgressEventArgs()
                    {
                        Version = "1.61",
                        Percent = 100,
                        Message = "",
                    });
                }
            }
            if (lastVersion < 1.62)
            {
                if (upgrading && UpgradeStarted != null)
                {
                    UpgradeStarted(this, new CyvevoDatabaseCheckEventArgs()
                    {
                        Version = "1.62",
                    });
                }

                var passed = true;

                if (UpgradeProgress != null)
                {
                    UpgradeProgress(this, new CyvevoDatabaseCheckProgressEventArgs()
                    {
                        Version = "1.62",
                        Percent = 0,
                        Message = "Adding TimeZoneId",
                    });
                }
                try
                {
                    // Alters PercentData and, outside essential-only mode, the sensor, station,
                    // user and company profiles, all under one catch that rethrows.
                    db.AlterTable<PercentData>(DatabaseManager);

                    if (!_essentialTablesOnly)
                    {
                        db.AlterTable<SensorProfile>(DatabaseManager);
                        db.AlterTable<StationProfile>(DatabaseManager);
                        db.AlterTable<UserProfile>(DatabaseManager);
                        db.AlterTable<CompanyProfile>(DatabaseManager);
                    }
                }
                catch
                {
                    passed = false;
                    Debug.WriteLine("DATABASE UPGRADE FAILED FOR Adding TimeZoneId");
                    throw;
                }
                if (passed)
                {
                    lastVersion = 1.62;
                    last = db.AddDatabaseVersionEntry(lastVersion.ToString());
                }

                if (UpgradeProgress != null)
                {
                    UpgradeProgress(this, new CyvevoDatabaseCheckProgressEventArgs()
                    {
                        Version = "1.62",
                        Percent = 100,
                        Message = "",
                    });
                }
            }
            // Final block, keyed to the DatabaseVersion constant and reported as 1.63; the three
            // logger config tables are altered only when business tables are enabled.
            if (lastVersion < DatabaseVersion)
            {
                if (upgrading && UpgradeStarted != null)
                {
                    UpgradeStarted(this, new CyvevoDatabaseCheckEventArgs()
                    {
                        Version = "1.63",
                    });
                }

                var passed = true;

                if (UpgradeProgress != null)
                {
                    UpgradeProgress(this, new CyvevoDatabaseCheckProgressEventArgs()
                    {
                        Version = "1.63",
                        Percent = 0,
                        Message = "Adding Logger Config tables",
                    });
                }
                try
                {
                    if (_enableVelsavelBusinessTables)
					{
						db.AlterTable<UserUploadedConfig>(DatabaseManager);
						db.AlterTable<LoggerUploadedConfig>(DatabaseManager);
						db.AlterTable<ConfigToLogger>(DatabaseManager);
                    }
                }
                catch (Exception)
                {
                    // Unlike the earlier blocks, this failure is not rethrown. No stamp is
                    // written, UpgradeComplete can still fire, and the next check runs this block
                    // again.
                    passed = false;
                    Debug.WriteLine("DATABASE UPGRADE FAILED FOR Adding Logger config tables");
                }
                if (passed)
                {
                    lastVersion = DatabaseVersion;
					Debug.WriteLine("DATABASE upgrading version to 1.63");
                    last = db.AddDatabaseVersionEntry(lastVersion.ToString());
                }
            }
		    // Raised once after all blocks, only for an upgrade of an existing database.
		    if (upgrading && UpgradeComplete != null)
		    {
				UpgradeComplete(this, new CyvevoDatabaseCheckEventArgs()
				{
					Version = DatabaseVersionString,
				});                
		    }
		}

		/// <summary>
		/// Wraps the 1.53 migration of one data class. A missing table is created instead of
		/// migrated, the message naming a missing DataDateStamp column ends the call without
		/// rethrowing, and every other exception is logged and thrown again.
		/// </summary>
		void UpdateDataTypeToV153<T>(IVelsavelDbConnection db)
        {
            try
            {
                UpdateDataTypeToV153Unhandled<T>(db);
            }
            catch(Exception ex)
            {
				var type = typeof(T);
                Debug.WriteLine("Exception when upgrading {0}: {1}", type.Name, ex.ToString());
                if (ex.Message == "no such column: DataDateStamp")
                {
                }
                else if (ex.Message.StartsWith("no such table:"))
                {
                    db.CreateTableIfNotExists<T>();
                }
                else
                {
                    throw ex;
                }
            }
        }

		/// <summary>
		/// Migrates one data table in place. Rows are copied into a backup table that has the new
		/// schema, the original is rebuilt empty, and the rows are then read back page by page,
		/// given converted timestamps and sensor uids, stripped of duplicates and reinserted. T
		/// must be a SensorData subtype, since each row is cast to SensorData and used without a
		/// null check.
		/// </summary>
		void UpdateDataTypeToV153Unhandled<T>(IVelsavelDbConnection db)
        {
			var type = typeof(T);
			// The column list comes from the public instance properties of T, leaving out any
			// property that carries either the SQLite or the ServiceStack Ignore attribute.
			var propsAll = type.GetRuntimeProperties().Where(q => q.GetMethod.IsPublic && !q.GetMethod.IsStatic);
            // DataDateStamp is seeded first so that it sits at index 0 of both column lists built
            // below.
            var propNames = new List<string>(new string[] { "DataDateStamp" });
            foreach(var prop in propsAll)
            {       
                if (prop.GetCustomAttributes(typeof(SQLite.IgnoreAttribute), true).Count() <= 0 &&
                    prop.GetCustomAttributes(typeof(ServiceStack.DataAnnotations.IgnoreAttribute), true).Count() <= 0)
                {   
                    propNames.Add(prop.Name);
                }
            }
            // Id, Timestamp and SensorUid are not copied column to column: Timestamp is filled
            // from DataDateStamp, and SensorUid is set later from the sensor list.
            var fromRowNames = new List<string>(propNames);
            fromRowNames.Remove("Id");
            fromRowNames.Remove("Timestamp");
            fromRowNames.Remove("SensorUid");
            var toRowNames = new List<string>(propNames);
            toRowNames.Remove("Id");
            toRowNames.Remove("Timestamp");
            toRowNames.Remove("SensorUid");
            // Index 0 is renamed so the old DataDateStamp column lands in Timestamp. For a class
            // whose remaining properties are SensorId and Value, the copy selects [DataDateStamp],
            // [SensorId], [Value] into [Timestamp], [SensorId], [Value], with both lists in the
            // same order.
            toRowNames[0] = "Timestamp";

			var tableName = typeof(T).Name;
			var tableNameBackup = typeof(T).Name + "_backup153";

			// An empty table has nothing to migrate, so it is dropped and recreated with the
			// current schema.
			int rowCount = db.Scalar<int>(string.Format("SELECT COUNT(*) FROM {0}", tableName));
			if (rowCount == 0)
			{
				db.DropTable<T>();
				db.CreateTable<T>();
			}
			else
			{
				Debug.WriteLine("Copying data to new table");
				
				// A backup table left by an earlier run is removed so that the copy starts from an
				// empty table.
				if (db.TableExists(tableNameBackup))
				{
					db.DropTable(tableNameBackup);
				}
				// The copy and reinsert can be long, so the command timeout is raised to 5*60
				// before they start.
				db.SetCommandTimeout(5*60);
				
				var fromColumns = "";
				var toColumns = "";
				foreach (var name in fromRowNames)
				{
					fromColumns += string.Format("[{0}], ", name);
				}
				// Trim drops the trailing space first so that TrimEnd can strip the final comma.
				fromColumns = fromColumns.Trim().TrimEnd(new char[] {','});
				foreach (var name in toRowNames)
				{
					toColumns += string.Format("[{0}], ", name);
				}
				toColumns = toColumns.Trim().TrimEnd(new char[] {','});
				// Column names are bracket-quoted. The backup is created from T's current schema,
				// so it already has the Timestamp column the copy targets.
				var sql = string.Format("INSERT INTO {0} ({1}) SELECT {3} FROM {2}", tableNameBackup, toColumns, tableName, fromColumns);
				db.CreateTable<T>(tableNameBackup);

				Debug.WriteLine("{0} Copying {1} rows\r\n", typeof(T).Name, rowCount);

				if (rowCount > 0)
				{
                    // Copy, rebuild and reinsert share one transaction, which is committed only
                    // after every page has been reinserted.
                    using (var transaction = db.BeginTransaction())
					{
						var copied = 0;

						// The copy must report exactly rowCount rows, or the migration throws
						// before the original table is dropped.
						copied = db.ExecuteSql(sql);
						if (copied != rowCount)
						{
							throw new VelsavelDataException("Failed to backup table data");
						}
						
						// The original is rebuilt empty with the new schema to receive the
						// processed rows.
						db.DropTable<T>();
						db.CreateTable<T>();

						// All sensor profiles are loaded once and searched in memory for each
						// row's sensor.
						var sensors = db.Select<SensorProfile>();
						
						Debug.WriteLine("Processing data");

						// Pages of 10000 rows are read from the backup until offset reaches
						// rowCount.
						int offset = 0;
						int limit = 10000;
						while(offset < rowCount)
						{
							string paged = "";
							// SQL Server pages with ROW_NUMBER over Id and an inclusive row range,
							// so offset 0 with limit 10000 selects rows 1 to 10000. Other
							// providers use LIMIT and OFFSET over the same 10000-row window.
							if (DatabaseManager.ProviderName.Contains("SqlServer"))
							{
								paged = string.Format("SELECT * FROM ( SELECT ROW_NUMBER() OVER(ORDER BY Id) AS Row, * FROM {0} ) as tbl WHERE Row >= {2} AND Row <= {1}", 
									tableNameBackup, offset+limit, offset+1); 
							}
							else
							{
								paged = string.Format("SELECT * FROM {0} LIMIT {1} OFFSET {2}", tableNameBackup, limit, offset); 
							}
							// Rows are read back as T so that their timestamps and uids can be set
							// through SensorData before reinsertion.
							var data = db.List<T>(paged);

							foreach (var row in data)
							{	
								var d = row as SensorData;

								if (HasUTCTimestamps)
								{
									d.Timestamp = d.Timestamp;
								}
								else
								{
									d.Timestamp = SensorData.ToUtcTimestamp(SensorData.TimestampBaseLocal.AddSeconds(d.Timestamp));
								}

								// A row whose SensorId matches no loaded profile keeps its
								// SensorUid as read from the backup.
								var sensor = sensors.FirstOrDefault(q => q.Id == d.SensorId);
								if (sensor != null)
								{
									d.SensorUid = sensor.Uid;
								}
							}

							// Later rows in the page that share a UniqueCode with an earlier row
							// are removed, and the first occurrence stays. Rows in different pages
							// are not compared here.
							var processed = new List<T>();
							foreach (var row in data)
							{
								var d = row as SensorData;
								if (!processed.Contains(row))
								{
									processed.AddRange(data.Where(q => !q.Equals(row) && (q as SensorData).UniqueCode == d.UniqueCode));
								}
							}
							foreach (var row in processed)
							{
								data.Remove(row);
							}

							// Every remaining row must be inserted, or the migration throws and
							// the transaction is left uncommitted.
							var replaced = db.InsertAll(data, false);

							if (replaced != data.Count())
							{
								throw new VelsavelDataException("Failed to insert table data");
							}
							// The offset advances by kept plus dropped rows, which together equal
							// the rows read, so the next page starts right after this one; a full
							// page with 3 duplicates adds 9997 + 3 = 10000.
							offset += data.Count();
							offset += processed.Count();

							Debug.Write(string.Format("\r{0} Replaced {1} of {2}", typeof(T).Name, offset, rowCount));
						}
						
						transaction.Commit();
					}
				}
				// The backup table is dropped after the commit, once the rebuilt table holds the
				// migrated rows.
				if (db.TableExists(tableNameBackup))
				{
					db.DropTable(tableNameBackup);
				}
					
				Debug.WriteLine("{0} Completed\r\n", typeof(T).Name);
			}
        }
    }
}
