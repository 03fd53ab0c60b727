/*
 * Converts the BSON type of values at configured dotted paths within a document, in place.
 * Transform walks each path through TransformField. TransformToken looks up a mapper for the pair
 * of current and target type in a fixed table of four conversions. A value whose pair has no
 * mapper, or that its mapper declines, is left as it is.
 */
namespace Fenbeno.Connectors.SelriTo.Transform
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using MongoDB.Bson;

    public class TypesTransformer : ITransformer
    {
        /// <summary>
        /// Keyed by source type and target type; tuple equality compares both members, so only
        /// these exact pairs convert.
        /// </summary>
        private static readonly IDictionary<Tuple<BsonType, BsonType>, ICustomBsonTypeMapper> typeTransformMap =
            new Dictionary<Tuple<BsonType, BsonType>, ICustomBsonTypeMapper>
            {
                {Tuple.Create(BsonType.String, BsonType.DateTime), new StringToDatetimeMapper()},
                {Tuple.Create(BsonType.Int64, BsonType.DateTime), new LongToDatetimeMapper()},
                {Tuple.Create(BsonType.Document, BsonType.String), new BsonDocumentToStringMapper()},
                {Tuple.Create(BsonType.Array, BsonType.String), new BsonArrayToStringMapper()}
            };

        private readonly IDictionary<string, BsonType> properties;

        public TypesTransformer(IDictionary<string, BsonType> transformedProperties)
        {
            properties = transformedProperties ?? new Dictionary<string, BsonType>();
        }

        private BsonValue TransformToken(BsonValue token, BsonType targetType)
        {
            // For example, an Int64 value with target DateTime uses the Int64-to-DateTime mapper,
            // while an Int32 value with the same target finds no entry and stays.
            var types = Tuple.Create(token.BsonType, targetType);
            ICustomBsonTypeMapper typeMapper;
            BsonValue newToken;
            if (typeTransformMap.TryGetValue(types, out typeMapper)
                && typeMapper.TryMapToBsonValue(token, out newToken))
            {
                return newToken;
            }
            return token;
        }

        private BsonDocument TransformField(List<string> names, BsonType targetType, BsonDocument token)
        {
            if (names.Count == 1)
            {
                // A missing final field is not created.
                if (token.Contains(names[0]))
                {
                    token[names[0]] = TransformToken(token[names[0]], targetType);
                }
            }
            else if (names.Count > 1)
            {
                BsonValue innerToken;
                // A missing intermediate segment ends the walk without change.
                if (!token.TryGetValue(names[0], out innerToken))
                {
                    return token;
                }

                // Intermediate values that are neither documents nor arrays also end the path. For
                // a path items.when, each document in an items array has its when field converted.
                switch (innerToken.BsonType)
                {
                    case BsonType.Document:
                        var innerDoc = TransformField(names.Skip(1).ToList(), targetType, innerToken.AsBsonDocument);
                        token[names[0]] = innerDoc;
                        break;
                    case BsonType.Array:
                        // Non-document array elements are kept in the rebuilt array as they are.
                        var res = innerToken.AsBsonArray
                            .Select(elem => elem.BsonType == BsonType.Document ? TransformField(names.Skip(1).ToList(), targetType, elem.AsBsonDocument) : elem);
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

            // Empty segments are dropped from each path, and the same document is returned after
            // every path is applied.
            foreach (var property in properties)
            {
                var path = property.Key.Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
                TransformField(path.ToList(), property.Value, token);
            }
            return Task.FromResult(token);
        }
    }
}
