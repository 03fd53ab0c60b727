namespace Fenbeno.Connectors.SelriTo.Configuration
{
    using Newtonsoft.Json;

    /// <summary>
    /// Configuration for one linked table; its virtual members let it be proxied so string settings
    /// resolve context expressions when read.
    /// </summary>
    [JsonObject]
    public class LinkedTable : AbstractProxyCapableBase<LinkedTable>, INamed
    {

        /// <summary>
        /// Intended to allow calling the Transform API using the URL data path that was defined under @parent. LinkedTable configuration block.
        /// </summary>
        public virtual string ConfigPath { get; set; }

        /// <summary>
        /// The name that will be used to hold the result
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public virtual string Name { get; set; }

        /// <summary>
        /// The field whose value is put into LinkedTablePath in place of the "{FieldId}"
        /// placeholder.
        /// </summary>
        [JsonProperty]
        public virtual string FieldId { get; set; }

        /// <summary>
        /// this is the URL that will be called to fetch another table that is linked to this field
        /// usually used to surround the table value (for example [{DeptId}] surrounds a specific dept id
        /// </summary>
        [JsonProperty]
        public virtual string LinkedTablePath { get; set; }

        // This result of this data path (that needs to exist within the result set of the LinkedTablePath) will be inserted into the output
        [JsonProperty]
        public virtual string LinkedTableDataPath { get; set; }

        // This can be specified instead of the linked table source to keep a reference record in to u can join the related 2 tables
        [JsonProperty]
        public virtual string LinkedTableReference { get; set; }

        /// <summary>
        /// Returns this instance as the proxy target, so configured values are read from the object
        /// itself.
        /// </summary>
        protected override LinkedTable Instance()
        {
            return this;
        }
    }
}
