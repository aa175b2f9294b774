/*
 * Wraps Thread.Sleep behind a static method, blocking the calling thread for the given
 * milliseconds.
 */
using System.Threading;

namespace Platform.Utility
{
    public static class ThreadUtility
    {
        #region Public Methods And Operators

        public static void Sleep(int milliseconds)
        {
            Thread.Sleep(milliseconds);
        }

        #endregion
    }
}
