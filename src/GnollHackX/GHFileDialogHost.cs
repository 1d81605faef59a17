/*
 * Decides between the in-game file dialog and the native pickers, and shows the in-game one as an
 * overlay on the current page. Pick and save requests each build a behavior and go through one
 * queue. ShowNowAsync inserts a view into the page's root grid beneath any message popup,
 * publishes it as ActiveView, loads the behavior and waits for its Result, then tears the view
 * down in a finally block. The page's Disappearing event is wired to the behavior's HostGone for
 * as long as the dialog is shown.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace GnollHackX
{
    /// <summary>
    /// Starts the custom in-game dialog when its environment variable or gamepad
    /// policy requests it, otherwise uses native pickers. Dialogs share one
    /// queue and remain below popup panels.
    /// </summary>
    public static class GHFileDialogHost
    {
        private static readonly GHFileDialogQueue _queue = new GHFileDialogQueue();
        /// <summary>
        /// Set only between inserting and removing the view; SendBack, IsOpen and ActiveView all
        /// read it.
        /// </summary>
        private static GnollHackM.FileDialogView _activeView;
        /// <summary>
        /// Environment values are read once per process, and later calls reuse them.
        /// </summary>
        private static bool _environmentRead;
        private static string _environmentChoice;
        private static bool _isGameMode;
        private static bool _testSwitch;
        /// <summary>
        /// Makes the test sequence run at most once per process, which also stops the queued test
        /// dialog from starting another one.
        /// </summary>
        private static bool _testFired;

        public static IGHGamepadHandlingPage ActiveView => _activeView;
        public static bool IsOpen => _activeView != null;
        public static event Action ActiveViewChanged;

        /// <summary>
        /// Whether the app uses its own dialog rather than the system ones: an
        /// explicit GNOLLHACK_FILE_DIALOG choice, otherwise Steam's game mode
        /// or an active gamepad.
        /// </summary>
        public static bool UseCustomDialog
        {
            get
            {
                // Without a places provider the custom dialog has nothing to list, and the pick
                // and save methods below would dereference it, so the system pickers are used.
                if (GHFilePlaces.Current == null)
                {
                    return false;
                }

                ReadEnvironment();
                bool custom;
                // The choice was trimmed and lower-cased, so " Custom " counts as custom. Any
                // other value falls through to the automatic choice.
                if (_environmentChoice == "custom")
                {
                    custom = true;
                }
                else if (_environmentChoice == "system")
                {
                    custom = false;
                }
                else
                {
                    custom = _isGameMode || GHGamepadService.IsActive;
                }

                // The decision is logged on every read of this property.
                GHApp.MaybeWriteGHLog(
                    "GHFileDialogHost: using the " + (custom ? "custom" : "system")
                    + " file dialog", false, null, false);
                return custom;
            }
        }

        private static void ReadEnvironment()
        {
            if (_environmentRead)
            {
                return;
            }

            // Marked as read before the attempt, so a failure is not retried and leaves any field
            // not yet set at its default: automatic choice, no test, not game mode.
            _environmentRead = true;
            try
            {
                string choice = Environment.GetEnvironmentVariable("GNOLLHACK_FILE_DIALOG");
                _environmentChoice = choice == null ? null : choice.Trim().ToLowerInvariant();
                _testSwitch = Environment.GetEnvironmentVariable("GNOLLHACK_FILE_DIALOG_TEST") == "1";
                _isGameMode = GnollHackM.GHAvaloniaSteamKeyboard.IsGameMode(
                    Environment.GetEnvironmentVariable("XDG_CURRENT_DESKTOP"),
                    Environment.GetEnvironmentVariable("SteamGamepadUI"));
            }
            catch (Exception ex)
            {
                GHApp.MaybeWriteGHLog(
                    "GHFileDialogHost: reading the environment failed: " + ex.Message,
                    false, null, false);
            }
        }

        /// <summary>Returns the selected files, or null when the dialog is cancelled.</summary>
        public static Task<IList<string>> PickFilesAsync(string title, string confirmText,
            bool multiple, int maxFiles, IEnumerable<string> extensions, bool isImport)
        {
            // Relies on GHFilePlaces.Current being non-null, which UseCustomDialog checks first.
            return ShowAsync(new GHFileOpenBehavior(
                title, confirmText, multiple, maxFiles, extensions,
                GHFilePlaces.Current.GetOpenPlaces(isImport)));
        }

        public static Task SaveCopyAsync(string title, string sourcePath, string suggestedName)
        {
            // The Task<IList<string>> from ShowAsync is returned as a plain Task, so callers learn
            // only that the dialog ended.
            return ShowAsync(new GHFileSaveBehavior(
                title, sourcePath, suggestedName,
                GHFilePlaces.Current.GetSavePlaces(), ProtectedFolders));
        }

        /// <summary>
        /// Folders a copy must never be saved into: the game's own data and asset folders.
        /// </summary>
        public static IList<string> ProtectedFolders
        {
            get
            {
                // A new list is built on every read.
                return new List<string>
                {
                    GHApp.GHPath,
                    GnollHackM.GHAvaloniaPaths.AssetDirectory
                };
            }
        }

        /// <summary>
        /// Sends a back action to the active dialog. A no-op when no dialog is open.
        /// </summary>
        public static void SendBack()
        {
            // Copied to a local so that teardown clearing the field between the check and the call
            // cannot cause a null dereference.
            GnollHackM.FileDialogView view = _activeView;
            view?.GoBack();
        }

        // One dialog at a time; waits for a prior one.
        private static Task<IList<string>> ShowAsync(GHFileDialogBehavior behavior)
        {
            return _queue.Enqueue(() => ShowNowAsync(behavior));
        }

        private static async Task<IList<string>> ShowNowAsync(GHFileDialogBehavior behavior)
        {
            // Show on the topmost modal page, or else on the main page.
            Page page = GHApp.PageFromTopOfModalNavigationStack() ?? GHApp.CurrentMainPage;
            // The dialog is laid over the page by adding it to a root Grid. Pages whose content is
            // not a Grid get no dialog, and the request returns null.
            if (!(page is ContentPage contentPage) || !(contentPage.Content is Grid root))
            {
                GHApp.MaybeWriteGHLog(
                    "GHFileDialogHost: no page with a root grid to show a file dialog on",
                    false, null, false);
                return null;
            }

            GnollHackM.FileDialogView view = null;
            // Held in a variable so the same delegate can be unsubscribed in finally.
            EventHandler disappearing = (s, e) => behavior.HostGone();
            try
            {
                behavior.Log = message => GHApp.MaybeWriteGHLog(message, false, null, false);
                view = new GnollHackM.FileDialogView(behavior);
                // Spans every row and column so the overlay covers the page. A Grid with no
                // definitions still has one implicit row and column, hence the minimum of one.
                Grid.SetRowSpan(view, Math.Max(1, root.RowDefinitions.Count));
                Grid.SetColumnSpan(view, Math.Max(1, root.ColumnDefinitions.Count));
                int insertIndex = GetInsertIndex(root);
                root.Children.Insert(insertIndex, view);
                // Published only after the view is in the tree, so ActiveViewChanged listeners see
                // a live view.
                _activeView = view;
                page.Disappearing += disappearing;
                RaiseActiveViewChanged();
                view.Open();
                // Fire-and-forget; it returns at once unless the test switch is set and this is a
                // save dialog.
                _ = RunTestSwitchAsync(page, view, behavior as GHFileSaveBehavior);
                // LoadAsync runs after Open, so the first rows arrive on a view that is already
                // open. The await on Result is where the dialog spends its life.
                await behavior.LoadAsync();
                return await behavior.Result;
            }
            catch (Exception ex)
            {
                GHApp.MaybeWriteGHLog(
                    "GHFileDialogHost: the file dialog failed: " + ex.Message, false, null, false);
                return null;
            }
            finally
            {
                // Cleared first, so SendBack and IsOpen stop seeing the dialog before teardown,
                // even if teardown throws.
                _activeView = null;
                try
                {
                    page.Disappearing -= disappearing;
                    if (view != null)
                    {
                        view.Close();
                        root.Children.Remove(view);
                        GHApp.DisconnectIViewHandlers(view);
                    }
                }
                catch (Exception ex)
                {
                    GHApp.MaybeWriteGHLog(
                        "GHFileDialogHost: closing the file dialog failed: " + ex.Message,
                        false, null, false);
                }

                // Raised outside the inner try, so listeners learn of the close even when teardown
                // failed.
                RaiseActiveViewChanged();
            }
        }

        private static int GetInsertIndex(Grid root)
        {
            // Popups own the topmost layer. Insert before an existing popup so the
            // popup stays above the dialog.
            for (int i = 0; i < root.Children.Count; i++)
            {
                if (root.Children[i] is GnollHackM.MessagePopupView)
                {
                    return i;
                }
            }

            // With no popup present, the dialog is appended and draws above every existing child.
            // For example, children [board, popup] give index 1, and [board] gives index 1 as
            // well.
            return root.Children.Count;
        }

        /// <summary>
        /// GNOLLHACK_FILE_DIALOG_TEST=1: three seconds into a save dialog, shows a
        /// popup that should stay above it and queues a second save dialog behind it.
        /// </summary>
        private static async Task RunTestSwitchAsync(
            Page page, GnollHackM.FileDialogView view, GHFileSaveBehavior behavior)
        {
            ReadEnvironment();
            if (!_testSwitch || _testFired || behavior == null)
            {
                return;
            }

            try
            {
                await Task.Delay(3000);
                // After the wait, the test goes on only if this same dialog is still the active
                // one.
                if (_testFired || !ReferenceEquals(_activeView, view))
                {
                    return;
                }

                _testFired = true;
                Task popup = Task.CompletedTask;
                if (page is GnollHackM.IMessagePopupPage)
                {
                    popup = GHApp.DisplayMessageBox(page, "File Dialog Test",
                        "This popup should be above the file dialog.", "OK");
                }
                else
                {
                    GHApp.MaybeWriteGHLog(
                        "GHFileDialogHost: no popup test on " + page.GetType().Name,
                        false, null, false);
                }

                // Goes into the queue, so it appears only after the current dialog ends. By then
                // _testFired is set, so that second dialog runs no test of its own.
                Task saveCopy = SaveCopyAsync(
                    "Queued Test", behavior.SourcePath, behavior.SuggestedName);
                await Task.WhenAll(popup, saveCopy);
            }
            catch (Exception ex)
            {
                GHApp.MaybeWriteGHLog(
                    "GHFileDialogHost: the file dialog test failed: " + ex.Message,
                    false, null, false);
            }
        }

        private static void RaiseActiveViewChanged()
        {
            try
            {
                // Listener exceptions are logged and swallowed, so they cannot break showing or
                // tearing down a dialog.
                ActiveViewChanged?.Invoke();
            }
            catch (Exception ex)
            {
                GHApp.MaybeWriteGHLog(
                    "GHFileDialogHost: ActiveViewChanged failed: " + ex.Message,
                    false, null, false);
            }
        }
    }
}
