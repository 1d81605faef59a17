/*
 * Starts the built program as a dotnet child process against a fresh or shared XDG data folder and
 * checks it from outside. It checks that a window appears, that SIGTERM ends the program with code
 * 0, that a second start on the same folder exits with "already running", that keys and pointer
 * moves show in its stderr logs, and that an AppImage start writes its menu entry. Windows are
 * found and driven with xdotool, polled every 200 ms. Stderr is read to its end only after
 * Terminate has seen the program exit.
 */
using System.Diagnostics;
using Xunit;

namespace GnollHackM.Tests
{
    /// <summary>
    /// Starts the built program as a process, with its own data folder, on the display that the
    /// test command provides (xvfb-run).
    /// </summary>
    public class StartTests
    {
        private static readonly string Program = Path.Combine(AppContext.BaseDirectory, "GnollHackM.dll");

        private static Process Start(string dataHome, bool display, params string[] args) => Start(dataHome, display, new Dictionary<string, string>(), args);

        /// <summary>
        /// The given environment is applied first and XDG_DATA_HOME after it, so a test's own
        /// variables cannot move the data folder away from dataHome. With display false, DISPLAY is
        /// removed, so the program gets no X display.
        /// </summary>
        private static Process Start(string dataHome, bool display, Dictionary<string, string> environment, params string[] args)
        {
            // Both streams are redirected so that tests can read the program's messages and logs
            // from StandardError.
            ProcessStartInfo info = new ProcessStartInfo("dotnet") { RedirectStandardError = true, RedirectStandardOutput = true };
            info.ArgumentList.Add(Program);
            foreach (string arg in args)
                info.ArgumentList.Add(arg);
            foreach (KeyValuePair<string, string> variable in environment)
                info.Environment[variable.Key] = variable.Value;
            info.Environment["XDG_DATA_HOME"] = dataHome;
            if (!display)
                info.Environment.Remove("DISPLAY");
            return Process.Start(info);
        }

        private static string NewDataHome() => Directory.CreateTempSubdirectory("gnh-start-").FullName;

        private static bool WindowShown(Process process) => FindWindow(process, "GnollHack", 100) != null;

        /// <summary>The id of the process's first window whose name holds the text, or null.</summary>
        private static string FindWindow(Process process, string name, int tries)
        {
            // Polls up to tries times, 200 ms apart, so 100 tries wait about 20 s for a window and
            // 10 tries about 2 s. The --all option makes xdotool require both the process id and
            // the name to match.
            for (int i = 0; i < tries; i++)
            {
                Process search = Process.Start(new ProcessStartInfo("xdotool", "search --all --pid " + process.Id + " --name \"" + name + "\"") { RedirectStandardOutput = true });
                // xdotool prints one window id per line; only the first is returned, and empty
                // output means no match yet.
                string found = search.StandardOutput.ReadToEnd().Trim();
                search.WaitForExit();
                if (found.Length > 0)
                    return found.Split('\n')[0];
                Thread.Sleep(200);
            }
            return null;
        }

        private static void Terminate(Process process)
        {
            Process.Start("kill", "-TERM " + process.Id).WaitForExit();
            // A program still running after 20 s fails the test instead of hanging it.
            Assert.True(process.WaitForExit(20000), "the program did not end after SIGTERM");
        }

        [Fact]
        public void StartOpensTheWindowAndSigtermEndsItWithCodeZero()
        {
            using Process first = Start(NewDataHome(), true);
            Assert.True(WindowShown(first), "no GnollHack window");
            Terminate(first);
            Assert.Contains("SIGTERM received", first.StandardError.ReadToEnd());
            Assert.Equal(0, first.ExitCode);
        }

        [Fact]
        public void SecondStartSaysAlreadyRunningAndARendererChildTakesNoLock()
        {
            // Both starts share one data folder, which is what lets the second see the first as
            // running.
            string dataHome = NewDataHome();
            using Process first = Start(dataHome, true);
            Assert.True(WindowShown(first), "no GnollHack window");
            try
            {
                using Process second = Start(dataHome, false);
                // The second start has no display, so it must report the running instance and end
                // on its own with code 0, without a window.
                Assert.True(second.WaitForExit(20000));
                Assert.Contains("already running", second.StandardError.ReadToEnd());
                Assert.Equal(0, second.ExitCode);

                // A CEF child process runs the subprocess path: no lock, no window.
                using Process renderer = Start(dataHome, true, "--type=renderer");
                Assert.True(renderer.WaitForExit(20000));
                string errors = renderer.StandardError.ReadToEnd();
                Assert.Contains("GHCefSubprocess", errors);
                // With the same data folder and the first program still running, the renderer's
                // log must lack the message the second start printed.
                Assert.DoesNotContain("already running", errors);
            }
            finally
            {
                // The first program is ended even when an assertion above fails.
                Terminate(first);
            }
        }

