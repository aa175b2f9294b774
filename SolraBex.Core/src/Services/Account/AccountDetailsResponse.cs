/*
 * Account service reply carrying a customer identifier alongside the request status.
 */
namespace SolraBex.Services.Account
{
    using SolraBex.Services;

    public class AccountDetailsResponse : ServiceResponse
    {
        public string CustomerId { get; set; }
    }
}
