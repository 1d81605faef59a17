/*
 * Reads a text report of Steam virtual gamepad slots and maps each slot's USB vendor and product
 * ids to a button-label style. Parse turns sections headed "[slot N]" and their key=value lines
 * into slot records. GetSlotFromDeviceName pulls a slot number out of a device name so GetSlot can
 * find its record, and ResolveStyle and Describe then turn that record, or its absence, into a
 * style and a descriptive string.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace GnollHackX
{
    public sealed class GHSteamVirtualGamepadInfo
    {
        private const ushort SonyVendorId = 0x054C;
        private const ushort NintendoVendorId = 0x057E;
        internal const ushort ValveVendorId = 0x28DE;
        private const ushort SteamDeckProductId = 0x1205;

        /// <summary>
        /// Slots appear in text order; a repeated slot number adds a second entry, and GetSlot
        /// returns the first.
        /// </summary>
        private readonly List<GHSteamVirtualGamepadSlot> _slots = new List<GHSteamVirtualGamepadSlot>();

        public IList<GHSteamVirtualGamepadSlot> Slots
        {
            get { return _slots; }
        }

        public static GHSteamVirtualGamepadInfo Parse(string text)
        {
            var result = new GHSteamVirtualGamepadInfo();
            if (string.IsNullOrEmpty(text))
                return result;

            GHSteamVirtualGamepadSlot current = null;
            // The Trim below also strips a trailing carriage return, so CRLF text parses the same
            // way.
            var lines = text.Split('\n');
            foreach (var raw in lines)
            {
                var line = raw.Trim();
                if (line.Length == 0)
                    continue;

                // Any bracketed line ends the current section; a malformed header leaves no
                // section open, so its keys are skipped until the next valid slot header.
                if (line[0] == '[')
                {
                    current = null;
                    const string prefix = "[slot ";
                    if (line.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && line[line.Length - 1] == ']')
                    {
                        var inner = line.Substring(prefix.Length, line.Length - prefix.Length - 1).Trim();
                        int slotValue;
                        // NumberStyles.None accepts digits only, so a header such as "[slot -1]"
                        // is rejected.
                        if (int.TryParse(inner, NumberStyles.None, CultureInfo.InvariantCulture, out slotValue))
                        {
                            current = new GHSteamVirtualGamepadSlot();
                            current.Slot = slotValue;
                            result._slots.Add(current);
                        }
                    }
                    continue;
                }

                if (current == null)
                    continue;

                var equals = line.IndexOf('=');
                // Lines with no '=' or an empty key are skipped; keys match case-insensitively and
                // unknown keys are ignored.
                if (equals <= 0)
                    continue;

                var key = line.Substring(0, equals).Trim();
                var value = line.Substring(equals + 1).Trim();
                if (string.Equals(key, "name", StringComparison.OrdinalIgnoreCase))
                    current.Name = value;
                else if (string.Equals(key, "type", StringComparison.OrdinalIgnoreCase))
                    current.Type = value;
                else if (string.Equals(key, "VID", StringComparison.OrdinalIgnoreCase))
                {
                    ulong parsedVendorId;
                    // A value that fails to parse keeps the field's earlier value.
                    if (TryParseCInteger(value, out parsedVendorId))
                        current.VendorId = (ushort)parsedVendorId;
                }
                else if (string.Equals(key, "PID", StringComparison.OrdinalIgnoreCase))
                {
                    ulong parsedProductId;
                    if (TryParseCInteger(value, out parsedProductId))
                        current.ProductId = (ushort)parsedProductId;
                }
                else if (string.Equals(key, "handle", StringComparison.OrdinalIgnoreCase))
                {
                    ulong parsedHandle;
                    if (TryParseCInteger(value, out parsedHandle))
                        current.Handle = parsedHandle;
                }
            }

            return result;
        }

        public GHSteamVirtualGamepadSlot GetSlot(int slot)
        {
            foreach (var candidate in _slots)
            {
                if (candidate.Slot == slot)
                    return candidate;
            }
            return null;
        }

        // The decimal digits that follow "pad " in the device name give the
        // controller slot.
        public static int GetSlotFromDeviceName(string deviceName)
        {
            // Only the first "pad " is examined, matched case-sensitively; "pad 12b" yields 12,
            // while a missing digit run or one too long for int gives -1.
            if (deviceName == null)
                return -1;
            const string marker = "pad ";
            int markerAt = deviceName.IndexOf(marker, StringComparison.Ordinal);
            if (markerAt < 0)
                return -1;
            int digitStart = markerAt + marker.Length;
            int digitEnd = digitStart;
            while (digitEnd < deviceName.Length
                && deviceName[digitEnd] >= '0'
                && deviceName[digitEnd] <= '9')
                digitEnd++;
            if (digitEnd == digitStart)
                return -1;
            int slot;
            return int.TryParse(deviceName.Substring(digitStart, digitEnd - digitStart),
                NumberStyles.None, CultureInfo.InvariantCulture, out slot) ? slot : -1;
        }

        /// <summary>
        /// A Valve vendor id needs the Steam Deck product id to count as SteamDeck; other Valve
        /// devices and unknown vendors fall back to Xbox.
        /// </summary>
        public static GHGamepadStyle GetStyle(ushort vendorId, ushort productId)
        {
            if (vendorId == ValveVendorId
                && productId == SteamDeckProductId)
                return GHGamepadStyle.SteamDeck;
            if (vendorId == SonyVendorId)
                return GHGamepadStyle.PlayStation;
            if (vendorId == NintendoVendorId)
                return GHGamepadStyle.Nintendo;
            return GHGamepadStyle.Xbox;
        }

        /// <summary>
        /// A parsed slot record always decides; without one, only slot 0 with isSteamDeck set maps
        /// to SteamDeck, and everything else is Xbox.
        /// </summary>
        public static GHGamepadStyle ResolveStyle(GHSteamVirtualGamepadSlot slotInfo, int slot, bool isSteamDeck)
        {
            if (slotInfo != null)
                return GetStyle(slotInfo.VendorId, slotInfo.ProductId);
            if (isSteamDeck && slot == 0)
                return GHGamepadStyle.SteamDeck;
            return GHGamepadStyle.Xbox;
        }

        /// <summary>
        /// Ids print as four lowercase hex digits: vendor 0x1234, product 0xab, name "Pad" and slot
        /// 2 give: real 1234:00ab "Pad" slot 2.
        /// </summary>
        public static string Describe(GHSteamVirtualGamepadSlot slotInfo, int slot)
        {
            string label = "slot " + slot.ToString(CultureInfo.InvariantCulture);
            if (slotInfo == null)
                return "real unknown " + label;
            return "real " + slotInfo.VendorId.ToString("x4", CultureInfo.InvariantCulture)
                + ":" + slotInfo.ProductId.ToString("x4", CultureInfo.InvariantCulture)
                + " \"" + slotInfo.Name + "\" " + label;
        }

        // Accepts C integer literals: decimal, hexadecimal with a 0x prefix and
        // octal with a leading zero.
        public static bool TryParseCInteger(string text, out ulong value)
        {
            value = 0;
            if (text == null)
                return false;
            string trimmed = text.Trim();
            if (trimmed.Length == 0)
                return false;
            // Needs at least one character after the prefix, so a bare "0x" falls to the octal
            // branch and fails on 'x'; "0x1F" gives 31.
            if (trimmed.Length > 2 && trimmed[0] == '0' && (trimmed[1] == 'x' || trimmed[1] == 'X'))
                return ulong.TryParse(trimmed.Substring(2), NumberStyles.AllowHexSpecifier,
                    CultureInfo.InvariantCulture, out value);
            // A lone "0" skips this branch and parses as decimal zero; "017" gives 15.
            if (trimmed.Length > 1 && trimmed[0] == '0')
            {
                ulong octal = 0;
                for (int i = 1; i < trimmed.Length; i++)
                {
                    char c = trimmed[i];
                    // The bound is ulong.MaxValue shifted right by three, so the shift below never
                    // pushes bits past 64.
                    if (c < '0' || c > '7' || octal > (0x1FFFFFFFFFFFFFFFUL))
                        return false;
                    octal = (octal << 3) | (uint)(c - '0');
                }
                value = octal;
                return true;
            }
            // Plain decimal accepts digits only, with no sign.
            return ulong.TryParse(trimmed, NumberStyles.None, CultureInfo.InvariantCulture, out value);
        }
    }
}
