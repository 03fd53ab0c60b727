namespace Fenbeno.Connectors.SelriTo.Configuration
{
    using MongoDB.Bson;
    using Newtonsoft.Json;

    /// <summary>
    /// Maps one property path to the BSON type it should be converted to.
    /// </summary>
    [JsonObject]
    public class PropertyTypesTransformation : INamed
    {
        [JsonProperty(PropertyName = "Name", Required = Required.Always)]
        public virtual string Name { get; set; }

        [JsonProperty(PropertyName = "Type", Required = Required.Always)]
        public virtual BsonType TargetType { get; set; }

        /// <summary>
        /// The source path is not serialized because it is taken from config parent
        /// </summary>
        public virtual string ConfigPath { get; set; }
    }
}
