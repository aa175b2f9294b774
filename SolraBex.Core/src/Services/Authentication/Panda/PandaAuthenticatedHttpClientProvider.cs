using Platform.Diagnostics;
using SolraBex.Services.Authentication;
using SolraBex.Configuration;
using System.Net.Http;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Threading;


namespace SolraBex.Services.Authentication.Panda
{
    public class PandaAuthenticatedHttpClientProvider : AuthenticatedClientProvider, ClientProvider
    {
        private readonly AuthenticationService _authService;

        private readonly ChainableClientProvider _clientProvider;

        /// <summary>
        /// One client per base address, so repeated calls reuse the same HttpClient and its handler
        /// chain. Lookups and additions are made under a lock on the dictionary, so concurrent first
        /// calls for one address share one client.
        /// </summary>
        private Dictionary<Uri, HttpClient> _cachedClients;

        public PandaAuthenticatedHttpClientProvider(
            ChainableClientProvider clientProvider,
            AuthenticationService authService)
        {
            _clientProvider = Require.IsNotNull(clientProvider, "clientProvider");
            _authService = Require.IsNotNull(authService, "AuthenticationService");

            _cachedClients = new Dictionary<Uri, HttpClient>();
        }

        #region AuthenticatedClientProvider Members

        public HttpClient GetAuthenticatedHttpClient(Configurable<Uri> baseAddressKey)
        {
            return GetAuthenticatedHttpClient(baseAddressKey.Value);
        }

        public HttpClient GetAuthenticatedHttpClient(Uri baseAddress)
        {
            lock (_cachedClients)
            {
                // Return a cached HttpClient if we have one for this baseAddress
                if (_cachedClients.ContainsKey(baseAddress))
                {
                    return _cachedClients[baseAddress];
                }

                // Get a new HttpClient with our PandaAuthenticatedHttpMessageHandler as a DelegatingHandler
                var handler = new PandaAuthenticatedHttpMessageHandler(_authService);
                // Each cached client gets its own handler instance, all sharing one
                // AuthenticationService.
                var client = _clientProvider.GetHttpClient(baseAddress, handler);


                // Add the new authenticated HttpClient to our cache
                _cachedClients[baseAddress] = client;
            

                return client;
            }
        }

        #endregion

        #region ClientProvider Members

        /// <summary>
        /// Plain clients are passed straight to the wrapped provider and are neither signed nor
        /// cached here.
        /// </summary>
        public HttpClient GetHttpClient(Uri baseAddress)
        {
            return _clientProvider.GetHttpClient(baseAddress);
        }

        public HttpClient GetHttpClient(Configurable<Uri> baseAddressKey)
        {
            return _clientProvider.GetHttpClient(baseAddressKey);
        }

        #endregion


    }

    /// <summary>
    /// Signs every outgoing request and reacts to 401 answers by renewing tokens or deauthorizing.
    /// </summary>
    class PandaAuthenticatedHttpMessageHandler : DelegatingHandler
    {
        private readonly AuthenticationService _auth;

        public PandaAuthenticatedHttpMessageHandler(AuthenticationService auth)
        {
            _auth = Require.IsNotNull(auth, "AuthenticationService");
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            bool authenticated = false;

            while (!authenticated)
            {
                // Signing is retried with no delay or limit: Timeout and Deauthorized both loop
                // back here, so only Success leaves the loop and only Logout escapes by exception.
                var result = await _auth.SignRequestAsync(request, cancellationToken);
                switch (result)
                {
                    case SignResult.Success:
                        authenticated = true;
                        break;
                    case SignResult.Logout:
                        throw new LoggedOutException();
                    case SignResult.Timeout:
                        break;
                    case SignResult.Deauthorized:
                        break;
                }
            }

            // The request is sent only after a successful sign, so an unsigned request never
            // reaches the inner handler.
            var response = await base.SendAsync(request, cancellationToken);
            // Check to see if the request fails with a Unauthorized
            if (response != null && response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                // If it is, attempt to renew the tokens
                _auth.RenewAccessTokenOrDeauthorize();
            }

            return response;
        }
    }


}
