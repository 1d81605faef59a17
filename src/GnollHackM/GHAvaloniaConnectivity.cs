/*
 * Implements the MAUI IConnectivity on top of .NET's NetworkInterface and NetworkChange APIs, and
 * its properties query the system on every access. Change tracking is lazy: the first
 * ConnectivityChanged subscriber starts listening and takes a snapshot, and removing the last
 * subscriber stops listening. Each system notification rereads access and profiles and compares
 * them with the snapshot under _lock. It posts ConnectivityChanged to the Avalonia UI thread only
 * when something differs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;

using Avalonia.Threading;

using Microsoft.Maui.Networking;

namespace GnollHackM
{
    public sealed class GHAvaloniaConnectivity : IConnectivity
    {
        private readonly object _lock = new object();
        private EventHandler<ConnectivityChangedEventArgs> _connectivityChanged;

        /// <summary>
        /// The snapshot that CheckForChange compares against; it is only changed while _lock is
        /// held.
        /// </summary>
        private bool _listening;
        private NetworkAccess _currentAccess;
        private List<ConnectionProfile> _currentProfiles = new List<ConnectionProfile>();

        public IEnumerable<ConnectionProfile> ConnectionProfiles => ReadProfiles();

        public NetworkAccess NetworkAccess => ReadAccess();

        public event EventHandler<ConnectivityChangedEventArgs> ConnectivityChanged
        {
            add
            {
                lock (_lock)
                {
                    // Only the first subscriber starts listening; later ones just join the
                    // delegate.
                    if (_connectivityChanged == null)
                        StartListening();
                    _connectivityChanged += value;
                }
            }
            remove
            {
                lock (_lock)
                {
                    _connectivityChanged -= value;
                    // When the last handler goes, the system events are released.
                    if (_connectivityChanged == null)
                        StopListening();
                }
            }
        }

        private static NetworkAccess ReadAccess()
        {
            try
            {
                // Internet here only means some network interface is up; actual internet
                // reachability is not tested.
                return NetworkInterface.GetIsNetworkAvailable()
                    ? NetworkAccess.Internet
                    : NetworkAccess.None;
            }
            catch (Exception)
            {
                // Unknown is reported when the platform query itself throws.
                return NetworkAccess.Unknown;
            }
        }

        private static List<ConnectionProfile> ReadProfiles()
        {
            var profiles = new List<ConnectionProfile>();
            try
            {
                foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    // Interfaces that are not up contribute nothing.
                    if (nic.OperationalStatus != OperationalStatus.Up)
                        continue;

                    ConnectionProfile profile;
                    switch (nic.NetworkInterfaceType)
                    {
                        case NetworkInterfaceType.Wireless80211:
                            profile = ConnectionProfile.WiFi;
                            break;
                        case NetworkInterfaceType.Ethernet:
                        case NetworkInterfaceType.Ethernet3Megabit:
                        case NetworkInterfaceType.FastEthernetT:
                        case NetworkInterfaceType.FastEthernetFx:
                        case NetworkInterfaceType.GigabitEthernet:
                            profile = ConnectionProfile.Ethernet;
                            break;
                        // Loopback adds no profile at all, not even Unknown.
                        case NetworkInterfaceType.Loopback:
                            continue;
                        default:
                            profile = ConnectionProfile.Unknown;
                            break;
                    }
                    // Each profile appears once, in first-seen order. For example, two Ethernet
                    // adapters and one Wi-Fi adapter give [Ethernet, WiFi] when an Ethernet
                    // adapter is enumerated first.
                    if (!profiles.Contains(profile))
                        profiles.Add(profile);
                }
            }
            catch (Exception)
            {
                // Interface enumeration can fail on confined systems; report no profiles.
            }
            return profiles;
        }

        private void StartListening()
        {
            // Prevents a second subscription to the static NetworkChange events.
            if (_listening)
                return;

            // The snapshot is taken before subscribing, so the first notification compares against
            // the state at start.
            _currentAccess = ReadAccess();
            _currentProfiles = ReadProfiles();

            try
            {
                NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
                NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;
                _listening = true;
            }
            catch (Exception)
            {
                // A subscription failure removes any handler already attached and leaves
                // _listening false.
                StopListening();
            }
        }

        private void StopListening()
        {
            try
            {
                NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged;
                NetworkChange.NetworkAddressChanged -= OnNetworkAddressChanged;
            }
            catch (Exception)
            {
            }
            // Cleared so that a notification already in flight returns early in CheckForChange.
            _listening = false;
        }

        private void OnNetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e)
        {
            CheckForChange();
        }

        private void OnNetworkAddressChanged(object sender, EventArgs e)
        {
            CheckForChange();
        }

        private void CheckForChange()
        {
            // The system queries run outside the lock; only the compare-and-store step is locked.
            NetworkAccess access = ReadAccess();
            List<ConnectionProfile> profiles = ReadProfiles();

            lock (_lock)
            {
                if (!_listening)
                    return;
                // SequenceEqual depends on order, so the same profiles enumerated in a different
                // order count as a change.
                if (access == _currentAccess && profiles.SequenceEqual(_currentProfiles))
                    return;
                _currentAccess = access;
                _currentProfiles = profiles;
            }

            // The event carries the new profiles as an array.
            var args = new ConnectivityChangedEventArgs(access, profiles.ToArray());
            Dispatcher.UIThread.Post(() => RaiseConnectivityChanged(args));
        }

        /// <summary>
        /// The delegate is copied under the lock and invoked outside it, with a null sender, as in
        /// the battery class.
        /// </summary>
        private void RaiseConnectivityChanged(ConnectivityChangedEventArgs args)
        {
            EventHandler<ConnectivityChangedEventArgs> handler;
            lock (_lock)
                handler = _connectivityChanged;
            handler?.Invoke(null, args);
        }
    }
}
