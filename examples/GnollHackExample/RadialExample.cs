using GnollHackX;
using SkiaSharp;

namespace GnollHackExample
{
    /// <summary>
    /// The radial command menu, driven as the game page that opens it would: pages built from
    /// command cells, stick and button input with the time passed in, and one painted frame.
    /// </summary>
    public static class RadialExample
    {
        // Milliseconds: the state is told the clock's rate, and the example is the clock.
        private const long TicksPerSecond = 1000;
        private const long FrameTicks = 16;

        public static void Run(string pngPath)
        {
            Console.WriteLine("== Radial command menu ==");
            // Command cells as the "more commands" grid holds them: page, column, row.
            List<GHRadialSourceItem> cells = new List<GHRadialSourceItem>
            {
                Cell("Search", "Search around you for hidden things", 's', 0, 0),
                Cell("Look", "Look at what is here", ':', 1, 0),
                Cell("Pick up", "Pick up objects here", ',', 2, 0),
                Cell("Inventory", "Show what you are carrying", 'i', 3, 0),
                Cell("Pray", "Pray to your god", 'P', 0, 1),
                Cell("Kick", "Kick something", 'k', 2, 1),
                Cell("Chat", "Talk to someone", 'C', 1, 2),
                Cell("Travel", "Travel to a chosen place", '_', 0, 3),
            };
            List<GHRadialPage> pages = GHRadialSlotAssigner.BuildMorePages(cells,
                GHRadialSlotAssigner.GetMorePageOrder(2, false), new[] { "Wizard", "Actions" }, 0);
            foreach (GHRadialPage page in pages)
                Console.WriteLine("page \"" + page.Title + "\": " + page.FilledCount + " of " + page.SlotCount + " slots");

            GHRadialMenuDefinition def = new GHRadialMenuDefinition
            {
                MenuId = "more",
                Pages = pages,
                ConfirmButton = GHGamepadButton.A,
                ExtraHints = new[] { new GHGamepadHint(GHGamepadButton.Y, "Details") },
                OnActivate = item => Console.WriteLine("activated: " + item.Label + " (command '" + (char)((GHRadialSourceItem)item.Tag).Command + "')"),
                OnClosed = reason => Console.WriteLine("closed: " + reason),
            };

            // Open, push the stick east (Inventory's slot) and confirm.
            GHRadialMenuState state = new GHRadialMenuState(TicksPerSecond);
            long now = 0;
            state.Open(def, now);
            Advance(state, ref now, 200);
            // The stick starts disarmed, so a stick still held from before the menu cannot choose;
            // one centred reading arms it.
            state.UpdateStick(0, 0, FrameTicks / (double)TicksPerSecond);
            state.UpdateStick(1, 0, FrameTicks / (double)TicksPerSecond);
            Console.WriteLine("highlighted: " + state.HighlightedItem?.Label + " in slot " + state.HighlightedSlot);
            GHRadialApplyResult result = state.Apply(GHRadialInput.Confirm, now);
            Console.WriteLine("confirm: item " + result.Item?.Label + ", effects " + result.Effects + ", close reason " + result.CloseReason);
            Advance(state, ref now, 200);

            // Reopen, turn a page, cancel.
            state.Open(def, now);
            Advance(state, ref now, 200);
            result = state.Apply(GHRadialInput.NextPage, now);
            Console.WriteLine("next page: effects " + result.Effects + ", now on \"" + state.CurrentPage.Title + "\"");
            result = state.Apply(GHRadialInput.Cancel, now);
            Console.WriteLine("cancel: effects " + result.Effects + ", close reason " + result.CloseReason + ", open " + state.IsOpen);

            // One painted frame: the first page with the stick on Inventory.
            state.Open(def, now);
            Advance(state, ref now, 200);
            state.UpdateStick(0, 0, 0.016);
            state.UpdateStick(1, 0, 0.016);
            Advance(state, ref now, 200);
            string path = Path.GetFullPath(pngPath ?? "radial-menu.png");
            WritePng(state, path, 1280, 720);
            Console.WriteLine("painted menu written to " + path);
        }

        private static GHRadialSourceItem Cell(string label, string description, char command, int column, int row)
        {
            return new GHRadialSourceItem { Label = label, Description = description, Command = command, Page = 1, Column = column, Row = row, ShortcutText = command.ToString() };
        }

        private static void Advance(GHRadialMenuState state, ref long now, long ticks)
        {
            for (long end = now + ticks; now < end; )
            {
                now += FrameTicks;
                state.Tick(now);
            }
        }

        private static void WritePng(GHRadialMenuState state, string path, int width, int height)
        {
            SKImageInfo info = new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Premul);
            using GHRadialMenuRenderer renderer = new GHRadialMenuRenderer
            {
                LabelTypeface = SKTypeface.Default,
                DescriptionTypeface = SKTypeface.Default,
                TitleTypeface = SKTypeface.FromFamilyName(null, SKFontStyle.Bold),
                BoldTypeface = SKTypeface.FromFamilyName(null, SKFontStyle.Bold),
                // Labels are kept as text blobs, as on a page that repaints the menu every frame.
                UseTextBlobCaching = true,
            };
            using SKSurface menu = SKSurface.Create(info);
            renderer.Paint(menu.Canvas, info, state, 1f);
            // The menu is an overlay: it is drawn over a stand-in for the game's map.
            using SKSurface frame = SKSurface.Create(info);
            frame.Canvas.Clear(new SKColor(0x2E, 0x4A, 0x3A));
            using (SKImage overlay = menu.Snapshot())
                frame.Canvas.DrawImage(overlay, 0, 0);
            using SKImage image = frame.Snapshot();
            using SKData png = image.Encode(SKEncodedImageFormat.Png, 100);
            using FileStream stream = File.Create(path);
            png.SaveTo(stream);
        }
    }
}
