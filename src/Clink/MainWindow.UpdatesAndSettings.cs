using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Runtime.InteropServices.Marshalling;
using System.Windows.Media;
using System.Windows.Forms;
using SystemColors = System.Windows.SystemColors;
using Clink.Capture;
using Clink.Services;
using Clink.Services.Localization;
using Clink.UI;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using ContextMenu = System.Windows.Controls.ContextMenu;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using Label = System.Windows.Controls.Label;
using Application = System.Windows.Application;
using TextBox = System.Windows.Controls.TextBox;
using Binding = System.Windows.Data.Binding;

namespace Clink;

public partial class MainWindow
{
    /// <summary>
    /// The text of the notice about another copy's saved settings: when they were saved, where that copy was
    /// started from and, if any, which settings differ. The name came from disk, so it is isolated from the
    /// surrounding text's direction.
    /// </summary>
    internal static string ImportBannerText(ForeignSettings copy)
    {
        // A null name from disk becomes an empty string, so the notice still reads in one piece.
        var app = L.Isolate(copy.FriendlyName ?? "");
        return copy.Differences.Count == 0
            ? L.T("Clink also has settings saved {saved} by a copy started from inside {app}", ("saved", copy.SavedLocalText), ("app", app))
            : L.T("Clink also has settings saved {saved} by a copy started from inside {app} ({changes})",
                ("saved", copy.SavedLocalText), ("app", app), ("changes", SettingsImport.LabelList(copy.Differences)));
    }

    /// <summary>Takes over the other copy's settings; the buttons come back if the import is still pending
    /// afterwards.</summary>
    void ImportUse_Click(object sender, RoutedEventArgs e)
    {
        // Nothing to import once the choice was made or the notice was declined.
        if (SettingsImport.Pending is not { } copy) return;
        // Both buttons are disabled during the import so a second click can't start it twice.
        ImportUseButton.IsEnabled = ImportDismissButton.IsEnabled = false;
        _app.ImportForeignSettings(copy);
        // The import may leave the settings pending, for example if it could not finish; the
        // buttons come back so the user can try again or decline.
        if (SettingsImport.Pending is not null)
            ImportUseButton.IsEnabled = ImportDismissButton.IsEnabled = true;
    }

    /// <summary>Declines the other copy's settings.</summary>
    void ImportDismiss_Click(object sender, RoutedEventArgs e)
    {
        if (SettingsImport.Pending is { } copy) SettingsImport.Decline(_app.Settings, copy);
    }

    // Shows the capture border's state once it is known; nothing while it is not.
    private void RefreshBorderText()
    {
        var detail = _app.CaptureBorderDetail;
        // While the state is not known, line stays null and the whole panel is collapsed below.
        string? line = !_app.CaptureBorderKnown ? null : _app.CaptureBorder switch
        {
            CaptureBorderState.Hidden => L.T("Yellow capture border: hidden by Clink."),
            CaptureBorderState.UnsupportedOs => L.T("Yellow capture border: shown. Windows 11 or newer is needed to hide it."),
            CaptureBorderState.Denied => L.T(
                "Yellow capture border: shown. Windows didn't let Clink hide it. In Settings > Privacy & security > Screenshot borders, turn on " +
                "\"Screenshot border settings access\", \"Let apps turn off the screenshot border\" and " +
                "\"Let desktop apps turn off the screenshot border\", then pause and resume recording from the tray."),
            CaptureBorderState.Unconfirmed => L.T("Yellow capture border: probably hidden (could not confirm: {detail}).", ("detail", detail)),
            _ => L.T("Yellow capture border: could not be hidden ({detail}).", ("detail", detail)),
        };
        BorderText.Text = line ?? "";
        BorderPanel.Visibility = line is null ? Visibility.Collapsed : Visibility.Visible;
        // The link to the Windows setting is shown only when Windows refused to hide the border.
        BorderSettingsLink.Visibility = line is not null && _app.CaptureBorder == CaptureBorderState.Denied
            ? Visibility.Visible : Visibility.Collapsed;
    }

