using System;
using System.Threading;

namespace GnollHackX;

/// <summary>
/// A game spot that a diagnostics job may be run at.
/// </summary>
public struct GHDiagnosticsSpot
{
    /// <summary>The spot's name (e.g. "timer").</summary>
    public readonly string Name;
    /// <summary>True if the spot is one where heavy diagnostics jobs are allowed to run.</summary>
    public readonly bool IsHeavy;

    public GHDiagnosticsSpot(string name, bool isHeavy)
    {
        Name = name;
        IsHeavy = isHeavy;
    }
}

/// <summary>
/// A diagnostics job (e.g. a leak sweep) run by GHDiagnosticsScheduler at game spots.
/// </summary>
public sealed class GHDiagnosticsJob
{
    /// <summary>
    /// The longest a queued request may go unserved before it counts as overdue.
    /// 0 = no staleness enforcement.
    /// </summary>
    private readonly long _stalenessCeilingSeconds;
    private readonly Action<GHDiagnosticsSpot, bool> _run;

    // Scheduling state, accessed through Interlocked.
    private int _due;            // 0/1; 0->1 transition sets the dueness time
    private long _dueSinceUtcTicks;
    private int _running;        // 0/1; re-entrancy guard
    private long _lastRunUtcTicks;

    public GHDiagnosticsJob(string name, GHDiagnosticsCost cost, long stalenessCeilingSeconds,
        bool runAtEveryHeavySpot, Action<GHDiagnosticsSpot, bool> run)
    {
        Name = name;
        Cost = cost;
        _stalenessCeilingSeconds = stalenessCeilingSeconds;
        RunAtEveryHeavySpot = runAtEveryHeavySpot;
        _run = run;
    }

    /// <summary>The job's name (used in log messages).</summary>
    public string Name { get; }

    /// <summary>The job's cost class, which decides at which spots it may run.</summary>
    public GHDiagnosticsCost Cost { get; }

    /// <summary>
    /// True if a heavy job runs at every heavy spot.
    /// </summary>
    public bool RunAtEveryHeavySpot { get; }

    /// <summary>UtcNow ticks of the last completed run.</summary>
    public long LastRunUtcTicks => Interlocked.Read(ref _lastRunUtcTicks);

    /// <summary>
    /// Signals that an event of this job's event type happened. Outside a game the job runs at once;
    /// during a game the request is queued.
    /// </summary>
    public void Request()
    {
        if (!GHDiagnosticsScheduler.IsInGame)
        {
            // No game state to sweep; runs at once.
            Run(new GHDiagnosticsSpot("timer", isHeavy: true), wasDue: true);
            return;
        }

        MarkDue();
    }

    /// <summary>
    /// CompareExchange with equal values reads atomically without changing the flag.
    /// </summary>
    internal bool IsDue => Interlocked.CompareExchange(ref _due, 0, 0) == 1;

    /// <summary>True if the queued request has gone unserved longer than the staleness ceiling (and one is queued).</summary>
    internal bool IsOverdue(long nowUtcTicks)
    {
        // A ceiling of 0 disables the check. With a 30-second ceiling the limit is 30 * 10,000,000
        // = 300,000,000 ticks.
        return _stalenessCeilingSeconds > 0 && IsDue &&
               nowUtcTicks - Interlocked.Read(ref _dueSinceUtcTicks) >= _stalenessCeilingSeconds * TimeSpan.TicksPerSecond;
    }

    /// <summary>Takes the queued request; true if one was queued. The consumer must run the job or restore the request.</summary>
    internal bool TakeDue()
    {
        // Clearing and reading at once lets only one consumer take a given request.
        return Interlocked.Exchange(ref _due, 0) == 1;
    }

    private void MarkDue()
    {
        // Only the 0->1 transition stamps the time, so repeated requests never reset the wait;
        // overdue counts from the first unserved request.
        if (Interlocked.Exchange(ref _due, 1) == 0)
            Interlocked.Exchange(ref _dueSinceUtcTicks, GHDiagnosticsScheduler.UtcNow());
    }

    /// <summary>
    /// Runs the job's sweep; with wasDue, restores the queued request if another run is in flight.
    /// Errors inside the sweep are logged and swallowed — diagnostics must never surface as game crashes.
    /// </summary>
    internal void Run(GHDiagnosticsSpot spot, bool wasDue)
    {
        // Exchange claims the guard and reports the old value in one step, so only one caller runs
        // the sweep at a time.
        if (Interlocked.Exchange(ref _running, 1) == 1)
        {
            // A due request that meets a run in flight is queued again rather than lost.
            if (wasDue)
                MarkDue(); // a run is in flight; this event still needs a sweep after it
            return;
        }

        try
        {
            _run?.Invoke(spot, wasDue);
        }
        catch (Exception ex)
        {
            GHDiagnosticsScheduler.LogError("Diagnostics job " + Name + " at " + spot.Name + ": " + ex.Message);
        }
        finally
        {
            // Stamped even when the sweep threw, and before the guard is released, so the next run
            // starts only after the time is recorded.
            Interlocked.Exchange(ref _lastRunUtcTicks, GHDiagnosticsScheduler.UtcNow());
            Interlocked.Exchange(ref _running, 0);
        }
    }
}
