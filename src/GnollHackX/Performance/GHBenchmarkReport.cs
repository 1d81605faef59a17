using System;
using System.Collections.Generic;
using System.Text.Json;

namespace GnollHackX.Performance;

/// <summary>
/// Pure data for the report: one per-run summary (warm-up rows
/// included, excluded rows flagged). Kept dumb on purpose so the
/// report builder stays a function of its inputs.
///</summary>
public sealed class GHReportRun
{
    public int Index;
    public bool IsWarmUp;
    public string? RunFileName;
    public GHSmoothnessSummary? Summary;
    /// <summary>
    /// -1 marks a turn count that was not recorded; readers must treat negative values as absent
    /// rather than as turn zero.
    /// </summary>
    public int TurnReached = -1;
    public int TurnAtWindowStart = -1;
    /// <summary>
    /// -1 means the input record count is unknown, which is distinct from a window that held zero
    /// records.
    /// </summary>
    public long InputRecordsInWindow = -1;

    /// <summary>Set only when this run was excluded. The Summary stays.</summary>
    public string? ExcludedReason;

    /// <summary>An explanation for why this run is an outlier, or null.</summary>
    public string? BackgroundVerdict;
    public string? BackgroundReason;
    public string? Notes;

    /// <summary>p90 of the "other processes" CPU series. NaN when the run carries no process series.</summary>
    public double OtherCpuP90Pct = double.NaN;
}

/// <summary>
/// The previous suite a run is compared against.
/// </summary>
public sealed class GHReportPreviousSuite
{
    public string? SuiteId;
    public string? ArmLabel;
    public DateTime StartedUtc;
    public int RunsUsed;
    /// <summary>
    /// Readonly holds only the reference; the list itself is still filled and changed by callers.
    /// </summary>
    public readonly List<GHFingerprintChange> Changes = new();
    /// <summary>
    /// NaN when no median was computed, so comparisons against it are always false; check with
    /// double.IsNaN first.
    /// </summary>
    public double MedianHitchRatioMsPerSec = double.NaN;
}

/// <summary>
/// The context for one comparison: the fingerprints of both sides, the
/// number of elevated runs, and the comparison without those runs.
/// </summary>
public sealed class GHReportComparisonContext
{
    public Dictionary<string, string>? FingerprintA;
    public Dictionary<string, string>? FingerprintB;
    /// <summary>
    /// Counts the runs left out of WithoutElevated.
    /// </summary>
    public int ElevatedRuns;
    public GHComparisonResult? WithoutElevated;
}