    private void BorderSettingsLink_Click(object sender, RoutedEventArgs e) => AppController.OpenCaptureBorderSetting();

    // Brings back every notice that was dismissed.
    private void ResetNotices_Click(object sender, RoutedEventArgs e) => _app.ResetDismissedNotices();

    private void RefreshUpdateState()
    {
        var pending = _app.PendingVersion;
        UpdateButton.Content = UpdateButtonText(pending?.ToString() ?? "", pending is not null);
        UpdateButton.Visibility = pending is not null ? Visibility.Visible : Visibility.Collapsed;
        UpdateNowButton.Content = UpdateButtonText(pending?.ToString() ?? "", pending is not null);
        UpdateNowButton.Visibility = pending is not null ? Visibility.Visible : Visibility.Collapsed;

        // An install problem wins over a failed check; either stays on screen for the session.
        var problem = UpdateProblemLine(
            _app.Updater.InstallProblem,
            _app.Updater.LastErrorText,
            _app.Updater.CheckFailed,
            AppController.IsDev,
            _app.Updater.LastErrorIsDevMode);
        UpdateProblemText.Text = problem ?? "";
        UpdateProblemText.Visibility = problem is null ? Visibility.Collapsed : Visibility.Visible;

        var enabled = _app.Updater.UpdatesEnabled;
        // Doc shots keep the check button live even where updates are off.
        CheckUpdateButton.IsEnabled = enabled || AppController.DocShots;
        // With updates off, the auto-update box is forced off and locked, and its tooltip gives
        // the reason.
        if (!enabled && !AppController.DocShots)
        {
            UpdateVersionText.Text = L.T("Clink v{version} · {note}", ("version", L.Ltr(_app.Updater.VersionDisplay)), ("note", NoUpdatesText));
            // Unticking the box from code would fire AutoUpdateChanged and save AutoUpdate as
            // false; raising _loading keeps the stored setting as it was, and the previous value
            // is put back so an outer load is not cut short.
            var wasLoading = _loading;
            _loading = true;
            try { AutoUpdateCheck.IsChecked = false; }
            finally { _loading = wasLoading; }
            AutoUpdateCheck.IsEnabled = false;
            AutoUpdateCheck.ToolTip = NoUpdatesText;
        }
    }

    /// <summary>The label for the Update and Update-now buttons: the pending version, or a plain "Update".
    /// </summary>
    internal static string UpdateButtonText(string version, bool pending)
        => pending ? L.T("Update to v{version}", ("version", L.Ltr(version))) : L.T("verb|Update");

    /// <summary>The line under the version: the install problem if there is one, otherwise the last update
    /// error, worded as a failed check or as an update problem. A dev-mode error on a dev copy shows nothing.
    /// </summary>
    internal static string? UpdateProblemLine(string? installProblem, string? lastError, bool checkFailed, bool isDev, bool lastErrorIsDevMode)
    {
        if (installProblem is null)
        {
            // No install problem and no error: the line is hidden.
            if (lastError is not { } e) return null;
            // A dev-mode error on a dev copy is not a problem worth showing.
            if (isDev && lastErrorIsDevMode) return null;
            // The same error text is worded by what failed; for example, checkFailed true gives
            // "Last check failed: …".
            return checkFailed ? L.T("Last check failed: {error}", ("error", e)) : L.T("Update problem: {error}", ("error", e));
        }
        return installProblem;
    }

    private static Note NoUpdatesNote => Updater.NoUpdatesReason(AppController.IsDev);
    private static string NoUpdatesText => NoUpdatesNote.Shown;

    // Both update buttons install the pending update.
    private void Update_Click(object sender, RoutedEventArgs e) => _app.UpdateNow();

    private void AutoUpdateChanged(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        _app.Settings.AutoUpdate = AutoUpdateCheck.IsChecked == true;
        _app.Settings.Save();
        if (_app.Settings.AutoUpdate) _app.Updater.Wake();
    }

    private void Version_Click(object sender, MouseButtonEventArgs e)
    {
        // A click that has just closed the popup must not reopen it (UtcNow, so a clock change can't
        // break the guard).
        if (DateTime.UtcNow - _versionPopupClosed < TimeSpan.FromMilliseconds(200)) return;
        OpenVersionPopup();
    }

