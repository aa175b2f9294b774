using SolraBex.Model;
using SolraBex.Services.CDS;
using SolraBex.Utility;

namespace SolraBex.Models.Impl
{
    /// <summary>
    /// Nothing available is Over, less than Constants.NearQuotaThreshold available is Near, more is
    /// Fine; no answer is Unknown.
    /// </summary>
    public class QuotaHandler : IQuotaHandler
    {
        public AccountQuotaStates HandleQuotaResponse(CDSGetQuotaResponse quotaResponse)
        {
            if (quotaResponse == null)
            {
                return AccountQuotaStates.Unknown;
            }

            if (quotaResponse.available <= 0)
            {
                return AccountQuotaStates.Over;
            }

            return quotaResponse.available < Constants.NearQuotaThreshold ? AccountQuotaStates.Near : AccountQuotaStates.Fine;
        }
    }
}
