/*
 * Drives the account card on the App tab, along with the toast, status dot, folder and screenshot
 * settings of the main window. RenderSydalorCard turns a sign-in state into a SydalorCardModel and
 * copies that model onto the card's controls. It then calls UpdateScreenshotTab so the screenshot
 * upload checkboxes follow the same settings. Button handlers ask _app.SignIn to start, cancel,
 * reopen or sign out, and the card is repainted through RefreshSydalorCard. The flags
 * _signOutBusy, _renderingSydalor, _revertingCheck and _askingUploadConsent stop control writes
 * made by code from being saved as user changes or reopening the consent prompt, and folder boxes
 * check a typed or picked path on losing focus, putting back the stored value when it is rejected.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.Windows.Controls.Primitives;
using Clink.Screenshots;
using Clink.Services;
using Clink.Services.Localization;
using Clink.UI;

namespace Clink;

public partial class MainWindow
{
    // ===== Sydalor account card (tab App, top) =====

    private void RenderSydalorCard(SignInState st)
    {
        // Nothing is drawn until _sydalorReady is set, and the state passed in is then not
        // recorded in _sydalorShown either.
        if (!_sydalorReady) return;

        _sydalorShown = st;
        var s = _app.Settings;
        // The model decides every visibility, label and enabled flag from the state, the
        // cloud-sharing setting, the dev flags and the default and stored token names. The rest of
        // this method copies its fields to controls, adding only the sign-out busy override.
        var m = SydalorCardModel.From(st, s.CloudSharingEnabled, AppController.IsDev, AppController.DevToken, SydalorConnect.DefaultTokenName(), s.SydalorTokenName);

        // Taken before _sydalorPanel is overwritten; the token box prefill, the token box clearing
        // and the name box refill below act only on a real panel change.
        var panelChanged = _sydalorPanel != m.Panel;
        var previousPanel = _sydalorPanel;
        _sydalorPanel = m.Panel;
        // AutoExpandToken can only set _tokenExpanded; this method never clears it, so once
        // expanded the token section stays open on the signed-out panel.
        if (m.AutoExpandToken) _tokenExpanded = true;

        // Entering the waiting or expired panels drops any earlier result text, such as a sign-out
        // message, so the message panel below can show only the model's failure text.
        if (m.Panel is SydalorPanel.WaitingForApproval or SydalorPanel.Expired) _sydalorResultText = null;

        // Copied once; while a sign-out runs it disables every action button and replaces the
        // message with the busy status.
        var signOutBusy = _signOutBusy;
        // While this flag is set, setting the plus checkbox below does not save it as a user
        // change in SydalorPlusChanged; the finally clears it even if a control update throws.
        _renderingSydalor = true;
        try
        {
            SydalorSignInButton.Content = SydalorCardModel.SignInLabel;

            // AutomationProperties.Name wins over the label's text; re-set it with every render so a screen reader reads the label actually shown.
            SydalorNameLabel.Text = SydalorCardModel.NameLabel;
            AutomationProperties.SetName(SydalorNameBox, SydalorCardModel.NameLabel);

            SydalorUseTokenLink.Content = SydalorCardModel.UseTokenLink;
            SydalorOpenAgainButton.Content = SydalorCardModel.OpenAgainLabel;
            SydalorCancelButton.Content = SydalorCardModel.CancelLabel;
            SydalorSignOutButton.Content = SydalorCardModel.SignOutLabel;
            SydalorCleanupOpenButton.Content = SydalorCardModel.CleanupOpenLabel;
            SydalorCleanupDismissButton.Content = SydalorCardModel.CleanupDismissLabel;

            SydalorNoTokenHint.Visibility = Vis(m.NoTokenHintVisible);
            // The text is blanked as well as collapsed, so a hidden hint keeps no old words.
            SydalorNoTokenHint.Text = m.NoTokenHintVisible ? SydalorCardModel.NoTokenShareHint : "";

            SydalorSignedInPanel.Visibility = Vis(m.SignedInVisible);
            // SetLive announces only changed, non-empty text, so passing an empty string when
            // hidden clears it silently.
            SetLive(SydalorSignedInText, m.SignedInText ?? "");
            SydalorUnverifiedNote.Visibility = Vis(m.UnverifiedNoteVisible);
            SetLive(SydalorUnverifiedNote, m.UnverifiedNoteVisible ? SydalorCardModel.UnverifiedNote : "");
            SydalorSignOutButton.IsEnabled = m.SignOutEnabled && !signOutBusy;

            SydalorWaitingPanel.Visibility = Vis(m.Panel is SydalorPanel.WaitingForApproval or SydalorPanel.Expired);
            SydalorCodeBox.Visibility = Vis(m.CodeVisible);
            SydalorCodeBox.Text = m.CodeText ?? "";
            SydalorCodeHint.Visibility = Vis(m.CodeHintVisible);
            SydalorCodeHint.Text = m.CodeHintVisible ? SydalorCardModel.CodeCheckHint : "";
            SetLive(SydalorProgressText, m.StatusText ?? "");
            SydalorOpenAgainButton.Visibility = Vis(m.OpenAgainVisible);
            // While the first contact runs (Contacting), cancel is offered by
            // SydalorStartCancelButton instead, so this button hides.
            SydalorCancelButton.Visibility = Vis(m.CancelVisible && !m.Contacting);

            SydalorCancelButton.IsEnabled = m.CancelEnabled && !signOutBusy;

            SydalorStartCancelButton.Content = SydalorCardModel.CancelLabel;
            // The Starting stage swaps the button rather than disabling it, a disabled control drops focus to the window with no indication.
            var kbFocusInStart = SydalorStartCancelButton.IsKeyboardFocusWithin;
            // kbFocusInStart has to be read before this line collapses the button, because a
            // collapsed button no longer holds keyboard focus.
            SydalorStartCancelButton.Visibility = Vis(m.Contacting);
            SydalorStartCancelButton.IsEnabled = m.Contacting && !signOutBusy;

            SydalorStartPanel.Visibility = Vis(m.SignInVisible);
            SydalorStartDetails.Visibility = Vis(m.SignInVisible);
            SydalorSignInButton.IsEnabled = m.SignInEnabled && !signOutBusy;
            SydalorSignInButton.ToolTip = m.SignInDisabledReason;
            // When focus was in the start-cancel button and it has just been hidden, focus goes to
            // the sign-in button so it is not dropped; nothing moves if that button is hidden or
            // disabled.
            if (kbFocusInStart && SydalorStartCancelButton.Visibility != Visibility.Visible &&
                SydalorSignInButton.IsVisible && SydalorSignInButton.IsEnabled)
                SydalorSignInButton.Focus();

            SydalorSignInHint.Visibility = Vis(m.SignInVisible);
            // A disabled reason wins over the normal hint; with neither, the hint is cleared.
            SetLive(SydalorSignInHint, m.SignInDisabledReason
                                   ?? (m.SignInHintVisible ? m.SignInHintText : ""));

            SydalorNameLabel.Visibility = Vis(m.NameBoxVisible);
            SydalorNameBox.Visibility = Vis(m.NameBoxVisible);
            SydalorNameBox.IsEnabled = m.NameBoxEnabled && !signOutBusy;
            // The name box is refilled from the model only on a panel change or when it is empty,
            // and never while it has keyboard focus, so a name being typed survives re-renders.
            if (m.NameBoxVisible && (panelChanged || string.IsNullOrEmpty(SydalorNameBox.Text)) && !SydalorNameBox.IsKeyboardFocusWithin)
                SydalorNameBox.Text = m.NameBoxText;

            // On the signed-out panel the section also stays open after the user expanded it, even
            // when the model does not ask for it, and the link that opens it hides while it shows.
            var tokenShown = m.TokenSectionVisible || (m.Panel == SydalorPanel.SignedOut && _tokenExpanded);
            SydalorTokenSection.Visibility = Vis(tokenShown);
            SydalorUseTokenLink.Visibility = Vis(m.UseTokenLinkVisible && !tokenShown);

            // Prefilled on entry, blanked on a clean exit.
            if (panelChanged)
            {
                if (m.TokenBoxPrefill)
                    TokenBox.Password = s.SydalorToken ?? "";
                else if (previousPanel == SydalorPanel.PastedToken
                      || m.Panel is SydalorPanel.Expired or SydalorPanel.SignedIn)
                    TokenBox.Password = "";
                // Save is disabled on every panel change, whatever happened to the box above.
                TokenSaveButton.IsEnabled = false;
            }

            // justSaved null makes the status line read the stored token.
            UpdateTokenStatus(justSaved: null);

            SydalorPlusCheck.IsEnabled = m.PlusCheckEnabled;
            // Either the account decides the plus value or the stored setting does; the write
            // happens under _renderingSydalor so it is not saved back.
            SydalorPlusCheck.IsChecked = m.PlusCheckValueFromAccount ? m.PlusCheckValue : s.SydalorPlus;
            SydalorPlusNote.Visibility = Vis(m.PlusNote != null);
            SydalorPlusNote.Text = m.PlusNote ?? "";

            // Priority is busy status, then the model's failure text, then the last result in
            // _sydalorResultText; the panel collapses when the chosen text is null or empty.
            var message = signOutBusy ? SydalorCardModel.SignOutBusyStatus : (m.FailureText ?? _sydalorResultText);
            // Warning colours need both model flags and no sign-out in progress, so the busy
            // status always shows in the neutral colours.
            var warning = !signOutBusy && m.MessageIsWarning && m.MessageVisible;
            SydalorMessagePanel.Visibility = Vis(!string.IsNullOrEmpty(message));
            // With the sign-in panel visible it gets 8 units above it, otherwise 10 below it.
            SydalorMessagePanel.Margin = m.SignInVisible ? new Thickness(0, 8, 0, 0) : new Thickness(0, 0, 0, 10);
            // Resource references rather than fixed brushes keep the colours following changes to
            // the Warn, WarnTint, Border and Panel2 resources.
            SydalorMessagePanel.SetResourceReference(Border.BorderBrushProperty, warning ? "Warn" : "Border");
            SydalorMessagePanel.SetResourceReference(Border.BackgroundProperty, warning ? "WarnTint" : "Panel2");
            SetLive(SydalorMessageText, message ?? "");

            SydalorCleanupPanel.Visibility = Vis(m.CleanupVisible);
            SetLive(SydalorCleanupText, m.CleanupText ?? "");

            SydalorCleanupOpenButton.IsEnabled = SydalorCleanupDismissButton.IsEnabled = !signOutBusy;
        }
        finally
        {
            _renderingSydalor = false;
        }

        // Runs after the finally so the screenshot checkboxes reflect the same settings the card
        // was just drawn from.
        UpdateScreenshotTab();
    }

    // Raising LiveRegionChanged unconditionally would announce every repeat of an unchanged status string on each render.
    private static void SetLive(TextBlock tb, string text)
    {
        if (tb.Text == text) return;

        tb.Text = text;
        // No event for empty text, a block that is not visible, or when no automation client
        // listens for live-region changes, so no peer is created for nothing.
        if (text.Length == 0 || !tb.IsVisible || !AutomationPeer.ListenerExists(AutomationEvents.LiveRegionChanged)) return;

        try
        {
            // A peer is created when the element has none yet, so the first announcement is not
            // skipped.
            var peer = UIElementAutomationPeer.FromElement(tb) ?? UIElementAutomationPeer.CreatePeerForElement(tb);
            peer?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
        }
        catch (Exception ex)
        {
            // Announcement failures are only logged; the text has already been set.
            Log.Warn("live region: " + ex.Message);
        }
    }

    /// <summary>
    /// Collapsed, not Hidden, so hidden parts of the card take no layout space.
    /// </summary>
    private static Visibility Vis(bool on) => on ? Visibility.Visible : Visibility.Collapsed;

    private void UpdateTokenStatus(string? justSaved)
    {
        // A freshly saved token can be passed in directly, and null falls back to the stored one.
        // For example "abc" shows the warning status, "eup_x" shows Token saved, and null or an
        // empty string shows Not connected.
        var token = justSaved ?? _app.Settings.SydalorToken;
        if (string.IsNullOrEmpty(token))
        {
            SydalorStatus.Text = L.T("Not connected");
            SydalorStatus.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
        }
        else if (!token.StartsWith("eup_"))
        {
            SydalorStatus.Text = L.T("Saved (tokens usually start with eup_)");
            SydalorStatus.SetResourceReference(TextBlock.ForegroundProperty, "Warn");
        }
        else
        {
            SydalorStatus.Text = L.T("Token saved");
            SydalorStatus.SetResourceReference(TextBlock.ForegroundProperty, "Good");
        }
    }

    private void RefreshSydalorCard()
    {
        // Repaints from the sign-in service's current state; the handlers below call it after
        // changing local fields such as _signOutBusy or _tokenExpanded.
        RenderSydalorCard(_app.SignIn.Current);
    }

    private void SydalorSignIn_Click(object sender, RoutedEventArgs e)
    {
        // Ignored during shutdown or while a sign-out runs, matching the buttons disabled during a
        // sign-out.
        if (_app.IsShuttingDown || _signOutBusy) return;

        // Clears any earlier result so the card shows only the new attempt's status.
        _sydalorResultText = null;
        _app.SignIn.Start(SydalorNameBox.Text);
        // Focus moves to the cancel button so the screen reader announces the change, but only when that button is showing.
        if (SydalorStartCancelButton.IsVisible) SydalorStartCancelButton.Focus();
    }

    private void SydalorCancel_Click(object sender, RoutedEventArgs e)
    {
        if (_app.IsShuttingDown || _signOutBusy) return;
        _app.SignIn.Cancel();
    }

    private void SydalorOpenAgain_Click(object sender, RoutedEventArgs e)
    {
        if (_app.IsShuttingDown || _signOutBusy) return;
        _app.SignIn.OpenApprovePageAgain();
    }

    private async void SydalorSignOut_Click(object sender, RoutedEventArgs e)
    {
        if (_app.IsShuttingDown || _signOutBusy) return;

        // Set and painted before the await, so every action button is disabled and the busy status
        // shows for the whole sign-out.
        _signOutBusy = true;
        _sydalorResultText = null;
        RefreshSydalorCard();

        // A failed sign-out leaves _sydalorResultText null, so after the repaint the card shows
        // the model's failure text or no message.
        try { _sydalorResultText = SydalorCardModel.SignOutText(await _app.SignIn.SignOutAsync()); }
        catch (Exception ex) { Log.Warn("sydalor sign out: " + ex.Message); }
        finally
        {
            // Cleared in finally so an exception cannot leave the card locked.
            _signOutBusy = false;
        }

        // A repaint after shutdown began would bring the sign-in controls back.
        if (_app.IsShuttingDown) return;
        RefreshSydalorCard();
    }

    private void SydalorUseToken_Click(object sender, RoutedEventArgs e)
    {
        // Only shutdown blocks this; expanding the token section is allowed during a sign-out.
        if (_app.IsShuttingDown) return;
        _tokenExpanded = true;
        RefreshSydalorCard();
        // Collapsed→Visible inside the same layout pass leaves the paste box unfocusable until layout settles; defer the focus a tick.
        Dispatcher.BeginInvoke(DispatcherPriority.Input, () => TokenBox.Focus());
    }

    private void SydalorCleanupOpen_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Whatever TestGuard.Start returns is disposed at once, and a failure to open the page
            // is only logged.
            TestGuard.Start(new ProcessStartInfo("https://sydalor.pics/sharex") { UseShellExecute = true })?.Dispose();
        }
        catch (Exception ex)
        {
            Log.Warn("sydalor cleanup page: " + ex.Message);
        }
    }

    private void SydalorCleanupDismiss_Click(object sender, RoutedEventArgs e)
    {
        if (_app.IsShuttingDown) return;

        _app.SignIn.DismissRemoteCleanup();
    }

    private void SydalorSite_Click(object sender, RoutedEventArgs e)
    {
        // Any failure to open the page is ignored.
        try { TestGuard.Start(new ProcessStartInfo("https://sydalor.pics/") { UseShellExecute = true }); }
        catch { }
    }

    private void SydalorPlusChanged(object sender, RoutedEventArgs e)
    {
        // Skips writes made by code: while settings load, while controls are filled, or during a
        // card render.
        if (_loading || _filling || _renderingSydalor) return;
        _app.Settings.SydalorPlus = SydalorPlusCheck.IsChecked == true;
        _app.Settings.Save();
    }

    private void UpdateToastLabels()
    {
        // Returns while those labels are not yet created. Slider values are truncated to whole
        // numbers before formatting.
        if (ToastRecordingLabel == null || ToastScreenshotLabel == null) return;
        ToastClipLabel.Text = L.Duration((int)ToastClipSlider.Value);
        ToastSharedLabel.Text = L.Duration((int)ToastSharedSlider.Value);
        ToastRecordingLabel.Text = L.Duration((int)ToastRecordingSlider.Value);
        ToastScreenshotLabel.Text = L.Duration((int)ToastScreenshotSlider.Value);
    }

    private void ToastChanged(object sender, RoutedEventArgs e)
    {
        // Labels update even during load so they match slider values set by code, but settings are
        // written only for user changes.
        UpdateToastLabels();
        if (_loading || _filling) return;
        var s = _app.Settings;
        // With nothing selected, bottom-right is stored.
        s.ToastPosition = Selected<string>(ToastPositionCombo) ?? "bottom-right";
        s.ToastClip.Enabled = ToastClipCheck.IsChecked == true;
        s.ToastClip.Seconds = (int)ToastClipSlider.Value;
        s.ToastShared.Enabled = ToastSharedCheck.IsChecked == true;
        s.ToastShared.Seconds = (int)ToastSharedSlider.Value;
        s.ToastRecording.Enabled = ToastRecordingCheck.IsChecked == true;
        s.ToastRecording.Seconds = (int)ToastRecordingSlider.Value;
        s.ToastScreenshot.Enabled = ToastScreenshotCheck.IsChecked == true;
        s.ToastScreenshot.Seconds = (int)ToastScreenshotSlider.Value;
        // Saved after a short delay so dragging a slider is not a file write per pixel.
        ScheduleSave();
    }

    private void ToastPreview_Click(object sender, RoutedEventArgs e)
    {
        // The clicked element's Tag picks which toast kind to preview; without a string Tag the
        // clip toast is shown.
        _app.Toasts.Preview((sender as FrameworkElement)?.Tag as string ?? "clip");
    }

    private void DotChanged(object sender, RoutedEventArgs e)
    {
        if (DotPositionCombo == null || DotCheck == null) return;
        // The position list is enabled only while the dot is on, and this runs even during load.
        DotPositionCombo.IsEnabled = DotCheck.IsChecked == true;
        if (_loading || _filling) return;
        _app.Settings.StatusDot = DotCheck.IsChecked == true;
        _app.Settings.StatusDotPosition = Selected<string>(DotPositionCombo) ?? "top-right";
        _app.Settings.Save();
        // Saved and applied at once, unlike the toast settings, which wait for ScheduleSave.
        _app.ApplyStatusDot();
    }

    // Enter in a folder box accepts the path like tabbing out, the behaviour a screen-reader user expects from a path field and the way the lost-focus handler is meant to be reached.
    private void PathBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        (sender as UIElement)?.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
        // Marked handled so Enter is not also processed further, for example by a default button.
        e.Handled = true;
    }

    private void ClipsFolderBox_LostFocus(object sender, RoutedEventArgs e)
    {
        // Ignored while loading and when AppController.DocShots is set, so filling the box from
        // code never changes the folder.
        if (_loading || AppController.DocShots) return;
        var s = _app.Settings;
        // Surrounding spaces and quotes are stripped, so a pasted quoted path such as "D:\Clips"
        // is accepted.
        var path = ClipsFolderBox.Text.Trim().Trim('"');
        // An empty box, or the current folder compared case-insensitively, puts back the stored
        // text and changes nothing.
        if (path.Length == 0 || string.Equals(path, s.ClipsFolder, StringComparison.OrdinalIgnoreCase))
        {
            ClipsFolderBox.Text = s.ClipsFolder;
            return;
        }

        if (!Path.IsPathFullyQualified(path))
        {
            _app.SayT("Use a full path for the clips folder, e.g. {example}", ("example", Note.Ltr(@"D:\Clips")));
            ClipsFolderBox.Text = s.ClipsFolder;
            return;
        }

        // Rejected when ArchiveService.IsSameFolder reports it as the archive folder.
        if (!string.IsNullOrWhiteSpace(s.ArchivePath) && ArchiveService.IsSameFolder(path, s.ArchivePath))
        {
            _app.SayT("The clips folder cannot be the archive location");
            ClipsFolderBox.Text = s.ClipsFolder;
            return;
        }

        // Creating the folder first proves it can be used; any failure is reported and the old
        // path is put back.
        try { Directory.CreateDirectory(path); }
        catch (Exception ex) { _app.SayT("Cannot use that folder: {error}", ("error", ex.Message)); ClipsFolderBox.Text = s.ClipsFolder; return; }

        // The setting is saved before the library reloads from the new folder and recordings are
        // recovered. The screenshot box is then refreshed from ScreenshotService.FolderFor, which
        // reads these settings, and a restart is scheduled.
        s.ClipsFolder = path;
        s.Save();
        _app.Library.Load(path);
        _app.RecoverRecordingsAsync();
        _app.SayT("Clips folder changed");
        ScreenshotFolderBox.Text = ScreenshotService.FolderFor(s);
        ScheduleRestart();
    }

    private void BrowseClips_Click(object sender, RoutedEventArgs e)
    {
        var path = PickFolder(L.T("Local clips folder"), _app.Settings.ClipsFolder);
        // A null result leaves the box and the settings untouched.
        if (path == null) return;
        ClipsFolderBox.Text = path;
        // Reuses the lost-focus handler so a picked path passes the same checks as a typed one.
        ClipsFolderBox_LostFocus(sender, e);
    }

    private void UpdateScreenshotTab()
    {
        // Sign in happens on the App tab now, this only decides whether the upload checkboxes may be ticked.
        if (ScreenshotOptions == null) return;

        var s = _app.Settings;
        var primary = AppController.ScreenshotHotkeyLabelFor(s.Hotkeys);
        var edit = AppController.ScreenshotEditHotkeyLabelFor(s.Hotkeys);
        // Signed in here means only that a token is stored, not the sign-in service's state.
        var signedIn = !string.IsNullOrWhiteSpace(s.SydalorToken);
        var allowed = s.CloudSharingEnabled;
        ScreenshotUploadCheck.IsEnabled = signedIn && allowed;
        // The hint shows only when sharing is allowed but no token is stored.
        ScreenshotTokenHint.Visibility = (signedIn || !allowed) ? Visibility.Collapsed : Visibility.Visible;
        // Copy-link also needs the upload box to be ticked.
        ScreenshotCopyLinkCheck.IsEnabled = signedIn && allowed && ScreenshotUploadCheck.IsChecked == true;

        // An open version popup is refreshed too so it matches.
        if (VersionPopup.IsOpen) RefreshSydalorPopup();

        // Each of the four sentences is translated on its own and joined by a template, so a
        // missing hotkey swaps in its own sentence; key names are passed through L.Ltr.
        ScreenshotHotkeyHint.Text = L.T("{first} {second} {third} {fourth}",
            ("first", primary != null ? L.T("Hotkey: {keys} takes a screenshot.", ("keys", L.Ltr(primary))) : L.T("No hotkey is set for screenshots.")),
            ("second", edit != null ? L.T("{keys} edits the last one.", ("keys", L.Ltr(edit))) : L.T("No hotkey is set for editing the last one.")),
            ("third", L.T("The defaults are {screenshotKeys} and {editKeys}. Change them under Capture → Hotkeys.",
                ("screenshotKeys", L.Ltr("PrintScreen")), ("editKeys", L.Ltr("Shift+PrintScreen")))),
            ("fourth", L.T("With Edit on screen, draw on the chosen area and press Enter or Done to save; Esc steps back, then throws it away.")));
    }

    private void ScreenshotModeChanged(object sender, SelectionChangedEventArgs e)
    {
        // Only the combo's own selection counts; SelectionChanged bubbles up from nested
        // selectors, and the OriginalSource check filters those out.
        if (_loading || !ReferenceEquals(e.OriginalSource, ScreenshotModeCombo)) return;
        if (ScreenshotModeCombo.SelectedItem is not ComboBoxItem item) return;
        var mode = item.Tag as string;
        // Items without a string Tag, or that are disabled, are not stored; the mode is normalised
        // before saving.
        if (mode == null || !item.IsEnabled) return;
        _app.Settings.ScreenshotMode = ScreenshotModes.Normalize(mode);
        _app.Settings.Save();
    }

    // The upload checkbox shows as ticked only while consent has been given.
    internal static (bool Upload, bool CopyLink) ScreenshotChecksFor(Settings s)
        => (s.ScreenshotUpload && s.SydalorConsent, s.ScreenshotCopyLink);

    private void SyncScreenshotChecks()
    {
        // Does nothing while a consent prompt is open, so the pending tick is not overwritten.
        if (ScreenshotOptions == null || _askingUploadConsent) return;
        var (upload, copyLink) = ScreenshotChecksFor(_app.Settings);

        // Guard the writes so they never trigger the consent dialog or rewrite settings.
        var saved = _revertingCheck;
        // The earlier value is restored rather than cleared, so a call from inside another guarded
        // block keeps that guard.
        _revertingCheck = true;
        try
        {
            ScreenshotUploadCheck.IsChecked = upload;
            ScreenshotCopyLinkCheck.IsChecked = copyLink;
        }
        finally { _revertingCheck = saved; }

        UpdateScreenshotTab();
    }

    private async void ScreenshotOptionChanged(object sender, RoutedEventArgs e)
    {
        // Checkbox writes made by code under _revertingCheck are ignored.
        if (_loading || _revertingCheck) return;

        var s = _app.Settings;

        // Consent is asked only when the box is ticked while upload is still off in settings; an
        // upload already on needs no prompt.
        if (ScreenshotUploadCheck.IsChecked == true && !s.ScreenshotUpload)
        {
            // While this is set, SyncScreenshotChecks leaves the checkbox alone during the await.
            _askingUploadConsent = true;
            bool consented;
            try { consented = await _app.EnsureSydalorConsentAsync(ConsentContext.ScreenshotUploadSetting); }
            finally { _askingUploadConsent = false; }

            // On refusal the box is unticked under the guard so this handler does not run again,
            // and no setting is saved.
            if (!consented)
            {
                _revertingCheck = true;
                try { ScreenshotUploadCheck.IsChecked = false; }
                finally { _revertingCheck = false; }
                UpdateScreenshotTab();
                return;
            }
        }

        // Copy-image and loupe are read on every change, but upload and copy-link are written only
        // by their own box, so clicking one never changes the other.
        s.ScreenshotCopyImage = ScreenshotCopyCheck.IsChecked == true;
        s.ScreenshotLoupe = ScreenshotLoupeCheck.IsChecked == true;
        if (ReferenceEquals(sender, ScreenshotUploadCheck)) s.ScreenshotUpload = ScreenshotUploadCheck.IsChecked == true;
        if (ReferenceEquals(sender, ScreenshotCopyLinkCheck)) s.ScreenshotCopyLink = ScreenshotCopyLinkCheck.IsChecked == true;
        s.Save();
        UpdateScreenshotTab();
    }

    // Sign-in and the token box live on the App tab, so this link switches there.
    private void ScreenshotTokenLink_Click(object sender, RoutedEventArgs e) => FocusTokenBox();

    private void FocusTokenBox()
    {
        Tabs.SelectedItem = AppTab;
        // Deferred so the tab switch has landed before focus moves; a collapsed token section falls back to the Sign-in button.
        Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
        {
            if (SydalorTokenSection.Visibility == Visibility.Visible) { TokenBox.Focus(); return; }
            if (SydalorSignInButton.IsVisible && SydalorSignInButton.IsEnabled) SydalorSignInButton.Focus();
        });
    }
    private void ScreenshotFolderBox_LostFocus(object sender, RoutedEventArgs e)
    {
        if (_loading || AppController.DocShots) return;
        var s = _app.Settings;
        var path = ScreenshotFolderBox.Text.Trim().Trim('"');
        // An empty box clears any custom folder and shows what FolderFor returns for the cleared
        // setting; the reset is announced only if a custom folder was set.
        if (path.Length == 0)
        {
            if (s.ScreenshotsFolder != null) { s.ScreenshotsFolder = null; s.Save(); _app.SayT("Screenshots folder reset"); }
            ScreenshotFolderBox.Text = ScreenshotService.FolderFor(s);
            return;
        }
        // Typing the folder already in effect changes nothing, even when that is the default and
        // no custom folder is stored.
        if (string.Equals(path, ScreenshotService.FolderFor(s), StringComparison.OrdinalIgnoreCase)) { ScreenshotFolderBox.Text = ScreenshotService.FolderFor(s); return; }
        if (!Path.IsPathFullyQualified(path))
        {
            _app.SayT("Use a full path for the screenshots folder, e.g. {example}", ("example", Note.Ltr(@"D:\Screenshots")));
            ScreenshotFolderBox.Text = ScreenshotService.FolderFor(s);
            return;
        }
        // Creating the folder proves it can be used; on failure the error is reported and the
        // folder in effect is shown again.
        try { Directory.CreateDirectory(path); }
        catch (Exception ex) { _app.SayT("Cannot use that folder: {error}", ("error", ex.Message)); ScreenshotFolderBox.Text = ScreenshotService.FolderFor(s); return; }

        // Unlike the clips folder, no library reload or restart follows.
        s.ScreenshotsFolder = path;
        s.Save();
        ScreenshotFolderBox.Text = path;
        _app.SayT("Screenshots folder changed");
    }

    private void BrowseScreenshots_Click(object sender, RoutedEventArgs e)
    {
        // The picker starts at the folder in effect, custom or default.
        var path = PickFolder(L.T("Screenshots folder"), ScreenshotService.FolderFor(_app.Settings));
        if (path == null) return;
        ScreenshotFolderBox.Text = path;
        ScreenshotFolderBox_LostFocus(sender, e);
    }

    private void OpenScreenshots_Click(object sender, RoutedEventArgs e) => _app.OpenScreenshotsFolder();

    private void BrowseArchive_Click(object sender, RoutedEventArgs e)
    {
        // A picked path goes through ArchivePathBox_LostFocus, the same route as a typed one.
        var path = PickFolder(L.T("Archive location (NAS share, mapped drive or folder)"), _app.Settings.ArchivePath);
        if (path == null) return;
        ArchivePathBox.Text = path;
        ArchivePathBox_LostFocus(sender, e);
    }
}
