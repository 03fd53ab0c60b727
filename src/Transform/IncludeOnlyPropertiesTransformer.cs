/*
 * Keeps only the listed top-level property names of a document, each matched exactly.
 */
namespace Fenbeno.Connectors.SelriTo.Transform
{
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using MongoDB.Bson;

    public class IncludeOnlyPropertiesTransformer : ITransformer
    {
        private readonly IList<string> properties;

        public IncludeOnlyPropertiesTransformer(IList<string> includeProperties)
        {
            properties = includeProperties ?? new List<string>();
        }

        public Task<BsonDocument> Transform(BsonDocument token)
        {
            if (token == null)
            {
                throw new ArgumentNullException(nameof(token));
            }

            // An empty list means no filter, and the input document itself is returned.
            if (properties.Count == 0)
            {
                return Task.FromResult(token);
            }
            // Names are removed from a clone while enumerating the original, so the caller's
            // document is left unchanged.
            BsonDocument filtered = token.Clone().AsBsonDocument;
            foreach (var name in token.Names)
            {
                if (!properties.Contains(name))
                {
                    filtered.Remove(name);
                }
            }
            return Task.FromResult(filtered);
        }
    }
}
