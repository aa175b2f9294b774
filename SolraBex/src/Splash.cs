/*
 * Declares one named value, SpinnerTime, equal to zero.
 */
namespace SolraBex
{
    public enum Splash
    {
        SpinnerTime = 0,
    }
}
