/*
 * Implements IDbManager for one SQLite database file: each OpenConnection call wraps a new
 * SQLiteConnection on the stored path, and CloseConnection disposes whatever connection it is
 * handed.
 */
using SQLite;

namespace Velsavel.Data
{
    /// <summary>
    /// Database manager opening connections to one SQLite database file
    /// </summary>
    public class SQLiteDbManager : IDbManager
    {
        readonly string _databasePath;

        public SQLiteDbManager(string databasePath)
        {
            _databasePath = databasePath;
        }

        public string ProviderName { get { return "SQLite"; } }

        public IVelsavelDbConnection OpenConnection()
        {
            return new SQLiteVelsavelDbConnection(new SQLiteConnection(_databasePath));
        }

        public void CloseConnection(IVelsavelDbConnection Connection)
        {
            Connection.Dispose();
        }
    }
}
