/*
 * Describes the kernel's evdev and inotify records, builds the ioctl request codes for them, and
 * reads their replies out of raw byte buffers at fixed little-endian offsets. Ioc packs direction,
 * size, the 'E' type and a number into one request word, and the EVIOC* members feed it the buffer
 * size the caller will pass. EVIOCGBIT buffers and ParseSysfsBitmap results share one byte order,
 * so TestBit and CountBits read either kind. ParseInotifyRecords reuses ParseName for the names
 * that follow each inotify header. The axis and errno helpers turn codes into short readable
 * names.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace GnollHackM
{
    /// <summary>One input_event record: a 64-bit timeval, type, code and value.</summary>
    internal struct GHEvdevInputEvent
    {
        /// <summary>
        /// The two 64-bit time fields fill bytes 0..15, which is why EventSize is 24 and Type
        /// begins at offset 16.
        /// </summary>
        public long Seconds;
        public long Microseconds;
        public ushort Type;
        public ushort Code;
        public int Value;
    }

    /// <summary>struct input_id (EVIOCGID).</summary>
    internal struct GHEvdevInputId
    {
        /// <summary>
        /// Four 16-bit fields make the 8 bytes that EVIOCGID passes as its size.
        /// </summary>
        public ushort BusType;
        public ushort Vendor;
        public ushort Product;
        public ushort Version;
    }

    /// <summary>struct input_absinfo (EVIOCGABS).</summary>
    internal struct GHEvdevAbsInfo
    {
        /// <summary>
        /// Six 32-bit fields make the 24 bytes that EVIOCGABS passes as its size.
        /// </summary>
        public int Value;
        public int Minimum;
        public int Maximum;
        public int Fuzz;
        public int Flat;
        public int Resolution;
    }

    /// <summary>One struct inotify_event with its name (null when it has none).</summary>
    internal struct GHInotifyRecord
    {
        /// <summary>
        /// These four fields are the 16-byte fixed header; the name bytes follow it.
        /// </summary>
        public int WatchDescriptor;
        public uint Mask;
        public uint Cookie;
        public string Name;
    }

    /// <summary>
    /// The Linux input protocol as the evdev backend reads it: ioctl request codes, the records
    /// that read() and the ioctls return (little-endian, 64-bit layout), and the sysfs texts under
    /// /sys/class/input.
    /// </summary>
    internal static class GHEvdevProtocol
    {
        public const int EventSize = 24;
        public const ushort EV_SYN = 0;
        public const ushort EV_KEY = 1;
        public const ushort EV_ABS = 3;
        public const ushort SYN_REPORT = 0;
        /// <summary>
        /// The kernel sends this when events were lost; GHEvdevDecoder answers it by
        /// resynchronising from a snapshot.
        /// </summary>
        public const ushort SYN_DROPPED = 3;

        // _IOC(dir, 'E', nr, size): dir in bits 30..31, size in 16..29, type in 8..15, nr in 0..7.
        private const uint IocWrite = 1;
        private const uint IocRead = 2;

        /// <summary>
        /// The size must stay below 16384, since bits 16..29 hold it. Example: EVIOCGID is (2
        /// &lt;&lt; 30) | (8 &lt;&lt; 16) | (0x45 &lt;&lt; 8) | 0x02 = 0x80084502.
        /// </summary>
        private static uint Ioc(uint direction, uint number, int size)
        {
            return (direction << 30) | ((uint)size << 16) | ((uint)'E' << 8) | number;
        }

        public static uint EVIOCGID
        {
            get { return Ioc(IocRead, 0x02, 8); }
        }

        public static uint EVIOCSCLOCKID
        {
            get { return Ioc(IocWrite, 0xA0, 4); }
        }

        /// <summary>
        /// The length goes into the request itself, so it must equal the size of the buffer handed
        /// to the ioctl.
        /// </summary>
        public static uint EVIOCGNAME(int length) { return Ioc(IocRead, 0x06, length); }
        public static uint EVIOCGPROP(int length) { return Ioc(IocRead, 0x09, length); }
        public static uint EVIOCGKEY(int length) { return Ioc(IocRead, 0x18, length); }
        /// <summary>
        /// The event type picks the bitmap, as in EV_ABS (3), which gives number 0x23.
        /// </summary>
        public static uint EVIOCGBIT(int eventType, int length) { return Ioc(IocRead, 0x20 + (uint)eventType, length); }
        /// <summary>
        /// Each axis has its own request number, as in axis 5, which gives 0x45. The size is always
        /// the 24-byte input_absinfo.
        /// </summary>
        public static uint EVIOCGABS(int axis) { return Ioc(IocRead, 0x40 + (uint)axis, 24); }

        public static GHEvdevInputEvent ParseInputEvent(byte[] buffer, int offset)
        {
            // The span constructor throws when fewer than EventSize bytes remain after offset.
            var span = new ReadOnlySpan<byte>(buffer, offset, EventSize);
            GHEvdevInputEvent e;
            e.Seconds = BinaryPrimitives.ReadInt64LittleEndian(span);
            e.Microseconds = BinaryPrimitives.ReadInt64LittleEndian(span.Slice(8));
            e.Type = BinaryPrimitives.ReadUInt16LittleEndian(span.Slice(16));
            e.Code = BinaryPrimitives.ReadUInt16LittleEndian(span.Slice(18));
            e.Value = BinaryPrimitives.ReadInt32LittleEndian(span.Slice(20));
            return e;
        }

        public static GHEvdevInputId ParseInputId(byte[] buffer, int offset)
        {
            GHEvdevInputId id;
            id.BusType = BinaryPrimitives.ReadUInt16LittleEndian(new ReadOnlySpan<byte>(buffer, offset, 2));
            id.Vendor = BinaryPrimitives.ReadUInt16LittleEndian(new ReadOnlySpan<byte>(buffer, offset + 2, 2));
            id.Product = BinaryPrimitives.ReadUInt16LittleEndian(new ReadOnlySpan<byte>(buffer, offset + 4, 2));
            id.Version = BinaryPrimitives.ReadUInt16LittleEndian(new ReadOnlySpan<byte>(buffer, offset + 6, 2));
            return id;
        }

        public static GHEvdevAbsInfo ParseAbsInfo(byte[] buffer, int offset)
        {
            var span = new ReadOnlySpan<byte>(buffer, offset, 24);
            GHEvdevAbsInfo info;
            info.Value = BinaryPrimitives.ReadInt32LittleEndian(span);
            info.Minimum = BinaryPrimitives.ReadInt32LittleEndian(span.Slice(4));
            info.Maximum = BinaryPrimitives.ReadInt32LittleEndian(span.Slice(8));
            info.Fuzz = BinaryPrimitives.ReadInt32LittleEndian(span.Slice(12));
            info.Flat = BinaryPrimitives.ReadInt32LittleEndian(span.Slice(16));
            info.Resolution = BinaryPrimitives.ReadInt32LittleEndian(span.Slice(20));
            return info;
        }

        /// <summary>The name up to its terminating zero; length is what EVIOCGNAME returned.</summary>
        public static string ParseName(byte[] buffer, int offset, int length)
        {
            int end = offset;
            // The limit clamps a negative length to zero and an overlong one to the buffer's end.
            // Example: bytes "Pad\0\0" with length 5 stop at the first zero and give "Pad".
            int limit = Math.Min(buffer.Length, offset + Math.Max(0, length));
            while (end < limit && buffer[end] != 0)
                end++;
            // With no zero inside the limit, every byte up to the limit is decoded.
            return Encoding.UTF8.GetString(buffer, offset, end - offset);
        }

        /// <summary>Appends the whole inotify_event records among the first length bytes.</summary>
        public static void ParseInotifyRecords(byte[] buffer, int length, List<GHInotifyRecord> output)
        {
            int offset = 0;
            // A trailing partial header is left unread.
            while (offset + 16 <= length)
            {
                GHInotifyRecord record;
                record.WatchDescriptor = BinaryPrimitives.ReadInt32LittleEndian(new ReadOnlySpan<byte>(buffer, offset, 4));
                record.Mask = BinaryPrimitives.ReadUInt32LittleEndian(new ReadOnlySpan<byte>(buffer, offset + 4, 4));
                record.Cookie = BinaryPrimitives.ReadUInt32LittleEndian(new ReadOnlySpan<byte>(buffer, offset + 8, 4));
                // This length counts the name's zero padding, so ParseName cuts the name at its
                // first zero.
                int nameLength = (int)BinaryPrimitives.ReadUInt32LittleEndian(new ReadOnlySpan<byte>(buffer, offset + 12, 4));
                // A record whose name runs past length ends the parse, and the records before it
                // are kept.
                if (offset + 16 + nameLength > length)
                    break;
                string name = nameLength > 0 ? ParseName(buffer, offset + 16, nameLength) : null;
                // A name field of zero padding only gives an empty string, which is stored as
                // null.
                record.Name = string.IsNullOrEmpty(name) ? null : name;
                output.Add(record);
                offset += 16 + nameLength;
            }
        }

        public static bool TestBit(byte[] bits, int bit)
        {
            // Bit n lives in byte n / 8 at position n % 8. For example, BTN_SOUTH 0x130 (304) is
            // byte 38, bit 0. A null or too-short buffer reads as unset.
            return bits != null && bit >= 0 && bit / 8 < bits.Length && (bits[bit / 8] & (1 << (bit % 8))) != 0;
        }

        public static int CountBits(byte[] bits)
        {
            int count = 0;
            foreach (byte b in bits)
                count += System.Numerics.BitOperations.PopCount(b);
            return count;
        }

        /// <summary>A sysfs id file such as id/vendor: four hex digits and a newline.</summary>
        public static bool TryParseSysfsHex16(string text, out ushort value)
        {
            value = 0;
            // Trim removes the newline. Hex parsing takes no "0x" prefix, and more than four
            // significant digits overflow and fail.
            return text != null && ushort.TryParse(text.Trim(), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// A sysfs capability bitmap: hex words of 64 bits, separated by spaces, the highest word
        /// first. Returns the bits 0..maxBit in the byte order of the EVIOCGBIT buffers, or null
        /// when the text is missing or not a bitmap.
        /// </summary>
        public static byte[] ParseSysfsBitmap(string text, int maxBit)
        {
            if (text == null)
                return null;
            string[] words = text.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
                return null;
            // Bits 0..maxBit need maxBit / 8 + 1 bytes, so a maxBit of 767 gives 96 bytes.
            var bits = new byte[maxBit / 8 + 1];
            for (int i = 0; i < words.Length; i++)
            {
                ulong word;
                // One bad word discards the whole bitmap rather than giving a partial one.
                if (!ulong.TryParse(words[i], NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out word))
                    return null;
                // The last word holds bits 0..63. With three words, the first one (i = 0) holds
                // bits 128..191.
                int firstBit = (words.Length - 1 - i) * 64;
                for (int bit = 0; bit < 64; bit++)
                {
                    int index = firstBit + bit;
                    // Set bits above maxBit are dropped, which keeps every index inside the array.
                    if ((word & (1UL << bit)) != 0 && index <= maxBit)
                        bits[index / 8] |= (byte)(1 << (index % 8));
                }
            }
            return bits;
        }

        private static readonly string[] AxisNames =
        {
            "X", "Y", "Z", "RX", "RY", "RZ", "THROTTLE", "RUDDER", "WHEEL", "GAS", "BRAKE",
        };

        public static string GetAxisName(int code)
        {
            // Codes 0 through 10 index the table directly.
            if (code >= 0 && code < AxisNames.Length)
                return AxisNames[code];
            // Hat axes come in X/Y pairs from 0x10. For example, 0x13 gives (3 / 2) = 1 and odd
            // gives Y, so the result is "HAT1Y".
            if (code >= 0x10 && code <= 0x17)
                return "HAT" + ((code - 0x10) / 2).ToString(CultureInfo.InvariantCulture) + ((code & 1) == 0 ? "X" : "Y");
            // Any other code is shown in two lowercase hex digits, so 0x28 becomes "ABS28".
            return "ABS" + code.ToString("x2", CultureInfo.InvariantCulture);
        }

        public static string GetErrnoName(int errno)
        {
            // These are the Linux errno numbers. Any other value falls back to "errno" followed by
            // the number.
            switch (errno)
            {
                case 1: return "EPERM";
                case 2: return "ENOENT";
                case 4: return "EINTR";
                case 5: return "EIO";
                case 6: return "ENXIO";
                case 9: return "EBADF";
                case 11: return "EAGAIN";
                case 13: return "EACCES";
                case 16: return "EBUSY";
                case 19: return "ENODEV";
                case 22: return "EINVAL";
                case 24: return "EMFILE";
                case 25: return "ENOTTY";
                case 38: return "ENOSYS";
                case 95: return "EOPNOTSUPP";
                default: return "errno " + errno.ToString(CultureInfo.InvariantCulture);
            }
        }
    }
}
