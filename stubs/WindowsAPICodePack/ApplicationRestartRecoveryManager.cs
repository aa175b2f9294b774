// Stand-in for Microsoft.WindowsAPICodePack's application restart and recovery calls (the package
// is not served here): only the members CloudDriveApplication calls, each over its kernel32 function.
using System;
using System.Runtime.InteropServices;

namespace Microsoft.WindowsAPICodePack.ApplicationServices
{
    public enum RestartRestrictions
    {
        None = 0
    }

    /// <summary>The command line Windows restarts the application with, and when it may not.</summary>
    public class RestartSettings
    {
        public RestartSettings(string arguments, RestartRestrictions restrictions)
        {
            Arguments = arguments;
            Restrictions = restrictions;
        }

        public string Arguments { get; private set; }

        public RestartRestrictions Restrictions { get; private set; }
    }

    public static class ApplicationRestartRecoveryManager
    {
        public static void RegisterForApplicationRestart(RestartSettings settings)
        {
            Marshal.ThrowExceptionForHR(NativeMethods.RegisterApplicationRestart(settings.Arguments, (int)settings.Restrictions));
        }

        public static void UnregisterApplicationRestart()
        {
            Marshal.ThrowExceptionForHR(NativeMethods.UnregisterApplicationRestart());
        }

        public static void UnregisterApplicationRecovery()
        {
            Marshal.ThrowExceptionForHR(NativeMethods.UnregisterApplicationRecoveryCallback());
        }

        /// <summary>Tells Windows that recovery is still running; true when the user cancelled it.</summary>
        public static bool ApplicationRecoveryInProgress()
        {
            bool canceled;
            Marshal.ThrowExceptionForHR(NativeMethods.ApplicationRecoveryInProgress(out canceled));
            return canceled;
        }

        public static void ApplicationRecoveryFinished(bool success)
        {
            NativeMethods.ApplicationRecoveryFinished(success);
        }

        private static class NativeMethods
        {
            [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
            public static extern int RegisterApplicationRestart(string pwzCommandline, int dwFlags);

            [DllImport("kernel32.dll")]
            public static extern int UnregisterApplicationRestart();

            [DllImport("kernel32.dll")]
            public static extern int UnregisterApplicationRecoveryCallback();

            [DllImport("kernel32.dll")]
            public static extern int ApplicationRecoveryInProgress([MarshalAs(UnmanagedType.Bool)] out bool pbCancelled);

            [DllImport("kernel32.dll")]
            public static extern void ApplicationRecoveryFinished([MarshalAs(UnmanagedType.Bool)] bool bSuccess);
        }
    }
}

namespace MS.WindowsAPICodePack.Internal
{
    public static class CoreHelpers
    {
        /// <summary>Restart and recovery exist from Windows Vista (NT 6.0) on.</summary>
        public static bool RunningOnVista
        {
            get { return Environment.OSVersion.Platform == PlatformID.Win32NT && Environment.OSVersion.Version.Major >= 6; }
        }
    }
}
