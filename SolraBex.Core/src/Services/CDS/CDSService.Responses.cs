/*
 * Sends HTTP requests for the CDS service and turns their outcome into a CDSResponse carrying a
 * RequestStatus category, so callers can choose to retry, throttle, re-authenticate or give up.
 * GetResponseMessage times and logs each send, then classifies failures by exception type and, for
 * HTTP errors, by status code. GetResponseStream then reads the body of a successful message.
 * PerformStandardOperation merges a global and a local cancellation token and passes the request
 * through GetResponses<T> and GetResponse<T>. The endpoint members cache one shared endpoint
 * result in _endpointResponse, started through _endpointTask, and List maps a list call's status
 * code through MapToOfficialMessage.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

using SolraBex.Services.CDS;
using SolraBex.Utility;

using Newtonsoft.Json;

using Platform;
using Platform.Diagnostics;

namespace SolraBex.Services.CDS
{
    public partial class CDSService
    {
        #region Public and Internal Attributes and Properties

        /// <summary>
        /// Every path either assigns a CDSResponse or rethrows a cancellation. Only the success
        /// case and the HttpRequestException path with a received response carry the
        /// HttpResponseMessage; the other catch branches return a bare status with no response or
        /// status code.
        /// </summary>
        public static async Task<CDSResponse<HttpResponseMessage>> GetResponseMessage(HttpClient httpClient, HttpRequestMessage httpRequestMessage, CancellationToken? cancellationTokenNullable = null, HttpCompletionOption completionOption = HttpCompletionOption.ResponseContentRead, [System.Runtime.CompilerServices.CallerMemberName] string caller = null)
        {
            var result = default(CDSResponse<HttpResponseMessage>);
            HttpResponseMessage httpResponse = null;
            // Stays empty unless a non-success response arrives, so the 403 over-quota test below
            // can only match text read from a failed response.
            string responseContent = String.Empty;

            try
            {
                // Make the outbound request
                var stopWatch = new Stopwatch();
                stopWatch.Start();
                // The token is passed only when supplied, so a null argument uses the overload
                // without a token.
                if (cancellationTokenNullable.HasValue)
                {
                    httpResponse = await httpClient.SendAsync(httpRequestMessage, completionOption, (CancellationToken)cancellationTokenNullable);
                }
                else
                {
                    httpResponse = await httpClient.SendAsync(httpRequestMessage, completionOption);
                }
                // Counted only after SendAsync returns; a send that throws is not counted.
                _messagesSent++;
                stopWatch.Stop();
                var elapsedTime = stopWatch.Elapsed;
                // With the default ResponseContentRead option, SendAsync finishes only after the
                // body is buffered, so the logged time includes the download as well as the round
                // trip.
                _log.Event(LogEvents.ServiceCall, caller, elapsedTime, httpRequestMessage.RequestUri);

                // Try to capture the actual reason this failed
                if (!httpResponse.IsSuccessStatusCode)
                {
                    // The body must be read before EnsureSuccessStatusCode throws, because
                    // afterwards only the catch block runs and it needs this text to tell
                    // over-quota 403s apart.
                    responseContent = await httpResponse.Content.ReadAsStringAsync();
                }

                // Throw an exception if not a valid status
                httpResponse.EnsureSuccessStatusCode();

                // Got a response
                result = new CDSResponse<HttpResponseMessage>(RequestStatus.Success, httpResponse, httpResponse.StatusCode);
            }

            catch (FormatException exception)
            {
                _log.Event(LogEvents.FormatException, exception, RuntimeUtility.MethodName());
                result = new CDSResponse<HttpResponseMessage>(RequestStatus.Fatal);
            }

            catch (HttpRequestException exception)
            {
                _log.Event(LogEvents.HttpRequestException, exception, RuntimeUtility.MethodName());
                // A null response means SendAsync itself threw, for example on a connection
                // failure, so there is no status code to classify.
                if (httpResponse == null)
                {
                    result = new CDSResponse<HttpResponseMessage>(RequestStatus.Unknown);
                }
                else
                {
                    // The HttpRequestException here comes from EnsureSuccessStatusCode, so the
                    // status code decides the category and the response is attached for the caller
                    // to inspect.
                    switch (httpResponse.StatusCode)
                    {
                        // --- Informational (1xx status codes) ---

                        case HttpStatusCode.Continue: // 100
                        case HttpStatusCode.SwitchingProtocols: // 101
                            {
                                // Informational codes 100 and 101 are treated as worth an
                                // immediate retry.
                                result = new CDSResponse<HttpResponseMessage>(RequestStatus.RetryNow, httpResponse, httpResponse.StatusCode);
                                break;
                            }

                        // --- Successful (2xx status codes) ---

                        case HttpStatusCode.OK: // 200
                        case HttpStatusCode.Created: // 201
                        case HttpStatusCode.Accepted: // 202
                        case HttpStatusCode.NonAuthoritativeInformation: // 203
                        case HttpStatusCode.NoContent: // 204
                        case HttpStatusCode.ResetContent: // 205
                        case HttpStatusCode.PartialContent: // 206
                            {
                                // These 2xx codes map to Success, the same category the try block
                                // gives a successful response.
                                result = new CDSResponse<HttpResponseMessage>(RequestStatus.Success, httpResponse, httpResponse.StatusCode);
                                break;
                            }

                        // --- Redirection (3xx status codes) ---

                        case HttpStatusCode.Found: // 302
                        case HttpStatusCode.SeeOther: // 303
                        case HttpStatusCode.NotModified: // 304
                        case HttpStatusCode.RedirectKeepVerb: // 307
                            {
                                // Only 302, 303, 304 and 307 map to RetryNow; the other redirects,
                                // 300, 301 and 305, fall under Fatal further down.
                                result = new CDSResponse<HttpResponseMessage>(RequestStatus.RetryNow, httpResponse, httpResponse.StatusCode);
                                break;
                            }

                        // --- Client Error (4xx status codes) ---

                        case HttpStatusCode.BadRequest: // 400
                            {
                                result = new CDSResponse<HttpResponseMessage>(RequestStatus.Fatal, httpResponse, httpResponse.StatusCode);
                                break;
                            }

                        case HttpStatusCode.Unauthorized: // 401
                        case HttpStatusCode.ProxyAuthenticationRequired: // 407
                            {
                                // Both server and proxy authentication failures map to
                                // Unauthorized, so callers handle them the same way.
                                result = new CDSResponse<HttpResponseMessage>(RequestStatus.Unauthorized, httpResponse, httpResponse.StatusCode);
                                break;
                            }

                        case HttpStatusCode.Forbidden: // 403
                            {
                                // Example: a 403 whose body contains Constants.OverQuotaString
                                // becomes OverQuota, while a 403 with any other body, or an empty
                                // one, becomes Fatal.
                                if (responseContent.Contains(Constants.OverQuotaString))
                                {
                                    result = new CDSResponse<HttpResponseMessage>(RequestStatus.OverQuota, httpResponse, httpResponse.StatusCode);
                                }
                                else
                                {
                                    result = new CDSResponse<HttpResponseMessage>(RequestStatus.Fatal, httpResponse, httpResponse.StatusCode);
                                }
                                break;
                            }

                        case HttpStatusCode.Conflict: // 409
                            {
                                // A 409 conflict is reported as Duplicate rather than as a
                                // failure.
                                result = new CDSResponse<HttpResponseMessage>(RequestStatus.Duplicate, httpResponse, httpResponse.StatusCode);
                                break;
                            }

                        case HttpStatusCode.RequestTimeout: // 408
                        case HttpStatusCode.GatewayTimeout: // 504
                            {
                                // Request and gateway timeouts map to RetryLater, unlike 503,
                                // which maps to Throttle below.
                                result = new CDSResponse<HttpResponseMessage>(RequestStatus.RetryLater, httpResponse, httpResponse.StatusCode);
                                break;
                            }

                        case HttpStatusCode.MultipleChoices: // 300
                        case HttpStatusCode.Moved: // 301
                        case HttpStatusCode.UseProxy: // 305
                        case HttpStatusCode.PaymentRequired: // 402
                        case HttpStatusCode.NotFound: // 404
                        case HttpStatusCode.MethodNotAllowed: // 405
                        case HttpStatusCode.NotAcceptable: // 406
                        case HttpStatusCode.Gone: // 410
                        case HttpStatusCode.LengthRequired: // 411
                        case HttpStatusCode.PreconditionFailed: // 412
                        case HttpStatusCode.RequestEntityTooLarge: // 413
                        case HttpStatusCode.RequestUriTooLong: // 414
                        case HttpStatusCode.UnsupportedMediaType: // 415
                        case HttpStatusCode.RequestedRangeNotSatisfiable: // 416
                        case HttpStatusCode.ExpectationFailed: // 417
                        case HttpStatusCode.InternalServerError: // 500
                        case HttpStatusCode.NotImplemented: // 501
                        case HttpStatusCode.BadGateway: // 502
                        case HttpStatusCode.HttpVersionNotSupported: // 505
                            {
                                // These client and server errors are not retried; the caller gets
                                // Fatal along with the response.
                                result = new CDSResponse<HttpResponseMessage>(RequestStatus.Fatal, httpResponse, httpResponse.StatusCode);
                                break;
                            }

                        case HttpStatusCode.UpgradeRequired: // 426
                        case HttpStatusCode.Unused: // 306
                            {
                                // 426 and 306 get Unknown rather than Fatal.
                                result = new CDSResponse<HttpResponseMessage>(RequestStatus.Unknown, httpResponse, httpResponse.StatusCode);
                                break;
                            }

                        case HttpStatusCode.ServiceUnavailable: // 503
                            {
                                // 503 is the only code mapped to Throttle.
                                result = new CDSResponse<HttpResponseMessage>(RequestStatus.Throttle, httpResponse, httpResponse.StatusCode);
                                break;
                            }

                        default:
                            {
                                // Any code not listed, such as 429, becomes Fatal.
                                result = new CDSResponse<HttpResponseMessage>(RequestStatus.Fatal, httpResponse, httpResponse.StatusCode);
                                break;
                            }
                    }
                }
            }

            catch (WebException exception)
            {
                _log.Event(LogEvents.WebException, exception, RuntimeUtility.MethodName());
                // A WebException is treated as transient, so RetryLater is returned with no
                // response attached.
                result = new CDSResponse<HttpResponseMessage>(RequestStatus.RetryLater);
            }

            catch (InvalidOperationException exception)
            {
                _log.Event(LogEvents.InvalidOperationException, exception, RuntimeUtility.MethodName());
                // Unlike a WebException, an InvalidOperationException is treated as permanent and
                // maps to Fatal.
                result = new CDSResponse<HttpResponseMessage>(RequestStatus.Fatal);
            }

            catch (OperationCanceledException)
            {
                // Cancellation propagates to the caller instead of becoming a status.
                // TaskCanceledException derives from OperationCanceledException, so it is rethrown
                // here as well.
                throw;
            }

            catch (Exception exception)
            {
                // Catch everything.  We need to handle all exceptions gracefully since someone started this task and does not care about the result.
                _log.Event(LogEvents.GeneralException, exception, RuntimeUtility.MethodName());
                result = new CDSResponse<HttpResponseMessage>(RequestStatus.Fatal);
            }

            return result;
        }

        /// <summary>
        /// Returns null instead of throwing when the message's status is not a success, so callers
        /// must check for null.
        /// </summary>
        public static async Task<Stream> GetResponseStream(HttpResponseMessage httpResponseMessage, CancellationToken? cancellationTokenNullable = null)
        {
            var result = default(Stream);

            if (httpResponseMessage.IsSuccessStatusCode)
            {
                if (cancellationTokenNullable.HasValue)
                {
                    var cancellationToken = (CancellationToken)cancellationTokenNullable;
                    // Cancellation is checked only once, before reading starts; ReadAsStreamAsync
                    // is not given the token.
                    cancellationToken.ThrowIfCancellationRequested();
                }

                // The stream belongs to the message's content, so it stays usable only while that
                // message is not disposed.
                result = await httpResponseMessage.Content.ReadAsStreamAsync();
            }
            else
            {
                result = null;
                // The status code is logged so a null result can be traced back to the response
                // that caused it.
                _log.Event(LogEvents.ResponseError, RuntimeUtility.MethodName(), httpResponseMessage.StatusCode);
            }

            return result;
        }

        /// <summary>
        /// The false argument and the mapping from the response list to a single response are
        /// handled inside GetResponses&lt;T&gt; and GetResponse&lt;T&gt;.
        /// </summary>
        public static async Task<CDSResponse<T>> PerformStandardOperation<T>(HttpClient authenticatedHttpClient, HttpRequestMessage httpRequestMessage, CancellationToken? cancellationTokenGlobalNullable = null, CancellationToken? cancellationTokenLocalNullable = null)
        {
            var result = default(CDSResponse<T>);

            // The combined source is disposed only after both awaited calls finish, so its token
            // stays valid for the whole operation.
            using (var cancellationTokenSource = CombineCancellationTokens(cancellationTokenGlobalNullable, cancellationTokenLocalNullable))
            {
                var cancellationToken = cancellationTokenSource.Token;
                var response = await GetResponses<T>(authenticatedHttpClient, httpRequestMessage, false, cancellationToken);
                // Runs inside the using block, so the token source is disposed only after the
                // response has been mapped.
                result = GetResponse<T>(response);
            }

            return result;
        }

        #endregion

        #region Protected, Internal and Private Helpers and Other Methods

        /// <summary>
        /// Resolves the endpoint first, then checks the account through IsValidAccount. If that
        /// check returns false, the cached _endpointResponse is replaced with an Unauthorized
        /// response, and later calls to EndpointResponseResolve return that cached value without
        /// calling GetEndpoint again.
        /// </summary>
        public async Task<CDSResponse<CDSGetEndpointResponse>> EndpointResponse()
        {
            await EndpointResponseResolve();
            // Resolve must have produced a value, because the account check and the return below
            // depend on it.
            Require.IsNotNull(_endpointResponse, () => _endpointResponse);
            var result = await IsValidAccount();
            if (!result)
            {
                _endpointResponse = new CDSResponse<CDSGetEndpointResponse>(RequestStatus.Unauthorized);
            }
            return _endpointResponse;
        }

        /// <summary>
        /// Concurrent callers that arrive while _endpointTask is still running await the same task,
        /// so only one GetEndpoint call is in flight. Once _endpointResponse is non-null, it is
        /// returned without any further calls.
        /// </summary>
        public async Task<CDSResponse<CDSGetEndpointResponse>> EndpointResponseResolve()
        {
            if (_endpointResponse == null)
            {
                // The GetEndPoint operation may have already been performed but failed and if we don't handle this below then tasks using _endpointTask may wait indefinitely
                if ((_endpointTask == null) || _endpointTask.IsCompleted || _endpointTask.IsCanceled || _endpointTask.IsFaulted)
                {
                    // A new task starts when none exists or the previous one has finished, whether
                    // it succeeded, failed or was cancelled, since _endpointResponse is still null
                    // at this point.
                    _endpointTask = GetEndpoint(_httpClientProvider, _cancellationTokenGlobal);
                }

                if (_endpointTask == null)
                {
                    throw new ArgumentNullException("_endpointTask is null");
                }

                // If the task faults or is cancelled, its exception propagates here and
                // _endpointResponse stays null, so the next call starts a fresh task.
                _endpointResponse = await _endpointTask;
            }

            return _endpointResponse;
        }

        #endregion

        #region Private and Unused Methods

        /// <summary>
        /// Perform a standard CDS service call
        /// </summary>
        /// <param name="authenticatedHttpClient">The HTTP client used to make the request</param>
        /// <param name="httpRequestMessage">The HTTP request being made, which includes the URL, HTTP method (e.g., GET, POST, PUT, DELETE, etc.), headers and content</param>
        /// <param name="cancellationTokenGlobalNullable">The cancellation token passed in to this object's constructor (disregard this parameter if it is passed in as null)</param>
        /// <param name="cancellationTokenLocalNullable">Local cancellation token (disregard this parameter if it is passed in as null)</param>
        /// <returns>An <see cref="HttpResponseMessage"/> with the services response to the request</returns>
        public async Task<HttpResponseMessage> List(HttpClient authenticatedHttpClient, CDSStandardListRequestParameters standardListRequest, HttpRequestMessage httpRequestMessage, CancellationToken? cancellationTokenGlobalNullable = null, CancellationToken? cancellationTokenLocalNullable = null)
        {
            // Insert the standard list parameters into the request
            httpRequestMessage = ModifyListRequest(httpRequestMessage, standardListRequest);

            // Perform the operation
            var response = await PerformStandardOperation<CDSStandardListResponse>(authenticatedHttpClient, httpRequestMessage, cancellationTokenGlobalNullable, cancellationTokenLocalNullable);
            // Only the original status code is passed on; the response content from the list
            // operation is not part of the returned message.
            return MapToOfficialMessage(response.OriginalResponseStatusCode);
        }

        #endregion
    }
}
