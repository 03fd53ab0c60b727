using System.Collections.Generic;
using Newtonsoft.Json;

namespace Fenbeno.Connectors.SelriTo.Configuration
{
    /// <summary>
    /// Paging configurations
    /// </summary>
    [JsonObject]
    public class PagingConfig : AbstractProxyCapableBase<PagingConfig>
    {
        /// <summary>
        /// Gets or sets Page size, number of items returned per page
        /// </summary>
        /// <value>
        /// The size of the page.
        /// </value>
        [JsonProperty]
        public virtual int PageSize { get; set; }

        /// <summary>
        /// Gets or sets Should we keep the page parameters in the URL and shift by page size for each call
        /// </summary>
        /// <value>
        ///   <c>true</c> if [keep URL]; otherwise, <c>false</c>.
        /// </value>
        [JsonProperty]
        public virtual bool KeepUrl { get; set; }

        /// <summary>
        /// Gets or sets Paging method, can be one of the following:
        /// <para>NextPageURL - every URL call will return the next page URL in the response</para>
        /// <para>NextToken - every URL call will return the next token to be used in the following URL (call it parameter)</para>
        /// <para>PageToken - when should we shift the page</para>
        /// </summary>
        /// <value>
        /// The name of the paging method.
        /// </value>
        [JsonProperty]
        public virtual string PagingMethod { get; set; }

        /// <summary>
        /// Gets or sets The response field where the NextPageURL can be found and mapped on
        /// </summary>
        /// <value>
        /// The field of the next page URL.
        /// </value>
        [JsonProperty(PropertyName = "NextPageURL")]
        public virtual string NextPageUrl { get; set; }

        /// <summary>
        /// Gets or sets The response field where the NextToken can be found and mapped on
        /// </summary>
        /// <value>
        /// The field of the next token.
        /// </value>
        [JsonProperty]
        public virtual string NextToken { get; set; }

        /// <summary>
        /// Headers sent on the paging calls.
        /// </summary>
        [JsonProperty]
        public virtual IDictionary<string, string> Headers { get; set; }

        /// <summary>
        /// When this list is empty, query parameters are used for paging; otherwise these values
        /// are consumed in order as path parameters.
        /// </summary>
        [JsonProperty]
        public virtual IList<string> PathParameters { get; set; }       // empty => Use Query parameters, otherwise path parameters queue

        /// <summary>
        /// Query parameters added or replaced on each page request.
        /// </summary>
        [JsonProperty]
        public virtual IDictionary<string, string> QueryParameters { get; set; }

        /// <summary>
        /// Name of the action that paging applies to.
        /// </summary>
        [JsonProperty]
        public virtual string Action { get; set; }

        /// <summary>
        /// Post parameters added or replaced on each page request.
        /// </summary>
        [JsonProperty]
        public virtual IDictionary<string, string> PostParameters { get; set; }

        /// <summary>
        /// Paging holds only simple values and collections, so the base proxy copy is used as is.
        /// </summary>
        protected override PagingConfig Instance() => this;
    }
}
