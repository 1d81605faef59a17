/*
 * Drives the in-game file dialog end to end on a MAUI page rendered through the program's
 * handlers. Each test clicks the dialog's buttons or feeds it gamepad presses, then awaits the
 * task that GHFileDialogHost returned. Before each test, GHFilePlaces.Current is swapped for macOS
 * places over a new temporary home with no environment and no volumes, and the page is built on
 * the UI thread through GamepadTestUi.Run. Dispose closes any dialog left open, restores the
 * places and removes the home. Every read of the dialog goes through Ui on the UI thread, and
 * WaitFor polls such a read for about five seconds.
 */
using System.Reflection;
using GnollHackX;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Hosting;
using Microsoft.Maui.Platform;
using Xunit;
using Kind = GnollHackX.GHGamepadButtonEventKind;
using Pad = GnollHackX.GHGamepadButton;

namespace GnollHackM.Tests
{
    /// <summary>
    /// The in-game file dialog through GHFileDialogHost on a main page shown with the program's
    /// handlers, with the macOS places over a home folder made for each test.
    /// </summary>
    [Collection("GHGamepadService")]
    public sealed class FileDialogTests : IDisposable
    {
        /// <summary>
        /// The places in use before the test, put back in Dispose.
        /// </summary>
        private readonly GHFilePlaces _platformPlaces = GHFilePlaces.Current;
        private readonly string _home = Directory.CreateTempSubdirectory("gnh-dialog-").FullName;
        private Grid _root;
        /// <summary>
        /// Source of the press ids; each Press takes a new id, so it stays apart from the previous
        /// press.
        /// </summary>
        private int _pressId;

        /// <summary>
        /// A page whose content Grid serves as the message popup root; the tests read that Grid's
        /// children to see what is stacked on the game content.
        /// </summary>
        private sealed class PopupPage : ContentPage, IMessagePopupPage
        {
            public Grid MessagePopupRoot => (Grid)Content;
        }

        public FileDialogTests()
        {
            // No environment variables, real folder checks and listings under the temp home, and
            // no mounted volumes.
            GHFilePlaces.Current = new GHMacFilePlaces(name => null, _home, Directory.Exists, GHFilePlaces.ListDirectoriesOrEmpty, () => new string[0]);
            GamepadTestUi.Run(() =>
            {
                // Style resources are added to a fresh MAUI Application before the page is
                // created.
                AvaloniaApp.AddStyleResources(new Microsoft.Maui.Controls.Application());
                _root = new Grid { Children = { new Label { Text = "game" } } };
                PopupPage page = new PopupPage { Content = _root };
                GHAvaloniaWindowHooks.Attach(new Avalonia.Controls.Window(), new Microsoft.Maui.Controls.Window(page));
                // ToPlatform builds the platform view with the built app's services, so the page
                // is rendered through the program's handlers.
                page.ToPlatform(new MauiContext(ProgramMauiApp.Built.Services));
            });
        }

        public void Dispose()
        {
            // A failed test must not leave its dialog open in front of the next one in the queue.
            for (int i = 0; i < 5 && GHFileDialogHost.IsOpen; i++)
            {
                // Up to five SendBack rounds, 50 ms apart, stop as soon as no dialog is open.
                GamepadTestUi.Run(GHFileDialogHost.SendBack);
                Thread.Sleep(50);
            }
            GHFilePlaces.Current = _platformPlaces;
            Directory.Delete(_home, true);
        }

        private string MakeFile(string relativePath, int minutesAgo, string text = "x")
        {
            return TestFiles.MakeFile(_home, relativePath, minutesAgo, text);
        }

        /// <summary>
        /// Runs read on the UI thread and hands its value back to the test thread.
        /// </summary>
        private static T Ui<T>(Func<T> read)
        {
            T value = default;
            GamepadTestUi.Run(() => value = read());
            return value;
        }

        private static void WaitFor(Func<bool> condition, string what)
        {
            // Up to 500 checks 10 ms apart, about five seconds, then a final check fails the test
            // with the given message.
            for (int i = 0; i < 500 && !Ui(condition); i++)
                Thread.Sleep(10);
            Assert.True(Ui(condition), what);
        }

