/*
 * Maps a storage quota response to an account quota state: unknown, fine, near or over. Unknown is
 * zero, so it is the default.
 */
#region

using SolraBex.Services.CDS;

#endregion

namespace SolraBex.Model
{
    public enum AccountQuotaStates
    {
        Unknown = 0,
        Fine,
        Near,
        Over,
    }

    public interface IQuotaHandler
    {
        AccountQuotaStates HandleQuotaResponse(CDSGetQuotaResponse quotaResponse);
    }
}
