/*
 * Creates and migrates SQLite tables from mapped types. AlterTable checks whether a table named
 * after the type has any columns. If it has none, the table is created. Otherwise MigrateTable
 * compares the mapping's columns with the existing ones and adds each missing column with ALTER
 * TABLE; if a missing column is a primary key, it drops and recreates the table instead.
 * CreateTable builds its own CREATE TABLE text from the connection's mapping.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SQLite;

namespace Velsavel.Data.SQLiteNet
{
    public static class IDbConnectionExtensions
    {
        /// <summary>
        /// Returns the table's column names in the order the table info lists them, so a table with
        /// no columns gives an empty list.
        /// </summary>
        private static List<string> GetColumnNames(SQLiteConnection db, string tableName, string providerName)
        {
            List<string> columnNames = new List<string>();

            var cmd = db.CreateCommand(getCommandText(tableName, providerName));

            var tableColumnInfos = db.GetTableInfo(tableName);
            for (var i = 0; i < tableColumnInfos.Count; i++)
            {
                columnNames.Add(tableColumnInfos[i].Name);
            }

            return columnNames;
        }

        /// <summary>
        /// Picks a one-row query by a case-insensitive substring test on the provider name. Names
        /// containing sqlite or postgre get the LIMIT 1 form, and any other name gets the TOP 1
        /// form.
        /// </summary>
        private static string getCommandText(string tableName, string providerName)
        {
            var pName = providerName.ToLower();

            if (pName.Contains("sqlite"))
                return string.Format("select * from {0} limit 1", tableName);

            if (pName.Contains("postgre"))
                return string.Format("select * from {0} limit 1", tableName);

            return string.Format("select top 1 * from {0}", tableName);
        }

        /// <summary>
        /// Collects the public property names of the object's runtime type, whether or not they map
        /// to columns.
        /// </summary>
        private static List<string> GetColumnNames(object poco)
        {
            List<string> columnNames = new List<string>();
            var props = poco.GetType().GetProperties();

            foreach (var prop in props)
            {
                columnNames.Add(prop.Name);
            }

            return columnNames;
        }


        /// <summary>
        /// Creation passes the implicit key, implicit index and autoincrement flags, but the
        /// migration mapping is built with ImplicitIndex alone.
        /// </summary>
        public static void AlterTable<T>(this SQLiteConnection db, string providerName)
        {
            if (!TableExists(db, typeof(T).Name))
            {
                db.CreateTable<T>(CreateFlags.ImplicitPK | CreateFlags.ImplicitIndex | CreateFlags.AutoIncPK);
            }
            else
            {
                MigrateTable(db, new TableMapping(typeof(T), CreateFlags.ImplicitIndex));
            }
        }

        public static bool TableExists(this SQLiteConnection db, string tableName)
        {
            // A table counts as existing only if its table info reports at least one column.
            return db.GetTableInfo(tableName).Count > 0;
        }

        private static void MigrateTable(this SQLiteConnection db, TableMapping map)
        {

            var existingColumns = db.GetTableInfo(map.TableName);
            var toBeAdded = new List<SQLiteConnection.ColumnInfo>();

            var colsToBeAdded = new List<TableMapping.Column>();
            foreach (var p in map.Columns)
            {
                var found = false;
                foreach (var c in existingColumns)
                {
                    // Names match case-insensitively, so a property Name matches an existing
                    // column name.
                    found = (string.Compare(p.Name, c.Name, StringComparison.OrdinalIgnoreCase) == 0);
                    if (found)
                        break;
                }
                if (!found)
                {
                    colsToBeAdded.Add(p);
                }
                
            }

            // Adding a new index column to an existing table is not supported, so the table is dropped and created again
            var indexCol = colsToBeAdded.FirstOrDefault(q => q.IsPK);
            // Dropping the table discards all of its rows before it is created again from the
            // mapped type.
            if (indexCol != null)
            {
                var sqlIdxCol = string.Format("drop table if exists \"{0}\"", map.TableName);
                db.Execute(sqlIdxCol);
                db.CreateTable(map.MappedType, CreateFlags.ImplicitPK | CreateFlags.ImplicitIndex | CreateFlags.AutoIncPK);
            }
            else // adding non index cols only
                foreach (var p in colsToBeAdded)
                {
                    // Missing columns are added one statement at a time, using the connection's
                    // DateTime and TimeSpan ticks settings.
                    var ddl = string.Format("alter table \"{0}\" add column {1}", map.TableName, Orm.SqlDecl(p, db.StoreDateTimeAsTicks, db.StoreTimeSpanAsTicks));
                    db.Execute(ddl);
                }
            
        }

        public static int CreateTable<T>(this SQLiteConnection db, SQLite.CreateFlags createFlags = SQLite.CreateFlags.None)
        {
            return db.CreateTable(typeof(T), createFlags, null);
        }

        public static int CreateTable(this SQLiteConnection db, Type ty, CreateFlags createFlags, string tableName)
        {
            var map = db.GetMapping(ty, createFlags);

            var query = "CREATE TABLE IF NOT EXISTS \"" + (tableName ?? map.TableName) + "\"(\n";

            var decls = string.Empty;
            var declPK = string.Empty;

            foreach (var p in map.Columns)
            {
                var declWithoutNullable = Orm.SqlDecl(p, false, false);

                // For example, MaxStringLength 50 turns "varchar " into "varchar(50) " by
                // inserting before the trailing space; without a length, 8000 is used.
                if (declWithoutNullable.EndsWith("varchar "))
                {
                    declWithoutNullable = declWithoutNullable.Insert(declWithoutNullable.Length - 1, (p.MaxStringLength.HasValue ? string.Format("({0})", p.MaxStringLength.Value) : string.Format("({0})", 8000)));
                }

                // The autoincrement key is only declared when the flags equal AutoIncPK exactly,
                // so a combination such as ImplicitPK | AutoIncPK takes the else branch.
                if (p.Name == "Id" && createFlags == CreateFlags.AutoIncPK)
                {
                    declWithoutNullable += "PRIMARY KEY AUTOINCREMENT";
                    declWithoutNullable += ",\n";
                    declPK = declWithoutNullable;
                }
                else
                {
                    declWithoutNullable += p.IsNullable ? "NULL " : "NOT NULL ";
                    declWithoutNullable += ",\n";
                    decls += declWithoutNullable;
                }
            }

            // The key declaration is placed ahead of all other columns.
            decls = declPK + decls;
            // Trimming removes the last ",\n" separator, and every occurrence of the text datetime
            // in the declarations becomes varchar(8000).
            query += decls.TrimEnd(new char[] { ',', '\n' }).Replace("datetime", "varchar(8000)");
            query += "\n)";
            return db.Execute(query);
        }

        /// <summary>
        /// Builds the quoted column name and its type, then adds "not null" for non-nullable
        /// columns and a collate clause when a collation is set.
        /// </summary>
        public static string SqlDecl(SQLite.TableMapping.Column p, bool storeDateTimeAsTicks)
        {
            string decl = "\"" + p.Name + "\" " + Orm.SqlType(p, storeDateTimeAsTicks, false) + " ";
            if (!p.IsNullable)
            {
                decl += "not null ";
            }
            if (!String.IsNullOrEmpty(p.Collation))
                decl += "collate " + p.Collation + " ";
            return decl;
        }
    }
}
