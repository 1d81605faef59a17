/*
 * Mirrors a GHFileDialogBehavior's state into MAUI controls and feeds clicks and gamepad presses
 * back into it. Open subscribes to the behavior's Changed event, attaches the navigator and draws
 * once. Close undoes both, and Refresh does nothing while the view is closed. Each Refresh
 * rewrites the labels and button states, but it rebuilds the row buttons only when the behavior's
 * Rows is a different list object from the one last drawn. The navigator has two layers: a main
 * layer with the rows and then Up, confirm and Cancel, and a status overlay that holds OK and is
 * active while a status message exists.
 */
using System;
using System.Collections.Generic;
using GnollHackX;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace GnollHackM
{
    /// <summary>
    /// The in-game file dialog, laid over a page's root grid (GHFileDialogHost): shows a
    /// GHFileDialogBehavior's title, rows, notice and status, and hands it the player's choices, by
    /// pointer or by gamepad through a GHGamepadPageNavigator. A activates a row or button, B goes
    /// back (acknowledges a status, goes up a folder, or cancels).
    /// </summary>
    public sealed class FileDialogView : ContentView, IGHGamepadHandlingPage
    {
        /// <summary>
        /// Shown in the notice label instead of the behavior's own notice while IsBusy is true.
        /// </summary>
        private const string BusyText = "Copying...";
        private readonly GHFileDialogBehavior _behavior;
        private readonly GHGamepadPageNavigator _navigator = new GHGamepadPageNavigator();
        private readonly Label _titleLabel = NewLabel(22, FontAttributes.Bold);
        private readonly Label _subtitleLabel = NewLabel(14, FontAttributes.None);
        private readonly Label _noticeLabel = NewLabel(14, FontAttributes.Italic);
        private readonly Label _statusLabel = NewLabel(16, FontAttributes.Bold);
        private readonly VerticalStackLayout _rowStack = new VerticalStackLayout { Spacing = 4 };
        private readonly ScrollView _scroll = new ScrollView();
        private readonly VerticalStackLayout _statusPanel = new VerticalStackLayout { Spacing = 8, IsVisible = false };
        private readonly Button _upButton = new Button { Text = "Up" };
        private readonly Button _confirmButton = new Button();
        private readonly Button _cancelButton = new Button { Text = "Cancel" };
        private readonly Button _okButton = new Button { Text = "OK", HorizontalOptions = LayoutOptions.Start };
        /// <summary>
        /// Holds each drawn file row with its button, in listing order, so Refresh can retext the
        /// buttons without rebuilding them; message rows have no entry.
        /// </summary>
        private readonly List<KeyValuePair<GHFileRow, Button>> _rowButtons = new List<KeyValuePair<GHFileRow, Button>>();
        /// <summary>
        /// The Rows list last drawn by ShowRows, compared by reference in Refresh.
        /// </summary>
        private IList<GHFileRow> _shownRows;
        /// <summary>
        /// Makes Open and Close idempotent, so Changed is never subscribed twice and the navigator
        /// is not attached or detached twice.
        /// </summary>
        private bool _isOpen;

        public FileDialogView(GHFileDialogBehavior behavior)
        {
            _behavior = behavior;
            // A translucent black backdrop behind the inset panel.
            BackgroundColor = Color.FromRgba(0, 0, 0, 0.6);
            _scroll.Content = _rowStack;
            _statusPanel.Children.Add(_statusLabel);
            _statusPanel.Children.Add(_okButton);
            _upButton.Clicked += (s, e) => GoUp();
            _confirmButton.Clicked += (s, e) => _behavior.Confirm();
            _cancelButton.Clicked += (s, e) => _behavior.Cancel();
            _okButton.Clicked += (s, e) => _behavior.AcknowledgeStatus();

            // Six rows from top to bottom: title, subtitle, the scrolling list (the only star row,
            // so it takes the leftover height), notice, status panel and button bar.
            Grid panel = new Grid
            {
                Margin = new Thickness(40),
                Padding = new Thickness(20),
                RowSpacing = 8,
                BackgroundColor = GHApp.DarkMode ? GHColors.MsgBoxDarkModeBkgColor : GHColors.MsgBoxLightModeBkgColor,
                RowDefinitions =
                {
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Star),
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Auto),
                },
            };
            panel.Add(_titleLabel, 0, 0);
            panel.Add(_subtitleLabel, 0, 1);
            panel.Add(_scroll, 0, 2);
            panel.Add(_noticeLabel, 0, 3);
            panel.Add(_statusPanel, 0, 4);
            panel.Add(new HorizontalStackLayout { Spacing = 12, Children = { _upButton, _confirmButton, _cancelButton } }, 0, 5);
            Content = panel;

            // Reads the behavior's busy state each time it is asked rather than keeping a copy.
            _navigator.IsBusy = () => _behavior.IsBusy;
            _navigator.Main.ScrollView = _scroll;
            _navigator.Main.ScrollsContent = true;
            _navigator.Main.Back = GoBack;
            // This layer is active exactly while StatusMessage is non-null; OK is its only target,
            // and back on it reaches GoBack, which acknowledges the status.
            GHGamepadPageNavigator.Layer status = _navigator.AddOverlay(() => _behavior.StatusMessage != null);
            status.Add(_okButton, _behavior.AcknowledgeStatus, null);
            status.Back = GoBack;
        }

        private static Label NewLabel(double fontSize, FontAttributes attributes)
        {
            return new Label { FontSize = fontSize, FontAttributes = attributes, TextColor = GHApp.DarkMode ? GHColors.White : GHColors.Black };
        }

        public void Open()
        {
            if (_isOpen)
                return;
            _isOpen = true;
            _behavior.Changed += Behavior_Changed;
            _navigator.Attach();
            Refresh();
        }

        public void Close()
        {
            if (!_isOpen)
                return;
            _isOpen = false;
            _behavior.Changed -= Behavior_Changed;
            _navigator.Detach();
        }

        /// <summary>
        /// The back action: acknowledges a shown status, else goes up a folder, else cancels. A
        /// running copy is not interrupted.
        /// </summary>
        public bool GoBack()
        {
            // While a copy runs, back does nothing; this path returns true like every other path
            // here.
            if (_behavior.IsBusy)
                return true;
            if (_behavior.StatusMessage != null)
                _behavior.AcknowledgeStatus();
            else if (_behavior.CanGoUp)
                GoUp();
            else
                _behavior.Cancel();
            return true;
        }

        public bool HandleGamepadButton(GHGamepadButtonEvent e)
        {
            return _navigator.HandleButton(e);
        }

        public void UpdateGamepadSticks(GHGamepadSticks sticks, double dtSeconds)
        {
            _navigator.UpdateSticks(sticks, dtSeconds);
        }

        private void GoUp()
        {
            // The async work is started without being awaited; the view picks up its outcome when
            // the behavior raises Changed. Input is dropped while CanActivate is false.
            if (_behavior.CanActivate)
                _ = _behavior.GoUpAsync();
        }

        private void Activate(GHFileRow row)
        {
            if (_behavior.CanActivate)
                _ = _behavior.ActivateRowAsync(row);
        }

        /// <summary>
        /// Refresh touches controls, so it has to run on the UI thread. A posted Refresh runs later
        /// and checks _isOpen again, so a change that arrives after Close draws nothing.
        /// </summary>
        private void Behavior_Changed()
        {
            // The behavior reports from the thread that awaited its folder read.
            if (Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
                Refresh();
            else
                Avalonia.Threading.Dispatcher.UIThread.Post(Refresh);
        }

        private void Refresh()
        {
            if (!_isOpen)
                return;
            _titleLabel.Text = _behavior.Title;
            _subtitleLabel.Text = _behavior.Subtitle;
            _subtitleLabel.IsVisible = !string.IsNullOrEmpty(_behavior.Subtitle);
            // Busy text takes priority, so the notice cannot hide a running copy.
            string notice = _behavior.IsBusy ? BusyText : _behavior.Notice;
            _noticeLabel.Text = notice;
            _noticeLabel.IsVisible = !string.IsNullOrEmpty(notice);
            _statusLabel.Text = _behavior.StatusMessage;
            // The panel shows whenever StatusMessage is non-null, even when it is an empty string.
            _statusPanel.IsVisible = _behavior.StatusMessage != null;
            _upButton.IsVisible = _behavior.CanGoUp;
            _confirmButton.Text = _behavior.ConfirmText;
            // A null ConfirmText hides the confirm button entirely; CanConfirm only greys it out.
            _confirmButton.IsVisible = _behavior.ConfirmText != null;
            _confirmButton.IsEnabled = _behavior.CanConfirm;
            _cancelButton.IsEnabled = !_behavior.IsBusy;
            // The same list object, for example after a file is marked, only updates button texts
            // and keeps focus in place. A new list, for example after entering a folder, is
            // rebuilt from scratch.
            if (ReferenceEquals(_shownRows, _behavior.Rows))
            {
                foreach (KeyValuePair<GHFileRow, Button> pair in _rowButtons)
                    pair.Value.Text = RowText(pair.Key);
            }
            else
            {
                ShowRows();
            }

            // Redraws the navigator's focus visuals after visibility or enabled state may have
            // changed.
            _navigator.RefreshVisuals();
        }

        private void ShowRows()
        {
            _shownRows = _behavior.Rows;
            _rowButtons.Clear();
            _rowStack.Children.Clear();
            // The main layer is emptied too, so it holds only the controls re-added below.
            _navigator.Main.Clear();
            foreach (GHFileRow row in _shownRows)
            {
                // Message rows become plain italic labels that take no focus and get no entry in
                // _rowButtons.
                if (row.Kind == GHFileRowKind.Message)
                {
                    Label message = NewLabel(16, FontAttributes.Italic);
                    message.Text = row.Name;
                    _rowStack.Children.Add(message);
                    continue;
                }

                Button button = new Button { Text = RowText(row), HorizontalOptions = LayoutOptions.Fill };
                // Each iteration has its own row variable, so each button activates its own row.
                button.Clicked += (s, e) => Activate(row);
                _rowStack.Children.Add(button);
                _rowButtons.Add(new KeyValuePair<GHFileRow, Button>(row, button));
                _navigator.Main.Add(button, () => Activate(row), null);
            }

            // Added after the rows, so the bar comes last in the main layer. The three buttons are
            // re-added on every rebuild because the layer was cleared.
            foreach (Button button in new[] { _upButton, _confirmButton, _cancelButton })
                _navigator.Main.Add(button, button.SendClicked, null);
            // A new listing starts on its first row, not on the button that was focused before.
            _navigator.Main.SetInitialFocus(_rowButtons.Count > 0 ? _rowButtons[0].Value : null);
            _navigator.Main.FocusInitial();
            // Returns the list to the top without animation; the returned task is not awaited.
            _scroll.ScrollToAsync(0, 0, false);
        }

        /// <summary>
        /// Examples: a place "Home" with detail "D" gives "Home" and "D" on two lines; a folder
        /// "saves" gives "saves/    D"; a marked file "a.txt" gives "[x] a.txt    D".
        /// </summary>
        private static string RowText(GHFileRow row)
        {
            switch (row.Kind)
            {
                case GHFileRowKind.Place:
                    return row.Name + "\n" + row.Detail;
                case GHFileRowKind.Folder:
                    return row.Name + "/    " + row.Detail;
                default:
                    return (row.IsMarked ? "[x] " : "") + row.Name + "    " + row.Detail;
            }
        }
    }
}
