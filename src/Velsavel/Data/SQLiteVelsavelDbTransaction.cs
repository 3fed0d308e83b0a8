/*
 * Wraps a SQLite connection in a transaction that can nest. If the connection is not already in a
 * transaction, the constructor begins one. If it is, the constructor opens a savepoint instead.
 * Commit and Rollback then act on that savepoint when nested, or on the whole transaction
 * otherwise, and clear the savepoint so a second call does nothing.
 */
using System;
using SQLite;

namespace Velsavel.Data
{
    public class SQLiteVelsavelDbTransaction : IVelsavelDbTransaction, IDisposable
    {
        private SQLiteConnection dbTrans;
        private IVelsavelDbConnection velsavelDbConn;
        private String savePoint;
        /// <summary>
        /// Captured once at construction, because IsInTransaction changes as transactions begin and
        /// end.
        /// </summary>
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
            else
            {
                this.savePoint = dbTrans.SaveTransactionPoint();
            }
        }
        public IVelsavelDbConnection Connection { get { return velsavelDbConn; } }

        public void Commit()
        {
            if (wasInTransaction)
            {
                if (savePoint != null)
                {
                    dbTrans.Release(savePoint);
                    savePoint = null;
                }
            }
            else if (dbTrans.IsInTransaction)
            {
                dbTrans.Commit();
            }
        }

        public void Rollback()
        {
            if (wasInTransaction)
            {
                if (savePoint != null)
                {
                    dbTrans.RollbackTo(savePoint);
                    savePoint = null;
                }
            }
            else
            {
                dbTrans.Rollback();
            }

        }

        /// <summary>
        /// A transaction still open when disposed is rolled back. After Commit, the cleared
        /// savepoint or the ended transaction makes this a no-op.
        /// </summary>
        public void Dispose()
        {
            if (wasInTransaction || dbTrans.IsInTransaction)
            {
                Rollback();
            }
        }
    }
}
