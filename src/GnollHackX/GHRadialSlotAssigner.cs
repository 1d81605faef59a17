/*
 * Builds radial pages from item lists in four ways. Fixed pages put angled items in the slot
 * nearest their compass angle, and context pages fill slots in a preference order and spill onto
 * further pages. More pages map grid cells to slot numbers, and packed pages fill slots in source
 * order. GHRadialItem and GHRadialPage carry the data. GHRadialSlotMemory keeps the last slot of
 * each item id, keyed also by slot count and page index, so calls to AssignContextPages that share
 * one memory put returning items back where they were. Angled items are always placed before the
 * others.
 */
using System;
using System.Collections.Generic;

namespace GnollHackX
{
    /*
        Slot assignment policy.

        Identity:
            Most menus use a positional string: "more:page:column:row" and
            "ctx:command:label". Menus with volatile positions supply an
            explicit Id in their source item; the assigner uses whatever it
            is given, falling back to the positional form if none was given.

        Fixed pages:
            Select the smallest of GHRadialTuning.FixedPageSlotCounts in which
            no two explicitly angled items share a slot. Items without an
            angle fill the remaining free slots in order.

        Context pages:
            Angled items are placed first, then context items fill the free
            slots in preference order. Overflow goes to further pages. Slot
            memory keeps placements stable across rebuilds.
    */

    public sealed class GHRadialSourceItem
    {
        /// <summary>
        /// When this is null, CreateCommandItem builds the positional "more:page:column:row" id
        /// from Page, Column and Row.
        /// </summary>
        public string Id;
        public string Label;
        public string Description;
        public string IconPath;
        public int Command;
        public int Page;
        public int Column;
        public int Row;
        public string ShortcutText;
    }

    public sealed class GHRadialItem
    {
        /// <summary>
        /// Any negative PreferredAngle counts as no angle, because HasPreferredAngle only tests for
        /// a value of 0 or more.
        /// </summary>
        public const double NoPreferredAngle = -1.0;

        public string Id;
        public string Label;
        public string Description;
        public string IconPath;
        public string IconPathOn;
        public string ShortcutText;
        public bool IsEnabled = true;
        public GHRadialItemKind Kind;
        public bool ClosesOnActivate = true;
        public double PreferredAngle = NoPreferredAngle;
        public Func<bool> IsOnGetter;
        public bool PlaysOwnSound;
        public object Tag;

        public bool HasPreferredAngle
        {
            get { return PreferredAngle >= 0; }
        }

        public bool IsToggle
        {
            get { return Kind == GHRadialItemKind.Toggle; }
        }

        /// <summary>Whether a toggle is currently on.</summary>
        public bool IsOn
        {
            get
            {
                // Reads the delegate into a local once, so the null check and the call use the
                // same reference. Without a getter the toggle reports off.
                Func<bool> getter = IsOnGetter;
                return getter != null && getter();
            }
        }

        public string GetIconPath(bool isOn)
        {
            // Falls back to IconPath when the item is off or has no on-state icon.
            return isOn && !string.IsNullOrEmpty(IconPathOn) ? IconPathOn : IconPath;
        }
    }

    public sealed class GHRadialPage
    {
        public string Title;
        public string Name;
        public string Counter;
        public string Group;
        public int GroupIndex;
        public string EmptyText;
        public readonly GHRadialItem[] Slots;

        public GHRadialPage(string title, int slotCount)
        {
            // Clamps the slot count to at least 1, so Slots is never empty. Title also seeds Name
            // and Group, and callers such as BuildPackedPages overwrite them.
            if (slotCount < 1)
                slotCount = 1;
            Title = title;
            Name = title;
            Group = title;
            Slots = new GHRadialItem[slotCount];
        }

        public bool HasCounter
        {
            get { return !string.IsNullOrEmpty(Counter); }
        }

        public string DisplayName
        {
            // When a counter is set, only Name (or "" when null) is returned, so the counter can
            // be shown apart from it. Otherwise the full Title is used.
            get { return HasCounter ? (Name ?? "") : Title; }
        }

