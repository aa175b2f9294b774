/*
 * Declares events raised when the network address changes, connects or disconnects, plus an
 * Unsubscribe method for implementers.
 */
using System;

namespace Platform.Utility
{
    public interface INetworkChangeEventSource
    {
        #region Events

        event EventHandler NetworkAddressChanged;
        event EventHandler NetworkConnected;
        event EventHandler NetworkDisconnected;

        #endregion

        #region Public Methods And Operators

        void Unsubscribe();

        #endregion
    }
}
