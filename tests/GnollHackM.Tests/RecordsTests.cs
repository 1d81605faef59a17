using System.Net;
using GnollHackX;
using GnollHackX.Performance;
using SkiaSharp;
using Xunit;

namespace GnollHackM.Tests
{
    public class BonesFilesTests
    {
        [Fact]
        public void BonesNamesAreCheckedAndPathsStayInsideTheFolder()
        {
            // Both accepted names and the rejected list show the rule: no path separators, no
            // parent-folder steps, no trailing newline, and null or empty is refused rather than
            // thrown on.
            Assert.True(GHBonesFiles.IsValidBonesFileName("bon-3D0.7"));
            Assert.True(GHBonesFiles.IsValidBonesFileName("bon1-2QAbc.12"));
            foreach (string bad in new[] { null, "", "bon-3D0.05", "bon-3D0.7\n", "x/bon-3D0.7", "../bon-3D0.7", "bon-3D0.7/..", "/bon-3D0.7" })
                Assert.False(GHBonesFiles.IsValidBonesFileName(bad));

            string root = Path.GetTempPath();
            // The "a/.." step must be resolved before the name is joined, so the expected path is
            // built from the fully normalized folder.
            string folder = Path.Combine(root, "a", "..", "bones");
            Assert.Equal(Path.Combine(Path.GetFullPath(Path.Combine(root, "bones")), "bon-3D0.7"), GHBonesFiles.GetSavePathInside(folder, "bon-3D0.7"));
            // An empty folder yields null instead of a path relative to the working directory.
            Assert.Null(GHBonesFiles.GetSavePathInside("", "bon-3D0.7"));
        }

