using System.Diagnostics;
using Clink.Capture;
using Clink.Engine;
using Clink.Services.Localization;
using Clink.UI;

namespace Clink.Services;

internal sealed partial class AppController : IDisposable
{
    public void TogglePause()
    {
        if (!Settings.ClipsEnabled)
        {
            ClipsOffNotice();
            return;
        }

        // The pause flag flips before the engine is stopped or started, so the notices and the
        // tray text below read the new state.
        IsPaused = !IsPaused;
        if (IsPaused)
        {
            // The recording wish ends before the engine stops, and the cause is recorded as Pause.
            EndRecordingWish(EngineStopCause.Pause);
            StopEngine();
            SayT("Recording paused");
        }
        else
        {
            // With Game-only mode on and no game process yet, resuming only arms the engine. The
            // notice says so instead of claiming that recording has started.
            if (GameOnly && _gamePid == 0)
            {
                SayT("Recording resumed: waiting for a game");
            }
            else
            {
                SayT("Recording resumed");
            }
            _announceGame = CurrentGame; // resuming on a game already on the screen: announce that game's shortcuts
            StartEngine(); // waiting for a game in Game-only mode
        }

        if (_pauseItem != null)
        {
            _pauseItem.Text = PauseItemText;
        }

        RaiseStateChanged();
    }

    private string PauseItemText => IsPaused ? L.T("Resume recording") : L.T("Pause recording");

    /// <summary>The event log gets the English sentence; the notice and its listeners get the shown one.</summary>
    public void Say(Note note) { var text = note.Shown; LastNotice = text; Log.Info("notice: " + note.English); Notice?.Invoke(text); }

    public void SayT(string key, params (string, object)[] args) => Say(Note.Of(key, args));

    /// <summary>What the engine last reported about hiding the capture border; unknown until it says.</summary>
    public CaptureBorderState CaptureBorder { get; private set; } = CaptureBorderState.Unknown;
    public bool CaptureBorderKnown { get; private set; }
    public event Action? CaptureBorderChanged;

    /// <summary>The rule for showing the border notice: only for a state that reports something (not
    /// Unknown or Unconfirmed), only while the tester has not dismissed it, and at most once a run.
    /// Pure on purpose, so that it can be checked without the rest of the app.</summary>
    internal static bool ShouldNotify(CaptureBorderState state, bool dismissed, bool shownThisRun) =>
        state is not (CaptureBorderState.Unknown or CaptureBorderState.Unconfirmed) && !dismissed && !shownThisRun;

    private void OnCaptureBorder(CaptureBorderState state, string detail)
    {
        CaptureBorder = state;
        CaptureBorderDetail = detail;
        CaptureBorderKnown = true;
        CaptureBorderChanged?.Invoke();

        // A state that reports nothing, a dismissed notice, or one already shown this run updates
        // the state without showing a toast.
        if (!ShouldNotify(state, Settings.CaptureBorderNoticeDismissed, _borderNoticeShownThisRun))
        {
            return;
        }
        ShowBorderToast(state);
    }

    private void ShowBorderToast(CaptureBorderState state)
    {
        // The flag is set before the toast is shown, so a second border report this run shows
        // nothing even if the toast fails.
        _borderNoticeShownThisRun = true;
        Action dismiss = () =>
        {
            Settings.CaptureBorderNoticeDismissed = true;
            Settings.Save();
        };
        var (title, body) = BorderNoticeTexts(state);
        // The settings button is offered only for Denied, because only then can the user turn the
        // setting on.
        Toasts.ShowBorderNotice(title, body, dismiss,
            state == CaptureBorderState.Denied ? OpenCaptureBorderSetting : null);
    }

    /// <summary>The title and body of the border notice for each state.</summary>
    internal static (string Title, string Body) BorderNoticeTexts(CaptureBorderState state) => state switch
    {
        CaptureBorderState.UnsupportedOs => (L.T("Yellow border around the screen?"), L.T("Windows 11 is needed to hide it. Not in your clips.")),
        CaptureBorderState.Denied => (L.T("Yellow border around the screen?"), L.T("Allow it in Windows settings, then pause/resume.")),
        _ => (L.T("Couldn't hide the capture border"), L.T("Clips are unaffected. Details: Capture tab, log.")),
    };

