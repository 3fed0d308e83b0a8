/*
 * Extension methods on IVelsavelDbConnection that store and look up stations, their connection
 * records, sensors, sensor configurations and timestamped sensor readings. Stations come in three
 * concrete types, each with its own table, so most methods branch on the runtime type or on the
 * full type name kept in ConnectionProfile.Type and SensorProfile.Type. A ConnectionProfile ties a
 * station to its sensors: it records the station's type name, Id and UID, and each sensor points
 * back to it through ConnectionId. Readings live in one table per data type and are filtered by
 * SensorId and DataDateStamp, which holds whole Unix seconds. A station must be saved before its
 * connection is made, because the connection copies the station's Id.
 */
using ServiceStack.DesignPatterns.Model;
using ServiceStack.DataAnnotations;

using System;
using System.Linq;
using System.Reflection;
using System.Collections.Generic;

using Velsavel.Data;
using Velsavel.Data.Cyvevo;
using Velsavel.Data.Types;
using System.Linq.Expressions;


namespace Velsavel.Data
{
    /// <summary>
    /// Most methods pick a table either through TypeNameToType on a stored type name or through a
    /// switch over fixed full type names, so a new data or station type needs a branch in each of
    /// those switches.
    /// </summary>
    public static class VelsavelIDbConnectionExtensions
    {
        /// <summary>
        /// Passes the profile's Id to the integer overload; a null profile throws before any query
        /// runs.
        /// </summary>
        public static List<Velsavel.Data.Types.SensorProfile> GetUserMappedSensors(this IVelsavelDbConnection Db, Velsavel.Data.Types.UserProfile profile)
        {
            return GetUserMappedSensors(Db, profile.Id);
        }

        /// <summary>
        /// Follows the UserToSensor join rows for the user and loads each mapped sensor. This is
        /// one query per mapping, and the result keeps mapping order, so a sensor mapped twice
        /// appears twice.
        /// </summary>
        public static List<Velsavel.Data.Types.SensorProfile> GetUserMappedSensors(this IVelsavelDbConnection Db, int profileId)
        {
            List<Velsavel.Data.Types.SensorProfile> sensors = new List<Velsavel.Data.Types.SensorProfile>();

            List<Velsavel.Data.Types.UserToSensor> maps = Db.Select<Velsavel.Data.Types.UserToSensor>(q => q.UserProfileId == profileId);
			foreach (Velsavel.Data.Types.UserToSensor map in maps)
			{
                // A mapping whose SensorProfileId no longer matches a sensor row adds nothing
                // here, and no error is raised.
                sensors.AddRange(Db.Select<Velsavel.Data.Types.SensorProfile>(q => q.Id == map.SensorProfileId));
			}

			return sensors;
		}

        /// <summary>
        /// Unlike the user lookup, this uses no join table and selects every sensor whose CompanyId
        /// equals the company's Id.
        /// </summary>
        public static List<Velsavel.Data.Types.SensorProfile> GetCompanyMappedSensors(this IVelsavelDbConnection Db, Velsavel.Data.Types.CompanyProfile profile)
        {
            List<Velsavel.Data.Types.SensorProfile> sensors = new List<Velsavel.Data.Types.SensorProfile>();

            sensors.AddRange(Db.Select<Velsavel.Data.Types.SensorProfile>(q => q.CompanyId == profile.Id));

            return sensors;
        }

        // stations
        public static void SaveStation(this IVelsavelDbConnection Db, IStationProfile profile)
        {
            // The first matching type decides which table receives the row; any other
            // IStationProfile implementation falls through and is not saved.
            if (profile is StationProfile)
            {
                Db.Save(profile as StationProfile);
            }
            else if (profile is SI88StationProfile)
            {
                Db.Save(profile as SI88StationProfile);
            }
            else if (profile is SI160StationProfile)
            {
                Db.Save(profile as SI160StationProfile);
            }
        }

        /// <summary>
        /// Detaches the station instead of cascading: sensors lose their ConnectionId, and the
        /// connection row stays but is deactivated. Only then is the station row removed from the
        /// table that matches its runtime type.
        /// </summary>
        public static void DeleteStation(this IVelsavelDbConnection Db, IStationProfile profile)
        {
            List<SensorProfile> sensors;

            if (profile.ConnectionId.HasValue)
            {
                // A ConnectionId that points at a missing row just skips the detach step; the
                // station is still deleted.
                ConnectionProfile connection = Db.Select<ConnectionProfile>(q => q.Id == profile.ConnectionId).FirstOrDefault();
                if (connection != null)
                {
                    sensors = Db.Select<SensorProfile>(q => q.ConnectionId == connection.Id);
                    foreach (SensorProfile sensor in sensors)
                    {
                        sensor.ConnectionId = null;
                    }
                    // All sensors are written back in one UpdateAll call, so every one of them
                    // ends up detached, not just the first.
                    Db.UpdateAll(sensors);

                    // Type and TypeUid are left as they are, which lets
                    // MakeConnectionForStationProfile later find this row by type name and UID and
                    // reactivate it for a station with the same UID.
                    connection.TypeId = null;
                    connection.IsActive = false;
                    Db.Update(connection);
                }
            }

            // The SI88 and SI160 checks run before the StationProfile check, and the first match
            // alone picks the table that is deleted from.
            if (profile is SI88StationProfile)
            {
                Db.Delete(typeof(SI88StationProfile), String.Format("Id = {0}", profile.Id));
            }
            else if (profile is SI160StationProfile)
            {
                Db.Delete(typeof(SI160StationProfile), String.Format("Id = {0}", profile.Id));
            }
            else if (profile is StationProfile)
            {
                Db.Delete(typeof(StationProfile), String.Format("Id = {0}", profile.Id));
            }
        }