        public int SlotCount
        {
            get { return Slots.Length; }
        }

        public int FilledCount
        {
            get
            {
                int count = 0;
                for (int i = 0; i < Slots.Length; i++)
                    if (Slots[i] != null)
                        count++;
                return count;
            }
        }

        public GHRadialItem GetItem(int slot)
        {
            return slot >= 0 && slot < Slots.Length ? Slots[slot] : null;
        }

        /// <summary>
        /// Uses ordinal matching and returns the first matching slot. A null id returns -1 at once,
        /// even if some slots hold items with null Ids.
        /// </summary>
        public int IndexOf(string id)
        {
            if (id == null)
                return -1;
            for (int i = 0; i < Slots.Length; i++)
                if (Slots[i] != null && string.Equals(Slots[i].Id, id, StringComparison.Ordinal))
                    return i;
            return -1;
        }
    }

    public sealed class GHRadialSlotMemory
    {
        /// <summary>
        /// Keys combine slot count, page index and id, so one item keeps a separate remembered slot
        /// for each page size and page position.
        /// </summary>
        readonly Dictionary<string, int> _slots = new Dictionary<string, int>(StringComparer.Ordinal);

        public int Count
        {
            get { return _slots.Count; }
        }

        static string MakeKey(string id, int slotCount, int pageIndex)
        {
            // Example: id "ctx:5:Open" with 8 slots on page 1 gives the key "8|1|ctx:5:Open".
            return slotCount + "|" + pageIndex + "|" + id;
        }

        public bool TryGetSlot(string id, int slotCount, int pageIndex, out int slot)
        {
            slot = -1;
            // For a null id the slot stays -1. On a dictionary miss TryGetValue sets it to 0, so
            // callers must check the return value before using the slot.
            return id != null && _slots.TryGetValue(MakeKey(id, slotCount, pageIndex), out slot);
        }

        public void SetSlot(string id, int slotCount, int pageIndex, int slot)
        {
            if (id == null)
                return;
            string key = MakeKey(id, slotCount, pageIndex);
            // When the memory is full and the key is new, every entry is dropped, not just one.
            // Updating a key that is already present never clears.
            if (!_slots.ContainsKey(key) && _slots.Count >= GHRadialTuning.SlotMemoryCapacity)
                _slots.Clear();
            _slots[key] = slot;
        }

        public void Clear()
        {
            _slots.Clear();
        }
    }

    public static class GHRadialSlotAssigner
    {
        public static string GetContextItemId(int command, string label)
        {
            return "ctx:" + command + ":" + label;
        }

        public static string GetMoreItemId(int page, int column, int row)
        {
            return "more:" + page + ":" + column + ":" + row;
        }

        /// <summary>Slot of a fixed point for the nearest supported slot count.</summary>
        public static int GetFixedSlot(double compassDegrees, int slotCount)
        {
            double degrees = GHRadialGeometry.NormalizeDegrees(compassDegrees);
            // Angles in the western half pass West as the tie value to NearestSlot, and all others
            // pass East, so an item lying exactly between two slots is placed toward its own side.
            double tie = degrees > 180 ? GHRadialTuning.West : GHRadialTuning.East;
            return GHRadialGeometry.NearestSlot(degrees, slotCount, tie);
        }

