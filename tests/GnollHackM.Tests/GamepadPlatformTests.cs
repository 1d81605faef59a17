/*
 * Checks platform pieces of the gamepad layer with plain data and no devices: the launch
 * environment that decides which evdev pads may be used under Steam, the button labels and badges
 * for each controller style, and the Android and Apple mappings from key codes, axes and
 * controller names to buttons and styles. Launch feeds environment variables and file contents
 * from dictionaries, so each case is fixed entirely by its inputs.
 */
using GnollHackX;
using Xunit;

namespace GnollHackM.Tests
{
    public class GamepadPlatformTests
    {
        /// <summary>
        /// Missing variables and missing or unlisted files both read as null; deck is passed
        /// straight through as the Steam Deck flag.
        /// </summary>
        private static GHGamepadLaunchEnvironment Launch(Dictionary<string, string> variables, Dictionary<string, string> files = null, bool deck = false)
        {
            return GHGamepadLaunchEnvironment.Create(name => variables.TryGetValue(name, out string value) ? value : null,
                path => files != null && files.TryGetValue(path, out string text) ? text : null, deck);
        }

        [Fact]
        public void LaunchEnvironmentDecidesWhatEvdevMayUse()
        {
            string reason;
            // A SteamGameId of "0" does not count as a Steam launch, so evdev keeps to physical
            // pads.
            GHGamepadLaunchEnvironment desktop = Launch(new Dictionary<string, string> { ["SteamGameId"] = "0" });
            Assert.False(desktop.SteamLaunch);
            Assert.False(desktop.AllowSteamVirtual);
            desktop.IsEvdevEligible(out reason);
            Assert.Equal("physical pads", reason);

            // A Steam launch on a Steam Deck takes Steam's virtual pads even without the hint.
            GHGamepadLaunchEnvironment deck = Launch(new Dictionary<string, string> { ["SteamAppId"] = "1234" }, deck: true);
            Assert.True(deck.IsSteamDeck && deck.SteamLaunch && deck.AllowSteamVirtual);
            Assert.Equal("SteamAppId", deck.SteamLaunchSource);
            Assert.Equal("virtual+physical", deck.ModeText);

            // On a desktop Steam's info file hands the virtual pads over, if it exists.
            var withInfo = new Dictionary<string, string> { ["SteamGameId"] = "1234", ["SteamVirtualGamepadInfo"] = "/tmp/info.txt" };
            // Naming the info file is not enough: with no readable file the virtual pads stay off.
            Assert.False(Launch(withInfo).AllowSteamVirtual);
            // Once the file has content, the virtual pads are allowed and its path is kept.
            GHGamepadLaunchEnvironment info = Launch(withInfo, new Dictionary<string, string> { ["/tmp/info.txt"] = "[slot 0]\n" });
            Assert.True(info.AllowSteamVirtual);
            Assert.Equal("/tmp/info.txt", info.VirtualGamepadInfoPath);
        }

        [Fact]
        public void GlyphsFollowTheControllerStyle()
        {
            Assert.Equal("A", GHGamepadGlyphs.GetLabel(GHGamepadButton.A, GHGamepadStyle.Xbox));
            Assert.Equal("Cross", GHGamepadGlyphs.GetLabel(GHGamepadButton.A, GHGamepadStyle.PlayStation));
            // The same button gets a different label per style, so A reads as B on the Nintendo
            // layout.
            Assert.Equal("B", GHGamepadGlyphs.GetLabel(GHGamepadButton.A, GHGamepadStyle.Nintendo));
            Assert.Equal("P1", GHGamepadGlyphs.GetLabel(GHGamepadButton.R4, GHGamepadStyle.Generic));
            Assert.Equal("R4", GHGamepadGlyphs.GetLabel(GHGamepadButton.R4, GHGamepadStyle.SteamDeck));
            Assert.Equal("ZL", GHGamepadGlyphs.GetBadgeText(GHGamepadButton.LT, GHGamepadStyle.Nintendo));
            Assert.Equal(GHGamepadBadgeKind.PlayStationSymbol, GHGamepadGlyphs.GetBadgeKind(GHGamepadButton.Y, GHGamepadStyle.PlayStation));
            // For stick directions the badge names the stick, R or L, not the direction.
            Assert.Equal("R", GHGamepadGlyphs.GetBadgeText(GHGamepadButton.RightStickLeft, GHGamepadStyle.Xbox));
            Assert.Equal("L", GHGamepadGlyphs.GetBadgeText(GHGamepadButton.LeftStickRight, GHGamepadStyle.Xbox));
        }

        [Fact]
        public void AndroidAndAppleControllersMapToButtonsAndStyles()
        {
            // Z and Rz start at -1, so a trigger axis at 0 sits half way along its range.
            var layout = new GHAndroidDeviceLayout { Axes = GHAndroidAxisLayout.LinuxGamepad, AnalogTriggers = true, ZMin = -1f, RzMin = -1f };
            var device = new GHAndroidGamepadDevice(3, layout);
            var sink = new GamepadRecordingSink();
            // Key 96 gives an edge on the first down and Repeat when the third argument is 1; 104
            // is recognised but ignored, and 29 is not mapped at all.
            Assert.Equal(GHAndroidKeyResult.Edge, device.OnKey(96, true, 0, 10));
            Assert.Equal(GHAndroidKeyResult.Repeat, device.OnKey(96, true, 1, 20));
            Assert.Equal(GHAndroidKeyResult.Ignored, device.OnKey(104, true, 0, 20));
            Assert.Equal(GHAndroidKeyResult.NotMapped, device.OnKey(29, true, 0, 20));
            // Rx 0.5 moves stick1 to 0.50, Z at 0 on its -1..1 range reads as a 0.50 left trigger,
            // HatX 1 presses DPadRight, and Rz at its minimum adds no line.
            device.OnAxes(new GHAndroidAxisSample { Rx = 0.5f, Z = 0f, Rz = -1f, HatX = 1f }, 30);
            device.Pump(sink);
            // Here Pump reports the button changes first, then the stick, then the trigger.
            Assert.Equal(new[] { "A down", "DPadRight down", "stick1 0.50,0.00", "triggerL 0.50" }, sink.Lines);
            // Clear lets go of the held stick and trigger on the next Pump.
            device.Clear();
            sink.Lines.Clear();
            device.Pump(sink);
            Assert.Contains("stick1 0.00,0.00", sink.Lines);
            Assert.Contains("triggerL 0.00", sink.Lines);

            // The DualSense profile decides the style even though the second argument says Xbox;
            // with a Generic profile the name Nintendo Switch Pro gives Nintendo, while an unknown
            // name stays Generic.
            Assert.Equal(GHGamepadStyle.PlayStation, GHAppleGamepadMapping.GetStyle(GHAppleGamepadProfile.DualSense, "Xbox", null));
            Assert.Equal(GHGamepadStyle.Nintendo, GHAppleGamepadMapping.GetStyle(GHAppleGamepadProfile.Generic, "Gamepad", "Nintendo Switch Pro"));
            Assert.Equal(GHGamepadStyle.Generic, GHAppleGamepadMapping.GetStyle(GHAppleGamepadProfile.Generic, null, "8BitDo"));
        }
    }
}
