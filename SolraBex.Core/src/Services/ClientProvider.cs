/*
 * Supplies HttpClient instances for a base address, given either directly or as a configurable
 * Uri. The chainable variant also accepts an outer DelegatingHandler. The authenticated variant
 * adds methods that return authenticated clients for the same two kinds of address.
 */
#region

using System;
using System.Net.Http;
using SolraBex.Configuration;

#endregion

namespace SolraBex.Services
{
    public interface ClientProvider
    {
        HttpClient GetHttpClient(Configurable<Uri> baseAddressKey);
        HttpClient GetHttpClient(Uri baseAddress);
    }

    public interface ChainableClientProvider : ClientProvider
    {
        HttpClient GetHttpClient(Configurable<Uri> baseAddressKey, DelegatingHandler outerHandler);
        HttpClient GetHttpClient(Uri baseAddress, DelegatingHandler outerHandler);
    }

    public interface AuthenticatedClientProvider : ClientProvider
    {
        HttpClient GetAuthenticatedHttpClient(Configurable<Uri> baseAddressKey);
        HttpClient GetAuthenticatedHttpClient(Uri baseAddress);
    }
}
