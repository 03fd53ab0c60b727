using Newtonsoft.Json;

namespace Fenbeno.Connectors.SelriTo.Configuration
{
    /// <summary>
    /// Accumulative settings for the current action
    /// </summary>
    [JsonObject]
    public class AccumulativeSettings : AbstractProxyCapableBase<AccumulativeSettings>
    {
        /// <summary>
        /// Gets or sets the default date value that will be used starting from the first pull
        /// this will be used when timeframe is not available or for first time pull (limit storage accumulative query param in URL)
        /// </summary>
        /// <value>
        /// The default value.
        /// </value>
        [JsonProperty]
        public virtual string DefaultValue { get; set; }

        /// <summary>
        /// Gets or sets the date time format that will be used for time parsing and conversion when necessary
        /// </summary>
        /// <value>
        /// The date time format.
        /// </value>
        [JsonProperty]
        public virtual string DateTimeFormat { get; set; }

        /// <summary>
        /// Only two strings are held here, so the base proxy copy needs no override.
        /// </summary>
        protected override AccumulativeSettings Instance() => this;
    }
}
