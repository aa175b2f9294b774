/*
 * Sends trash and node-update requests to the cloud drive metadata service, validates the user's
 * account and stores its domain and signup country, and opens upload and response streams. Trash
 * and UpdateNode follow the same path: resolve the endpoint, build a request against its
 * metadataUrl with the app id, tag it with a metric name, then run it through
 * PerformStandardOperation with both the global and the per-call cancellation token.
 * ValidateAccount completes the shared _accountValidator source, and on failure replaces it with a
 * new, uncompleted one.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using SolraBex;
using SolraBex.Diagnostics.Metrics;
using SolraBex.UXModels.Transfer;
using SolraBex.Utility;
using Platform;
using Platform.Diagnostics;

namespace SolraBex.Services.CDS
{
    public partial class CDSService
    {
        /// <summary>Trash the specified id.</summary>
        /// <param name="id">           The identifier.</param>
        /// <param name="recurseIn">    if set to <c>true</c>[recurse in].</param>
        /// <param name="cancellationTokenNullable"></param>
        /// <returns>A Task.</returns>
        public async Task<CDSResponse<CDSTrashResponse>> Trash(string id, bool recurseIn, CancellationToken? cancellationTokenNullable = null)
        {
            Require.IsNotNull(id, () => id);

            var endpointResponse = await EndpointResponse();

            if (endpointResponse.Status == RequestStatus.Success)
            {
                CDSGetEndpointResponse endpointResult = endpointResponse.Content;

                var requestUri = endpointResult.metadataUrl;
                // The id goes into the relative path as given, with no escaping; for example, id
                // "abc" gives "trash/abc", which is passed to BuildRequest along with metadataUrl.
                var operationUri = new Uri("trash/{id}".Replace("{id}", id), UriKind.Relative);
                HttpMethod httpMethod = HttpMethod.Put;

                // The caller's recurse choice travels as a request parameter, not in a body.
                CDSTrashRequestParameters parameters = new CDSTrashRequestParameters()
                {
                    recurse = recurseIn
                };

                var appId = _cdsAuthentication.AppId;

                var httpRequest = CDSService.BuildRequest(requestUri, operationUri, httpMethod, parameters, appId);

                httpRequest.SetMetricName(ServiceCallName.Trash);

                var httpClient = _httpClientProvider.GetAuthenticatedHttpClient(requestUri);

                return await CDSService.PerformStandardOperation<CDSTrashResponse>(httpClient, httpRequest, _cancellationTokenGlobal, cancellationTokenNullable);
            }

            // When the endpoint lookup fails, no request is sent, and the result carries only the
            // lookup's status with no content.
            return new CDSResponse<CDSTrashResponse>(endpointResponse.Status);
        }

        /// <summary>Updates the node.</summary>
        /// <param name="id">      The identifier.</param>
        /// <param name="metadata">The metadata.</param>
        /// <param name="cancellationTokenNullable"></param>
        /// <returns>A Task.</returns>
        public async Task<CDSResponse<CDSUpdateNodeResponse>> UpdateNode(string id, CDSDataItem metadata, CancellationToken? cancellationTokenNullable = null)
        {
            Require.IsNotNull(id, () => id);
            Require.IsNotNull(metadata, () => metadata);

            // These two fields are cleared on the caller's own instance before serialization, so
            // the caller sees them set to null after the call.
            metadata.kind = null;
            metadata.contentProperties = null;

            var endpointResponse = await EndpointResponse();

            if (endpointResponse.Status == RequestStatus.Success)
            {
                CDSGetEndpointResponse endpointResult = endpointResponse.Content;

                var requestUri = endpointResult.metadataUrl;
                var operationUri = new Uri("nodes/{id}".Replace("{id}", id), UriKind.Relative);
                // PATCH is built from the PatchOperation constant, because HttpMethod is created
                // here by name rather than taken from a static member.
                var httpMethod = new HttpMethod(CDSService.PatchOperation);
                CDSUpdateNodeParameters parameters = new CDSUpdateNodeParameters();
                var appId = _cdsAuthentication.AppId;
                // The metadata is serialized to JSON and then turned into the body data that
                // BuildRequest attaches.
                var json = JsonUtility.GetJsonString(metadata);
                var data = JsonUtility.GetJsonData(json);

                var httpRequest = CDSService.BuildRequest(requestUri, operationUri, httpMethod, parameters, appId, data);

                httpRequest.SetMetricName(ServiceCallName.UpdateNode);

                var httpClient = _httpClientProvider.GetAuthenticatedHttpClient(requestUri);

                return await CDSService.PerformStandardOperation<CDSUpdateNodeResponse>(httpClient, httpRequest, _cancellationTokenGlobal, cancellationTokenNullable);
            }

            return new CDSResponse<CDSUpdateNodeResponse>(endpointResponse.Status);
        }

        /// <summary>
        /// Returns the retail domain parsed from the endpoint's retailUrl, or the stored domain if
        /// validation succeeded but parsing did not, or an empty string if validation failed.
        /// </summary>
        public async Task<string> ValidateAccount(CancellationToken? cancellationTokenNullable = null)
        {
            var accountValidationSuccess = false;
            string retailDomain = null;
            string countryAtSignup = null;

            try
            {
                var endpointResponse = await this.EndpointResponseResolve();
                if (endpointResponse.Status == RequestStatus.Success)
                {
                    // Account info is fetched only for an existing customer, and it counts as
                    // valid only if its accepted terms equal the current TermsOfUseVersion.
                    if (endpointResponse.Content.customerExists)
                    {
                        var getAccountInfoResponse = await GetAccountInfo(endpointResponse, cancellationTokenNullable);
                        accountValidationSuccess = getAccountInfoResponse.Status == RequestStatus.Success && getAccountInfoResponse.Content.termsOfUse == Constants.TermsOfUseVersion;
                    }

                    // This covers a missing customer, a failed info call and an outdated terms
                    // version; each runs SetupAccount with the current version.
                    if (!accountValidationSuccess)
                    {
                        var setupAccountResponse = await SetupAccount(endpointResponse, Constants.TermsOfUseVersion, cancellationTokenNullable);
                        accountValidationSuccess = setupAccountResponse.Status == RequestStatus.Success;
                    }
                }

                if (accountValidationSuccess)
                {
                    _accountValidator.SetResult(true);
                    var retailUri = endpointResponse.Content.retailUrl;
                    countryAtSignup = endpointResponse.Content.countryAtSignup;
                    try
                    {
                        //awkward uri formation to make domain generic (www.amazon.com, co.uk, etc...)
                        var urlToParse = new Uri("https://" + retailUri);
                        retailDomain = urlToParse.Authority.Split(separator: new[] { '.' }, count: 2)[1];
                    }
                    catch (Exception ex)
                    {
                        _log.Event(LogEvents.MalformedRetailUrl, ex, retailUri);
                    }

                    if (!string.IsNullOrWhiteSpace(retailDomain) && accountValidationSuccess)
                    {
                        Configuration.UserInfo.Domain = retailDomain;
                    }

                    if (!string.IsNullOrWhiteSpace(countryAtSignup))
                    {
                        Configuration.UserInfo.AuthCountry = countryAtSignup;
                    }
                }
                else
                {
                    // Anything awaiting the current source sees false, and a fresh source replaces
                    // it for whatever awaits next.
                    _accountValidator.SetResult(false);
                    _accountValidator = new TaskCompletionSource<bool>();
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown, so the return below uses whatever state was
                // reached before the exception.
                _log.Event(LogEvents.AccountValidationError, ex);
            }

            return retailDomain ?? (accountValidationSuccess ? Configuration.UserInfo.Domain : string.Empty);
        }

        private async Task<Stream> GetFileStreamAsync(UploadItem uploadItem, CancellationToken? cancellationTokenNullable = null)
        {
            Stream stream = null;

            // An item with no cached stream opens one itself; a cached stream is rewound to
            // position 0 so reading starts from the beginning.
            if (uploadItem.FileStream == null)
            {
                stream = await uploadItem.GetFileStreamAsync(cancellationTokenNullable);                
            }
            else
            {
                stream = uploadItem.FileStream;
                stream.Position = 0;
            }

            // Both cases return the stream wrapped by NetworkCancellableStream.
            return stream.NetworkCancellableStream();
        }

        public static async Task<string> GetResponseString(HttpResponseMessage httpResponseMessage, bool compressed = false, CancellationToken? cancellationTokenNullable = null)
        {
            string retVal;
            Stream httpStream = await GetResponseStream(httpResponseMessage, cancellationTokenNullable);

            // A compressed body is gunzipped to text; otherwise the body is read as plain text,
            // and disposing the StreamReader also disposes httpStream.
            if (compressed)
            {
                retVal = await DataUtility.GZipReadToEndAsync(httpStream, cancellationTokenNullable);
            }
            else
            {
                using (var httpReader = new StreamReader(httpStream))
                {
                    retVal = await httpReader.ReadToEndAsync();
                }
            }

            return retVal;
        }
    }
}
