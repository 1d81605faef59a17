using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace GnollHackX
{
    /// <summary>
    /// Dispatches registered diagnostics jobs on background threads.
    ///
    /// Two channels carry the jobs:
    /// - heavy spots run every registered job that is due, plus jobs that
    ///   ask to run at every heavy spot;
    /// - light spots run only while a game is in progress and no replay is
    ///   playing. They run jobs with no cost when these are due, and other
    ///   jobs only when these are overdue.
    /// </summary>
    public static class GHDiagnosticsScheduler
    {
        private static readonly object _registrationLock = new object();
        private static GHDiagnosticsJob[] _jobs = new GHDiagnosticsJob[0];

        private static Func<bool> _isInGame;
        private static Func<bool> _isPlayingReplay;
        private static Action<GHDiagnosticsSpot> _beforeHeavySpotJobs;
        private static Action<GHDiagnosticsSpot> _afterHeavySpotJobs;
        private static Action<string> _logError;

        /// <summary>UTC clock used for deadline checks.</summary>
        internal static Func<long> UtcNow = () => DateTime.UtcNow.Ticks;

        /// <summary>Background thread pool work item runner.</summary>
        internal static Action<Action> RunInBackground =
            (Action action) => { Task.Run(action); };

        /// <summary>
        /// Wires the diagnostics scheduler to the app shell. Any gate may be
        /// null; unconfigured gates read as false.
        /// </summary>
        public static void Configure(
            Func<bool> isInGame,
            Func<bool> isPlayingReplay,
            Action<GHDiagnosticsSpot> beforeHeavySpotJobs,
            Action<GHDiagnosticsSpot> afterHeavySpotJobs,
            Action<string> logError)
        {
            Volatile.Write(ref _isInGame, isInGame);
            Volatile.Write(ref _isPlayingReplay, isPlayingReplay);
            Volatile.Write(ref _beforeHeavySpotJobs, beforeHeavySpotJobs);
            Volatile.Write(ref _afterHeavySpotJobs, afterHeavySpotJobs);
            Volatile.Write(ref _logError, logError);
        }

        /// <summary>True while the configured gate reports a game in
        /// progress.</summary>
        public static bool IsInGame
        {
            get { return Evaluate(Volatile.Read(ref _isInGame)); }
        }

        /// <summary>True while a replay (not a live game) is in progress.
        /// Gates light spots off replay.</summary>
        private static bool IsPlayingReplay
        {
            get { return Evaluate(Volatile.Read(ref _isPlayingReplay)); }
        }

        /// <summary>
        /// A missing or throwing gate counts as false, so an unconfigured scheduler never fires
        /// light spots.
        /// </summary>
        private static bool Evaluate(Func<bool> predicate)
        {
            if (predicate == null)
                return false;
            try
            {
                return predicate();
            }
            catch (Exception ex)
            {
                LogError("Diagnostics scheduler: " + ex.Message);
                return false;
            }
        }

        internal static void LogError(string message)
        {
            // Logging failures are swallowed so that error reporting from a background job cannot
            // raise a second exception.
            try
            {
                Action<string> log = Volatile.Read(ref _logError);
                if (log != null)
                    log(message);
            }
            catch
            {
            }
        }

        public static void Register(GHDiagnosticsJob job)
        {
            if (job == null)
                return;
            lock (_registrationLock)
            {
                GHDiagnosticsJob[] current = _jobs;
                // A job already present is ignored, so registering twice still runs it once per
                // spot.
                if (Array.IndexOf(current, job) >= 0)
                    return;
                GHDiagnosticsJob[] next = new GHDiagnosticsJob[current.Length + 1];
                Array.Copy(current, next, current.Length);
                next[current.Length] = job;
                // Readers take the array without the lock; publishing a fully built copy means
                // they see either the old or the new list, never a half-filled one.
                Volatile.Write(ref _jobs, next);
            }
        }

        public static void Unregister(GHDiagnosticsJob job)
        {
            if (job == null)
                return;
            lock (_registrationLock)
            {
                GHDiagnosticsJob[] current = _jobs;
                int index = Array.IndexOf(current, job);
                if (index < 0)
                    return;
                // Removal keeps the order of the remaining jobs, which is the order they run in at
                // each spot.
                GHDiagnosticsJob[] next = new GHDiagnosticsJob[current.Length - 1];
                Array.Copy(current, 0, next, 0, index);
                Array.Copy(current, index + 1, next, index, current.Length - index - 1);
                Volatile.Write(ref _jobs, next);
            }
        }

        /// <summary>Fires a heavy spot. Runs every registered job that is due,
        /// regardless of cost, and every job that asks to run at each heavy
        /// spot. Never blocks the caller.</summary>
        public static void RaiseHeavySpot(string name)
        {
            GHDiagnosticsSpot spot = new GHDiagnosticsSpot(name, true);
            try
            {
                // The spot is created before the hand-off, so before-callbacks, jobs and
                // after-callbacks all receive the same instance.
                RunInBackground(() => RunHeavySpot(spot));
            }
            catch (Exception ex)
            {
                LogError("Diagnostics spot " + name + ": " + ex.Message);
            }
        }

        private static void RunHeavySpot(GHDiagnosticsSpot spot)
        {
            // The before-callback runs ahead of every job and the after-callback after the last
            // one; a throwing callback is logged and does not stop the jobs.
            InvokeSpotCallback(Volatile.Read(ref _beforeHeavySpotJobs), spot);
            // Register and Unregister replace the array instead of changing it, so this snapshot
            // stays stable for the whole loop while jobs are added or removed.
            GHDiagnosticsJob[] jobs = Volatile.Read(ref _jobs);
            foreach (GHDiagnosticsJob job in jobs)
            {
                // TakeDue is called for every job, even those that run at every heavy spot, so the
                // due flag passed to Run tells the job whether this run also counts as its
                // scheduled one.
                bool due = job.TakeDue();
                if (due || job.RunAtEveryHeavySpot)
                    job.Run(spot, due);
            }
            InvokeSpotCallback(Volatile.Read(ref _afterHeavySpotJobs), spot);
        }

        private static void InvokeSpotCallback(Action<GHDiagnosticsSpot> callback, GHDiagnosticsSpot spot)
        {
            if (callback == null)
                return;
            try
            {
                callback(spot);
            }
            catch (Exception ex)
            {
                LogError("Diagnostics spot " + spot.Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Fires a light spot. Jobs with no cost run when due, other jobs
        /// only when overdue. Skipped outside a game or during replay, and
        /// never blocks the caller.
        /// </summary>
        public static void RaiseLightSpot(string name)
        {
            try
            {
                // The in-game and replay gates are read once per spot; a gate that throws is
                // logged and read as false, which skips the spot when the in-game gate throws but
                // lets it go ahead when the replay gate throws.
                if (!IsInGame || IsPlayingReplay)
                    return;
                long now = UtcNow();
                GHDiagnosticsJob[] jobs = Volatile.Read(ref _jobs);

                // Most light spots have nothing to do; this first pass returns before allocating a
                // list or queuing background work.
                bool any = false;
                int index = 0;
                for (; index < jobs.Length; index++)
                {
                    if (QualifiesForLightSpot(jobs[index], now))
                    {
                        any = true;
                        break;
                    }
                }
                if (!any)
                    return;

                // Select the qualifying jobs synchronously, then run those
                // still due on a background thread.
                List<GHDiagnosticsJob> selected = new List<GHDiagnosticsJob>(jobs.Length);
                // The scan starts at the first qualifying index found above, so earlier jobs
                // already known not to qualify are not checked twice.
                for (; index < jobs.Length; index++)
                {
                    if (QualifiesForLightSpot(jobs[index], now))
                        selected.Add(jobs[index]);
                }
                GHDiagnosticsSpot spot = new GHDiagnosticsSpot(name, false);
                // Selection uses the snapshot and time taken on the caller's thread; the
                // background pass re-checks with TakeDue, so a job taken by another spot in
                // between is skipped rather than run twice.
                RunInBackground(() =>
                {
                    for (int i = 0; i < selected.Count; i++)
                    {
                        if (selected[i].TakeDue())
                            selected[i].Run(spot, true);
                    }
                });
            }
            catch (Exception ex)
            {
                LogError("Diagnostics spot " + name + ": " + ex.Message);
            }
        }

        private static bool QualifiesForLightSpot(GHDiagnosticsJob job, long nowUtcTicks)
        {
            // Jobs with no cost qualify when due; all others only when
            // overdue.
            if (job.Cost == GHDiagnosticsCost.None)
                return job.IsDue;
            return job.IsOverdue(nowUtcTicks);
        }
    }
}
