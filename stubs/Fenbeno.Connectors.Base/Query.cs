// Stand-in for the analytics host SDK: a query on one table, its columns and an optional WHERE column.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Fenbeno.Connectors.Base
{
    public enum ComparisonOperator
    {
        Equal,
        Greater,
        GreaterOrEqual,
        Less,
        LessOrEqual
    }

    public class WhereColumn
    {
        public string ColumnName { get; set; }
        public ComparisonOperator Operator { get; set; }
        public long? ExpectedValueLong { get; set; }
        public decimal? ExpectedValueDecimal { get; set; }
        public string ExpectedValueString { get; set; }
        public DateTime? ExpectedValueTimeStamp { get; set; }
    }

    public class Query
    {
        public string Schema { get; set; }
        public string Table { get; set; }
        public IList<ColumnSchema> Columns { get; set; } = new List<ColumnSchema>();
        public WhereColumn WhereColumn { get; set; }

        public string GetDescription() =>
            $"Table = {Table}, Columns = {string.Join(",", Columns.Select(c => c.ColumnName))}" +
            (WhereColumn == null ? "" : $", Where {WhereColumn.ColumnName} {WhereColumn.Operator}");
    }
}
