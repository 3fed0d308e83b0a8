/*
 * Extension methods on IVelsavelDbConnection that read and write company mappings, which link a
 * company to a company, station, sensor or network row, plus lookups of the sensors linked to a
 * user or company. The typed overloads turn an entity into its Id and table name, then call the
 * overloads that take an item Id and a type string. Those overloads build SQL text by formatting
 * values into string literals, with quotes doubled by EscapeSqlLiteral. Company-to-company rows
 * store their two ids swapped, and the listing, saving and deleting code all follow that rule.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Velsavel.Data.Types;

namespace Velsavel.Data
{
    public static class VelsavelIDbConnectionMappingExtensions
    {
        public static List<SensorProfile> GetUserMappedSensors(this IVelsavelDbConnection Db, UserProfile profile)
        {
            return Db.GetUserMappedSensors(profile.Id);
        }

        /// <summary>
        /// Runs one Select for the user's maps, then one Select per map. The result follows map
        /// order, so duplicate maps give duplicate sensors.
        /// </summary>
        public static List<SensorProfile> GetUserMappedSensors(this IVelsavelDbConnection Db, int profileId)
        {
            var sensors = new List<SensorProfile>();
            var userToSensorMaps = Db.Select<UserToSensor>(q => q.UserProfileId == profileId);
            foreach (UserToSensor map in userToSensorMaps)
            {
                sensors.AddRange(Db.Select<SensorProfile>(q => q.Id == map.SensorProfileId));
            }
            return sensors;
        }

        /// <summary>
        /// Matches on the sensor's own CompanyId column, not on CompanyMapping rows.
        /// </summary>
        public static List<SensorProfile> GetCompanyMappedSensors(this IVelsavelDbConnection Db, CompanyProfile profile)
        {
            var sensorList = new List<SensorProfile>();
            sensorList.AddRange(Db.Select<SensorProfile>(q => q.CompanyId == profile.Id));
            return sensorList;
        }

        public static string GetMappingKey<T>(
            this IVelsavelDbConnection Db, T item, int companyId)
            where T : ManagementTableBase
        {
            // Combines the table name resolved for T with the item and company ids.
            return CompanyMapping.GetMappingKey(Db.GetTableName(typeof(T)), item.Id, companyId);
        }

        /// <summary>
        /// Holds the only table names that ListCompanyMappings accepts and the tables it joins
        /// against.
        /// </summary>
        public static IEnumerable<String> GetSupportedMappedTables(this IVelsavelDbConnection Db)
        {
            return new String[] { 
                "CompanyProfile", "StationProfile", "SensorProfile", "NetworkProfile"
            };
        }

        public static List<CompanyMappingExtended> ListCompanyMappings(this IVelsavelDbConnection Db,
            CompanyProfile company, string name = null, IEnumerable<string> mappedTables = null)
        {
            return Db.ListCompanyMappings((int?)company.Id, name, mappedTables);
        }

        /// <summary>
        /// Builds one SELECT per requested table and joins them with UNION, which also drops rows
        /// that are exact duplicates across the parts. A null companyId lists mappings for every
        /// company.
        /// </summary>
        public static List<CompanyMappingExtended> ListCompanyMappings(this IVelsavelDbConnection Db,
            int? companyId = null, string name = null, IEnumerable<string> mappedTables = null)
        {
            var supportedTables = Db.GetSupportedMappedTables().ToList();
            if (mappedTables == null)
            {
                mappedTables = supportedTables;
            }

            var sql = "";

            foreach (var t in mappedTables)
            {
                // The check runs before the name is formatted into the SQL as a table identifier.
                if (!supportedTables.Contains(t))
                {
                    throw new ArgumentException("Unsupported mapped table: " + t, "mappedTables");
                }
                // Company-to-company rows are stored swapped: SaveMapping(company 5, 9,
                // "CompanyProfile") writes CompanyId=9, ItemId=5. So this branch joins the name on
                // CompanyId and filters on ItemId=5, which returns company 9's name for company 5.
                if (t == "CompanyProfile")
                {
                    if (sql.Length > 0)
                    {
                        sql += "\r\nUNION\r\n";
                    }
                    sql +=
                        string.Format(
                            "SELECT CompanyMapping.CompanyId, ItemId, Permissions, TableName, Tag, {0}.Name AS Name FROM CompanyMapping\r\n LEFT JOIN {0} ON {0}.Id=CompanyMapping.CompanyId WHERE TableName='{0}'",
                            t);
                    if (companyId.HasValue)
                    {
                        // The name filter is appended only in the other branch.
                        sql += string.Format(" AND CompanyMapping.ItemId={0}", (int)companyId.Value);
                    }
                }
                else
                {
                    if (sql.Length > 0)
                    {
                        sql += "\r\nUNION\r\n";
                    }
                    sql +=
                        string.Format(
                            "SELECT CompanyMapping.CompanyId, ItemId, Permissions, TableName, Tag, {0}.Name AS Name FROM CompanyMapping\r\n LEFT JOIN {0} ON {0}.Id=CompanyMapping.ItemId WHERE TableName='{0}'",
                            t);
                    if (companyId.HasValue)
                    {
                        sql += string.Format(" AND CompanyMapping.CompanyId={0}", (int)companyId.Value);
                    }
                    // Wraps the name in % wildcards, so the match is a substring match. Quotes are
                    // doubled, but % and _ typed by the caller still act as wildcards.
                    if (!String.IsNullOrEmpty(name))
                    {
                        sql += string.Format(" AND Name LIKE '%{0}%'", EscapeSqlLiteral(name));
                    }
                }
            }

            return Db.List<CompanyMappingExtended>(sql);
        }

        /// <summary>
        /// itemToMap is used only for its type T. T has no constraint here.
        /// </summary>
        public static List<CompanyMappingExtended> ListMappings<T>(this IVelsavelDbConnection Db, int itemId, T itemToMap)
        {
            return Db.ListMappings(itemId, Db.GetTableName(typeof(T)));
        }

        public static List<CompanyMappingExtended> ListMappings<T>(this IVelsavelDbConnection Db, T itemToMap)
            where T : ManagementTableBase
        {
            return Db.ListMappings(itemToMap.Id, Db.GetTableName(typeof(T)));
        }

        public static List<CompanyMappingExtended> ListMappings(this IVelsavelDbConnection Db,
            int itemId, string itemType)
        {
            // The inner join on CompanyProfile leaves out mappings whose CompanyId has no matching
            // profile row.
            var sql = "SELECT CompanyMapping.CompanyId, ItemId, Permissions, TableName, Tag, CompanyProfile.Name AS Name FROM CompanyMapping\r\n JOIN CompanyProfile ON CompanyProfile.Id=CompanyMapping.CompanyId WHERE TableName='{0}' AND ItemId={1};";
            var formattedSql = string.Format(sql, EscapeSqlLiteral(itemType), itemId);
            return Db.List<CompanyMappingExtended>(formattedSql);
        }

        public static void SaveMapping<T>(this IVelsavelDbConnection Db,
            CompanyProfile company, T itemToMap, CompanyMappingPermission permission = CompanyMappingPermission.Read,
            string tag = "")
            where T : ManagementTableBase
        {
            Db.SaveMapping(company, itemToMap.Id, Db.GetTableName(typeof(T)), permission, tag);
        }

        /// <summary>
        /// Defaults give read permission and an empty tag.
        /// </summary>
        public static void SaveMapping(this IVelsavelDbConnection Db, CompanyProfile company, int itemId, string itemType, CompanyMappingPermission permission = CompanyMappingPermission.Read, string tag = "")
        {
            CompanyMapping mapping;
            // Swaps the ids for company-to-company links, to match the layout ListCompanyMappings
            // reads.
            if (itemType == "CompanyProfile")
            {
                mapping = new CompanyMapping
                    {
                        CompanyId = itemId,
                        ItemId = company.Id,
                        TableName = itemType,
                        Permissions = (int)permission,
                        Tag = tag
                    };
            }
            else
            {
                mapping = new CompanyMapping
                {
                    CompanyId = company.Id,
                    ItemId = itemId,
                    TableName = itemType,
                    Permissions = (int)permission,
                    Tag = tag
                };
            }
            // Deletes any row with the same Id before inserting, so saving the same link again
            // replaces its permissions and tag instead of adding a row. The values are inserted by
            // column position, with no column list.
            var sql = "DELETE FROM CompanyMapping WHERE Id='{0}'; INSERT INTO CompanyMapping VALUES ('{0}', {1}, {2}, {3}, '{4}', '{5}')";
            var formattedSql = string.Format(sql, EscapeSqlLiteral(Convert.ToString(mapping.Id)), mapping.CompanyId, mapping.ItemId, mapping.Permissions, EscapeSqlLiteral(mapping.TableName), EscapeSqlLiteral(mapping.Tag));

            Db.ExecuteSql(formattedSql);
        }

        public static void DeleteMapping<T>(this IVelsavelDbConnection Db,
            CompanyProfile company, T itemToMap)
            where T : ManagementTableBase
        {
            Db.DeleteMapping(company, itemToMap.Id, Db.GetTableName(typeof(T)));
        }

        public static void DeleteMapping(this IVelsavelDbConnection Db,
            CompanyProfile company, int itemId, string itemType)
        {
            // Built with the same id swap as SaveMapping, only to get the Id that SaveMapping
            // would have written. Permissions and Tag stay unset.
            var mapping = new CompanyMapping
            {
                CompanyId = itemType == "CompanyProfile" ? itemId : company.Id,
                ItemId = itemType == "CompanyProfile" ? company.Id : itemId,
                TableName = itemType
            };
            var sql = "DELETE FROM CompanyMapping WHERE Id='{0}';";
            var formattedSql = string.Format(sql, EscapeSqlLiteral(Convert.ToString(mapping.Id)));

            Db.ExecuteSql(formattedSql);
        }

        public static void DeleteMappings(this IVelsavelDbConnection Db,
            CompanyProfile company, string itemType)
        {
            // Matches on CompanyId only. For CompanyProfile rows this removes the links where this
            // company is the mapped side, that is, where it is stored as CompanyId.
            var sql = "DELETE FROM CompanyMapping WHERE CompanyId='{0}' AND TableName='{1}';";
            var formattedSql = string.Format(sql, company.Id, EscapeSqlLiteral(itemType));

            Db.ExecuteSql(formattedSql);
        }

        public static void DeleteMappings(this IVelsavelDbConnection Db,
            CompanyProfile company)
        {
            // Removes every row whose CompanyId is this company, across all tables.
            var sql = "DELETE FROM CompanyMapping WHERE CompanyId='{0}';";
            var formattedSql = string.Format(sql, company.Id);

            Db.ExecuteSql(formattedSql);
        }

        /// <summary>
        /// Doubles single quotes so that the value can sit inside a quoted SQL literal. Null gives
        /// null, and string.Format then writes it as empty text.
        /// </summary>
        private static string EscapeSqlLiteral(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }
    }
}
