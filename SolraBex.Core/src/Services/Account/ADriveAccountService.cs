/*
 * Asynchronous calls that create an account, read its details and fetch external endpoints. Each
 * call takes a cancellation token.
 */
#region

using System.Threading;
using System.Threading.Tasks;

#endregion

namespace SolraBex.Services.Account
{
    public interface ADriveAccountService
    {
        Task<ServiceResponse> CreateAccountAsync(CancellationToken cancellationToken);
        Task<AccountDetailsResponse> GetAccountDetailsAsync(CancellationToken cancellationToken);
        Task<EndpointResponse> GetEndpointsExternalAsync(CancellationToken cancellationToken);
    }
}
