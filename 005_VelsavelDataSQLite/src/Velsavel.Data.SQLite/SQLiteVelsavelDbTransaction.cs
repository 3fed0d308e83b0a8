using System;
using SQLite;

namespace Velsavel.Data
{
    public class SQLiteVelsavelDbTransaction : IVelsavelDbTransaction, IDisposable
    {
        private SQLiteConnection dbTrans;
        private IVelsavelDbConnection velsavelDbConn;
        private String savePoint;
        private bool wasInTransaction;


        public SQLiteVelsavelDbTransaction(IVelsavelDbConnection connection, SQLiteConnection transaction)
        {
            this.velsavelDbConn = connection;
            this.dbTrans = transaction;
            this.wasInTransaction = dbTrans.IsInTransaction;
            if (!dbTrans.IsInTransaction)
            {
                dbTrans.BeginTransaction();
            }
        }
        public IVelsavelDbConnection Connection { get { return velsavelDbConn; } }

        public void Commit()
        {
            if (dbTrans.IsInTransaction)
            {
                dbTrans.Commit();
            }
        }

        public void Rollback()
        {
            dbTrans.Rollback();

        }

        public void Dispose()
        {
            if (dbTrans.IsInTransaction)
            {
                dbTrans.Rollback();
            }
        }
    }
}
