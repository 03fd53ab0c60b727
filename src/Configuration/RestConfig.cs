using System.Collections.Generic;
using Newtonsoft.Json;

namespace Fenbeno.Connectors.SelriTo.Configuration
{
    /// <summary>
    /// Configuration to fetch data from Restful API and store it in ES/ MongoDB/ JAQL (Fenbeno Runtime)
    /// </summary>
    [JsonObject]
    public class RestConfig : AbstractProxyCapableBase<RestConfig>
    {
        /// <summary>
        /// Gets or sets Global settings of the connector form the data source (access provider) for example: @TYPE for process and accumulation
        /// </summary>
        /// <value>
        /// The settings.
        /// </value>
        [JsonProperty]
        public virtual SettingsConfig Settings { get; set; }

        /// <summary>
        /// Gets or sets Authentication provider (private) configuration. If this configuration is given, data collector will try to authenticate with the access provider URL
        /// </summary>
        /// <value>
        /// The authentication configuration.
        /// </value>
        [JsonProperty]
        public virtual AuthConfig Credentials { get; set; }

        /// <summary>
        /// Gets or sets List of action(s), i.e. API(s)
        /// </summary>
        /// <value>
        /// The actions.
        /// </value>
        [JsonProperty]
        public virtual IList<ActionConfig> Tables { get; set; }

        /// <summary>
        /// Returns this object typed as RestConfig for the generic base.
        /// </summary>
        protected override RestConfig Instance() => this;

        /// <summary>
        /// Root of the proxy copy; it proxies settings, credentials and every table, which in turn
        /// proxy their own children.
        /// </summary>
        protected override object GenerateProxyBase()
        {
            var result = (RestConfig)base.GenerateProxyBase();
            result.Settings = Settings?.GenerateProxy();
            result.Credentials = Credentials?.GenerateProxy();
            // A null Tables list is kept as null in the copy.
            if (Tables == null)
            {
                return result;
            }

            // A fresh list keeps the copy from sharing the source's Tables collection; a null
            // entry would throw.
            var cleanTables = new List<ActionConfig>();
            foreach (var table in Tables)
            {
                cleanTables.Add(table.GenerateProxy());
            }

            result.Tables = cleanTables;
            return result;
        }
    }
}