        /// <summary>Slots nearest the context preferred angles first, then the rest ordered by angular distance from East.</summary>
        public static int[] GetContextPreferenceOrder(int slotCount)
        {
            // The first pass takes the slot NearestSlot picks for each context preferred angle.
            // Angles that land on a slot already taken are skipped, which happens when the slot
            // count is small.
            int[] result = new int[slotCount];
            bool[] taken = new bool[slotCount];
            int count = 0;
            for (int i = 0; i < GHRadialTuning.ContextPreferredAngles.Length; i++)
            {
                int slot = GHRadialGeometry.NearestSlot(GHRadialTuning.ContextPreferredAngles[i], slotCount, GHRadialTuning.East);
                if (slot >= 0 && !taken[slot])
                {
                    taken[slot] = true;
                    result[count++] = slot;
                }
            }
            while (count < slotCount)
            {
                // The second pass keeps taking the free slot whose center is closest to East. The
                // 1e-9 margin means that on equal distance the lower index wins. The loop runs
                // until every slot is listed, so the result is an ordering of all the slot
                // indexes.
                int best = -1;
                double bestDistance = double.MaxValue;
                for (int i = 0; i < slotCount; i++)
                {
                    if (taken[i])
                        continue;
                    double distance = Math.Abs(GHRadialGeometry.AngleDelta(GHRadialGeometry.SlotCenterDegrees(i, slotCount), GHRadialTuning.East));
                    if (distance < bestDistance - 1e-9)
                    {
                        bestDistance = distance;
                        best = i;
                    }
                }
                taken[best] = true;
                result[count++] = best;
            }
            return result;
        }

        public static int ChooseFixedSlotCount(IList<GHRadialItem> items)
        {
            // Candidate counts are tried in the order of FixedPageSlotCounts. A count is skipped
            // if it is below FixedPageMinSlotCount or smaller than the number of non-null items,
            // and it is rejected if two angled items map to the same slot. When no count fits,
            // MaxSlotCount is used, and PlaceFixedItems then resolves any collisions.
            int required = CountNonNull(items);
            for (int i = 0; i < GHRadialTuning.FixedPageSlotCounts.Length; i++)
            {
                int count = GHRadialTuning.FixedPageSlotCounts[i];
                if (count < GHRadialTuning.FixedPageMinSlotCount || required > count)
                    continue;
                bool[] occupied = new bool[count];
                bool collides = false;
                for (int j = 0; items != null && j < items.Count; j++)
                {
                    GHRadialItem item = items[j];
                    if (item == null || !item.HasPreferredAngle)
                        continue;
                    int slot = GetFixedSlot(item.PreferredAngle, count);
                    if (occupied[slot])
                    {
                        collides = true;
                        break;
                    }
                    occupied[slot] = true;
                }
                if (!collides)
                    return count;
            }
            return GHRadialTuning.MaxSlotCount;
        }

        public static GHRadialPage BuildFixedPage(string title, int groupIndex, IList<GHRadialItem> items)
        {
            int slotCount = ChooseFixedSlotCount(items);
            GHRadialPage page = new GHRadialPage(title, slotCount);
            page.GroupIndex = groupIndex;
            PlaceFixedItems(page, items);
            // Items without an angle take the lowest free slots in list order. Once the page is
            // full the loop stops and the remaining items are left off the page.
            for (int i = 0; items != null && i < items.Count; i++)
            {
                GHRadialItem item = items[i];
                if (item == null || item.HasPreferredAngle)
                    continue;
                int slot = FirstFreeSlot(page.Slots);
                if (slot < 0)
                    break;
                page.Slots[slot] = item;
            }
            return page;
        }

