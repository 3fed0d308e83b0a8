/*
 * Brings the app's local database schema in line with version 1.62. The constructor can run the
 * check synchronously by blocking on CheckDatabaseAsync. That method opens a connection on a
 * worker thread and reads the newest version entry. It deletes any entries newer than 1.62, and
 * when the stored version is missing or older, it alters every listed table and records 1.62 as a
 * new entry. A last step creates the uploader table if it is absent, whatever the version.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Velsavel.Data;
using Velsavel.Data.Database;
using Velsavel.Data.Types;

namespace Velsavel.Products.AquaflexApp.Database
{
    public class MobileDatabase : GenericDatabase
    {
        public const double DatabaseVersion = 1.62;

        public MobileDatabase(IDbManager DatabaseManager, bool doCheck = true, bool allowUpgrade = true) 
            : base(DatabaseManager)
        {
            // Blocking here means the object is usable only once the schema check has finished.
            // GetAwaiter().GetResult() rethrows the check's own exception rather than an
            // AggregateException.
            if (doCheck)
                this.CheckDatabaseAsync(allowUpgrade).GetAwaiter().GetResult();
        }

        public Task CheckDatabaseAsync(bool allowUpgrade = true)
        {
            return Task.Run(() =>
                {
                    using (IVelsavelDbConnection db = DatabaseManager.OpenConnection())
                    {
                        DatabaseInformation latestDbVersion = db.GetLatestDatabaseVersionEntry();
                        // A stored version newer than this build, say 1.70 against 1.62, is rolled
                        // back by deleting the newer entries and rereading the latest one.
                        if (latestDbVersion != null && latestDbVersion.VersionNumber > DatabaseVersion)
                        {
                            foreach (var row in db.Select<DatabaseInformation>("Version > '1.62'"))
                                db.Delete(row, false);
                            latestDbVersion = db.GetLatestDatabaseVersionEntry();
                        }
                        // Runs for a fresh database with no version entry or for an older one.
                        // After the rollback above, a database that held only newer entries also
                        // lands here, because the reread entry is null.
                        if (latestDbVersion == null || latestDbVersion.VersionNumber < DatabaseVersion)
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
                            db.AlterTable<AppSettingRow>(DatabaseManager);

                            db.AlterTable<AquaflexLoggerProfile>(DatabaseManager);
                            
                            db.AlterTable<UploaderProfileItem>(DatabaseManager);

                            // The version is recorded only after every AlterTable call returns. If
                            // one throws, the old version stays and the upgrade is tried again on
                            // the next check.
                            latestDbVersion = db.AddDatabaseVersionEntry(DatabaseVersion.ToString());
                        }
                        // Sits outside the version gate, so a database already at 1.62 that lacks
                        // this table still gets it.
                        if (!db.TableExists("UploaderProfileItem"))
                            db.AlterTable<UploaderProfileItem>(DatabaseManager);
                    }
                });
        }
    }
}
