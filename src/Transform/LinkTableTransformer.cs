/*
 * Attaches linked data to a document under the LinkedTable's Name. A fixed LinkedTableReference is
 * parsed as a BSON array and stored directly. Otherwise the value of the FieldId field is
 * substituted into LinkedTablePath. When a data path is set, a request built from the parent
 * action's settings then fetches the data and writes it onto the document.
 */
namespace Fenbeno.Connectors.SelriTo.Transform
{
    using System;
    using System.Threading.Tasks;
    using Configuration;
    using log4net;
    using MongoDB.Bson;
    using MongoDB.Bson.Serialization;

    public class LinkTableTransformer : ITransformer
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(LinkTableTransformer).FullName);
        private readonly LinkedTable linkedTableConfig;
        private readonly ActionConfig baseActionConfig;

        public LinkTableTransformer(LinkedTable linkedTableConfig, ActionConfig baseActionConfig)
        {
            this.baseActionConfig = baseActionConfig;
            this.linkedTableConfig = linkedTableConfig;
        }
        public async Task<BsonDocument> Transform(BsonDocument token) 
        {
            if (token == null)
            {
                throw new ArgumentNullException(nameof(token));
            }

            log.Debug($"Linked table: parent table {baseActionConfig.Name} , child table : {linkedTableConfig.Name}, field = {linkedTableConfig.FieldId} .");
            // When a context exists, the document is registered in it under the parent config path
            // before any request is made.
            RestExecutionContext.Current?.AddCurrentDocToContext(baseActionConfig.ConfigPath, token);

            var newTableName = linkedTableConfig.Name; // name of linked table
            var linkedTableReference = linkedTableConfig.LinkedTableReference;
            if (!String.IsNullOrWhiteSpace(linkedTableReference))
            {
                log.Debug($"Linked table: parent table {baseActionConfig.Name} , child table : {linkedTableConfig.Name}, applying referenced table .");
                // The reference text is deserialized as a BSON array and replaces any existing
                // field of that name.
                BsonArray arr = BsonSerializer.Deserialize<BsonArray>(linkedTableReference);
                token[newTableName] = arr;
                log.Debug($"Linked table: parent table {baseActionConfig.Name} , child table : {linkedTableConfig.Name} succeeded .");
                return token;
            }
            var linkedTableIDField = linkedTableConfig.FieldId;
            // With no FieldId configured there is nothing to look up, and the document is returned
            // unchanged.
            if (linkedTableIDField == null)
                return token;
            // A record without FieldId gets null here and passes through unchanged.
            var linkedIdValue = token.GetValue(linkedTableIDField, null);
            if (linkedIdValue == null)
                return token;
            var linkedTableUrl = linkedTableConfig.LinkedTablePath;
            // Example: LinkedTablePath depts/{DeptId}, with FieldId DeptId and a field value of 7,
            // gives depts/7.
            var linkedTableUrlActual = BuildTablePath(linkedTableUrl, linkedTableIDField, linkedIdValue.ToString());
            var dataPath = linkedTableConfig.LinkedTableDataPath;
            // Without a data path no request is made and the document is returned as it came.
            if (!string.IsNullOrWhiteSpace(dataPath))
                await new RestRequestHandler(LinkedTableConfig(baseActionConfig, linkedTableUrlActual, newTableName, dataPath), true)
                {
                    // Because we test the data path, this one always works (save location is the same as data path)
                    OnNewData = (name, data) => {
                        // Null data leaves the field unset; if data arrives more than once, the
                        // last non-null value stays.
                        if (data != null)
                            token[newTableName] = data;
                        return Task.FromResult(0);
                    }
                }.ExecuteActionAsync(RestExecutionContext.Current?.MaxDocs ?? int.MaxValue, default);
            return token;
        }
        private string BuildTablePath(string tablePath, string fieldId, string linkedIdValue)
        {
            // Every occurrence of the braced FieldId is replaced, and other placeholders in the
            // path stay as they are.
            return tablePath.Replace("{" + fieldId + "}", linkedIdValue);
        }

        /// <summary>
        /// Replicate the config needed to re-run new record creation
        /// </summary>
        private ActionConfig LinkedTableConfig(ActionConfig baseConfig, string path, string newTableName, string dataPath)
        {
            // For a base path Actions.Users and name Dept, this gives
            // Actions.Users.Transformation.LinkedTables.Dept. The copy keeps the parent's base,
            // method, headers, parameters and body, but uses the built path and the linked data
            // path.
            var configPath = $"{baseConfig.ConfigPath}.Transformation.LinkedTables.{newTableName}";
            return new ActionConfig
            {
                ConfigPath = configPath,
                Base = baseConfig.Base,
                Method = baseConfig.Method,
                AccumulativeSettings = baseConfig.AccumulativeSettings,
                Headers = baseConfig.Headers,
                QueryParameters = baseConfig.QueryParameters,
                ArrayQueryParameters = baseConfig.ArrayQueryParameters,
                PostParameters = baseConfig.PostParameters,
                ArrayPostParameters = baseConfig.ArrayPostParameters,
                Body = baseConfig.Body,
                Path = path,
                DataPath = dataPath
            };

        }
    }
}
