using System;
using System.ComponentModel;

namespace Platform.Diagnostics
{
    public static class Contract
    {
        /// <summary>
        /// Stops the current operation at a state the code holds impossible; it never returns.
        /// </summary>
        public static void Halt()
        {
            throw new InvalidOperationException("Contract halted: unreachable state");
        }
    }

    /// <summary>
    /// A native (Win32) call failed; NativeErrorCode holds its error.
    /// </summary>
    public class NativeApiException : Win32Exception
    {
        public NativeApiException(int error, string message) : base(error, message)
        {
        }
    }
}