        /// <summary>
        /// Returns every station across the three tables as one list: generic stations first, then
        /// SI88, then SI160. The generic table is read without a TableExists check, unlike the
        /// other two.
        /// </summary>
        public static List<IStationProfile> SelectStations(this IVelsavelDbConnection Db)
        {
            List<IStationProfile> stations = new List<IStationProfile>(Db.Select<StationProfile>());

            // The SI tables may not exist, so each is read only after TableExists confirms it.
            if (Db.TableExists(typeof(SI88StationProfile).Name))
                stations.AddRange(Db.Select<SI88StationProfile>());

            if (Db.TableExists(typeof(SI160StationProfile).Name))
                stations.AddRange(Db.Select<SI160StationProfile>());

            return stations;
        }

        /// <summary>
        /// Returns one station per distinct ConnectionId among the sensors, keyed by that id so
        /// sensors that share a connection cause only one lookup. Sensors without a ConnectionId
        /// are ignored.
        /// </summary>
        public static List<IStationProfile> SelectStations(this IVelsavelDbConnection Db, IEnumerable<SensorProfile> sensors)
        {
            Dictionary<int, IStationProfile> stations = new Dictionary<int, IStationProfile>();

            foreach (SensorProfile sensor in sensors)
            {
                if (sensor.ConnectionId.HasValue && !stations.ContainsKey(sensor.ConnectionId.Value))
                {
                    // The same filter runs against all three station tables and the first hit is
                    // kept; if none match, the dictionary stores null for that connection and the
                    // null is returned in the list.
                    stations.Add(sensor.ConnectionId.Value, Db.SelectStations("ConnectionId = {0}", sensor.ConnectionId).FirstOrDefault());
                }
            }

            return stations.Values.ToList();
        }

        /// <summary>
        /// Runs one caller-supplied filter format against each station table that exists and
        /// concatenates the results. The format's placeholders must name columns that all three
        /// tables share, because the same string and parameters go to every table.
        /// </summary>
        public static List<IStationProfile> SelectStations(this IVelsavelDbConnection Db, string sqlFormat, params object[] filterParams)
        {
            List<IStationProfile> stations = new List<IStationProfile>();

            if (Db.TableExists(typeof(StationProfile).Name))
                stations.AddRange(Db.Select<StationProfile>(typeof(StationProfile), sqlFormat, filterParams));

            if (Db.TableExists(typeof(SI88StationProfile).Name))
                stations.AddRange(Db.Select<SI88StationProfile>(typeof(SI88StationProfile), sqlFormat, filterParams));

            if (Db.TableExists(typeof(SI160StationProfile).Name))
                stations.AddRange(Db.Select<SI160StationProfile>(typeof(SI160StationProfile), sqlFormat, filterParams));

            return stations;
        }

        /// <summary>
        /// Resolves the station that a connection points to, using the connection's stored type
        /// name to pick the table and TypeId as the row Id. It returns null when TypeId or Type is
        /// missing, or when the type matches none of the three station types.
        /// </summary>
        public static IStationProfile GetStationFromConnection(this IVelsavelDbConnection Db, ConnectionProfile connection)
        {
            IStationProfile profile = null;
            Type type;

            // DeleteStation clears TypeId, so a deactivated connection resolves to no station here
            // even though Type is still set.
            if (connection.TypeId.HasValue && !String.IsNullOrWhiteSpace(connection.Type))
            {
                type = VelsavelIDbConnectionExtensions.TypeNameToType(connection.Type);

                // The three checks are separate ifs, not else-ifs; only one can match, because the
                // resolved type equals at most one of them.
                if (type == typeof(StationProfile))
                {
                    profile = Db.Select<StationProfile>(type, "Id = {0}", connection.TypeId).FirstOrDefault();
                }
                if (type == typeof(SI88StationProfile))
                {
                    profile = Db.Select<SI88StationProfile>(type, "Id = {0}", connection.TypeId).FirstOrDefault();
                }
                if (type == typeof(SI160StationProfile))
                {
                    profile = Db.Select<SI160StationProfile>(type, "Id = {0}", connection.TypeId).FirstOrDefault();
                }
            }

            return profile;
        }