        /// <summary>
        /// Angled fixed items (up to the crowded slot count) go on the first page; items
        /// without an angle and the context items fill the remaining slots in preference
        /// order, overflowing onto further pages. Slot memory keeps placements stable
        /// across rebuilds.
        /// </summary>
        public static List<GHRadialPage> AssignContextPages(
            string title, int groupIndex, IList<GHRadialItem> fixedItems,
            IList<GHRadialItem> contextItems, GHRadialSlotMemory memory)
        {
            List<GHRadialPage> result = new List<GHRadialPage>();
            List<GHRadialItem> forcedNormal = new List<GHRadialItem>();
            List<GHRadialItem> context = new List<GHRadialItem>();
            // Angled fixed items go to forcedNormal, up to CrowdedSlotCount of them, and further
            // angled items are dropped. Fixed items without an angle join the context list ahead
            // of contextItems, so they get the best preference slots.
            for (int i = 0; fixedItems != null && i < fixedItems.Count; i++)
            {
                GHRadialItem item = fixedItems[i];
                if (item == null)
                    continue;
                if (!item.HasPreferredAngle)
                    context.Add(item);
                else if (forcedNormal.Count < GHRadialTuning.CrowdedSlotCount)
                    forcedNormal.Add(item);
            }
            for (int i = 0; contextItems != null && i < contextItems.Count; i++)
                if (contextItems[i] != null)
                    context.Add(contextItems[i]);
            int itemCount = forcedNormal.Count + context.Count;
            // The first page uses ContextSlotCount when every item fits in it, and
            // CrowdedSlotCount otherwise.
            int firstSlotCount = itemCount <= GHRadialTuning.ContextSlotCount
                ? GHRadialTuning.ContextSlotCount
                : GHRadialTuning.CrowdedSlotCount;
            GHRadialPage firstPage = new GHRadialPage(title, firstSlotCount);
            firstPage.GroupIndex = groupIndex;
            PlaceFixedItems(firstPage, forcedNormal);
            int firstCapacity = Math.Max(0, firstSlotCount - forcedNormal.Count);
            int firstCount = Math.Min(firstCapacity, context.Count);
            // The first page uses page index 0 for slot memory, and its context items fill only
            // the slots the angled items left free.
            PlaceContextItems(firstPage, 0, context, 0, firstCount, memory);
            result.Add(firstPage);

            int start = firstCount;
            while (start < context.Count)
            {
                // Later pages hold up to CrowdedSlotCount context items each and are sized by the
                // same rule. The memory page index is the page's position in the result. The title
                // gets a 1-based number (for example "title 2"), while Group stays the bare title.
                int count = Math.Min(GHRadialTuning.CrowdedSlotCount, context.Count - start);
                int slotCount = count <= GHRadialTuning.ContextSlotCount ? GHRadialTuning.ContextSlotCount : GHRadialTuning.CrowdedSlotCount;
                GHRadialPage page = new GHRadialPage(title + " " + (result.Count + 1), slotCount);
                page.Group = title;
                page.GroupIndex = groupIndex;
                PlaceContextItems(page, result.Count, context, start, count, memory);
                result.Add(page);
                start += count;
            }
            return result;
        }

        public static GHRadialItem CreateCommandItem(GHRadialSourceItem source)
        {
            GHRadialItem item = new GHRadialItem();
            // An explicit Id wins. Tag keeps the source item so it can be reached from the radial
            // item.
            item.Id = source.Id ?? GetMoreItemId(source.Page, source.Column, source.Row);
            item.Label = source.Label;
            item.Description = source.Description;
            item.IconPath = source.IconPath;
            item.ShortcutText = source.ShortcutText;
            item.Kind = GHRadialItemKind.Command;
            item.ClosesOnActivate = true;
            item.Tag = source;
            return item;
        }

        /// <summary>
        /// Example: a max number of 4 gives [1,2,3,0] in wizard mode and [1,2,3] otherwise. A max
        /// of 1 or less leaves only [0] or an empty array.
        /// </summary>
        public static int[] GetMorePageOrder(int currentMoreButtonPageMaxNumber, bool wizardMode)
        {
            // Page 0 is the wizard page and comes last.
            List<int> order = new List<int>();
            for (int i = 1; i < currentMoreButtonPageMaxNumber; i++)
                order.Add(i);
            if (wizardMode)
                order.Add(0);
            return order.ToArray();
        }

        public static int GetMoreSlot(int column, int row)
        {
            // The row modulo rows per page gives the row within the radial page, and slots run
            // row-major. With, say, 3 columns and 2 rows per page, column 1 row 3 lands in slot (3
            // % 2) * 3 + 1 = 4.
            return row % GHRadialTuning.MoreRowsPerRadialPage * GHRadialTuning.MoreColumns + column;
        }

