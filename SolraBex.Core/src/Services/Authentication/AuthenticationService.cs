/*
 * Defines login, logout, token renewal and request signing. SignRequestAsync reports through
 * SignResult whether a request was signed, or why not: logout, timeout or deauthorization. The
 * Deauthorized event lets listeners react when access is withdrawn.
 */
#region

using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using SolraBex.Services.Authentication.Responses;

#endregion

namespace SolraBex.Services.Authentication
{
    /// <summary>
    /// Success is zero, which makes it the default value.
    /// </summary>
    public enum SignResult
    {
        Success = 0,
        Logout,
        Timeout,
        Deauthorized
    }

    public interface AuthenticationService
    {
        event EventHandler Deauthorized;

        Task<LoginResponse> LoginAsync(LoginCredentials credentials, CancellationToken cancellationToken);

        Task<ServiceResponse> LogoutAsync(CancellationToken cancellationToken);

        void RenewAccessTokenOrDeauthorize();

        Task<SignResult> SignRequestAsync(HttpRequestMessage request, CancellationToken cancellationToken);

        Task<ServiceResponse> TryLoginAsync(string context, string authRegion, CancellationToken cancellationToken);
    }
}
