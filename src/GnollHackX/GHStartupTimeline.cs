/*
 * Records the first time each of ten startup milestones is reached, measured as process age in
 * milliseconds. Age comes from an anchor fixed once: a process age read from the operating system,
 * or passed to SetProcessAgeNow, plus how far the monotonic clock has moved since. All timing
 * state sits behind one lock, and Mark calls the MilestoneReached listeners only after that lock
 * is released. Current is a shared instance using the Stopwatch clock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text;

namespace GnollHackX
{
    /// <summary>
    /// Monotonic startup witness, expressed in milliseconds relative to the process start.
    /// </summary>
    public sealed class GHStartupTimeline
    {
        /// <summary>
        /// Passing null makes StopwatchMilliseconds the clock.
        /// </summary>
        public static readonly GHStartupTimeline Current = new GHStartupTimeline(null);

        public const int MaxMilestone = 10;

        readonly object _lock = new object();
        readonly Func<long> _clockMilliseconds;
        /// <summary>
        /// Indexed by milestone number with slot 0 unused; the constructor fills it with -1,
        /// meaning not yet reached.
        /// </summary>
        readonly long[] _milestoneMilliseconds = new long[MaxMilestone + 1];

        bool _anchored;
        long _anchorClockMilliseconds;
        long _anchorProcessAgeMilliseconds;
        long _lastMilestoneMilliseconds = -1;
        /// <summary>
        /// Holds the milestone most recently marked for the first time, not the highest one
        /// reached; it stays 0 until any mark.
        /// </summary>
        int _lastMilestone;
        /// <summary>
        /// Bit i is set when milestone i is first marked; bit 0 is never set because Mark rejects
        /// 0.
        /// </summary>
        int _reachedMask;

        public event Action<GHStartupMilestone> MilestoneReached;

        public GHStartupTimeline(Func<long> clockMilliseconds)
        {
            _clockMilliseconds = clockMilliseconds ?? StopwatchMilliseconds;
            for (int i = 0; i < _milestoneMilliseconds.Length; i++)
                _milestoneMilliseconds[i] = -1;
        }

        static long StopwatchMilliseconds()
        {
            // Working in double means timestamp times 1000 cannot overflow a long.
            return (long)(Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency);
        }

        static long ReadProcessAgeMilliseconds()
        {
            try
            {
                using (Process process = Process.GetCurrentProcess())
                {
                    // DateTime.Now and StartTime are both local times. A zero or negative
                    // difference, and any failure to query the process, give 0.
                    TimeSpan age = DateTime.Now - process.StartTime;
                    return age.Ticks > 0 ? (long)age.TotalMilliseconds : 0;
                }
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// Supplies process age when the clock is first fixed. Later marks reuse that anchor and
        /// only sample the monotonic clock.
        /// </summary>
        public void SetProcessAgeNow(long processAgeMilliseconds)
        {
            lock (_lock)
            {
                // Only the first anchor counts; if Mark has already anchored, the value passed
                // here is ignored.
                if (!_anchored)
                    AnchorLocked(processAgeMilliseconds);
            }
        }

        void AnchorLocked(long processAgeMilliseconds)
        {
            _anchorClockMilliseconds = _clockMilliseconds();
            _anchorProcessAgeMilliseconds = processAgeMilliseconds < 0 ? 0 : processAgeMilliseconds;
            _anchored = true;
        }

        long ProcessAgeLocked()
        {
            // Anchored at clock 5000 with process age 1200, a clock reading of 5300 gives a
            // process age of 1500 ms.
            return _anchorProcessAgeMilliseconds + (_clockMilliseconds() - _anchorClockMilliseconds);
        }

        /// <summary>
        /// Marks a milestone once and notifies the listeners the first time it is reached.
        /// </summary>
        public void Mark(GHStartupMilestone milestone)
        {
            int target = (int)milestone;
            // Values outside 1 to 10 are ignored without anchoring or notifying anyone.
            if (target <= 0 || target > MaxMilestone)
                return;

            bool anchored;
            lock (_lock)
            {
                anchored = _anchored;
            }

            // Keep the expensive process query outside the lock so a renderer/main-thread mark
            // cannot block behind it. The first caller supplies it; later callers only sample the
            // monotonic clock and use the stored anchor.
            long processAge = anchored ? 0 : ReadProcessAgeMilliseconds();

            bool markedNew = false;
            Action<GHStartupMilestone> handlers;
            lock (_lock)
            {
                // Checks again under the lock, because another thread may have anchored between
                // the two locks; then this caller's process age is discarded and the first anchor
                // stands.
                if (!_anchored)
                    AnchorLocked(processAge);

                // Only the first mark of a milestone sets its time and fires listeners; repeats
                // keep the original stamp.
                if (_milestoneMilliseconds[target] < 0)
                {
                    long stamp = ProcessAgeLocked();
                    _milestoneMilliseconds[target] = stamp;
                    _lastMilestone = target;
                    _lastMilestoneMilliseconds = stamp;
                    _reachedMask |= 1 << target;
                    markedNew = true;
                }
            }

            if (!markedNew)
                return;

            // Listeners run on the thread that called Mark.
            handlers = MilestoneReached;
            if (handlers == null)
                return;

            // Each listener is called on its own and any exception it throws is swallowed, so one
            // failing listener neither stops the rest nor reaches Mark's caller.
            foreach (Delegate handler in handlers.GetInvocationList())
            {
                try
                {
                    ((Action<GHStartupMilestone>)handler)(milestone);
                }
                catch (Exception)
                {
                }
            }
        }

        public long ProcessAgeMilliseconds
        {
            // Returns -1 until the first Mark or SetProcessAgeNow fixes the anchor.
            get { lock (_lock) { return _anchored ? ProcessAgeLocked() : -1; } }
        }

        public GHStartupMilestone LastMilestone
        {
            get { lock (_lock) { return (GHStartupMilestone)_lastMilestone; } }
        }

        public long LastMilestoneMilliseconds
        {
            get { lock (_lock) { return _lastMilestoneMilliseconds; } }
        }

        public int ReachedMask
        {
            get { lock (_lock) { return _reachedMask; } }
        }

        /// <summary>
        /// Reads all four values under one lock so they describe the same moment, which separate
        /// property reads do not guarantee.
        /// </summary>
        public void GetState(out long processAgeMilliseconds, out GHStartupMilestone lastMilestone, out long lastMilestoneMilliseconds, out int reachedMask)
        {
            lock (_lock)
            {
                processAgeMilliseconds = _anchored ? ProcessAgeLocked() : -1;
                lastMilestone = (GHStartupMilestone)_lastMilestone;
                lastMilestoneMilliseconds = _lastMilestoneMilliseconds;
                reachedMask = _reachedMask;
            }
        }

        public bool HasReached(GHStartupMilestone milestone)
        {
            return MilestoneMilliseconds(milestone) >= 0;
        }

        public long MilestoneMilliseconds(GHStartupMilestone milestone)
        {
            int index = (int)milestone;
            // Milestones outside the range report -1, so HasReached returns false for them.
            if (index <= 0 || index > MaxMilestone)
                return -1;
            lock (_lock)
            {
                return _milestoneMilliseconds[index];
            }
        }

        /// <summary>
        /// Position equals milestone number, with "none" at 0; the eleven names cover 0 to
        /// MaxMilestone.
        /// </summary>
        static readonly string[] _names =
        {
            "none",
            "app-create",
            "app-init",
            "credentials",
            "credentials-done",
            "app-ready",
            "activity",
            "focused",
            "main-page",
            "startup-tasks",
            "main-menu"
        };

        public static string Name(GHStartupMilestone milestone)
        {
            int index = (int)milestone;
            return index >= 0 && index < _names.Length ? _names[index] : "unknown";
        }

        /// <summary>
        /// Reached milestones sorted by time, each with its process age in seconds.
        /// </summary>
        public string FormatTimings()
        {
            // Copies the times under the lock, then sorts and formats without holding it.
            var timings = new long[MaxMilestone + 1];
            lock (_lock)
            {
                Array.Copy(_milestoneMilliseconds, timings, timings.Length);
            }

            var order = new List<int>();
            for (int i = 1; i <= MaxMilestone; i++)
            {
                if (timings[i] >= 0)
                    order.Add(i);
            }

            // Sorted by time, with equal times ordered by milestone number; app-create at 1234 ms
            // prints as "app-create 1.23 s".
            order.Sort((a, b) => timings[a] != timings[b] ? timings[a].CompareTo(timings[b]) : a.CompareTo(b));

            var sb = new StringBuilder();
            foreach (int index in order)
            {
                if (sb.Length > 0)
                    sb.Append(", ");
                sb.Append(_names[index]).Append(' ').Append((timings[index] / 1000.0).ToString("0.00", CultureInfo.InvariantCulture)).Append(" s");
            }
            return sb.ToString();
        }
    }
}