        private static FileDialogView Dialog() => GHFileDialogHost.ActiveView as FileDialogView;

        /// <summary>
        /// Buttons in visual-tree order that pass GHGamepadPageNavigator.IsViewAvailable.
        /// </summary>
        private static List<Button> Buttons() => Dialog().GetVisualTreeDescendants().OfType<Button>().Where(GHGamepadPageNavigator.IsViewAvailable).ToList();

        /// <summary>
        /// Rows are matched by text prefix: a place button starts with its name, a folder row with
        /// its name and a slash, and a file row with its file name.
        /// </summary>
        private static bool Shows(string prefix) => Dialog() != null && Buttons().Any(b => b.Text.StartsWith(prefix, StringComparison.Ordinal));

        private static void Click(string prefix)
        {
            WaitFor(() => Shows(prefix), "no button " + prefix);
            // The click is sent on the UI thread only after WaitFor has seen the button.
            GamepadTestUi.Run(() => Buttons().First(b => b.Text.StartsWith(prefix, StringComparison.Ordinal)).SendClicked());
        }

        private void Press(Pad button)
        {
            int id = ++_pressId;
            GamepadTestUi.Run(() =>
            {
                // A whole press is Pressed, Released and ShortPressed, all with one id, handed
                // straight to the dialog.
                foreach (Kind kind in new[] { Kind.Pressed, Kind.Released, Kind.ShortPressed })
                    Dialog().HandleGamepadButton(new GHGamepadButtonEvent { Button = button, Kind = kind, PressId = id });
            });
        }

        /// <summary>
        /// Fails if the task has not ended within 5 seconds.
        /// </summary>
        private static void Ended(Task task) => Assert.True(task.Wait(5000), "the task did not end");

        private static T Finish<T>(Task<T> task)
        {
            Ended(task);
            return task.Result;
        }

        [Fact]
        public void GamepadOpensAFolderGoesBackUpAndPicksOneFile()
        {
            string picked = MakeFile("Documents/GnollHack/new.png", 1);
            MakeFile("Documents/GnollHack/old/deep.png", 5);
            MakeFile("Documents/GnollHack/readme.txt", 2);
            MakeFile("Pictures/a.png", 1);
            // Single selection of at most 1 file, .png only, so readme.txt is never listed.
            Task<IList<string>> pick = Ui(() => GHFileDialogHost.PickFilesAsync("Open", "Choose", false, 1, new[] { "PNG" }, true));

            WaitFor(() => Shows(GHFilePlaces.ExportsName), "no places");
            // The first place, Exports, is the one that lists Documents/GnollHack; Pictures and
            // Documents follow it.
            Assert.Equal(new[] { GHFilePlaces.ExportsName, GHFilePlaces.PicturesName, GHFilePlaces.DocumentsName },
                Ui(() => Buttons().Select(b => b.Text.Split('\n')[0]).Take(3).ToArray()));
            // The dialog is the last child of the root Grid, on top of the game label.
            Assert.Same(Dialog(), Ui(() => _root.Children.Last()));
            Assert.NotNull(Ui(() => Dialog().Handler?.PlatformView));
            // A opens the focused row, here the first place.
            Press(Pad.A);
            WaitFor(() => Shows("old/"), "the place was not opened");
            // The folder row comes before the file, and readme.txt does not match the extension
            // filter.
            Assert.Equal(new[] { "old/", "new.png" }, Ui(() => Buttons().Take(2).Select(b => b.Text.Split(' ')[0]).ToArray()));
            Assert.DoesNotContain(Ui(() => Buttons()), b => b.Text.StartsWith("readme", StringComparison.Ordinal));
            Press(Pad.A);
            WaitFor(() => Shows("deep.png"), "the folder was not opened");
            Press(Pad.B);
            WaitFor(() => Shows("old/"), "B did not go up");
            Press(Pad.B);
            WaitFor(() => Shows(GHFilePlaces.PicturesName), "B did not return to the places");
            Press(Pad.A);
            WaitFor(() => Shows("new.png"), "the place was not opened again");
            // DPadDown moves from old/ to new.png, and A then picks it, which ends the task.
            Press(Pad.DPadDown);
            Press(Pad.A);

            Assert.Equal(new[] { picked }, Finish(pick));
            // Only the game label remains once the dialog has closed.
            Assert.Equal(1, Ui(() => _root.Children.Count));
        }

