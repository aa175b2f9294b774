/*
 * Holds the result of a login: a status kept by the base response, plus the context, email and
 * name, which only the success constructor fills in.
 */
using Newtonsoft.Json;

namespace SolraBex.Services.Authentication.Responses
{
    public class LoginResponse : ServiceResponse
    {
        // Constructors -----------------------------------------------------------------------------

        // Webservice success response consructor
        public LoginResponse(string context, string email, string name) : base(RequestStatus.Success)
        {
            this.Context = context;
            this.Email = email;
            this.Name = name;
        }

        /// <summary>
        /// Sets none of the properties, so Context, Email and Name stay null, and the status is
        /// whatever the base parameterless constructor gives.
        /// </summary>
        public LoginResponse()
        {

        }

        // Failed constructor
        public LoginResponse(RequestStatus status) : base(status)
        {
           
        }

        // Properties -----------------------------------------------------------------------------

        public string Context { get; private set; }

        public string Email { get; private set; }

        public string Name { get; private set; }
    }
}
