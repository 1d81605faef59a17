using System;

namespace GnollHackM;

/// <summary>
/// Estimates the refresh rate of the display that the frame loop runs on, from the intervals
/// between frames that submitted a paint, and publishes it when it changes. Starts from the
/// monitor's reported rate where that is known.
/// </summary>
internal sealed class GHRefreshRateEstimator
{
    /// <summary>Intervals taken for each estimate: a second of frames at 60 Hz.</summary>
    private const int SamplesPerEstimate = 60;
    /// <summary>Intervals outside these bounds (500 Hz and 4 Hz) are stalls or bursts, not refreshes.</summary>
    private const double MinDeltaMs = 2.0;
    private const double MaxDeltaMs = 250.0;
    /// <summary>A new estimate this close to the published one is jitter and is not published.</summary>
    private const float PublishThresholdHz = 0.05f;

    private readonly double[] _samples = new double[SamplesPerEstimate];
    private int _sampleCount;
    private bool _seedPending;
    private float _monitorRefreshRate;

    /// <summary>
    /// The rate that the monitor reports, in hertz; 0 when unknown. A known rate is published on
    /// the next interval after a Reset.
    /// </summary>
    public float MonitorRefreshRate
    {
        get { return _monitorRefreshRate; }
        set { _monitorRefreshRate = value > 0 ? value : 0; }
    }

    /// <summary>
    /// Whether presents wait for the vertical blank, so that the frame intervals follow the display.
    /// Otherwise they follow the render timer and tell the display's rate only where the monitor's
    /// rate is not known.
    /// </summary>
    public bool VsyncPaced { get; set; }

    /// <summary>The last published rate in hertz; 0 before the first.</summary>
    public float Published { get; private set; }

    /// <summary>Forgets the intervals and the published rate; the next estimate starts over.</summary>
    public void Reset()
    {
        _sampleCount = 0;
        Published = 0;
        _seedPending = true;
    }

    /// <summary>
    /// Adds the interval of one submitted frame in milliseconds. Returns true when this published a
    /// new rate (read it from Published).
    /// </summary>
    public bool AddDelta(double deltaMs)
    {
        if (_seedPending && _monitorRefreshRate > 0)
        {
            _seedPending = false;
            return Publish(_monitorRefreshRate);
        }

        if (double.IsNaN(deltaMs) || deltaMs < MinDeltaMs || deltaMs > MaxDeltaMs)
            return false;

        _samples[_sampleCount++] = deltaMs;
        if (_sampleCount < SamplesPerEstimate)
            return false;
        _sampleCount = 0;

        // The median is not moved by the odd missed vertical blank or late frame.
        Array.Sort(_samples);
        double medianMs = (_samples[SamplesPerEstimate / 2 - 1] + _samples[SamplesPerEstimate / 2]) / 2;
        float measured = (float)(1000.0 / medianMs);
        return Publish(VsyncPaced || _monitorRefreshRate <= 0 ? measured : _monitorRefreshRate);
    }

    private bool Publish(float rate)
    {
        if (Math.Abs(rate - Published) < PublishThresholdHz)
            return false;
        Published = rate;
        return true;
    }

    /// <summary>
    /// The whole-hertz refresh rate of a display mode from its timings: the pixel clock over the
    /// pixels of a frame; an interlaced mode refreshes twice a frame (one field each time), a
    /// double-scan mode sends each line twice. Example: 148500000 Hz over 2200 x 1125 is 60 Hz.
    /// Returns 0 when a timing is zero.
    /// </summary>
    public static int ModeRefreshRate(ulong dotClock, uint hTotal, uint vTotal, bool interlace, bool doubleScan)
    {
        if (dotClock == 0 || hTotal == 0 || vTotal == 0)
            return 0;

        double pixelsPerRefresh = (double)hTotal * vTotal;
        if (interlace)
            pixelsPerRefresh /= 2;
        if (doubleScan)
            pixelsPerRefresh *= 2;
        return (int)Math.Round(dotClock / pixelsPerRefresh);
    }
}