    /// <summary>Opens the graphics-capture privacy page, where the tester sets the toggle from denied
    /// to allowed.</summary>
    internal static void OpenCaptureBorderSetting()
    {
        try
        {
            // UseShellExecute is required so that the ms-settings: URI is opened through the shell
            // protocol handler.
            TestGuard.Start(new ProcessStartInfo("ms-settings:privacy-graphicscapturewithoutborder") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Log.Warn($"Could not open ms-settings:privacy-graphicscapturewithoutborder: {ex.Message}");
        }
    }

    /// <summary>Clears the dismissed flags of the border notice and the delete confirmation.
    /// Kept apart from <see cref="ResetDismissedNotices"/> so that they are checked without an engine.</summary>
    internal static void ClearDismissedFlags(Settings s)
    {
        s.CaptureBorderNoticeDismissed = false;
        s.ClipDeleteConfirmDismissed = false;
    }

    /// <summary>Brings every dismissible notice back. If the known border state still calls for its
    /// notice it is shown now, otherwise the tester is told that dismissed notices will show again.</summary>
    public void ResetDismissedNotices()
    {
        ClearDismissedFlags(Settings);
        // The per-run guard is cleared as well, so the border toast can reappear in this run.
        _borderNoticeShownThisRun = false;
        Settings.Save();
        // Any open border toast is closed first, so the reset cannot leave two on screen.
        Toasts.CloseKind("border");
        // Dismissed and shown-this-run are passed as false because both were just cleared. Only
        // the state itself decides.
        if (CaptureBorderKnown && ShouldNotify(CaptureBorder, false, false))
        {
            ShowBorderToast(CaptureBorder);
            return;
        }
        SayT("Dismissed notices will show again.");
    }

    private void RaiseStateChanged()
    {
        UpdateTray();
        if (_recordItem != null)
        {
            _recordItem.Text = RecordItemText;
        }
        // The dot is refreshed only while both the dot and clips are enabled. Otherwise it stays
        // as it is.
        if (_dot != null && Settings.StatusDot && Settings.ClipsEnabled)
        {
            // The colour light is a convenience: a bad refresh keeps the current dot instead of
            // taking the app down.
            try { _dot.Apply(State, IsManualRecording); } catch { }
        }
        StateChanged?.Invoke();
    }

    private void MigrateHotkeys()
    {
        // Saves once after a migration so that the migrated settings are kept, and logs what
        // changed.
        if (Settings.Migrated)
        {
            Settings.Save();
            if (Settings.SchemaMigrated)
            {
                Log.Info("settings: migrated to schema 3");
            }
            if (Settings.OfferedHotkeyDefaults.Count > 0)
            {
                Log.Info("settings: hotkey defaults offered (" + string.Join(", ", Settings.OfferedHotkeyDefaults) + ")" + (Settings.AddedHotkeyDefaults.Count > 0 ? ", added: " + string.Join(", ", Settings.AddedHotkeyDefaults) : ", none added (their keys or actions were taken)"));
            }
        }
        // Tell the tester what the main hotkey does now, or that it still needs a key; the notice is
        // kept so that it can be shown again.
        Note? hotkeyNote;
        if (Settings.MainHotkeyAssigned)
        {
            // The key label is wrapped as left-to-right text so that it reads correctly in
            // right-to-left languages.
            Note fullReplay = Note.Of("{keys} now saves the full replay. Change it under Capture → Hotkeys", ("keys", Note.Ltr("Alt+C")));
            Say(fullReplay);
            _hotkeyNotice = fullReplay.Shown;

        }
        else if (Settings.MainHotkeyNeedsSetup)
        {
            Note mainNeedsKey = Note.Of("Set your main hotkey under Capture → Hotkeys: it saves the full replay");
            Say(mainNeedsKey);
            _hotkeyNotice = mainNeedsKey.Shown;
        }
        // Seeded screenshot hotkeys are announced the same way.
        hotkeyNote = SeededHotkeyNote(Settings);
        if (hotkeyNote != null)
        {
            Say(hotkeyNote);
            string shown = hotkeyNote.Shown;
            _hotkeyNotice = _hotkeyNotice == null ? shown : _hotkeyNotice + "\n" + shown;
        }
    }

    /// <summary>The text of the seeded screenshot hotkey notice, if there is one.</summary>
    internal static string? SeededHotkeyNotice(Settings s) => SeededHotkeyNote(s)?.Shown;

    /// <summary>The notice for a screenshot hotkey that was added to this profile as a default: none
    /// when screenshots are off, or in the dev build without dev hotkeys.</summary>
    private static Note? SeededHotkeyNote(Settings s)
    {
        // The && binds more tightly than ||. Screenshots off, or a dev build without dev hotkeys,
        // gives no notice.
        if (!s.ScreenshotsEnabled || IsDev && !DevHotkeys)
        {
            return null;
        }
        // Only one seeded notice is given, and the plain screenshot hotkey is checked first.
        if (s.AddedHotkeyDefaults.Contains("screenshot", StringComparer.OrdinalIgnoreCase))
        {
            // The stated default is used when no bound key label is found.
            string keys = ScreenshotHotkeyLabelFor(s.Hotkeys) ?? "PrintScreen";
            return Note.Of("{keys} now takes a Clink screenshot — change it under Capture → Hotkeys", ("keys", Note.Ltr(keys)));
        }
        if (s.AddedHotkeyDefaults.Contains("screenshot-edit-last", StringComparer.OrdinalIgnoreCase))
        {
            string keys = ScreenshotEditHotkeyLabelFor(s.Hotkeys) ?? "Shift+PrintScreen";
            return Note.Of("{keys} now edits your last Clink screenshot — change it under Capture → Hotkeys", ("keys", Note.Ltr(keys)));
        }
        return null;
    }

    /// <summary>
    /// In the dev build without dev hotkeys, the list is empty, so Rebind registers nothing.
    /// </summary>
    private IReadOnlyList<HotkeyAction> ActiveHotkeys => IsDev && !DevHotkeys ? [] : BindableHotkeys(Settings);

    /// <summary>The hotkeys actually registered: the user's own list, minus the ones whose feature is
    /// switched off. The rows stay in <see cref="Settings.Hotkeys"/> (turning a feature back on must
    /// restore what was assigned); only the global registration is filtered: a screenshot chord must
    /// not screenshot with screenshots off, and the reverse for clips.</summary>
    internal static IReadOnlyList<HotkeyAction> BindableHotkeys(Settings s) => s.Hotkeys
        .Where(h =>
        {
            var c = CommandFor(h.Action);
            if (c == HotkeyCommand.Unknown)
            {
                return false; // unknown actions are never registered: see OnHotkey
            }

            // Each command is gated only by the toggle of its own feature, clips or screenshots.
            return IsScreenshotCommand(c) ? s.ScreenshotsEnabled : s.ClipsEnabled;
        })
        .ToList();

    /// <summary>Rebinds the configured hotkeys. In the dev build without dev hotkeys nothing is
    /// registered: the production hotkeys would steal the user's keys from the installed app.</summary>
    public void ReloadHotkeys()
    {
        Hotkeys.Rebind(ActiveHotkeys);
        UpdateTrayHotkey();
    }

    /// <summary>The label of the Clip shortcut: the main hotkey, else the first extra one that clips.</summary>
    public string? ClipHotkeyLabel => ClipHotkeyLabelFor(Settings.Hotkeys);

    internal static string? ClipHotkeyLabelFor(IReadOnlyList<HotkeyAction> hotkeys)
    {
        // The tray shows the main hotkey even when it saves the full replay rather than a clip: it is still the main.
        if (hotkeys.Count > 0 && hotkeys[0].Keys.Vk > 0)
        {
            return hotkeys[0].Keys.ToString();
        }
        // Main lost its key (or never had one): the first extra that clips.
        return hotkeys.Skip(1).FirstOrDefault(h => Hotkeys.IsClip(h.Action) && h.Keys.Vk > 0)?.Keys.ToString();
    }

    private string ClipTrayText => ClipHotkeyLabel is { } keys ? L.T("Clip now ({keys})", ("keys", L.Ltr(keys))) : L.T("Clip now");

    /// <summary>The commands a hotkey can carry, derived from its action text in one place so that
    /// the registration, the wndproc and the tray cannot disagree about what an action is.</summary>
    internal enum HotkeyCommand { Unknown, Clip, Pause, ShareLast, Screenshot, ScreenshotEditLast, Record }

    /// <summary>
    /// A null or blank action counts as Clip. Matching ignores case and surrounding spaces, so "
    /// Share " means ShareLast.
    /// </summary>
    internal static HotkeyCommand CommandFor(string action) => (action ?? "").Trim().ToLowerInvariant() switch
    {
        "clip" or "" => HotkeyCommand.Clip,
        "pause" => HotkeyCommand.Pause,
        // 'share' and 'share-last' are the same command. 'record' starts or ends the recording.
        "share" or "share-last" => HotkeyCommand.ShareLast,
        "record" => HotkeyCommand.Record,
        // Screenshot commands are independent of the clip engine and are registered under their own
        // ScreenshotsEnabled gate.
        "screenshot" => HotkeyCommand.Screenshot,
        "screenshot-edit-last" => HotkeyCommand.ScreenshotEditLast,
        _ => HotkeyCommand.Unknown,
    };

    private static bool IsScreenshotCommand(HotkeyCommand c) => c is HotkeyCommand.Screenshot or HotkeyCommand.ScreenshotEditLast;

    /// <summary>A global hotkey fired: runs the command its action names.</summary>
    private void OnHotkey(HotkeyAction a)
    {
        switch (CommandFor(a.Action))
        {
            case HotkeyCommand.Pause:
                TogglePause();
                // TogglePause runs first, so IsPaused here is the new state. The toast appears
                // only when the main window is not in front and recording toasts are on.
                if (!MainWindowInFront && Settings.ToastRecording.Enabled)
                {
                    // Resuming while a game is already running shows no toast, because that game's
                    // shortcuts are announced instead.
                    if (IsPaused || CurrentGame == null)
                    {
                        Toasts.ShowNotice(IsPaused ? L.T("Recording paused") : L.T("Recording resumed"),
                            IsPaused ? L.T("Press {keys} to resume", ("keys", L.Ltr(a.Keys.ToString()))) : GameOnly ? L.T("Waiting for a game") : L.T("Replay buffer restarted"), IsPaused);
                    }
                }
                break;
            case HotkeyCommand.ShareLast: ShareLast(); break;
            case HotkeyCommand.Record: ToggleRecording(); break;
            case HotkeyCommand.Screenshot: Screenshots.CaptureRegion(Clink.Screenshots.ScreenshotTrigger.Hotkey); break;
            case HotkeyCommand.ScreenshotEditLast: Screenshots.EditLast(); break;
            case HotkeyCommand.Clip:
                // Seconds of 0 or less means the whole replay buffer.
                ClipNow(a.Seconds > 0 ? a.Seconds : null);
                break;
            default:
                // An action it does not know never falls back to Clip: clipping on a hotkey you did
                // not ask for is worse than losing its keys.
                Log.Warn($"hotkey: unknown action '{a.Action}' on {a.Keys}: ignored");
                break;
        }
    }

    /// <summary>Why there is no engine to clip from, in the words the notice and the toast show.</summary>
    private Note NotRecordingNote(bool waitingForGame)
    {
        // The checks run in order of precedence: restarting, then paused, then waiting for a game,
        // then an engine error.
        if (_restarting)
        {
            return Note.Of("Clink is restarting");
        }
        if (IsPaused)
        {
            return Note.Of("Recording is paused");
        }
        if (waitingForGame)
        {
            return Note.Of("Not recording: waiting for a game");
        }
        var error = Engine.ErrorInfo;
        // An error is not reported while the engine is still starting.
        if (error is not null && !_starting)
        {
            return Note.Of("Recording failed: {error}", ("error", EngineStatusText.ErrorNote(error)));
        }
        return Note.Of("Not recording yet");
    }

    /// <summary>Saves a clip from the replay buffer, optionally only its last seconds.</summary>
    public async void ClipNow(int? seconds = null)
    {
        if (!Settings.ClipsEnabled)
        {
            ClipsOffNotice();
            return;
        }

        if (_restarting || !Engine.IsRunning)
        {
            // Waiting for a game is not an error: it is said as 'not recording, waiting for a game'.
            bool waitingForGame = !IsPaused && GameOnly && _gamePid == 0;
            var refusal = NotRecordingNote(waitingForGame);
            // Stamps the refusal so that a Share last pressed within 3 seconds shares nothing,
            // rather than an older clip in place of the one that was not saved.
            _clipRefusedAt = DateTime.UtcNow;
            Say(refusal);
            if (!MainWindowInFront)
            {
                if (Settings.ClickSound) ClickSound.PlayError();
                NotifyProblem(L.T("Clip not saved"),
                    waitingForGame
                        ? L.T("Not recording: waiting for a game. If your game is not detected, add it under Capture → Recording → Custom apps.")
                        : refusal.Shown, false);
            }
            return;
        }

        // Two presses less than 700 ms apart count as one: the second press is dropped silently,
        // with no notice and no toast.
        if ((DateTime.UtcNow - _lastClipAt).TotalMilliseconds < 700)
        {
            return;
        }

        // The exchange claims the single save slot: only one save runs at a time, and a press
        // during a save is dropped. The finally block always returns the slot to 0.
        if (Interlocked.Exchange(ref _saving, 1) == 1)
        {
            return; // a save is already in progress
        }
        _lastClipAt = DateTime.UtcNow;
        // A failed save completes the task with null: a Share last meanwhile must then know
        // that no clip is being waited for.
        _clipRefusedAt = DateTime.MinValue;
        // Continuations run asynchronously, so a Share last awaiting this task does not run inside
        // this save's completion call.
        var saved = new TaskCompletionSource<ClipEntry?>(TaskCreationOptions.RunContinuationsAsynchronously);
        _saveTask = saved.Task;
        if (Settings.ClickSound) ClickSound.Play(Settings.ClickVolume);
        try
        {
            // Zero or negative seconds mean the whole buffer. Otherwise the value is held to
            // 1..3600, so 5000 becomes 3600.
            int? length = seconds is > 0 ? Math.Clamp(seconds.Value, 1, 3600) : null;
            var clip = await Engine.SaveClipAsync(length, CurrentGame);
            var entry = Library.Add(clip.Path, clip.DurationSeconds, clip.SizeBytes, clip.Game, clip.AudioTracks);
            // The result is set as soon as the entry exists, before the notices, so a waiting
            // Share last gets this clip even if a later step throws. Once a result is set, the
            // later TrySetResult(null) in finally has no effect.
            saved.TrySetResult(entry); // Share last waiting on this very save: it shares this clip
            SayT("Clip saved ({seconds}s)", ("seconds", clip.DurationSeconds.ToString("0", L.FormatCulture)));
            Toasts.ShowClipSaved(entry);
            Archive.NotifyClipSaved();
            ClipSaved?.Invoke(entry);
            // A non-blocking full collection runs after a save, and does not stall the UI thread.
            GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, blocking: false);
        }
        catch (Exception ex)
        {
            Log.Error("Save clip", ex);
            SayT("Clip failed: {error}", ("error", UserText.NoteOf(ex)));
            NotifyProblem(L.T("Clip not saved"), UserText.Of(ex), false);
        }
        finally
        {
            // On failure this completes the task with null. The awaiting Share last then stops
            // instead of hanging or sharing a different clip.
            saved.TrySetResult(null); // a Share last waiting meanwhile never waits indefinitely
            _saving = 0;
        }
    }

