// Stand-in for the analytics host SDK: table and column descriptions handed to the host.
using System.Collections.Generic;
using System.Data;

namespace Fenbeno.Connectors.Base
{
    public class TableSchema
    {
        public string Catalog { get; set; }
        public string SchemaName { get; set; }
        public string TableName { get; set; }
        public string TableType { get; set; }
        public IList<ColumnSchema> Columns { get; set; } = new List<ColumnSchema>();
    }

    public class ColumnSchema
    {
        public string ColumnName { get; set; }
        public int ColumnOrder { get; set; }
        public SqlDbType DbType { get; set; }
        public int Precision { get; set; }
        public int Scale { get; set; }
        public int Size { get; set; }
    }
}
