/*
 * Talks to a remote authentication service over HTTP to register a device with an email and
 * password, trade a refresh token for an access token, fetch website cookies and deregister. Each
 * public call hands the retry handler a lambda that builds a new request and sends it through an
 * HttpClient picked from the client provider by a region key read from PandaConfiguration. The
 * response body is read as a string so it can be logged, then parsed into a result, or the status
 * code is logged and mapped to a failure response. Registration also walks an ordered list of
 * regions, retrying each one before failing over to the next.
 */
namespace SolraBex.Services.Authentication.Panda
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Net;
    using System.Net.Http;
    using System.Threading;
    using System.Threading.Tasks;
    using SolraBex.Configuration;
    using SolraBex.Configuration.Items;
    using SolraBex.Diagnostics.Logging;
    using SolraBex.Diagnostics.Metrics;
    using SolraBex.Services.Authentication.Panda.Types;
    using SolraBex.Services.Backoff;
    using SolraBex.Services.ErrorHandling;
    using SolraBex.Utility;
    using DataObjects;
    using Platform.Diagnostics;

    public class HttpPandaService : PandaService
    {
        private static readonly Logger _log = LogManager.GetLogger(typeof (HttpPandaService));
        /// <summary>
        /// Supplies the HttpClient for a region key; the request builders use relative URIs, so the
        /// returned client must resolve them against its own base address.
        /// </summary>
        private readonly ClientProvider _transport;
        private readonly RetryHandler _retryHandler;

        public HttpPandaService(ClientProvider transport, RetryHandler retryHandler)
        {
            _transport = Require.IsNotNull(transport, "Transport");
            _retryHandler = Require.IsNotNull(retryHandler, "Backoff handler");
        }

        /// <summary>
        /// Builds a JSON body that uses the access token to ask for the website_cookies token type
        /// with the customer_info extension, scoped to the given cookie domain. It posts to the
        /// same /auth/register path and metric name as device registration.
        /// </summary>
        public static HttpRequestMessage CreateWebSiteCookiesRequest(AccessToken accessToken, string domain)
        {
            RegistrationData registration_data = new RegistrationData();

            PandaCookieRequest pandaWebSiteCookieRequest = new PandaCookieRequest(accessToken.Token)
            {
                cookies = new Cookies
                {
                    domain = domain
                },
                requested_extensions = new[]
                {
                    "customer_info"
                },
                registration_data = registration_data,
                requested_token_type = new[]
                {
                    "website_cookies"
                }
            };
            var content = JsonUtil.AsJsonHttpContent(pandaWebSiteCookieRequest);
            var request = new HttpRequestMessage(HttpMethod.Post, new Uri("/auth/register", UriKind.Relative));
            ServiceMetric.SetMetricName(request, ServiceCallName.RegisterDevice);
            request.Content = content;
            return request;
        }

        public async Task<ServiceResponse> DeregisterDeviceAsync(AccessToken accessToken, CancellationToken cancellationToken)
        {
            // The request is built inside the lambda so every attempt gets a new
            // HttpRequestMessage, since HttpClient will not send the same message instance twice.
            var response = await _retryHandler.SendWithRetryAsync(async () =>
            {
                var request = CreateDeregisterRequest(accessToken);

                return await _transport.GetHttpClient(PandaConfiguration.RegionMapByCountry.Value[UserInfo.AuthCountry])
                                .SendAsync(request, cancellationToken);

            }, cancellationToken);

            if (response.IsSuccessStatusCode)
            {
                return new ServiceResponse(RequestStatus.Success);
            }

            // Stays empty when the error response has no content, so the error log then receives
            // an empty string.
            string responseContent = string.Empty;

            // If we receive content in the error response, log it for service troubleshooting.
            if (response.Content != null)
            {
                responseContent = await response.Content.ReadAsStringAsync();
            }

            ErrorHandling.PandaService.PandaError(_log, RuntimeUtility.MethodName(), response.StatusCode, responseContent);

            return ErrorHandling.PandaService.MapStatusCodeToResponse<ServiceResponse>(response.StatusCode);
        }

        /// <summary>
        /// A 2xx response whose JSON deserializes to null falls through to the same logging and
        /// status mapping as a failed call. All failures end in one error log and a mapped
        /// AccessTokenResponse, not an exception.
        /// </summary>
        public async Task<AccessTokenResponse> GetAccessTokenAsync(RefreshToken refreshToken, CancellationToken cancellationToken)
        {
            HttpResponseMessage response;

            // Declared outside the try so the error log after the catch blocks still sees any body
            // that was read before the failure.
            var content = string.Empty;
            try
            {
                response = await _retryHandler.SendWithRetryAsync(async () =>
                 {
                     var request = CreateAccessTokenRequest(refreshToken);
                     try
                     {
                         return await _transport.GetHttpClient(PandaConfiguration.RegionMapByCountry.Value[UserInfo.AuthCountry])
                                                 .SendAsync(request, cancellationToken);


                     }
                     catch (OperationCanceledException)
                     {
                         // Turns a cancelled or timed-out send (HttpClient timeouts surface as
                         // TaskCanceledException, an OperationCanceledException) into a 408
                         // response, so the retry handler gets a result instead of an exception.
                         return new HttpResponseMessage(HttpStatusCode.RequestTimeout);
                     }
                 }, cancellationToken);

                // If we receive content in the error response, log it for service troubleshooting.
                if (response.Content != null)
                {
                    content = await response.Content.ReadAsStringAsync();
                }

                if (response.IsSuccessStatusCode && response.Content != null)
                {
                    var resp = JsonUtil.DeserializeObject<PandaAccessTokenResponse>(content);
                    if (resp != null)
                    {
                        // Expiry is measured from when the response is parsed: expires_in of 3600
                        // gives a token that expires one hour after this line runs.
                        var expiresIn = DateTimeOffset.UtcNow.AddSeconds(resp.expires_in);
                        return new AccessTokenResponse(new AccessToken(resp.access_token, expiresIn));
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Any cancellation that escapes the retry handler, or that comes from reading the
                // body, is likewise treated as a 408.
                response = new HttpResponseMessage(HttpStatusCode.RequestTimeout);
            }
            catch (Exception e)
            {
                _log.Event(LogEvents.PandaFailure, e, RuntimeUtility.MethodName());
                // Any other exception from the send, read or parse steps is logged with its
                // details and then treated as a 400 for the shared error path.
                response = new HttpResponseMessage(HttpStatusCode.BadRequest);
            }


            ErrorHandling.PandaService.PandaError(_log, RuntimeUtility.MethodName(), response.StatusCode, content);

            return ErrorHandling.PandaService.MapStatusCodeToResponse<AccessTokenResponse>(response.StatusCode);
        }

        /// <summary>
        /// Uses the caller's country, not UserInfo.AuthCountry, to pick the region. This loop runs
        /// on top of the retry handler's own retries. It returns null either after a 401 or after
        /// MaxRetries failed non-401 attempts: with MaxRetries 3 and three 500 responses, three
        /// errors are logged and null is returned.
        /// </summary>
        public async Task<WebSiteCookieResponse[]> GetWebSiteCookiesAsync(AccessToken accessToken, string country, CancellationToken cancellationToken)
        {
            int retries = 0;
            do
            {
                var response = await _retryHandler.SendWithRetryAsync(async () =>
                {
                    // The leading dot turns the user's domain into a cookie domain that also
                    // covers its subdomains.
                    var request = CreateWebSiteCookiesRequest(accessToken, "." + UserInfo.Domain);

                    var client = _transport.GetHttpClient(PandaConfiguration.RegionMapByCountry.Value[country]);
                    return await client.SendAsync(request, cancellationToken);
                }, cancellationToken);

                var content = string.Empty;

                // If we receive content in the error response, log it for service troubleshooting.
                if (response.Content != null)
                {
                    content = await response.Content.ReadAsStringAsync();
                }

                if (response.IsSuccessStatusCode && response.Content != null)
                {
                    var result = JsonUtil.DeserializeObject<PandaCookieResponse>(content);

                    return result.response.success.tokens.website_cookies;
                }

                // A 401 ends the loop at once without logging or counting a retry. Every other
                // failure status is logged and counts toward MaxRetries.
                if (response.StatusCode != HttpStatusCode.Unauthorized)
                {
                    ErrorHandling.PandaService.PandaError(_log, RuntimeUtility.MethodName(), response.StatusCode, content);

                    retries++;
                }
                else
                {
                    break;
                }

            } while (retries < PandaConfiguration.MaxRetries.Value);

            return null;

        }

        /// <summary>
        /// Each region is tried up to MaxRetries times for non-401 failures. A 401 or exhausted
        /// retries moves on to the next region, and once all regions are used up the result is
        /// Unauthorized whatever the last status was.
        /// </summary>
        public async Task<RegisterResponse> RegisterDeviceAsync(LoginCredentials credentials, CancellationToken cancellationToken)
        {
            // Counts regions tried, including the one that succeeds, so success in the first
            // region reports 1 to the sign-in metric.
            int failovers = 0;
            foreach (var region in new PandaRegions())
            {
                failovers++;
                int retries = 0;
                do
                {
                    var response = await _retryHandler.SendWithRetryAsync(async () =>
                    {
                        var request = CreateRegisterRequest(credentials);
                        // Registration looks up clients by region name in RegionMap, while the
                        // other calls look them up by country in RegionMapByCountry.
                        var client = _transport.GetHttpClient(PandaConfiguration.RegionMap.Value[region]);
                        return await client.SendAsync(request, cancellationToken);
                    }, cancellationToken);

                    var content = string.Empty;

                    // If we receive content in the error response, log it for service troubleshooting.
                    if (response.Content != null)
                    {
                        content = await response.Content.ReadAsStringAsync();
                    }

                    if (response.IsSuccessStatusCode && response.Content != null)
                    {
                        var result = JsonUtil.DeserializeObject<PandaRegisterResponse>(content);

                        var refreshToken = new RefreshToken(result.response.success.tokens.bearer.refresh_token);

                        var expiresIn = DateTimeOffset.UtcNow.AddSeconds(result.response.success.tokens.bearer.expires_in);

                        var accessToken = new AccessToken(result.response.success.tokens.bearer.access_token, expiresIn);

                        var firstName = result.response.success.extensions.customer_info.given_name;

                        BusinessMetrics.Fire(BusinessMetricEventName.SignInSuccess, region, failovers);

                        return new RegisterResponse(refreshToken, accessToken, firstName, region);
                    }

                    if (response.StatusCode != HttpStatusCode.Unauthorized)
                    {
                        ErrorHandling.PandaService.PandaError(_log, RuntimeUtility.MethodName(), response.StatusCode, content);

                        retries++;
                    }
                    else
                    {
                        break;
                    }
                } while (retries < PandaConfiguration.MaxRetries.Value);
            }
            return new RegisterResponse(RequestStatus.Unauthorized);
        }

        /// <summary>
        /// Sends a form-encoded exchange of the refresh token for an access token, along with the
        /// client's agent name and version.
        /// </summary>
        private static HttpRequestMessage CreateAccessTokenRequest(RefreshToken refreshToken)
        {
            var parameters = new Dictionary<string, string>
            {
                {"source_token", refreshToken.Token},
                {"source_token_type", "refresh_token"},
                {"requested_token_type", "access_token"},
                {"app_name", ClientInfo.AgentName.Value},
                {"app_version", ClientInfo.Version.Value}
            };

            var content = new FormUrlEncodedContent(parameters);
            var request = new HttpRequestMessage(HttpMethod.Post, new Uri("/auth/token", UriKind.Relative));
            ServiceMetric.SetMetricName(request, ServiceCallName.GetAccessToken);
            request.Content = content;
            return request;
        }

        /// <summary>
        /// Has no body; the access token travels only as a bearer Authorization header.
        /// </summary>
        private static HttpRequestMessage CreateDeregisterRequest(AccessToken accessToken)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, new Uri("/auth/deregister", UriKind.Relative));
            ServiceMetric.SetMetricName(request, ServiceCallName.Deregister);
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("bearer", accessToken.Token);
            return request;
        }

        private static HttpRequestMessage CreateRegisterRequest(LoginCredentials credentials)
        {
            RegistrationData registration_data = new RegistrationData();

            PandaRegisterRequest pandaRegisterRequest = new PandaRegisterRequest
            {
                requested_extensions = new[]
                {
                    "customer_info"
                },
                registration_data = registration_data,
                requested_token_type = new[]
                {
                    "bearer"
                }
            };

            // Relies on the PandaRegisterRequest constructor having already created auth_data and
            // its email_password object, since only their fields are set here.
            pandaRegisterRequest.auth_data.email_password.email = credentials.Email;
            pandaRegisterRequest.auth_data.email_password.password = credentials.Password;

            var content = JsonUtil.AsJsonHttpContent(pandaRegisterRequest);
            var request = new HttpRequestMessage(HttpMethod.Post, new Uri("/auth/register", UriKind.Relative));
            ServiceMetric.SetMetricName(request, ServiceCallName.RegisterDevice);
            request.Content = content;
            return request;
        }

        /// <summary>
        /// Configuration is read again on each GetEnumerator call, so every enumeration reflects
        /// the current language and region map.
        /// </summary>
        private class PandaRegions : IEnumerable<string>
        {
            public IEnumerator<string> GetEnumerator()
            {
                // The UI language is used as the first region only when RegionMap has it as a key;
                // otherwise en-US goes first.
                var locale = PandaConfiguration.RegionMap.Value.ContainsKey(LocaleConfiguration.Language.Value.ToString()) ? LocaleConfiguration.Language.Value.ToString() : "en-US";

                yield return locale;

                // Removing the first region keeps it from being yielded twice. If that region is
                // not one of these three, en-US is dropped instead. So ja-JP yields ja-JP, en-US,
                // zh-CN; a mapped fr-FR yields fr-FR, ja-JP, zh-CN; an unmapped language yields
                // en-US, ja-JP, zh-CN.
                var regions = new List<string> { "en-US", "ja-JP", "zh-CN" };
                if (!regions.Remove(locale))
                {
                    regions.Remove("en-US");
                }

                foreach (var region in regions)
                {
                    yield return region;
                }
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }
        }

        private static class LogEvents
        {
            /// <summary>
            /// An Info-level event whose only placeholder is the calling method's name;
            /// GetAccessTokenAsync logs it with the caught exception attached.
            /// </summary>
            public static LogEventTemplate PandaFailure = new LogEventTemplate.Builder
            {
                Level = Level.Info,
                Name = "PandaFailure",
                Message = "Method={0}"
            }.Build();
        }
    }
}
