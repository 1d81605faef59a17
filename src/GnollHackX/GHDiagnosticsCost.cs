namespace GnollHackX
{
    /// <summary>
    /// Cost class of a diagnostics job, which decides at which spots GHDiagnosticsScheduler may run it.
    /// </summary>
    public enum GHDiagnosticsCost
    {
        /// <summary>Cheap enough to run at a light spot as soon as it is due.</summary>
        None = 0,
        /// <summary>Runs at heavy spots; at a light spot only once its request is overdue.</summary>
        Heavy,
    }
}
