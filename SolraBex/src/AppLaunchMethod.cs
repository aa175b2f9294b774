namespace SolraBex
{
    /// <summary>
    /// The command-line verbs CloudDriveProcess.GetAppLaunchParams recognises. Parsing is
    /// case-sensitive, so the names are spelled as they are typed. Unknown is the default, when no
    /// verb is given.
    /// </summary>
    public enum AppLaunchMethod
    {
        Unknown = 0,
        withConfig,
        exportRemoteConfig,
        appdataPath,
        runcommunications,
        runbackupandsync,
        show,
        runcrashreporter
    }
}