        [Fact]
        public async Task WriteNewFileNeverReplacesAnExistingFile()
        {
            // A fresh folder per run, so a file left by an earlier failed run cannot make the
            // first write fail.
            string folder = Path.Combine(Path.GetTempPath(), "bones-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                string path = GHBonesFiles.GetSavePathInside(folder, "bon-3D0.7");
                await GHBonesFiles.WriteNewFileAsync(path, new byte[] { 1, 2, 3 });
                // The second write must fail with IOException and leave the first bytes untouched.
                await Assert.ThrowsAsync<IOException>(() => GHBonesFiles.WriteNewFileAsync(path, new byte[] { 9 }));
                Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(path));
                Assert.Single(Directory.GetFiles(folder)); // the temporary file is gone
            }
            finally
            {
                // Recursive delete runs even when an assertion fails, so temp folders do not pile
                // up.
                Directory.Delete(folder, true);
            }
        }
    }

    public class DiagnosticsSchedulerTests : IDisposable
    {
        /// <summary>
        /// The scheduler is static and shared by every test, so its hooks are saved here and put
        /// back in Dispose.
        /// </summary>
        private readonly Action<Action> _runInBackground = GHDiagnosticsScheduler.RunInBackground;
        private readonly Func<long> _utcNow = GHDiagnosticsScheduler.UtcNow;
        private readonly List<GHDiagnosticsJob> _jobs = new List<GHDiagnosticsJob>();
        private readonly List<string> _runs = new List<string>();
        private bool _inGame = true, _replay;
        /// <summary>
        /// A hand-driven clock starting at 1000 s; tests move it forward explicitly instead of
        /// waiting.
        /// </summary>
        private long _now = 1000 * TimeSpan.TicksPerSecond;

        public DiagnosticsSchedulerTests()
        {
            // Background work runs inline, so _runs is complete by the time each assertion reads
            // it.
            GHDiagnosticsScheduler.RunInBackground = action => action();
            GHDiagnosticsScheduler.UtcNow = () => _now;
            GHDiagnosticsScheduler.Configure(() => _inGame, () => _replay, null, null, null);
        }

        public void Dispose()
        {
            foreach (GHDiagnosticsJob job in _jobs)
                GHDiagnosticsScheduler.Unregister(job);
            GHDiagnosticsScheduler.Configure(null, null, null, null, null);
            GHDiagnosticsScheduler.RunInBackground = _runInBackground;
            GHDiagnosticsScheduler.UtcNow = _utcNow;
        }

        private GHDiagnosticsJob Add(string name, GHDiagnosticsCost cost, bool everyHeavySpot, Action<GHDiagnosticsSpot, bool> extra = null)
        {
            // The 30 is the wait, in seconds, after which a requested job counts as overdue; the
            // light-spot test steps 29 s and then 1 s across it.
            GHDiagnosticsJob job = new GHDiagnosticsJob(name, cost, 30, everyHeavySpot, (spot, wasDue) =>
            {
                _runs.Add(name + "@" + spot.Name + (wasDue ? " due" : ""));
                extra?.Invoke(spot, wasDue);
            });
            GHDiagnosticsScheduler.Register(job);
            // Registering twice is deliberate: the expected run lists hold each run once, so a
            // duplicate registration must not double the runs.
            GHDiagnosticsScheduler.Register(job);
            _jobs.Add(job);
            return job;
        }

        [Fact]
        public void HeavySpotRunsRequestedJobsOnceAndEveryHeavySpotJobsAlways()
        {
            GHDiagnosticsJob sweep = Add("sweep", GHDiagnosticsCost.Heavy, false);
            Add("always", GHDiagnosticsCost.Heavy, true);
            sweep.Request();
            GHDiagnosticsScheduler.RaiseHeavySpot("level");
            GHDiagnosticsScheduler.RaiseHeavySpot("save");
            // The requested job runs only at the first heavy spot after its request and is marked
            // due. The every-spot job runs at both spots without the due mark, since it was never
            // requested.
            Assert.Equal(new[] { "sweep@level due", "always@level", "always@save" }, _runs);

            // With no game in progress, the request does not wait for a spot and runs at once
            // under the spot name "timer".
            _inGame = false; // outside a game a request runs at once
            sweep.Request();
            Assert.Equal("sweep@timer due", _runs[^1]);
        }

        [Fact]
        public void LightSpotRunsFreeJobsWhenDueAndOthersOnlyWhenOverdue()
        {
            GHDiagnosticsJob free = Add("free", GHDiagnosticsCost.None, false);
            GHDiagnosticsJob heavy = Add("heavy", GHDiagnosticsCost.Heavy, false);
            free.Request();
            heavy.Request();
            // During replay a light spot runs nothing, not even the free job.
            _replay = true;
            GHDiagnosticsScheduler.RaiseLightSpot("turn");
            Assert.Empty(_runs);

            _replay = false;
            _now += 29 * TimeSpan.TicksPerSecond;
            // The first request was at 1000 s and this one at 1029 s. The job still runs at 1030
            // s, so the wait counts from the first request.
            heavy.Request(); // a repeated request does not restart the wait
            GHDiagnosticsScheduler.RaiseLightSpot("turn");
            // A job of cost None runs at any light spot once requested; the heavy one waits until
            // 30 s have passed.
            Assert.Equal(new[] { "free@turn due" }, _runs);
            _now += TimeSpan.TicksPerSecond;
            GHDiagnosticsScheduler.RaiseLightSpot("move");
            Assert.Equal(new[] { "free@turn due", "heavy@move due" }, _runs);
        }

        [Fact]
        public void AJobDoesNotRunTwiceAtOnceAndKeepsTheRequestThatMetIt()
        {
            GHDiagnosticsJob job = null;
            int depth = 0;
            job = Add("sweep", GHDiagnosticsCost.Heavy, false, (spot, wasDue) =>
            {
                // depth limits the nesting to the first call, so the inner spot cannot recurse
                // forever.
                if (depth++ == 0)
                {
                    job.Request(); // queued while in flight
                    // This nested heavy spot must not start the job again while it is running; the
                    // expected list shows a single run at "level".
                    GHDiagnosticsScheduler.RaiseHeavySpot("nested");
                }
            });
            job.Request();
            GHDiagnosticsScheduler.RaiseHeavySpot("level");
            Assert.Equal(new[] { "sweep@level due" }, _runs);
            // The request made during the run survives and is served at the next heavy spot.
            GHDiagnosticsScheduler.RaiseHeavySpot("save");
            Assert.Equal(new[] { "sweep@level due", "sweep@save due" }, _runs);
        }
    }

    public class ExitStateAndStartupTests
    {
        [Fact]
        public void ExitStateLineParsesBackWithUnknownValuesKept()
        {
            GHExitStateSummary summary = new GHExitStateSummary { UnixSeconds = 1700000000, GameState = 1, SecondsInGame = 42, PssMB = 5, NativeHeapMB = 7, ManagedHeapMB = 64 };
            string line = summary.Format();
            // Unset values are -1. Inside a grouped section such as p= they are written as -1 in
            // place, and ungrouped ones are left out.
            Assert.Equal("gs1 u=1700000000 g=1 t=42 p=5/-1/7 h=64", line);
            // An unknown key such as z=9 is skipped when parsing, but a different leading tag such
            // as gs2 makes the whole line fail.
            Assert.True(GHExitStateSummary.TryParse(line + " z=9", out GHExitStateSummary parsed));
            Assert.True(parsed.ContentEquals(summary));
            Assert.Equal(-1, parsed.GraphicsMB);
            Assert.Equal(-1, parsed.RssMB);
            Assert.False(GHExitStateSummary.TryParse("gs2 u=1", out _));
        }

        [Fact]
        public void ExitStateLineStaysWithin128BytesDroppingLaterSections()
        {
            GHExitStateSummary summary = new GHExitStateSummary
            {
                UnixSeconds = long.MaxValue, GameState = 1, SecondsInGame = long.MaxValue, SecondsSinceLoaded = long.MaxValue,
                ProcessAgeSeconds = long.MaxValue, StartupMilestone = 10, StartupMilestoneAgeSeconds = long.MaxValue, StartupMilestoneMask = 2046,
                RssMB = 100, SwapMB = 1, ManagedHeapMB = 2,
            };
            string line = summary.Format();
            Assert.True(System.Text.Encoding.UTF8.GetByteCount(line) <= GHExitStateSummary.MaxBytes);
            Assert.True(GHExitStateSummary.TryParse(line, out GHExitStateSummary parsed));
            // 123 characters plus the 6 of " r=100" gives 129, over the 128-byte limit. " s=1"
            // alone would give 127, yet it is dropped as well.
            Assert.Equal(123, line.Length);
            Assert.Equal(2046, parsed.StartupMilestoneMask);
            // " r=100" does not fit: it is dropped, not cut short, and so are the later sections,
            // although " s=1" alone would fit.
            Assert.Equal(-1, parsed.RssMB);
            Assert.Equal(-1, parsed.SwapMB);
            Assert.Equal(-1, parsed.ManagedHeapMB);
        }

        [Fact]
        public void StartupTimelineFeedsTheExitStateMilestones()
        {
            long clock = 5000;
            // The clock is in milliseconds. SetProcessAgeNow(2000) at clock 5000 makes the timings
            // process ages: 2000, then +1500 = 3500, then +500 = 4000 ms, printed as 2.00, 3.50
            // and 4.00 s.
            GHStartupTimeline timeline = new GHStartupTimeline(() => clock);
            List<GHStartupMilestone> reached = new List<GHStartupMilestone>();
            timeline.MilestoneReached += reached.Add;
            timeline.SetProcessAgeNow(2000);
            timeline.Mark(GHStartupMilestone.AppCreate);
            clock += 1500;
            timeline.Mark(GHStartupMilestone.AppInit);
            clock += 500;
            timeline.Mark(GHStartupMilestone.MainPage);
            timeline.Mark(GHStartupMilestone.AppCreate); // a second mark keeps the first time
            Assert.Equal(new[] { GHStartupMilestone.AppCreate, GHStartupMilestone.AppInit, GHStartupMilestone.MainPage }, reached);
            Assert.Equal("app-create 2.00 s, app-init 3.50 s, main-page 4.00 s", timeline.FormatTimings());

            timeline.GetState(out long age, out GHStartupMilestone last, out long lastMs, out int mask);
            // age is 4000 ms, so the process is 4 s old. The last milestone was also at 4000 ms,
            // so it is 0 s before the snapshot.
            GHExitStateSummary summary = new GHExitStateSummary { ProcessAgeSeconds = age / 1000, StartupMilestone = (int)last, StartupMilestoneAgeSeconds = (age - lastMs) / 1000, StartupMilestoneMask = mask };
            Assert.True(GHExitStateSummary.TryParse(summary.Format(), out GHExitStateSummary parsed));
            Assert.Equal("process 4 s; startup at main-page 0 s before snapshot, not reached: credentials, credentials-done, app-ready, activity, focused, startup-tasks, main-menu", parsed.Describe(0));

            timeline.Mark(GHStartupMilestone.MainMenu);
            // Reaching MainMenu alone is enough for "done", even though earlier milestones were
            // never marked.
            Assert.Equal("done", new GHExitStateSummary { StartupMilestoneMask = timeline.ReachedMask }.StartupTagValue());
        }
    }

    public class SaveFileAndFrameMarkerTests
    {
        [Fact]
        public void ServerAnswersMapToTheirRejections()
        {
            Assert.True(GHSaveFileTrackingResults.IsRejection(HttpStatusCode.Forbidden));
            Assert.True(GHSaveFileTrackingResults.IsRejection(HttpStatusCode.UnprocessableEntity));
            Assert.False(GHSaveFileTrackingResults.IsRejection(HttpStatusCode.Locked));
            Assert.False(GHSaveFileTrackingResults.NeedsCredentialCheck(HttpStatusCode.UnprocessableEntity));

            HttpStatusCode forbidden = HttpStatusCode.Forbidden;
            Assert.Equal(SaveFileTrackingRejection.SaveFileNotAccepted, GHSaveFileTrackingResults.Decide(forbidden, true, false, 0, false));
            Assert.Equal(SaveFileTrackingRejection.SaveFileNotAccepted, GHSaveFileTrackingResults.Decide(forbidden, false, true, HttpStatusCode.Locked, false));
            Assert.Equal(SaveFileTrackingRejection.CredentialsRefused, GHSaveFileTrackingResults.Decide(forbidden, false, true, forbidden, true));
            Assert.Equal(SaveFileTrackingRejection.CheckFailed, GHSaveFileTrackingResults.Decide(forbidden, false, false, 0, false));
            Assert.Equal(SaveFileTrackingRejection.SaveFileNotAcceptedSilently, GHSaveFileTrackingResults.Decide(HttpStatusCode.UnprocessableEntity, false, false, 0, true));
        }

        private static string CodeRow(SKBitmap bitmap, long frameId, long counter = 0)
        {
            using (SKCanvas canvas = new SKCanvas(bitmap))
            {
                canvas.Clear(SKColors.Gray);
                GHFrameMarker.Draw(canvas, bitmap.Width, bitmap.Height, frameId, counter, 60, 1f);
            }
            char[] cells = new char[10];
            for (int i = 0; i < cells.Length; i++)
                cells[i] = bitmap.GetPixel(15 + 10 * i, 20) == SKColors.White ? '1' : '0';
            return new string(cells);
        }

        [Fact]
        public void FrameMarkerDrawsSweepAndCodeRowOnARasterCanvas()
        {
            using (SKBitmap bitmap = new SKBitmap(1000, 40))
            {
                Assert.Equal("1000001111", CodeRow(bitmap, 5, -90)); // -90 sweeps like 30 of 120
                // 30 of 120 is a quarter of the 1000-pixel width, so the sweep's edge lies near x
                // = 250: white at 252, black at 240.
                Assert.Equal(SKColors.White, bitmap.GetPixel(252, 5));
                Assert.Equal(SKColors.Black, bitmap.GetPixel(240, 5));
                // The marker paints only part of the bitmap; the lower-left corner keeps the
                // cleared gray.
                Assert.Equal(SKColors.Gray, bitmap.GetPixel(5, 30));
            }
        }

        [Fact]
        public void FrameCodeChangesOneCellPerFrameAndWrapsAt256()
        {
            using (SKBitmap bitmap = new SKBitmap(200, 40))
            {
                // Starting at 255 puts the step from 255 to 256 inside the loop, so the wrap is
                // held to the one-cell rule too.
                string previous = CodeRow(bitmap, 255);
                for (long frame = 256; frame < 512; frame++)
                {
                    string code = CodeRow(bitmap, frame);
                    Assert.Single(code.Where((c, i) => c != previous[i]));
                    previous = code;
                }
                // Only frame numbers modulo 256 show, so frames 256 and 0 draw the same code.
                Assert.Equal(CodeRow(bitmap, 0), CodeRow(bitmap, 256));
            }
        }
    }
}
