/*
 * Extension helpers for RestSharp that decide whether a response succeeded and copy header, query
 * and post dictionaries onto a request, skipping null dictionaries. The request handler uses them
 * for both first-page and paging requests.
 */
using System.Collections.Generic;
using System.Net;
using RestSharp;

namespace Fenbeno.Connectors.SelriTo
{
    public static class RestSharpExtensionMethods
    {
        /// <summary>
        /// Both checks must pass: a 200–399 status and a transport that completed, so a response
        /// that timed out or failed to connect is a failure whatever its status.
        /// </summary>
        public static bool IsSuccessful(this IRestResponse response) => response.StatusCode.IsSuccessfulStatusCode() && response.ResponseStatus == ResponseStatus.Completed;
        public static bool IsSuccessfulStatusCode(this HttpStatusCode responseCode)
        {
            int statusCode = (int)responseCode;
            // Redirect codes 300–399 count as success here as well.
            return statusCode >= 200 && statusCode <= 399;
        }
        public static void AddHeaders(this RestRequest request, IDictionary<string, string> headers)
        {
            if (headers != null)
            {
                foreach (var header in headers)
                {
                    request.AddHeader(header.Key, header.Value);
                }
            }
        }

        /// <summary>
        /// Plain values go first, then each list value is added under its key, so "ids" with
        /// ["1","2"] gives ids=1&amp;ids=2. A null array dictionary stops after the plain values.
        /// </summary>
        public static void AddQueryParameters(this RestRequest request, 
                                              IDictionary<string, string> queryParameters,
                                              IDictionary<string, IList<string>> arrayQueryParameters)
        {
            if(queryParameters != null)
            {
                foreach (var param in queryParameters)
                {
                    request.AddQueryParameter(param.Key, param.Value);
                }
            }
            if(arrayQueryParameters == null)
            {
                return;
            }
            foreach (var queryParams in arrayQueryParameters)
            {
                foreach (var param in queryParams.Value)
                {
                    request.AddQueryParameter(queryParams.Key, param);
                }
            }
        }
        public static void AddPostParameters(this RestRequest request,
                                             IDictionary<string, string> postParameters,
                                             IDictionary<string, IList<string>> arrayPostParameters)
        {
            // For GET or any other method, post parameters are ignored without error.
            if (request.Method != Method.POST)
            {
                return;
            }
            if (postParameters != null)
            {
                foreach (var param in postParameters)
                {
                    request.AddParameter(param.Key, param.Value);
                }
            }
            if (arrayPostParameters == null)
            {
                return;
            }
            // Each list value becomes its own parameter with the same name.
            foreach (var postParams in arrayPostParameters)
            {
                foreach (var param in postParams.Value)
                {
                    request.AddParameter(postParams.Key, param);
                }
            }
        }
    }
}
