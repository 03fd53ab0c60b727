/*
 * Presents a table's fetched batches as one row stream over ODBC. The constructor runs the SQL at
 * once. Read drains the current result, and while the adapter reports more to fetch, it empties
 * the collection, blocks on a fetch of MaxDocs records and reruns the same SQL. Every other
 * IDataReader member forwards to the inner field, which each refill replaces, so values come from
 * the batch Read last moved onto.
 */
using System;
using System.Data;
using System.Data.Odbc;

namespace Fenbeno.Connectors.SelriTo
{
    /// <summary>
    /// Reads the SQL on the data connection; when its rows run out and the table's source is not
    /// exhausted, it empties the collection, fetches the next batch and runs the SQL again.
    /// </summary>
    public class MongodbRestDataReader : IDataReader
    {
        private readonly OdbcConnection connection;
        private readonly string sql;
        private readonly string table;
        private readonly MongodbAdapter adapter;
        private IDataReader inner;

        public MongodbRestDataReader(OdbcConnection connection, string sql, string table, MongodbAdapter adapter)
        {
            this.connection = connection;
            this.sql = sql;
            this.table = table;
            this.adapter = adapter;
            // Running the query here means the first Read returns rows already stored, before any
            // fetch is made.
            inner = Execute();
        }

        public bool Read()
        {
            // A loop, not a single check: a refill whose rerun yields no rows leads straight to
            // another exhaustion check and fetch.
            while (!inner.Read())
            {
                // IsExhausted is also true for a table the adapter holds no handler for, so such a
                // table ends after the rows already stored.
                if (adapter.IsExhausted(table))
                {
                    return false;
                }
                inner.Dispose();
                // Emptying the collection keeps the rerun from returning rows already read from
                // the previous batch.
                adapter.Helper.RemoveAll(table);
                // Wait blocks Read until the batch is stored. A null token means no cancellation,
                // and a failed fetch surfaces here wrapped in an AggregateException.
                adapter.FetchActionData(table, adapter.MaxDocs, null).Wait();
                inner = Execute();
            }
            return true;
        }

        private IDataReader Execute()
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText = sql;
                return command.ExecuteReader();
            }
        }

        public int FieldCount => inner.FieldCount;
        public bool IsClosed => inner.IsClosed;
        public int Depth => inner.Depth;
        public int RecordsAffected => inner.RecordsAffected;
        public object this[int i] => inner[i];
        public object this[string name] => inner[name];
        public bool NextResult() => inner.NextResult();
        /// <summary>
        /// Close and Dispose reach only the current inner reader; the connection passed in is not
        /// closed here.
        /// </summary>
        public void Close() => inner.Close();
        public void Dispose() => inner.Dispose();
        public DataTable GetSchemaTable() => inner.GetSchemaTable();
        public string GetName(int i) => inner.GetName(i);
        public int GetOrdinal(string name) => inner.GetOrdinal(name);
        public object GetValue(int i) => inner.GetValue(i);
        public int GetValues(object[] values) => inner.GetValues(values);
        public bool IsDBNull(int i) => inner.IsDBNull(i);
        public Type GetFieldType(int i) => inner.GetFieldType(i);
        public string GetDataTypeName(int i) => inner.GetDataTypeName(i);
        public bool GetBoolean(int i) => inner.GetBoolean(i);
        public byte GetByte(int i) => inner.GetByte(i);
        public char GetChar(int i) => inner.GetChar(i);
        public DateTime GetDateTime(int i) => inner.GetDateTime(i);
        public decimal GetDecimal(int i) => inner.GetDecimal(i);
        public double GetDouble(int i) => inner.GetDouble(i);
        public float GetFloat(int i) => inner.GetFloat(i);
        public Guid GetGuid(int i) => inner.GetGuid(i);
        public short GetInt16(int i) => inner.GetInt16(i);
        public int GetInt32(int i) => inner.GetInt32(i);
        public long GetInt64(int i) => inner.GetInt64(i);
        public string GetString(int i) => inner.GetString(i);
        public long GetBytes(int i, long fieldOffset, byte[] buffer, int bufferoffset, int length) => inner.GetBytes(i, fieldOffset, buffer, bufferoffset, length);
        public long GetChars(int i, long fieldoffset, char[] buffer, int bufferoffset, int length) => inner.GetChars(i, fieldoffset, buffer, bufferoffset, length);
        public IDataReader GetData(int i) => inner.GetData(i);
    }
}
