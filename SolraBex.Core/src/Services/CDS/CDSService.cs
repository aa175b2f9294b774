namespace SolraBex.Services.CDS
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.IO.Compression;
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Reflection;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Web;
    using System.Xml.Serialization;

    using Platform.Diagnostics;
    using Platform.Utility;

    using SolraBex.Diagnostics.Logging;
    using SolraBex.Diagnostics.Metrics;
    using SolraBex.Services.Authentication;
    using SolraBex.Services.Backoff;
    using SolraBex.Utility;

    public partial class CDSService
    {
        public const string KindFile = "FILE";
        public const string KindFolder = "FOLDER";
        public const string PatchOperation = "PATCH";
        private const string ApplicationOctetStream = "application/octet-stream";

        private static readonly Logger _log = LogManager.GetLogger(typeof(CDSService));
        private static long _messagesSent;

        private readonly CDSAuthentication _cdsAuthentication;
        private readonly AuthenticatedClientProvider _httpClientProvider;
        private readonly CancellationToken _cancellationTokenGlobal;
        private readonly RetryHandler _retryHandler;
        private TaskCompletionSource<bool> _accountValidator = new TaskCompletionSource<bool>();
        private CDSResponse<CDSGetEndpointResponse> _endpointResponse;
        private Task<CDSResponse<CDSGetEndpointResponse>> _endpointTask;

        public CDSService(CDSAuthentication cdsAuthentication, AuthenticatedClientProvider httpClientProvider, CancellationToken cancellationToken, NetworkDetector detector)
        {
            _cdsAuthentication = Require.IsNotNull(cdsAuthentication, () => cdsAuthentication);
            _httpClientProvider = Require.IsNotNull(httpClientProvider, () => httpClientProvider);
            _cancellationTokenGlobal = cancellationToken;
            _retryHandler = new CDSRetryHandler(detector);
        }

        /// <summary>
        /// The owner name under which this application's node properties are kept.
        /// </summary>
        public string FriendlyName
        {
            get { return _cdsAuthentication.AppIdFriendlyName; }
        }

        /// <summary>
        /// Forgets the endpoint and account check of the previous user; a validation still being
        /// awaited keeps its source, so its waiters get the next result.
        /// </summary>
        public void Reset()
        {
            _endpointResponse = null;
            _endpointTask = null;
            if (_accountValidator.Task.IsCompleted)
            {
                _accountValidator = new TaskCompletionSource<bool>();
            }
        }

        /// <summary>
        /// Builds a request for baseUri + relativeUri. The request object's public properties that
        /// are set go into the query string (under their XmlElement name where one is given), the
        /// app id goes into its header, data becomes the body and language the Accept-Language.
        /// </summary>
        private static HttpRequestMessage BuildRequest<T>(Uri baseUri, Uri relativeUri, HttpMethod httpMethod, T request, string appIdentificator, byte[] data = null, string language = null)
        {
            var uriBuilder = new UriBuilder(new Uri(baseUri, relativeUri));
            var query = HttpUtility.ParseQueryString(uriBuilder.Query);
            foreach (var property in request.GetType().GetProperties())
            {
                var value = property.GetValue(request);
                if (value == null || (property.PropertyType.IsValueType && value.Equals(Activator.CreateInstance(property.PropertyType))))
                {
                    continue;
                }
                var element = property.GetCustomAttribute<XmlElementAttribute>();
                var text = Convert.ToString(value, CultureInfo.InvariantCulture);
                query[element != null ? element.ElementName : property.Name] = value is bool ? text.ToLowerInvariant() : text;
            }
            uriBuilder.Query = query.ToString();

            var httpRequestMessage = new HttpRequestMessage(httpMethod, uriBuilder.Uri);
            httpRequestMessage.Headers.Add(CDSConfiguration.AppIdHeaderName, appIdentificator);
            if (data != null)
            {
                httpRequestMessage.Content = new ByteArrayContent(data);
            }
            if (!string.IsNullOrEmpty(language))
            {
                httpRequestMessage.Headers.AcceptLanguage.Add(new StringWithQualityHeaderValue(language));
            }
            return httpRequestMessage;
        }

        /// <summary>
        /// A new message for the same call, its query carrying the list parameters as they are now
        /// (the next page's startToken).
        /// </summary>
        private static HttpRequestMessage ModifyListRequest(HttpRequestMessage httpRequestMessage, CDSStandardListRequestParameters standardListRequest)
        {
            var appId = httpRequestMessage.Headers.GetValues(CDSConfiguration.AppIdHeaderName).First();
            var result = BuildRequest(httpRequestMessage.RequestUri, new Uri(string.Empty, UriKind.Relative), httpRequestMessage.Method, standardListRequest, appId);
            foreach (var property in httpRequestMessage.Properties)
            {
                result.Properties[property.Key] = property.Value;
            }
            return result;
        }

        private static CDSResponse<T> GetResponse<T>(CDSResponse<List<T>> response)
        {
            if (response.Status == RequestStatus.Success)
            {
                return new CDSResponse<T>(response.Status, response.Content.FirstOrDefault(), response.OriginalResponseStatusCode);
            }
            return new CDSResponse<T>(response.Status, response.OriginalResponseStatusCode);
        }

        /// <summary>
        /// A bare response with the call's status code, for the retry handler to judge.
        /// </summary>
        private static HttpResponseMessage MapToOfficialMessage(HttpStatusCode statusCode)
        {
            return new HttpResponseMessage(statusCode);
        }

        public static CancellationTokenSource CombineCancellationTokens(CancellationToken? first, CancellationToken? second)
        {
            return CancellationTokenSource.CreateLinkedTokenSource(first ?? CancellationToken.None, second ?? CancellationToken.None);
        }

        private static class LogEvents
        {
            public static readonly LogEventTemplate AccountValidationError = new LogEventTemplate.Builder { Level = Level.Error, Name = "AccountValidationError", Message = "The account could not be validated" }.Build();
            public static readonly LogEventTemplate FileAccessError = new LogEventTemplate.Builder { Level = Level.Error, Name = "FileAccessError", Message = "Method={0}, File='{1}'" }.Build();
            public static readonly LogEventTemplate FormatException = new LogEventTemplate.Builder { Level = Level.Error, Name = "FormatException", Message = "Method={0}" }.Build();
            public static readonly LogEventTemplate GeneralException = new LogEventTemplate.Builder { Level = Level.Error, Name = "GeneralException", Message = "Method={0}" }.Build();
            public static readonly LogEventTemplate HttpRequestException = new LogEventTemplate.Builder { Level = Level.Warn, Name = "HttpRequestException", Message = "Method={0}" }.Build();
            public static readonly LogEventTemplate InvalidOperationException = new LogEventTemplate.Builder { Level = Level.Error, Name = "InvalidOperationException", Message = "Method={0}" }.Build();
            public static readonly LogEventTemplate MalformedRetailUrl = new LogEventTemplate.Builder { Level = Level.Warn, Name = "MalformedRetailUrl", Message = "RetailUrl='{0}'" }.Build();
            public static readonly LogEventTemplate ResponseError = new LogEventTemplate.Builder { Level = Level.Warn, Name = "ResponseError", Message = "Method={0}, Status={1}" }.Build();
            public static readonly LogEventTemplate ServiceCall = new LogEventTemplate.Builder { Level = Level.Debug, Name = "ServiceCall", Message = "Caller={0}, Elapsed={1}, Uri={2}" }.Build();
            public static readonly LogEventTemplate TotalChanged = new LogEventTemplate.Builder { Level = Level.Info, Name = "TotalChanged", Message = "Method={0}, {1}" }.Build();
            public static readonly LogEventTemplate WebException = new LogEventTemplate.Builder { Level = Level.Warn, Name = "WebException", Message = "Method={0}" }.Build();
        }

        /// <summary>
        /// Performs a standard service call whose response content holds multiple JSON responses.
        /// </summary>
        /// <typeparam name="ResponseType">The type of the response object.</typeparam>
        /// <param name="client">The http client to use to request the response.</param>
        /// <param name="httpRequestMessage">The request.</param>
        /// <param name="cancellationTokenNullable">
        /// The CancellationToken for the request.
        /// </param>
        /// <param name="compressed">
        /// True for requests with compressed content.
        /// </param>
        /// <returns>
        /// The typed CDS response containing the parsed responses.
        /// </returns>
        private static async Task<CDSResponse<List<ResponseType>>> GetResponses<ResponseType>(
            HttpClient client,
            HttpRequestMessage httpRequestMessage,
            bool compressed,
            CancellationToken? cancellationTokenNullable)
        {
            // Only the client is checked; the request message is passed on without a check.
            Require.IsNotNull(client, () => client);

            var requestStatusMethodName = "GetResponses";

            // ResponseContentRead makes the whole body arrive before this returns, which is what
            // lets every response in the content be parsed at once.
            var cdsResponse = await GetResponseMessage(
                client,
                httpRequestMessage,
                cancellationTokenNullable,
                HttpCompletionOption.ResponseContentRead,
                requestStatusMethodName);

            if (cdsResponse.Status == RequestStatus.Success)
            {
                // Only a successful call hands over the response message, and it is disposed here
                // once its content has been parsed.
                using (var httpResponseMessage = cdsResponse.Content)
                {
                    // The body is read in full before the message is disposed, so parsing never
                    // touches a disposed stream; the compressed flag must match how the service
                    // encoded the content or the parsed responses will be wrong.
                    var responseContent = await GetResponseString(httpResponseMessage, compressed, cancellationTokenNullable);
                    var responses = JsonUtility.ParseJsonResponses<ResponseType>(responseContent);
                    return new CDSResponse<List<ResponseType>>(cdsResponse.Status, responses, cdsResponse.OriginalResponseStatusCode);
                }
            }

            // On any non-success status no content is parsed, but the original HTTP status code is
            // carried through so callers can tell failures apart.
            return new CDSResponse<List<ResponseType>>(
                cdsResponse.Status,
                originalResponseStatusCode: cdsResponse.OriginalResponseStatusCode);
        }

        /// <summary>
        /// Adds a child node to a parent node.
        /// </summary>
        /// <param name="parentId">The node id of the parent of this child.</param>
        /// <param name="childId">The node id of the child.</param>
        /// <param name="cancellationTokenNullable">
        /// Cancellation Token in case user wants to cancel the execution of the service
        /// </param>
        /// <returns>Typed CDS Response containing information on the status of the service</returns>
        [SuppressMessage(
            "Microsoft.Reliability",
            "CA2007:DoNotDirectlyAwaitATask",
            Justification = "Suppress warning in favor of project global override to not use this rule.")]
        public async Task<CDSResponse<CDSAddChildResponse>> AddChild(
            string parentId,
            string childId,
            CancellationToken? cancellationTokenNullable = null)
        {
            Require.IsNotNull(parentId, () => parentId);
            Require.IsNotNull(childId, () => childId);

            // Every call first resolves the service endpoint; if that fails, the endpoint status
            // is returned as is and no request is sent.
            var cdsResponseEndpoint = await EndpointResponse();
            if (cdsResponseEndpoint.Status != RequestStatus.Success)
            {
                return new CDSResponse<CDSAddChildResponse>(cdsResponseEndpoint.Status);
            }

            var cdsEndpoint = cdsResponseEndpoint.Content;
            var contentBase = cdsEndpoint.metadataUrl;
            // Ids are substituted into the path unescaped, so an id containing a slash or a query
            // character changes the path that is requested.
            var contentRelative = "nodes/{parent}/children/{child}"
                                     .Replace("{parent}", parentId)
                                     .Replace("{child}", childId);
            // The path is kept relative so that it is resolved against the endpoint's metadata URL
            // by BuildRequest rather than standing on its own.
            var contentRelativeUri = new Uri(contentRelative, UriKind.Relative);
            // Linking a child uses PUT, and it sends no request body.
            var putMethod = HttpMethod.Put;
            var addChildRequestParameters = new CDSAddChildRequestParameters();
            var appId = _cdsAuthentication.AppId;

            var httpRequestMessage = BuildRequest(
                contentBase,
                contentRelativeUri,
                putMethod,
                addChildRequestParameters,
                appId);
            // The metric name is attached to the request itself so the call is recorded under
            // AddChild.
            ServiceMetric.SetMetricName(httpRequestMessage, ServiceCallName.AddChild);

            // The client is taken for the same base URL the request was built against, so
            // authentication matches the endpoint being called.
            var httpClient = _httpClientProvider.GetAuthenticatedHttpClient(contentBase);
            // Both the service-wide token and the caller's optional token are passed, so either
            // one can cancel the call.
            return await PerformStandardOperation<CDSAddChildResponse>(
                       httpClient,
                       httpRequestMessage,
                       _cancellationTokenGlobal,
                       cancellationTokenNullable);
        }

        /// <summary>
        /// Adds a property with the corresponding value to a node. 
        /// </summary>
        /// <remarks>Currently, the JSON utility does not support BOOLEANS in the response,
        /// therefore, we cannot support a boolean valueIn in this method. Please call
        /// GetProperty to determine what the value of a boolean property is.</remarks>
        /// <param name="id">The id of the node to update.</param>
        /// <param name="owner">The owner of the node.</param>
        /// <param name="key">The key representing the property.</param>
        /// <param name="valueIn">The value of the corresponding key.</param>
        /// <param name="cancellationTokenNullable">
        /// Cancellation Token in case user wants to cancel the execution of the service
        /// </param>
        /// <returns>Typed CDS Response containing information on the status of the service</returns>
        [SuppressMessage(
            "Microsoft.Reliability",
            "CA2007:DoNotDirectlyAwaitATask",
            Justification = "Suppress warning in favor of project global override to not use this rule.")]
        public async Task<CDSResponse<CDSAddPropertyResponse>> AddProperty(
            string id,
            string owner,
            string key,
            string valueIn,
            CancellationToken? cancellationTokenNullable = null)
        {
            Require.IsNotNull(id, () => id);
            Require.IsNotNull(owner, () => owner);
            Require.IsNotNull(key, () => key);
            // Unlike the other arguments, the value must also be non-empty, because it is the only
            // content of the request body.
            Require.IsNotNullOrEmpty(valueIn, () => valueIn);

            var cdsResponseEndpoint = await EndpointResponse();
            if (cdsResponseEndpoint.Status != RequestStatus.Success)
            {
                return new CDSResponse<CDSAddPropertyResponse>(cdsResponseEndpoint.Status);
            }

            var cdsEndpoint = cdsResponseEndpoint.Content;
            var contentBase = cdsEndpoint.metadataUrl;
            // The owner and key go into the path unescaped, in the order id, owner, key, so none
            // of them may contain path separators.
            var contentRelative = "nodes/{id}/properties/{owner}/{key}"
                                     .Replace("{id}", id)
                                     .Replace("{owner}", owner)
                                     .Replace("{key}", key);
            var contentRelativeUri = new Uri(contentRelative, UriKind.Relative);
            var putMethod = HttpMethod.Put;
            var addPropertyRequestParameters = new CDSAddPropertyRequestParameters();
            var appId = _cdsAuthentication.AppId;

            // NOTE: value cannot appear in the query parameters and cannot be an empty request body.
            // So, add the requestBody to send the value.
            var addPropertyRequestBody = new CDSAddPropertyRequestBody { value = valueIn };
            // The value is serialized to a JSON string and then to bytes, and those bytes become
            // the PUT body.
            var requestBodyData = JsonUtility.GetJsonString(addPropertyRequestBody);
            var requestBodyDataBytes = JsonUtility.GetJsonData(requestBodyData);
            var httpRequestMessage = BuildRequest(
                contentBase,
                contentRelativeUri,
                putMethod,
                addPropertyRequestParameters,
                appId,
                requestBodyDataBytes);
            // The metric name is attached to the request itself so the call is recorded under
            // AddProperty.
            ServiceMetric.SetMetricName(httpRequestMessage, ServiceCallName.AddProperty);

            var httpClient = _httpClientProvider.GetAuthenticatedHttpClient(contentBase);
            return await PerformStandardOperation<CDSAddPropertyResponse>(
                                  httpClient,
                                  httpRequestMessage,
                                  _cancellationTokenGlobal,
                                  cancellationTokenNullable);
        }

        /// <summary>
        /// Purges node(s) without requiring node ownership and with priority access to resources.
        /// </summary>
        /// <param name="nodeIdsIn">The node ids to purge.</param>
        /// <param name="recurseIn">True to recursively purge nodes, if necessary; false otherwise.</param>
        /// <param name="cancellationTokenNullable">
        ///     Cancellation Token in case user wants to cancel the execution of the service
        /// </param>
        /// <returns>Typed CDS Response containing information on the status of the service</returns>
        [SuppressMessage(
            "Microsoft.Reliability", 
            "CA2007:DoNotDirectlyAwaitATask", 
            Justification = "Suppress warning in favor of project global override to not use this rule.")]
        public async Task<CDSResponse<CDSBulkPurgeResponse>> BulkPurge(
            List<string> nodeIdsIn,
            bool recurseIn = false,
            CancellationToken? cancellationTokenNullable = null)
        {
            // A null list is rejected, but an empty list is still sent to the service as an empty
            // set of ids.
            Require.IsNotNull(nodeIdsIn, () => nodeIdsIn);

            var cdsResponseEndpoint = await EndpointResponse();
            if (cdsResponseEndpoint.Status != RequestStatus.Success)
            {
                return new CDSResponse<CDSBulkPurgeResponse>(cdsResponseEndpoint.Status);
            }

            var cdsEndpoint = cdsResponseEndpoint.Content;
            var contentBase = cdsEndpoint.metadataUrl;
            // Unlike the other calls, the bulk purge path comes from configuration rather than
            // being built from ids.
            var contentRelativeUri = CDSConfiguration.CDSRelativeUriBulkPurge.Value;
            var postMethod = HttpMethod.Post;
            // The recurse flag travels as a request parameter, while the ids travel in the JSON
            // body.
            var bulkPurgeRequestParameters = new CDSBulkPurgeRequestParameters { recurse = recurseIn };
            var appId = _cdsAuthentication.AppId;

            // All ids go in a single request body, so the body grows with the list and is never
            // split into batches.
            var bulkPurgeRequestBody = new CDSBulkPurgeRequestBody { nodeIds = nodeIdsIn };
            var requestBodyData = JsonUtility.GetJsonString(bulkPurgeRequestBody);
            var requestBodyDataBytes = JsonUtility.GetJsonData(requestBodyData);
            var httpRequestMessage = BuildRequest(
                contentBase,
                contentRelativeUri,
                postMethod,
                bulkPurgeRequestParameters,
                appId,
                requestBodyDataBytes);
            // The metric name is attached to the request itself so the call is recorded under
            // BulkPurge.
            ServiceMetric.SetMetricName(httpRequestMessage, ServiceCallName.BulkPurge);

            var httpClient = _httpClientProvider.GetAuthenticatedHttpClient(contentBase);
            return await PerformStandardOperation<CDSBulkPurgeResponse>(
                                  httpClient,
                                  httpRequestMessage,
                                  _cancellationTokenGlobal,
                                  cancellationTokenNullable);
        }
    }
}
