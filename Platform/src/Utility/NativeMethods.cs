using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using Platform.Diagnostics;

namespace Platform.Utility
{
    /// <summary>
    /// The Windows calls the program makes: crash dumps (dbghelp) and signature checks (wintrust).
    /// </summary>
    public static class NativeMethods
    {
        /// <summary>
        /// The three flags are ORed into the dump type, 0x1 | 0x4 | 0x1000 = 0x1005, so the dump
        /// holds data segments, handle data and thread info.
        /// </summary>
        private const int MiniDumpWithDataSegs = 0x1;
        private const int MiniDumpWithHandleData = 0x4;
        private const int MiniDumpWithThreadInfo = 0x1000;

        private static readonly Guid WinTrustActionGenericVerifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        /// <summary>
        /// Writes a minidump of this process to fileName; exceptionPointers, when not zero, names
        /// the exception being handled. Returns whether the dump was written.
        /// </summary>
        public static bool CreateMiniDump(string fileName, IntPtr exceptionPointers)
        {
            // FileMode.Create truncates an older dump at the same path. FileShare.None keeps other
            // opens out while dbghelp writes through the handle, and the handle is closed only
            // after MiniDumpWriteDump returns.
            using (var file = new FileStream(fileName, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
            using (Process process = Process.GetCurrentProcess())
            {
                var info = new MinidumpExceptionInformation
                {
                    ThreadId = GetCurrentThreadId(),
                    ExceptionPointers = exceptionPointers,
                    ClientPointers = false
                };
                // This stays zero when there is no exception, and the dump is then written without
                // exception information.
                IntPtr infoPtr = IntPtr.Zero;
                try
                {
                    if (exceptionPointers != IntPtr.Zero)
                    {
                        // MiniDumpWriteDump takes the exception information by pointer, so it is
                        // copied to unmanaged memory. The finally frees it even if the call
                        // throws.
                        infoPtr = Marshal.AllocHGlobal(Marshal.SizeOf(info));
                        Marshal.StructureToPtr(info, infoPtr, false);
                    }

                    // The call sets the last Win32 error on failure (SetLastError = true), so
                    // Marshal.GetLastWin32Error gives the reason when this returns false.
                    return MiniDumpWriteDump(process.Handle, (uint)process.Id, file.SafeFileHandle,
                        MiniDumpWithDataSegs | MiniDumpWithHandleData | MiniDumpWithThreadInfo, infoPtr, IntPtr.Zero, IntPtr.Zero);
                }
                finally
                {
                    if (infoPtr != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(infoPtr);
                    }
                }
            }
        }

        /// <summary>
        /// Checks the Authenticode signature of the file at path, with the whole chain's
        /// revocation; throws NativeApiException with the trust error when it is not trusted.
        /// </summary>
        public static void WinVerifyTrust(string path)
        {
            var fileInfo = new WinTrustFileInfo
            {
                StructSize = (uint)Marshal.SizeOf(typeof(WinTrustFileInfo)),
                FilePath = path
            };
            // The block holds a marshalled path string. DestroyStructure frees that string before
            // FreeHGlobal frees the block.
            IntPtr fileInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf(fileInfo));
            try
            {
                Marshal.StructureToPtr(fileInfo, fileInfoPtr, false);
                var data = new WinTrustData
                {
                    StructSize = (uint)Marshal.SizeOf(typeof(WinTrustData)),
                    UIChoice = 2, // WTD_UI_NONE
                    RevocationChecks = 1, // WTD_REVOKE_WHOLECHAIN
                    UnionChoice = 1, // WTD_CHOICE_FILE
                    FileInfo = fileInfoPtr
                };
                Guid action = WinTrustActionGenericVerifyV2;
                // -1 is INVALID_HANDLE_VALUE, which WinVerifyTrust takes as "no interactive
                // window".
                int result = WinVerifyTrust(new IntPtr(-1), ref action, ref data);
                // Zero means trusted. Any other value is the trust error and is passed into the
                // exception.
                if (result != 0)
                {
                    throw new NativeApiException(result, "The signature of " + path + " is not trusted");
                }
            }
            finally
            {
                Marshal.DestroyStructure(fileInfoPtr, typeof(WinTrustFileInfo));
                Marshal.FreeHGlobal(fileInfoPtr);
            }
        }

        [DllImport("kernel32.dll")]
        private static extern uint GetCurrentThreadId();

        [DllImport("dbghelp.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool MiniDumpWriteDump(IntPtr process, uint processId, SafeFileHandle file, int dumpType,
            IntPtr exceptionParam, IntPtr userStreamParam, IntPtr callbackParam);

        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr window, [In] ref Guid action, [In] ref WinTrustData data);

        /// <summary>
        /// Field order and packing must match the native exception-information struct.
        /// ClientPointers false says ExceptionPointers points into this process.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        private struct MinidumpExceptionInformation
        {
            public uint ThreadId;
            public IntPtr ExceptionPointers;
            [MarshalAs(UnmanagedType.Bool)]
            public bool ClientPointers;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WinTrustFileInfo
        {
            public uint StructSize;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string FilePath;
            public IntPtr File;
            public IntPtr KnownSubject;
        }

        /// <summary>
        /// Field order must match the native trust-data struct. StructSize is taken from
        /// Marshal.SizeOf so the native side sees the size actually passed.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WinTrustData
        {
            public uint StructSize;
            public IntPtr PolicyCallbackData;
            public IntPtr SipClientData;
            public uint UIChoice;
            public uint RevocationChecks;
            public uint UnionChoice;
            public IntPtr FileInfo;
            public uint StateAction;
            public IntPtr StateData;
            public IntPtr UrlReference;
            public uint ProvFlags;
            public uint UIContext;
            public IntPtr SignatureSettings;
        }
    }
}
