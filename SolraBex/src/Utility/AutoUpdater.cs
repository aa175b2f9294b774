/*
 * Finds an update installer left at a configured path, checks its signature and launches it,
 * returning the started process or null. Any earlier copy at the temporary path is deleted first,
 * and the installer is then moved there. The signature check and the launch both use whichever
 * path the file ended up at. Each failure is recorded as a health metric and a log event, and
 * failures in later steps also write exception files.
 */
using System;
using System.Diagnostics;
using System.IO;

using SolraBex.Configuration;
using SolraBex.Diagnostics.Logging;

using Platform.Utility;

namespace SolraBex.Utility
{
    public static class AutoUpdater
    {
        /// <summary>
        /// Error-level event templates; the value passed after the exception fills the {0}
        /// placeholder in each Message.
        /// </summary>
        private static class LogEvents
        {
            public static readonly LogEventTemplate FailedToDeleteUntrustedFile =
                new LogEventTemplate.Builder {
                    Level = Level.Error, 
                    Name = "FailedToDeleteUntrustedFile",
                    Message = "Path={0}"
                }.Build();

            public static readonly LogEventTemplate InstallerFileException =
                new LogEventTemplate.Builder {
                    Level = Level.Error,
                    Message = "Description={0}",
                    Name = "InstallerFileException"
                }.Build();

            public static readonly LogEventTemplate SignatureVerificationFailed =
                new LogEventTemplate.Builder {
                    Level = Level.Error,
                    Name = "SignatureVerificationFailed",
                    Message = "Path={0}"
                }.Build();
        }

        public static readonly ConfigurablePath TempUpdateExePath =
            new ConfigurablePath(
                () => TempUpdateExePath,
                @"%TEMP%\_SolraBexSetup.exe");

        /// <summary>
        /// The default file name is the client's commit id plus ".exe", so a commit id "abc" gives
        /// "%TEMP%\abc.exe".
        /// </summary>
        public static readonly ConfigurablePath UpdateExePath =
            new ConfigurablePath(
                () => UpdateExePath,
                Path.Combine("%TEMP%", ClientInfo.CommitId.Value) + ".exe");

        private static readonly Logger _log = LogManager.GetLogger(typeof(AutoUpdater));

        public static Process CheckForAndRunUpdate()
        {
            string tempUpdateExePath = TempUpdateExePath.ValueAsPath;
            try
            {
                // Clears any leftover from an earlier run so the move below has a free
                // destination; File.Move throws when the destination already exists.
                File.Delete(tempUpdateExePath);
            }
            catch(Exception e)
            {
                _log.Event(LogEvents.InstallerFileException, e, "Failed to delete temporary update executable");
            }

            string updateExePath = UpdateExePath.ValueAsPath;

            // With no installer present the method returns null without recording any metric.
            if(File.Exists(updateExePath) == false)
            {
                return null;
            }

            AutoUpgradeUtility.LogHealthMetric(AutoUpgradeCounters.UpgradeFound);

            // Starts as the original location so that, if the move fails, verification and launch
            // still run on the file where it was found.
            string path = updateExePath;

            try
            {
                File.Move(updateExePath, tempUpdateExePath);
                path = tempUpdateExePath;
            }
            catch(Exception e)
            {
                AutoUpgradeUtility.LogHealthMetric(AutoUpgradeCounters.MoveFailed);
                CloudDriveProcess.WriteExceptionFiles(e, "Auto Upgrade Failed To Move");
                _log.Event(LogEvents.InstallerFileException, e, "Failed to move and start update");
            }

            try
            {
                // A NativeApiException from this call marks verification as failed; on success the
                // code falls through to the launch.
                NativeMethods.WinVerifyTrust(path);
                AutoUpgradeUtility.LogHealthMetric(AutoUpgradeCounters.SigningVerificationSuccess);
            }
            catch (Platform.Diagnostics.NativeApiException winError)
            {
                AutoUpgradeUtility.LogHealthMetric(AutoUpgradeCounters.SigningVerificationFailed);
                CloudDriveProcess.WriteExceptionFiles(winError, "Auto Upgrade Signing Verification");
                _log.Event(LogEvents.SignatureVerificationFailed, winError, path);

                try
                {
                    // Removes the file that failed verification; if the delete fails, that is
                    // logged and null is still returned.
                    File.Delete(path);
                }
                catch (Exception ex)
                {
                    AutoUpgradeUtility.LogHealthMetric(AutoUpgradeCounters.DeleteFailed);
                    CloudDriveProcess.WriteExceptionFiles(ex, "Failed To Delete Untrusted File");
                    _log.Event(LogEvents.FailedToDeleteUntrustedFile, ex, path);
                }

                return null;
            }

            try
            {
                // Process.Start can return null when no new process is started, so only a non-null
                // result counts as installed, though null is still passed back to the caller.
                Process p = Process.Start(path);
                if (p != null)
                {
                    AutoUpgradeUtility.LogHealthMetric(AutoUpgradeCounters.UpgradeInstalled);
                }
                return p;
            }
            catch (Exception e)
            {
                // Any exception from the launch is recorded and turned into a null result rather
                // than rethrown.
                AutoUpgradeUtility.LogHealthMetric(AutoUpgradeCounters.UpgradeFailed);
                CloudDriveProcess.WriteExceptionFiles(e, "Auto Upgrade Process Start");
                _log.Event(LogEvents.InstallerFileException, e);
                return null;
            }
        }
    }
}
