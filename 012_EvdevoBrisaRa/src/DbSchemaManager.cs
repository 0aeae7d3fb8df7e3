/*
 * Compares table definitions with the schema a connection reports, yields DbOperation objects that
 * would bring the database in line, and renders column definitions as SQL from the provider's
 * DataTypes metadata. The Tables, Columns and DataTypes schema tables are each fetched on first
 * use and then cached for the life of the instance. Changes made by performing the operations are
 * therefore not seen through the same instance; a new manager is needed to read the changed
 * schema. Each operation object receives this manager as its first constructor argument.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using System.Collections.Generic;

namespace Evdevo.BrisaRa
{
    public class DbSchemaManager
    {
        DbConnection connection;
        /// <summary>
        /// Cached GetSchema results, each null until first read.
        /// </summary>
        DataTable tableSchema;
        DataTable columnSchema;
        DataTable dataTypesSchema;

        public DbSchemaManager(DbConnection connection)
        {
            this.connection = Extensions.AssertArgumentNonNull(connection);
        }

        public DataTable TableSchema
        {
            get { return GetSchema(ref tableSchema, "Tables"); }
        }

        public DataTable ColumnSchema
        {
            get { return GetSchema(ref columnSchema, "Columns"); }
        }

        public DataTable DataTypesSchema
        {
            get { return GetSchema(ref dataTypesSchema, "DataTypes"); }
        }

        /// <summary>
        /// Through ref, this fills the given cache slot on the first call and returns the cached
        /// table after that.
        /// </summary>
        DataTable GetSchema(ref DataTable location, string name)
        {
            if (location == null)
                location = connection.GetSchema(name);
            return location;
        }

        /// <summary>
        /// Lazily yields column adds and drops for existing tables and creates for missing ones,
        /// then drops every stored table, views and system tables aside, that was not declared and
        /// already present. Names match ignoring case, as the schema filters do.
        /// </summary>
        public IEnumerable<DbOperation> GetSchemaOperations(IEnumerable<TableDefinition> tableDefinitions)
        {
            HashSet<String> explicitlyManagedTableNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (TableDefinition tableDefinition in tableDefinitions)
            {
                DataRow tableRow = TableSchema.Select("TABLE_NAME = '" + tableDefinition.TableName + "'").FirstOrDefault();
                if (tableRow != null)
                {
                    HashSet<String> currentColumnNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (ColumnDefinition columnDefinition in tableDefinition.ColumnDefinitions)
                    {
                        DataRow existingDefinition = ColumnSchema.Select("TABLE_NAME = '" + tableDefinition.TableName + "' AND COLUMN_NAME = '" + columnDefinition.ColumnName + "'").FirstOrDefault();
                        if (existingDefinition == null)
                            yield return new DbColumnAdd(this, tableDefinition.TableName, columnDefinition);
                        // Declared names are recorded whether or not they already existed, so the
                        // drop pass below keeps them.
                        currentColumnNames.Add(columnDefinition.ColumnName);
                    }

                    // Any stored column of this table that is not declared yields a drop,
                    // including columns added outside the definitions.
                    foreach (DataRow columnRow in ColumnSchema.Rows)
                        if (string.Equals((string)columnRow["TABLE_NAME"], tableDefinition.TableName, StringComparison.OrdinalIgnoreCase))
                        {
                            string name = (string)columnRow["COLUMN_NAME"];
                            if (!currentColumnNames.Contains(name))
                                yield return new DbColumnDrop(this, tableDefinition.TableName, name);
                        }
                    // Only tables that already existed are recorded. A table created above is
                    // absent from the cached TableSchema, so the drop pass never meets it.
                    explicitlyManagedTableNames.Add(tableDefinition.TableName);
                }
                else
                    yield return new DbTableCreate(this, tableDefinition.TableName, tableDefinition.ColumnDefinitions, tableDefinition.PrimaryKeyColumnNames, tableDefinition.ForeignKeyDefinitions);
            }

            // Every stored table not declared is dropped, including tables this code never
            // created; views (SQL Server's VIEW) and system tables (SQLite's SYSTEM_TABLE) are kept.
            foreach (DataRow tableRow in TableSchema.Rows)
            {
                string name = (string)tableRow["TABLE_NAME"];
                // TABLE_TYPE is read only if the provider's Tables schema has that column;
                // otherwise it is null, and no table is spared as a view or system table.
                object tableType = TableSchema.Columns.Contains("TABLE_TYPE") ? tableRow["TABLE_TYPE"] : null;
                if (!explicitlyManagedTableNames.Contains(name) && !"VIEW".Equals(tableType) && !"SYSTEM_TABLE".Equals(tableType))
                    yield return new DbTableDrop(this, name);
            }
        }

        public string GetColumnDefinitionSql(ColumnDefinition columnDefinition)
        {
            // Picks a provider type row whose DataType matches the column's database type and
            // whose IsBestMatch is set, preferring nvarchar or varbinary when several rows
            // qualify; First throws if no row qualifies. Example: a non-nullable String column
            // Name on SQL Server can render as "Name nvarchar(MAX) NOT NULL".
            DataRow schemaDataTypeRow = DataTypesSchema.Select("DataType = '" + columnDefinition.GetDbDataType().FullName + "' AND IsBestMatch = 1").OrderByDescending(r => GetRealBestMatchSortWeight(r)).First();

            StringBuilder builder = new StringBuilder();
            builder.Append(columnDefinition.ColumnName);
            builder.Append(" ");
            builder.Append(schemaDataTypeRow["TypeName"]);
            // Variable-length types need a size: MAX where supported, otherwise 1000000.
            if (!(bool)schemaDataTypeRow["IsFixedLength"])
                builder.AppendFormat("({0})", connection.IsMaxSpecifierSupported() ? "MAX" : "1000000");
            if (!columnDefinition.IsNullable)
                builder.Append(" NOT");
            builder.Append(" NULL");
            return builder.ToString();
        }

        /// <summary>
        /// Gives nvarchar and varbinary weight 1 and other types 0, so the descending sort puts
        /// them first. OrderByDescending is stable, so ties keep their schema order.
        /// </summary>
        private int GetRealBestMatchSortWeight(DataRow schemaDataTypeRow)
        {
            switch (((string)schemaDataTypeRow["TypeName"]).ToLower())
            {
                case "nvarchar":
                case "varbinary":
                    return 1;
            }
            return 0;
        }
    }
}
