
/*
 * Extension methods on IVelsavelDbConnection that find, create, save and delete station profiles
 * kept in up to three tables (StationProfile, SI88StationProfile, SI160StationProfile) and link
 * each station to a ConnectionProfile row. Reads go across the tables and return the rows together
 * as IStationProfile, with the SI tables read only after TableExists confirms them. Creation saves
 * the station, then MakeConnectionForStationProfile finds or creates its connection, writes the
 * connection Id back into the station and saves it again through SaveStation. DeleteStation first
 * releases that connection and its sensors, then deletes the station row.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Velsavel.Data;
using Velsavel.Data.Types;
using Velsavel.Data.Cyvevo;
using Velsavel.Data.Aquaflex;

namespace Velsavel.Data
{
    public static class VelsavelIDbConnectionStationExtensions
    {
        /// <summary>
        /// Derives candidate station network uids from the sensor Uid by removing a two-digit
        /// suffix that matches any AquaflexDatabaseSensorType value. For example, if the enum held
        /// the value 3, a Uid "STN000103" ends in "03" and yields the candidate "STN0001". A null
        /// Uid, or one of 7 characters or fewer, returns an empty list without querying.
        /// </summary>
        public static List<StationProfile> MatchSensorToStations(this IVelsavelDbConnection Db, SensorProfile sensor, bool stopOnFirstMatch = false)
        {
            var stations = new List<StationProfile>();
            string sensorUid = sensor.Uid;
            if (sensorUid != null && sensorUid.Length > 7)
            {
                List<string> stationUids = new List<string>();
                foreach (AquaflexDatabaseSensorType itype in System.Enum.GetValues(typeof(AquaflexDatabaseSensorType)))
                {
                    // "D2" pads to at least two digits: 3 becomes "03" and 12 stays "12", while
                    // 100 gives "100".
                    string itypestr = ((int)itype).ToString("D2");
                    if (sensorUid.EndsWith(itypestr))
                    {
                        stationUids.Add(sensorUid.Remove(sensorUid.Length - itypestr.Length));
                    }
                }           
                foreach (string stationUid in stationUids)
                {
                    var byid = Db.Select<StationProfile>(q => q.NetworkUid == stationUid);
                    stations.AddRange(byid);
                    // With stopOnFirstMatch, the search stops at the first candidate uid that
                    // returns rows, and all rows for that uid are kept.
                    if (stopOnFirstMatch && byid.Count > 0)
                    {
                        break;
                    }
                }
            }
                       
            return stations;
        }

        /// <summary>
        /// Casts to the concrete type so the generic Save targets the right table. A profile of any
        /// other type is not saved and raises no error.
        /// </summary>
        public static void SaveStation(this IVelsavelDbConnection Db, IStationProfile profile)
        {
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
        /// Before the row is deleted, the linked connection is kept but cleared: every sensor on it
        /// gets a null ConnectionId, and the connection loses its TypeId and is marked inactive. A
        /// profile with no ConnectionId, or whose connection row is missing, is just deleted.
        /// </summary>
        public static void DeleteStation(this IVelsavelDbConnection Db, IStationProfile profile)
        {
            var connId = profile.ConnectionId;
            if (connId != null)
            {
                var connection = Db.Select<ConnectionProfile>(q => q.Id == profile.ConnectionId).FirstOrDefault();
                if (connection != null)
                {
                    var sensors = Db.Select<SensorProfile>(q => q.ConnectionId == connection.Id);
                    foreach (var i in sensors)
                    {
                        i.ConnectionId = null;
                    }
                    Db.UpdateAll(sensors);
                    connection.TypeId = null;
                    connection.IsActive = false;
                    Db.Update(connection);
                }
            }

            if (profile is SI88StationProfile)
            {
                Db.Delete(typeof(SI88StationProfile), string.Format("Id = {0}", profile.Id));
            }
            else if (profile is SI160StationProfile)
            {
                Db.Delete(typeof(SI160StationProfile), string.Format("Id = {0}", profile.Id));
            }
            else if (profile is StationProfile)
            {
                Db.Delete(typeof(StationProfile), string.Format("Id = {0}", profile.Id));
            }
        }

        /// <summary>
        /// Reads the StationProfile table unconditionally, and each SI table only when it exists.
        /// The results are listed in that table order.
        /// </summary>
        public static List<IStationProfile> SelectStations(this IVelsavelDbConnection Db)
        {
            var stations = new List<IStationProfile>();

            stations.AddRange(Db.Select<StationProfile>());
            if (Db.TableExists(nameof(SI88StationProfile)))
            {
                stations.AddRange(Db.Select<SI88StationProfile>());
            }
            if (Db.TableExists(nameof(SI160StationProfile)))
            {
                stations.AddRange(Db.Select<SI160StationProfile>());
            }

            return stations;
        }

        /// <summary>
        /// Returns one entry per distinct non-null ConnectionId among the sensors. The dictionary
        /// ensures each connection is queried only once. When no station carries that ConnectionId,
        /// FirstOrDefault stores null, and that null stays in the returned list.
        /// </summary>
        public static List<IStationProfile> SelectStations(this IVelsavelDbConnection Db, IEnumerable<SensorProfile> sensors)
        {
            Dictionary<int, IStationProfile> stationMap = new Dictionary<int, IStationProfile>();
            foreach (var sensor in sensors)
            {
                if (sensor.ConnectionId != null)
                {
                    if (!stationMap.ContainsKey(sensor.ConnectionId.Value))
                    {
                        stationMap.Add(sensor.ConnectionId.Value, SelectStations(Db, "ConnectionId = {0}", sensor.ConnectionId).FirstOrDefault());
                    }
                }
            }
            return stationMap.Values.ToList();
        }

        /// <summary>
        /// Applies the same filter format and parameters to each existing station table, whose name
        /// is taken from the type name. The filter's columns therefore have to exist in every one
        /// of those tables.
        /// </summary>
        public static List<IStationProfile> SelectStations(this IVelsavelDbConnection Db, string sqlFormat, params object[] filterParams)
        {
            var stations = new List<IStationProfile>();
            if (Db.TableExists(nameof(StationProfile)))
            {
                stations.AddRange(Db.Select<StationProfile>(typeof(StationProfile), sqlFormat, filterParams));
            }
            if (Db.TableExists(nameof(SI88StationProfile)))
            {
                stations.AddRange(Db.Select<SI88StationProfile>(typeof(SI88StationProfile), sqlFormat, filterParams));
            }
            if (Db.TableExists(nameof(SI160StationProfile)))
            {
                stations.AddRange(Db.Select<SI160StationProfile>(typeof(SI160StationProfile), sqlFormat, filterParams));
            }
            return stations;
        }

        /// <summary>
        /// connection.Type holds the type name written by MakeConnectionForStationProfile, and
        /// TypeId holds the station's row Id in that type's table. Returns null when either is
        /// missing or when the name resolves to none of the three station types.
        /// </summary>
        public static IStationProfile GetStationFromConnection(this IVelsavelDbConnection Db, ConnectionProfile connection)
        {
            IStationProfile result = null;
            if (connection.TypeId != null && !string.IsNullOrWhiteSpace(connection.Type))
            {
                Type T = VelsavelIDbConnectionWriteExtensions.TypeNameToType(connection.Type);
                if (T == typeof(StationProfile))
                {
                    result = Db.Select<StationProfile>(T, "Id = {0}", connection.TypeId).FirstOrDefault();
                }
                if (T == typeof(SI88StationProfile))
                {
                    result = Db.Select<SI88StationProfile>(T, "Id = {0}", connection.TypeId).FirstOrDefault();
                }
                if (T == typeof(SI160StationProfile))
                {
                    result = Db.Select<SI160StationProfile>(T, "Id = {0}", connection.TypeId).FirstOrDefault();
                }
            }
            return result;
        }

        /// <summary>
        /// Returns null without querying unless Site, Location and Name are all non-blank.
        /// Candidates are checked in list order and the first one that matches wins, whether by
        /// exact UID or by a name Dice coefficient above 0.45. So a candidate earlier in the list
        /// with a similar name is returned ahead of a later one with the exact UID.
        /// </summary>
        public static IStationProfile GetStationFromNames(this IVelsavelDbConnection Db, string Site, string Location, string Name, string Uid)
        {
            List<IStationProfile> stations = new List<IStationProfile>();
            if (!String.IsNullOrWhiteSpace(Site) && !String.IsNullOrWhiteSpace(Location) && !String.IsNullOrWhiteSpace(Name))
            {
                string expr = "Site = {0} AND Location = {1}";
                if (!String.IsNullOrWhiteSpace(Uid))
                {
                    // The placeholders index into the parameters Site, Location, Uid passed below,
                    // so {2} selects Uid and the unused parameters are ignored.
                    expr = "Uid = {2}"; //silly, but intentional singularity
                }
                stations.AddRange(Db.SelectStations(expr, Site, Location, Uid));
            }
            //check name
            foreach (var i in stations)
            {
                if (!string.IsNullOrWhiteSpace(Uid) && i.UID == Uid)
                {
                    return i;
                }
                if (i.Name.DiceCoefficient(Name) > 0.45)
                {
                    return i;
                }
            }

            return null;
        }

        /// <summary>
        /// Creation also requires a non-blank Uid, so a call without Uid that finds no existing
        /// station returns null.
        /// </summary>
        public static IStationProfile CreateOrGetStationFromNames(this IVelsavelDbConnection Db, string Site, string Location, string Name, string Uid, string ProductCode, int? CompanyId = null)
        {
            IStationProfile profile = Db.GetStationFromNames(Site, Location, Name, Uid);
            if (profile == null)
            {
                return Db.CreateStationFromNames(Site, Location, Name, Uid, ProductCode, CompanyId);
            }
            return profile;
        }

        /// <summary>
        /// Requires all four of Name, Site, Location and Uid to be non-blank, and otherwise returns
        /// null. The product code picks the table: codes containing "si160" go to SI160, those
        /// containing "si88" to SI88, and anything else, including blank, to StationProfile. Each
        /// branch saves the station before making its connection, so the station has an Id for the
        /// connection's TypeId.
        /// </summary>
        public static IStationProfile CreateStationFromNames(this IVelsavelDbConnection Db, string Site, string Location, string Name, string Uid, string ProductCode, int? CompanyId = null)
        {
            IStationProfile profile = null;
            // Null/Empty checking
            if (!String.IsNullOrWhiteSpace(Name) && !String.IsNullOrWhiteSpace(Site) && !String.IsNullOrWhiteSpace(Location) && !String.IsNullOrWhiteSpace(Uid))
            {
                // Normalises the code so that spellings like "SI.160" and "si160" compare equal. A
                // blank code is left as it is, so null never reaches ToLower.
                ProductCode = String.IsNullOrWhiteSpace(ProductCode) ? ProductCode : ProductCode.ToLower().Replace(".", "");

                Type T = null;

                if (String.IsNullOrWhiteSpace(ProductCode) || (!ProductCode.Contains("si160") && !ProductCode.Contains("si88"))) { // Stream
                    T = typeof(StationProfile);
                    profile = new StationProfile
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
                    ConnectionProfile c = Db.MakeConnectionForStationProfile(profile);
                    return profile;
                }

                // Checked before "si88", so a code containing both strings becomes SI160.
                if (ProductCode.Contains("si160")) // SI.160
                {
                    T = typeof(SI160StationProfile);
                    profile = new SI160StationProfile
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
                    ConnectionProfile c = Db.MakeConnectionForStationProfile(profile);
                    return profile;
                }

                else if (ProductCode.Contains("si88")) // SI.88 
                {
                    T = typeof(SI88StationProfile);
                    profile = new SI88StationProfile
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
                    ConnectionProfile c = Db.MakeConnectionForStationProfile(profile);

                    return profile;
                }
            }
            return null;
        }

        /// <summary>
        /// Has no logic of its own and gives the same result as MakeConnectionForStationProfile.
        /// </summary>
        public static ConnectionProfile SelectOrCreateConnection(this IVelsavelDbConnection Db, IStationProfile profile)
        {
            return Db.MakeConnectionForStationProfile(profile);
        }

        /// <summary>
        /// Looks up the connection in order: first by the profile's ConnectionId, then by type name
        /// plus UID, and otherwise creates a new one. A connection found by ConnectionId is
        /// returned unchanged and nothing is saved. In the other two cases the connection is bound
        /// to this profile and the profile is saved with the new link.
        /// </summary>
        public static ConnectionProfile MakeConnectionForStationProfile(this IVelsavelDbConnection Db, IStationProfile profile)
        {
            ConnectionProfile c = null;
            Type T = profile.GetType();
            // The full type name is both the lookup key here and the value
            // GetStationFromConnection resolves back through TypeNameToType.
            string type = T.FullName;
            // For example, Site "North", Location "Weir", Name "Gauge 1" and UID "X9" give "North
            // Weir Gauge 1, UID:X9 connection".
            string name = String.Format("{0} {1} {2}, UID:{3} connection", profile.Site, profile.Location, profile.Name, profile.UID);
            if (profile.ConnectionId != null)
            {
                c = Db.Select<ConnectionProfile>(q => q.Id == profile.ConnectionId).FirstOrDefault();
            }
            if (c == null)
            {
                c = Db.Select<ConnectionProfile>(q => q.Type == type && q.TypeUid == profile.UID).FirstOrDefault();
                // A matching connection that was deactivated by DeleteStation is reused here: it
                // is rebound to this profile's Id and reactivated.
                if (c != null)
                {
                    c.Type = type;
                    c.Name = name;
                    c.TypeId = profile.Id;
                    c.TypeUid = profile.UID;
                    c.IsActive = true;
                    Db.Save(c);
                }
                else
                {
                    c = new ConnectionProfile
                    {
                        Created = DateTime.Now,
                        CreatedBy = "System",
                        Type = type,
                        Name = name,
                        TypeId = profile.Id,
                        TypeUid = profile.UID,
                        IsActive = true
                    };
                    Db.Save(c);
                }
                // Writing the Id back makes the link two-way, with the station pointing at the
                // connection and the connection's TypeId pointing at the station. The value is
                // read after Save, so it must be set by the time Save returns.
                profile.ConnectionId = c.Id;
                Db.SaveStation(profile);
            }
            return c;
        }
    }
}
