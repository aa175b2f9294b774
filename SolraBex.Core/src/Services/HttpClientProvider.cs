using System;
using System.Net.Http;
using SolraBex.Configuration;
using Platform.Diagnostics;
using Platform.Utility;

namespace SolraBex.Services
{
    /// <summary>
    /// Gives plain HTTP clients. Each client's BaseAddress is the address asked for, since callers
    /// send request URIs relative to it; an outer handler given by the caller runs before the
    /// network handler.
    /// </summary>
    public class HttpClientProvider : ChainableClientProvider
    {
        public HttpClientProvider(NetworkDetector networkDetector)
        {
            Require.IsNotNull(networkDetector, "networkDetector");
        }

        /// <summary>
        /// The agent name with the client's version, e.g. "Agent/1.2.3.abc".
        /// </summary>
        public static string UserAgent => ClientInfo.AgentName.Value + "/" + ClientInfo.Version.Value;

        public HttpClient GetHttpClient(Configurable<Uri> baseAddressKey) => GetHttpClient(baseAddressKey.Value, null);

        public HttpClient GetHttpClient(Uri baseAddress) => GetHttpClient(baseAddress, null);

        public HttpClient GetHttpClient(Configurable<Uri> baseAddressKey, DelegatingHandler outerHandler) => GetHttpClient(baseAddressKey.Value, outerHandler);

        public HttpClient GetHttpClient(Uri baseAddress, DelegatingHandler outerHandler)
        {
            HttpMessageHandler handler = new HttpClientHandler();
            if (outerHandler != null)
            {
                outerHandler.InnerHandler = handler;
                handler = outerHandler;
            }
            return new HttpClient(handler) { BaseAddress = baseAddress };
        }
    }
}
