/*
 * Init registers the e_sqlite3 native provider, so SQLitePCL calls go through it.
 */
using SQLitePCL;

namespace Velsavel.Data.SQLiteNet
{
    public class SQLiteInit
    {
        public static void Init()
        {
            SQLitePCL.raw.SetProvider(new SQLitePCL.SQLite3Provider_e_sqlite3());
        }

    }
}
