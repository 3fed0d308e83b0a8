#region File Description And Using Statements
/*
GenericDatabase.
*/
#endregion

using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Collections;

namespace Velsavel.Data.Database
{
	/// <summary>
	/// Wraps an IDbManager; apart from OpenConnection, which hands its connection to the caller,
	/// each method opens its own connection and disposes it before returning.
	/// </summary>
	public class GenericDatabase
	{
        IDbManager _dbMan;
        public IDbManager DatabaseManager { get { return _dbMan; } }

        public GenericDatabase(IDbManager DatabaseManager)
        {
            _dbMan = DatabaseManager;
        }

        public IVelsavelDbConnection OpenConnection() {
            return _dbMan.OpenConnection();
        }

        /// <summary>
        /// Opens a connection only to ensure T's table exists; the result is true whenever no
        /// exception escapes.
        /// </summary>
        public bool CreateTableIfNotExists<T>() where T : new()
        {
            var executed = true;
            using (var con = DatabaseManager.OpenConnection())
            {
                con.CreateTableIfNotExists<T>();
            }
            return executed;
        }

        #region Insert/Update/Delete methods.

		/// <summary>
		/// Static, so writes through every GenericDatabase instance in the process are serialised,
		/// even ones with different managers; the Select methods do not take it.
		/// </summary>
		private static object locker = new object();
		
		public int Insert<T>(T val) where T : new()
        {
            return Insert<T>(new T[] { val });
		}

        /// <summary>
        /// Ensures the table before opening the transaction, then writes all rows in one
        /// transaction; if InsertAll throws, Commit is skipped and the transaction is disposed
        /// uncommitted.
        /// </summary>
        public int Insert<T>(IEnumerable<T> vals) where T : new()
        {
            var ret = 0;
            lock (locker)
            {
                using (var con = _dbMan.OpenConnection()){
                    con.CreateTableIfNotExists<T>();

                    using (var transaction = con.BeginTransaction())
                    {
                        con.InsertAll<T>(vals, references: false);
                        transaction.Commit();
                    }
                }
            }
            // ret is never updated, so 0 is returned whatever was written.
            return ret;
        }

        public int InsertIfNotExist<T>(T val) where T : new()
        {
            return InsertIfNotExist<T>(new T[] { val });
        }

        /// <summary>
        /// Goes through TryInsertAll, so rows whose insert throws are skipped rather than failing
        /// the batch; the success count is discarded and 0 returned.
        /// </summary>
        public int InsertIfNotExist<T>(IEnumerable<T> vals) where T : new()
        {
            TryInsertAll<T>(vals);
            return 0;
        }
        
        public int Update<T>(T val) where T : new()
        {
            return Update<T>(new T[] { val });
        }

        /// <summary>
        /// Unlike the insert paths, this does not create the table first.
        /// </summary>
        public int Update<T>(IEnumerable<T> vals) where T : new()
        {
            var ret = 0;
            lock (locker)
            {
                using (var con = _dbMan.OpenConnection())
                {
                    using (var transaction = con.BeginTransaction())
                    {
                        con.UpdateAll<T>(vals, references: false);
                        transaction.Commit();
                    }
                }
            }
            return ret;
        }

		/// <summary>
		/// Reads take no lock and run on a fresh connection; the empty list is replaced by the
		/// connection's result.
		/// </summary>
		public List<T> Select<T>() {
            var ret = new List<T>();
			using (var con = _dbMan.OpenConnection())
			{
                ret = con.Select<T>();
			}
            return ret;
		}
       	
		public List<T> Select<T>(Expression<Func<T, bool>> predicate) {
            var ret = new List<T>();
			using (var con = _dbMan.OpenConnection())
			{
                ret = con.Select<T>(predicate);
			}
            return ret;
		}

		/// <summary>
		/// The single-row delete runs without an explicit transaction, unlike the collection
		/// overload below.
		/// </summary>
		public void Delete<T>(T val) where T : new()
        {
            lock (locker)
            {
                using (var con = _dbMan.OpenConnection())
                {
                    con.Delete<T>(val, references: false);
                }
            }
		}

        public void Delete<T>(IEnumerable<T> vals) where T : new()
        {
            lock (locker)
            {
                using (var con = _dbMan.OpenConnection())
                {
                    // All rows go in one transaction, committed only if DeleteAll returns without
                    // throwing.
                    using (var transaction = con.BeginTransaction())
                    {
                        con.DeleteAll<T>(vals, references: false);
                        transaction.Commit();
                    }
                }
            }
        } 

        #endregion
        /// <summary>
        /// 複数のレコードを一度に挿入します．
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="vals">挿入するレコードT個のコレクションです．</param>
        /// <returns>常に0です．</returns>
        public int InsertAll<T>(IEnumerable<T> vals) where T : new()
        {
            var ret = 0;
            lock (locker)
            {
                using (var con = DatabaseManager.OpenConnection())
                {
                    // Same sequence as Insert(IEnumerable): ensure the table, then one transaction
                    // for all rows.
                    con.CreateTableIfNotExists<T>();
                    using (var transaction = con.BeginTransaction())
                    {
                        con.InsertAll<T>(vals, references: false);
                        transaction.Commit();
                    }
                }
            }
            return ret;
        }
        /// <summary>
        /// データベース挿入を一つずつ試み，失敗した挿入は無視します．
        /// </summary>
        /// <typeparam name="T">Tableに登録できるエンティティ型(クラス)</typeparam>
        /// <param name="vals">エンティティ型のリスト(IEnumerable{T})</param>
        /// <returns>成功した挿入回数．</returns>
        public int TryInsertAll<T>(IEnumerable<T> vals) where T : new()
        {
            var ret = 0;
            lock (locker)
            {
                using (var con = _dbMan.OpenConnection())
                {
                    con.CreateTableIfNotExists<T>();
                    using (var transaction = con.BeginTransaction())
                    {
                        // Each row is tried on its own and any exception is swallowed; the rows
                        // that succeeded are committed together at the end, so five rows with two
                        // failures return 3.
                        foreach (var val in vals)
                        {
                            try
                            {
                                con.Insert<T>(val, references: false);
                                ++ret;
                            }
                            catch { }
                        }
                        transaction.Commit();
                    }
                }
            }
            return ret;
        }
    }
}
