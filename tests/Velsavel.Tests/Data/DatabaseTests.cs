/*
 * Creates the Cyvevo and mobile SQLite databases in new temporary files and checks their version
 * entries and tables. It also upgrades a Cyvevo database marked as an older version. With doCheck
 * true, the constructor sets the database up before returning. With doCheck false, the check runs
 * later through CheckDatabase or CheckDatabaseAsync.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Velsavel.Data;
using Velsavel.Data.Database;
using Velsavel.Data.SQLiteNet;
using Velsavel.Data.Types;
using Velsavel.Products.AquaflexApp;
using Velsavel.Products.AquaflexApp.Database;
using Xunit;

namespace Velsavel.Tests.Data
{
    public class DatabaseTests
    {
        static string NewDbFile()
        {
            // SQLite is initialised before any manager is made. The file name is random, so no
            // test sees another test's database.
            SQLiteInit.Init();
            return Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".db3");
        }

        [Fact]
        public void CyvevoDatabaseIsCreatedAtItsVersion()
        {
            var db = new CyvevoDatabase(new SQLiteDbManager(NewDbFile()), doCheck: true);
            using (var con = db.OpenConnection())
            {
                Assert.Equal(CyvevoDatabase.DatabaseVersion, con.GetLatestDatabaseVersionEntry().VersionNumber);
                Assert.True(con.TableExists("UserProfile"));
                Assert.Equal("admin", con.Select<UserProfile>().Single().UserName);
            }
        }

        [Fact]
        public void MobileDatabaseCreatesTheAppTables()
        {
            var db = new MobileDatabase(new SQLiteDbManager(NewDbFile()), doCheck: false);
            db.CheckDatabaseAsync().Wait();
            using (var con = db.OpenConnection())
            {
                Assert.Equal(MobileDatabase.DatabaseVersion, con.GetLatestDatabaseVersionEntry().VersionNumber);
                Assert.True(con.TableExists("AquaflexLoggerProfile"));
                Assert.True(con.TableExists("AppSettingRow"));
            }
        }

        [Fact]
        public void CyvevoDatabaseAtAnOlderVersionIsUpgradedToTheLatest()
        {
            var manager = new SQLiteDbManager(NewDbFile());
            new CyvevoDatabase(manager, doCheck: true);
            using (var con = manager.OpenConnection())
            {
                // Wipes the version entries and records 1.50 as the only one, so the next check
                // treats the database as being at that older version.
                con.DeleteAll<DatabaseInformation>();
                con.AddDatabaseVersionEntry("1.50");
            }

            var db = new CyvevoDatabase(manager, doCheck: false);
            var started = new List<string>();
            var completed = false;
            db.UpgradeStarted += (s, e) => started.Add(e.Version);
            db.UpgradeComplete += (s, e) => completed = true;
            // The check runs the upgrade steps in turn and raises UpgradeStarted with each
            // version, including 1.53 and ending with 1.63. UpgradeComplete is raised after that.
            db.CheckDatabase();

            Assert.True(completed);
            Assert.Contains("1.53", started);
            Assert.Equal("1.63", started.Last());
            using (var con = manager.OpenConnection())
                Assert.Equal(CyvevoDatabase.DatabaseVersion, con.GetLatestDatabaseVersionEntry().VersionNumber);
        }
    }
}
