/*
 * Handles the archive section of the main window's settings and the window's tray behaviour.
 * Changes to the archive switch, location and rules are written to the shared settings and saved.
 * The archive service is then asked to reevaluate, and the status line is refreshed. A refused
 * location is kept in _archiveRefusal along with a counter. The Test and Archive-now buttons first
 * run the location box's focus-loss handler themselves, so they can show that refusal instead of
 * acting on the saved path. The rest lets the header drag the window, hides the window to the tray
 * while storing its placement, and shows it again, either quietly or activated.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Clink.Services;
using Clink.Services.Localization;
using Clink.UI;
using Microsoft.Win32;

namespace Clink;

public partial class MainWindow : Window
{
    // A folder that is slow to answer (sleeping drive, cold share, archive
    // outage) would stall the dialog while it opens. Give the dialog an
    // initial directory only when a short probe says it's present;
    // otherwise it opens on its last/default folder.
    private string PickFolder(string title, string initial)
    {
        try
        {
            var dialog = new OpenFolderDialog
            {
                Title = title,
                Multiselect = false,
            };
            if (!string.IsNullOrWhiteSpace(initial))
            {
                // Directory.Exists runs on a pool thread so a blocking lookup cannot hold the UI
                // thread. If it times out, the task keeps running and its answer is ignored.
                var probe = Task.Run(() =>
                {
                    try { return Directory.Exists(initial); }
                    catch { return false; }
                });
                // Wait returns false on timeout, so Result is read only once the probe has
                // finished and cannot block.
                if (probe.Wait(300) && probe.Result)
                {
                    dialog.InitialDirectory = initial;
                }
            }

            TestGuard.CheckLaunch("a folder dialog: " + title);

            // ShowDialog returns a nullable bool, and only true means a folder was chosen.
            // Cancelling gives null, as any failure does below.
            return dialog.ShowDialog(this) == true ? dialog.FolderName : null;
        }
        catch (Exception ex)
        {
            _app.SayT("Folder picker failed: {error}", ("error", ex.Message));
            return null;
        }
    }

    private void UpdateArchiveEnabled()
    {
        // Returns quietly if either control is still null.
        if (ArchiveRulesPanel is null || ArchiveCheck is null) return;
        var on = ArchiveCheck.IsChecked == true;
        ArchiveRulesPanel.IsEnabled = on;
        // When archiving is off, the rules stay visible but are dimmed to 0.55 and cannot be
        // edited.
        ArchiveRulesPanel.Opacity = on ? 1.0 : 0.55;
    }

    private void ArchiveChanged(object sender, RoutedEventArgs e)
    {
        UpdateArchiveEnabled();
        // The panel's look follows the box even while loading, but settings are written only
        // outside loading, so filling controls from settings never saves them back.
        if (_loading) return;
        _app.Settings.ArchiveEnabled = ArchiveCheck.IsChecked == true;
        _app.Settings.Save();
        _app.Archive.Reevaluate();
        RefreshArchiveStatus();
    }

    private void ArchivePathBox_LostFocus(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        var settings = _app.Settings;
        // Strips spaces and then quotes at both ends, so a pasted value of "D:\Clips" with its
        // quotes and a trailing space becomes D:\Clips.
        var raw = ArchivePathBox.Text.Trim().Trim('"');
        // A bare drive ("E:") names that drive's current directory, not its
        // root; treat it as the root everywhere the path is used.
        if (raw.Length == 2 && raw[1] == ':' && char.IsAsciiLetter(raw[0]))
        {
            // For example, "E:" becomes "E:\", and the box is updated to show it.
            raw += "\\";
            ArchivePathBox.Text = raw;
        }

        // An empty box clears the archive location.
        var path = raw.Length == 0 ? null : raw;
        // The comparison ignores case, and null matches null, so an unchanged path saves nothing.
        // A pending refusal is cleared only when the box itself lost focus. When a button calls
        // this method, the refusal is kept for that button to show.
        if (string.Equals(path, settings.ArchivePath, StringComparison.OrdinalIgnoreCase))
        {
            if (ReferenceEquals(sender, ArchivePathBox))
            {
                _archiveRefusal = null;
            }
            return;
        }

        // Relative paths such as "Clips\Old", and rooted paths without a drive such as "\Clips",
        // are refused.
        if (path is not null && !Path.IsPathFullyQualified(path))
        {
            _app.Say(ArchiveService.FullPathHintNote);
            RefuseArchivePath(ArchiveService.FullPathHint);
            return;
        }

        if (path is not null && ArchiveService.IsSameFolder(path, settings.ClipsFolder))
        {
            _app.SayT("The archive location cannot be the clips folder itself");
            RefuseArchivePath(L.T("Archive location is the clips folder: pick another folder, share or drive"));
            return;
        }

        // An accepted path replaces any earlier refusal before it is saved.
        _archiveRefusal = null;
        settings.ArchivePath = path;
        settings.Save();
        _app.Archive.Reevaluate();
        RefreshArchiveStatus();
    }

    private void RefuseArchivePath(string reason)
    {
        _archiveRefusal = reason;
        // The counter lets ArchiveNow_Click tell whether its own call to the focus-loss handler
        // produced a refusal.
        _archiveRefusals++;
        // Remembered so an Archive-now press shows its own refusal rather
        // than acting on the path that is still in force.
        _archiveRefusalForArchiveNow = ReferenceEquals(Keyboard.FocusedElement, ArchiveNowButton);
        ArchiveStatus.Text = reason;
        ArchiveStatus.SetResourceReference(TextBlock.ForegroundProperty, "Warn");
        // The rejected text is dropped, and the box shows the saved path again, or nothing if none
        // is saved.
        ArchivePathBox.Text = _app.Settings.ArchivePath ?? "";
    }

    private void ArchiveRulesChanged(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        var settings = _app.Settings;
        // A value that is not a whole number, or is negative, leaves the old setting. In either
        // case the box is rewritten with the value in force, so "-3" turns back into the previous
        // number.
        if (int.TryParse(ArchiveDaysBox.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var days) && days >= 0)
            settings.ArchiveAfterDays = days;
        ArchiveDaysBox.Text = settings.ArchiveAfterDays.ToString(CultureInfo.InvariantCulture);
        // The comma becomes a dot, so "1,5" reads as 1.5. The "0.##" format then shows 2 as "2"
        // and 1.234 as "1.23".
        if (double.TryParse(ArchiveGbBox.Text.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var gb) && gb >= 0)
            settings.ArchiveWhenLocalExceedsGB = gb;
        ArchiveGbBox.Text = settings.ArchiveWhenLocalExceedsGB.ToString("0.##", CultureInfo.InvariantCulture);
        settings.Save();
        _app.Archive.Reevaluate();
        RefreshArchiveStatus();
    }

    private async void ArchiveTest_Click(object sender, RoutedEventArgs e)
    {
        // Commits the box first. Because sender is the button, a refusal from an earlier focus
        // loss survives the unchanged-path branch.
        ArchivePathBox_LostFocus(sender, e);
        if (_archiveRefusal is { } refused)
        {
            _archiveRefusal = null;
            ArchiveStatus.Text = refused;
            ArchiveStatus.SetResourceReference(TextBlock.ForegroundProperty, "Warn");
            return;
        }

        // After the commit, the box holds either the saved path or the newly accepted one.
        var path = ArchivePathBox.Text.Trim().Trim('"');
        // The button stays disabled while the test runs, and the finally block re-enables it even
        // if the test throws.
        ArchiveTestButton.IsEnabled = false;
        ArchiveStatus.Text = L.T("Testing…");
        ArchiveStatus.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
        try
        {
            var (ok, message, _) = await _app.Archive.TestAsync(path);
            ArchiveStatus.Text = message;
            ArchiveStatus.SetResourceReference(TextBlock.ForegroundProperty, ok ? "Good" : "Warn");
        }
        finally
        {
            ArchiveTestButton.IsEnabled = true;
        }
    }

    private void ArchiveNow_Click(object sender, RoutedEventArgs e)
    {
        var before = _archiveRefusals;
        ArchivePathBox_LostFocus(sender, e);
        // Shows a refusal either when this call produced it, or when the earlier focus loss that
        // produced it moved focus to this button.
        if (_archiveRefusals != before || _archiveRefusalForArchiveNow)
        {
            // A refusal is seen in full, whether typed now or arrived from
            // an earlier focus change, rather than acting on the path that
            // is still in force.
            if (_archiveRefusal is { } refused)
            {
                _archiveRefusal = null;
                _archiveRefusalForArchiveNow = false;
                ArchiveStatus.Text = refused;
                ArchiveStatus.SetResourceReference(TextBlock.ForegroundProperty, "Warn");
                return;
            }
        }
        // Uses the saved path, not the box text.
        if (string.IsNullOrWhiteSpace(_app.Settings.ArchivePath))
        {
            _app.SayT("Set an archive location first");
            return;
        }

        TestGuard.CheckLaunch("the archive window");
        new ArchiveWindow(_app) { Owner = this }.ShowDialog();
        // The dialog is modal, so the status is refreshed only after it closes.
        RefreshArchiveStatus();
    }

    private void RefreshArchiveStatus()
    {
        var reachable = _app.Archive.IsReachable;
        // Clips.ArchiveIsBack is called only on a change from unreachable to reachable, with
        // _archiveReachable holding the last state seen.
        if (reachable && !_archiveReachable)
        {
            Clips.ArchiveIsBack();
        }
        _archiveReachable = reachable;

        // Reachability is tracked even before the window loads, but the controls are updated only
        // after it has loaded.
        if (!IsLoaded) return;
        var (text, warn) = _app.Archive.ReadStatus();
        ArchiveStatus.Text = text;
        ArchiveStatus.SetResourceReference(TextBlock.ForegroundProperty, warn ? "Warn" : "Muted");
        var enabled = !string.IsNullOrWhiteSpace(_app.Settings.ArchivePath);
        ArchiveNowButton.IsEnabled = enabled;
        ArchiveNowButton.ToolTip = enabled
            ? L.T("Choose which clips to move to the archive location now")
            : L.T("Set an archive location first");
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // A left-press on the header moves the window, but not when it
        // started on a clickable element: buttons and tabs keep their clicks.
        if (IsOnClickable(e.OriginalSource as DependencyObject, (DependencyObject)sender)) return;

        // DragMove throws unless the left button is down.
        if (e.ButtonState == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }

    // The source walk crosses visuals and non-visual tree parentage.
    private static bool IsOnClickable(DependencyObject source, DependencyObject root)
    {
        // Visual parents are followed for Visual and Visual3D nodes, and logical parents for other
        // nodes such as text elements, which VisualTreeHelper rejects. The walk stops at the
        // header, and a null source means not clickable.
        for (var node = source; node is not null && !ReferenceEquals(node, root);
            node = node is Visual or System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(node)
                : LogicalTreeHelper.GetParent(node))
        {
            if (node is ButtonBase or TabItem)
            {
                return true;
            }
        }

        return false;
    }

    private void Minimize_Click(object sender, RoutedEventArgs e)
    {
        // Any hotkey capture in progress is cancelled before the window leaves view, as HideToTray
        // also does.
        HotkeyEditor.CancelCapture();
        WindowState = WindowState.Minimized;
    }
    /// <summary>
    /// The close button hides the window instead of closing it.
    /// </summary>
    private void Close_Click(object sender, RoutedEventArgs e) => HideToTray();

    public void HideToTray()
    {
        HotkeyEditor.CancelCapture();
        // Bounds are stored only from the Normal state, so minimized or maximized sizes are never
        // saved. Nothing is stored in quiet mode.
        if (WindowState == WindowState.Normal && !QuietMode.Active)
        {
            _app.Settings.WindowX = Left;
            _app.Settings.WindowY = Top;
            _app.Settings.WindowWidth = ActualWidth;
            _app.Settings.WindowHeight = ActualHeight;
        }
        // The pending timed save is replaced by an immediate save.
        _saveTimer.Stop();
        _app.Settings.Save();
        Hide();

        // The balloon appears only the first time this window is hidden.
        if (!_hintShown)
        {
            _hintShown = true;
            var label = _app.ClipHotkeyLabel;
            var message = label is not null
                ? L.T("Press {keys} to save a clip. Right-click the tray icon to quit.", ("keys", L.Ltr(label)))
                : L.T("Add a hotkey under Capture → Hotkeys to save clips. Right-click the tray icon to quit.");
            _app.ShowBalloon(L.T("Clink is still running"), message);
        }
    }

    public void ShowFromTray()
    {
        // In quiet mode the window is revealed in place without being
        // activated.
        if (QuietMode.Active)
        {
            Show();
            QuietMode.ShowWithoutActivating(this);
            // The screenshot checkboxes are synced on every reveal except while loading.
            if (!_loading) SyncScreenshotChecks();
            return;
        }

        Show();
        WindowState = WindowState.Normal;
        if (!_loading) SyncScreenshotChecks();
        Activate();
        // Setting Topmost and clearing it again brings the window to the front without leaving it
        // always on top.
        Topmost = true;
        Topmost = false;
    }
}