        /// <summary>
        /// Builds the More page set from the source cells. Each source page is split into radial
        /// pages of MoreRowsPerRadialPage rows; slot positions derive from the cell coordinates.
        /// </summary>
        public static List<GHRadialPage> BuildMorePages(
            IList<GHRadialSourceItem> cells, IList<int> pageOrder, IList<string> pageTitles, int firstGroupIndex)
        {
            List<GHRadialPage> result = new List<GHRadialPage>();
            if (pageOrder == null)
                return result;

            int rowsPerRadialPage = GHRadialTuning.MoreRowsPerRadialPage;
            // Ceiling division: for example, 5 rows at 2 rows per page give 3 radial pages.
            int radialPagesPerBitmaskPage = (GHRadialTuning.MoreRows + rowsPerRadialPage - 1) / rowsPerRadialPage;
            for (int order = 0; order < pageOrder.Count; order++)
            {
                int bitmaskPage = pageOrder[order];
                // Titles are looked up by source page number, not by position in pageOrder. A
                // missing or null title becomes "".
                string title = pageTitles != null && bitmaskPage >= 0 && bitmaskPage < pageTitles.Count ? pageTitles[bitmaskPage] : null;
                if (title == null)
                    title = "";
                int first = result.Count;
                // Every radial page for a source page is created up front, even one that stays
                // empty, so first + Row / rowsPerRadialPage always points at an existing page.
                // GroupIndex grows by one for each entry of pageOrder.
                for (int i = 0; i < radialPagesPerBitmaskPage; i++)
                {
                    string pageTitle = title + " (" + (i + 1) + "/" + radialPagesPerBitmaskPage + ")";
                    GHRadialPage page = new GHRadialPage(pageTitle, GHRadialTuning.MorePageSlotCount);
                    page.Group = title;
                    page.GroupIndex = firstGroupIndex + order;
                    result.Add(page);
                }
                for (int i = 0; cells != null && i < cells.Count; i++)
                {
                    GHRadialSourceItem cell = cells[i];
                    // Cells from other source pages, or outside the grid, are skipped. When two
                    // cells map to the same slot, the first one keeps it.
                    if (cell == null || cell.Page != bitmaskPage || cell.Column < 0 || cell.Column >= GHRadialTuning.MoreColumns || cell.Row < 0 || cell.Row >= GHRadialTuning.MoreRows)
                        continue;
                    GHRadialPage page = result[first + cell.Row / rowsPerRadialPage];
                    int slot = GetMoreSlot(cell.Column, cell.Row);
                    if (slot >= 0 && slot < page.SlotCount && page.Slots[slot] == null)
                        page.Slots[slot] = CreateCommandItem(cell);
                }
            }
            return result;
        }

        /// <summary>
        /// Packs the items in source order into pages of slotsPerPage slots.
        /// </summary>
        public static List<GHRadialPage> BuildPackedPages(
            IList<GHRadialSourceItem> items, string titlePrefix, int slotsPerPage, int groupIndex)
        {
            // Only slot counts listed in FixedPageSlotCounts are accepted; any other count throws.
            if (Array.IndexOf(GHRadialTuning.FixedPageSlotCounts, slotsPerPage) < 0)
                throw new ArgumentOutOfRangeException("slotsPerPage", slotsPerPage, "Unsupported radial slot count");
            List<GHRadialPage> result = new List<GHRadialPage>();
            List<GHRadialSourceItem> sources = new List<GHRadialSourceItem>();
            for (int i = 0; items != null && i < items.Count; i++)
                if (items[i] != null)
                    sources.Add(items[i]);
            if (sources.Count == 0)
                return result;
            string prefix = titlePrefix ?? "";
            // Ceiling division: for example, 10 items at 8 slots give 2 pages with counters "1/2"
            // and "2/2". A single page gets a null Counter, so its title is just the prefix.
            int pageCount = (sources.Count + slotsPerPage - 1) / slotsPerPage;
            for (int page = 0; page < pageCount; page++)
            {
                string counter = pageCount == 1 ? null : (page + 1) + "/" + pageCount;
                string title = counter == null ? prefix : prefix + " " + counter;
                GHRadialPage packedPage = new GHRadialPage(title, slotsPerPage);
                packedPage.Name = prefix;
                packedPage.Counter = counter;
                packedPage.Group = prefix;
                packedPage.GroupIndex = groupIndex;
                // Slots fill from index 0 in source order, so the last page can be only partly
                // full.
                for (int i = 0; i < slotsPerPage && page * slotsPerPage + i < sources.Count; i++)
                    packedPage.Slots[i] = CreateCommandItem(sources[page * slotsPerPage + i]);
                result.Add(packedPage);
            }
            return result;
        }