    /// <summary>Shares the newest clip, or the one still being saved: what Clip now was just pressed for.</summary>
    public async void ShareLast()
    {
        if (!Settings.ClipsEnabled)
        {
            ClipsOffNotice();
            return;
        }
        ClipEntry? target;
        if (!Settings.CloudSharingEnabled)
        {
            // With cloud sharing off, only a clip that already has a link can be shared.
            var newest = Interlocked.CompareExchange(ref _saving, 1, 1) == 1 || DateTime.UtcNow - _clipRefusedAt < TimeSpan.FromSeconds(3) ? null : NewestShareable();
            if (string.IsNullOrEmpty(newest?.SydalorLink))
            {
                Say(CloudOffNote);
                Log.Info("share-last: cloud sharing is off");
                NotifyProblem(L.T("Cloud sharing is off"), CloudOffText, UserNotificationState.FullScreenInFront());
                return;
            }
        }
        // A save in progress takes precedence over the newest clip in the library. Share last
        // waits for the clip that the user just asked for.
        if (Interlocked.CompareExchange(ref _saving, 1, 1) == 1 && _saveTask is { } inProgress) // a save is running: share its clip
        {
            // Null here means the save failed. That failure was already reported by ClipNow, so
            // nothing more is said.
            target = await inProgress;
            if (target is null)
            {
                Log.Info("share-last: the clip being saved failed; nothing shared");
                return; // failing without sharing anything else
            }
        }
        else if (DateTime.UtcNow - _clipRefusedAt < TimeSpan.FromSeconds(3))
        {
            // Clip now saved nothing a moment ago: sharing an older clip instead of it is what this refusal avoids.
            Log.Info("share-last: the clip just pressed was not saved; nothing shared");
            return;
        }
        else
        {
            target = NewestShareable();
        }
        bool shared = false;
        bool joined = false;
        bool dropped = false;
        // A reason reported by the share, shown in the problem toast.
        string? afterCopy = null;
        if (target is null)
        {
            SayT("No clips to share yet");
        }
        else
        {
            // If an upload of this clip is already joined, the share attaches to it. That counts
            // as being handled, so no problem toast is shown for it.
            joined = _uploads.TryGetValue(target, out var u) && u.Joined;

            shared = await ShareAsync(target, consentContext: ConsentContext.ShareLast, afterCopy: reason => afterCopy = reason);
            var outcome = LastShareOutcome;
            // When the file share opens or consent is declined, the user already saw the outcome.
            // A problem toast would repeat it.
            dropped = outcome is ShareOutcome.FileShareOpened or ShareOutcome.Declined;
        }
        // A reason reported by the share takes priority over the general status notice and ends
        // the method.
        if (afterCopy != null)
        {
            NotifyProblem(L.T("Clip not uploaded"), afterCopy, UserNotificationState.FullScreenInFront());
            return;
        }
        // LastNotice is the newest shown notice, whichever call set it. The toast appears only
        // when there is text and no other path has explained the result.
        if (!shared && !joined && !dropped && LastNotice.Length > 0)
        {
            // Nothing was shared and nothing else told the tester why: show the status notice.
            NotifyProblem(L.T("Clip not uploaded"), LastNotice, UserNotificationState.FullScreenInFront());
        }
    }

