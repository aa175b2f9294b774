/*
 * Lists the business metric events the client can report, each with a fixed number. The download
 * view model fires ButtonClicked when a download starts, and hands its download suspend and
 * disconnect events to the transfer base class through overridden properties.
 */
namespace SolraBex.Diagnostics.Metrics
{
    /// <summary>
    /// Values from 23 onward are implicit and numbered in order, so inserting or reordering a
    /// member shifts every later number.
    /// </summary>
    public enum BusinessMetricEventName
    {
        /// <summary>
        /// None is zero, the enum's default value, so an unset field reads as None.
        /// </summary>
        None = 0,
        ClientFirstStart = 1,
        AppLaunched = 2,
        SessionStart = 3,
        SessionStop = 4,
        Login = 5,
        ExistingLogin = 6,
        Logout = 7,
        NewUser = 8,
        SignInSuccess = 9,
        LaunchAfterCrash = 10,
        LaunchClean = 11,
        SyncUninstalled = 12,
        DuplicateFileSkipped = 13,
        DuplicateFileOverwritten = 14,
        DropFilesInWindow = 15,
        UserOutOfStorage = 16,
        /// <summary>
        /// ButtonClicked is fired with the text "Download" when the user starts a download.
        /// </summary>
        ButtonClicked = 17,
        TransferCanceled = 18,
        DuplicationEncountered = 19,
        OverQuota = 20,
        ServiceCall = 21,
        NetworkDisconnectedDuringDownload = 22,
        /// <summary>
        /// This is 23, one after NetworkDisconnectedDuringDownload.
        /// </summary>
        ComputerSuspendingDuringDownload,
        /// <summary>
        /// By the implicit count this is 24, and ComputerSuspendingDuringUpload is 25.
        /// </summary>
        NetworkDisconnectedDuringUpload,
        ComputerSuspendingDuringUpload,
        FirstInstall,
        LinkCrashed,
        UnableToLaunchLink,
        DefaultBrowserNotFound,
        UserHasIE,
        UserHasFirefox,
        UserHasChrome,
        DefaultBrowserIsFF,
        DefaultBrowserIsChrome,
        DefaultBrowserIsIE,
        CustomerSawPricingChange,
        CustomerManuallyClosedPricingWindow ,
        UserClosedNearQuotaBanner,
        UserSawNearQuotaBanner,
        UserSawOverQuotaBanner,
        /// <summary>
        /// DropdownArrow is 41, the last value.
        /// </summary>
        DropdownArrow
    }
}
