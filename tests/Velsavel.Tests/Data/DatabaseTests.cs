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
    }
}
