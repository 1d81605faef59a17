/*
 * Feeds the evdev gamepad code recorded Linux input events and checks what reaches an
 * IGHGamepadInputSink. Records are built as raw 24-byte input_event structs, parsed by
 * GHEvdevProtocol and fed through a GHEvdevDecoder over a layout made from one pad's sysfs
 * capability texts. GamepadRecordingSink turns every callback into a text line, so whole sequences
 * can be compared. The tests cover frame commits and resync after dropped events, the device
 * filter's verdicts under different launch environments, and the backend's raw event log read from
 * a plain file of records.
 */
using System.Buffers.Binary;
using System.Collections;
using System.Diagnostics;
using System.Reflection;
using GnollHackX;
using Xunit;

namespace GnollHackM.Tests
{
    /// <summary>
    /// Records each callback as one line, in call order. Stick and trigger values are written with
    /// two decimals in the invariant culture, so a stick at full scale shows as 1.00.
    /// </summary>
    internal sealed class GamepadRecordingSink : IGHGamepadInputSink
    {
        public readonly List<string> Lines = new List<string>();

        public void ControllerAdded(GHGamepadControllerInfo info) { Lines.Add("add " + info.Id); }
        public void ControllerRemoved(int controllerId) { Lines.Add("remove " + controllerId); }
        public void Button(int controllerId, GHGamepadButton button, bool down, long timestamp) { Lines.Add(button + (down ? " down" : " up")); }
        public void Stick(int controllerId, int stick, float x, float y, long timestamp) { Lines.Add(FormattableString.Invariant($"stick{stick} {x:F2},{y:F2}")); }
        public void Trigger(int controllerId, bool right, float value, long timestamp) { Lines.Add(FormattableString.Invariant($"trigger{(right ? "R" : "L")} {value:F2}")); }
    }

    [Collection("GHGamepadService")]
    public class GamepadEvdevTests
    {
        // sysfs capability texts of an Xbox 360 pad (xpad driver).
        private const string PadKeys = "7cdb000000000000 0 0 0 0\n";
        private const string PadAbs = "3003f\n";

        /// <summary>
        /// Layout of a 64-bit Linux input_event: timestamp seconds at offset 0, microseconds at 8,
        /// type at 16, code at 18 and value at 20. The default arguments give the time 12.000500
        /// seen in the raw log.
        /// </summary>
        private static byte[] Record(ushort type, ushort code, int value, long seconds = 12, long microseconds = 500)
        {
            var bytes = new byte[24];
            BinaryPrimitives.WriteInt64LittleEndian(bytes, seconds);
            BinaryPrimitives.WriteInt64LittleEndian(bytes.AsSpan(8), microseconds);
            BinaryPrimitives.WriteUInt16LittleEndian(bytes.AsSpan(16), type);
            BinaryPrimitives.WriteUInt16LittleEndian(bytes.AsSpan(18), code);
            BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(20), value);
            return bytes;
        }

        private static GHEvdevLayout PadLayout()
        {
            // Axis ranges by ABS code: sticks 0, 1, 3 and 4 span -32768 to 32767, triggers 2 and 5
            // span 0 to 255, and hat axes 0x10 and 0x11 span -1 to 1.
            var absInfo = new GHEvdevAbsInfo[64];
            foreach (int code in new[] { 0, 1, 3, 4 })
                absInfo[code] = new GHEvdevAbsInfo { Minimum = -32768, Maximum = 32767 };
            absInfo[2] = absInfo[5] = new GHEvdevAbsInfo { Minimum = 0, Maximum = 255 };
            absInfo[0x10] = absInfo[0x11] = new GHEvdevAbsInfo { Minimum = -1, Maximum = 1 };
            // 767 and 63 are the highest key and axis codes, so the bitmaps cover every code.
            return GHEvdevLayout.Create(GHEvdevProtocol.ParseSysfsBitmap(PadKeys, 767),
                GHEvdevProtocol.ParseSysfsBitmap(PadAbs, 63), absInfo, 0x045E);
        }

        private static void Feed(GHEvdevDecoder decoder, IGHGamepadInputSink sink, params byte[][] records)
        {
            foreach (byte[] record in records)
                decoder.Feed(GHEvdevProtocol.ParseInputEvent(record, 0), 0, sink);
        }

