using System;

namespace GnollHackM;

/// <summary>
/// The refresh rate of the display that the frame loop paces to.
/// </summary>
internal sealed class GHRefreshRateEstimator
{
    /// <summary>
    /// The whole-hertz refresh rate of a display mode from its timings: the pixel clock over the
    /// pixels of one frame, doubled for an interlaced mode (a field per refresh) and halved for a
    /// double-scan mode (each line sent twice). Example: 148500000 Hz over 2200 x 1125 gives 60.
    /// Returns 0 when a timing is zero.
    /// </summary>
    public static int ModeRefreshRate(ulong dotClock, uint hTotal, uint vTotal, bool interlace, bool doubleScan)
    {
        if (dotClock == 0 || hTotal == 0 || vTotal == 0)
            return 0;

        double lines = vTotal;
        if (doubleScan)
            lines *= 2;
        if (interlace)
            lines /= 2;
        return (int)Math.Round(dotClock / (hTotal * lines));
    }
}
