/*
 * Tests the parsing of snapshot replies, which describe a page's focus, viewport and candidate
 * rectangles, and the spatial navigation rules run on them. A reply is fields joined by "~": S,
 * sequence, focus position, focus kind, flags, device pixel ratio, viewport width and height, then
 * candidates. Candidates are joined by "|"; each is an area letter, a colon, and rectangles as
 * x,y,width,height joined by ";".
 */
using GnollHackX;
using Xunit;

namespace GnollHackM.Tests
{
    public class WebNavigationRulesTests
    {
        /// <summary>
        /// Focus 0 at (100,100,100,20); 1 straight below; 2 below and far right; 3 below in the
        /// sidebar; 4 a container of the focus; 5 a taller neighbour on its right with the same
        /// top; 6 above; 7 above the viewport.
        /// </summary>
        private static GHWebSnapshot Layout(int focus, string viewport = "800~600")
        {
            // Candidates 0 to 7 follow the order in the summary; all are in area m except 3, which
            // is in s.
            Assert.True(GHWebSnapshot.TryParse("S~1~" + focus + "~a~~1~" + viewport + "~m:100,100,100,20|m:100,200,100,20|m:300,130,100,20|" +
                "s:100,130,100,20|m:50,90,300,60|m:250,100,50,40|m:100,40,100,20|m:100,-80,100,20", out GHWebSnapshot snapshot));
            return snapshot;
        }

        [Fact]
        public void SnapshotReplyGivesFocusFlagsViewportAndCandidateFragments()
        {
            Assert.True(GHWebSnapshot.TryParse("S~7~1~t~hezy~2~800~600.5~m:10,10,100,20|s:0,40,50,10;0,0,0,0;20,52,60,10", out GHWebSnapshot s));
            Assert.Equal((7, 1, 't'), (s.Seq, s.FocusPosition, s.FocusKind));
            Assert.Equal((true, false, true), (s.RingHidden, s.InitialPending, s.Editing));
            Assert.Equal((true, false, true, false, false), (s.ZoneMode, s.HasRowActions, s.HasZoneShortcutY, s.ZoneHasScroller, s.ZoneIsLinear));
            Assert.Equal((2.0, 800.0, 600.5), (s.DevicePixelRatio, s.ViewportWidth, s.ViewportHeight));
            Assert.Equal(2, s.Candidates.Count);
            Assert.Equal('s', s.Candidates[1].Area);
            Assert.Equal(3, s.Candidates[1].Fragments.Count);
            // The bounds join the fragments that have an area.
            Assert.Equal(new GHWebRect(0, 40, 80, 22), s.Candidates[1].Bounds);
            // No focus (-1), kind "-", no flags, a zero viewport and an empty candidate field
            // still parse, giving no candidates.
            Assert.True(GHWebSnapshot.TryParse("S~0~-1~-~~1~0~0~", out s));
            Assert.Empty(s.Candidates);
        }

        [Theory]
        [InlineData(null)]
        [InlineData("D~1")]
        [InlineData("S~7~0~a~~1~800~600")]
        [InlineData("S~x~0~a~~1~800~600~")]
        [InlineData("S~7~-2~a~~1~800~600~")]
        [InlineData("S~7~0~ab~~1~800~600~")]
        [InlineData("S~7~0~a~~0~800~600~")]
        [InlineData("S~7~0~a~~NaN~800~600~")]
        [InlineData("S~7~0~a~~1~-1~600~")]
        [InlineData("S~7~0~a~~1~800~600~m:1,2,3")]
        [InlineData("S~7~0~a~~1~800~600~m:1,2,Infinity,4")]
        [InlineData("S~7~0~a~~1~800~600~m1,2,3,4")]
        [InlineData("S~7~0~a~~1~800~600~m:1,2,3,4|")]
        public void MalformedSnapshotIsRejected(string reply)
        {
            // Rejected replies: none, another kind, a missing candidate field, a non-number
            // sequence, focus below -1, a two-letter kind, a ratio of 0 or NaN, a negative width,
            // a rectangle of three numbers or an infinite one, an area without a colon, and an
            // empty candidate after "|".
            Assert.False(GHWebSnapshot.TryParse(reply, out _));
        }

