/*
 * Runs the record and diagnostics helpers in turn and prints each result, with one startup
 * timeline marked between the steps. Bones files go to a fresh temporary folder that the finally
 * block removes even when a write throws. A heavy diagnostics job is registered, requested and set
 * off by one heavy spot, and the example blocks until its callback signals or five seconds pass.
 * The timeline's state then fills an exit-state line that is parsed back, save-file status codes
 * are sorted, and a painted frame marker is read back from its pixels.
 */
using System.Net;
using GnollHackX;
using GnollHackX.Performance;
using SkiaSharp;

namespace GnollHackExample
{
    /// <summary>
    /// Bones files, the diagnostics scheduler, the exit-state line, the startup timeline, the
    /// save-file answers and the frame marker, called as the game and its server client would.
    /// </summary>
    public static class RecordsExample
    {
        public static void Run()
        {
            Console.WriteLine("== Records and diagnostics ==");
            // The one timeline takes every mark below, so the printed timings also span the bones
            // and diagnostics steps.
            GHStartupTimeline timeline = GHStartupTimeline.Current;
            // The start is not in this process, so the example marks the milestones it passes.
            timeline.Mark(GHStartupMilestone.AppCreate);

            // Bones files: names are checked, paths stay in their folder, an existing file is kept.
            foreach (string name in new[] { "bon-3D0.7", "../bon-3D0.7" })
                Console.WriteLine("bones name " + GHBonesFiles.FormatForLog(name) + ": " + (GHBonesFiles.IsValidBonesFileName(name) ? "valid" : "rejected"));
            // A GUID in the name keeps runs apart, so the first write never meets a file left by
            // an earlier run.
            string folder = Path.Combine(Path.GetTempPath(), "gnollhack-bones-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                string path = GHBonesFiles.GetSavePathInside(folder, "bon-3D0.7");
                GHBonesFiles.WriteNewFileAsync(path, new byte[] { 1, 2, 3 }).GetAwaiter().GetResult();
                Console.WriteLine("bones written: " + Path.GetFileName(path) + ", " + new FileInfo(path).Length + " bytes");
                try
                {
                    // A second write to the same path is expected to throw IOException; the catch
                    // then shows that the first three bytes are still there and no second file was
                    // made.
                    GHBonesFiles.WriteNewFileAsync(path, new byte[] { 9 }).GetAwaiter().GetResult();
                }
                catch (IOException)
                {
                    Console.WriteLine("second write refused; kept " + new FileInfo(path).Length + " bytes, files in folder: " + Directory.GetFiles(folder).Length);
                }
            }
            finally
            {
                Directory.Delete(folder, true);
            }
            timeline.Mark(GHStartupMilestone.AppInit);

            // Diagnostics: a request during a game waits for the next heavy spot.
            using (ManualResetEventSlim ran = new ManualResetEventSlim())
            {
                // Configure comes before Register and Request; the last delegate prints any error
                // message the scheduler reports.
                GHDiagnosticsScheduler.Configure(() => true, () => false, null, null, message => Console.WriteLine("diagnostics error: " + message));
                GHDiagnosticsJob job = new GHDiagnosticsJob("leak-sweep", GHDiagnosticsCost.Heavy, 30, false, (spot, wasDue) =>
                {
                    Console.WriteLine("job leak-sweep ran at " + spot.Name + " (heavy " + spot.IsHeavy + ", due " + wasDue + ")");
                    ran.Set();
                });
                GHDiagnosticsScheduler.Register(job);
                job.Request();
                GHDiagnosticsScheduler.RaiseHeavySpot("level-change");
                // The event lets this thread wait up to 5000 ms for the callback, whichever thread
                // runs it; on a timeout the example goes on and still unregisters the job.
                if (!ran.Wait(5000))
                    Console.WriteLine("job leak-sweep did not run");
                GHDiagnosticsScheduler.Unregister(job);
            }
            timeline.Mark(GHStartupMilestone.AppReady);
            timeline.Mark(GHStartupMilestone.MainPage);
            timeline.Mark(GHStartupMilestone.MainMenu);
            Console.WriteLine("startup timings: " + timeline.FormatTimings());

            // Exit state: the last recorded state as a gs1 line, parsed back as the next start would.
            timeline.GetState(out long ageMs, out GHStartupMilestone last, out long lastMs, out int mask);
            // Integer division truncates to whole units: with ageMs 2500 and lastMs 1200, the
            // process age is 2 s and the milestone age 1 s. A working set of 157,286,400 bytes
            // gives 150 MB.
            GHExitStateSummary summary = new GHExitStateSummary
            {
                UnixSeconds = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                GameState = 0,
                ProcessAgeSeconds = ageMs / 1000,
                StartupMilestone = (int)last,
                StartupMilestoneAgeSeconds = (ageMs - lastMs) / 1000,
                StartupMilestoneMask = mask,
                RssMB = Environment.WorkingSet / (1024 * 1024),
                ManagedHeapMB = GC.GetTotalMemory(false) / (1024 * 1024),
            };
            string line = summary.Format();
            Console.WriteLine("exit state: " + line + " (" + line.Length + " bytes)");
            // Parsing starts from the formatted line alone, as a later start would, and
            // ContentEquals compares the parsed copy with the summary it came from.
            if (GHExitStateSummary.TryParse(line, out GHExitStateSummary parsed))
                Console.WriteLine("parsed back: " + parsed.Describe(summary.UnixSeconds) + "; equal " + parsed.ContentEquals(summary));

            // Save-file answers: 403 depends on the credentials check, 422 is a refusal, 423 is none.
            var answers = new (HttpStatusCode Status, bool CheckSucceeded, HttpStatusCode? Check)[]
            {
                (HttpStatusCode.Forbidden, true, null), (HttpStatusCode.Forbidden, false, HttpStatusCode.Forbidden),
                (HttpStatusCode.Forbidden, false, HttpStatusCode.Locked), (HttpStatusCode.UnprocessableEntity, false, null),
                (HttpStatusCode.Locked, false, null),
            };
            foreach (var answer in answers)
            {
                // Only statuses that need a credential check get a note: the check's own status
                // code when there is one, else whether the check succeeded.
                string check = GHSaveFileTrackingResults.NeedsCredentialCheck(answer.Status) ? " (check " + (answer.Check.HasValue ? ((int)answer.Check.Value).ToString() : answer.CheckSucceeded ? "ok" : "failed") + ")" : "";
                // Decide runs only for rejections; a missing check code is passed as 0, next to
                // false for whether one was given.
                Console.WriteLine("answer " + (int)answer.Status + check + ": " + (GHSaveFileTrackingResults.IsRejection(answer.Status)
                    ? GHSaveFileTrackingResults.Decide(answer.Status, answer.CheckSucceeded, answer.Check.HasValue, answer.Check ?? 0, false).ToString()
                    : "not a rejection"));
            }

            // Frame marker on a raster canvas: read the code row back from the pixels.
            using (SKBitmap bitmap = new SKBitmap(200, 40))
            using (SKCanvas canvas = new SKCanvas(bitmap))
            {
                canvas.Clear(SKColors.Gray);
                GHFrameMarker.Draw(canvas, bitmap.Width, bitmap.Height, 5, 30, 60, 1f);
                // Ten cells are sampled along y 20, at x 15, 25 and on to 105; a white pixel reads
                // as 1 and anything else as 0.
                char[] cells = new char[10];
                for (int i = 0; i < cells.Length; i++)
                    cells[i] = bitmap.GetPixel(15 + 10 * i, 20) == SKColors.White ? '1' : '0';
                // The sweep position is the first white pixel from the left on row 5; if none is
                // white, the loop stops at the bitmap width, 200.
                int sweep = 0;
                while (sweep < bitmap.Width && bitmap.GetPixel(sweep, 5) != SKColors.White)
                    sweep++;
                Console.WriteLine("frame marker for frame 5: code row " + new string(cells) + ", sweep square at x " + sweep);
            }
        }
    }
}
