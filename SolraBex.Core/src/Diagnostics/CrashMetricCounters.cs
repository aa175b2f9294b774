/*
 * Lists counters for crash metrics, one for each kind of crash or unhandled exception source, such
 * as the dispatcher, WinForms, WPF or unobserved tasks.
 */
#region

using SolraBex.Diagnostics.Metrics;

#endregion

namespace SolraBex.Diagnostics
{
    public enum CrashMetricCounters
    {
        BackgroundCrash,
        Crashed,
        ForegroundCrash,
        RxAppException,
        UnhandledDispatcherException,
        UnhandledGlobalException,
        UnhandledWinformsException,
        UnhandledWpfException,
        UnobservedTaskException,
    }
}
