/*
 * Extension methods on IVelsavelDbConnection that manage sensor sources, sensor profiles and their
 * stored readings. A profile's DataType string picks the record table and the typed List or Select
 * call used to read it. Inserts upsert each reading on UniqueCode, either one row at a time or, on
 * SQL Server, through a temporary stored procedure run in chunks. Insert and record-delete calls
 * change the in-memory profile's LatestDataTimeStamp without saving it, so callers persist it
 * afterwards with UpdateSensorProfile. Profile listing checks the latest database version entry
 * and only selects the columns that schema version has.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Velsavel.Data.Types;
using Velsavel.Data.Enumerations;
using SQLite;
using ServiceStack.Text;
using System.Data;
using Velsavel.Data.Database;

namespace Velsavel.Data
{
    public static class VelsavelIDbConnectionSensorExtensions
    {
		#region SensorSource

        /// <summary>
        /// Gets the source by Uid, or a new instance if there is no match
        /// </summary>
        /// <returns>The sensor source.</returns>
        /// <param name="Db">Db.</param>
        /// <param name="SourceName">Source name.</param>
        /// <param name="SourceType">Source type.</param>
        /// <param name="SourceUid">Source uid.</param>
        public static SensorSource CreateOrGetSensorSource(this IVelsavelDbConnection Db, string SourceName, string SourceType, string SourceUid)
        {
            SensorSource src = null;

            // An existing source must match on both Uid and Type, so the same Uid under another
            // Type creates a second source. Name plays no part in the match, so a found source
            // keeps its stored name even when SourceName differs.
            src = Db.Select<SensorSource>(q => q.Uid == SourceUid && q.Type == SourceType).FirstOrDefault();
            if (src == null)
            {
                // Only a new source gets these values. Created uses local time and CreatedBy is
                // always "System".
                src = new SensorSource()
                {
                    Created = DateTime.Now,
                    CreatedBy = "System",
                    Name = SourceName,
                    Type = SourceType,
                    Uid = SourceUid
                };
                // references: false saves only this row. The returned object is what
                // InsertSensorData reads src.Id from when it tags records with their source.
                Db.Save(src, references: false);
            }
            return src;
        }

		#endregion






        /// <summary>
        /// Returns null when the profile has no ConnectionId or when no ConnectionProfile row has
        /// that Id. The row is read through the ConnectionProfile type but handed back as a plain
        /// object.
        /// </summary>
        public static object GetSensorConnnection(this IVelsavelDbConnection Db, SensorProfile profile)
        {
            object connection = null;
            if (profile.ConnectionId.HasValue)
            {
                var type = typeof(ConnectionProfile);
                connection = Db.Select<object>(type, "Id = {0}", profile.ConnectionId).FirstOrDefault();
            }

            return connection;
        }

        #region Profile management

        /// <summary>
        /// Update the Preferences and PreferencesType with the Preferences object
        /// </summary>
        /// <returns>The sensor profile preferences.</returns>
        /// <param name="Db">Db.</param>
        /// <param name="profile">The profile to be updated</param>
        /// <param name="dbInfo">Database information - optimisation to avoid repeated queries</param>
        public static int UpdateSensorProfile(this IVelsavelDbConnection Db, SensorProfile profile, DatabaseInformation dbInfo=null)
        {
            // dbInfo can be passed in so a caller updating many profiles queries the version entry
            // once. With no entry at all the version stays 0.0.
            double dbVersion = 0.0d;
            if (dbInfo == null)
            {
                dbInfo = Db.GetLatestDatabaseVersionEntry();
            }
            if (dbInfo != null)
            {
                dbVersion = dbInfo.VersionNumber;
            }

            // The UPDATE is built as literal SQL. Text values go through QuoteSqlText, which
            // doubles single quotes so they stay inside the quoted literal.
            var sql = "UPDATE SensorProfile SET";
            sql += String.Format(" Preferences = '{0}'", QuoteSqlText(profile.Preferences));
            sql += String.Format(", PreferencesType = '{0}'", QuoteSqlText(profile.PreferencesType));
			// The timestamp is formatted with the default DateTime ToString. When it is null,
			// String.Format writes nothing, so the column is set to an empty string literal.
			sql += String.Format(", LatestDataTimeStamp = '{0}'", profile.LatestDataTimeStamp);
            if (dbVersion >= 1.51)
            {
				sql += "";
            }
            if (dbVersion >= 1.54)
            {
                sql += "";
            }
            // Only Preferences, PreferencesType and LatestDataTimeStamp are written. Other profile
            // fields such as Name keep their stored values.
            sql += String.Format(" WHERE Id = {0}", profile.Id);
            return Db.ExecuteSql(sql);
        }

        public static void DeleteSensorRecords(this IVelsavelDbConnection Db, SensorProfile profile, DateTime? From = null, DateTime? To = null)
        {
            // The table to delete from is resolved from the profile's DataType type name.
            var type = VelsavelIDbConnectionWriteExtensions.TypeNameToType(profile.DataType);

            // With no bounds the whole history is deleted, from SensorData.TimestampBase up to the
            // current UTC time.
            if (From == null)
            {
                From = SensorData.TimestampBase;
            }
            if (To == null)
            {
                To = DateTime.UtcNow;
            }
            // Both bounds are converted to the integer timestamp form stored in the Timestamp
            // column before the delete.
            var intFrom = SensorData.ConvertDateTime(From.Value);
            var intTo = SensorData.ConvertDateTime(To.Value);


            // Both bounds are inclusive, so rows stamped exactly at From or To are removed.
            Db.Delete(type, "SensorId = {0} AND Timestamp >= {1} AND  Timestamp <= {2}", profile.Id, intFrom, intTo);
            // Only the in-memory profile is adjusted, and nothing is saved here. A latest time
            // strictly inside the range is pulled back to From. For example, with a range of 1 to
            // 31 January and a latest of 15 January, it becomes 1 January. A latest equal to To,
            // or after it, is left alone.
            if (profile.LatestDataTimeStamp != null)
            {
                var latest = profile.LatestDataTimeStamp.Value;
                if (latest > From.Value && latest < To.Value)
                {
                    profile.LatestDataTimeStamp = From.Value;
                }
            }
        }

        public static void DeleteSensorProfile(this IVelsavelDbConnection Db, SensorProfile profile)
        {
            // An Id of 0 means the profile was not loaded from the database, so it is looked up by
            // Uid. The method throws when no row has that Uid either.
            if (profile.Id == 0)
            {
                profile = Db.Select<SensorProfile>(q => q.Uid == profile.Uid).FirstOrDefault();
                if (profile == null)
                {
                    throw new Exception("Sensor Id or Uid could not be matched");
                }
            }

            //protect against silly users!
            Db.DeleteSensorRecords(profile);

			// The legacy config row is removed only when the profile points at one.
			if (profile.ConfigId != null)
			{
				Db.DeleteSensorConfig(profile);
			}
			// The connection row is never deleted. It is only marked inactive, and only when no
			// other profile still uses it.
			if (profile.ConnectionId != null)
			{
				var connectionRow = Db.Select<ConnectionProfile>(q => q.Id == profile.ConnectionId).FirstOrDefault();
				if (connectionRow != null)
				{
					// This profile's own Id is excluded, so a connection used by this sensor alone
					// counts zero and gets deactivated.
					var countOfOtherConnectionSensors = Db.Select<SensorProfile>(q => q.ConnectionId == connectionRow.Id && q.Id != profile.Id);
					if (countOfOtherConnectionSensors.Count == 0)
					{
						connectionRow.IsActive = false;
						connectionRow.Modified = DateTime.Now;
						Db.Update(connectionRow,references:false);
					}
				}
			}
            // The link tables are only cleaned where they exist, so the method also runs against
            // schemas that lack them.
            if (Db.TableExists("UserToSensor"))
            {
                Db.Delete(typeof(UserToSensor), String.Format("SensorProfileId = {0}", profile.Id));
            }
            if (Db.TableExists("UploaderProfileItem"))
            {
                Db.Delete(typeof(UploaderProfileItem), String.Format("SensorProfileId = {0}", profile.Id));
            }

            // The profile row goes last, after every row that refers to its Id has been removed.
            Db.Delete<SensorProfile>("Id = {0}", profile.Id);
        }

        [Obsolete("Use the SetPreferences and GetPreferences on the sensor profiles")]
        public static ISensorPreferences GetSensorConfig(this IVelsavelDbConnection Db, SensorProfile profile)
        {
            ISensorPreferences config = null;
            // ConfigType names the table the config row lives in. With no ConfigId the method
            // returns null.
            if (profile.ConfigId != null)
            {
                var type = VelsavelIDbConnectionWriteExtensions.TypeNameToType(profile.ConfigType);
                config = Db.Select<ISensorPreferences>(type, "Id = {0}", profile.ConfigId).FirstOrDefault();
            }

            return config;
        }

        [Obsolete("Use the SetPreferences and GetPreferences on the sensor profiles")]
        public static void DeleteSensorConfig(this IVelsavelDbConnection Db, SensorProfile profile)
        {
            if (profile.ConfigId != null)
            {
                // If the type name does not resolve or its table is missing, nothing is deleted
                // and no error is raised.
                var type = VelsavelIDbConnectionWriteExtensions.TypeNameToType(profile.ConfigType);
                if (type != null && Db.TableExists(type.Name))
                {
                    Db.Delete(type, "Id = {0}", profile.ConfigId);
                }
            }
        }

        public static ISensorData GetSensorRecord(this IVelsavelDbConnection Db, SensorProfile profile, DateTime timestamp)
        {
            // The DateTime is converted with SensorData.ConvertDateTime and the lookup is done by
            // the double overload below.
            return GetSensorRecord(Db, profile, SensorData.ConvertDateTime(timestamp));
        }

        public static ISensorData GetSensorRecord(this IVelsavelDbConnection Db, SensorProfile profile, double dbltimestamp)
        {
            var records = new List<ISensorData>();
            // The cast drops any fraction, so 1234.9 becomes 1234, and that value must match the
            // stored Timestamp exactly.
            var intTimestamp = (int)dbltimestamp;
            var type = VelsavelIDbConnectionWriteExtensions.TypeNameToType(profile.DataType);
            // Only the ten type names listed here are handled. Any other DataType, CoordinateData
            // for instance, leaves the list empty and the method returns null.
            switch (profile.DataType)
            {
                case "Velsavel.Data.Types.SensorData":
                    records = Db.Select<SensorData>(type, "SensorId = {0} AND Timestamp = {1}", profile.Id, intTimestamp.ToString()).ToList<ISensorData>();
                    break;
                case "Velsavel.Data.Types.VolumeData":
                    records = Db.Select<VolumeData>(type, "SensorId = {0} AND Timestamp = {1}", profile.Id, intTimestamp.ToString()).ToList<ISensorData>();
                    break;
                case "Velsavel.Data.Types.VoltageData":
                    records = Db.Select<VoltageData>(type, "SensorId = {0} AND Timestamp = {1}", profile.Id, intTimestamp.ToString()).ToList<ISensorData>();
                    break;
                case "Velsavel.Data.Types.AnalogData":
                    records = Db.Select<AnalogData>(type, "SensorId = {0} AND Timestamp = {1}", profile.Id, intTimestamp.ToString()).ToList<ISensorData>();
                    break;
                case "Velsavel.Data.Types.DepthData":
                    records = Db.Select<DepthData>(type, "SensorId = {0} AND Timestamp = {1}", profile.Id, intTimestamp.ToString()).ToList<ISensorData>();
                    break;
                case "Velsavel.Data.Types.DigitalStateData":
                    records = Db.Select<DigitalStateData>(type, "SensorId = {0} AND Timestamp = {1}", profile.Id, intTimestamp.ToString()).ToList<ISensorData>();
                    break;
                case "Velsavel.Data.Types.DigitalActiveTimeData":
                    records = Db.Select<DigitalActiveTimeData>(type, "SensorId = {0} AND Timestamp = {1}", profile.Id, intTimestamp.ToString()).ToList<ISensorData>();
                    break;
                case "Velsavel.Data.Types.TemperatureData":
                    records = Db.Select<TemperatureData>(type, "SensorId = {0} AND Timestamp = {1}", profile.Id, intTimestamp.ToString()).ToList<ISensorData>();
                    break;
                case "Velsavel.Data.Types.PercentData":
                    records = Db.Select<PercentData>(type, "SensorId = {0} AND Timestamp = {1}", profile.Id, intTimestamp.ToString()).ToList<ISensorData>();
                    break;
                case "Velsavel.Data.Types.AquaflexData":
                    records = Db.Select<AquaflexData>(type, "SensorId = {0} AND Timestamp = {1}", profile.Id, intTimestamp.ToString()).ToList<ISensorData>();
                    break;
            }

            // When several rows share the timestamp, the first one returned by the query is used.
            return records.FirstOrDefault();
        }


        public static List<SensorProfile> ListSensorProfiles(this IVelsavelDbConnection Db, DatabaseInformation dbInfo = null)
        {
            double dbVersion = 0.0d;
            // As in UpdateSensorProfile, a missing version entry leaves the version at 0.0, which
            // selects only the base columns.
            if (dbInfo == null)
            {
                dbInfo = Db.GetLatestDatabaseVersionEntry();
            }
            if (dbInfo != null)
            {
                dbVersion = dbInfo.VersionNumber;
            }

            // These base columns are selected for every schema version.
            var selectCols = "Id, Created, Modified, CreatedBy, ModifiedBy, Preferences, PreferencesType, PreferencesModified, CompanyId, ConfigId, ConnectionId, GPSLat, GPSLong, LatestDataTimeStamp, Name, Uid, Type";
            // Newer columns are added only once the schema has them. At 1.52 the list gains
            // DataType and DataTypeTag, and at 1.54 or above it also gains ConnectionType.
            // Properties that are not selected keep their defaults.
            if (dbVersion >= 1.51)
            {
                selectCols += ", DataType, DataTypeTag";
            }
            if (dbVersion >= 1.54)
            {
                selectCols += ", ConnectionType";
            }

            // ListColumns reads from the table named after typeof(T).Name.
            return Db.ListColumns<SensorProfile>(selectCols);
        }





        #endregion

        #region Sensor data record management

        public static List<ISensorData> ListSensorRecords(this IVelsavelDbConnection Db, int SensorId, string From, string To)
        {
            // An unknown SensorId returns an empty list rather than throwing. If several rows
            // match, the last one returned is used.
            var profile = Db.Select<SensorProfile>(q => q.Id == SensorId).LastOrDefault();
            if (profile == null)
            {
                return new List<ISensorData>();
            }

            return ListSensorRecords(Db, profile, From, To);
        }

        public static List<ISensorData> ListSensorRecords(this IVelsavelDbConnection Db, int SensorId, DateTime? From = null, DateTime? To = null)
        {
            if (From == null)
            {
                From = SensorData.TimestampBase;
            }
            if (To == null)
            {
                // This overload defaults the end to local Now, while the profile-based overload
                // defaults it to UtcNow.
                To = DateTime.Now;
            }

            return ListSensorRecords(Db, SensorId, From.Value, To.Value);
        }

        public static List<ISensorData> ListSensorRecords(this IVelsavelDbConnection Db, int SensorId, DateTime From, DateTime To)
        {

			// The profile is loaded again here, so the nullable overload above costs one profile
			// query plus the record query.
			var profile = Db.Select<SensorProfile>(q => q.Id == SensorId).LastOrDefault();
			if (profile == null)
			{
				return new List<ISensorData>();
			}

			return ListSensorRecords(Db,profile,From,To);
        }

        public static List<ISensorData> ListSensorRecords(this IVelsavelDbConnection Db, SensorProfile profile, DateTime? From = null, DateTime? To = null, string timestampColName = "Timestamp", bool? averageAquaflexLmC = null)
        {
            if (From == null)
            {
                From = SensorData.TimestampBase;
            }
            if (To == null)
            {
                // This overload defaults the end to UtcNow and forwards the other arguments
                // unchanged.
                To = DateTime.UtcNow;
            }

            return ListSensorRecords(Db, profile, From.Value, To.Value, timestampColName, averageAquaflexLmC);
        }

		public static List<ISensorData> ListSensorRecords(this IVelsavelDbConnection Db, SensorProfile profile, string From, string To, string timestampColName = "Timestamp", bool? averageAquaflexLmC = null)
		{
		    // The default window runs from eight days before today's UTC date to the start of
		    // tomorrow. If today is the 10th, the range is the 2nd at 00:00 to the 11th at 00:00.
		    var toDate = DateTime.UtcNow.Date.AddDays(1);
		    var fromDate = DateTime.UtcNow.Date.AddDays(-8);

            if (!String.IsNullOrEmpty(To))
			{
			    // TryParse always assigns its out argument. So a non-empty string that fails to
			    // parse replaces the default with DateTime.MinValue instead of keeping it.
			    DateTime.TryParse(To, out toDate);
			}

			if (!String.IsNullOrEmpty(From))
			{
				DateTime.TryParse(From, out fromDate);
			}
		    
            return ListSensorRecords(Db, profile, fromDate, toDate, timestampColName, averageAquaflexLmC);
		}

        public static List<ISensorData> ListSensorRecords(this IVelsavelDbConnection Db, SensorProfile profile, DateTime From, DateTime To, string timestampColName = "Timestamp",  bool? averageAquaflexLmC = null)
        {
            // Without an explicit choice, the CyvevoDatabase.AverageAquaflexLmc setting decides
            // whether Aquaflex moisture is averaged.
            if (averageAquaflexLmC == null)
            {
                averageAquaflexLmC = CyvevoDatabase.AverageAquaflexLmc;
            }

            var records = new List<ISensorData>();
            // The record type is resolved from profile.DataType and then reflected over to build
            // the column list.
            var type = VelsavelIDbConnectionWriteExtensions.TypeNameToType(profile.DataType);

            //only query the properties we need to prevent Android collection errors
            //but ignore properties that we CAN query but not set
            //ie don't add QCode


            var props = type.GetRuntimeProperties().Where(q=> q.GetMethod.IsPublic && !q.GetMethod.IsStatic);
            // Every public instance property becomes a column unless it carries either library's
            // Ignore attribute.
            var selectCols = new List<string>();
            foreach (var col in props)
            {
                if (col.GetCustomAttributes(typeof(SQLite.IgnoreAttribute), true).Count() <= 0
                    && col.GetCustomAttributes(typeof(ServiceStack.DataAnnotations.IgnoreAttribute), true).Count() <= 0)
                {
                    selectCols.Add(col.Name);
                }
            }
            // These four columns are dropped explicitly, so the records returned leave them at
            // their default values.
            selectCols.Remove("UniqueCode");
            selectCols.Remove("SourceId");
            selectCols.Remove("QCode");
            selectCols.Remove("SensorUid");
            // Another timestamp column is aliased back to Timestamp so the mapper still fills that
            // property. For example, "DataDateStamp" becomes "DataDateStamp AS Timestamp".
            if (selectCols.Contains("Timestamp") && timestampColName != "Timestamp")
            {
                selectCols.Remove("Timestamp");
                selectCols.Add(timestampColName + " AS Timestamp");
            }

            // The requested start is kept so the extra day fetched for averaging can be trimmed
            // off afterwards.
            var originalFromTs = SensorData.ConvertDateTime(From);
            var fromTimestamp = originalFromTs;
            var toTimestamp = SensorData.ConvertDateTime(To);

			Velsavel.Data.Enumerations.AquaflexSoilType soilType = AquaflexSoilType.Undefined;
            // The start is only moved back when averaging is on, the data is Aquaflex, and the
            // start is above 86400 (24*60*60), which keeps the widened start positive.
            if (averageAquaflexLmC.Value
				&& profile.DataType == "Velsavel.Data.Types.AquaflexData"
                && fromTimestamp > 24 * 60 * 60)
            {
                //include day before
                fromTimestamp = fromTimestamp - (24* 60 * 60);
			    var prefs = profile.GetPreferences<AquaflexPreferences>();
				// A profile without Aquaflex preferences averages with AquaflexSoilType.Undefined.
				soilType = prefs != null ? prefs.SoilType : AquaflexSoilType.Undefined;
            }


			// Each column gets ", " appended and the trailing comma is then trimmed, so ["A","B"]
			// becomes "A, B".
			var cols = "";
			foreach (var item in selectCols)
			{
				cols += item+", ";
			}
			cols = cols.Trim().TrimEnd(',');
            // The timestamp column is used in the WHERE clause as well as the select, and both
            // bounds are inclusive.
            var sql = String.Format("SELECT {0} FROM {1} WHERE SensorId = {2} AND {3} >= {4} AND {5} <= {6}", cols, Db.GetTableName(type), profile.Id, timestampColName, fromTimestamp.ToString(), timestampColName, toTimestamp.ToString());
			try
			{
				// A DataType not listed here leaves the list empty, and the method returns an
				// empty list.
				switch (profile.DataType)
				{
					case "Velsavel.Data.Types.SensorData":
						records = Db.List<SensorData>(sql).ToList<ISensorData>();
						break;
					case "Velsavel.Data.Types.VolumeData":
						records = Db.List<VolumeData>(sql).ToList<ISensorData>();
						break;
					case "Velsavel.Data.Types.VoltageData":
						records = Db.List<VoltageData>(sql).ToList<ISensorData>();
						break;
					case "Velsavel.Data.Types.AnalogData":
						records = Db.List<AnalogData>(sql).ToList<ISensorData>();
						break;
					case "Velsavel.Data.Types.DepthData":
						records = Db.List<DepthData>(sql).ToList<ISensorData>();
						break;
					case "Velsavel.Data.Types.DigitalStateData":
						records = Db.List<DigitalStateData>(sql).ToList<ISensorData>();
						break;
					case "Velsavel.Data.Types.DigitalActiveTimeData":
						records = Db.List<DigitalActiveTimeData>(sql).ToList<ISensorData>();
						break;
					case "Velsavel.Data.Types.TemperatureData":
						records = Db.List<TemperatureData>(sql).ToList<ISensorData>();
						break;
					case "Velsavel.Data.Types.PercentData":
						records = Db.List<PercentData>(sql).ToList<ISensorData>();
						break;
					case "Velsavel.Data.Types.AquaflexData":
						records = Db.List<AquaflexData>(sql).ToList<ISensorData>();

                        if (averageAquaflexLmC != null && averageAquaflexLmC.Value)
						{
							AquaflexData.CalculateMoistureWithLmCAverage(records.Cast<AquaflexData>().ToList(), 24, soilType);
                            records = records.Where(q => q.Timestamp >= originalFromTs).ToList();
						}
						break;
				}
			}
			catch (Exception ex)
			{
				// When the error mentions Timestamp and the default column was in use, the query
				// is retried once against DataDateStamp. The retry names that column, so a second
				// failure is rethrown instead of looping. The retry does not pass
				// averageAquaflexLmC, so it falls back to the setting.
				if (ex.Message.Contains("Timestamp") && timestampColName == "Timestamp")
				{
					return ListSensorRecords(Db,profile,From,To,"DataDateStamp");
				}
				throw;
			}

            // Results come back in ascending timestamp order whatever order the database returned
            // them in.
            return records.OrderBy(q => q.Timestamp).ToList();
        }

        public static List<ISensorData> ListSensorRecordsAllFields(this IVelsavelDbConnection Db, SensorProfile profile, DateTime From, DateTime To)
        {
            // Unlike ListSensorRecords, every mapped column is read. There is no averaging, no
            // column fallback and no default range.
            var records = new List<ISensorData>();

            var type = VelsavelIDbConnectionWriteExtensions.TypeNameToType(profile.DataType);

            var intFrom = SensorData.ConvertDateTime(From);
            // Both converted bounds are inclusive in the query below.
            var intTo = SensorData.ConvertDateTime(To);

            // A DataType not listed here returns an empty list.
            switch (profile.DataType)
            {
                case "Velsavel.Data.Types.SensorData":
                    records = Db.Select<SensorData>(type, "SensorId = {0} AND Timestamp >= {1} AND  Timestamp <= {2}", profile.Id, intFrom.ToString(), intTo.ToString()).ToList<ISensorData>();
                    break;
                case "Velsavel.Data.Types.VolumeData":
                    records = Db.Select<VolumeData>(type, "SensorId = {0} AND Timestamp >= {1} AND  Timestamp <= {2}", profile.Id, intFrom.ToString(), intTo.ToString()).ToList<ISensorData>();
                    break;
                case "Velsavel.Data.Types.VoltageData":
                    records = Db.Select<VoltageData>(type, "SensorId = {0} AND Timestamp >= {1} AND  Timestamp <= {2}", profile.Id, intFrom.ToString(), intTo.ToString()).ToList<ISensorData>();
                    break;
                case "Velsavel.Data.Types.AnalogData":
                    records = Db.Select<AnalogData>(type, "SensorId = {0} AND Timestamp >= {1} AND  Timestamp <= {2}", profile.Id, intFrom.ToString(), intTo.ToString()).ToList<ISensorData>();
                    break;
                case "Velsavel.Data.Types.DepthData":
                    records = Db.Select<DepthData>(type, "SensorId = {0} AND Timestamp >= {1} AND  Timestamp <= {2}", profile.Id, intFrom.ToString(), intTo.ToString()).ToList<ISensorData>();
                    break;
                case "Velsavel.Data.Types.DigitalStateData":
                    records = Db.Select<DigitalStateData>(type, "SensorId = {0} AND Timestamp >= {1} AND  Timestamp <= {2}", profile.Id, intFrom.ToString(), intTo.ToString()).ToList<ISensorData>();
                    break;
                case "Velsavel.Data.Types.DigitalActiveTimeData":
                    records = Db.Select<DigitalActiveTimeData>(type, "SensorId = {0} AND Timestamp >= {1} AND  Timestamp <= {2}", profile.Id, intFrom.ToString(), intTo.ToString()).ToList<ISensorData>();
                    break;
                case "Velsavel.Data.Types.TemperatureData":
                    records = Db.Select<TemperatureData>(type, "SensorId = {0} AND Timestamp >= {1} AND  Timestamp <= {2}", profile.Id, intFrom.ToString(), intTo.ToString()).ToList<ISensorData>();
                    break;
                case "Velsavel.Data.Types.PercentData":
                    records = Db.Select<PercentData>(type, "SensorId = {0} AND Timestamp >= {1} AND  Timestamp <= {2}", profile.Id, intFrom.ToString(), intTo.ToString()).ToList<ISensorData>();
                    break;
                case "Velsavel.Data.Types.AquaflexData":
                    records = Db.Select<AquaflexData>(type, "SensorId = {0} AND Timestamp >= {1} AND  Timestamp <= {2}", profile.Id, intFrom.ToString(), intTo.ToString()).ToList<ISensorData>();
                    break;
            }

            return records.OrderBy(q => q.Timestamp).ToList();
        }


        public static int InsertSensorData(this IVelsavelDbConnection Db, SensorProfile profile, IEnumerable<ISensorData> data, SensorSource src = null, bool overwrite = false)
        {
            int rows = 0;

            // Count() enumerates the sequence. The batch paths enumerate it again, so data should
            // be a stable collection.
            var count = data.Count();

            // Empty input returns 0 without touching the database.
            if (count == 0)
            {
                return rows;
            }
            else if (count == 1)
            {
                // A single record is written directly, without opening a transaction.
                rows += InsertSensorDataRowsLoop(Db, profile, new ISensorData[] { data.First() }, src, overwrite);
            }
            else
            {
            
                // Several records are written inside one transaction. It is committed only after
                // every row has been processed without an exception.
                using (var transaction = Db.BeginTransaction())
                {

                    // SQL Server uses the temporary stored procedure path. Every other ORM type
                    // upserts row by row.
                    if (Db.GetDbType() == ORMType.SQLServer)
                    {
                        rows = InsertSensorDataRowsTSQL(Db, profile, data, src, overwrite);
                    }
                    else
                    {
                        rows = InsertSensorDataRowsLoop(Db, profile, data, src, overwrite);
                    }
                    transaction.Commit();
                }
            }

            return rows;
        }

        public static int InsertSensorData(this IVelsavelDbConnection Db, SensorProfile profile, ISensorData data, bool overwrite = false)
        {
            // The single-record form tags no source, so SourceId stays whatever the record already
            // holds.
            return InsertSensorDataRowsLoop(Db, profile, new ISensorData[] { data }, null, overwrite);
        }



        public static int InsertSensorDataRowsLoop<T>(this IVelsavelDbConnection Db, SensorProfile profile, IEnumerable<T> data, SensorSource src = null, bool overwrite = false)
            where T:ISensorData
        {
            if (data.Count() == 0)
            {
                return 0;
            }

            // The table and columns come from the first record's runtime type and are used for
            // every record in the batch.
            var dataType = data.First().GetType();

            string type = dataType.FullName;
            // The table name is the type name without its namespace, so
            // "Velsavel.Data.Types.VolumeData" becomes "VolumeData".
            string table = type.Replace("Velsavel.Data.Types.", "");
            var columns = GetSensorDataColumnNames(type);
            int rows = 0;

            foreach (var record in data)
            {
                var realrecord = (ISensorData)((object)record);

                // The caller's record objects are changed in place: SensorId and SensorUid always,
                // and SourceId when a source is given.
                realrecord.SensorId = profile.Id;
                realrecord.SensorUid = profile.Uid;
                if (src != null)
                {
                    realrecord.SourceId = src.Id;
                }

                // The profile's latest time moves forward to the newest reading seen. It is only
                // saved if the caller later calls UpdateSensorProfile.
                if (profile.LatestDataTimeStamp == null || profile.LatestDataTimeStamp.Value < realrecord.DataDateTimeUtc)
                {
                    profile.LatestDataTimeStamp = realrecord.DataDateTimeUtc;
                }

                int result = 0;
                double[] values = GetSensorDataColumnValues(type, realrecord);
                string[] fields = new string[values.Length];
                for (int k = 0; k < values.Length; k++) {
                    // Invariant culture keeps '.' as the decimal separator in any locale, so 1.5
                    // is written as "[Value]=1.5".
                    fields[k] = String.Concat("[", columns[k], "]=", values[k].ToString(System.Globalization.CultureInfo.InvariantCulture));
                }
                var update = "UPDATE " + table + " SET " + String.Join(", ", fields) + " WHERE UniqueCode=" + realrecord.UniqueCode;
                // This counts the rows that already have this UniqueCode. It is used only when
                // overwrite is false.
                var exist = String.Format("SELECT COUNT(Id) FROM {0} WHERE UniqueCode={1}", type.Replace("Velsavel.Data.Types.", ""), realrecord.UniqueCode);
                var insert = " INSERT INTO " + table + " (SourceId, UniqueCode, [Timestamp], QCode, SensorId, SensorUid, " + String.Join(", ", columns.Select(q => "[" + q + "]")) + ")\r\n";
                insert += String.Format(" VALUES ({0}, {1}, {2}, {3}, {4} , '{5}', ", realrecord.SourceId, realrecord.UniqueCode, realrecord.Timestamp, (realrecord.QCode != null ? realrecord.QCode.ToString() : "NULL"), realrecord.SensorId, (realrecord.SensorUid != null ? realrecord.SensorUid.Replace("'", "''") : "NULL"));
                insert += String.Join(", ", values.Select(v => v.ToString(System.Globalization.CultureInfo.InvariantCulture))) + ")\r\n";

                // With overwrite, the UPDATE runs and the INSERT follows only when it touched no
                // rows. Without overwrite, the INSERT runs only when no row has the UniqueCode. In
                // that case an existing match adds its count (for example 1) to rows as well.
                result = overwrite ? Db.ExecuteSql(update) : Db.Scalar<int>(exist);
                if (result == 0)
                {
                    result = Db.ExecuteSql(insert);
                }
                rows += result;
            }
            return rows;
        }



        public static int InsertSensorDataRowsTSQL<T>(this IVelsavelDbConnection Db, SensorProfile profile, IEnumerable<T> data, SensorSource src = null, bool overwrite = false)
            where T:ISensorData
        {
            if (data.Count() == 0)
            {
                return 0;
            }

            var dataType = data.First().GetType();

            string type = dataType.FullName;
            string table = type.Replace("Velsavel.Data.Types.", "");
            // Records are sent in batches of 250 EXEC statements. For example, 600 records go as
            // batches of 250, 250 and 100.
            int chunkSize = 250, TotalRows = 0, TotalProcessed = 0, TotalItems = data.Count();
            var columns = GetSensorDataColumnNames(type);
            // upsert with store proc
            string id = String.Format("#IP_{0}{1}", table, DateTime.UtcNow.Ticks);
            string proc = "";

            proc += "CREATE PROCEDURE " + id + "\r\n";
            proc += "(\r\n";
            // Each data column becomes a FLOAT parameter named after the column, in the order
            // GetSensorDataColumnNames returns.
            proc += "@sourceId INT, @uniqueCode BIGINT, @timestamp INT, @QCode INT = NULL, @sensorId INT, @sensorUid VARCHAR(50), ";
            proc += String.Join(", ", columns.Select(q => "@" + q + " FLOAT"));
            proc += "\r\n)\r\n";
            proc += "AS\r\nBEGIN\r\n";
            proc += "BEGIN TRY\r\n";
            // With overwrite, an UPDATE on UniqueCode runs first and @@ROWCOUNT=0 guards the
            // INSERT. Without overwrite, the procedure always attempts the INSERT.
            if (overwrite)
            {
                proc += "UPDATE " + table + " SET " + String.Join(", ", columns.Select(q => "[" + q + "]=@" + q)) + " WHERE UniqueCode=@uniqueCode\r\n";
                proc += "IF @@ROWCOUNT=0\r\n";
            }
            proc += "  INSERT INTO " + table + " (SourceId, UniqueCode, [Timestamp], QCode, SensorId, SensorUid, " + String.Join(", ", columns.Select(q => "[" + q + "]")) + ")\r\n";
            proc += "    VALUES (@sourceId, @uniqueCode, @timestamp, @QCode, @sensorId , @sensorUid,"+ String.Join(", ", columns.Select(q => "@" + q)) + ")\r\n";
            // Because of the empty CATCH block, an error in one EXEC does not stop the batch from
            // running the next.
            proc += "END TRY\r\nBEGIN CATCH\r\nEND CATCH\r\n";
            proc += "END";
            Db.ExecuteSql(proc);

            try
            {
                do
                {
                    string call = "";
                    // Skip and Take re-enumerate data on every pass, using TotalProcessed as the
                    // offset.
                    var chunk = data.Skip(TotalProcessed).Take(chunkSize).ToList();
                    TotalProcessed += chunk.Count;
                    foreach (var record in chunk)
                    {

                        // As in the loop path, the caller's records are tagged in place and the
                        // profile's latest time moves forward.
                        record.SensorId = profile.Id;
                        record.SensorUid = profile.Uid;
                        if (src != null)
                        {
                            record.SourceId = src.Id;
                        }
                        if (profile.LatestDataTimeStamp == null || profile.LatestDataTimeStamp.Value < record.DataDateTimeUtc)
                        {
                            profile.LatestDataTimeStamp = record.DataDateTimeUtc;
                        }

                        call += "EXEC " + id + " ";
                        call += String.Format("{0}, {1}, {2}, {3}, {4}, '{5}', ", record.SourceId, record.UniqueCode, record.Timestamp, (record.QCode != null ? record.QCode.ToString() : "NULL"), record.SensorId, (record.SensorUid != null ? record.SensorUid.Replace("'", "''") : "NULL"));
                        call += String.Join(", ", GetSensorDataColumnValues(type, record));
                        call += ";\r\n";
                    }
                    TotalRows += Db.ExecuteSql(call);
                }
                while (TotalProcessed < TotalItems);
            }
            finally
            {
                // The finally block drops the procedure even when a batch throws.
                Db.ExecuteSql("DROP PROCEDURE " + id + ";");
            }

			// The value returned is the number of records sent to the procedure.
			return TotalProcessed;
        }



        public static string ToDataString(this ISensorData data)
        {
            var ret = string.Empty;

            // The text is chosen by the record's runtime type name. SensorData, and any type not
            // listed, gives an empty string.
            switch (data.GetType().FullName)
            {
                case "Velsavel.Data.Types.VolumeData":
                    ret = String.Format("{0} litres", ((VolumeData)(object)data).Value);
                    break;
                case "Velsavel.Data.Types.VoltageData":
                    ret = String.Format("{0} volts", ((VoltageData)(object)data).Value);
                    break;
                case "Velsavel.Data.Types.AnalogData":
                    ret = String.Format("{0} counts", ((AnalogData)(object)data).Value);
                    break;
                case "Velsavel.Data.Types.DepthData":
                    ret = String.Format("{0} metres", ((DepthData)(object)data).Value);
                    break;
                case "Velsavel.Data.Types.DigitalStateData":
                    ret = String.Format("{0}", ((DigitalStateData)(object)data).Value > 1 ? "Active" : "Inactive");
                    break;
                case "Velsavel.Data.Types.TemperatureData":
                    ret = String.Format("{0}°C", ((TemperatureData)(object)data).Value);
                    break;
                case "Velsavel.Data.Types.AquaflexData":
                    // Moisture is shown with two decimals and temperature with one, so 23.456 and
                    // 12.34 show as 23.46 and 12.3.
                    ret = String.Format("Moisture: {0}% and Temperature: {1}°C", ((AquaflexData)(object)data).Moisture.ToString("F2"), ((AquaflexData)(object)data).Temperature.ToString("F1"));
                    break;
				case "Velsavel.Data.Types.SensorData":
					break;
            }

            return ret;
        }

        #endregion

        #region private

        private static string QuoteSqlText(object value)
        {
            // Convert.ToString turns null into an empty string. Doubling quotes turns it's into
            // it''s, which keeps the text inside a quoted SQL literal.
            return Convert.ToString(value).Replace("'", "''");
        }

        /// <summary>
        /// The order of these names must match the value order in GetSensorDataColumnValues,
        /// because the two arrays are paired by index. Any type not listed uses a single Value
        /// column.
        /// </summary>
        private static string[] GetSensorDataColumnNames(string dataType) {
            switch (dataType) {
                case "Velsavel.Data.Types.CoordinateData":
                    return new string[] {"Accuracy", "Latitude", "Longitude", "Elevation"};
                case "Velsavel.Data.Types.AquaflexData":
                    return new string[] {"Moisture", "Temperature", "Level", "Corner"};
                default:
                    return new string[] {"Value"};
            }
        }

        /// <summary>
        /// Types that are not listed are cast to GenericSingleValueData, so they must derive from
        /// it to be inserted.
        /// </summary>
        private static double[] GetSensorDataColumnValues(string dataType, ISensorData data) {
            switch (dataType) {
                case "Velsavel.Data.Types.CoordinateData":
                    return new double[] {
                        ((CoordinateData)(object)data).Accuracy,
                        ((CoordinateData)(object)data).Latitude,
                        ((CoordinateData)(object)data).Longitude,
                        ((CoordinateData)(object)data).Elevation
                    };
                case "Velsavel.Data.Types.AquaflexData":
                    return new double[] {
                        ((AquaflexData)(object)data).Moisture,
                        ((AquaflexData)(object)data).Temperature,
                        ((AquaflexData)(object)data).Level,
                        ((AquaflexData)(object)data).Corner
                    };
                default:
                    return new double[] {((GenericSingleValueData)(object)data).Value};
            }
        }

		/// <summary>
		/// The table name is typeof(T).Name and selectCols is inserted into the SQL exactly as
		/// given.
		/// </summary>
		public static List<T> ListColumns<T>(this IVelsavelDbConnection Db, string selectCols)
		{
			var type = typeof(T);
			var sql = string.Format("SELECT {0} FROM {1}", selectCols, type.Name);
			return Db.List<T>(sql);
		}

        #endregion
    }
}