        [Fact]
        public void MarksSeveralFilesUpToTheLimitAndConfirms()
        {
            string a = MakeFile("Pictures/a.png", 3);
            string b = MakeFile("Pictures/b.png", 2);
            MakeFile("Pictures/c.png", 1);
            // Multiple selection with a limit of 2 files and no extension filter.
            Task<IList<string>> pick = Ui(() => GHFileDialogHost.PickFilesAsync("Attach", "Attach", true, 2, null, false));

            Click(GHFilePlaces.PicturesName);
            Click("a.png");
            Click("b.png");
            // A third mark over the limit is refused with a notice, so only a.png and b.png carry
            // [x].
            Click("c.png");
            WaitFor(() => Dialog().GetVisualTreeDescendants().OfType<Label>().Any(l => l.Text == "You can select up to 2 files."), "no limit notice");
            Assert.Equal(2, Ui(() => Buttons().Count(button => button.Text.StartsWith("[x]", StringComparison.Ordinal))));
            Click("Attach");

            // Confirming returns the two marked paths, a before b.
            Assert.Equal(new[] { a, b }, Finish(pick));
        }

        [Fact]
        public void SaveCopyKeepsTheExistingFileAndEndsAfterTheStatus()
        {
            string existing = MakeFile("Documents/GnollHack/dump.txt", 1, "old");
            string source = MakeFile("game/dump.txt", 1, "new");
            Task save = Ui(() => GHFileDialogHost.SaveCopyAsync("Save", source, null));

            // Choosing the save place and OK copies without replacing: the existing dump.txt keeps
            // its text, and the copy takes dump (2).txt.
            Click("Documents/GnollHack");
            Click("OK");

            Ended(save);
            Assert.Equal("old", File.ReadAllText(existing));
            Assert.Equal("new", File.ReadAllText(Path.Combine(_home, "Documents/GnollHack/dump (2).txt")));
        }

        [Fact]
        public void DialogsQueueBelowAPopupAndCancelReturnsNothing()
        {
            Directory.CreateDirectory(Path.Combine(_home, "Documents"));
            // A message popup is opened first, then two dialog requests; only one dialog shows at
            // a time.
            Task popup = Ui(() => GHApp.DisplayMessageBox(GHApp.CurrentMainPage, "Note", "Above", "Close"));
            Task<IList<string>> first = Ui(() => GHFileDialogHost.PickFilesAsync("First", "Choose", false, 1, null, false));
            Task<IList<string>> second = Ui(() => GHFileDialogHost.PickFilesAsync("Second", "Choose", false, 1, null, false));

            WaitFor(() => Shows(GHFilePlaces.DocumentsName), "no dialog");
            // The dialog is inserted below the popup that was already showing, not on top of it.
            Assert.Equal(new[] { typeof(Label), typeof(FileDialogView), typeof(MessagePopupView) }, Ui(() => _root.Children.Select(c => c.GetType()).ToArray()));
            FileDialogView shown = Ui(Dialog);
            // B on the places list cancels the first dialog with null, and the queued one then
            // takes its place.
            Press(Pad.B);
            Assert.Null(Finish(first));
            WaitFor(() => Dialog() != null && Dialog() != shown, "the queued dialog did not follow");
            // The queued dialog stays pending until it gets its own Cancel.
            Assert.False(second.IsCompleted);
            Click("Cancel");
            Assert.Null(Finish(second));

            // The popup outlives both dialogs and ends only when it is dismissed.
            Assert.False(popup.IsCompleted);
            GamepadTestUi.Run(() => _root.Children.OfType<MessagePopupView>().Single().Dismiss());
            Ended(popup);
        }
    }
}