        [Fact]
        public void DecoderCommitsFramesAndResyncsAfterSynDropped()
        {
            var decoder = new GHEvdevDecoder(PadLayout(), 1);
            var sink = new GamepadRecordingSink();
            // Type 1 is a key event, and 0x130 is the button reported as A; type 3 is an axis
            // event, with axis 0 at its maximum.
            Feed(decoder, sink, Record(1, 0x130, 1), Record(3, 0, 32767));
            // Nothing is emitted until a SYN_REPORT, type 0 code 0, commits the frame.
            Assert.Empty(sink.Lines);
            Feed(decoder, sink, Record(0, 0, 0));
            Assert.Equal(new[] { "A down", "stick0 1.00,0.00" }, sink.Lines);

            // Events from SYN_DROPPED up to the next SYN_REPORT are dropped; the snapshot decides.
            sink.Lines.Clear();
            // The B press, A release and axis change after SYN_DROPPED, type 0 code 3, never reach
            // the sink; NeedsResync is raised instead.
            Feed(decoder, sink, Record(1, 0x131, 1), Record(0, 3, 0), Record(1, 0x130, 0), Record(3, 1, -32768), Record(0, 0, 0));
            Assert.Empty(sink.Lines);
            Assert.True(decoder.NeedsResync);
            // The key state is a 96-byte bitmap, 768 bits with one per key code. Bits 0x131 and
            // 0x133 mark B and X as held, and A's bit is clear.
            var keyState = new byte[96];
            keyState[0x131 / 8] |= 1 << (0x131 % 8);
            keyState[0x133 / 8] |= 1 << (0x133 % 8);
            var absValues = new int[64];
            absValues[2] = 255;
            // Applying the snapshot reports A going up and B and X going down, then every stick
            // and trigger with its snapshot value: axis 2 at 255 is a full left trigger, and all
            // else reads 0.
            decoder.ApplySnapshot(keyState, absValues, 0, sink, false);
            Assert.False(decoder.NeedsResync);
            Assert.Equal(new[] { "A up", "B down", "X down", "stick0 0.00,0.00", "stick1 0.00,0.00", "triggerL 1.00", "triggerR 0.00" }, sink.Lines);

            sink.Lines.Clear();
            // Normal frames work again after the resync: hat axis 0x11 at -1 becomes DPadUp.
            Feed(decoder, sink, Record(1, 0x134, 1), Record(3, 0x11, -1), Record(0, 0, 0));
            Assert.Equal(new[] { "Y down", "DPadUp down" }, sink.Lines);
        }

        [Fact]
        public void FilterVerdictsFollowSysfsCapabilitiesAndTheLaunch()
        {
            Func<string, string> noFile = path => null;
            // desktop sets nothing. steam sets SteamGameId, allows the virtual pad and ignores the
            // 0x045e/0x028e pad. except accepts only 0x054c/0x0ce6.
            GHGamepadLaunchEnvironment desktop = GHGamepadLaunchEnvironment.Create(name => null, noFile, false);
            GHGamepadLaunchEnvironment steam = GHGamepadLaunchEnvironment.Create(name =>
                name == "SteamGameId" ? "42" : name == "SDL_GAMECONTROLLER_ALLOW_STEAM_VIRTUAL_GAMEPAD" ? "1"
                : name == "SDL_GAMECONTROLLER_IGNORE_DEVICES" ? "0x045e/0x028e" : null, noFile, false);
            GHGamepadLaunchEnvironment except = GHGamepadLaunchEnvironment.Create(name =>
                name == "SDL_GAMECONTROLLER_IGNORE_DEVICES_EXCEPT" ? "0x054c/0x0ce6" : null, noFile, false);
            byte[] keys = GHEvdevProtocol.ParseSysfsBitmap(PadKeys, 767);
            byte[] abs = GHEvdevProtocol.ParseSysfsBitmap(PadAbs, 63);
            // The trailing newline of a sysfs id file is accepted.
            Assert.True(GHEvdevProtocol.TryParseSysfsHex16("045e\n", out ushort vendor));

            // Classifies one device from its ids and its key, axis and property bitmaps under env,
            // and returns the verdict's name.
            Func<ushort, ushort, string, string, string, GHGamepadLaunchEnvironment, string> verdict = (v, p, k, a, props, env) =>
                GHEvdevDeviceFilter.GetVerdictName(GHEvdevDeviceFilter.Classify(v, p, GHEvdevProtocol.ParseSysfsBitmap(k, 767),
                    GHEvdevProtocol.ParseSysfsBitmap(a, 63), GHEvdevProtocol.ParseSysfsBitmap(props, 31), env));
            // The same pad is physical on the desktop, ignored where the environment lists it, and
            // not excepted where only another device is excepted.
            Assert.Equal("physical", verdict(vendor, 0x028E, PadKeys, PadAbs, "0", desktop));
            Assert.Equal("ignored", verdict(vendor, 0x028E, PadKeys, PadAbs, null, steam));
            Assert.Equal("not-excepted", verdict(vendor, 0x028E, PadKeys, PadAbs, null, except));
            Assert.Equal("physical", verdict(0x054C, 0x0CE6, PadKeys, PadAbs, null, except));
            // Under vendor 0x28DE, product 0x11FF is a virtual pad, allowed only in the steam
            // environment, while 0x1205 is a physical one.
            Assert.Equal("steam-virtual-not-allowed", verdict(0x28DE, 0x11FF, PadKeys, PadAbs, null, desktop));
            Assert.Equal("steam-virtual", verdict(0x28DE, 0x11FF, PadKeys, PadAbs, null, steam));
            Assert.Equal("valve-physical", verdict(0x28DE, 0x1205, PadKeys, PadAbs, null, steam));
            // The motion sensors of a pad (INPUT_PROP_ACCELEROMETER), and a keyboard.
            Assert.Equal("motion-sensor", verdict(0x054C, 0x0CE6, "0", "3f", "40", desktop));
            // A device with many keys and no axes is not a gamepad.
            Assert.Equal("not-gamepad", verdict(0x046D, 0xC31C, "ffefffffffffffff ffffffffffffffff fffffffffffffffe", "0", "0", desktop));
        }

