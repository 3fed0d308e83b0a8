/*
 * Synchronises sensor profiles, their timestamped records and chart profiles between two databases
 * opened through IDbManager. StartSync runs the overridable DoSync on a thread-pool task, and the
 * base DoSync returns an empty list, so the real work comes from an override that calls
 * SyncDeviceDatabase with a SyncSetting from LoadSyncSetting or LoadOrCreateSyncSetting.
 * SyncDeviceDatabase compares the latest version numbers of the two databases to decide which side
 * may be written. It pairs sensor profiles by Uid and charts by Name, and picks a copy direction
 * for each pair from their Modified timestamps. It then saves the merged profiles and inserts the
 * records each side lacks, while the small item classes at the end hold the per-pair state built
 * during that pass.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Velsavel.Data.Types;

namespace Velsavel.Data.Sync
{
    /// <summary>
    /// A specialized device
    /// </summary>
    public class SyncDevice :ISyncDevice
    {
        /// <summary>
        /// This devices UUID
        /// This is used to uniquely identify the device for saving any related sync settings
        /// It should be unique for each device both when connected and when disconnected
        /// </summary>
        public string Uuid { get; protected set; }
        /// <summary>
        /// The devices name, as reported by the connected device
        /// </summary>
        public string Name { get; protected set; }
        /// <summary>
        /// The device database class
        /// </summary>
        public string Class { get; protected set; }

        /// <summary>
        /// The device database manufacturuer
        /// </summary>
        public string Manufacturer { get; protected set; }

        /// <summary>
        /// The device database Description
        /// </summary>
        public string Description { get; protected set; }

        /// <summary>
        /// The device database DeviceType
        /// </summary>
        public string DeviceType { get; protected set; }
        /// <summary>
        /// The device database Hardware
        /// </summary>
        public string Hardware { get; protected set; }
        /// <summary>
        /// The device database SerialNumber
        /// </summary>
        public string SerialNumber { get; protected set; }

        /// <summary>
        /// Start the sync process on a background thread
        /// </summary>
        /// <param name="dbManger"></param>
        /// <param name="cancelToken"></param>
        public Task<List<SensorProfile>> StartSync(IDbManager dbManger, CancellationToken cancelToken)
        {
            // Because cancelToken is also passed to Task.Run, a token that is already cancelled
            // before the task starts gives a cancelled task without running DoSync. Cancellation
            // after that is only noticed where DoSync itself checks the token.
            return Task.Run(() => DoSync(dbManger, cancelToken), cancelToken);
        }

        /// <summary>
        /// Perform the actual sync in a background thread
        /// </summary>
        /// <param name="dbManager"></param>
        /// <param name="cancelToken"></param>
        protected virtual List<SensorProfile> DoSync(IDbManager dbManager, CancellationToken cancelToken)
        {
            // The base implementation does no work and returns an empty list, so derived devices
            // override it.
            return new List<SensorProfile>();
        }

        /// <summary>
        /// Sync a remote device with the local database
        /// </summary>
        /// <param name="destdbManager">The destination device</param>
        /// <param name="deviceDbManager">The source device</param>
        /// <param name="cancelToken">Cancel token</param>
        protected void SyncDeviceDatabase(IDbManager destdbManager, IDbManager deviceDbManager, SyncSetting settings, DateTime from, DateTime to, CancellationToken cancelToken)
        {
            // Both bounds are converted to UTC before they are passed to ListSensorRecords.
            // ToUniversalTime treats a DateTime of Unspecified kind as local time and leaves one
            // of Utc kind unchanged.
            from = from.ToUniversalTime();
            to = to.ToUniversalTime();
            // Both connections stay open for the whole sync and are disposed when the using blocks
            // exit, including when a TaskCanceledException is thrown. Writes made before a
            // cancellation are not undone here.
            using (var destDb = destdbManager.OpenConnection())
            using (var sourceDb = deviceDbManager.OpenConnection())
            {

                // Cancellation is checked before any work, for each profile and chart, and between
                // phases. It is reported by throwing TaskCanceledException out of this method.
                if (cancelToken.IsCancellationRequested)
                {
                    throw new TaskCanceledException();
                }

                // Sync in each direction. We sync from the one with the newer database to the one who is older

                // Get the database information
                DatabaseInformation ddbInfo = destDb.GetLatestDatabaseVersionEntry();
                // A database with no version entry yields null here and is treated as version 0
                // below.
                DatabaseInformation sdbInfo = sourceDb.GetLatestDatabaseVersionEntry();

                // Get their version numbers
                double dVersion = ddbInfo == null ? 0 : ddbInfo.VersionNumber;
                double sVersion = sdbInfo == null ? 0 : sdbInfo.VersionNumber;

                SyncSetting.SyncSettingPrefs prefs = settings.Preferences;
                // destDb is written only when sVersion <= dVersion, and sourceDb only when
                // dVersion <= sVersion. For example, dVersion 3 and sVersion 2 let only destDb be
                // written, while equal versions let both be written. These messages only log the
                // blocked direction; the real gating happens at the save steps further down.
                if (!(sVersion <= dVersion))
                {
                    Debug.WriteLine("Will not sync from Device to Local because the Local is an older version");
                }
                if (!(dVersion <= sVersion))
                {
                    Debug.WriteLine("Will not sync from Local to Device because the Device is an older version");
                }

                // Now we scan through the devices profiles and build a list of sensors to sync
                var syncItems = new List<SensorSyncItem>();
                // Each side lists its profiles against its own latest version entry, which may be
                // null when that database has none.
                var remoteSensorProfiles = destDb.ListSensorProfiles(ddbInfo);
                var localSensorProfiles = sourceDb.ListSensorProfiles(sdbInfo);

                // If we need to apply a filter for sync settings, handle that here
                string[] sFilter = null;
                // No filter applies when preferences or UidFilter are null or when UidFilter is
                // exactly "*". Otherwise a list such as "a,b" becomes ["a","b"], and each entry is
                // matched exactly against source profile Uids, so spaces around an entry stay part
                // of it.
                if (prefs != null &&
                    prefs.UidFilter != null &&
                    prefs.UidFilter != "*")
                {
                    sFilter = prefs.UidFilter.Split(',');
                }

                // This working copy of the destDb profiles loses each entry once it is matched, so
                // one destDb profile pairs with at most one source profile. Profiles that exist
                // only in destDb stay in the copy and take no part in the sensor pass.
                var localCopy = remoteSensorProfiles.ToList();
                foreach (var dprofile in localSensorProfiles)
                {
                    if (cancelToken.IsCancellationRequested)
                    {
                        throw new TaskCanceledException();
                    }
                    // The filter is applied to sourceDb profiles only.
                    if (sFilter != null && !sFilter.Contains(dprofile.Uid))
                    {
                        Debug.WriteLine("Device Profile {0} was not matched on the filter list", dprofile.Uid);
                        continue;
                    }
                    // Profiles are paired by Uid; when several remaining destDb profiles share a
                    // Uid, the first one is used.
                    var sprofile = localCopy.FirstOrDefault(q => q.Uid == dprofile.Uid);
                    // If we didn't find the profile on the source device create one to copy
                    if (sprofile == null)
                    {
                        // A destDb profile that does not exist yet is built in memory from the
                        // source profile. It reaches destDb only through the Save further down,
                        // which runs only when sVersion <= dVersion. Its Modified is null, so the
                        // direction becomes RemoteToLocal whenever the source profile has a
                        // Modified value.
                        sprofile = new SensorProfile
                                       {
                                           Created = DateTime.Now,
                                           DataType = dprofile.DataType,
                                           DataTypeTag = dprofile.DataTypeTag,
                                           Uid = dprofile.Uid,
                                           Name = dprofile.Name
                                       };
                    }
                    else
                    {
                        localCopy.Remove(sprofile);
                    }
                    // Directions are named from the destDb side: RemoteToLocal copies fields from
                    // the source profile (dprofile) onto the destDb one (sprofile), and
                    // LocalToRemote copies the other way. The newer Modified wins; for example,
                    // destDb at 10:00 against source at 10:05 gives RemoteToLocal. Equal values,
                    // or both null, leave None.
                    var dir = ProfileSyncDirection.None;
                    if (sprofile.Modified == null && dprofile.Modified != null)
                    {
                        dir = ProfileSyncDirection.RemoteToLocal;
                    }
                    else if (sprofile.Modified != null && dprofile.Modified == null)
                    {
                        dir = ProfileSyncDirection.LocalToRemote;
                    }
                    else if (sprofile.Modified != null && sprofile.Modified != null)
                    {
                        if (sprofile.Modified == dprofile.Modified)
                        {
                            dir = ProfileSyncDirection.None;
                        }
                        else
                        {
                            if (sprofile.Modified.Value > dprofile.Modified.Value)
                            {
                                dir = ProfileSyncDirection.LocalToRemote;
                            }
                            else if (sprofile.Modified.Value < dprofile.Modified.Value)
                            {
                                dir = ProfileSyncDirection.RemoteToLocal;
                            }
                        }
                    }
                    // SyncData is created empty and is not filled in by this method.
                    syncItems.Add(new SensorSyncItem {LocalProfile = sprofile, RemoteProfile = dprofile, ProfileSyncDirection = dir, SyncData = new SyncSensorDataRanges()});
                    
                }


                if (cancelToken.IsCancellationRequested)
                {
                    throw new TaskCanceledException();
                }

                // next go through the remote sensors and update/copy
                foreach (var sd in syncItems)
                {
                    if (cancelToken.IsCancellationRequested)
                    {
                        throw new TaskCanceledException();
                    }
                    Debug.WriteLine("Processing data for {0} {1}", sd.LocalProfile.DataTypeShortName, sd.LocalProfile.Uid);

                    var ldata = sd.LocalProfile;
                    var rdata = sd.RemoteProfile;

                    // Records of each pair are read for the same UTC window, from destDb into
                    // localData and from sourceDb into remoteData.
                    var localData = VelsavelIDbConnectionSensorExtensions.ListSensorRecords(destDb, ldata, @from, to);
                    var remoteData = VelsavelIDbConnectionSensorExtensions.ListSensorRecords(sourceDb, rdata, @from, to);

                    // Copy the lists for finding duplicates
                    var localDataRemove = new List<ISensorData>(localData);
                    var remoteDataAdd = new List<ISensorData>();
                    foreach (var dsd in remoteData)
                    {
                        var lsd = localData.FirstOrDefault(q => q.Timestamp == dsd.Timestamp);
                        if (lsd == null)
                        {
                            remoteDataAdd.Add(dsd);       
                        }
                        else
                        {
                            localDataRemove.Remove(lsd);
                        }
                    }

                    // If we need to update the sensor profile, save it
                    if ((sd.ProfileSyncDirection != ProfileSyncDirection.None))
                    {
                        // Update the local one
                        if (sd.ProfileSyncDirection == ProfileSyncDirection.RemoteToLocal)
                        {
                            // Only Name, Modified, the GPS position and, when non-blank, the three
                            // preference fields are copied; Uid and DataType are left as they are.
                            // Blank preferences on the winning side leave the other side's
                            // preferences untouched.
                            ldata.Name = rdata.Name;
                            ldata.Modified = rdata.Modified;
                            ldata.GPSLat = rdata.GPSLat;
                            ldata.GPSLong = rdata.GPSLong;

                            if (!String.IsNullOrWhiteSpace(rdata.Preferences))
                            {
                                ldata.Preferences = rdata.Preferences;
                                ldata.PreferencesModified = rdata.PreferencesModified;
                                ldata.PreferencesType = rdata.PreferencesType;
                            }
                        }

                        // Update the remote one
                        else if (sd.ProfileSyncDirection == ProfileSyncDirection.LocalToRemote)
                        {
                            rdata.Name = ldata.Name;
                            rdata.Modified = ldata.Modified;
                            rdata.GPSLat = ldata.GPSLat;
                            rdata.GPSLong = ldata.GPSLong;

                            if (!String.IsNullOrWhiteSpace(ldata.Preferences))
                            {
                                rdata.Preferences = ldata.Preferences;
                                rdata.PreferencesModified = ldata.PreferencesModified;
                                rdata.PreferencesType = ldata.PreferencesType;
                            }

                        }
                    }

                    // Update the latest FIRST
                    var l = remoteDataAdd.LastOrDefault();
                    // LatestDataTimeStamp only moves forward. It takes the DataDateTimeUtc of the
                    // last record in remoteDataAdd, in the order ListSensorRecords returned them,
                    // and applies it only when the current value is null or earlier.
                    if (l != null)
                    {
                        if (ldata.LatestDataTimeStamp == null || ldata.LatestDataTimeStamp < l.DataDateTimeUtc)
                        {
                            ldata.LatestDataTimeStamp = l.DataDateTimeUtc;
                        }
                    }
                    // Same forward-only rule for the source profile, using the last destDb record
                    // that the source lacks.
                    var r = localDataRemove.LastOrDefault();
                    if (r != null)
                    {
                        if (rdata.LatestDataTimeStamp == null || rdata.LatestDataTimeStamp < r.DataDateTimeUtc)
                        {
                            rdata.LatestDataTimeStamp = r.DataDateTimeUtc;
                        }
                    }
                    // Save the local data FIRST so that latest datetimes get updated, would be nice if this was automatic?
                    if (sVersion <= dVersion)
                    {
                        // Saving before inserting stores any profile built above, together with
                        // its updated LatestDataTimeStamp, before its new records go in.
                        destDb.Save(ldata);
                        
                        // save the new data
                        // save in chunks
                        var count = 2000;
                        // Records go to destDb in chunks of up to 2000 per InsertSensorData call.
                        // For example, 4500 new records give chunks of 2000, 2000 and 500, and c
                        // advances by each chunk's real size so the loop stops at the end of the
                        // list. An empty remoteDataAdd makes no insert call.
                        var c = 0;
                        while (c < remoteDataAdd.Count)
                        {
                            var chunk = remoteDataAdd.Skip(c).Take(count);
                            destDb.InsertSensorData(ldata, chunk);
                            c += chunk.Count();
                        }

                    }
                    // We don't overwrite if it is sync to device but are synching to    
                    if (dVersion <= sVersion)
                    {
                        // Writing to sourceDb needs both the version gate and a two-way mode.
                        // OneWay, the default from LoadOrCreateSyncSetting, leaves sourceDb
                        // unchanged while destDb is still filled. Here all missing records go in
                        // one InsertSensorData call, with no chunking.
                        if (settings.Mode == SyncSetting.SyncMode.TwoWay || settings.Mode == SyncSetting.SyncMode.TwoWayAllSensors)
                        {
                            sourceDb.Save(rdata);
                            sourceDb.InsertSensorData(rdata, localDataRemove);

                        }
                    }

                }
                if (cancelToken.IsCancellationRequested)
                {
                    throw new TaskCanceledException();
                }
                
                // now sync the charts
                var chartSyncList = new List<ChartSyncItem>();
                // Charts are read as whole tables, without the Uid filter or the date range.
                var remoteCharts = destDb.Select<ChartProfile>();
                var localCharts = sourceDb.Select<ChartProfile>();
                // Profiles are listed again after the sensor pass so that profiles just saved into
                // destDb carry their stored Ids for the trace remapping below.
                remoteSensorProfiles = destDb.ListSensorProfiles(ddbInfo);
                localSensorProfiles = sourceDb.ListSensorProfiles(sdbInfo);

                // copy the local list so we can remove stuff with the Remove command
                var remoteChartLocalCopy = remoteCharts.ToList();
                foreach (var dprofile in localCharts)
                {
                    if (cancelToken.IsCancellationRequested)
                    {
                        throw new TaskCanceledException();
                    }
                    var sprofile = remoteChartLocalCopy.FirstOrDefault(q => q.Name == dprofile.Name);

                    if (sprofile == null)
                    {
                        // A new destDb chart starts with the source chart's fields, including
                        // SensorTracesInfo, which still holds sourceDb sensor Ids. Its Modified is
                        // null, so it always takes a RemoteToLocal direction below, where those
                        // traces are rebuilt.
                        sprofile = new ChartProfile
                            {
                                Created = DateTime.Now,
                                Preferences = dprofile.Preferences,
                                PreferencesModified = dprofile.PreferencesModified,
                                PreferencesType = dprofile.PreferencesType,
                                SensorTracesInfo = dprofile.SensorTracesInfo,
                                StaticTracesInfo = dprofile.StaticTracesInfo,
                                UserProfileId = dprofile.UserProfileId,
                                Name = dprofile.Name
                            };
                       
                    }
                    else
                    {
                        remoteChartLocalCopy.Remove(sprofile);
                    }

                    var dir = ProfileSyncDirection.None;
                    // Unlike the sensor pass, two null Modified values select RemoteToLocal, so
                    // charts that never recorded a modification are copied onto destDb each time
                    // this runs. Otherwise the newer Modified wins, as it does for sensors.
                    if (sprofile.Modified == null && dprofile.Modified == null)
                    {
                        dir = ProfileSyncDirection.RemoteToLocal;
                    }
                    else if (sprofile.Modified == null && dprofile.Modified != null)
                    {
                        dir = ProfileSyncDirection.RemoteToLocal;
                    }
                    else if (sprofile.Modified != null && dprofile.Modified == null)
                    {
                        dir = ProfileSyncDirection.LocalToRemote;
                    }
                    else if (sprofile.Modified != null && dprofile.Modified != null)
                    {
                        if (sprofile.Modified == dprofile.Modified)
                        {
                            dir = ProfileSyncDirection.None;
                        }
                        else
                        {
                            if (sprofile.Modified.Value > dprofile.Modified.Value)
                            {
                                dir = ProfileSyncDirection.LocalToRemote;
                            }
                            else if (sprofile.Modified.Value < dprofile.Modified.Value)
                            {
                                dir = ProfileSyncDirection.RemoteToLocal;
                            }
                        }
                    }
                    chartSyncList.Add(new ChartSyncItem{ LocalProfile = sprofile, RemoteProfile = dprofile, ProfileSyncDirection = dir});

                }

                // next go through the charts and update/copy
                foreach (var sd in chartSyncList)
                {
                    if (cancelToken.IsCancellationRequested)
                    {
                        throw new TaskCanceledException();
                    }
                    Debug.WriteLine("Processing chart {0}", sd.LocalProfile.Name);

                    var ldata = sd.LocalProfile;
                    var rdata = sd.RemoteProfile;


                    if ((sd.ProfileSyncDirection != ProfileSyncDirection.None))
                    {
                        // Update the local one
                        if (sd.ProfileSyncDirection == ProfileSyncDirection.RemoteToLocal)
                        {
                            ldata.Name = rdata.Name;
                            ldata.Modified = rdata.Modified;
                            // Traces are rebuilt rather than copied because sensor Ids differ
                            // between the databases. Each source trace Id is looked up among the
                            // sourceDb profiles, and the destDb profile with the same Uid supplies
                            // the new Id and Uid. For example, trace Id 7 on a source sensor with
                            // Uid "x", where destDb's "x" has Id 12, is stored with Id 12. Traces
                            // whose sensor is missing on either side are dropped.
                            ldata.SensorTracesInfo = null;
                            ldata.StaticTracesInfo = rdata.StaticTracesInfo;
                            
                            var rts = rdata.GetSensorTraces();
                            // update the UIDs
                            foreach (var rTrace in rts)
                            {
                                var rsensor = localSensorProfiles.FirstOrDefault(q => q.Id == rTrace.Id);
                                if (rsensor == null)
                                {
                                    continue;
                                }
                                var lsensor = remoteSensorProfiles.FirstOrDefault(q => q.Uid == rsensor.Uid);
                                if (lsensor == null)
                                {
                                    continue;
                                }
                                rTrace.Id = lsensor.Id;
                                rTrace.Uid = lsensor.Uid;
                                ldata.AddSensorTrace(rTrace);
                            }
                            // This save has no version or mode check, so it happens whenever this
                            // branch runs.
                            destDb.Save(ldata);
                        }

                            // Update the remote one
                        else if (sd.ProfileSyncDirection == ProfileSyncDirection.LocalToRemote)
                        {
                            rdata.Name = ldata.Name;
                            rdata.Modified = ldata.Modified;
                            // Mirror of the RemoteToLocal rebuild: destDb trace Ids are mapped
                            // through the destDb profiles to the sourceDb profile with the same
                            // Uid.
                            rdata.SensorTracesInfo = null;
                            rdata.StaticTracesInfo = ldata.StaticTracesInfo;

                            var rts = ldata.GetSensorTraces();
                            // update the UIDs
                            foreach (var lTrace in rts)
                            {
                                var lsensor = remoteSensorProfiles.FirstOrDefault(q => q.Id == lTrace.Id);
                                if (lsensor == null)
                                {
                                    continue;
                                }
                                var rsensor = localSensorProfiles.FirstOrDefault(q => q.Uid == lsensor.Uid);
                                if (rsensor == null)
                                {
                                    continue;
                                }
                                lTrace.Id = rsensor.Id;
                                lTrace.Uid = rsensor.Uid;
                                rdata.AddSensorTrace(lTrace);
                            }

                            // Same gate as for sensor writes; when it fails, rdata is changed only
                            // in memory and nothing is written.
                            if (dVersion <= sVersion &&
                                (settings.Mode == SyncSetting.SyncMode.TwoWay || settings.Mode == SyncSetting.SyncMode.TwoWayAllSensors))
                            {
                                sourceDb.Save(rdata);
                            }
                        }
                    }


                }
                // This last check comes after both databases have already been written.
                if (cancelToken.IsCancellationRequested)
                {
                    throw new TaskCanceledException();
                }
            }
            }
 
        /// <summary>
        /// Returns the stored setting matching both syncType and uid, taking the first if several
        /// match. Otherwise it builds a new one with this device's Name, OneWay mode and -1 for
        /// SyncInterval and SyncPeriodSeconds. A new setting is not saved here; it reaches the
        /// database only if a caller saves it.
        /// </summary>
        protected SyncSetting LoadOrCreateSyncSetting(IVelsavelDbConnection db, string syncType, string uid)
        {
            var dsetting = db.Select<SyncSetting>(q => q.SyncType == syncType && q.Uid == uid).FirstOrDefault();
            if (dsetting == null)
            {
                dsetting = new SyncSetting
                    {
                        Created = DateTime.UtcNow,
                        Uid = uid,
                        Name = Name,
                        Mode = SyncSetting.SyncMode.OneWay,
                        SyncType = syncType,
                        SyncInterval = -1,
                        SyncPeriodSeconds = -1,
                    };
            }
            return dsetting;
        }

        /// <summary>
        /// Same lookup without a fallback, so it returns null when no setting matches.
        /// </summary>
        protected SyncSetting LoadSyncSetting(IVelsavelDbConnection db, string syncType, string uid)
        {
            var dsetting = db.Select<SyncSetting>(q => q.SyncType == syncType && q.Uid == uid).FirstOrDefault();
            return dsetting;
        }


        /// <summary>
        /// Equality uses only Uuid and Name. Because of the as cast, instances of different
        /// subclasses with the same values are equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            var other = obj as SyncDevice;
            return other != null && other.Uuid == Uuid && other.Name == Name;
        }

        /// <summary>
        /// Returns a hash code for this instance.
        /// </summary>
        ///
        /// <returns>
        /// A hash code for this instance, suitable for use in hashing algorithms and data structures like a hash table. 
        /// </returns>
        public override int GetHashCode()
        {
            // Sums the two hashes, so it agrees with the fields used by Equals. The int addition
            // wraps around in the default unchecked context instead of throwing.
            return Uuid.GetHashCode() + Name.GetHashCode();
        }

    }


    /// <summary>
    /// One sensor pair for a sync pass: LocalProfile comes from destDb, RemoteProfile from
    /// sourceDb, and the direction is chosen from their Modified times.
    /// </summary>
    public class SensorSyncItem
    {
        public ProfileSyncDirection ProfileSyncDirection { get; set; }
        public SensorProfile RemoteProfile { get; set; }
        public SensorProfile LocalProfile { get; set; }
        
        public SyncSensorDataRanges SyncData { get; set; }
    }

    /// <summary>
    /// Chart counterpart of SensorSyncItem, paired by Name and carrying no record data.
    /// </summary>
    public class ChartSyncItem
    {
        public ProfileSyncDirection ProfileSyncDirection { get; set; }
        public ChartProfile RemoteProfile { get; set; }
        public ChartProfile LocalProfile { get; set; }
    }
    

    /// <summary>
    /// Describes a span of records from From to To together with their Count.
    /// </summary>
    public class SensorRecordTimeRange
    {
        public DateTime From { get; set; }
        public DateTime To { get; set; }
        public int Count { get; set; }
    }

    /// <summary>
    /// Holds record time ranges for both sides; SyncDeviceDatabase only creates an empty instance
    /// and sets neither property.
    /// </summary>
    public class SyncSensorDataRanges
    {
        public IEnumerable<SensorRecordTimeRange> LocalDataRanges { get; set; }
        public IEnumerable<SensorRecordTimeRange> RemoteDataRanges { get; set; }
        
    }

}
