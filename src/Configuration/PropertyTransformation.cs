namespace Fenbeno.Connectors.SelriTo.Configuration
{
    using MongoDB.Bson;
    using Newtonsoft.Json;

    /// <summary>
    /// Describes one field rename with an optional type change.
    /// </summary>
    [JsonObject]
    public class PropertyTransformation : INamed
    {
        public virtual string ConfigPath { get; set; }
        /// <summary>
        /// The SourceName describes the name of the property to be changed.
        /// Transformation will only run if the source name is encountered in the 
        /// Document that causes it to enter the output.
        /// </summary>
        [JsonProperty(PropertyName = "SourceName", Required = Required.Always)]
        public virtual string Name { get; set; }
        [JsonProperty]
        public virtual string TargetName { get; set; }
        /// <summary>
        /// List of possible values:
        /// "DateTime", "Double", "String" etc.
        /// where full list includes :
        /// BsonType.EndOfDocument
        /// BsonType.Double
        /// BsonType.String
        /// BsonType.Document
        /// BsonType.Array
        /// BsonType.Binary
        /// BsonType.Undefined
        /// BsonType.ObjectId
        /// BsonType.Boolean
        /// BsonType.DateTime
        /// BsonType.Null
        /// BsonType.RegularExpression
        /// BsonType.JavaScript
        /// BsonType.Symbol
        /// BsonType.JavaScriptWithScope
        /// BsonType.Int32
        /// BsonType.Timestamp
        /// BsonType.Int64
        /// BsonType.Decimal128
        /// BsonType.MaxKey
        /// BsonType.MinKey
        /// </summary>
        [JsonProperty(Required = Required.DisallowNull)]
        public virtual BsonType TargetType { get; set; }
        /// <summary>
        /// formula to transform value
        /// OPTIONAL (namely not yet implemented)
        /// </summary>
        [JsonProperty]
        public virtual string Formula { get; set; }
    }
}