    // Keyboard and screen-reader invoke: opens the popup unless it is already open.
    private void Version_Invoked(object sender, EventArgs e)
    {
        // Invoking again while open would only redraw the contents; the guard keeps it a no-op.
        if (!VersionPopup.IsOpen) OpenVersionPopup();
    }

    private void OpenVersionPopup()
    {
        var up = _app.Updater;
        VersionPopupText.Text = up.Current.IsDevBuild
            ? L.T("Clink v{version} · dev build", ("version", L.Ltr(up.VersionDisplay)))
            : L.T("Clink v{version}", ("version", L.Ltr(up.VersionDisplay)));
        // The same guard as in RefreshUpdateState, so showing the stored value does not fire
        // DevBuildChanged and start a check.
        var wasLoading = _loading;
        _loading = true;
        try { DevBuildCheck.IsChecked = _app.Settings.UseDevBuilds; }
        finally { _loading = wasLoading; }
        var enabled = up.UpdatesEnabled || AppController.DocShots;
        DevBuildCheck.IsEnabled = enabled;
        VersionCheckButton.IsEnabled = enabled;
        DevBuildCheck.ToolTip = enabled ? L.T("Use the latest build from the dev branch instead of the latest release. Dev builds may be unstable; untick to go back to the latest release.") : NoUpdatesText;
        VersionCheckButton.ToolTip = enabled ? null : NoUpdatesText;

        RefreshSydalorPopup();
        VersionPopup.IsOpen = true;
    }

    /// <summary>Redraws the popup's Sydalor rows from <see cref="SydalorPopupModel"/>. Called on opening and
    /// after each change the popup makes.</summary>
    private void RefreshSydalorPopup()
    {
        var settings = _app.Settings;
        // While _sydalorShown is set, the popup follows that state rather than the live sign-in.
        var shown = _sydalorShown ?? _app.SignIn.Current;
        var model = SydalorPopupModel.From(shown, settings.CloudSharingEnabled, ScreenshotUploadCheck.IsChecked == true);
        // Setting the toggle here raises its changed event; the flag keeps
        // SydalorPopupToggle_Changed from treating the redraw as a user choice.
        _syncingPopupSydalor = true;
        try
        {
            SydalorPopupLine.Visibility = Vis(model.Line is not null);
            SydalorPopupLine.Text = model.Line ?? "";
            SydalorPopupToggle.Visibility = Vis(model.ToggleVisible);
            SydalorPopupToggle.Content = SydalorPopupModel.ToggleLabel;
            // The toggle is usable only when the model allows it and the panel's box it drives is
            // usable too.
            SydalorPopupToggle.IsEnabled = model.ToggleEnabled && ScreenshotUploadCheck.IsEnabled;
            SydalorPopupToggle.IsChecked = model.ToggleChecked;
            SydalorPopupLink.Visibility = Vis(model.LinkVisible);
            SydalorPopupLink.Content = SydalorPopupModel.SignInLink;
        }
        finally { _syncingPopupSydalor = false; }
    }

    private void SydalorPopupToggle_Changed(object sender, RoutedEventArgs e)
    {
        // A disabled toggle may still report a change when its state is set; only user changes on
        // an enabled toggle count.
        if (_loading || _syncingPopupSydalor || !SydalorPopupToggle.IsEnabled) return;
        var on = SydalorPopupToggle.IsChecked == true;
        // Turning sharing on closes the popup; the panel's own box carries the change.
        if (on) VersionPopup.IsOpen = false;
        // When the panel's box already matches, setting it would raise nothing, so the popup is
        // redrawn directly; otherwise the box's own handler applies the change.
        if (ScreenshotUploadCheck.IsChecked == on) RefreshSydalorPopup();
        else ScreenshotUploadCheck.IsChecked = on;
    }

    // Closing first, so the popup is gone before focus moves to the token box.
    private void SydalorPopupLink_Click(object sender, RoutedEventArgs e)
    {
        VersionPopup.IsOpen = false;
        FocusTokenBox();
    }

