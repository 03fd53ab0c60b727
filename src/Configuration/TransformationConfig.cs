using System.Collections.Generic;
using Newtonsoft.Json;

namespace Fenbeno.Connectors.SelriTo.Configuration
{
    /// <summary>
    /// Transformation to be done on the specific action
    /// </summary>
    [JsonObject]
    public class TransformationConfig : AbstractProxyCapableBase<TransformationConfig>
    {
        /// <summary>
        /// Gets or sets Included list, meaning that only the property names appearing in this list will ultimately be stored 
        /// </summary>
        /// <value>
        /// The transform include list.
        /// </value>
        [JsonProperty]
        public virtual List<string> IncludeList { get; set; }

        /// <summary>
        /// Gets or sets List of property transformation(s), i.e. change property names or values
        /// </summary>
        /// <value>
        /// The transform properties.
        /// </value>
        [JsonProperty]
        public virtual List<PropertyTransformation> TransformProperties { get; set; }

        /// <summary>
        /// Gets or sets List of property types transformation(s), i.e. change property types
        /// </summary>
        /// <value>
        /// The transform types.
        /// </value>
        [JsonProperty]
        public virtual List<PropertyTypesTransformation> TransformTypes { get; set; }

        /// <summary>
        /// Gets or sets Excluded list, meaning that all property names appearing in this list will be skipped and not stored 
        /// </summary>
        /// <value>
        /// The transform exclude list.
        /// </value>
        [JsonProperty]
        public virtual IList<string> ExcludeList { get; set; }

        /// <summary>
        /// Gets or sets List of linked tables, i.e. chained queries.
        /// </summary>
        /// <value>
        /// The linked tables.
        /// </value>
        [JsonProperty]
        public virtual IList<LinkedTable> LinkedTables { get; set; } // nested

        /// <summary>
        /// Returns this object typed as the concrete class so the generic base can work on it
        /// without a cast.
        /// </summary>
        protected override TransformationConfig Instance() => this;

        /// <summary>
        /// Produces a proxy copy whose linked tables are proxies too, so nested chained queries
        /// never point back at the original objects.
        /// </summary>
        protected override object GenerateProxyBase()
        {
            var result = (TransformationConfig)base.GenerateProxyBase();
            // A null list is kept as null in the copy rather than turned into an empty list.
            if (LinkedTables == null)
            {
                return result;
            }

            // A new list is built so the copy and the source never share the same LinkedTables
            // collection.
            var cleanLinkedTables = new List<LinkedTable>();
            foreach (var linkedTable in LinkedTables)
            {
                // A null entry in LinkedTables would throw here; each entry is expected to be set.
                cleanLinkedTables.Add(linkedTable.GenerateProxy());
            }

            result.LinkedTables = cleanLinkedTables;
            return result;
        }
    }
}
