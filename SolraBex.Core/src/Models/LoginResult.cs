/*
 * Outcomes of a login attempt, which separate credential, server, network and account creation
 * failures.
 */
namespace SolraBex.Models
{
    public enum LoginResult
    {
        Success,
        BadCredentials,
        ServerFailure,
        NetworkFailure,
        CannotCreateAccount,
    }
}
