using System.Collections.Generic;
using System.ComponentModel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;

namespace Fenbeno.Connectors.SelriTo.Configuration
{
    /// <summary>
    /// Action, i.e. API call configuration
    /// </summary>
    [JsonObject]
    public class ActionConfig : AbstractProxyCapableBase<ActionConfig>, INamed
    {
        /// <summary>
        /// Not marked with JsonProperty, so it is set outside deserialization; INamed requires it.
        /// </summary>
        public virtual string ConfigPath { get; set; }

        /// <summary>
        /// Gets or sets name of the current action as it should appear in the generated code
        /// </summary>
        /// <value>
        /// The name of the action.
        /// </value>
        [JsonProperty(Required = Required.Always)]
        public virtual string Name { get; set; }

        /// <summary>
        /// Gets or sets Should the action be public (i.e. be accessible through the UI) or private, i.e. only the auth response is private
        /// </summary>
        /// <value>
        ///   <c>true</c> if public; otherwise, <c>false</c>.
        /// </value>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Populate), DefaultValue(true)]
        public virtual bool Public { get; set; }

        /// <summary>
        /// Gets or sets The REST schema, i.e. http or https
        /// </summary>
        /// <value>
        /// The schema.
        /// </value>
        [JsonProperty]
        public virtual string Schema { get; set; }

        /// <summary>
        /// Gets or sets The REST method
        /// </summary>
        /// <value>
        /// The schema method.
        /// </value>
        [JsonProperty]
        public virtual Method Method { get; set; }

        /// <summary>
        /// Gets or sets The base part of the API call, i.e. api.google.com
        /// </summary>
        /// <value>
        /// The base part of the URL.
        /// </value>
        [JsonProperty]
        public virtual string Base { get; set; }

        /// <summary>
        /// Gets or sets The path of the URL, i.e. /v4/books/{id}?fields=title,subtitle,authors&amp;key=123
        /// </summary>
        /// <value>
        /// The path part of the URL.
        /// </value>
        [JsonProperty]
        public virtual string Path { get; set; }

        /// <summary>
        /// Gets or sets The headers to be included in the API call
        /// </summary>
        /// <value>
        /// The headers.
        /// </value>
        [JsonProperty]
        public virtual IDictionary<string, string> Headers { get; set; }

        /// <summary>
        /// Null means the action does not pull incrementally; the proxy copy keeps it null.
        /// </summary>
        [JsonProperty]
        public virtual AccumulativeSettings AccumulativeSettings { get; set; }         // for accumulative queries

        /// <summary>
        /// Gets or sets The path parameters to be injected, i.e. /books/{0}?fields=… where 0 is the injected id
        /// </summary>
        /// <value>
        /// The original URL path parameters.
        /// </value>
        [JsonProperty]
        public virtual IList<string> PathParameters { get; set; }

        /// <summary>
        /// Gets or sets The query parameters to be injected, e.g. /books?fields=… &amp;id=0 where id=0 is the injected parameter
        /// </summary>
        /// <value>
        /// The original URL query parameters (URL query params).
        /// </value>
        [JsonProperty]
        public virtual IDictionary<string, string> QueryParameters { get; set; }

        /// <summary>
        /// Each key maps to several values, so a query key can repeat, one entry per value.
        /// </summary>
        [JsonProperty]
        public virtual IDictionary<string, IList<string>> ArrayQueryParameters { get; set; } // for paging

        /// <summary>
        /// Gets or sets The post parameters to be injected, i.e. post form or Json request parameters
        /// </summary>
        /// <value>
        /// The original parameters (Used when posting data to the request)
        /// </value>
        [JsonProperty]
        public virtual IDictionary<string, string> PostParameters { get; set; }

        /// <summary>
        /// Gets or sets The array post parameters to be injected
        /// </summary>
        /// <value>
        /// The original array parameters.
        /// </value>
        /// (Used when posting data to the request that is an array)
        [JsonProperty]
        public virtual IDictionary<string, IList<string>> ArrayPostParameters { get; set; }

        /// <summary>
        /// Gets or sets The request format of the post parameters, can be Form encoded or Json (most commonly used)
        /// </summary>
        /// <value>
        /// The parameter body content type.
        /// </value>
        [JsonProperty]
        public virtual DataFormat RequestFormat { get; set; }

        /// <summary>
        /// Gets or sets The JSON body structure (for POST only and Json content-type)
        /// </summary>
        /// <value>
        /// The JSON body structure.
        /// </value>
        [JsonProperty]
        public virtual JObject Body { get; set; }

        /// <summary>
        /// Gets or sets the transformation config.
        /// </summary>
        /// <value>
        /// The transformation config.
        /// </value>
        [JsonProperty]
        public virtual TransformationConfig Transformation { get; set; }

        /// <summary>
        /// Gets or sets the paging configuration.
        /// </summary>
        /// <value>
        /// The paging configuration.
        /// </value>
        [JsonProperty]
        public virtual PagingConfig PagingConfig { get; set; }

        /// <summary>
        /// Gets or sets The actions path, i.e. "."
        /// </summary>
        /// <value>
        /// The data path.
        /// </value>
        /// The router name / dataPath (used also for accumulative query pull change processing)
        [JsonProperty]
        public virtual string DataPath { get; set; }

        /// <summary>
        /// Status checks on the response; this is not proxied, so the copy keeps the same Status
        /// object.
        /// </summary>
        [JsonProperty]
        public virtual Status StatusConfig { get; set; }

        /// <summary>
        /// Returns this object typed as ActionConfig for the generic base.
        /// </summary>
        protected override ActionConfig Instance() => this;

        /// <summary>
        /// Nested configs are replaced with their own proxies; Headers, parameter dictionaries and
        /// Body are left to the base copy.
        /// </summary>
        protected override object GenerateProxyBase()
        {
            var result = (ActionConfig)base.GenerateProxyBase();
            // Null-conditional calls keep missing sections null instead of throwing.
            result.Transformation = Transformation?.GenerateProxy();
            result.PagingConfig = this.PagingConfig?.GenerateProxy();
            result.AccumulativeSettings = this.AccumulativeSettings?.GenerateProxy();
            return result;
        }
    }
}
