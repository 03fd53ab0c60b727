namespace Fenbeno.Connectors.SelriTo.Transform
{
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using MongoDB.Bson;

    /// <summary>
    /// Renames fields, taking values from multi-level source paths and writing them as top-level
    /// target names.
    /// </summary>
    public class PropertiesTransformer : ITransformer
    {
        private readonly IDictionary<string, string> propertyMap;

        public PropertiesTransformer(IDictionary<string, string> propertyMap)
        {
            this.propertyMap = propertyMap ?? new Dictionary<string, string>();
        }

        public Task<BsonDocument> Transform(BsonDocument token)
        {
            if (token == null)
            {
                throw new ArgumentNullException(nameof(token));
            }

            if (token.BsonType != BsonType.Document)
            {
                return Task.FromResult(token);
            }
            // Parse into csharp structure for ease of navigation 
            // Create parsed temp object as template to not modify
            BsonDocument temp = token.Clone().AsBsonDocument;
            foreach (var map in propertyMap)
            {
                // Allow multi-level paths when accessing json {"prop1": { "prop2": {"value": 0} } }
                string path = map.Key;
                var key = path.Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries)[0];
                // The whole top-level key is removed, so mapping "a.b" also drops any sibling
                // under "a".
                token.Remove(key);
                var copyNewProperty = GetJsonValueByPath(path, temp);
                // A missing source path still creates the target field, set to BSON null.
                token[map.Value] = copyNewProperty ?? BsonValue.Create(null); // assign null bson value or the value
            }
            return Task.FromResult(token);
        }

        /// <summary>
        /// Example: "prop1.prop2.value" on {"prop1":{"prop2":{"value":0}}} returns 0; a missing
        /// segment or a non-document step returns BSON null.
        /// </summary>
        private BsonValue GetJsonValueByPath(string jsonPath, BsonDocument document)
        {
            string[] keys = jsonPath.Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
            BsonValue result = document;
            foreach (var key in keys)
            {
                if (result.IsBsonDocument && result.AsBsonDocument.IndexOfName(key) >= 0) // Check if exists as property 
                {
                    result = result[key];
                }
                else
                {
                    // Empty bson value can be created with BsonValue.Create(null). to add to current doc
                    return BsonValue.Create(null);
                }
            }
            return result;
        }
    }
}
