/*
 * Pulls records from a REST endpoint described by an ActionConfig, page by page, and hands each
 * transformed document to callbacks and to the ambient RestExecutionContext. ExecuteActionAsync
 * drives a loop that calls NextAsync. NextAsync runs the current request delegate, parses the body
 * to BSON, checks an optional status field and picks the records by DataPath; when paging is
 * configured, it lets GetNext swap the request delegate for the next page. The fields current,
 * isClosed and restExecuter are the state these steps share: NextAsync writes them and
 * ExecuteActionAsync reads them after each await. Transformers are set up once in the constructor
 * and applied to every record through one ContainerTransformer.
 */
namespace Fenbeno.Connectors.SelriTo
{
    using System;
    using log4net;
    using MongoDB.Bson;
    using Newtonsoft.Json;
    using Fenbeno.Connectors.SelriTo.Configuration;
    using Fenbeno.Connectors.SelriTo.Transform;
    using RestSharp;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;

    public class RestRequestHandler
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(RestRequestHandler).Name);
        /// <summary>
        /// Marker written into nextUri after every response; with NextPageUrl paging, GetNext then
        /// overwrites it with the URL read from the body.
        /// </summary>
        private const string endOfFile = "eof";
        private readonly ActionConfig actionConfig;

        private readonly ContainerTransformer transformer;

        private readonly bool ignoreError;

        /// <summary>
        /// Next page URL for NextPageUrl paging; the delegate built in GetNext reads it when it
        /// runs, not when it is created.
        /// </summary>
        private string nextUri;

        /// <summary>
        /// Last value produced by NextAsync: a document, an array of records, or null when the
        /// source is exhausted or an ignored error occurred; ExecuteActionAsync reads it right
        /// after each NextAsync call.
        /// </summary>
        private BsonValue current;

        /// <summary>
        /// Request delegate run by NextAsync; it starts as the first-page request and GetNext
        /// replaces it for later pages, so the first call always goes to Base plus Path.
        /// </summary>
        private Func<Task<IRestResponse>> restExecuter;

        /// <summary>
        /// True once no further page will be fetched; NextAsync sets it before every request and
        /// only GetNext finding another page clears it.
        /// </summary>
        private bool isClosed;

        /// <summary>
        /// Documents counted across all ExecuteActionAsync calls on this instance; used only for
        /// logging.
        /// </summary>
        private int totalCount;

        public RestRequestHandler(ActionConfig actionConfig, bool ignoreError)
        {
            if (actionConfig == null) throw new ArgumentNullException(nameof(actionConfig));
            this.actionConfig = actionConfig;
            this.nextUri = null;
            this.ignoreError = ignoreError;
            isClosed = false;
            this.transformer = new ContainerTransformer();
            // Transformers are built once here from actionConfig.Transformation and reused for
            // every document this handler produces.
            BuildTransformation();
            restExecuter = RestExecuteAsync;
        }

        /// <summary>
        /// Called with the raw value of each NextAsync step, including the null that marks the end,
        /// before any transformation.
        /// </summary>
        internal Func<string, BsonValue, Task> OnNewData { get; set; }

        /// <summary>
        /// Called once per record after the transformers ran, with the action name as first
        /// argument.
        /// </summary>
        internal Func<string, BsonDocument, Task> OnNewDocument { get; set; }

        public bool IsClosed => isClosed;

        /// <summary>
        /// Fetches pages until at least numOfDocs documents were produced in this call or no page
        /// remains, then returns isClosed, so true means the source is used up. Pages are never
        /// split: with numOfDocs 10 and pages of 25 records, the first page yields 25 documents and
        /// the loop stops; with numOfDocs 0 one page is still fetched. A handler already closed
        /// returns false without a request.
        /// </summary>
        public async Task<bool> ExecuteActionAsync(int numOfDocs, CancellationToken cancellationToken)
        {
            logger.Debug($"ExecuteActionAsync - started fetching {actionConfig.ConfigPath}");
            if (isClosed)
            {
                return false;
            }
            int docCount = 0;
            bool hasMore;
            bool proceed;
            do
            {
                // Cancellation is checked only between pages; the token is not passed to a request
                // already running.
                if (cancellationToken.IsCancellationRequested)
                {
                    throw new TaskCanceledException();
                }
                // ignoreError turns failed responses into an end of data instead of an exception.
                hasMore = await NextAsync(ignoreError);
                if (OnNewData != null)
                {
                    // Fired before the null check, so subscribers also see the final null.
                    await OnNewData(actionConfig.Name, current);
                }
                // A null value comes from an empty body, an ignored error, or a DataPath that
                // found nothing; it ends the stream for good.
                if (current == null || current.IsBsonNull)
                {
                    isClosed = true;
                    break;
                }
                // A single document, as returned when neither DataPath nor paging is set, counts
                // as one record and ends this call without looking at hasMore.
                if (current.BsonType == BsonType.Document)
                {
                    // The transformed result, not the raw value, goes to OnNewDocument and to the
                    // context.
                    var doc = await transformer.Transform(current.AsBsonDocument);
                    ++docCount;
                    if (OnNewDocument != null)
                    {
                        await OnNewDocument(actionConfig.Name, doc);
                    }
                    RestExecutionContext.Current?.AddCurrentDocToContext(actionConfig.ConfigPath, doc);
                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug($"ExecuteActionAsync: {actionConfig.ConfigPath}, finished fetching.");
                    }
                    break;
                }
                // Otherwise current is treated as an array whose elements are documents; each
                // element becomes one record.
                foreach (var value in current.AsBsonArray)
                {
                    var doc = await transformer.Transform(value.AsBsonDocument);
                    ++docCount;
                    if (OnNewDocument != null)
                    {
                        await OnNewDocument(actionConfig.Name, doc);
                    }
                    RestExecutionContext.Current?.AddCurrentDocToContext(actionConfig.ConfigPath, doc);
                }
                // docCount is cumulative for this call, so several pages may be read until the sum
                // reaches numOfDocs.
                proceed = docCount < numOfDocs;

                if (logger.IsDebugEnabled)
                {
                    logger.Debug($"ExecuteActionAsync: {actionConfig.ConfigPath}, proceed= {proceed && !isClosed}");
                }
            } while (proceed && hasMore);
            totalCount += docCount;
            if (logger.IsDebugEnabled)
            {
                logger.Debug($"ExecuteActionAsync: {actionConfig.ConfigPath}, stopped, retreived {docCount} document(s), totally retreived {totalCount} document(s),  hasMore = {!isClosed}");
            }
            return isClosed;
        }

        /// <summary>
        /// Runs restExecuter once and stores the extracted records in current; the result is true
        /// only when paging found a further page. With ignore set, a failed response or a false
        /// status field becomes a null current instead of an exception.
        /// </summary>
        private async Task<bool> NextAsync(bool ignore = false)
        {
            // Set before the request so every early return below leaves the handler closed; only
            // the last line can reopen it.
            isClosed = true;
            var response = await restExecuter();

            nextUri = endOfFile;
            // IsSuccessful needs a status from 200 to 399 and a completed transport, so a redirect
            // status passes and a timeout does not.
            if (!response.IsSuccessful())
            {
                if (ignore)
                {
                    current = BsonValue.Create(null);
                    return false;
                }
                // The message comes from HandleErrorResponse, which also logs the status line.
                throw new Exception(HandleErrorResponse(response));
            }
            // An empty or whitespace body ends the stream just as the last page does.
            if (string.IsNullOrWhiteSpace(response.Content))
            {
                current = BsonValue.Create(null);
                return false;
            }

            string result = response.Content.Trim();

            //A top-level JSON array is wrapped into a single JSON document
            //so that it can be parsed without errors
            if (result[0] == '[' && result[result.Length - 1] == ']')
            {
                // Any array is then reached under the "results" name, so DataPath must name it for
                // the data to be found, unless paging is set and DataPath is empty.
                result = $"{{\"results\" : {result} }}";
            }

            // BsonDocument.Parse throws on text that is not a JSON object, so a scalar body fails
            // here even with ignore set.
            var resultDocument = BsonDocument.Parse(result);
            Status statusConfig = actionConfig.StatusConfig;
            // A failure counts only when the status field exists and its text, a JSON string or
            // boolean, reads as false; a missing or unparsable field lets the page through.
            if (!string.IsNullOrWhiteSpace(statusConfig?.Reference) && resultDocument.IndexOfName(statusConfig.Reference) >= 0 && bool.TryParse(resultDocument[statusConfig.Reference].ToString(), out bool status) && !status)
            {
                if (ignore)
                {
                    current = BsonValue.Create(null);
                    return false;
                }
                // With ignore off, the error text comes from the configured Errors field when the
                // body has it; otherwise a generic message names the action.
                if (!string.IsNullOrWhiteSpace(statusConfig.Errors) && resultDocument.IndexOfName(statusConfig.Errors) >= 0)
                {
                    throw new Exception(resultDocument[statusConfig.Errors].ToString());
                }
                throw new Exception($"Failed to execute call for {actionConfig.Name}.");
            }
            // The whole parsed body, status fields included, is added before DataPath narrows it.
            RestExecutionContext.Current?.AddContentToContext(actionConfig.ConfigPath, resultDocument);
            // Without DataPath and paging the whole body is one record; a top-level array arrives
            // here as the wrapper document.
            if (string.IsNullOrEmpty(actionConfig.DataPath) && actionConfig.PagingConfig == null)
            {
                RestExecutionContext.Current?.AddCurrentResultsToContext(actionConfig.ConfigPath, resultDocument);
                current = resultDocument;
                return false;
            }
            var data = GetData(actionConfig, resultDocument);
            if (data == null || data.IsBsonNull)
            {
                // Current becomes null and the handler closes, so ExecuteActionAsync stops at this
                // page.
                current = null;
                isClosed = true;
                return false;
            }
            // Added after the null check, so a data path that finds nothing leaves no results in the
            // context.
            RestExecutionContext.Current?.AddCurrentResultsToContext(actionConfig.ConfigPath, data);
            current = data;
            // Without paging, one page is all there is.
            if (actionConfig.PagingConfig == null)
            {
                isClosed = true;
                return false;
            }
            // GetNext both decides whether another page exists and installs the delegate that
            // fetches it.
            isClosed = !GetNext(resultDocument);
            return !isClosed;
        }

        /// <summary>
        /// Picks the records out of a parsed body by DataPath; an empty DataPath is accepted only
        /// for a top-level array, which NextAsync wrapped under "results".
        /// </summary>
        private static BsonValue GetData(ActionConfig actionConfig, BsonDocument resultDocument)
        {
            if (string.IsNullOrEmpty(actionConfig.DataPath))
            {
                // Passes both a wrapped top-level array and a body object that itself has a
                // "results" array; anything else is rejected.
                if (!resultDocument.GetValue("results", BsonNull.Value).IsBsonArray)
                {
                    string message = $"Action {actionConfig.Name}: Wrong data returned.Only json array is suported when DataPath has value. DataPath = {actionConfig.DataPath}";
                    logger.Warn(message);
                    throw new NotSupportedException(message);
                }
                return resultDocument["results"];
            }
            if (resultDocument.BsonType == BsonType.Document)
            {
                // A path that misses yields null, which NextAsync treats as the end of data.
                return GetJsonValueByPath(actionConfig.DataPath, resultDocument);
            }
            else
            {
                string message = $"Action {actionConfig.Name}: Wrong data returned.Only json document is suported when DataPath is empty.";
                logger.Warn(message);
                throw new NotSupportedException(message);
            }
        }

        /// <summary>
        /// Prepares the request for the following page and returns whether there is one.
        /// NextPageUrl takes priority over KeepUrl; with neither, paging stops after the first
        /// page.
        /// </summary>
        private bool GetNext(BsonDocument resultDocument)
        {
            string nextPageUrl = actionConfig.PagingConfig.NextPageUrl;
            if (!string.IsNullOrWhiteSpace(nextPageUrl))
            {
                if (resultDocument.BsonType != BsonType.Document)
                {
                    throw new NotSupportedException();
                }
                var nextUrl = GetJsonValueByPath(nextPageUrl, resultDocument);
                nextUri = nextUrl == null || nextUrl.BsonType == BsonType.Null? null : nextUrl.AsString;
                // The lambda reads nextUri when it runs, so it fetches the URL taken from the
                // latest page.
                restExecuter = () => ExecuteUrlAsync(nextUri)();
                // A missing, null or blank link ends the paging.
                bool proceed = nextUrl != null && nextUrl.BsonType != BsonType.Null && !string.IsNullOrWhiteSpace(nextUri);
                logger.Debug($"GetNext: nextPageUrl = {nextPageUrl} , proceed = {proceed}");
                return proceed;
            }
            if (actionConfig.PagingConfig.KeepUrl)
            {
                // NextToken is only tested for being set; its value is not read from the response
                // or added to the request here.
                string nextToken = actionConfig.PagingConfig.NextToken;
                if (string.IsNullOrWhiteSpace(nextToken))
                {
                    logger.Debug($"GetNext: stopping, no more data.");
                    return false;
                }
                // Rebuilds the request on every call from actionConfig, with the paging headers
                // and parameters added, so every later page is built the same way.
                restExecuter = () =>
                {
                    RestClient client = new RestClient();
                    RestRequest request = BuildRequest(client);

                    var pagingHeaders = actionConfig.PagingConfig.Headers;
                    if (pagingHeaders != null)
                    {
                        // Paging headers go first and action headers with the same key are
                        // skipped, so a paging value wins.
                        request.AddHeaders(pagingHeaders);
                        if(actionConfig.Headers != null)
                        {
                            request.AddHeaders(actionConfig.Headers.Where(pair => !pagingHeaders.ContainsKey(pair.Key)).ToDictionary(pair => pair.Key, pair => pair.Value));
                        }
                    }
                    else
                    {
                        RestSharpExtensionMethods.AddHeaders(request, actionConfig.Headers);
                    }
                    var pagingQueryParams = actionConfig.PagingConfig.QueryParameters;
                    if (pagingQueryParams != null)
                    {
                        // Paging query values are added without array parameters; action values
                        // whose key a paging value already uses are dropped, while
                        // ArrayQueryParameters are added in full.
                        request.AddQueryParameters(pagingQueryParams, null);
                        if (actionConfig.QueryParameters != null)
                        {
                            request.AddQueryParameters(actionConfig.QueryParameters.Where(pair => !pagingQueryParams.ContainsKey(pair.Key)).ToDictionary(pair => pair.Key, pair => pair.Value), actionConfig.ArrayQueryParameters);
                        }
                        else
                        {
                            // QueryParameters is null on this branch, so only the array parameters
                            // are added.
                            request.AddQueryParameters(actionConfig.QueryParameters, actionConfig.ArrayQueryParameters);
                        }
                    }
                    else
                    {
                        request.AddQueryParameters(actionConfig.QueryParameters, actionConfig.ArrayQueryParameters);
                    }
                    var pagingPostParams = actionConfig.PagingConfig.PostParameters;
                    if (pagingPostParams != null)
                    {
                        // Same merge as for query parameters; AddPostParameters does nothing
                        // unless the method is POST.
                        request.AddPostParameters(pagingPostParams, null);
                        if (actionConfig.PostParameters != null)
                        {
                            request.AddPostParameters(actionConfig.PostParameters.Where(pair => !pagingPostParams.ContainsKey(pair.Key)).ToDictionary(pair => pair.Key, pair => pair.Value), actionConfig.ArrayPostParameters);
                        }
                        else
                        {
                            request.AddPostParameters(actionConfig.PostParameters, actionConfig.ArrayPostParameters);
                        }
                    }
                    else
                    {
                        request.AddPostParameters(actionConfig.PostParameters, actionConfig.ArrayPostParameters);
                    }
                    
                    if (actionConfig.Body != null)
                    {
                        // The JSON body is sent unchanged on every page.
                        request.AddParameter("application/json", actionConfig.Body.ToString(Formatting.None), ParameterType.RequestBody);
                    }
                    if (logger.IsDebugEnabled)
                    {
                        var uri = client.BuildUri(request).AbsoluteUri;
                        logger.Debug($"executing request: {uri}");
                    }
                    var cancellationTokenSource = new CancellationTokenSource();

                    return client.ExecuteTaskAsync(request, cancellationTokenSource.Token);
                };
                logger.Debug($"GetNext: nextToken={nextToken}, proceed= true");
                return true;
            }
            return false;
        }

        /// <summary>
        /// Wraps a request to an absolute next-page URL; a blank URL yields a null response rather
        /// than a request, and new Uri throws on a relative link.
        /// </summary>
        private Func<Task<IRestResponse>> ExecuteUrlAsync(string uri) 
        {
            return async () =>
            {
                if (string.IsNullOrWhiteSpace(uri))
                {
                    return null;
                }
                var target = new Uri(uri);
                var client = new RestClient(target);
                var request = new RestRequest();
                // Action headers are sent only when the link has the same scheme, host and port as
                // Base, so they are not passed to another server.
                if (IsSameOriginAsBase(target))
                {
                    RestSharpExtensionMethods.AddHeaders(request, actionConfig.Headers);
                }
                if (logger.IsDebugEnabled)
                {
                    var addrs = client.BuildUri(request).AbsoluteUri;
                    logger.Debug($"executing request: {addrs}");
                }
                var cancellationTokenSource = new CancellationTokenSource();
                return await client.ExecuteTaskAsync(request, cancellationTokenSource.Token);
            };
        }

        /// <summary>
        /// Compares scheme, host and port case-insensitively; a Base that does not parse as an
        /// absolute URI counts as a different origin.
        /// </summary>
        private bool IsSameOriginAsBase(Uri target)
        {
            Uri baseUri;
            return Uri.TryCreate(actionConfig.Base, UriKind.Absolute, out baseUri)
                && Uri.Compare(baseUri, target, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0;
        }

        /// <summary>
        /// Builds the first-page request from Base, Path, headers, query and post parameters and
        /// the optional JSON body.
        /// </summary>
        private async Task<IRestResponse> RestExecuteAsync()
        {
            RestClient client = new RestClient();

            RestRequest request = BuildRequest(client);

            RestSharpExtensionMethods.AddHeaders(request, actionConfig.Headers);
            request.AddQueryParameters(actionConfig.QueryParameters, actionConfig.ArrayQueryParameters);
            request.AddPostParameters(actionConfig.PostParameters, actionConfig.ArrayPostParameters);
            if(actionConfig.Body != null)
            {
                request.AddParameter("application/json", actionConfig.Body.ToString(Formatting.None), ParameterType.RequestBody);
            }
            if (logger.IsDebugEnabled)
            {
                var uri = client.BuildUri(request).AbsoluteUri;
                logger.Debug($"executing request: {uri}");
            }

            var cancellationTokenSource = new CancellationTokenSource();
            return await client.ExecuteTaskAsync(request, cancellationTokenSource.Token);
        }

        /// <summary>
        /// new Uri throws when Base is missing or not an absolute URL.
        /// </summary>
        private RestRequest BuildRequest(RestClient client)
        {
            var baseUrl = actionConfig.Base;
            client.BaseUrl = new Uri(baseUrl);
            logger.Debug($"creating a rest client : {actionConfig.Base}");
            var request = new RestRequest(BuildPathParameters(actionConfig), actionConfig.Method);
            if (logger.IsDebugEnabled)
            {
                logger.Debug($"creating a request for resource:{request.Resource}");
            }

            return request;
        }

        /// <summary>
        /// Fills {0}, {1} placeholders in Path with PathParameters in order: Path
        /// "items/{0}/orders" with ["42"] gives "items/42/orders". Without parameters the path is
        /// used as it stands.
        /// </summary>
        private static string BuildPathParameters(ActionConfig actionConfig) 
        {
            var path = actionConfig.Path;
            var pathParams = actionConfig.PathParameters;
            if (pathParams != null && pathParams.Count > 0)
            {
                // string.Format throws when Path names more placeholders than there are
                // parameters.
                path = string.Format(path, pathParams.Cast<object>().ToArray());
            }
            return path;
        }

        /// <summary>
        /// Walks a dot-separated path through nested documents; empty segments are dropped, so
        /// "a..b" equals "a.b" and an empty path returns the document itself. Returns null when a
        /// segment is missing or a value on the way is an array or scalar, while a field holding
        /// JSON null comes back as BsonNull.
        /// </summary>
        private static BsonValue GetJsonValueByPath(string jsonPath, BsonDocument document)
        {
            var segments = jsonPath.Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
            BsonValue current = document;
            foreach (var segment in segments)
            {
                if (current.BsonType != BsonType.Document)
                {
                    //it's a dead end, nothing more to iterate
                    return null;
                }
                if (current.AsBsonDocument.IndexOfName(segment) < 0)
                {
                    //can't find better result
                    return null;
                }
                current = current[segment];
            }

            return current;
        }
        
        /// <summary>
        /// Logs the status line and any transport exception, and returns the message for the thrown
        /// exception. A failing status code wins over the exception text, which is then only
        /// logged; when neither applies, the returned message is empty.
        /// </summary>
        private string HandleErrorResponse(IRestResponse response)
        {
            string statusLine = $"{(int)response.StatusCode} {response.StatusCode} - {response.StatusDescription}";
            var responseStatus = $"Response status: {statusLine}";

            string message = string.Empty;

            // status code indicates error
            if (!response.StatusCode.IsSuccessfulStatusCode() && string.IsNullOrWhiteSpace(message))
            {
                message = $"Rest Action [{actionConfig.Name}] : An error occurred while processing the request - {response.StatusDescription}";
            }

            // rest client raised an exception
            if (response.ErrorException != null)
            {
                if (string.IsNullOrWhiteSpace(message))
                {
                    message = $"Rest Action [{actionConfig.Name}] : An exception occurred while processing the request - {response.ErrorException.Message}";
                }
                responseStatus += ", Exception: " + response.ErrorException;
            }
            logger.ErrorFormat($"Error response: {responseStatus}");
            return message;
        }

        /// <summary>
        /// Registers transformers in a fixed order: excluded properties, include-only list,
        /// renames, type changes, then one per linked table. ToDictionary throws on a repeated
        /// property name, so duplicate entries make the constructor fail.
        /// </summary>
        private void BuildTransformation()
        {
            var transformConfig = actionConfig.Transformation;
            if (transformConfig == null)
                return;

            var excludeList = transformConfig.ExcludeList;
            if (excludeList != null && excludeList.Count > 0)
            {
                this.transformer.AddTransformer(new ExcludedPropertiesTransformer(excludeList));
            }

            var includeList = transformConfig.IncludeList;
            if (includeList != null && includeList.Count > 0)
            {
                this.transformer.AddTransformer(new IncludeOnlyPropertiesTransformer(includeList));
            }

            var propertyTransformations = transformConfig.TransformProperties;
            if (propertyTransformations != null && propertyTransformations.Count > 0)
            { 
                Dictionary<string, string> propsMapping = propertyTransformations.ToDictionary(tp => tp.Name, tp => tp.TargetName);
                this.transformer.AddTransformer(new PropertiesTransformer(propsMapping));
            }

            var typeTransformations = transformConfig.TransformTypes;
            if (typeTransformations != null && typeTransformations.Count > 0)
            {
                Dictionary<string, BsonType> propTypeMapping = typeTransformations.ToDictionary(tp => tp.Name, tp => tp.TargetType);
                this.transformer.AddTransformer(new TypesTransformer(propTypeMapping));
            }

            var linkedTables = transformConfig.LinkedTables;
            if (linkedTables != null && linkedTables.Count > 0)
            {
                foreach (var linkedTable in linkedTables)
                {
                    this.transformer.AddTransformer(new LinkTableTransformer(linkedTable, actionConfig));
                }
            }
        }
    }
}
