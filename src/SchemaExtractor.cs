/*
 * Extension methods that read table and column metadata from an ODBC connection's schema
 * collections into TableSchema and ColumnSchema objects. GetAllTablesSchema lists the tables
 * sorted by name. When the part of a table name before its first underscore matches another table,
 * the first table is moved under that table's schema. GetTableSchema reruns that listing, finds
 * one table by name ignoring case, and attaches its columns in ordinal order.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Odbc;
using System.Linq;
using Fenbeno.Connectors.Base;

namespace Fenbeno.Connectors.SelriTo
{
    /// <summary>
    /// Extract table schemas from database connection.
    /// </summary>
    static class SchemaExtractor
    {
        /// <summary>
        /// Substitutes a default when the field holds DBNull, so the casts below do not fail on
        /// missing metadata.
        /// </summary>
        static object ValOrDefault(DataRow row, string colName, object value)
        {
            if (row.IsNull(colName))
            {
                return value;
            }
            return row[colName];
        }
        /// <summary>
        /// Returns list of TableSchema objects for all tables in data source.
        /// </summary>
        public static List<TableSchema> GetAllTablesSchema(this OdbcConnection connection)
        {
            var tables = connection.GetSchema("Tables").Rows.Cast<DataRow>().Select(row => new TableSchema
            {
                Catalog = (string)ValOrDefault(row, "table_cat", string.Empty),
                SchemaName = (string)ValOrDefault(row, "table_schem", string.Empty),
                TableName = (string)ValOrDefault(row, "table_name", string.Empty),
                TableType = (string)ValOrDefault(row, "table_type", string.Empty),
            })
               .OrderBy(ts => ts.TableName).ToList();
            int tablesCount = tables.Count;
            for (int i = 0; i < tablesCount; i++)
            {
                var childTable = tables[i];
                var indexOfUnderscore = childTable.TableName.IndexOf("_", StringComparison.Ordinal);
                // The underscore must come after the first character, so a name starting with "_"
                // keeps its schema. With tables "orders" (empty schema) and "Orders_Lines", the
                // child gets SchemaName "orders"; if "orders" had schema "sales", the child gets
                // "sales". A parent name contains no underscore, so parents are never rewritten
                // and loop order does not matter.
                if (indexOfUnderscore>0)
                {
                    var parentName = childTable.TableName.Substring(0, indexOfUnderscore);
                    var parentTable = tables.FirstOrDefault(t => t.TableName.Equals(parentName, StringComparison.OrdinalIgnoreCase));
                    if (parentTable != null)
                    {
                        childTable.SchemaName = string.IsNullOrWhiteSpace(parentTable.SchemaName)
                            ? parentTable.TableName
                            : parentTable.SchemaName;
                    }
                }
            }
            return tables;
        }

        public static TableSchema GetTableSchema(this OdbcConnection connection, string tableName)
        {
            if (string.IsNullOrWhiteSpace(tableName))
            {
                throw new ArgumentException(string.Format("'{0}' cannot be empty.", nameof(tableName)), nameof(tableName));
            }
            // Each call reads the whole Tables collection again; when no table matches, the method
            // returns null rather than throwing.
            var ts = GetAllTablesSchema(connection).FirstOrDefault(t => t.TableName.Equals(tableName, StringComparison.OrdinalIgnoreCase));

            if (ts == null) return null;

            // Filters columns by table name ignoring case; ordinal_position is one-based, so
            // subtracting one makes ColumnOrder zero-based, turning position 1 into 0.
            var cols = connection.GetSchema("Columns").Rows.Cast<DataRow>()
                .Where(row => tableName.Equals((string)row["table_name"], StringComparison.OrdinalIgnoreCase))
                .Select(row => new { row, ord = (((int)row["ordinal_position"]) - 1) })
                .OrderBy(c => c.ord)
                .Select(c => new ColumnSchema
                {
                    ColumnName = (string)c.row["column_name"],
                    ColumnOrder = c.ord,
                    DbType = DbTypeConvertions.ObdcToSqlDbType((OdbcSqlType)(short)c.row["data_type"]),
                    Size = Convert.ToInt32(ValOrDefault(c.row, "column_size", 0)),
                    Precision = Convert.ToInt32(ValOrDefault(c.row, "column_size", 0)),
                    Scale = Convert.ToInt32(ValOrDefault(c.row, "decimal_digits", 0))
                })
                .ToList();

            ts.Columns = cols;

            return ts;
        }
    }
}
