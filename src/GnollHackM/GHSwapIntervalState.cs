namespace GnollHackM
{
    /// <summary>
    /// What became of the swap interval (vertical sync) on the GL context that the canvas draws
    /// with; GHGlx reports it and the frame loop paces and reports by it.
    /// </summary>
    public enum GHSwapIntervalState
    {
        /// <summary>No draw has reported a state yet.</summary>
        Unknown = 0,
        /// <summary>The interval 1 took effect: presents wait for the vertical blank.</summary>
        Applied,
        /// <summary>No GLX context is current (another GL platform, software or raster drawing).</summary>
        NotGlx,
        /// <summary>A GLX context is current, but the interval could not be set or did not stay 1.</summary>
        Rejected,
    }
}
