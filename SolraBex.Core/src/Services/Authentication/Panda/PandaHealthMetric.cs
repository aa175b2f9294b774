/*
 * Health events for Panda authentication: deauthorize, login failure or success, logout and
 * timeout.
 */
#region


#endregion

namespace SolraBex.Services.Authentication.Panda
{
    public enum PandaHealthMetric
    {
        None = 0,
        Deauthorize,
        LogInFailure,
        LogInSuccess,
        LogOut,
        TimeOut,
    }
}
