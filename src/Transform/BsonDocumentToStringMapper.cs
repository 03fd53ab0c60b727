/*
 * Custom BSON type mapper that stores a nested document as a BSON string of its JSON text and
 * leaves every other value unmapped.
 */
using MongoDB.Bson;
using MongoDB.Bson.Serialization;

namespace Fenbeno.Connectors.SelriTo.Transform
{
    public class BsonDocumentToStringMapper : ICustomBsonTypeMapper
    {
        public bool TryMapToBsonValue(object value, out BsonValue bsonValue)
        {
            if (value is BsonDocument doc)
            {
                bsonValue = doc.ToString();
                return true;
            }
            bsonValue = null;
            return false;
        }
    }
}