    /// <summary>Shows the first-run sharing choice once, unless Clink is shutting down, the window is
    /// already open or it has been shown before. If the window can't be opened, the choice is put off.
    /// </summary>
    private void ShowSydalorWelcome()
    {
        // Only one welcome window at a time; _welcome is cleared when that window closes.
        if (_welcome is not null || _app.IsShuttingDown || _app.Settings.SydalorWelcomeShown) return;
        // The welcome is centred on the main window, so that window is shown first; if it can't be
        // shown the welcome still opens, on its own in the taskbar.
        try { ShowFromTray(); }
        catch (Exception x) { Log.Warn("welcome: main window: " + x.Message); }
        var model = new SydalorWelcomeModel(_app.WelcomeInitialAutoUpload, _app.ApplyWelcome);
        try
        {
            TestGuard.CheckLaunch("the welcome window");
            var window = new SydalorWelcomeWindow(model, _app.SignIn.Current.Username,
                () => _app.IsShuttingDown);
            // A hidden main window can't own the welcome, so it gets its own taskbar entry
            // instead.
            if (IsVisible) { window.Owner = this; window.WindowStartupLocation = WindowStartupLocation.CenterOwner; }
            else window.ShowInTaskbar = true;
            // Clears _welcome only when it still points at this window, so a later welcome window
            // is not lost.
            window.Closed += (_, _) => { if (_welcome == window) _welcome = null; };
            _welcome = window;
            window.Show();
        }
        catch (Exception x)
        {
            // Without this, a failed launch would leave _welcome set and block every later
            // welcome.
            _welcome = null;
            Log.Error("welcome window", x);
            // Put the choice off rather than answer it.
            model.NotNow();
        }
    }

    private void VersionPopup_Closed(object sender, EventArgs e) => _versionPopupClosed = DateTime.UtcNow;

    /// <summary>Switches between dev builds and releases and checks for updates again — at once, or after
    /// the check that is already running.</summary>
    private async void DevBuildChanged(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        _app.Settings.UseDevBuilds = DevBuildCheck.IsChecked == true;
        _app.Settings.Save();
        if (_app.Settings.UseDevBuilds) _app.SayT("Switched to dev builds - checking…");
        else _app.SayT("Switched to releases - checking…");
        VersionPopup.IsOpen = false;
        VersionText.Text = FooterVersion;
        // A check is already running: remember to check again afterwards rather than start a
        // second check that would return at once.
        if (_checkingUpdate) { _recheckUpdate = true; return; }
        await CheckForUpdatesAsync();
    }

    // The footer's version, marked when the updater follows dev builds. The number is marked left-to-right
    // so right-to-left text around it cannot reorder it.
    private string FooterVersion =>
        _app.Updater.UpdatesEnabled && _app.Settings.UseDevBuilds
            ? L.T("v{version} · dev builds", ("version", L.Ltr(_app.Updater.VersionDisplay)))
            : L.T("v{version}", ("version", L.Ltr(_app.Updater.VersionDisplay)));

    private async void CheckUpdate_Click(object sender, RoutedEventArgs e)
    {
        VersionPopup.IsOpen = false;
        await CheckForUpdatesAsync();
    }

