using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace GnollHackX
{
    /// <summary>
    /// Vendor/product ids in the form of the SDL device hints that Steam sets:
    /// "0xVVVV/0xPPPP,0xVVVV/0xPPPP".
    /// </summary>
    public sealed class GHGamepadDeviceIdList
    {
        private readonly List<uint> _ids = new List<uint>();

        public int Count
        {
            get { return _ids.Count; }
        }

        /// <summary>Entries that do not parse are skipped; null or empty text gives an empty list.</summary>
        public static GHGamepadDeviceIdList Parse(string text)
        {
            var result = new GHGamepadDeviceIdList();
            if (string.IsNullOrEmpty(text))
                return result;
            foreach (string entry in text.Split(','))
            {
                string[] parts = entry.Split('/');
                ulong vendor;
                ulong product;
                if (parts.Length == 2
                    && GHSteamVirtualGamepadInfo.TryParseCInteger(parts[0], out vendor) && vendor <= 0xFFFF
                    && GHSteamVirtualGamepadInfo.TryParseCInteger(parts[1], out product) && product <= 0xFFFF)
                    result._ids.Add(((uint)vendor << 16) | (uint)product);
            }
            return result;
        }

        public bool Contains(ushort vendor, ushort product)
        {
            return _ids.Contains(((uint)vendor << 16) | product);
        }

        /// <summary>Example: "045e:028e,054c:0ce6+1" with two shown of three; "-" when empty.</summary>
        public string Describe(int maxShown)
        {
            if (_ids.Count == 0)
                return "-";
            var sb = new StringBuilder();
            for (int i = 0; i < _ids.Count && i < maxShown; i++)
            {
                if (i > 0)
                    sb.Append(',');
                sb.Append((_ids[i] >> 16).ToString("x4", CultureInfo.InvariantCulture)).Append(':')
                    .Append((_ids[i] & 0xFFFF).ToString("x4", CultureInfo.InvariantCulture));
            }
            if (_ids.Count > maxShown)
                sb.Append('+').Append((_ids.Count - maxShown).ToString(CultureInfo.InvariantCulture));
            return sb.ToString();
        }
    }

    /// <summary>
    /// How the program was launched (by Steam or not, on a Steam Deck or not) and what that lets
    /// the evdev backend use: Steam's virtual gamepads, and the devices that Steam's hints ignore
    /// or except.
    /// </summary>
    public sealed class GHGamepadLaunchEnvironment
    {
        public bool IsSteamDeck { get; private set; }
        public bool SteamLaunch { get; private set; }
        /// <summary>The variable that showed the Steam launch, or null.</summary>
        public string SteamLaunchSource { get; private set; }
        /// <summary>SDL_GAMECONTROLLER_ALLOW_STEAM_VIRTUAL_GAMEPAD=1: Steam hands this game its virtual pads.</summary>
        public bool AllowSteamVirtualHint { get; private set; }
        /// <summary>Steam virtual gamepads are accepted.</summary>
        public bool AllowSteamVirtual { get; private set; }
        /// <summary>SDL_GAMECONTROLLER_IGNORE_DEVICES: devices Steam already turns into virtual pads.</summary>
        public GHGamepadDeviceIdList Ignore { get; private set; }
        /// <summary>SDL_GAMECONTROLLER_IGNORE_DEVICES_EXCEPT: when not empty, only these physical devices.</summary>
        public GHGamepadDeviceIdList AllowOnly { get; private set; }
        /// <summary>The Steam virtual gamepad info file (SteamVirtualGamepadInfo), or null.</summary>
        public string VirtualGamepadInfoPath { get; private set; }

        public string ModeText
        {
            get { return AllowSteamVirtual ? "virtual+physical" : "physical"; }
        }

        /// <summary>
        /// readFile returns a file's text or null when it is missing; with a null readFile no file
        /// is read (the info file is taken as named).
        /// </summary>
        public static GHGamepadLaunchEnvironment Create(Func<string, string> getEnvironment,
            Func<string, string> readFile, bool isSteamDeck)
        {
            var env = new GHGamepadLaunchEnvironment();
            env.IsSteamDeck = isSteamDeck;
            foreach (string name in new[] { "SteamGameId", "SteamAppId", "SteamClientLaunch" })
            {
                string value = getEnvironment(name);
                if (!string.IsNullOrWhiteSpace(value) && value.Trim() != "0")
                {
                    env.SteamLaunch = true;
                    env.SteamLaunchSource = name;
                    break;
                }
            }
            env.AllowSteamVirtualHint = getEnvironment("SDL_GAMECONTROLLER_ALLOW_STEAM_VIRTUAL_GAMEPAD")?.Trim() == "1";
            env.Ignore = GHGamepadDeviceIdList.Parse(getEnvironment("SDL_GAMECONTROLLER_IGNORE_DEVICES"));
            env.AllowOnly = GHGamepadDeviceIdList.Parse(getEnvironment("SDL_GAMECONTROLLER_IGNORE_DEVICES_EXCEPT"));

            string infoPath = getEnvironment("SteamVirtualGamepadInfo");
            if (!string.IsNullOrWhiteSpace(infoPath) && (readFile == null || readFile(infoPath.Trim()) != null))
                env.VirtualGamepadInfoPath = infoPath.Trim();

            // Steam's hint or its info file hands this game the virtual pads; on a Steam Deck a
            // Steam launch does too, since the built-in controller reaches games only that way.
            env.AllowSteamVirtual = env.AllowSteamVirtualHint || env.VirtualGamepadInfoPath != null
                || (env.IsSteamDeck && env.SteamLaunch);

            return env;
        }

        /// <summary>The backend may run; the reason names what it will accept.</summary>
        public bool IsEvdevEligible(out string reason)
        {
            reason = AllowSteamVirtual ? "Steam virtual and physical pads" : "physical pads";
            return true;
        }
    }
}