    /// <summary>The newest clip the tester could still want a link to, never the recording light's
    /// own placeholder.</summary>
    private ClipEntry? NewestShareable() => Library.Entries.FirstOrDefault(e => !IsRecordingEntry(e) && (e.IsShared || e.IsArchived || e.Exists));

    /// <summary>Why Cloud will not take this clip, taken from numbers rather than from the file:
    /// null when both limits hold.</summary>
    internal static string? ShareRefusalFor(long size, double duration, bool plus)
        => ShareSizeOver(size, plus) ? OverLimitNote(plus).Shown : ShareLengthRefusalFor(duration, plus);

    /// <summary>What Cloud says when it refuses a clip over its size or its length: the same notice
    /// for both, with the limits of the plan the tester has.</summary>
    private static Note OverLimitNote(bool plus)
    {
        var (size, seconds, _) = Capabilities.SydalorLimits(plus);
        // Minutes use integer division, so for example 90 seconds shows as 1 min.
        var args = new[] { ("size", Note.Size(size)), ("minutes", (object)(seconds / 60)) };
        return plus ? Note.Of("Over Sydalor Plus's limit ({size} / {minutes} min)", args) : Note.Of("Over Sydalor's free limit ({size} / {minutes} min)", args);
    }

    /// <summary>Only the length half of <see cref="ShareRefusalFor"/>.</summary>
    internal static string? ShareLengthRefusalFor(double duration, bool plus)
        => duration > Capabilities.SydalorLimits(plus).Seconds ? OverLimitNote(plus).Shown : null;

