using System;
using System.Net.NetworkInformation;

namespace Platform.Utility
{
    /// <summary>
    /// Turns the system's NetworkChange notifications into the INetworkChangeEventSource events.
    /// </summary>
    public class NetworkChangeEventListener : INetworkChangeEventSource
    {
        public event EventHandler NetworkAddressChanged;
        public event EventHandler NetworkConnected;
        public event EventHandler NetworkDisconnected;

        /// <summary>
        /// The static NetworkChange events hold this instance, and anything its handlers reach,
        /// until Unsubscribe is called.
        /// </summary>
        public NetworkChangeEventListener()
        {
            NetworkChange.NetworkAddressChanged += OnAddressChanged;
            NetworkChange.NetworkAvailabilityChanged += OnAvailabilityChanged;
        }

        public void Unsubscribe()
        {
            NetworkChange.NetworkAddressChanged -= OnAddressChanged;
            NetworkChange.NetworkAvailabilityChanged -= OnAvailabilityChanged;
        }

        private void OnAddressChanged(object sender, EventArgs e)
        {
            NetworkAddressChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Each availability notice raises exactly one of NetworkConnected or NetworkDisconnected,
        /// chosen by e.IsAvailable.
        /// </summary>
        private void OnAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e)
        {
            (e.IsAvailable ? NetworkConnected : NetworkDisconnected)?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Whether the network is available, kept current from the system's network changes.
    /// </summary>
    public class NetworkDetector
    {
        public event EventHandler AddressChanged;
        public event EventHandler AvailabilityChanged;

        public NetworkDetector()
        {
            // The current state is read first so IsAvailable is right before any change notice
            // arrives. The listener is not stored; the static events keep it alive.
            IsAvailable = NetworkInterface.GetIsNetworkAvailable();
            INetworkChangeEventSource source = new NetworkChangeEventListener();
            source.NetworkConnected += (o, e) => SetAvailable(true);
            source.NetworkDisconnected += (o, e) => SetAvailable(false);
            source.NetworkAddressChanged += (o, e) => AddressChanged?.Invoke(this, EventArgs.Empty);
        }

        public bool IsAvailable { get; private set; }

        private void SetAvailable(bool isAvailable)
        {
            // AvailabilityChanged fires on every notice, even when the value did not change.
            IsAvailable = isAvailable;
            AvailabilityChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