    private async Task CheckForUpdatesAsync()
    {
        // Guards against overlapping checks from the popup button, the dev-build switch and the
        // recheck above.
        if (_checkingUpdate) return;
        var up = _app.Updater;
        if (!up.UpdatesEnabled) { _app.Say(NoUpdatesNote); return; }
        _checkingUpdate = true;
        _app.SayT("Checking…");
        try
        {
            var check = up.CheckNowAsync();
            // Polls every 2 seconds until the check finishes, so a slow check keeps the notice
            // current; a check that fails never ends the loop early, it just completes and is read
            // below.
            while (await Task.WhenAny(check, Task.Delay(2000)) != check)
            {
                var note = up.IsDownloading ? Note.Of("Downloading update…") : Note.Of("Still checking…");
                // The notice is only said again when its text changed; repeating the same text
                // would restart it, so only the visibility deadline is pushed 4 seconds forward.
                if (_app.LastNotice != note.Shown) _app.Say(note);
                else _noticeUntil = DateTime.UtcNow.AddSeconds(4); // refresh the visibility clock only
            }
            var info = await check;
            if (info is null)
            {
                if (up.LastErrorNote is { } failure) _app.SayT("Update check failed: {error}", ("error", failure));
                else _app.SayT("You're up to date (v{version})", ("version", Note.Ltr(up.VersionDisplay)));
                return;
            }
            // Already pending: point at the button that installs it.
            if (_app.PendingVersion is { } pending && pending >= info.Version)
            { _app.SayT("Update v{version} is ready - click '{button}' to restart", ("version", Note.Ltr(info.Version.ToString())), ("button", Note.Of("Update to v{version}", ("version", Note.Ltr(pending.ToString()))))); return; }
            // With auto-update off nothing is downloaded; the release page is the only way to the
            // new version.
            if (!_app.Settings.AutoUpdate)
                { _app.SayT("Clink v{version} is available (auto-update is off) - opening the release page", ("version", Note.Ltr(info.Version.ToString()))); OpenReleasePage(info); return; }
            // Auto-update is on but no update became pending, so the download did not go through;
            // the updater's last error, if any, says why.
            if (up.LastErrorNote is { } reason)
            { _app.SayT("Update v{version} found, but {reason} - opening the release page", ("version", Note.Ltr(info.Version.ToString())), ("reason", reason.WithoutFinalPeriod())); }
            else
                _app.SayT("Update v{version} found, but it could not be downloaded - opening the release page", ("version", Note.Ltr(info.Version.ToString())));
            OpenReleasePage(info);
        }
        finally
        {
            _checkingUpdate = false;
            RefreshUpdateState();
            // A switch between dev builds and releases made while a check was running only sets
            // this flag, so the new channel is checked here once the old check is done; the flag
            // is cleared first so the nested call starts clean.
            if (_recheckUpdate) { _recheckUpdate = false; await CheckForUpdatesAsync(); }
        }
    }

    /// <summary>Opens the release page; says why when it could not be opened.</summary>
    private void OpenReleasePage(UpdateInfo info)
    {
        if (_app.Updater.OpenReleasePage(info) is { } reason) _app.Say(reason);
    }

    private void ThirdPartyNotices_Click(object sender, RoutedEventArgs e)
        => Clink.UI.ThirdPartyNoticesWindow.ShowFor(this);

    /// <summary>Opens a saved clip in the trimmer.</summary>
    internal void OpenTrim(ClipEntry entry) => OpenClip(entry, trim: true);

    /// <summary>Brings forward the window already showing this clip, in the asked mode, or opens a new one:
    /// one saved clip, one window.</summary>
    internal void OpenClip(ClipEntry entry, bool trim)
    {
        // One window per clip: an open one is brought forward in the asked mode instead.
        if (TrimWindow.Find(entry) is { } open) { open.Reveal(trim); return; }
        TestGuard.CheckLaunch("the trim window");
        // Owned by this window only while it is visible; a hidden owner would keep the trimmer out
        // of sight.
        new TrimWindow(entry, trim) { Owner = IsVisible ? this : null }.Show();
    }

    // The settings' Open buttons carry their folder in Tag; the footer's has none and opens the clips
    // folder. The "." makes OpenFolder open the folder itself rather than its parent.
    private void Folder_Click(object sender, RoutedEventArgs e)
        => _app.OpenFolder((sender as FrameworkElement)?.Tag is string { Length: > 0 } folder ? Path.Combine(folder, ".") : null);

    /// <summary>Saves a clip from the replay buffer now.</summary>
    private void ClipNow_Click(object sender, RoutedEventArgs e) => _app.ClipNow();

    // --------------- recording settings -------------

    private void ScheduleRestart()
    {
        if (_loading) return;
        _restartTimer.Stop();
        // Stop then Start restarts the interval, so a burst of changes leads to a single restart.
        _restartTimer.Start();     // applied shortly after the last change, once the user settles
    }

