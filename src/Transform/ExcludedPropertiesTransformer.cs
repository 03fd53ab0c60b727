/*
 * Removes configured properties, given as dotted paths, from a document in place and returns the
 * same document.
 */
namespace Fenbeno.Connectors.SelriTo.Transform
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using MongoDB.Bson;

    public class ExcludedPropertiesTransformer : ITransformer
    {
        private readonly IList<string> properties;

        public ExcludedPropertiesTransformer(IList<string> excludedProperties)
        {
            // A null list yields a transformer that leaves documents unchanged.
            properties = excludedProperties ?? new List<string>();
        }

        /// <summary>
        /// Like the type transformer, an intermediate segment that is missing ends the path
        /// quietly.
        /// </summary>
        public BsonDocument RemoveField(List<string> names, BsonDocument token)
        {
            // With one segment left, the name is removed at this level; an absent name changes
            // nothing.
            if (names.Count == 1)
            {
                token.Remove(names[0]);
            }
            else if (names.Count > 1)
            {
                BsonValue innerToken = token.GetValue(names[0], BsonNull.Value);
                // Each remaining segment applies to the inner document, or to every document
                // inside an array; any other value ends the path. For example, path a.b turns {a:
                // [{b: 1, c: 2}, 3]} into {a: [{c: 2}, 3]}.
                switch (innerToken.BsonType)
                {
                    case BsonType.Document:
                        var innerDoc = RemoveField(names.Skip(1).ToList(), innerToken.AsBsonDocument);
                        token[names[0]] = innerDoc;
                        break;
                    // Elements that are not documents are kept in the rebuilt array as they are.
                    case BsonType.Array:
                        var res = innerToken.AsBsonArray
                            .Select(elem => elem.BsonType == BsonType.Document ? RemoveField(names.Skip(1).ToList(), elem.AsBsonDocument) : elem);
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
                // Empty segments are dropped, so a.b and a..b are the same path, and an empty or
                // dots-only entry removes nothing.
                var path = property.Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
                RemoveField(path.ToList(), token);
            }
            return Task.FromResult(token);
        }
    }
}
