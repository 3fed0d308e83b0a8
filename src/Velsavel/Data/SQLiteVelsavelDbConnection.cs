using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using SQLite;
using Velsavel.Data.SQLiteNet;

namespace Velsavel.Data
{
    /// <summary>
    /// Database Connection class for SQLite
    /// </summary>
    public class SQLiteVelsavelDbConnection : IVelsavelDbConnection, IDisposable
    {
        private SQLiteConnection dbConn = null;
        /// <summary>
        /// The derived connection for the specific DB implementation
        /// </summary>
        public SQLiteConnection DbConnection { get { return dbConn; } }


        public SQLiteVelsavelDbConnection(SQLiteConnection connection)
        {
            if (connection == null)
            {
                throw new VelsavelDatabaseException("IDbConnection can not be null");
            }
            
            this.dbConn = connection;
        }

        ~SQLiteVelsavelDbConnection()
        {
        }

        #region Save Methods

        /// <summary>
        /// Saves the specified object.
        /// </summary>
        /// <typeparam name="T">Generic type</typeparam>
        /// <param name="obj">Object to save</param>
        /// <param name="references">True if should save references</param>
        public bool Save<T>(T obj , bool references = false)
        {
            bool result = true;

            var idProp = FindIdProperty<T>();
            result = this.Save(obj, idProp, references);

            return result;
        }

        /// <summary>
        /// Saves the specified list of objects.
        /// </summary>
        /// <typeparam name="T">Generic type</typeparam>
        /// <param name="objs">List of objects to save</param>
        /// <param name="references">True if should save references</param>
        public bool SaveAll<T>(IEnumerable<T> objs , bool references = false)
        {
            bool result = true;
            var idProp = FindIdProperty<T>();

            foreach (var obj in objs)
            {
                result &= this.Save(obj, idProp, references);
            }

            return result;
        }


        // Saves the specified object.
        private bool Save<T>(T obj, PropertyInfo idProp, bool references = false)
        {
            bool result = true;

            if (idProp != null)
            {
                var id = (int?)idProp.GetValue(obj, null);

                if (id.HasValue && id.Value > 0)
                {
                    result = (this.Update(obj, false) == 1);
                }
                else
                {
                    result = (this.Insert(obj, false) == 1);

                    // update the id property - assuming there was an insert
                    id = GetLastInsertId();
                    idProp.SetValue(obj, id.Value, null);
                }
            }
            else
            {
                result = (this.Insert(obj, false) == 1);
            }

            return result;
        }

        #endregion

        #region Insert Methods

        /// <summary>
        /// Inserts the specified row.
        /// </summary>
        /// <typeparam name="T">Generic type</typeparam>
        /// <param name="obj">Object to insert</param>
        /// <param name="references">If true, will also save references on the object</param>
        public int Insert<T>(T obj, bool references = false)
        {
            int result = 0;
            lock (dbConn)
            {
                result = dbConn.Insert(obj);
            }

            return result;
        }

        /// <summary>
        /// Inserts the specified list of rows.
        /// </summary>
        /// <typeparam name="T">Type of objects</typeparam>
        /// <param name="objs">List of objects to insert</param>
        /// <param name="references">If true, will also save references on the object</param>
        public int InsertAll<T>(IEnumerable<T> objs, bool references = false)
        {
            return this.dbConn.InsertAll(objs);
        }

        #endregion

        #region Update Methods

        /// <summary>
        /// Updates the specified row.
        /// </summary>
        /// <typeparam name="T">Generic type</typeparam>
        /// <param name="obj">Object to update</param>
        /// <param name="references">If true, will also save references on the object</param>
        public int Update<T>(T obj, bool references = false)
        {
            return this.dbConn.Update(obj);
        }

        /// <summary>
        /// Updates the specified list of rows.
        /// </summary>
        /// <typeparam name="T">Generic type</typeparam>
        /// <param name="objs">List of objects to update</param>
        /// <param name="references">If true, will also save references on the object</param>
        public int Update<T>(IEnumerable<T> objs, bool references = false)
        {
            return this.dbConn.UpdateAll(objs);
        }