        static void PlaceFixedItems(GHRadialPage page, IList<GHRadialItem> items)
        {
            int slotCount = page.SlotCount;
            for (int i = 0; items != null && i < items.Count; i++)
            {
                GHRadialItem item = items[i];
                if (item == null || !item.HasPreferredAngle)
                    continue;
                int slot = GetFixedSlot(item.PreferredAngle, slotCount);
                // When the nearest slot is taken, the item goes to the free slot whose center is
                // nearest its angle. Once the page is full the loop stops, and the remaining
                // angled items are not placed.
                if (page.Slots[slot] != null)
                    slot = NearestFreeSlot(page.Slots, item.PreferredAngle);
                if (slot < 0)
                    break;
                page.Slots[slot] = item;
            }
        }

        static void PlaceContextItems(GHRadialPage page, int pageIndex, List<GHRadialItem> items, int start, int count, GHRadialSlotMemory memory)
        {
            int slotCount = page.SlotCount;
            // Holds the slot each item ends up in, with -1 meaning not yet placed.
            int[] placed = new int[count];
            for (int i = 0; i < count; i++)
                placed[i] = -1;

            if (memory != null)
            {
                // Remembered slots are restored first, and only when they are in range and still
                // free. This keeps returning items from being pushed aside by new ones. A
                // different slot count or page index looks up different keys.
                for (int i = 0; i < count; i++)
                {
                    int slot;
                    if (memory.TryGetSlot(items[start + i].Id, slotCount, pageIndex, out slot)
                        && slot >= 0 && slot < slotCount && page.Slots[slot] == null)
                    {
                        page.Slots[slot] = items[start + i];
                        placed[i] = slot;
                    }
                }
            }

            int[] preference = GetContextPreferenceOrder(slotCount);
            for (int i = 0; i < count; i++)
            {
                if (placed[i] >= 0)
                    continue;
                // Items still unplaced take the first free slot in preference order.
                for (int s = 0; s < preference.Length; s++)
                {
                    if (page.Slots[preference[s]] == null)
                    {
                        page.Slots[preference[s]] = items[start + i];
                        placed[i] = preference[s];
                        break;
                    }
                }
            }

            if (memory != null)
            {
                // Every final placement is written back, so the next rebuild restores it.
                for (int i = 0; i < count; i++)
                    if (placed[i] >= 0)
                        memory.SetSlot(items[start + i].Id, slotCount, pageIndex, placed[i]);
            }
        }

        static int NearestFreeSlot(GHRadialItem[] slots, double compassDegrees)
        {
            int slotCount = slots.Length;
            int best = -1;
            double bestDistance = double.MaxValue;
            for (int i = 0; i < slotCount; i++)
            {
                if (slots[i] != null)
                    continue;
                double distance = Math.Abs(GHRadialGeometry.AngleDelta(GHRadialGeometry.SlotCenterDegrees(i, slotCount), compassDegrees));
                // The 1e-9 margin makes the lower index win ties. The method returns -1 when no
                // slot is free.
                if (distance < bestDistance - 1e-9)
                {
                    bestDistance = distance;
                    best = i;
                }
            }
            return best;
        }

        static int FirstFreeSlot(GHRadialItem[] slots)
        {
            for (int i = 0; i < slots.Length; i++)
                if (slots[i] == null)
                    return i;
            return -1;
        }

        static int CountNonNull(IList<GHRadialItem> items)
        {
            int count = 0;
            for (int i = 0; items != null && i < items.Count; i++)
                if (items[i] != null)
                    count++;
            return count;
        }
    }
}
