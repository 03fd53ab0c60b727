/*
 * Custom BSON type mapper that turns 64-bit integers into BSON datetimes, read as milliseconds
 * since the Unix epoch; values of other BSON types are not mapped.
 */
using System;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;

namespace Fenbeno.Connectors.SelriTo.Transform
{
    public class LongToDatetimeMapper : ICustomBsonTypeMapper
    {
        public bool TryMapToBsonValue(object value, out BsonValue bsonValue)
        {
            if (value is BsonValue token && token.BsonType == BsonType.Int64)
            {
                if (token.IsBsonNull)
                {
                    bsonValue = DateTime.MinValue;
                    return true;
                }
                // For example, 1000 becomes one second after the epoch.
                bsonValue = new BsonDateTime(token.AsInt64);
                return true;
            }
            bsonValue = null;
            return false;
        }
    }
}
