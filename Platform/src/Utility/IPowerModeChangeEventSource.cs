/*
 * Declares events raised when the system is resuming or suspending.
 */
using System;

namespace Platform.Utility
{
    public interface IPowerModeChangeEventSource
    {
        #region Events

        event EventHandler Resuming;
        event EventHandler Suspending;

        #endregion
    }
}
