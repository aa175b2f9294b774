/*
 * Device-level calls to the Panda service. They register a device from login credentials, exchange
 * a refresh token for an access token, deregister the device, and fetch website cookies for a
 * country. The last two calls use an access token.
 */
#region

using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using SolraBex.Services.Authentication.Panda.Types;

#endregion

namespace SolraBex.Services.Authentication.Panda
{
    public interface PandaService
    {
        Task<ServiceResponse> DeregisterDeviceAsync(AccessToken accessToken, CancellationToken cancellationToken);
        Task<AccessTokenResponse> GetAccessTokenAsync(RefreshToken refreshToken, CancellationToken cancellationToken);
        Task<WebSiteCookieResponse[]> GetWebSiteCookiesAsync(AccessToken accessToken, string country, CancellationToken cancellationToken);
        Task<RegisterResponse> RegisterDeviceAsync(LoginCredentials credentials, CancellationToken cancellationToken);
    }
}
