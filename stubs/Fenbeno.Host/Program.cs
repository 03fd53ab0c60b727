// Stands in for the analytics host: creates the connector as the host does and runs one job per command.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using Fenbeno.Connectors.Base;
using Fenbeno.Connectors.SelriTo;
using static Fenbeno.Connectors.Base.ComparisonOperator;

namespace Fenbeno.Host
{
    public static class Program
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        private static readonly string[] Ops = { ">", ">=", "=", "<", "<=" };
        private static readonly ComparisonOperator[] OpValues = { Greater, GreaterOrEqual, Equal, Less, LessOrEqual };

        public static int Main(string[] args)
        {
            try
            {
                OdbcMetaDataResolver.Register();
                var a = new List<string>(args);
                var config = Option(a, "--config");
                var json = Option(a, "--params");
                config = config == null ? null : Path.GetFullPath(config);
                Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
                var cp = new ConnectionParameters();
                if (json != null)
                {
                    cp.Parameters["ParametersJson"] = json;
                }
                var cmd = a.Count > 0 ? a[0] : null;
                var n = a.Count;
                if (!(n == 1 && (cmd == "databases" || cmd == "tables") || n == 2 && cmd == "schema"
                    || (n == 2 || n == 3) && cmd == "preview" || (n == 2 || n == 5) && cmd == "query"))
                {
                    throw Usage();
                }
                using (var c = new RestConnector(config))
                {
                    Run(c, cp, cmd, a);
                }
                return 0;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("error: " + e.GetBaseException().Message.Replace(Environment.NewLine, " "));
                Environment.Exit(1);
                return 1;
            }
        }

        private static Exception Usage() => new ArgumentException("usage: Fenbeno.Host [--config <file>] [--params <json>] "
            + "databases|tables|schema <table>|preview <table> [rows]|query <table> [<column> <op> <value>]");

        private static string Option(List<string> a, string name)
        {
            var i = a.IndexOf(name);
            if (i < 0)
            {
                return null;
            }
            if (i + 1 >= a.Count)
            {
                throw Usage();
            }
            var v = a[i + 1];
            a.RemoveRange(i, 2);
            return v;
        }

        private static void Print<T>(IEnumerable<T> values) =>
            Console.WriteLine(string.Join("\t", values.Select(v => Convert.ToString(v, Inv))));

        private static void Run(RestConnector c, ConnectionParameters cp, string cmd, List<string> a)
        {
            if (cmd == "databases")
            {
                c.GetDatabaseNames().ForEach(Console.WriteLine);
                return;
            }
            c.OpenMetadata(cp);
            if (cmd == "tables")
            {
                foreach (var t in c.GetAllTablesSchema(null))
                {
                    Console.WriteLine(string.IsNullOrWhiteSpace(t.SchemaName) ? t.TableName : t.SchemaName + "." + t.TableName);
                }
                return;
            }
            var cols = c.GetTableSchema(null, a[1], null, false).Columns;
            if (cmd == "schema")
            {
                foreach (var col in cols)
                {
                    Console.WriteLine(col.ColumnName + " " + col.DbType);
                }
                return;
            }
            var schema = c.GetAllTablesSchema(null).FirstOrDefault(t => t.TableName == a[1])?.SchemaName;
            var q = new Query { Schema = schema, Table = a[1], Columns = cols };
            var header = cols.Select(x => x.ColumnName);
            if (cmd == "preview")
            {
                using (var r = c.GetPreviewData(q, a.Count > 2 ? int.Parse(a[2], Inv) : 10))
                {
                    Print(header);
                    var v = new object[r.FieldCount];
                    while (r.Read())
                    {
                        r.GetValues(v);
                        Print(v);
                    }
                }
                return;
            }
            if (a.Count == 5)
            {
                var col = cols.FirstOrDefault(x => string.Equals(x.ColumnName, a[2], StringComparison.OrdinalIgnoreCase))
                    ?? throw new ArgumentException($"Unknown column '{a[2]}'.");
                var op = Array.IndexOf(Ops, a[3]);
                var w = new WhereColumn { ColumnName = col.ColumnName, Operator = op < 0 ? throw Usage() : OpValues[op] };
                switch (DbTypeConvertions.Normalize(col.DbType))
                {
                    case SqlDbType.BigInt:
                    case SqlDbType.Int:
                    case SqlDbType.SmallInt:
                    case SqlDbType.TinyInt:
                        w.ExpectedValueLong = long.Parse(a[4], Inv);
                        break;
                    case SqlDbType.Decimal:
                        w.ExpectedValueDecimal = decimal.Parse(a[4], Inv);
                        break;
                    case SqlDbType.Timestamp:
                        w.ExpectedValueTimeStamp = DateTime.Parse(a[4], Inv);
                        break;
                    default:
                        w.ExpectedValueString = a[4];
                        break;
                }
                q.WhereColumn = w;
            }
            c.OpenQuery(cp, q);
            Print(header);
            while (c.Read())
            {
                Print(c.GetValues());
            }
        }
    }
}
