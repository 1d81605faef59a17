/*
 * Implements the MAUI IBattery on Linux by reading the kernel's /sys/class/power_supply entries.
 * The constructor reads once, and only when a battery is found does it start a timer that rereads
 * every minute. Each tick compares the new values with the stored ones under _lock and posts
 * change events to the Avalonia UI thread. Properties and event subscriptions share that lock, and
 * handlers run outside it with a null sender. Without a usable battery entry the object keeps
 * mains-powered defaults: full charge, NotPresent, AC and energy saver off.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;

using Avalonia.Threading;

using Microsoft.Maui.Devices;

namespace GnollHackM
{
    public sealed class GHAvaloniaBattery : IBattery
    {
        private readonly object _lock = new object();
        private EventHandler<BatteryInfoChangedEventArgs> _batteryInfoChanged;
        private EventHandler<EnergySaverStatusChangedEventArgs> _energySaverStatusChanged;

        /// <summary>
        /// These defaults describe a machine with no battery and stay in force when none is found.
        /// </summary>
        private double _chargeLevel = 1;
        private BatteryState _state = BatteryState.NotPresent;
        private BatteryPowerSource _powerSource = BatteryPowerSource.AC;
        private EnergySaverStatus _energySaverStatus = EnergySaverStatus.Off;

        private readonly Timer _pollTimer;
        private const int PollIntervalMilliseconds = 60000;
        private const string PowerSupplyDirectory = "/sys/class/power_supply";

        public GHAvaloniaBattery()
        {
            if (TryReadBattery(out double chargeLevel, out BatteryState state,
                               out BatteryPowerSource powerSource, out EnergySaverStatus energySaver))
            {
                _chargeLevel = chargeLevel;
                _state = state;
                _powerSource = powerSource;
                _energySaverStatus = energySaver;

                // The first tick comes after a full interval, since the current state was just
                // read.
                _pollTimer = new Timer(OnPollTimer, null, PollIntervalMilliseconds, PollIntervalMilliseconds);
            }
            // No battery subsystem: keep the mains-powered defaults.
        }

        public event EventHandler<BatteryInfoChangedEventArgs> BatteryInfoChanged
        {
            add { lock (_lock) { _batteryInfoChanged += value; } }
            remove { lock (_lock) { _batteryInfoChanged -= value; } }
        }

        public event EventHandler<EnergySaverStatusChangedEventArgs> EnergySaverStatusChanged
        {
            add { lock (_lock) { _energySaverStatusChanged += value; } }
            remove { lock (_lock) { _energySaverStatusChanged -= value; } }
        }

        public double ChargeLevel
        {
            get { lock (_lock) return _chargeLevel; }
        }

        public BatteryState State
        {
            get { lock (_lock) return _state; }
        }

        public BatteryPowerSource PowerSource
        {
            get { lock (_lock) return _powerSource; }
        }

        public EnergySaverStatus EnergySaverStatus
        {
            get { lock (_lock) return _energySaverStatus; }
        }

        /// <summary>
        /// False when the constructor found no battery; the values then never change.
        /// </summary>
        internal bool IsPolling => _pollTimer != null;

        /// <summary>
        /// The delegate is copied under the lock so a concurrent add or remove cannot alter it
        /// mid-call. The handler runs outside the lock, so it can subscribe or unsubscribe without
        /// deadlocking.
        /// </summary>
        private void RaiseBatteryInfoChanged(BatteryInfoChangedEventArgs args)
        {
            EventHandler<BatteryInfoChangedEventArgs> handler;
            lock (_lock) { handler = _batteryInfoChanged; }
            handler?.Invoke(null, args);
        }

        private void RaiseEnergySaverStatusChanged(EnergySaverStatusChangedEventArgs args)
        {
            EventHandler<EnergySaverStatusChangedEventArgs> handler;
            lock (_lock) { handler = _energySaverStatusChanged; }
            handler?.Invoke(null, args);
        }

        /// <summary>
        /// Runs on a thread-pool thread, which is why results are stored under the lock and events
        /// are posted to the UI thread.
        /// </summary>
        private void OnPollTimer(object timerState)
        {
            try
            {
                if (!TryReadBattery(out double chargeLevel, out BatteryState state,
                                    out BatteryPowerSource powerSource, out EnergySaverStatus energySaver))
                {
                    // A battery that disappears between polls is treated as no battery, so
                    // resetting to the defaults raises change events like any other change.
                    chargeLevel = 1;
                    state = BatteryState.NotPresent;
                    powerSource = BatteryPowerSource.AC;
                    energySaver = EnergySaverStatus.Off;
                }

                bool infoChanged;
                bool energyChanged;
                lock (_lock)
                {
                    // Charge, state and source are compared together and raise one
                    // BatteryInfoChanged, while the energy saver has its own event. Comparing and
                    // storing inside one lock makes them a single step for readers and for other
                    // ticks.
                    infoChanged = _chargeLevel != chargeLevel || _state != state || _powerSource != powerSource;
                    energyChanged = _energySaverStatus != energySaver;
                    _chargeLevel = chargeLevel;
                    _state = state;
                    _powerSource = powerSource;
                    _energySaverStatus = energySaver;
                }

                if (infoChanged)
                {
                    var args = new BatteryInfoChangedEventArgs(chargeLevel, state, powerSource);
                    // The args are built from local values before posting, so a later tick cannot
                    // change what subscribers receive.
                    Dispatcher.UIThread.Post(() => RaiseBatteryInfoChanged(args));
                }
                if (energyChanged)
                {
                    var args = new EnergySaverStatusChangedEventArgs(energySaver);
                    Dispatcher.UIThread.Post(() => RaiseEnergySaverStatusChanged(args));
                }
            }
            catch (Exception)
            {
                // A transient read failure must never kill the poll timer.
            }
        }

        // The first battery-shaped supply wins: "BAT0", "battery", "macsmc-battery", and so on.
        // Desktops without a battery expose none.
        private static bool TryReadBattery(out double level, out BatteryState state,
                                           out BatteryPowerSource source, out EnergySaverStatus energySaver)
        {
            // The out values start at the no-battery defaults, so every false return leaves them
            // set.
            level = 1;
            state = BatteryState.NotPresent;
            source = BatteryPowerSource.AC;
            energySaver = EnergySaverStatus.Off;

            string[] supplies;
            try
            {
                if (!Directory.Exists(PowerSupplyDirectory))
                    return false;
                supplies = Directory.GetDirectories(PowerSupplyDirectory);
            }
            catch (Exception)
            {
                return false;
            }

            // An ordinal sort makes the choice stable: BAT0 is picked before BAT1 whatever order
            // the directory listing returns.
            Array.Sort(supplies, StringComparer.Ordinal);

            foreach (string supply in supplies)
            {
                string name = Path.GetFileName(supply);
                string type = ReadValue(supply, "type");
                // An entry counts as a battery either by the name prefix BAT or by the type
                // Battery.
                bool isBattery = name.StartsWith("BAT", StringComparison.Ordinal)
                              || string.Equals(type, "Battery", StringComparison.Ordinal);
                if (!isBattery)
                    continue;

                // A device scope battery (a gamepad or mouse battery) is not the device battery.
                if (string.Equals(ReadValue(supply, "scope"), "Device", StringComparison.Ordinal))
                    continue;

                string capacity = ReadValue(supply, "capacity");
                // An entry without an integer capacity is skipped and the next candidate is tried.
                if (!int.TryParse(capacity, NumberStyles.Integer, CultureInfo.InvariantCulture, out int percent))
                    continue;

                // Capacity is a percentage: "57" gives 0.57, and an out-of-range "105" is clamped
                // to 1.
                level = Math.Clamp(percent / 100.0, 0, 1);
                state = MapStatus(ReadValue(supply, "status"));

                // A discharging battery means the machine runs on it; in any other state the other
                // supplies are checked for external power.
                if (state == BatteryState.Discharging)
                {
                    source = BatteryPowerSource.Battery;
                }
                else
                {
                    source = ReadExternalPowerSource(supplies);
                    // When no online external supply is found but the state is known, such as
                    // Charging or Full, AC is assumed. With an Unknown state the source stays
                    // Unknown.
                    if (source == BatteryPowerSource.Unknown && state != BatteryState.Unknown)
                        source = BatteryPowerSource.AC;
                }
                return true;
            }

            return false;
        }

        /// <summary>
        /// Matches the kernel status strings exactly; any other text, or null from a missing file,
        /// gives Unknown.
        /// </summary>
        private static BatteryState MapStatus(string status)
        {
            switch (status)
            {
                case "Charging": return BatteryState.Charging;
                case "Discharging": return BatteryState.Discharging;
                case "Full": return BatteryState.Full;
                case "Not charging": return BatteryState.NotCharging;
                default: return BatteryState.Unknown;
            }
        }

        // An online "Mains" supply means AC; otherwise an online USB supply means USB.
        private static BatteryPowerSource ReadExternalPowerSource(string[] supplies)
        {
            // A Mains supply returns at once and so wins over USB wherever it appears in the list;
            // an online USB supply is only remembered. With USB and Mains both online, the result
            // is AC.
            BatteryPowerSource source = BatteryPowerSource.Unknown;
            foreach (string supply in supplies)
            {
                // Only supplies whose online attribute reads exactly "1" count; supplies without
                // that file are skipped.
                if (!string.Equals(ReadValue(supply, "online"), "1", StringComparison.Ordinal))
                    continue;
                string type = ReadValue(supply, "type");
                if (string.Equals(type, "Mains", StringComparison.Ordinal))
                    return BatteryPowerSource.AC;
                if (type != null && type.StartsWith("USB", StringComparison.Ordinal))
                    source = BatteryPowerSource.Usb;
            }
            return source;
        }

        /// <summary>
        /// Returns the attribute file's first line, trimmed, or null when the file is missing,
        /// empty or unreadable.
        /// </summary>
        private static string ReadValue(string supplyDirectory, string attribute)
        {
            try
            {
                string path = Path.Combine(supplyDirectory, attribute);
                if (!File.Exists(path))
                    return null;
                using (var reader = new StreamReader(path))
                {
                    string value = reader.ReadLine();
                    return value?.Trim();
                }
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