        [Fact]
        public void RepliesAreNormalizedAndTheirValueAndZoneFlagsRead()
        {
            Assert.Equal("A~t~1,2,3,4", GHWebSpatialNavigation.NormalizeScriptResult(" \"A~t~1,2,3,4\" "));
            Assert.Equal("D~1", GHWebSpatialNavigation.NormalizeScriptResult("D~1"));
            // Null, empty, the results null and undefined, and a quoted string with an invalid
            // escape all give null.
            foreach (string none in new[] { null, "", "null", "undefined", "\"\\q\"" })
                Assert.Null(GHWebSpatialNavigation.NormalizeScriptResult(none));

            // The third field holds the flags: here "zsl" gives zone, scroller and linear on, and
            // rows and shortcut Y off. The second field, "x", is the value that ResultValue reads.
            Assert.True(GHWebSnapshot.TryParseResultFlags("Z~x~zsl", out bool zone, out bool rows, out bool shortcutY, out bool scroller, out bool linear));
            Assert.Equal((true, false, false, true, true), (zone, rows, shortcutY, scroller, linear));
            Assert.True(GHWebSnapshot.TryParseResultFlags("Z~n~", out zone, out _, out _, out _, out _));
            Assert.False(zone);
            Assert.False(GHWebSnapshot.TryParseResultFlags("F~n", out _, out _, out _, out _, out _));
            Assert.False(GHWebSnapshot.TryParseResultFlags(null, out _, out _, out _, out _, out _));
            Assert.Equal("x", GHWebSnapshot.ResultValue("Z~x~zsl"));
            Assert.Null(GHWebSnapshot.ResultValue("M"));
        }

        [Fact]
        public void TargetIsTheNearestCandidateOfTheAreaThatWayPreferringOneStraightAhead()
        {
            GHWebSnapshot s = Layout(0);
            Assert.Equal(1, GHWebSpatialNavigation.FindTarget(s, GHWebDirection.Down));
            // Right picks 5, whose top matches the focus at y 100, over 2, which sits lower at y
            // 130 and further off at x 300.
            Assert.Equal(5, GHWebSpatialNavigation.FindTarget(s, GHWebDirection.Right));
            Assert.Equal(6, GHWebSpatialNavigation.FindTarget(s, GHWebDirection.Up));
            // Left gives -1, though 4, which contains the focus, starts further left.
            Assert.Equal(-1, GHWebSpatialNavigation.FindTarget(s, GHWebDirection.Left));
            Assert.Equal(-1, GHWebSpatialNavigation.FindTarget(Layout(-1), GHWebDirection.Down));
            // From the sidebar, nothing of the main area is a target.
            Assert.Equal(-1, GHWebSpatialNavigation.FindTarget(Layout(3), GHWebDirection.Up));
        }

        [Fact]
        public void FocusStartsAtTheTopVisibleCandidateOfTheArea()
        {
            GHWebSnapshot s = Layout(0);
            Assert.True(GHWebSpatialNavigation.HasUsableFocus(s));
            // Focus 8 is past the eight candidates and 7 lies above the viewport, so neither is
            // usable.
            Assert.False(GHWebSpatialNavigation.HasUsableFocus(Layout(8)));
            Assert.False(GHWebSpatialNavigation.HasUsableFocus(Layout(7)));
            // 6, at y 40, is the highest candidate of area m inside the viewport; 7, at y -80, is
            // above it.
            Assert.Equal(6, GHWebSpatialNavigation.FindTopVisible(s, 'm'));
            Assert.Equal(3, GHWebSpatialNavigation.FindTopVisible(s, 's'));
            Assert.Equal(6, GHWebSpatialNavigation.FindTopVisible(s, 'x'));
            // A viewport without height shows nothing.
            Assert.Equal(-1, GHWebSpatialNavigation.FindTopVisible(Layout(0, "800~0"), 'm'));

            Assert.Equal(48, GHWebSpatialNavigation.ScrollStep(0));
            Assert.Equal(48, GHWebSpatialNavigation.ScrollStep(double.NaN));
            // Here 800 gives 200, a quarter of it, while 0 and NaN give 48.
            Assert.Equal(200, GHWebSpatialNavigation.ScrollStep(800));
        }
    }
}
