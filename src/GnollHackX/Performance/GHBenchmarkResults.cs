namespace GnollHackX.Performance;

/// <summary>
/// A run's frame-smoothness summary, as GHReportRun carries it. The benchmark analysis that
/// fills it is not in this code, so it holds no members yet.
/// </summary>
public sealed class GHSmoothnessSummary
{
}

/// <summary>
/// One fingerprint entry that differs from the previous suite (GHReportPreviousSuite.Changes).
/// The report builder that fills it is not in this code, so it holds no members yet.
/// </summary>
public sealed class GHFingerprintChange
{
}

/// <summary>
/// The result of comparing two arms (GHReportComparisonContext.WithoutElevated). The comparison
/// that fills it is not in this code, so it holds no members yet.
/// </summary>
public sealed class GHComparisonResult
{
}
