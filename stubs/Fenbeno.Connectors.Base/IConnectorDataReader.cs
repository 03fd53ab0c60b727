// Stand-in for the analytics host SDK: the contract the host calls on a connector.
using System.Collections.Generic;
using System.Data;

namespace Fenbeno.Connectors.Base
{
    public interface IConnectorDataReader
    {
        void OpenMetadata(ConnectionParameters connectionParameters);
        Dictionary<string, string> GetConnectorDetails();
        List<string> GetDatabaseNames();
        List<TableSchema> GetAllTablesSchema(string schemaName);
        TableSchema GetTableSchema(string schemaName, string tableName, string sql, bool fetchRelations);
        IDataReader GetPreviewData(Query previewQuery, int rowCount);
        void OpenQuery(ConnectionParameters cp, Query myQuery);
        bool Read();
        object[] GetValues();
        void Close();
    }
}
