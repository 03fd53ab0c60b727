/*
 * Merges the table lists of two ODBC connections, one of predefined tables and one of dynamically
 * created ones, into a single list cached once by the constructor. Each cached entry records which
 * connections know the table. Name lookups on that list pick the connection to query for a full
 * schema. Column schemas are not cached and are fetched from a connection on each request.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Linq;
using Fenbeno.Connectors.Base;

namespace Fenbeno.Connectors.SelriTo
{

    class MetadataHelper
    {
        private readonly OdbcConnection defSchemaConnection;
        private readonly OdbcConnection dynamicSchemaConnection;

        public MetadataHelper(OdbcConnection dynamicConnection, OdbcConnection defConnection)
        {
            defSchemaConnection = defConnection;
            dynamicSchemaConnection = dynamicConnection;

            tablesList = new List<DbTable>();
            
            PrepareTablesList();
        }

        /// <summary>
        /// Returns list of TableSchema objects for all tables in data source.
        /// </summary>
        public List<TableSchema> GetAllTablesSchema()
        {
            // Returns the cached entries, which come from the table listing only, so their Columns
            // are not filled in here; GetTableSchema supplies columns.
            return tablesList.Select(t => t.TableSchema).ToList();
        }

        /// <summary>
        /// Returns new instance of TableSchema for a table with specified name.
        /// </summary>
        public TableSchema GetTableSchema(string tableName)
        {
            // A table known to both connections is read from the predefined one; an unknown name
            // throws through GetTable.
            return GetTable(tableName).IsPredefined
                ? defSchemaConnection.GetTableSchema(tableName)
                : dynamicSchemaConnection.GetTableSchema(tableName);
        }

        public bool IsDynamicTable(string tableName)
        {
            return GetTable(tableName).IsDynamic;
        }

        public IList<ColumnSchema> DynamicAndPredefinedColumnSchemaIntersection(string tableName, IList<ColumnSchema> colSchema)
        {
            var realSchema = dynamicSchemaConnection.GetTableSchema(tableName);
            var order = 0;
            // Keeps the given columns whose names, compared case-sensitively, also exist in the
            // table on the dynamic connection, and renumbers ColumnOrder from zero in input order.
            // For example, input A, B, C with B absent yields A=0, C=1. ToList runs the query
            // once, so the shared counter advances in a single pass.
            return colSchema.Where(col => realSchema.Columns.Any(realCol => realCol.ColumnName.Equals(col.ColumnName))).Select(c =>
                new ColumnSchema
                {
                    ColumnName = c.ColumnName,
                    ColumnOrder = order++,
                    DbType = c.DbType,
                    Precision = c.Precision,
                    Scale = c.Scale,
                    Size = c.Size
                }
            ).ToList();
        }

        private DbTable GetTable(string tableName)
        {
            // Matches on table name alone, case-sensitively; when several schemas hold the same
            // name, the first entry in the sorted list wins.
            var ts = tablesList.FirstOrDefault(t => t.TableSchema.TableName.Equals(tableName));
            if (ts == null)
            {
                throw new Exception(string.Format("Unknown table \"{0}\"", tableName));
            }
            return ts;
        }

        private class DbTable
        {
            public TableSchema TableSchema;
            public bool IsDynamic;
            public bool IsPredefined;
        }
        IList<DbTable> tablesList;
        /// <summary>
        /// Predefined tables go in first, so a dynamic table with the same schema and table name
        /// only sets IsDynamic on the existing entry instead of adding a duplicate; such a table
        /// ends with both flags true.
        /// </summary>
        private void PrepareTablesList()
        {
            foreach (var table in defSchemaConnection.GetAllTablesSchema())
            {
                tablesList.Add(new DbTable { TableSchema = table, IsPredefined = true, IsDynamic = false });
            }

            foreach (var table in dynamicSchemaConnection.GetAllTablesSchema())
            {
                var existing = tablesList.FirstOrDefault(t => t.TableSchema.SchemaName.Equals(table.SchemaName) && t.TableSchema.TableName.Equals(table.TableName));
                if (existing == null)
                {
                    tablesList.Add(new DbTable { TableSchema = table, IsPredefined = false, IsDynamic = true });
                }
                else
                {
                    existing.IsDynamic = true;
                }
            }

            // OrderBy is stable, so among equal names the predefined entries stay ahead.
            tablesList = tablesList.OrderBy(t => t.TableSchema.TableName).ToList();
        }
    }
}
