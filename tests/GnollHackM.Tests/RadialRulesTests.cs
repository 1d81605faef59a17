using GnollHackX;
using Xunit;

namespace GnollHackM.Tests
{
    public class RadialRulesTests
    {
        private static GHRadialItem Item(string id, double angle = GHRadialItem.NoPreferredAngle)
        {
            return new GHRadialItem { Id = id, Label = id, PreferredAngle = angle };
        }

        private static GHRadialItem[] Filled(int count)
        {
            var slots = new GHRadialItem[count];
            for (int i = 0; i < count; i++)
                slots[i] = Item("s" + i);
            return slots;
        }

        [Fact]
        public void SelectorKeepsItsSlotInsideTheHysteresisMargin()
        {
            // 8 slots: half a slot is 22.5 degrees, the margin 5.625 more.
            GHRadialItem[] slots = Filled(8);
            var selector = new GHRadialSelector();
            Assert.True(selector.SelectAtAngle(90, slots, true));
            Assert.Equal(2, selector.HighlightedSlot);
            Assert.False(selector.SelectAtAngle(117, slots, true));
            Assert.Equal(2, selector.HighlightedSlot);
            Assert.True(selector.SelectAtAngle(119, slots, true));
            Assert.Equal(3, selector.HighlightedSlot);
            // Back across the boundary the margin now holds slot 3.
            Assert.False(selector.SelectAtAngle(109, slots, true));
            Assert.True(selector.SelectAtAngle(109, slots, false));
            Assert.Equal(2, selector.HighlightedSlot);
            // An empty slot under the angle clears the highlight.
            slots[4] = null;
            Assert.True(selector.SelectAtAngle(180, slots, true));
            Assert.Equal(-1, selector.HighlightedSlot);
        }

        [Fact]
        public void SelectorEngagesReleasesAndFreezesOnSpringBack()
        {
            GHRadialItem[] slots = Filled(8);
            var selector = new GHRadialSelector();
            selector.Reset(true);
            // Held at open: ignored until the arming delay has passed.
            Assert.False(selector.UpdateStick(0.9, 0, 0.1, slots));
            Assert.False(selector.IsArmed);
            Assert.True(selector.UpdateStick(0.9, 0, 0.2, slots));
            Assert.Equal(2, selector.HighlightedSlot);

            selector.Reset(false);
            Assert.False(selector.UpdateStick(0, -0.5, 0.016, slots));
            Assert.False(selector.IsEngaged);
            Assert.True(selector.UpdateStick(0, -0.6, 0.016, slots));
            Assert.Equal(0, selector.HighlightedSlot);
            Assert.True(selector.UpdateStick(0.9, 0, 1.0, slots));
            Assert.Equal(2, selector.HighlightedSlot);
            // Springing back fast through another slot's direction does not select it...
            Assert.False(selector.UpdateStick(0, 0.4, 0.016, slots));
            Assert.True(selector.IsEngaged);
            Assert.Equal(2, selector.HighlightedSlot);
            // ...but held there, between the release and engage thresholds, it does.
            Assert.True(selector.UpdateStick(0, 0.4, 1.0, slots));
            Assert.Equal(4, selector.HighlightedSlot);
            Assert.False(selector.UpdateStick(0, 0.1, 0.016, slots));
            Assert.False(selector.IsEngaged);
            Assert.Equal(4, selector.HighlightedSlot);
        }

        [Fact]
        public void FixedPagesPickTheSmallestCountWithoutCollisions()
        {
            Assert.Equal(8, GHRadialSlotAssigner.ChooseFixedSlotCount(new[] { Item("n", 0), Item("ne", 45) }));
            // 0 and 15 share slot 0 of 8; in 12 the tie at 15 breaks toward East.
            Assert.Equal(12, GHRadialSlotAssigner.ChooseFixedSlotCount(new[] { Item("n", 0), Item("nne", 15) }));
            Assert.Equal(1, GHRadialSlotAssigner.GetFixedSlot(15, 12));
            Assert.Equal(11, GHRadialSlotAssigner.GetFixedSlot(345, 12));

            GHRadialPage page = GHRadialSlotAssigner.BuildFixedPage("Fixed", 2, new[] { Item("free1"), Item("w", 270), Item("free2"), Item("s", 180) });
            Assert.Equal(8, page.SlotCount);
            Assert.Equal(2, page.GroupIndex);
            Assert.Equal(new[] { "free1", "free2", null, null, "s", null, "w", null }, page.Slots.Select(s => s?.Id));
        }

        [Fact]
        public void ContextItemsFillFromEastOverflowAndKeepRememberedSlots()
        {
            Assert.Equal(new[] { 2, 1, 3, 0, 4, 5, 7, 6 }, GHRadialSlotAssigner.GetContextPreferenceOrder(8));

            var memory = new GHRadialSlotMemory();
            var fixedItems = new[] { Item("east", 90) };
            List<GHRadialPage> pages = GHRadialSlotAssigner.AssignContextPages("Here", 1, fixedItems, new[] { Item("a"), Item("b"), Item("c") }, memory);
            Assert.Single(pages);
            Assert.Equal(new[] { "c", "a", "east", "b", null, null, null, null }, pages[0].Slots.Select(s => s?.Id));

            // Rebuilt without "a": "b" keeps its slot instead of moving up to the free better one.
            pages = GHRadialSlotAssigner.AssignContextPages("Here", 1, fixedItems, new[] { Item("b"), Item("c") }, memory);
            Assert.Equal("b", pages[0].Slots[3].Id);
            Assert.Equal("c", pages[0].Slots[0].Id);
            Assert.Null(pages[0].Slots[1]);

            var many = Enumerable.Range(0, 10).Select(i => Item("x" + i)).ToList();
            pages = GHRadialSlotAssigner.AssignContextPages("Here", 1, null, many, null);
            Assert.Equal(new[] { "Here", "Here 2" }, pages.Select(p => p.Title));
            Assert.Equal(8, pages[0].FilledCount);
            Assert.Equal(new[] { null, "x9", "x8", null, null, null, null, null }, pages[1].Slots.Select(s => s?.Id));
        }
    }
}
