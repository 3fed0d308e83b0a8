/*
 * Database connection contract built on generic calls. It covers typed save, insert, update and
 * delete, selects by expression or SQL format string, table management and transactions. It is
 * IDisposable, and it is also the type handed back through IDbManager.CloseConnection.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using ServiceStack.DataAnnotations;
using Velsavel.Data.Types;

namespace Velsavel.Data
{
    public interface IVelsavelDbConnection : IDisposable
    {
        #region Insert/Update/Delete
        bool Save<T>(T obj, bool references = false);
        bool SaveAll<T>(IEnumerable<T> objs, bool references = false);
        int Insert<T>(T obj, bool references = false);
        int InsertAll<T>(IEnumerable<T> objs, bool references = false);
        int Update<T>(T obj, bool references = false);
        int UpdateAll<T>(IEnumerable<T> objs, bool references = false);
        int Delete<T>(T obj, bool references = false);
        int DeleteAll<T>(IEnumerable<T> objs, bool references = false);
        /// <summary>
        /// The format-string overloads take the SQL text and its values separately, through
        /// filterParams.
        /// </summary>
        int Delete<T>(string sqlFormat, params object[] filterParams);
        int Delete(Type fromTypetable, string sqlFormat, params object[] filterParams);
        int DeleteAll<T>();
        int DeleteAll(Type fromTypetable);
        #endregion

        #region Queries
        List<T> Select<T>();
        List<T> Select<T>(Expression<Func<T, bool>> predicate);
        List<T> Select<T>(string sqlFormat, params object[] filterParams);
        List<T> Select<T>(Type fromTypetable, string sqlFormat, params object[] filterParams);
        /// <summary>
        /// Pages results by offset and count; where and orderBy are optional raw SQL strings that
        /// default to null.
        /// </summary>
        List<T> SelectRange<T>(int offset, int count, string where = null, string orderBy = null);
        List<T> List<T>(string sqlFormat, params object[] filterParams);
        T Scalar<T>(string sqlFormat, params object[] filterParams);
        #endregion

        #region Tables
        int ExecuteSql(string sql);
        bool TableExists(string tableName);
        bool TableExists<T>();

        bool CreateTable<T>();
        bool CreateTable<T>(string tableName);
        bool CreateTableIfNotExists<T>();
        void AlterTable<T>(IDbManager dbManager);
        void DropTable<T>();
        void DropTable(string name);

        void SetCommandTimeout(int? commandTimeout);

        string GetTableName(Type t);

        ORMType GetDbType();

        /// <summary>
        /// The returned transaction exposes this same connection through its Connection property.
        /// </summary>
        IVelsavelDbTransaction BeginTransaction();
        #endregion
    }
	
	/// <summary>
	/// SQLServer is 0, and SQLite takes the implicit value 1.
	/// </summary>
	public enum ORMType
	{
		SQLServer = 0,
		SQLite
	};
}
