/*
 * Converts BSON strings in one exact timestamp layout to BSON DateTime values for the type
 * conversion table.
 */
namespace Fenbeno.Connectors.SelriTo.Transform
{
    using System;
    using System.Globalization;
    using MongoDB.Bson;
 
    /// <summary>
    /// Map string to datetime
    /// </summary>
    public class StringToDatetimeMapper : ICustomBsonTypeMapper
    {
        public bool TryMapToBsonValue(object value, out BsonValue bsonValue)
        {
            var token = value as BsonValue;
            if (token != null && token.BsonType == BsonType.String)
            {
                if (token.IsBsonNull)
                {
                    bsonValue = DateTime.MinValue;
                    return true;
                }

                DateTime date;
                // Parsing uses the invariant culture, an exact layout and AssumeUniversal, so the
                // text is read as UTC; any other layout fails.
                if (DateTime.TryParseExact(token.AsString, "yyyy-MM-ddTHH:mm:ssZ",
                    CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out date))
                {
                    bsonValue = date;
                    return true;
                }
            }
            // Non-string values and unparsed strings report false, and the caller keeps the
            // original value.
            bsonValue = null;
            return false;
        }
    }
}
