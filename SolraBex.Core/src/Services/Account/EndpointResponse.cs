/*
 * Account service reply stating whether a customer exists, with an endpoint Uri and status.
 */
namespace SolraBex.Services.Account
{
    using SolraBex.Services;
    using System;

    public class EndpointResponse : ServiceResponse
    {
        public bool CustomerExists { get; set; }

        public Uri Endpoint { get; set; }
    }
}
