using System;

namespace GnollHackM
{
    /// <summary>
    /// What a site's pages make of the buttons that GHWebGamepadNavigator leaves to them: the hint
    /// labels, the page calls of X and L3, and what B does without history. A null label hides
    /// its hint.
    /// </summary>
    public sealed class GHWebGamepadProfile
    {
        /// <summary>Menu's label; Menu closes the page.</summary>
        public string CloseLabel { get; set; }

        /// <summary>B's label when the page has no history to go back to.</summary>
        public string BackFallbackLabel { get; set; }

        /// <summary>What B does without history; null closes the page.</summary>
        public Action BackFallback { get; set; }

        public string SearchLabel { get; set; }

        /// <summary>LB / RB outside a zone: the page's sections.</summary>
        public string SectionLabel { get; set; }

        /// <summary>LB / RB in the zone layer: the zone cursor.</summary>
        public string ZoneLabel { get; set; }

        /// <summary>Y on a zone row with actions.</summary>
        public string RowActionsLabel { get; set; }

        /// <summary>Y in a zone with a Y shortcut.</summary>
        public string ZoneShortcutYLabel { get; set; }

        /// <summary>LT / RT in a linear zone with a Y shortcut.</summary>
        public string ZoneLinearTriggersLabel { get; set; }

        /// <summary>
        /// The mark of the page element that X moves to and activates (focusMarked); null leaves
        /// X as Forward.
        /// </summary>
        public string ComposeKey { get; set; }

        /// <summary>The mark that focusMarked tries when no element carries ComposeKey; may be null.</summary>
        public string ComposeFallback { get; set; }

        public string ComposeLabel { get; set; }

        /// <summary>The window.__gnhPad call that L3 makes, such as "refresh()"; null or empty for none.</summary>
        public string L3Call { get; set; }

        public string L3Label { get; set; }

        /// <summary>Labels for any page: X goes forward, L3 does nothing and B without history closes.</summary>
        public static GHWebGamepadProfile CreateDefault()
        {
            return new GHWebGamepadProfile
            {
                CloseLabel = "Close",
                BackFallbackLabel = "Close",
                SearchLabel = "Search",
                SectionLabel = "Section",
                ZoneLabel = "Zone",
                RowActionsLabel = "Actions",
                ZoneShortcutYLabel = "Select",
            };
        }
    }
}
