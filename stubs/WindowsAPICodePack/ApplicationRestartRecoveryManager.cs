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

    /// <summary>What Windows calls to recover the application's data after a crash or hang.</summary>
    public delegate int RecoveryCallback(object state);

    /// <summary>The recovery callback and the state it is handed.</summary>
    public class RecoveryData
    {
        public RecoveryData(RecoveryCallback callback, object state)
        {
            Callback = callback;
            State = state;
        }

        public RecoveryCallback Callback { get; private set; }

        public object State { get; private set; }
    }

    /// <summary>The recovery data, and how often (ms; 0 for the default) recovery must report progress.</summary>
    public class RecoverySettings
    {
        public RecoverySettings(RecoveryData data, uint pingInterval)
        {
            RecoveryData = data;
            PingInterval = pingInterval;
        }

        public RecoveryData RecoveryData { get; private set; }

        public uint PingInterval { get; private set; }
    }

    public static class ApplicationRestartRecoveryManager
    {
        // Kept alive while Windows holds the function pointer.
        private static NativeMethods.RecoveryCallbackNative _recovery;

        public static void RegisterForApplicationRecovery(RecoverySettings settings)
        {
            var data = settings.RecoveryData;
            _recovery = parameter => data.Callback(data.State);
            Marshal.ThrowExceptionForHR(NativeMethods.RegisterApplicationRecoveryCallback(_recovery, IntPtr.Zero, settings.PingInterval, 0));
        }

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
            public delegate int RecoveryCallbackNative(IntPtr parameter);

            [DllImport("kernel32.dll")]
            public static extern int RegisterApplicationRecoveryCallback(RecoveryCallbackNative pRecoveyCallback, IntPtr pvParameter, uint dwPingInterval, uint dwFlags);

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
