/*
 * Enumerates banner states: none, four near- or over-quota variants, and iPhoto, numbered zero to
 * five.
 */
namespace SolraBex.ViewModels
{
    public enum BannerStates
    {
        None = 0,
        LimitedNearQuota = 1,
        LimitedOverQuota = 2,
        UnlimitedPhotosNearQuota = 3,
        UnlimitedPhotosOverQuota = 4,
        iPhoto = 5,
    }
}
