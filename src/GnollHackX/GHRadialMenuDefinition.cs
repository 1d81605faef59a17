/*
 * Holds the setup of one radial menu: its pages, the stick that owns it, its button bindings, its
 * prompt and hint strings, and the callbacks for activation and closing. The pages can be split
 * into two sets at SwitchSetPageIndex. GetSetRange and IsSwitchedSetPage tell which set a page
 * index falls in, and HasGroups reports whether the pages carry more than one GroupIndex.
 * GHRadialApplyResult pairs a flags value with the item and the close reason it concerns.
 */
using System;
using System.Collections.Generic;

namespace GnollHackX
{
    public sealed class GHRadialMenuDefinition
    {
        public string MenuId;
        public List<GHRadialPage> Pages = new List<GHRadialPage>();
        public int OwningStick;
        public int InitialPageIndex;
        /// <summary>
        /// A value of 0 or below means there is no second set. A positive value is the index of the
        /// first page of the switched set.
        /// </summary>
        public int SwitchSetPageIndex = -1;
        public string NoHighlightStickText = "Tilt the stick to choose";
        public string NoHighlightPointerText = "Point to choose";
        public string UnavailableText = "Unavailable";
        public string ConfirmHint = "Select";
        public string CancelHint = "Close";
        public GHGamepadStyle Style = GHGamepadStyle.SteamDeck;
        public GHGamepadButton CancelButton = GHGamepadButton.B;
        public GHGamepadButton SecondaryButton = GHGamepadButton.X;
        public GHGamepadButton PrevPageButton = GHGamepadButton.LB;
        public GHGamepadButton NextPageButton = GHGamepadButton.RB;
        public GHGamepadButton GroupButton = GHGamepadButton.LT;
        public GHGamepadButton GroupButton2 = GHGamepadButton.RT;
        public Action<GHRadialItem> OnActivate;
        public Action<GHRadialCloseReason> OnClosed;

        public string PromptVerb;
        public string PromptObject;
        public string SecondaryHint;
        public string SecondaryHintOnSwitchedSet;
        public string GroupHint;
        public GHRadialAccent Accent;
        public GHGamepadButton ConfirmButton;
        public bool ReleaseConfirms;
        public bool StickArmedAtOpen;
        public bool SeeThrough;
        public GHGamepadHint[] ExtraHints;

        public int PageCount
        {
            get { return Pages != null ? Pages.Count : 0; }
        }

        public GHRadialPage GetPage(int index)
        {
            return Pages != null && index >= 0 && index < Pages.Count ? Pages[index] : null;
        }

        public bool HasGroups
        {
            get
            {
                // Compares every later page with page 0 and skips null pages. With fewer than two
                // pages, or when page 0 is null, the result is false.
                for (int i = 1; i < PageCount; i++)
                    if (Pages[i] != null && Pages[0] != null && Pages[i].GroupIndex != Pages[0].GroupIndex)
                        return true;
                return false;
            }
        }

        public bool IsSwitchedSetPage(int pageIndex)
        {
            // Only a positive start index counts. Every page index at or past it reports true,
            // with no check against PageCount.
            return SwitchSetPageIndex > 0 && pageIndex >= SwitchSetPageIndex;
        }

        public void GetSetRange(int pageIndex, out int first, out int count)
        {
            int pageCount = PageCount;
            // Example: with 7 pages and SwitchSetPageIndex 4, pages 0–3 give first 0 and count 4,
            // and pages 4–6 give first 4 and count 3. A start index at or past PageCount treats
            // the whole list as one set.
            if (SwitchSetPageIndex > 0 && SwitchSetPageIndex < pageCount)
            {
                if (pageIndex >= SwitchSetPageIndex)
                {
                    first = SwitchSetPageIndex;
                    count = pageCount - SwitchSetPageIndex;
                }
                else
                {
                    first = 0;
                    count = SwitchSetPageIndex;
                }
                return;
            }
            first = 0;
            count = pageCount;
        }
    }

    public struct GHRadialApplyResult
    {
        public GHRadialEffects Effects;
        public GHRadialItem Item;
        public GHRadialCloseReason CloseReason;

        public bool Has(GHRadialEffects effect)
        {
            // Returns true when the two masks share any bit, so a combined mask matches if even
            // one of its flags is set.
            return (Effects & effect) != 0;
        }
    }
}
