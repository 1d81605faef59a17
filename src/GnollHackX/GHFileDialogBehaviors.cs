/*
 * Drives the two in-game file dialogs without touching any widget. A view reads Title, Subtitle,
 * Rows, Notice and the Can* flags, calls LoadAsync first, then forwards row taps, go-up, confirm,
 * cancel and status acknowledgement, and redraws whenever Changed fires. The base class owns the
 * single Result task and the status state. The open behavior walks a chosen place and a stack of
 * folders, and keeps its marks across folders. The save behavior copies one file into a chosen
 * place. Result completes once, with a list of paths or with null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace GnollHackX
{
    /// <summary>
    /// Shared state and input handling for both kinds of dialog. A
    /// behavior never names a widget: it publishes rows and status through
    /// its events, and either completes its result or reports the host page gone.
    /// </summary>
    public abstract class GHFileDialogBehavior
    {
        /// <summary>
        /// Completed only through Complete. TrySetResult keeps the first outcome, so a cancel or
        /// host-gone call that comes after a file was chosen is ignored. Continuations run
        /// asynchronously, so whoever awaits Result does not resume inside the input handler that
        /// completed it.
        /// </summary>
        private readonly TaskCompletionSource<IList<string>> _result =
            new TaskCompletionSource<IList<string>>(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// Never null, because SetRows swaps in an empty list for null.
        /// </summary>
        private IList<GHFileRow> _rows = new List<GHFileRow>();
        /// <summary>
        /// When true, the current StatusMessage reports a success, and acknowledging it completes
        /// the dialog with _finalResult instead of just clearing it.
        /// </summary>
        private bool _isStatusFinal;
        private IList<string> _finalResult;
        /// <summary>
        /// Set by HostGone and never reset. The save behavior reads it after a copy to decide
        /// whether to show a status or to finish at once.
        /// </summary>
        private bool _isHostGone;

        public event Action Changed;

        public abstract string Title { get; }
        public abstract string ConfirmText { get; }
        public virtual string Subtitle => null;
        public IList<GHFileRow> Rows => _rows;
        /// <summary>
        /// Notice is an informational line that leaves input alone; StatusMessage, by contrast,
        /// blocks row activation through CanActivate until it is acknowledged.
        /// </summary>
        public string Notice { get; protected set; }
        public string StatusMessage { get; protected set; }
        public bool IsBusy { get; protected set; }
        public virtual bool CanGoUp => false;
        public virtual bool CanConfirm => false;
        /// <summary>
        /// Any pending status message, whether an error or a final one, blocks activation until
        /// AcknowledgeStatus clears it or completes the dialog.
        /// </summary>
        public virtual bool CanActivate => !IsBusy && StatusMessage == null;
        /// <summary>Diagnostic output.</summary>
        public Action<string> Log { get; set; }

        /// <summary>
        /// The host awaits this task. It yields the chosen paths, or null for a cancel, a lost host
        /// page, or a copy that failed after the page closed.
        /// </summary>
        public Task<IList<string>> Result => _result.Task;
        protected bool IsHostGone => _isHostGone;

        public abstract Task LoadAsync();
        public abstract Task ActivateRowAsync(GHFileRow row);

        /// <summary>
        /// These defaults do nothing, which suits dialogs with no folders to climb or no confirm
        /// step; the open behavior overrides both.
        /// </summary>
        public virtual Task GoUpAsync()
        {
            return Task.CompletedTask;
        }

        public virtual void Confirm()
        {
        }

        /// <summary>
        /// Ignored while IsBusy, so a cancel during a copy cannot end the dialog before the copy's
        /// outcome is known. Otherwise it completes Result with null.
        /// </summary>
        public void Cancel()
        {
            if (!IsBusy)
            {
                Complete(null);
            }
        }

        /// <summary>
        /// With no status this is a no-op. A final status, meaning a completed save, ends the
        /// dialog with its stored paths. An error status is only cleared, which returns the user to
        /// the rows.
        /// </summary>
        public void AcknowledgeStatus()
        {
            if (StatusMessage == null)
            {
                return;
            }

            if (_isStatusFinal)
            {
                Complete(_finalResult);
                return;
            }

            StatusMessage = null;
            RaiseChanged();
        }

        /// <summary>
        /// Called when the hosting page disappears. If no work is running, the dialog ends at once
        /// with null. Otherwise only the flag is left, for the running work to see when it
        /// finishes.
        /// </summary>
        public void HostGone()
        {
            _isHostGone = true;
            if (!IsBusy)
            {
                Complete(null);
            }
        }

        protected void Complete(IList<string> result)
        {
            _result.TrySetResult(result);
        }

        protected void RaiseChanged()
        {
            Changed?.Invoke();
        }

        /// <summary>
        /// Does not raise Changed; callers raise it after they have also updated their notices, so
        /// the view redraws once.
        /// </summary>
        protected void SetRows(IList<GHFileRow> rows)
        {
            _rows = rows ?? new List<GHFileRow>();
        }

        /// <summary>
        /// Records a success: the message is shown, and acknowledging it later completes Result
        /// with this list.
        /// </summary>
        protected void SetFinalStatus(string message, IList<string> result)
        {
            StatusMessage = message;
            _isStatusFinal = true;
            _finalResult = result;
        }

        /// <summary>
        /// Records a recoverable failure: acknowledging it clears the message and leaves the dialog
        /// open. Any earlier final result is discarded.
        /// </summary>
        protected void SetErrorStatus(string message)
        {
            StatusMessage = message;
            _isStatusFinal = false;
            _finalResult = null;
        }

        protected void WriteLog(string message)
        {
            Log?.Invoke(message);
        }

        /// <summary>
        /// Place rows show the place's path as their detail and keep the place itself, so that
        /// activating the row can enter it.
        /// </summary>
        protected static GHFileRow CreatePlaceRow(GHFilePlace place)
        {
            return new GHFileRow
            {
                Kind = GHFileRowKind.Place,
                Name = place.Name,
                Detail = place.Path,
                Path = place.Path,
                Place = place
            };
        }

        /// <summary>
        /// Message rows carry only text. Both behaviors use them to fill a list that would
        /// otherwise be empty, and activating one does nothing.
        /// </summary>
        protected static GHFileRow CreateMessageRow(string message)
        {
            return new GHFileRow
            {
                Kind = GHFileRowKind.Message,
                Name = message
            };
        }
    }

    /// <summary>
    /// Browses only the permitted static places and selects an existing file.
    /// </summary>
    public sealed class GHFileOpenBehavior : GHFileDialogBehavior
    {
        /// <summary>
        /// Upper bound handed to the folder listing. When items are left out, the notice reads
        /// "Showing the newest 300 items."
        /// </summary>
        public const int MaxRows = 300;
        private const string PathDivider = " › ";

        private readonly string _title;
        private readonly string _confirmText;
        /// <summary>
        /// When true, file rows toggle marks and Confirm returns them. When false, activating a
        /// file completes the dialog at once.
        /// </summary>
        private readonly bool _multiple;
        /// <summary>
        /// Zero or a negative value means there is no limit on marks; see ToggleMark.
        /// </summary>
        private readonly int _maxFiles;
        private readonly IList<string> _extensions;
        private readonly IList<GHFilePlace> _places;
        /// <summary>
        /// Stack of folder rows entered below _place. The last one is the folder being shown, and
        /// its Path is what gets listed.
        /// </summary>
        private readonly List<GHFileRow> _folders = new List<GHFileRow>();
        /// <summary>
        /// Marked file rows, kept across folder changes so a selection can span several folders.
        /// They are matched by exact path.
        /// </summary>
        private readonly List<GHFileRow> _marks = new List<GHFileRow>();
        private GHFilePlace _place;
        /// <summary>
        /// The notice for the current folder listing. It is restored after a mark toggle that had
        /// replaced Notice with a limit message.
        /// </summary>
        private string _folderNotice;
        /// <summary>
        /// Bumped by every change of place or folder. A folder read that finishes after a newer
        /// change sees a different value and drops its rows.
        /// </summary>
        private int _generation;
        /// <summary>
        /// True while a folder is being read in the background. It blocks row activation until that
        /// read finishes.
        /// </summary>
        private bool _isReading;

        public GHFileOpenBehavior(string title, string confirmText, bool multiple, int maxFiles,
            IEnumerable<string> extensions, IList<GHFilePlace> places)
        {
            _title = title;
            _confirmText = confirmText;
            _multiple = multiple;
            _maxFiles = maxFiles;
            // Extensions are normalized once here and reused for every folder listing.
            _extensions = GHFileDialogLogic.NormalizeExtensions(extensions);
            _places = places ?? new List<GHFilePlace>();
        }

        public override string Title => _title;
        /// <summary>
        /// Returns null in single-select mode, where activating a file already finishes the dialog.
        /// </summary>
        public override string ConfirmText => _multiple ? _confirmText : null;

        public override string Subtitle
        {
            get
            {
                // Builds a breadcrumb. For example, place Documents, folders Games then Saves, and
                // two marks give "Documents › Games › Saves (2 selected)".
                string path = _place == null ? "Choose a place" : _place.Name;
                foreach (GHFileRow folder in _folders)
                {
                    path += PathDivider + folder.Name;
                }

                if (_marks.Count > 0)
                {
                    path += " (" + _marks.Count + " selected)";
                }

                return path;
            }
        }

        /// <summary>
        /// Going up is possible from any folder and from a place's root. At the place list there is
        /// nothing above.
        /// </summary>
        public override bool CanGoUp => _place != null;
        public override bool CanConfirm => _multiple && _marks.Count > 0;

        /// <summary>
        /// Always starts at the place list and forgets any earlier place and folders; marks are
        /// kept.
        /// </summary>
        public override Task LoadAsync()
        {
            _place = null;
            _folders.Clear();
            ShowPlaces();
            return Task.CompletedTask;
        }

        // Reading one folder can touch a volume or network share and must
        // not block the native window's UI thread.
        public override bool CanActivate => !_isReading && base.CanActivate;

        /// <summary>
        /// Ignores taps while a read is running or once the dialog has finished. A place row resets
        /// the folder stack to that place's root, and a folder row pushes onto the stack. A file
        /// row either toggles its mark or ends a single-select dialog with that one path.
        /// </summary>
        public override Task ActivateRowAsync(GHFileRow row)
        {
            if (row == null || _isReading || Result.IsCompleted)
            {
                return Task.CompletedTask;
            }

            switch (row.Kind)
            {
                case GHFileRowKind.Place:
                    _place = row.Place;
                    _folders.Clear();
                    return ShowFolderAsync();
                case GHFileRowKind.Folder:
                    _folders.Add(row);
                    return ShowFolderAsync();
                case GHFileRowKind.File:
                    if (_multiple)
                    {
                        ToggleMark(row);
                    }
                    else
                    {
                        Complete(new List<string> { row.Path });
                    }

                    return Task.CompletedTask;
                default:
                    return Task.CompletedTask;
            }
        }

        /// <summary>
        /// Pops one folder and relists its parent. At a place's root, it returns to the place list
        /// instead.
        /// </summary>
        public override Task GoUpAsync()
        {
            if (_place == null || Result.IsCompleted)
            {
                return Task.CompletedTask;
            }

            if (_folders.Count > 0)
            {
                _folders.RemoveAt(_folders.Count - 1);
                return ShowFolderAsync();
            }

            _place = null;
            ShowPlaces();
            return Task.CompletedTask;
        }

        public override void Confirm()
        {
            if (!CanConfirm || Result.IsCompleted)
            {
                return;
            }

            // Walks the marks from the end so that RemoveAt does not shift entries not yet
            // visited, while Insert(0, …) keeps the paths in marking order. For example, marks A,
            // B, C with B gone give the paths A, C and leave the marks A, C.
            List<string> paths = new List<string>();
            for (int i = _marks.Count - 1; i >= 0; i--)
            {
                if (IsStillAvailable(_marks[i]))
                {
                    paths.Insert(0, _marks[i].Path);
                    continue;
                }

                WriteLog("A selected file is no longer available: " + _marks[i].Path);
                _marks.RemoveAt(i);
            }

            // If any file survives, the dialog ends with those files alone; the vanished ones are
            // only logged.
            if (paths.Count > 0)
            {
                Complete(paths);
                return;
            }

            // When none survive, every mark has already been removed. The shown rows are unmarked
            // to match, and the dialog stays open with a notice.
            foreach (GHFileRow row in Rows)
            {
                row.IsMarked = false;
            }

            Notice = "The selected files are no longer available.";
            RaiseChanged();
        }

        /// <summary>
        /// Re-checks a marked file at confirm time: it must still exist and, once both paths are
        /// resolved, lie inside its place's root. Any IO, access or argument error counts as
        /// unavailable instead of failing the confirm.
        /// </summary>
        private static bool IsStillAvailable(GHFileRow mark)
        {
            try
            {
                // The displayed path can be traversed elsewhere (e.g. ".."). Revalidate
                // before passing it to the loader as well as before returning it.
                return File.Exists(mark.Path) && GHFileDialogLogic.IsInside(
                    GHFileDialogLogic.ResolvePath(mark.Place.Path),
                    GHFileDialogLogic.ResolvePath(mark.Path));
            }
            catch (IOException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        /// <summary>
        /// Unmarking is always allowed, but marking stops at _maxFiles. For example, with _maxFiles
        /// 3 and three marks, a fourth file stays unmarked and the notice says "You can select up
        /// to 3 files." The next successful toggle restores the folder notice.
        /// </summary>
        private void ToggleMark(GHFileRow row)
        {
            int index = FindMark(row.Path);
            if (index >= 0)
            {
                _marks.RemoveAt(index);
                row.IsMarked = false;
                Notice = _folderNotice;
            }
            else if (_maxFiles > 0 && _marks.Count >= _maxFiles)
            {
                Notice = "You can select up to " + _maxFiles + " files.";
            }
            else
            {
                _marks.Add(row);
                row.IsMarked = true;
                Notice = _folderNotice;
            }

            RaiseChanged();
        }

        /// <summary>
        /// Linear, ordinal, exact-case search that returns -1 when no mark has this path.
        /// </summary>
        private int FindMark(string path)
        {
            for (int i = 0; i < _marks.Count; i++)
            {
                if (string.Equals(_marks[i].Path, path, StringComparison.Ordinal))
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Bumps the generation so that a folder read still in flight is ignored when it ends, and
        /// clears _isReading so rows can be tapped again.
        /// </summary>
        private void ShowPlaces()
        {
            _generation++;
            _isReading = false;
            List<GHFileRow> rows = new List<GHFileRow>();
            foreach (GHFilePlace place in _places)
            {
                rows.Add(CreatePlaceRow(place));
            }

            if (rows.Count == 0)
            {
                rows.Add(CreateMessageRow("No folders are available."));
            }

            _folderNotice = null;
            Notice = null;
            SetRows(rows);
            RaiseChanged();
        }

        private async Task ShowFolderAsync()
        {
            // Taking a new generation makes any earlier read that is still running stale.
            int generation = ++_generation;
            _isReading = true;
            Notice = "Reading...";
            RaiseChanged();

            // The place and folder are captured before the await, so the background listing works
            // on the location the user chose even if navigation changes meanwhile.
            GHFilePlace place = _place;
            string folder = _folders.Count == 0 ? place.Path : _folders[_folders.Count - 1].Path;
            int omitted = 0;
            // The listing runs on a worker thread and sets omitted; a positive value means items
            // beyond MaxRows were left out.
            IList<GHFileRow> rows = await Task.Run(() =>
                GHFileDialogLogic.ListFolder(folder, place, _extensions, MaxRows, out omitted));
            // Stale result: a later navigation, or the end of the dialog, happened during the
            // read. For example, entering folder A and pressing up before A is listed. _isReading
            // is left as the newer navigation set it.
            if (generation != _generation || Result.IsCompleted)
            {
                return;
            }

            _isReading = false;
            foreach (GHFileRow row in rows)
            {
                // Marks are re-applied from _marks because each listing produces new row objects.
                row.IsMarked = row.Kind == GHFileRowKind.File && FindMark(row.Path) >= 0;
            }

            // An empty folder still shows a row, so the list is never blank.
            if (rows.Count == 0)
            {
                rows.Add(CreateMessageRow("This folder is empty."));
            }

            _folderNotice = omitted > 0 ? "Showing the newest " + MaxRows + " items." : null;
            Notice = _folderNotice;
            SetRows(rows);
            RaiseChanged();
        }
    }

    /// <summary>
    /// Copies the exported file into a permitted place while keeping its name.
    /// Replacing an existing destination is deliberately not an option.
    /// </summary>
    public sealed class GHFileSaveBehavior : GHFileDialogBehavior
    {
        private readonly string _title;
        private readonly string _sourcePath;
        private readonly string _fileName;
        private readonly string _subtitle;
        private readonly IList<GHFilePlace> _places;
        /// <summary>
        /// May be null; it is handed as is to IsProtectedTarget.
        /// </summary>
        private readonly IEnumerable<string> _protectedFolders;

        public GHFileSaveBehavior(string title, string sourcePath, string suggestedName,
            IList<GHFilePlace> places, IEnumerable<string> protectedFolders)
        {
            _title = title;
            _sourcePath = sourcePath;
            // The saved name comes from the suggestion, or from the source's own file name when
            // none is given, and is sanitized once.
            _fileName = GHFileDialogLogic.SanitizeFileName(
                string.IsNullOrEmpty(suggestedName) ? Path.GetFileName(sourcePath) : suggestedName);
            _places = places ?? new List<GHFilePlace>();
            _protectedFolders = protectedFolders;
            // The subtitle is fixed at construction: the name plus a size suffix, or the name
            // alone if the source's size cannot be read.
            _subtitle = _fileName + GetSizeText(sourcePath);
        }

        public string SourcePath => _sourcePath;
        public string SuggestedName => _fileName;
        public override string Title => _title;
        public override string ConfirmText => null;
        public override string Subtitle => _subtitle;

        /// <summary>
        /// Lists places only, because a save picks a destination place, not a folder inside it.
        /// </summary>
        public override Task LoadAsync()
        {
            List<GHFileRow> rows = new List<GHFileRow>();
            foreach (GHFilePlace place in _places)
            {
                rows.Add(CreatePlaceRow(place));
            }

            if (rows.Count == 0)
            {
                rows.Add(CreateMessageRow("No folders are available."));
            }

            SetRows(rows);
            RaiseChanged();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Acts only on place rows, and only when no copy is running, no status is pending and the
        /// dialog is still open. Protected destinations get an error status without any copy.
        /// Otherwise the copy runs on a worker thread with IsBusy set, which keeps Cancel and
        /// HostGone from ending the dialog mid-copy.
        /// </summary>
        public override async Task ActivateRowAsync(GHFileRow row)
        {
            if (IsBusy || StatusMessage != null || Result.IsCompleted
                || row == null || row.Kind != GHFileRowKind.Place || row.Place == null)
            {
                return;
            }

            GHFilePlace place = row.Place;
            if (GHFileDialogLogic.IsProtectedTarget(place.Path, _protectedFolders, _sourcePath))
            {
                SetErrorStatus("GnollHack does not save copies there.");
                RaiseChanged();
                return;
            }

            IsBusy = true;
            RaiseChanged();
            string finalPath = null;
            string error = null;
            // Any failure becomes an error message, and finalPath stays null in that case.
            try
            {
                finalPath = await Task.Run(() => GHFileDialogLogic.CopyNoClobber(
                    _sourcePath, place.Path, _fileName));
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }

            // IsBusy is cleared before the host check, because a HostGone during the copy only set
            // the flag and left completion to this method.
            IsBusy = false;
            if (IsHostGone)
            {
                // Never drop a copy that succeeded.
                WriteLog(finalPath != null
                    ? "The file dialog's page closed during a copy, which saved " + finalPath
                    : "The file dialog's page closed during a copy, which failed: " + error);
                Complete(finalPath == null ? null : new List<string> { finalPath });
                return;
            }

            // On success the dialog stays open until the "Saved to" status is acknowledged, which
            // then completes Result with the path. For example, place Docs and final path
            // /x/Docs/a.txt show "Saved to Docs/a.txt".
            if (finalPath != null)
            {
                SetFinalStatus(
                    "Saved to " + place.Name + "/" + Path.GetFileName(finalPath),
                    new List<string> { finalPath });
            }
            else
            {
                SetErrorStatus("Could not save the file: " + error);
            }

            RaiseChanged();
        }

        /// <summary>
        /// Formats the source's size behind a " · " separator. The usual file errors yield an empty
        /// suffix, so reading the size cannot make construction fail.
        /// </summary>
        private static string GetSizeText(string path)
        {
            try
            {
                return " · " + GHFileDialogLogic.FormatSize(new FileInfo(path).Length);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException
                || ex is ArgumentException || ex is NotSupportedException)
            {
                return "";
            }
        }
    }
}
