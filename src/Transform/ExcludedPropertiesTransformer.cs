namespace Fenbeno.Connectors.SelriTo.Transform
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using MongoDB.Bson;

    /// <summary>
    /// Removes fields named by dotted paths, changing the given document in place.
    /// </summary>
    public class ExcludedPropertiesTransformer : ITransformer
    {
        private readonly IList<string> properties;

        public ExcludedPropertiesTransformer(IList<string> excludedProperties)
        {
            properties = excludedProperties ?? new List<string>();
        }

        /// <summary>
        /// Unlike the type transformer, an intermediate segment that is missing makes GetValue
        /// throw.
        /// </summary>
        public BsonDocument RemoveField(List<string> names, BsonDocument token)
        {
            if (names.Count == 1)
            {
                token.Remove(names[0]);
            }
            else if (names.Count > 1)
            {
                BsonValue innerToken = token.GetValue(names[0]);
                switch (innerToken.BsonType)
                {
                    case BsonType.Document:
                        var innerDoc = RemoveField(names.Skip(1).ToList(), innerToken.AsBsonDocument);
                        token[names[0]] = innerDoc;
                        break;
                    // Elements that are not documents are dropped from the rebuilt array.
                    case BsonType.Array:
                        var res = innerToken.AsBsonArray
                            .Where(elem => elem.BsonType == BsonType.Document)
                            .Select(elem => RemoveField(names.Skip(1).ToList(), elem.AsBsonDocument));
                        token[names[0]] = new BsonArray(res);
                        break;
                }
            }
            return token;
        }

        public Task<BsonDocument> Transform(BsonDocument token)
        {
            if (token == null)
            {
                throw new ArgumentNullException(nameof(token));
            }

            foreach (var property in properties)
            {
                // Empty segments are discarded, so "a..b" removes "a.b".
                var path = property.Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
                RemoveField(path.ToList(), token);
            }
            return Task.FromResult(token);
        }
    }
}
