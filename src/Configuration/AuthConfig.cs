using Newtonsoft.Json;

namespace Fenbeno.Connectors.SelriTo.Configuration
{
    /// <summary>
    /// <para>Authentication provider (private) configuration. If this configuration is given, data collector will try to authenticate with the access provider URL (either pass or fail) </para>
    /// <para> Auth endpoints, usually need just authentication fields and to have their response stored for future use </para>
    /// </summary>
    [JsonObject]
    public class AuthConfig : AbstractProxyCapableBase<AuthConfig>
    {
        /// <summary>
        /// Gets or sets Authentication configuration, unlike a regular ActionConfig, this action will always be set to private (Public value ignored)
        /// </summary>
        /// <value>
        /// The authentication.
        /// </value>
        [JsonProperty]
        public virtual ActionConfig Auth { get; set; }

        /// <summary>
        /// Returns this object typed as AuthConfig for the generic base.
        /// </summary>
        protected override AuthConfig Instance() => this;

        /// <summary>
        /// The auth action is proxied too, so its nested transformation, paging and accumulative
        /// settings become proxies as well.
        /// </summary>
        protected override object GenerateProxyBase()
        {
            var result = (AuthConfig)base.GenerateProxyBase();
            result.Auth = Auth?.GenerateProxy();
            return result;
        }
    }
}
