/*
 * Custom BSON type mapper that turns an array into one BSON string holding its JSON text, escaped
 * for use inside a JavaScript string literal; any other value is left unmapped.
 */
using MongoDB.Bson;
using System.Web;
using MongoDB.Bson.Serialization;

namespace Fenbeno.Connectors.SelriTo.Transform
{
    public class BsonArrayToStringMapper : ICustomBsonTypeMapper
    {
        public bool TryMapToBsonValue(object value, out BsonValue bsonValue)
        {
            if (value is BsonArray bsonArray)
            {
                bsonValue = new BsonString(HttpUtility.JavaScriptStringEncode(bsonArray.ToString()));
                return true;
            }
            bsonValue = null;
            return false;
        }
    }
}
