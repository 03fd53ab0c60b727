using System.Collections.Generic;
using Newtonsoft.Json;

namespace Fenbeno.Connectors.SelriTo.Configuration
{
    /// <summary>
    /// Global settings for REST connector
    /// </summary>
    [JsonObject]
    public class SettingsConfig : AbstractProxyCapableBase<SettingsConfig>
    {
        /// <summary>
        /// Gets or sets the provider.
        /// </summary>
        /// <value>
        /// The provider.
        /// </value>
        [JsonProperty]
        public virtual string Provider { get; set; }

        /// <summary>
        /// Gets or sets the o auth2 configuration.
        /// </summary>
        /// <value>
        /// The o auth2 configuration.
        /// </value>
        [JsonProperty]
        public virtual string OAuth2Config { get; set; }

        /// <summary>
        /// Gets or sets the display name.
        /// </summary>
        /// <value>
        /// The display name.
        /// </value>
        [JsonProperty]
        public virtual string DisplayName { get; set; }

        /// <summary>
        /// Gets or sets the name of the metadata database, should be highly unique when creating a new database
        /// </summary>
        /// <value>
        /// The name of the metadata database.
        /// </value>
        [JsonProperty]
        public virtual string MetadataDatabaseName { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is accumulative supported, accumulative possible only for non private request (i.e. not auth requests)
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is accumulative supported; otherwise, <c>false</c>.
        /// </value>
        [JsonProperty]
        public virtual bool IsAccumulativeSupported { get; set; }

        /// <summary>
        /// Gets or sets the maximum docs. Current set of actions will stop to be executed once this number is reached
        /// </summary>
        /// <value>
        /// The maximum docs.
        /// </value>
        [JsonProperty(PropertyName = "MaxDocs")]
        public virtual int MaxDocs { get; set; }

        /// <summary>
        /// Gets or sets the size of the bulk that will be stored in DB, can have a Max of 99
        /// </summary>
        /// <value>
        /// The size of the fetch.
        /// </value>
        [JsonProperty(PropertyName = "FetchSize")]
        public virtual int FetchSize { get; set; }

        [JsonProperty]
        public virtual string TodayFormat { get; set; }      // java date replacements format (@TODAY)

        /// <summary>
        /// Named values that can be used in request templates.
        /// </summary>
        [JsonProperty]
        public virtual Dictionary<string, string> Parameters { get; set; }

        /// <summary>
        /// Values entered through the UI, held apart from Parameters.
        /// </summary>
        [JsonProperty]
        public virtual Dictionary<string, string> UIParameters { get; set; }

        /// <summary>
        /// Settings holds only simple values and dictionaries, so the base proxy copy is used.
        /// </summary>
        protected override SettingsConfig Instance() => this;
        

    }
}