    /// <summary>Only the size half of <see cref="ShareRefusalFor"/>.</summary>
    internal static bool ShareSizeOver(long size, bool plus) => size > Capabilities.SydalorLimits(plus).Bytes;

    /// <summary>The notice for a clip over Cloud's limits: the limits, and the clip's own size and
    /// length.</summary>
    internal static string ShareRefusalNotice(long size, double duration, bool plus)
        => ShareRefusalNoteFor(size, duration, plus).Shown;

    private static Note ShareRefusalNoteFor(long size, double duration, bool plus)
    {
        var (limit, seconds, _) = Capabilities.SydalorLimits(plus);
        // The length is rounded up and never goes below zero. For example, 61.2 s becomes 62,
        // which shows as 1:02.
        int length = (int)Math.Ceiling(Math.Max(0, duration));
        var args = new[] { ("limit", Note.Size(limit)), ("minutes", (object)(seconds / 60)), ("size", Note.Size(size)), ("length", $"{length / 60}:{length % 60:00}") };
        // A duration of 0 or less means the length is unknown, so that wording leaves the length
        // out.
        if (plus)
        {
            return duration > 0
                ? Note.Of("Sydalor Plus accepts up to {limit} / {minutes} min; this clip is {size} / {length} - trim it first", args)
                : Note.Of("Sydalor Plus accepts up to {limit} / {minutes} min; this clip is {size} - trim it first", args);
        }
        // Only free users are told about the plan checkbox. The label is localized and passed in
        // as its own argument.
        var withLabel = args.Append(("label", L.T("I have Sydalor+"))).ToArray();
        return duration > 0
            ? Note.Of("Sydalor free accepts up to {limit} / {minutes} min; this clip is {size} / {length} - trim it, or tick '{label}' if you do", withLabel)
            : Note.Of("Sydalor free accepts up to {limit} / {minutes} min; this clip is {size} - trim it, or tick '{label}' if you do", withLabel);
    }
}