        [Fact]
        public void RawLogDumpsTheEventsThatTheBackendReads()
        {
            // The previous value is put back in finally, and the temp file is removed there.
            string previous = Environment.GetEnvironmentVariable("GNOLLHACK_GAMEPAD_LOG");
            string path = Path.GetTempFileName();
            // Two frames: A down with axis 0 at 100, then A up 400 microseconds later.
            File.WriteAllBytes(path, Record(1, 0x130, 1).Concat(Record(3, 0, 100)).Concat(Record(0, 0, 0))
                .Concat(Record(1, 0x130, 0, 12, 900)).Concat(Record(0, 0, 0, 12, 900)).ToArray());
            var backend = new GHEvdevGamepadBackend();
            var sink = new GamepadRecordingSink();
            TextWriter stderr = Console.Error;
            var captured = new StringWriter();
            try
            {
                // Mixed case and surrounding spaces still turn on the raw log, as the assertions
                // below show.
                Environment.SetEnvironmentVariable("GNOLLHACK_GAMEPAD_LOG", " Raw ");
                Assert.True(backend.Start(sink, out string error));
                // A device node stands in for /dev/input/eventN: a file of recorded events.
                Type deviceType = typeof(GHEvdevGamepadBackend).GetNestedType("OpenDevice", BindingFlags.NonPublic);
                object device = Activator.CreateInstance(deviceType);
                deviceType.GetField("Path").SetValue(device, path);
                deviceType.GetField("Node").SetValue(device, "event7");
                // 0x800 is the Linux O_NONBLOCK flag.
                deviceType.GetField("Fd").SetValue(device, GHEvdevNative.Open(path, 0x800));
                deviceType.GetField("ControllerId").SetValue(device, 7);
                deviceType.GetField("Decoder").SetValue(device, new GHEvdevDecoder(PadLayout(), 7));
                var devices = (IList)typeof(GHEvdevGamepadBackend).GetField("_devices", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(backend);
                devices.Add(device);

                // Only output from Pump and Stop is captured; Start ran before the swap.
                Console.SetError(captured);
                backend.Pump(Stopwatch.GetTimestamp());
                backend.Stop();
            }
            finally
            {
                Console.SetError(stderr);
                Environment.SetEnvironmentVariable("GNOLLHACK_GAMEPAD_LOG", previous);
                File.Delete(path);
            }
            string log = captured.ToString();
            // Each raw line gives the controller id, the time as seconds.microseconds, the type,
            // the code in hex and the value.
            Assert.Contains("GAMEPAD raw cid=7 t=12.000500 type=1 code=0x130 value=1\n", log);
            Assert.Contains("GAMEPAD raw cid=7 t=12.000900 type=0 code=0x000 value=0\n", log);
            // An axis event that stays at rest is left out.
            Assert.DoesNotContain("code=0x000 value=100", log);
            // Axis 0 at 100 still reaches the sink as a centered stick, and the device ends up
            // removed as controller 7.
            Assert.Equal(new[] { "A down", "stick0 0.00,0.00", "A up", "remove 7" }, sink.Lines);
        }
    }
}