    private void QualityChanged(object sender, RoutedEventArgs e)
    {
        // _filling covers the combos being filled, whose selection changes are not user choices.
        if (_loading || _filling) return;
        var s = _app.Settings;
        s.Resolution = Selected<string>(ResolutionCombo) ?? "1080p";
        // A missing or non-positive selection falls back to 60 fps; the resolution falls back to
        // "1080p" and the codec to "h264".
        s.Fps = Selected<int>(FpsCombo) is > 0 and var fps ? fps : 60;
        var codec = Selected<string>(CodecCombo) ?? "h264";
        // A bitrate is only taken from an enabled combo with a positive value; the last argument
        // tells whether the bitrate combo itself was the one changed.
        if (BitrateCombo.IsEnabled && Selected<int>(BitrateCombo) is > 0 and var rate)
            SetupPresets.PickBitrate(s, rate, sender == BitrateCombo);
        s.Codec = codec;
        s.CaptureCursor = CursorCheck.IsChecked == true;

        s.Save();
        UpdateCodecDescription();
        UpdateEstimates();
        ScheduleRestart();
    }


    private void ReplayLengthCommitted(int seconds)
    {
        if (_loading) return;
        var s = _app.Settings;
        // Saving and restarting only when the length really changed; the hotkey editor's default
        // and the estimates follow the value either way.
        if (s.BufferSeconds != seconds) { s.BufferSeconds = seconds; s.Save(); ScheduleRestart(); }
        HotkeyEditor.DefaultSeconds = seconds;
        UpdateEstimates();
    }

    /// <summary>A hotkey changed in the editor: store and reload the table (it registers at once).</summary>
    private void HotkeysChanged()
    {
        if (_loading) return;
        var s = _app.Settings;
        s.Hotkeys = HotkeyEditor.Actions.ToList();
        // The first action's keys are copied into the single Hotkey field when it has a real key
        // (Vk above 0); a cloned copy keeps the two from sharing one object.
        if (s.Hotkeys.Count > 0 && s.Hotkeys[0].Keys.Vk > 0) s.Hotkey = s.Hotkeys[0].Keys.Clone(); // legacy mirror
        s.Save();
        _app.ReloadHotkeys();
        UpdateScreenshotTab();
    }

    private void AudioChanged(object sender, RoutedEventArgs e)
    {
        // The enabled state follows the boxes whether or not settings are loading.
        UpdateAudioEnabled();
        if (_loading) return;
        DismissAudioSetupBanner(); // any change puts the Audio tab's note away
        var s = _app.Settings;
        s.TrackDesktop = TrackDesktopCheck.IsChecked == true;
        s.TrackGame = TrackGameCheck.IsChecked == true;
        s.TrackMic = TrackMicCheck.IsChecked == true;
        s.TrackVoice = TrackVoiceCheck.IsChecked == true;
        s.Save();
        UpdateEstimates();
        ScheduleRestart();
    }