        private static void XDoTool(string arguments)
        {
            Process.Start(new ProcessStartInfo("xdotool", arguments)).WaitForExit();
        }

        [Fact]
        public void TheWindowHandsTypedKeysToTheGameAndLogsKeysAndPointerMoves()
        {
            using Process program = Start(NewDataHome(), true, new Dictionary<string, string> { ["GNOLLHACK_KEY_LOG"] = "1", ["GNOLLHACK_POINTER_LOG"] = "1" });
            Assert.True(WindowShown(program), "no GnollHack window");
            // The window id is searched again because WindowShown only tells whether one exists.
            Process search = Process.Start(new ProcessStartInfo("xdotool", "search --pid " + program.Id + " --name GnollHack") { RedirectStandardOutput = true });
            string window = search.StandardOutput.ReadToEnd().Trim().Split('\n')[0];
            search.WaitForExit();
            Thread.Sleep(1000);
            XDoTool("windowfocus --sync " + window);
            XDoTool("type --delay 50 a1");
            // Each key must log as a handled KeyDown with its physical key, key name and
            // modifiers: Return logs as phys=Enter, Up as phys=ArrowUp, and shift and ctrl as
            // mods=Shift and mods=Control.
            XDoTool("key --delay 50 Return Escape shift+Up ctrl+x");
            // Seven moves across the window at y 300, from x 100 to 700, spaced 250 ms apart, give
            // the pointer log moves with whole-number coordinates to report.
            for (int x = 100; x <= 700; x += 100)
            {
                XDoTool("mousemove --window " + window + " " + x + " 300");
                Thread.Sleep(250);
            }
            Terminate(program);
            string log = program.StandardError.ReadToEnd();
            Assert.Contains("TextInput text=\"a\" handled=True routed=False", log);
            Assert.Contains("TextInput text=\"1\" handled=True routed=False", log);
            Assert.Matches("KeyDown phys=Enter key=Return .* mods=None .* handled=True", log);
            Assert.Matches("KeyDown phys=Escape key=Escape .* handled=True", log);
            Assert.Matches("KeyDown phys=ArrowUp key=Up .* mods=Shift .* handled=True", log);
            Assert.Matches("KeyDown phys=X key=X .* mods=Control .* handled=True", log);
            Assert.Matches(@"POINTERLOG t=\S+ Moves n=\d+ last=\d+\.0,\d+\.0 type=Mouse", log);
        }

        [Fact]
        public void AnAppImageOffersItsMenuEntryOnceAndRewritesItWhenMoved()
        {
            string dataHome = NewDataHome();
            string appImage = Path.Combine(dataHome, "GnollHack.AppImage");
            File.WriteAllText(appImage, "");
            // The entry goes under $XDG_DATA_HOME/applications, so it lands in this test's own
            // data folder.
            string entry = Path.Combine(dataHome, "applications", "gnollhack-appimage.desktop");

            using (Process first = Start(dataHome, true, new Dictionary<string, string> { ["APPIMAGE"] = appImage }))
            {
                string question = FindWindow(first, "application menu", 100);
                Assert.NotNull(question);
                // Return answers Yes, the dialog's default button, once the dialog takes keys.
                for (int i = 0; i < 50 && !File.Exists(entry); i++)
                {
                    // Tries up to 50 times, about 10 s, and stops as soon as the entry file
                    // exists.
                    XDoTool("windowfocus --sync " + question + " key Return");
                    Thread.Sleep(200);
                }
                // The trailing newline makes the TryExec line match only this exact path, not a
                // longer one that starts with it.
                Assert.Contains("TryExec=" + appImage + "\n", File.ReadAllText(entry));
                Assert.True(File.Exists(Path.Combine(dataHome, "icons", "hicolor", "512x512", "apps", "gnollhack-appimage.png")));
                Terminate(first);
            }

            // Asked once: the next start of the moved AppImage does not ask, and writes the entry again.
            string moved = Path.Combine(dataHome, "Games", "GnollHack.AppImage");
            Directory.CreateDirectory(Path.GetDirectoryName(moved));
            File.Move(appImage, moved);
            using (Process second = Start(dataHome, true, new Dictionary<string, string> { ["APPIMAGE"] = moved }))
            {
                Assert.True(WindowShown(second), "no GnollHack window");
                for (int i = 0; i < 50 && !File.ReadAllText(entry).Contains("TryExec=" + moved + "\n"); i++)
                    Thread.Sleep(200);
                Assert.Contains("TryExec=" + moved + "\n", File.ReadAllText(entry));
                // Only 10 tries, about 2 s, since here the question window should never appear.
                Assert.Null(FindWindow(second, "application menu", 10));
                Terminate(second);
            }
        }
    }
}
