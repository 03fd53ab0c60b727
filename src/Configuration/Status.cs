using Newtonsoft.Json;

namespace Fenbeno.Connectors.SelriTo.Configuration
{
    /// <summary>
    /// A plain class with no proxy base, so ActionConfig copies share one instance of it.
    /// </summary>
    public class Status
    {
        /// <summary>
        /// Gets or sets The request Status reference
        /// </summary>
        [JsonProperty]
        public virtual string Reference { get; set; }
        /// <summary>
        /// Gets or sets The request Status Type
        /// </summary>
        [JsonProperty]
        public virtual string Type { get; set; }

        /// <summary>
        /// Gets or sets The request Status Errors list that will be handled by System starting from, which state to consider this request failed
        /// </summary>
        [JsonProperty]
        public virtual string Errors { get; set; }

    }
}