    private void AudioSourceChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || _filling) return;
        DismissAudioSetupBanner();
        var s = _app.Settings;
        // Any other sender is ignored without saving or restarting.
        if (sender == AllDeviceCombo) s.AllDeviceId = DeviceId(AllDeviceCombo);
        else if (sender == GameCombo) s.GameProcess = ProcessName(GameCombo);
        else if (sender == MicCombo) s.MicDeviceId = DeviceId(MicCombo);
        else if (sender == VoiceCombo) s.VoiceApp = ProcessName(VoiceCombo);
        else return;
        s.Save();
        ScheduleRestart();
    }

    /// <summary>
    /// An empty id means no device chosen and is stored as null.
    /// </summary>
    private static string? DeviceId(ComboBox combo) => Selected<string>(combo) is { Length: > 0 } id ? id : null;
    /// <summary>
    /// An empty process name is stored as "auto".
    /// </summary>
    private static string ProcessName(ComboBox combo) => Selected<string>(combo) is { Length: > 0 } name ? name : "auto";

    // The Audio tab's one-time note: entering the audio group restarts its timer, and leaving the group
    // puts the note away once it has been seen.
    private void AudioGroup_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
    {
        // A note already put away needs no timer.
        if (AudioSetupBanner.Visibility == Visibility.Collapsed) return;
        _bannerTimer.Stop();
        _bannerTimer.Start();
    }

    private void AudioGroup_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
    {
        _bannerTimer.Stop();
        // Leaving only puts the note away once it was recorded as seen; otherwise it stays for the
        // next visit.
        if (_app.Settings.AudioSetupSeen) DismissAudioSetupBanner();
    }

    /// <summary>Records that the Audio tab's one-time note has been seen.</summary>
    private void MarkAudioSetupSeen()
    {
        // Nothing is recorded while loading, for a hidden note, or a second time.
        if (_loading || AudioSetupBanner.Visibility == Visibility.Collapsed || _app.Settings.AudioSetupSeen) return;
        _app.Settings.AudioSetupSeen = true;
        _app.Settings.Save();
    }

    /// <summary>Puts the note away and, unless settings are loading, records it as seen.</summary>
    private void DismissAudioSetupBanner()
    {
        // Null-conditional because this can run before the timer and the note exist.
        _bannerTimer?.Stop();
        if (AudioSetupBanner == null || AudioSetupBanner.Visibility == Visibility.Collapsed) return;
        // Collapsing the note moves everything below it up; the nearest scroll viewer scrolls up by the
        // note's height so the content stays where it was.
        var lift = AudioSetupBanner.ActualHeight + AudioSetupBanner.Margin.Top;
        AudioSetupBanner.Visibility = Visibility.Collapsed;
        // Only the nearest scroll viewer is moved; an offset of 0 is left as is, and the result
        // never goes below 0.
        for (DependencyObject d = AudioSetupBanner; d != null; d = VisualTreeHelper.GetParent(d))
            if (d is ScrollViewer sv)
            {
                if (sv.VerticalOffset > 0) sv.ScrollToVerticalOffset(Math.Max(0, sv.VerticalOffset - lift));
                break;
            }
        if (_loading || _app.Settings.AudioSetupSeen) return;
        _app.Settings.AudioSetupSeen = true;
        _app.Settings.Save();
    }

    private void MiscChanged(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        _app.Settings.ClickSound = ClickSoundCheck.IsChecked == true;
        _app.Settings.Save();
        // The sound plays only when the click-sound box itself was just ticked, as a sample at the
        // current volume.
        if (_app.Settings.ClickSound && sender == ClickSoundCheck) ClickSound.Play(_app.Settings.ClickVolume);
    }

    private void StartupChanged(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        _app.Settings.RunAtStartup = StartupCheck.IsChecked == true;
        _app.Settings.Save();
        // The setting is saved before being applied, so the stored choice holds even if applying
        // fails.
        _app.SetRunAtStartup(_app.Settings.RunAtStartup);
    }

    /// <summary>Any edit in the token box by the user lets Save act (the change is not stored until it does);
    /// the window's own writes to the box don't.</summary>
    private void Token_Changed(object sender, RoutedEventArgs e) { if (!_loading && !_renderingSydalor) TokenSaveButton.IsEnabled = true; }

    private async void TokenSave_Click(object sender, RoutedEventArgs e)
    {
        // Nothing is saved while Clink is shutting down.
        if (_app.IsShuttingDown) return;
        // An empty or whitespace-only token is saved as null.
        var token = TokenBox.Password.Trim();
        _app.SaveManualSydalorToken(token.Length == 0 ? null : token);
        TokenSaveButton.IsEnabled = false;
        UpdateTokenStatus(token);
        UpdateScreenshotTab();
        Clips.RefreshShareButtons();
        // A saved token with sharing on asks for consent if it hasn't been given yet.
        if (token.Length > 0 && _app.Settings.CloudSharingEnabled && !_app.Settings.SydalorConsent)
        {
            // Consent is awaited with errors only logged, since an exception from an async void
            // handler would otherwise go unobserved on the UI thread.
            try { await _app.EnsureSydalorConsentAsync(ConsentContext.TokenSaved); }
            catch (Exception x) { Log.Warn("consent after the token: " + x.Message); }
        }
    }
}
