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
        public bool IsClosed => inner?.IsClosed ?? true;
        public int Depth => 0;
        public int RecordsAffected => -1;
        public object this[int i] => GetValue(i);
        public object this[string name] => GetValue(GetOrdinal(name));

        public bool Read() => inner != null && inner.Read();
        public bool NextResult() => false;
        public void Close() => inner?.Close();
        public void Dispose() => inner?.Dispose();

        public string GetName(int i) => columns[i].ColumnName;
        public int GetOrdinal(string name) => columns.ToList().FindIndex(c => c.ColumnName == name);
        public object GetValue(int i) => ordinals == null || ordinals[i] < 0 ? DBNull.Value : inner.GetValue(ordinals[i]);
        public bool IsDBNull(int i) => GetValue(i) is DBNull;
        public Type GetFieldType(int i) => ordinals == null || ordinals[i] < 0 ? typeof(object) : inner.GetFieldType(ordinals[i]);
        public string GetDataTypeName(int i) => GetFieldType(i).Name;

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

        public bool GetBoolean(int i) => Convert.ToBoolean(GetValue(i));
        public byte GetByte(int i) => Convert.ToByte(GetValue(i));
        public char GetChar(int i) => Convert.ToChar(GetValue(i));
        public DateTime GetDateTime(int i) => Convert.ToDateTime(GetValue(i));
        public decimal GetDecimal(int i) => Convert.ToDecimal(GetValue(i));
        public double GetDouble(int i) => Convert.ToDouble(GetValue(i));
        public float GetFloat(int i) => Convert.ToSingle(GetValue(i));
        public Guid GetGuid(int i) => (Guid)GetValue(i);
        public short GetInt16(int i) => Convert.ToInt16(GetValue(i));
        public int GetInt32(int i) => Convert.ToInt32(GetValue(i));
        public long GetInt64(int i) => Convert.ToInt64(GetValue(i));
        public string GetString(int i) => Convert.ToString(GetValue(i));
        public long GetBytes(int i, long fieldOffset, byte[] buffer, int bufferoffset, int length) => throw new NotSupportedException();
        public long GetChars(int i, long fieldoffset, char[] buffer, int bufferoffset, int length) => throw new NotSupportedException();
        public IDataReader GetData(int i) => throw new NotSupportedException();
    }
}
