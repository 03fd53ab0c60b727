// Stand-in for the analytics host SDK: a reader over a query's columns, either empty or filled by
// column name from an inner reader (a query column the inner reader lacks reads as DBNull).
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Fenbeno.Connectors.Base.Utils
{
    public class DataReaderWrapper : IDataReader
    {
        private readonly IDataReader inner;
        private readonly IList<ColumnSchema> columns;
        private readonly int[] ordinals;

        public DataReaderWrapper(IList<ColumnSchema> columns)
        {
            this.columns = columns;
        }

        public DataReaderWrapper(IDataReader inner, IList<ColumnSchema> columns, IList<ColumnSchema> resultColumns)
            : this(columns)
        {
            this.inner = inner;
            ordinals = columns.Select(c => resultColumns.Any(r => r.ColumnName == c.ColumnName) ? inner.GetOrdinal(c.ColumnName) : -1).ToArray();
        }

        public int FieldCount => columns.Count;
        public bool IsClosed => throw new NotSupportedException();
        public int Depth => throw new NotSupportedException();
        public int RecordsAffected => throw new NotSupportedException();
        public object this[int i] => throw new NotSupportedException();
        public object this[string name] => throw new NotSupportedException();

        public bool Read() => inner != null && inner.Read();
        public bool NextResult() => throw new NotSupportedException();
        public void Close() => throw new NotSupportedException();
        public void Dispose() => inner?.Dispose();

        public string GetName(int i) => columns[i].ColumnName;
        public int GetOrdinal(string name) => throw new NotSupportedException();
        public object GetValue(int i) => ordinals == null || ordinals[i] < 0 ? DBNull.Value : inner.GetValue(ordinals[i]);
        public bool IsDBNull(int i) => throw new NotSupportedException();
        public Type GetFieldType(int i) => throw new NotSupportedException();
        public string GetDataTypeName(int i) => throw new NotSupportedException();

        public int GetValues(object[] values)
        {
            var count = Math.Min(values.Length, FieldCount);
            for (var i = 0; i < count; i++)
            {
                values[i] = GetValue(i);
            }
            return count;
        }

        public DataTable GetSchemaTable() => throw new NotSupportedException();

        public bool GetBoolean(int i) => throw new NotSupportedException();
        public byte GetByte(int i) => throw new NotSupportedException();
        public char GetChar(int i) => throw new NotSupportedException();
        public DateTime GetDateTime(int i) => throw new NotSupportedException();
        public decimal GetDecimal(int i) => throw new NotSupportedException();
        public double GetDouble(int i) => throw new NotSupportedException();
        public float GetFloat(int i) => throw new NotSupportedException();
        public Guid GetGuid(int i) => throw new NotSupportedException();
        public short GetInt16(int i) => throw new NotSupportedException();
        public int GetInt32(int i) => throw new NotSupportedException();
        public long GetInt64(int i) => throw new NotSupportedException();
        public string GetString(int i) => throw new NotSupportedException();
        public long GetBytes(int i, long fieldOffset, byte[] buffer, int bufferoffset, int length) => throw new NotSupportedException();
        public long GetChars(int i, long fieldoffset, char[] buffer, int bufferoffset, int length) => throw new NotSupportedException();
        public IDataReader GetData(int i) => throw new NotSupportedException();
    }
}