        /// <summary>
        /// Updates all only those objects in the database.
        /// </summary>
        /// <typeparam name="T">Generic type</typeparam>
        /// <param name="objs">List of objects to update</param>
        /// <param name="references">If true, will also save references on the object</param>
        public int UpdateAll<T>(IEnumerable<T> objs, bool references = false)
        {
            return this.dbConn.UpdateAll(objs);
        }

        #endregion

        #region Delete Methods

        /// <summary>
        /// Deletes a specified object from database
        /// </summary>
        /// <typeparam name="T">Type of object</typeparam>
        /// <param name="obj">Object to delete</param>
        /// <param name="references">True for deep delete</param>
        public int Delete<T>(T obj, bool references = false)
        {
            return this.dbConn.Delete(obj);
        }

        /// <summary>
        /// Deletes a series of objects of same type from database
        /// </summary>
        /// <typeparam name="T">Type of object</typeparam>
        /// <param name="objs">Object to delete</param>
        /// <param name="references">True for deep delete</param>
        public int DeleteAll<T>(IEnumerable<T> objs, bool references = false)
        {
            int deleted = 0;
            foreach (var obj in objs )
            {
                deleted += this.dbConn.Delete(obj);
            }
            return deleted;
        }

        public int Delete<T>(string sqlFormat, params object[] filterParams) 
        {
            return Delete(typeof(T), sqlFormat, filterParams);
        }

        public int Delete(Type fromTypetable, string sqlFormat, params object[] filterParams)
        {
            string deleteFormat = string.Format("DELETE FROM {0}", this.dbConn.GetMapping(fromTypetable).TableName);
            if (!string.IsNullOrEmpty(sqlFormat))
            {
                deleteFormat += string.Format(" WHERE {0}", sqlFormat);
            }
            try
            {
                return this.dbConn.Execute(string.Format(deleteFormat, ParameterPlaceholders(filterParams)), filterParams);
            }
            catch (Exception) 
            {
                throw;
            }

            return 0;
        }

        public int DeleteAll<T>()
        {
            return DeleteAll(typeof(T));
        }

        public int DeleteAll(Type fromTypetable) 
        {
            var deleteFormat = string.Format("DELETE FROM {0}", this.dbConn.GetMapping(fromTypetable).TableName);
            return this.dbConn.Execute(deleteFormat);
        }

        #endregion

        #region Select Methods

        public List<T> Select<T>()
        {
            return this.GetTableQuery<T>().ToList();
        }

        public List<T> Select<T>(Expression<Func<T, bool>> predicate)
        {
            return this.GetTableQuery<T>().Where(predicate).ToList();
        }

        public List<T> Select<T>(string sqlFormat, params object[] filterParams) 
        {
            return this.Select<T>(typeof(T), sqlFormat, filterParams);
        }

        public List<T> Select<T>(Type fromTypeTable, string sqlFormat, params object[] filterParams)
        {
            string selectFormat = string.Format("SELECT * FROM {0}", this.dbConn.GetMapping(fromTypeTable).TableName);
            if (!string.IsNullOrEmpty(sqlFormat)) 
            {
                selectFormat += string.Format(" WHERE {0}", sqlFormat);
            }
            string sql = string.Format(selectFormat, ParameterPlaceholders(filterParams));
            var cmd = this.dbConn.CreateCommand(sql, filterParams);
            return cmd.ExecuteQuery<T>();
        }

        // each {n} of a filter format becomes the numbered parameter ?(n+1), bound to filterParams[n]
        private static object[] ParameterPlaceholders(object[] filterParams)
        {
            return filterParams.Select((value, index) => (object)("?" + (index + 1))).ToArray();
        }

        public List<T> SelectRange<T>(int offset, int count, string where = null, string orderby = null)
        {
            string selectFormat = string.Format("SELECT * FROM {0} {1} {2} LIMIT {3} OFFSET {4}",
                typeof(T).Name,
                string.IsNullOrWhiteSpace(where) ? "" : "WHERE " + where,
                string.IsNullOrWhiteSpace(orderby) ? "" : "ORDER BY " + orderby,
                count, offset);
            var cmd = this.dbConn.CreateCommand(selectFormat);
            return cmd.ExecuteQuery<T>();

        }

