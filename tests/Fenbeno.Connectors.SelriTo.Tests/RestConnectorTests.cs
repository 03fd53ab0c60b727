/*
 * Exercises the connector as a host uses it: listing databases and tables, reading column schemas,
 * previewing rows, and running full queries read through Read and GetValues, including incremental
 * filtering with WhereColumn. Tables come both from the config's predefined tables and from stored
 * collections. A nested array appears as its own table named parent_field, whose schema is the
 * parent. Each test opens its own connector over the shared sample API and store.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Fenbeno.Connectors.Base;
using Xunit;

namespace Fenbeno.Connectors.SelriTo.Tests
{
    public class RestConnectorTests
    {
        /// <summary>
        /// Builds a query whose column order follows the arguments; "id" is typed Int and every
        /// other column VarChar, which the value comparisons below rely on.
        /// </summary>
        private static Query QueryOf(params string[] columns) =>
            new Query { Columns = columns.Select((c, i) => new ColumnSchema { ColumnName = c, ColumnOrder = i, DbType = c == "id" ? SqlDbType.Int : SqlDbType.VarChar }).ToList() };

        /// <summary>
        /// Drains the connector's current result, so it only makes sense after OpenQuery; each
        /// row's values come in the query's column order.
        /// </summary>
        private static List<object[]> ReadAll(RestConnector connector)
        {
            var rows = new List<object[]>();
            while (connector.Read())
            {
                rows.Add(connector.GetValues());
            }
            return rows;
        }

        [Fact]
        public void MetadataMergesPredefinedAndStoredTables()
        {
            using (var connector = TestEnvironment.OpenConnector())
            {
                Assert.Equal(new[] { "SampleApi" }, connector.GetDatabaseNames());
                // Maps each table name to its schema name so child tables can be checked against
                // their parents.
                var tables = connector.GetAllTablesSchema(null).ToDictionary(t => t.TableName, t => t.SchemaName);

                // Invoices is listed even though the adapter tests find no Invoices collection, so
                // predefined tables appear without stored data.
                Assert.Equal(new[] { "Invoices", "Members", "Orders", "Orders_items", "Products", "Users", "Users_roles" }, tables.Keys);
                Assert.Equal("Users", tables["Users_roles"]);
                Assert.Equal("Orders", tables["Orders_items"]);
            }
        }

        [Fact]
        public void TableSchemaGivesColumnTypesAndRefusesABlankName()
        {
            using (var connector = TestEnvironment.OpenConnector())
            {
                var users = connector.GetTableSchema(null, "Users", null, false).Columns;
                Assert.Equal(new[] { "id", "name", "email", "created", "city" }, users.Select(c => c.ColumnName));
                // created, at index 3, is reported as DateTime; in the child table role is VarChar
                // and level is Int.
                Assert.Equal(SqlDbType.DateTime, users[3].DbType);

                var roles = connector.GetTableSchema(null, "Users_roles", null, false).Columns.ToDictionary(c => c.ColumnName, c => c.DbType);
                Assert.Equal(SqlDbType.VarChar, roles["role"]);
                Assert.Equal(SqlDbType.Int, roles["level"]);

                // A whitespace-only name is refused as blank instead of being looked up.
                Assert.Throws<ArgumentException>(() => connector.GetTableSchema(null, " ", null, false));
            }
        }

        [Fact]
        public void PreviewGivesTheFirstRowsOrAnEmptyReaderForAPredefinedTable()
        {
            using (var connector = TestEnvironment.OpenConnector())
            {
                var query = QueryOf("name", "id", "nickname");
                query.Table = "Members";
                // Preview is capped at 2 rows; Members records have no nickname field, so that
                // cell reads as DBNull.Value.
                var reader = connector.GetPreviewData(query, 2);
                var rows = new List<object[]>();
                while (reader.Read())
                {
                    var values = new object[3];
                    reader.GetValues(values);
                    rows.Add(values);
                }
                Assert.Equal(new[] { "Ann Lee", "Bob Stone" }, rows.Select(r => r[0]));
                Assert.Equal(DBNull.Value, rows[0][2]);

                var invoices = QueryOf("invoice_id", "total");
                invoices.Table = "Invoices";
                // A predefined table without data still yields a reader that carries the query's
                // column names, but it has no rows.
                var empty = connector.GetPreviewData(invoices, 2);
                Assert.Equal(new[] { "invoice_id", "total" }, new[] { empty.GetName(0), empty.GetName(1) });
                Assert.False(empty.Read());

                // A null query is rejected; the exception type is not pinned down.
                Assert.ThrowsAny<Exception>(() => connector.GetPreviewData(null, 2));
            }
        }

        [Fact]
        public void QueryReturnsEveryRecordInTheQueryColumnOrder()
        {
            using (var connector = TestEnvironment.OpenConnector())
            {
                var query = QueryOf("name", "id", "nickname");
                query.Table = "Users";
                // OpenQuery takes the connection parameters again, with the same OAuth2 JSON as
                // the metadata connection.
                connector.OpenQuery(TestEnvironment.Parameters(TestEnvironment.OAuth2Parameters), query);

                var rows = ReadAll(connector);

                Assert.Equal(Enumerable.Range(1, 7), rows.Select(r => Convert.ToInt32(r[1])));
                // Through the connector an absent field reads as null, unlike the preview reader's
                // DBNull.Value, and id keeps the Int typing from QueryOf.
                Assert.Equal(new object[] { "Ann Lee", 1, null }, rows[0]);

                var items = QueryOf("sku", "qty");
                // A child table is addressed by its parent as Schema and parent_field as Table;
                // the five orders yield six item rows, and all five Orders records stay stored.
                items.Schema = "Orders";
                items.Table = "Orders_items";
                connector.OpenQuery(TestEnvironment.Parameters(TestEnvironment.OAuth2Parameters), items);
                Assert.Equal(new[] { "S1", "S2", "S3", "S4", "S2", "S1" }, ReadAll(connector).Select(r => r[0]));
                Assert.Equal(5, TestEnvironment.Store.Count("Orders"));
            }
        }

        [Fact]
        public void WhereColumnSendsTheIncrementalValueAndBadOnesAreRefused()
        {
            using (var connector = TestEnvironment.OpenConnector())
            {
                var parameters = TestEnvironment.Parameters(TestEnvironment.OAuth2Parameters);
                var query = QueryOf("id", "name");
                query.Table = "Users";
                // With id greater than 4, only ids 5, 6 and 7 come back out of the seven users.
                query.WhereColumn = new WhereColumn { ColumnName = "id", Operator = ComparisonOperator.Greater, ExpectedValueLong = 4 };
                connector.OpenQuery(parameters, query);
                Assert.Equal(new[] { 5, 6, 7 }, ReadAll(connector).Select(r => Convert.ToInt32(r[0])));

                // Switching the operator to Equal makes OpenQuery fail with the
                // unsupported-operator message.
                query.WhereColumn.Operator = ComparisonOperator.Equal;
                Assert.Contains("Unsupported accumulative operator", Assert.ThrowsAny<Exception>(() => connector.OpenQuery(parameters, query)).Message);

                // The filter column must be one of the query's columns; created is not among id
                // and name.
                query.WhereColumn = new WhereColumn { ColumnName = "created", Operator = ComparisonOperator.Greater };
                Assert.Contains("is not part of a query", Assert.ThrowsAny<Exception>(() => connector.OpenQuery(parameters, query)).Message);
            }

            // Sets the first configured table's incremental DateTimeFormat to UNIX and runs under
            // a non-UTC TZ with the time-zone cache cleared, so the DateTime filter is converted
            // with an offset in force; finally restores the previous zone for later tests.
            var unix = TestEnvironment.ConfigWith(json => json["Tables"][0]["AccumulativeSettings"]["DateTimeFormat"] = "UNIX");
            var zone = Environment.GetEnvironmentVariable("TZ");
            Environment.SetEnvironmentVariable("TZ", "Europe/Oslo");
            TimeZoneInfo.ClearCachedData();
            try
            {
                using (var connector = TestEnvironment.OpenConnector(TestEnvironment.OAuth2Parameters, unix))
                {
                    var query = QueryOf("id", "created");
                    query.Table = "Users";
                    query.Columns[1].DbType = SqlDbType.DateTime;
                    // The filter value is 4 seconds after the Unix epoch, and it selects the same
                    // ids 5, 6 and 7 as the integer filter of 4 above.
                    query.WhereColumn = new WhereColumn { ColumnName = "created", Operator = ComparisonOperator.Greater, ExpectedValueTimeStamp = new DateTime(1970, 1, 1, 0, 0, 4) };
                    connector.OpenQuery(TestEnvironment.Parameters(TestEnvironment.OAuth2Parameters), query);
                    Assert.Equal(new[] { 5, 6, 7 }, ReadAll(connector).Select(r => Convert.ToInt32(r[0])));
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("TZ", zone);
                TimeZoneInfo.ClearCachedData();
            }
        }

        [Fact]
        public void QueryOfAPredefinedOnlyTableGivesNoRows()
        {
            // Opened without a using block, so Close is called explicitly after reading.
            var connector = TestEnvironment.OpenConnector();
            var query = QueryOf("invoice_id", "total");
            query.Table = "Invoices";
            connector.OpenQuery(TestEnvironment.Parameters(TestEnvironment.OAuth2Parameters), query);

            // A query on a predefined table with no data opens normally, and its first Read
            // returns false.
            Assert.False(connector.Read());
            connector.Close();
        }
    }
}
