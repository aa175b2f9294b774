/*
 * Counters for the auto-upgrade steps: finding, downloading, verifying the signature, moving,
 * deleting and installing an upgrade.
 */
namespace SolraBex.Utility
{
    public enum AutoUpgradeCounters
    {
        AssemblyMismatch,
        DeleteFailed,
        DownloadFailed,
        DownloadFound,
        DownloadSuccess,
        MoveFailed,
        SigningVerificationFailed,
        SigningVerificationSuccess,
        UpgradeFailed,
        UpgradeFound,
        UpgradeInstalled,
    }
}