        private TableQuery<T> GetTableQuery<T>()
        {
            return new TableQuery<T>(this.dbConn);
        }

        public List<T> List<T>(string sqlFormat, params object[] filterParams)
        {
            var cmd = this.dbConn.CreateCommand(sqlFormat, filterParams);
            return cmd.ExecuteQuery<T>();
        }

        #endregion

        #region Scalar Methods
        /// <summary>
        /// Executes a command that returns a single record withe single value.
        /// </summary>
        /// <typeparam name="T">Type of the single, scalar return value.</typeparam>
        /// <param name="sqlFormat">Sql string.</param>
        /// <param name="filterParams">Sql filter parameters</param>
        /// <returns>T</returns>
        public T Scalar<T>(string sqlFormat, params object[] filterParams)
        {
            var cmd = this.dbConn.CreateCommand(sqlFormat, filterParams);
            return cmd.ExecuteScalar<T>();
        }
        #endregion

        #region Schema

        public bool CreateTable<T>()
        {
            this.dbConn.CreateTable<T>(CreateFlags.ImplicitPK | CreateFlags.ImplicitIndex | CreateFlags.AutoIncPK);
            return true;
        }

        public bool CreateTable<T>(string tableName)
        {
            this.dbConn.CreateTable(typeof(T), CreateFlags.ImplicitPK | CreateFlags.ImplicitIndex | CreateFlags.AutoIncPK, tableName);
            return true;
        }

        public bool CreateTableIfNotExists<T>()
        {
            var tableName = typeof(T).Name;
            if (!TableExists(tableName))
                this.CreateTable<T>();

            return true;
        }


        public void DropTable<T>()
        {
            this.dbConn.DropTable<T>();
        }

        public void DropTable(string tableName)
        {
            var sql = string.Format("drop table if exists \"{0}\"", tableName);
            this.dbConn.Execute(sql);
        }

        public bool TableExists(string tableName)
        {
            return IDbConnectionExtensions.TableExists(this.dbConn, tableName);
        }

        public bool TableExists<T>()
        {
            var tableName = this.dbConn.GetMapping(typeof(T)).TableName;
            return TableExists(tableName);
        }

        public void AlterTable<T>(IDbManager dbManager)
        {
            IDbConnectionExtensions.AlterTable<T>(this.dbConn, dbManager.ProviderName);
        }

        #endregion

        #region Other

        public IVelsavelDbTransaction BeginTransaction()
        {
            lock (dbConn)
            {
                return new SQLiteVelsavelDbTransaction(this, dbConn);
            }
        }

        /// <summary>
        /// Executes the given SQL.
        /// </summary>
        /// <param name="sql">The SQL to execute</param>
        /// <returns>Count of records affected</returns>
        public int ExecuteSql(string sql)
        {
            var cmd = this.dbConn.CreateCommand(sql);
            return cmd.ExecuteNonQuery();
        }

        public int GetLastInsertId()
        {
            var cmd = this.dbConn.CreateCommand("select last_insert_rowid()");
            return cmd.ExecuteScalar<int>();
        }

        public string GetTableName(Type t)
        {
            return t.Name;
        }

        public ORMType GetDbType()
        {
            return ORMType.SQLite;
        }

        public void SetCommandTimeout(int? commandTimeout)
        {
        }



        #endregion

        public void Dispose()
        {
            dbConn.Dispose();
        }

        /// <summary>
        /// Attempts to find the "Id" property on the T object that is either int? or int
        /// </summary>
        /// <typeparam name="T">Type of object</typeparam>
        /// <returns>PropertyInfo of Id</returns>
        public static PropertyInfo FindIdProperty<T>()
        {
            PropertyInfo idProp = null;
            var Obj_Type = typeof(T);
            var props = Obj_Type.GetProperties();

            foreach (var prop in props)
            {
                if (prop.Name.ToLower() == "id") // we store the property we found called "id" here
                {
                    if (prop.PropertyType == typeof(int) || prop.PropertyType == typeof(int?))
                    {
                        idProp = prop; // we store the property we found called "id" here e.g. typeof(int?)
                        break; // we're on the hunt for "id"
                    }
                }
            }

            return idProp;
        }
    }
}
