/*
 * Supplies one remotely sourced value, the resolved service endpoint. It starts from the initial
 * endpoint and replaces it when RefreshEndpointAsync gets a successful endpoint lookup, first
 * creating the customer's account if the lookup reports none. After each replacement it calls
 * UpdateConfiguration so listeners can re-read through GetValue. CheckCustomerId separately fills
 * in UserInfo.CustomerID on the unprotected target while that value still holds its default.
 */
using System;
using System.Reactive.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using SolraBex.Configuration.Items;
using SolraBex.Services;
using SolraBex.Services.Account;
using Newtonsoft.Json.Linq;
using Platform.Diagnostics;

namespace SolraBex.Configuration.Sources
{
    public class ADriveConfigurationSource : ConfigurationSource
    {
        public override Action UpdateConfiguration { get; set; }

        private readonly ADriveAccountService _accountService;
        private readonly ConfigurationTarget _unprotectedConfiguration;
        /// <summary>
        /// Replaced as a whole by each successful refresh and read by GetValue.
        /// </summary>
        private ConfigurationValue _endpointValue;
        /// <summary>
        /// Set only while a refresh is in progress; a second call arriving meanwhile returns at
        /// once instead of waiting.
        /// </summary>
        private bool _isRunning;

        public ADriveConfigurationSource(string name, ADriveAccountService accountService, ConfigurationTarget unprotectedConfiguration)
            : base(name, ConfigurableOption.Remote)
        {
            _accountService = Require.IsNotNull(accountService, "AccountService");
            _unprotectedConfiguration = Require.IsNotNull(unprotectedConfiguration, "UnprotectedConfiguration");
            _endpointValue = new ConfigurationValue(this, ADriveConfiguration.InitialEndpoint.Value);
        }

        public async Task CheckCustomerId(CancellationToken cancellationToken)
        {
            // Only the default "UNKNOWN_CUSTOMER" from UserInfo triggers a lookup; a failed lookup
            // leaves that default in place, so a later call tries again.
            if (UserInfo.CustomerID.Value == UserInfo.CustomerID.DefaultValue)
            {
                var accountDetailsResponse = await _accountService.GetAccountDetailsAsync(cancellationToken);
                if (accountDetailsResponse.StatusCode != RequestStatus.Success)
                {
                    return;
                }

                _unprotectedConfiguration.SetValue(UserInfo.CustomerID, accountDetailsResponse.CustomerId);
            }
        }

        /// <summary>
        /// Answers only for ResolvedEndpoint, matched by key; every other item gets null.
        /// </summary>
        public override ConfigurationValue GetValue(IConfigurable item)
        {
            if (item.Key.Equals(ADriveConfiguration.ResolvedEndpoint.Key))
            {
                return _endpointValue;
            }

            return null;
        }

        public async Task RefreshEndpointAsync(CancellationToken cancellationToken)
        {
            if (_isRunning)
            {
                return;
            }

            _isRunning = true;

            try
            {
                // A non-success status skips everything below, leaving the endpoint unchanged and
                // raising no update.
                var response = await _accountService.GetEndpointsExternalAsync(cancellationToken);
                if (response.StatusCode == RequestStatus.Success)
                {
                    if (!response.CustomerExists)
                    {
                        // A failed account creation leaves the endpoint as it is, for the next
                        // refresh to try again.
                        var createAccountResponse = await _accountService.CreateAccountAsync(cancellationToken);
                        var statusCode = createAccountResponse.StatusCode;
                        if (statusCode != RequestStatus.Success)
                        {
                            return;
                        }

                        // The NewUser metric fires only after an account was actually created.
                        Diagnostics.Metrics.BusinessMetrics.Fire(Diagnostics.Metrics.BusinessMetricEventName.NewUser);
                    }

                    // Assigned before the callback so handlers reading GetValue see the new
                    // endpoint.
                    _endpointValue = new ConfigurationValue(this, response.Endpoint);
                    if (UpdateConfiguration != null)
                    {
                        UpdateConfiguration();
                    }
                }
            }
            finally
            {
                // Clears the guard on every exit, including the early return and any exception
                // from the service calls.
                _isRunning = false;
            }
        }
    }
}
