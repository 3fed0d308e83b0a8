/*
 * Describes one sync job by uid, name, type, mode, last sync time, interval and period. Mode,
 * interval and period raise PropertyChanged when set, and the filter and result settings are read
 * from the base JSON preferences column.
 */
using System;
using ServiceStack.DataAnnotations;

namespace Velsavel.Data.Types
{
    public class SyncSetting : StoredPreferencesManagementTable
    {
        public string Uid { get; set; }
        public string Name { get; set; }
        public string SyncType { get; set; }

        public SyncMode Mode { get { return mode; } set { mode = value; OnPropertyChanged("Mode"); } }
        public DateTime? SyncTime { get; set; }

        public int SyncInterval { get { return syncInterval; } set { syncInterval = value; OnPropertyChanged("SyncInterval"); } }
        public int SyncPeriodSeconds { get { return syncPeriodSeconds; } set { syncPeriodSeconds = value; OnPropertyChanged("SyncPeriodSeconds"); } }

        /// <summary>
        /// Hides the base Preferences string; each read deserializes afresh and returns null when
        /// empty, so edits to the returned object persist only through SetPreferences.
        /// </summary>
        public SyncSettingPrefs Preferences { get { return this.GetPreferences<SyncSettingPrefs>(); } }

        public enum SyncMode
        {
            OneWay,
            TwoWay,
            TwoWayAllSensors
        }
        public class SyncSettingPrefs
        {
            public string UidFilter { get; set; }

            public string SyncResult { get; set; }
        }

        /// <summary>
        /// Interval and period start at -1 and mode at TwoWay until set.
        /// </summary>
        private int syncInterval = -1;
        private int syncPeriodSeconds = -1;
        private SyncMode mode = SyncMode.TwoWay;
    }



}