        /// <summary>
        /// Finds an existing station by site and location, or by UID when one is given, then
        /// accepts the first candidate whose UID equals Uid or whose Name scores above 0.45 against
        /// Name by DiceCoefficient. Site, Location and Name must all be non-blank or no query runs
        /// and null is returned.
        /// </summary>
        public static IStationProfile GetStationFromNames(this IVelsavelDbConnection Db, string Site, string Location, string Name, string Uid)
        {
            IStationProfile result = null;
            string sqlFormat;
            List<IStationProfile> candidates = new List<IStationProfile>();

            if (!String.IsNullOrWhiteSpace(Site) && !String.IsNullOrWhiteSpace(Location) && !String.IsNullOrWhiteSpace(Name))
            {
                sqlFormat = "Site = {0} AND Location = {1}";
                if (!String.IsNullOrWhiteSpace(Uid))
                {
                    // With a UID the site and location filter is replaced entirely; all three
                    // values are still passed, and the format uses only the third ({2}).
                    sqlFormat = "Uid = {2}";
                }
                candidates.AddRange(Db.SelectStations(sqlFormat, Site, Location, Uid));
            }

            // Candidates are checked in the order SelectStations returns them (generic, SI88,
            // SI160), and the loop stops at the first one accepted.
            foreach (IStationProfile profile in candidates)
            {
                if (!String.IsNullOrWhiteSpace(Uid) && profile.UID == Uid)
                {
                    result = profile;
                    break;
                }
                else
                {
                    // A candidate whose UID differs from Uid can still be accepted here when its
                    // name is similar enough.
                    if (profile.Name.DiceCoefficient(Name) > 0.45)
                    {
                        result = profile;
                        break;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Looks up a source by Uid and Type together and creates one only when none exists. Name
        /// takes no part in the match, so an existing source keeps whatever name it was first saved
        /// with.
        /// </summary>
        public static SensorSource CreateOrGetSensorSource(this IVelsavelDbConnection Db, string SourceName, string SourceType, string SourceUid)
        {
            SensorSource Result = null;

            Result = Db.Select<SensorSource>(q => q.Uid == SourceUid && q.Type == SourceType).FirstOrDefault();
            if (Result == null)
            {
                Result = new SensorSource()
                {
                    Created = DateTime.Now,
                    CreatedBy = "System",
                    Name = SourceName,
                    Type = SourceType,
                    Uid = SourceUid
                };
                Db.Save(Result);
            }

            return Result;
        }

        /// <summary>
        /// Returns a matching station if GetStationFromNames finds one; otherwise it builds a new
        /// station, which also gets a connection. Null comes back when the lookup fails and the
        /// creation rules reject the input.
        /// </summary>
        public static IStationProfile CreateOrGetStationFromNames(this IVelsavelDbConnection Db, string Site, string Location, string Name, string Uid, string ProductCode, int? CompanyId = null)
        {
            IStationProfile profile = VelsavelIDbConnectionExtensions.GetStationFromNames(Db, Site, Location, Name, Uid);
            if (profile == null)
            {
                return CreateStationFromNames(Db, Site, Location, Name, Uid, ProductCode, CompanyId);
            }
            return profile;
        }

        /// <summary>
        /// Creates, saves and connects a new station of the kind that ProductCode selects. It
        /// returns null without writing anything unless Name, Site, Location and Uid are all
        /// non-blank.
        /// </summary>
        public static IStationProfile CreateStationFromNames(this IVelsavelDbConnection Db, string Site, string Location, string Name, string Uid, string ProductCode, int? CompanyId = null)
        {
            IStationProfile profile = null;
            if (!String.IsNullOrWhiteSpace(Name) && !String.IsNullOrWhiteSpace(Site) && !String.IsNullOrWhiteSpace(Location) && !String.IsNullOrWhiteSpace(Uid))
            {
                // Normalises the code before matching, for example "SI.160" becomes "si160" and
                // "SI.88" becomes "si88"; a null code becomes an empty string.
                ProductCode = (ProductCode ?? String.Empty).ToLower().Replace(".", "");
                // Any code that contains neither "si160" nor "si88", including an empty one,
                // yields a generic StationProfile with no product code.
                if (String.IsNullOrWhiteSpace(ProductCode) || (!ProductCode.Contains("si160") && !ProductCode.Contains("si88")))
                {
                    // logger can not determine the product code, inserting a generic station profile
                    profile = new StationProfile()
                    {
                        Created = DateTime.Now,
                        CreatedBy = "System",
                        CompanyId = CompanyId,
                        Name = Name,
                        Site = Site,
                        Location = Location,
                        UID = Uid
                    };
                    Db.Save(profile as StationProfile);

                    // make the connection record for the record
                    Db.MakeConnectionForStationProfile(profile);

                    return profile;
                }

                // The station is saved before MakeConnectionForStationProfile runs, because the
                // connection copies profile.Id into TypeId.
                if (ProductCode.Contains("si160"))
                {
                    // make a 160 station profile
                    profile = new SI160StationProfile()
                    {
                        Created = DateTime.Now,
                        CreatedBy = "System",
                        CompanyId = CompanyId,
                        Name = Name,
                        Site = Site,
                        Location = Location,
                        UID = Uid,
                        ProductCode = "SI.160"
                    };
                    Db.Save(profile as SI160StationProfile);

                    // make a connection record for the station
                    Db.MakeConnectionForStationProfile(profile);

                    return profile;
                }

                if (ProductCode.Contains("si88"))
                {
                    // make a 88 station profile
                    profile = new SI88StationProfile()
                    {
                        Created = DateTime.Now,
                        CreatedBy = "System",
                        CompanyId = CompanyId,
                        Name = Name,
                        Site = Site,
                        Location = Location,
                        UID = Uid,
                        ProductCode = "SI.88"
                    };
                    Db.Save(profile as SI88StationProfile);

                    // make a connection record for the station
                    Db.MakeConnectionForStationProfile(profile);

                    return profile;
                }
            }
            return profile;
        }

        /// <summary>
        /// Another name for MakeConnectionForStationProfile with identical behaviour.
        /// </summary>
        public static ConnectionProfile SelectOrCreateConnection(this IVelsavelDbConnection Db, IStationProfile profile)
        {
            return Db.MakeConnectionForStationProfile(profile);
        }

        /// <summary>
        /// Returns the station's connection, in this order: the row named by profile.ConnectionId
        /// if it exists; else a row with the same type name and UID, refreshed and reactivated;
        /// else a new active row. In the last two cases the station is re-saved with the new
        /// ConnectionId.
        /// </summary>
        public static ConnectionProfile MakeConnectionForStationProfile(this IVelsavelDbConnection Db, IStationProfile profile)
        {
            Type type = profile.GetType();
            string profilename = type.FullName;
            // The label is the site, location, name and UID joined by spaces, for example "A B C,
            // UID:7 connection".
            string name = String.Format("{0} {1} {2}, UID:{3} connection", profile.Site, profile.Location, profile.Name, profile.UID);
            ConnectionProfile connection = null;

            // A connection found through ConnectionId is returned as it stands: its name, TypeId
            // and IsActive are not refreshed.
            if (profile.ConnectionId.HasValue)
            {
                connection = Db.Select<ConnectionProfile>(q => q.Id == profile.ConnectionId).FirstOrDefault();
            }

            if (connection == null)
            {
                // Matching on the full type name as well as the UID keeps, say, an SI88 station
                // from taking over a connection that was made for a generic station with the same
                // UID.
                connection = Db.Select<ConnectionProfile>(q => q.Type == profilename && q.TypeUid == profile.UID).FirstOrDefault();
                if (connection != null)
                {
                    connection.Type = profilename;
                    connection.Name = name;
                    connection.TypeId = profile.Id;
                    connection.TypeUid = profile.UID;
                    connection.IsActive = true;
                    Db.Save(connection);
                }
                else
                {
                    connection = new ConnectionProfile()
                    {
                        Created = DateTime.Now,
                        CreatedBy = "System",
                        Type = profilename,
                        Name = name,
                        TypeId = profile.Id,
                        TypeUid = profile.UID,
                        IsActive = true
                    };
                    Db.Save(connection);

                }

                // The connection's Id is read after Save and written onto the station, and
                // SaveStation then stores that link in the station's own table.
                profile.ConnectionId = connection.Id;
                Db.SaveStation(profile);
            }

            return connection;
        }

        /// <summary>
        /// Loads the configuration row that profile.ConfigId names, from the table that
        /// TypeNameToType gives for profile.Type. It returns null when the sensor has no ConfigId
        /// or no row matches.
        /// </summary>
        public static ISensorPreferences GetSensorConfig(this IVelsavelDbConnection Db, SensorProfile profile)
        {
            ISensorPreferences preferences = null;
            Type type;

            if (profile.ConfigId.HasValue)
            {
                type = VelsavelIDbConnectionExtensions.TypeNameToType(profile.Type);
                preferences = Db.Select<ISensorPreferences>(type, "Id = {0}", profile.ConfigId).FirstOrDefault();
            }

            return preferences;
        }

        /// <summary>
        /// Removes the sensor's configuration row from the table resolved from profile.Type, and
        /// does nothing when ConfigId is unset or that table does not exist. The profile's ConfigId
        /// itself is left unchanged.
        /// </summary>
        public static void DeleteSensorConfig(this IVelsavelDbConnection Db, SensorProfile profile)
        {
            Type type;

            if (profile.ConfigId.HasValue)
            {
                type = VelsavelIDbConnectionExtensions.TypeNameToType(profile.Type);
                if (Db.TableExists(type.Name))
                {
                    Db.Delete(type, "Id = {0}", profile.ConfigId);
                }
            }
        }

        // sensor record inserting
        public static void InsertSensorData(this IVelsavelDbConnection Db, SensorProfile profile, IEnumerable<ISensorData> data, Velsavel.Data.Types.SensorSource src = null, bool overwrite = false)
        {
            // All records are inserted inside one transaction, which is committed only after the
            // loop ends; an exception from any record leaves the using block without Commit.
            using (IVelsavelDbTransaction trans = Db.BeginTransaction())
            {
                foreach (ISensorData d in data)
                {
                    if (src != null)
                    {
                        d.SensorId = src.Id;
                    }
                    Db.InsertSensorData(profile, d, overwrite);
                }
                trans.Commit();
            }
        }

        /// <summary>
        /// Inserts one reading into the table for its runtime type after checking that the type
        /// matches the sensor. A reading whose UniqueCode is already stored is skipped, or replaced
        /// when overwrite is true.
        /// </summary>
        public static void InsertSensorData(this IVelsavelDbConnection Db, SensorProfile profile, ISensorData data, bool overwrite = false)
        {
            Type type = data.GetType();
            string stype = data.GetType().FullName;

                // profile.Type must hold the exact full type name of the data object; a subclass
                // or a different type throws VelsavelDataException before anything is written.
                if (stype != profile.Type)
                {
                    throw new VelsavelDataException("Sensor profile does not match data type");
                }

                // assgin the sensor id
                data.SensorId = profile.Id;

                // ensure the record isn't already in the db, delete if requested
                string query = string.Format("SELECT Id FROM {0} WHERE UniqueCode = {{0}}", type.Name);
                // The lookup is by UniqueCode alone, not by sensor, so a code stored under another
                // sensor in the same table also counts as a duplicate.
                int id = Db.Scalar<int>(query, data.UniqueCode);
                // A result of 0 is read as "no row"; an existing row is deleted before the new
                // insert when overwrite is set, and otherwise this record is skipped without an
                // error.
                if (id > 0)
                {
                    if (overwrite)
                    {
                        Db.Delete(type, "Id = {0}", id);
                    }
                    else
                    {
                        return; // skip insertion
                    }
                }
                  
                // insert the record
                switch (stype)
                {
                    // string type names are used instead of the type objects
                    // .net doesnt allow switching over types, currently
                    case "Velsavel.Data.Types.SensorData":
                        // A type name that passes the profile check but matches no case below is
                        // accepted, yet nothing is inserted.
                        Db.Insert(data as SensorData);
                        break;
                    case "Velsavel.Data.Types.VolumeData":
                        Db.Insert(data as VolumeData);
                        break;
                    case "Velsavel.Data.Types.VoltageData":
                        Db.Insert(data as VoltageData);
                        break;
                    case "Velsavel.Data.Types.AnalogData":
                        Db.Insert(data as AnalogData);
                        break;
                    case "Velsavel.Data.Types.DepthData":
                        Db.Insert(data as DepthData);
                        break;
                    case "Velsavel.Data.Types.DigitalStateData":
                        Db.Insert(data as DigitalStateData);
                        break;
                    case "Velsavel.Data.Types.DigitalActiveTimeData":
                        Db.Insert(data as DigitalActiveTimeData);
                        break;
                    case "Velsavel.Data.Types.TemperatureData":
                        Db.Insert(data as TemperatureData);
                        break;
                    case "Velsavel.Data.Types.AquaflexData":
                        Db.Insert(data as AquaflexData);
                        break;
                }
        }

        /// <summary>
        /// Looks up the sensor by Id and delegates to the string overload, which parses the range
        /// and applies its defaults; an unknown Id gives an empty list.
        /// </summary>
        public static List<ISensorData> ListSensorRecords(this IVelsavelDbConnection Db, int SensorId, string From, string To)
        {
            // LastOrDefault means that if several rows were returned, the last one is used.
            SensorProfile profile = Db.Select<SensorProfile>(q => q.Id == SensorId).LastOrDefault();
            if (profile == null)
            {
                return new List<ISensorData>();
            }

            return Db.ListSensorRecords(profile, From, To);
        }

        /// <summary>
        /// A missing From defaults to SensorData.TimestampBase and a missing To defaults to the
        /// current local time, so a call with neither argument covers the full recorded history.
        /// </summary>
        public static List<ISensorData> ListSensorRecords(this IVelsavelDbConnection Db, int SensorId, DateTime? From = null, DateTime? To = null)
        {
            if (From == null)
            {
                From = SensorData.TimestampBase;
            }

            if (To == null)
            {
                To = DateTime.Now;
            }

            return Db.ListSensorRecords(SensorId, From.Value, To.Value);
        }

        /// <summary>
        /// Same lookup as the string overload, but the bounds are used exactly as given; an unknown
        /// Id again yields an empty list.
        /// </summary>
        public static List<ISensorData> ListSensorRecords(this IVelsavelDbConnection Db, int SensorId, DateTime From, DateTime To)
        {
            SensorProfile profile = Db.Select<SensorProfile>(q => q.Id == SensorId).LastOrDefault();
            if (profile == null)
            {
                return new List<ISensorData>();
            }

            return Db.ListSensorRecords(profile, From, To);
        }

        /// <summary>
        /// Applies the same defaults as the Id-based nullable overload (TimestampBase up to now)
        /// before querying.
        /// </summary>
        public static List<ISensorData> ListSensorRecords(this IVelsavelDbConnection Db, SensorProfile profile, DateTime? From = null, DateTime? To = null)
        {
            if (From == null)
            {
                From = SensorData.TimestampBase;
            }

            if (To == null)
            {
                To = DateTime.Now;
            }

            return Db.ListSensorRecords(profile, From.Value, To.Value);
        }

        /// <summary>
        /// Defaults to a window from midnight eight days ago to midnight tomorrow, which takes in
        /// all of today. A non-empty string replaces its bound; if parsing fails, TryParse still
        /// overwrites that bound with DateTime.MinValue.
        /// </summary>
        public static List<ISensorData> ListSensorRecords(this IVelsavelDbConnection Db, SensorProfile profile, string From, string To)
        {
            DateTime lTo = DateTime.Now.Date.AddDays(1);
            DateTime lFrom = DateTime.Now.Date.AddDays(-8);

            if (!String.IsNullOrEmpty(To))
            {
                DateTime.TryParse(To, out lTo);
            }

            if (!String.IsNullOrEmpty(From))
            {
                DateTime.TryParse(From, out lFrom);
            }

            return Db.ListSensorRecords(profile, lFrom, lTo);
        }

        /// <summary>
        /// Reads the sensor's readings from the table for profile.Type with both bounds inclusive,
        /// and returns them sorted oldest first. An unrecognised profile.Type leaves the list
        /// empty.
        /// </summary>
        public static List<ISensorData> ListSensorRecords(this IVelsavelDbConnection Db, SensorProfile profile, DateTime From, DateTime To)
        {
            List<ISensorData> records = new List<ISensorData>();
            Type type = VelsavelIDbConnectionExtensions.TypeNameToType(profile.Type);
            // Bounds become whole seconds since 1970-01-01, with fractions truncated: 2000-01-01
            // 00:00:00 gives 946684800. Because the double holds a whole number, ToString writes
            // it with no decimal point.
            double fromstamp = (int)(From - new DateTime(1970, 1, 1)).TotalSeconds;
            double tostamp = (int)(To - new DateTime(1970, 1, 1)).TotalSeconds;

            // The switch only picks the generic argument for Select; the table itself comes from
            // the type resolved above.
            switch (profile.Type)
            {
                case "Velsavel.Data.Types.SensorData":
                    records = Db.Select<SensorData>(type, "SensorId = {0} AND DataDateStamp >= {1} AND  DataDateStamp <= {2}", profile.Id, fromstamp.ToString(), tostamp.ToString()).ToList<ISensorData>();
                    break;
                case "Velsavel.Data.Types.VolumeData":
                    records = Db.Select<VolumeData>(type, "SensorId = {0} AND DataDateStamp >= {1} AND  DataDateStamp <= {2}", profile.Id, fromstamp.ToString(), tostamp.ToString()).ToList<ISensorData>();
                    break;
                case "Velsavel.Data.Types.VoltageData":
                    records = Db.Select<VoltageData>(type, "SensorId = {0} AND DataDateStamp >= {1} AND  DataDateStamp <= {2}", profile.Id, fromstamp.ToString(), tostamp.ToString()).ToList<ISensorData>();
                    break;
                case "Velsavel.Data.Types.AnalogData":
                    records = Db.Select<AnalogData>(type, "SensorId = {0} AND DataDateStamp >= {1} AND  DataDateStamp <= {2}", profile.Id, fromstamp.ToString(), tostamp.ToString()).ToList<ISensorData>();
                    break;
                case "Velsavel.Data.Types.DepthData":
                    records = Db.Select<DepthData>(type, "SensorId = {0} AND DataDateStamp >= {1} AND  DataDateStamp <= {2}", profile.Id, fromstamp.ToString(), tostamp.ToString()).ToList<ISensorData>();
                    break;
                case "Velsavel.Data.Types.DigitalStateData":
                    records = Db.Select<DigitalStateData>(type, "SensorId = {0} AND DataDateStamp >= {1} AND  DataDateStamp <= {2}", profile.Id, fromstamp.ToString(), tostamp.ToString()).ToList<ISensorData>();
                    break;
                case "Velsavel.Data.Types.DigitalActiveTimeData":
                    records = Db.Select<DigitalActiveTimeData>(type, "SensorId = {0} AND DataDateStamp >= {1} AND  DataDateStamp <= {2}", profile.Id, fromstamp.ToString(), tostamp.ToString()).ToList<ISensorData>();
                    break;
                case "Velsavel.Data.Types.TemperatureData":
                    records = Db.Select<TemperatureData>(type, "SensorId = {0} AND DataDateStamp >= {1} AND  DataDateStamp <= {2}", profile.Id, fromstamp.ToString(), tostamp.ToString()).ToList<ISensorData>();
                    break;
                case "Velsavel.Data.Types.AquaflexData":
                    records = Db.Select<AquaflexData>(type, "SensorId = {0} AND DataDateStamp >= {1} AND  DataDateStamp <= {2}", profile.Id, fromstamp.ToString(), tostamp.ToString()).ToList<ISensorData>();
                    break;
            }

            // Sorting here fixes the order of the result whatever order the database returns rows
            // in.
            return records.OrderBy(q => q.DataDateStamp).ToList<ISensorData>();
        }

        public static ISensorData GetSensorRecord(this IVelsavelDbConnection Db, SensorProfile profile, DateTime timestamp)
        {
            // The DateTime is turned into a stamp by SensorData.ConvertDateTime and passed on to
            // the double overload, which truncates it to whole seconds.
            return Db.GetSensorRecord(profile, (double)SensorData.ConvertDateTime(timestamp));
        }

        /// <summary>
        /// Fetches the one reading whose DataDateStamp equals the given second exactly, not the
        /// nearest reading; it returns null when none matches or profile.Type is not listed.
        /// </summary>
        public static ISensorData GetSensorRecord(this IVelsavelDbConnection Db, SensorProfile profile, double dbltimestamp)
        {
            List<ISensorData> values = new List<ISensorData>();
            // The cast drops fractions, so 946684800.7 looks for the stamp 946684800.
            int timestamp = (int)dbltimestamp;

            Type type = VelsavelIDbConnectionExtensions.TypeNameToType(profile.Type);

            switch (profile.Type)
            {
                case "Velsavel.Data.Types.SensorData":
                    values = Db.Select<SensorData>(type, "SensorId = {0} AND DataDateStamp = {1}", profile.Id, timestamp.ToString()).ToList<ISensorData>();
                    break;
                case "Velsavel.Data.Types.VolumeData":
                    values = Db.Select<VolumeData>(type, "SensorId = {0} AND DataDateStamp = {1}", profile.Id, timestamp.ToString()).ToList<ISensorData>();
                    break;
                case "Velsavel.Data.Types.VoltageData":
                    values = Db.Select<VoltageData>(type, "SensorId = {0} AND DataDateStamp = {1}", profile.Id, timestamp.ToString()).ToList<ISensorData>();
                    break;
                case "Velsavel.Data.Types.AnalogData":
                    values = Db.Select<AnalogData>(type, "SensorId = {0} AND DataDateStamp = {1}", profile.Id, timestamp.ToString()).ToList<ISensorData>();
                    break;
                case "Velsavel.Data.Types.DepthData":
                    values = Db.Select<DepthData>(type, "SensorId = {0} AND DataDateStamp = {1}", profile.Id, timestamp.ToString()).ToList<ISensorData>();
                    break;
                case "Velsavel.Data.Types.DigitalStateData":
                    values = Db.Select<DigitalStateData>(type, "SensorId = {0} AND DataDateStamp = {1}", profile.Id, timestamp.ToString()).ToList<ISensorData>();
                    break;
                case "Velsavel.Data.Types.DigitalActiveTimeData":
                    values = Db.Select<DigitalActiveTimeData>(type, "SensorId = {0} AND DataDateStamp = {1}", profile.Id, timestamp.ToString()).ToList<ISensorData>();
                    break;
                case "Velsavel.Data.Types.TemperatureData":
                    values = Db.Select<TemperatureData>(type, "SensorId = {0} AND DataDateStamp = {1}", profile.Id, timestamp.ToString()).ToList<ISensorData>();
                    break;
                case "Velsavel.Data.Types.AquaflexData":
                    values = Db.Select<AquaflexData>(type, "SensorId = {0} AND DataDateStamp = {1}", profile.Id, timestamp.ToString()).ToList<ISensorData>();
                    break;
            }

            // If several readings share that second, the first one returned is kept.
            return values.FirstOrDefault();
                        
        }

        /// <summary>
        /// Deletes the sensor's readings whose stamps fall in the inclusive range, with the same
        /// defaults as ListSensorRecords: with no bounds, every reading from TimestampBase up to
        /// now is removed.
        /// </summary>
        public static void DeleteSensorRecords(this IVelsavelDbConnection Db, SensorProfile profile, DateTime? From = null, DateTime? To = null)
        {
            Type type = VelsavelIDbConnectionExtensions.TypeNameToType(profile.Type);

            if (From == null)
            {
                From = SensorData.TimestampBase;
            }

            if (To == null)
            {
                To = DateTime.Now;
            }

            // Converted to Unix seconds the same way as in ListSensorRecords, so both methods
            // treat the same rows as inside the range.
            double fromstamp = (int)(From.Value - new DateTime(1970, 1, 1)).TotalSeconds;
            double tostamp = (int)(To.Value - new DateTime(1970, 1, 1)).TotalSeconds;
            Db.Delete(type, "SensorId = {0} AND DataDateStamp >= {1} AND  DataDateStamp <= {2}", profile.Id, fromstamp.ToString(), tostamp.ToString());
        }

        /// <summary>
        /// Removes a sensor and everything tied to it, in this order: readings, configuration, the
        /// connection's active flag, user mappings, and last the sensor row. A profile with Id 0 is
        /// first resolved by Uid, and the method throws if no sensor has that Uid.
        /// </summary>
        public static void DeleteSensorProfile(this IVelsavelDbConnection Db, SensorProfile profile)
        {
            ConnectionProfile cp;

            if (profile.Id == 0)
            {
                profile = Db.Select<SensorProfile>(q => q.Uid == profile.Uid).FirstOrDefault();

                if (profile == null)
                {
                    throw new Exception("Sensor Id or Uid could not be matched");
                }
            }
            
            // delete any records owned by sensor
            Db.DeleteSensorRecords(profile);
            
            // delete the sensor configuration if one exists
            if (profile.ConfigId.HasValue)
            {
                // This call runs before the profile row is deleted, because DeleteSensorConfig
                // reads ConfigId and Type from the profile.
                Db.DeleteSensorConfig(profile);
            }

            // if the sensor is part of an active connection then handle it...
            if (profile.ConnectionId.HasValue)
            {
                cp = Db.Select<ConnectionProfile>(q => q.Id == profile.ConnectionId).FirstOrDefault();
                if (cp != null)
                {
                    // The sensor's own row still exists at this point, so it is excluded; the
                    // connection is deactivated only when no other sensor uses it.
                    if (Db.Select<SensorProfile>(q => q.ConnectionId == cp.Id && q.Id != profile.Id).Count == 0)
                    {
                        // the connection parent has no more sensors and should be flagged as inactive
                        cp.IsActive = false;
                        cp.Modified = DateTime.Now;
                        Db.Update(cp);
                    }
                }
            }

            // remove users and sensors from readonly acl
            if (Db.TableExists("UserToSensor"))
            {
                // Clears every user mapping to this sensor so GetUserMappedSensors no longer
                // returns it; the step is skipped when the join table does not exist.
                Db.Delete(typeof(UserToSensor), String.Format("SensorProfileId = {0}", profile.Id));
            }

            // delete the record
            Db.Delete<SensorProfile>("Id = {0}", profile.Id);
        }

    /// <summary>
    /// Formats a reading's value with its unit for display, for example a DepthData value of 1.5
    /// gives "1.5 metres". SensorData and any type not listed, such as DigitalActiveTimeData, give
    /// an empty string.
    /// </summary>
    public static string ToDataString(this ISensorData data)
    {
        string rv = string.Empty;
        switch (data.GetType().FullName)
        {
            case "Velsavel.Data.Types.SensorData":
                break;
            case "Velsavel.Data.Types.VolumeData":
			    rv = string.Format("{0} litres", ((VolumeData)data).Value);
                break;
            case "Velsavel.Data.Types.VoltageData":
			    rv = string.Format("{0} volts", ((VoltageData)data).Value);
                break;
            case "Velsavel.Data.Types.AnalogData":
			    rv = string.Format("{0} counts", ((AnalogData)data).Value);
                break;
            case "Velsavel.Data.Types.DepthData":
			    rv = string.Format("{0} metres", ((DepthData)data).Value);
                break;
            case "Velsavel.Data.Types.DigitalStateData":
			    // Only values greater than 1 show as "Active", so a value of 2 reads "Active"
			    // while 0 or 1 read "Inactive".
			    rv = string.Format("{0}", ((DigitalStateData)data).Value > 1 ? "Active" : "Inactive");
                break;
            case "Velsavel.Data.Types.TemperatureData":
			    rv = string.Format("{0}°C", ((TemperatureData)data).Value);
                break;
            case "Velsavel.Data.Types.AquaflexData":
                // Both values use two decimals through "F2", so a moisture of 23.456 prints as
                // "23.46".
                rv = string.Format("Moisture: {0}% and Temperature: {1}°C", ((AquaflexData)data).Moisture.ToString("F2"), ((AquaflexData)data).Temperature.ToString("F2"));
                break;

        }
        // The result is never null; an unlisted type yields string.Empty.
        return rv;
    }
    }
}
