using Clink.Engine;
using Microsoft.Win32;
using System.IO;
using Clink.Services.Localization;

namespace Clink.Services;

/// <summary>
/// The whole product as one object: engine + hotkeys + archive + library + toasts + tray, and the one place that can
/// start and stop a recording. The window, the tray menu and a global hotkey are the same three doors into it.
/// </summary>
internal sealed partial class AppController : IDisposable
{
    /// <summary>Cut a text to what the shell shows, never between a surrogate pair, and close every directional
    /// embedding the cut left open (at most six).</summary>
    internal static string CutForShell(string text, int limit)
    {
        if (text.Length <= limit) return text;
        // The ellipsis needs one slot, so the head starts at most limit-1 long and shrinks until
        // it, the ellipsis and the closing marks all fit.
        for (var cut = limit - 1; cut > 0; cut--)
        {
            // A cut right after a high surrogate would split a pair and leave a lone half at the
            // end.
            if (char.IsHighSurrogate(text[cut - 1])) continue;
            var head = text.Substring(0, cut);
            var open = 0;
            foreach (var ch in head)
            {
                // LRE, RLE, LRO and RLO each open an embedding; PDF closes the latest open one and
                // is ignored when none is open.
                if (ch is '\u202A' or '\u202B' or '\u202D' or '\u202E') open++;
                else if (ch == '\u202C' && open > 0) open--;
            }
            // At most six closing marks are appended; deeper nesting is left open. For example,
            // limit 10 with two embeddings open needs a head of at most 7 chars.
            open = Math.Min(open, 6);
            if (head.Length + 1 + open <= limit) return head + "…" + new string('\u202C', open);
        }
        // No cut fits, or the limit is 1 or less: only the ellipsis is returned, even when that is
        // longer than the limit.
        return "…";
    }

    /// <summary>Re-reads the hotkey-bearing tray texts and which tray items are shown.</summary>
    public void UpdateTrayHotkey()
    {
        if (_clipItem is not null) _clipItem.Text = ClipTrayText;
        if (_screenshotItem is not null) _screenshotItem.Text = ScreenshotTrayText;
        if (_screenshotEditItem is not null) _screenshotEditItem.Text = ScreenshotEditTrayText;
        ApplyTrayVisibility();
    }

    /// <summary>Which tray groups are shown: the clip items, the share item, the screenshot items.</summary>
    internal static (bool clips, bool share, bool screenshots) TrayVisibility(Settings s) =>
        (s.ClipsEnabled, s.ClipsEnabled && s.CloudSharingEnabled, s.ScreenshotsEnabled);

    void ApplyTrayVisibility()
    {
        // The share item needs clips as well as cloud sharing, so turning clips off hides it even
        // with sharing on.
        var (clips, share, screenshots) = TrayVisibility(Settings);
        if (_statusItem is not null) _statusItem.Visible = clips;
        if (_clipItem is not null) _clipItem.Visible = clips;
        if (_recordItem is not null) _recordItem.Visible = clips;
        if (_pauseItem is not null) _pauseItem.Visible = clips;
        if (_openFolderItem is not null) _openFolderItem.Visible = clips;
        if (_shareLastItem is not null) _shareLastItem.Visible = share;
        if (_screenshotItem is not null) _screenshotItem.Visible = screenshots;
        if (_screenshotEditItem is not null) _screenshotEditItem.Visible = screenshots;
    }

    /// <summary>In a right-to-left language the shell lays a text out by its first strong character, so it gets a
    /// right-to-left mark in front.</summary>
    internal static string RtlFirst(string text) =>
        !L.IsRtl || text.Length <= 0 ? text : "\u200F" + text;

    public void ShowBalloon(string title, string text)
    {
        if (IsQuiet) return;
        // Notify-icon balloon text is capped by the shell, so it is cut here with the embeddings
        // kept balanced.
        text = CutForShell(text, 250);
        // The mark goes in after the cut, so the text may come out one char past the 250 limit.
        title = RtlFirst(title);
        text = RtlFirst(text);
        if (TestGuard.Active && _tray is not null) TestGuard.CheckLaunch("a tray balloon: " + title);
        // A balloon is best effort; a failure from the tray icon must not reach the caller.
        try { _tray?.ShowBalloonTip(3000, title, text, System.Windows.Forms.ToolTipIcon.None); }
        catch { }
    }

    public void Quit(bool userInitiated = true)
    {
        // Quit may be called from any thread; the work runs on the UI dispatcher, where the
        // questions and the shutdown belong.
        _ui.BeginInvoke(new Action(() => QuitAsync(userInitiated)));
    }

    async void QuitAsync(bool userInitiated)
    {
        // A quit that arrives while a question is open is remembered; whoever asked the question decides with it.
        if (_quitAsking)
        {
            // A non-user (forced) quit is kept apart so the asker can retry the question in forced
            // mode.
            if (!userInitiated) _forcedQuitPending = true;
            else _userQuitPending = true;
            return;
        }
        // The editor is asked before anything stops, so a cancel leaves the recording and the
        // engine untouched.
        if (!await ResolveEditorForQuitAsync(userInitiated))
        {
            Log.Info("Quit cancelled from the screenshot editor");
            return;
        }
        try
        {
            StopRecordingForExit(true);
            Dispose();
        }
        finally
        {
            // In finally, so the app still shuts down when stopping or disposing throws.
            System.Windows.Application.Current.Shutdown();
        }
    }

    /// <summary>Let an open screenshot editor decide about its unsaved work before quitting: <c>false</c> cancels the
    /// quit. A forced quit that came in during a cancelled question asks again as a forced one.</summary>
    async Task<bool> ResolveEditorForQuitAsync(bool userInitiated)
    {
        // Set when a language restart already had the editor answer, so its Quit does not ask a
        // second time.
        if (_editorResolvedForExit) return true;
        // A test's fake question comes first; without one, only an open editor is asked.
        var ask = LanguageEditorAsk;
        if (ask is null)
        {
            var editor = _screenshotEditor;
            if (editor is not null && editor.IsOpen) ask = ui => editor.ConfirmQuitAsync(ui, false);
        }
        if (ask is null) return true;
        var go = true;
        _quitAsking = true;
        try
        {
            go = await ask(userInitiated);
            if (!go && _forcedQuitPending)
            {
                Log.Info("quit: a forced quit came in during the question: saving a copy and quitting");
                // The user cancelled, but a forced quit arrived meanwhile: asking again with
                // userInitiated false lets the editor save a copy instead of blocking.
                go = await ask(false);
            }
        }
        catch (Exception ex)
        {
            // A failing question keeps go true, so the quit goes ahead.
            Log.Error("quit: screenshot editor", ex);
        }
        finally
        {
            // The pending flags are cleared whatever the outcome, so a stale quit cannot act on a
            // later question.
            _quitAsking = false;
            _forcedQuitPending = false;
            _userQuitPending = false;
        }
        return go;
    }

    /// <summary>The session is ending: let the screenshot editor save a copy of its work, waiting at most three
    /// seconds while the dispatcher keeps running.</summary>
    internal void SaveEditorForSessionEnd()
    {
        var editor = _screenshotEditor;
        if (editor is null || !editor.IsOpen) return;
        try
        {
            // Both flags false: not user initiated, and not for a language restart.
            var saving = editor.ConfirmQuitAsync(false, false);
            var until = DateTime.UtcNow.AddSeconds(3);
            while (!saving.IsCompleted && DateTime.UtcNow < until)
            {
                // Each pass pushes a nested frame that the Background-priority callback ends, so
                // the dispatcher keeps pumping the editor's async save while this method blocks.
                var frame = new System.Windows.Threading.DispatcherFrame();
                _ui.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() => frame.Continue = false));
                System.Windows.Threading.Dispatcher.PushFrame(frame);
            }
            if (!saving.IsCompleted) Log.Warn("session end: the screenshot editor's save did not finish within 3 s");
        }
        catch (Exception ex)
        {
            Log.Error("session end: screenshot editor", ex);
        }
    }

    public void Dispose()
    {
        // Dispose can come from QuitAsync and from elsewhere; the flag makes a second call do
        // nothing.
        if (_disposed) return;
        _disposed = true;
        Log.Info("Quitting");
        // Cancelling first tells background work to wind down before the waits below.
        _cts.Cancel();
        // Pending saves and share copies are given up to ExitStopLimit each before the hotkeys,
        // archive and engine go away.
        try { WaitForSaves(ExitStopLimit); }
        catch (Exception ex) { Log.Warn("Exit: saves: " + ex.Message); }
        try { WaitForShareCopies(ExitStopLimit); }
        catch (Exception ex) { Log.Warn("Exit: share copies: " + ex.Message); }
        try { _signIn?.Shutdown(); }
        catch (Exception ex) { Log.Warn("Exit: sign-in: " + ex.Message); }
        _timer?.Stop();
        SydalorClient.UploadTooLarge -= OnUploadTooLarge;
        SettingsImport.PendingChanged -= OnImportPending;
        SystemEvents.DisplaySettingsChanged -= OnDisplayChanged;
        SystemEvents.PowerModeChanged -= OnPowerModeChanged;
        // Each teardown step is guarded on its own, so one failure cannot skip the rest.
        try { Hotkeys.Uninstall(); } catch { }
        try { Archive.Stop(); } catch { }
        try { ShareCache.DisposeCurrent(); } catch { }
        try { _screenshots?.CancelUploads(ExitStopLimit); }
        catch (Exception ex) { Log.Warn("Exit: screenshot uploads: " + ex.Message); }
        try { Toasts.CloseAll(); } catch { }
        try { _dot?.Close(); _dot = null; } catch { }
        try { Updater.Dispose(); } catch { }
        try { Engine.Dispose(); } catch { }
        // Runs after the engine is disposed, so a recording it finished on exit can still reach
        // the library.
        AddFinishedRecordingOnExit();
        if (_tray is not null)
        {
            // Hiding the icon before disposing it keeps a stale icon from staying in the
            // notification area.
            _tray.Visible = false;
            _tray.Dispose();
            _tray = null;
        }
        try { _trayIcon?.Dispose(); _trayIcon = null; } catch { }
        // Released last, so a new instance cannot start while this one still holds the engine or
        // the tray.
        ReleaseSingleInstance();
    }

    /// <summary>The question for a restart that would end a running recording; a test answers it instead of opening
    /// the message box. Null in production, where the message box asks the user.</summary>
    internal Func<System.Windows.Window?, string, System.Windows.MessageBoxResult>? LanguageRestartAsk { get; set; }

    /// <summary>The screenshot editor's question about its unsaved work, for quitting and for the language restart:
    /// <c>true</c> goes on, <c>false</c> cancels. A test fakes it; null asks the real editor when one is open.</summary>
    internal Func<bool, Task<bool>>? LanguageEditorAsk { get; set; }

    /// <summary>A test's stand-in for <see cref="Quit"/>; null in production, so <see cref="Quit"/> runs for real.</summary>
    internal Action<bool>? QuitOverride { get; set; }

    /// <summary>Restart into the picked language. Refused while a restart or a shutdown is under way; a running
    /// recording is asked about first, then an open screenshot editor. Returns false when nothing restarts.</summary>
    internal bool RestartForLanguage(System.Windows.Window? owner)
    {
        if (!_ui.CheckAccess())
        {
            // Called off the UI thread, the restart is posted and true is returned at once, before
            // the real outcome is known.
            _ui.BeginInvoke(new Func<bool>(() => RestartForLanguage(owner)));
            return true;
        }

        if (LanguageRestartRefused()) return false;

        var askedRecording = false;
        if (IsManualRecording)
        {
            // Only a manual recording is asked about; the restart ends it.
            if (!AskRecordingQuestion(owner)) return false;
            askedRecording = true;
            // The question was modal: something else may have started a restart or the shutdown meanwhile.
            if (LanguageRestartRefused()) return false;
        }

        var back = LanguageEditorAsk;
        if (back is null)
        {
            var editor = _screenshotEditor;
            // true as the second argument marks the question as being for the language restart.
            if (editor is not null && editor.IsOpen) back = userInitiated => editor.ConfirmQuitAsync(userInitiated, true);
        }
        if (back is null) return RestartNowForLanguage();

        // While the editor's question runs, a second restart is refused and a Quit that comes in is remembered.
        _importInProgress = true;
        if (_importItem is not null) _importItem.Enabled = false;
        // Makes QuitAsync record an incoming Quit instead of acting on it, so AfterEditorQuestion
        // can decide.
        _quitAsking = true;
        Task<bool> asked;
        try
        {
            asked = back(true);
        }
        catch (Exception ex)
        {
            Log.Warn("language: the screenshot editor's question failed: " + ex.Message);
            asked = Task.FromResult(false);
        }

        // A question already answered finishes here, so the caller gets the real result; otherwise
        // true means the outcome is still pending.
        if (asked.IsCompletedSuccessfully) return AfterEditorQuestion(asked.Result, owner, askedRecording);
        AfterEditorQuestionAsync(asked, owner, askedRecording);
        return true;
    }

    /// <summary>Ask the question about a recording the restart would stop: <c>true</c> only when the user chose to
    /// restart and end it.</summary>
    bool AskRecordingQuestion(System.Windows.Window? owner)
    {
        var text = L.T("A recording is running. Restarting Clink ends it and saves what was recorded, and the replay buffer is cleared.\n\nRestart Clink to change the language?");
        System.Windows.MessageBoxResult answer;
        if (LanguageRestartAsk is not null)
        {
            answer = LanguageRestartAsk(owner, text);
        }
        else
        {
            TestGuard.CheckLaunch("a message box (restart for the language)");
            answer = Clink.UI.Dialog.Show(owner, text, System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Question, System.Windows.MessageBoxResult.No, "Clink");
        }
        return answer == System.Windows.MessageBoxResult.Yes;
    }

    async void AfterEditorQuestionAsync(Task<bool> asked, System.Windows.Window? owner, bool askedRecording)
    {
        bool go;
        try { go = await asked; }
        catch (Exception ex) { Log.Warn("language: the screenshot editor's question failed: " + ex.Message); go = false; }
        AfterEditorQuestion(go, owner, askedRecording);
    }

    bool AfterEditorQuestion(bool go, System.Windows.Window? owner, bool askedRecording)
    {
        // A shutdown began during the question: only the question state is reset and nothing
        // restarts.
        if (_disposed || _exiting)
        {
            _quitAsking = false;
            _forcedQuitPending = false;
            _userQuitPending = false;
            return false;
        }
        var editorGo = go;
        var forcedCameIn = false;
        var userCameIn = false;
        // A recording started while the editor's question was open is asked about now, unless a Quit came in.
        // A failing question counts as a cancel.
        try
        {
            // Skipped when a quit came in, since that quit wins anyway, and when the recording was
            // already asked about before the editor.
            if (go && !_forcedQuitPending && !_userQuitPending && !askedRecording && IsManualRecording)
            {
                go = AskRecordingQuestion(owner);
                if (!go) Log.Info("language: the restart was cancelled at the recording question (asked after the screenshot editor's)");
            }
        }
        catch (Exception ex) { Log.Warn("language: the recording question failed: " + ex.Message); go = false; }
        finally
        {
            // The pending flags are read before being cleared, so the decision below sees what
            // came in during either question.
            forcedCameIn = _forcedQuitPending; userCameIn = _userQuitPending;
            _quitAsking = false; _forcedQuitPending = false; _userQuitPending = false;
        }
        if (_disposed || _exiting) return false;
        // A plain Quit counts only when the editor agreed; a forced one counts even when the
        // editor cancelled.
        if (forcedCameIn || userCameIn && editorGo)
        {
            // Quit, plain or forced, came in during a question: quit instead of restarting, keeping each Quit's own meaning.
            Log.Info(forcedCameIn ? "language: a forced quit came in during the question: quitting instead of restarting"
                                  : "language: Quit came in during the question: quitting instead of restarting");
            // Marks the editor as done so Quit does not ask it again; after a cancel, Quit asks
            // once more.
            _editorResolvedForExit = editorGo;
            var ask = !forcedCameIn;
            // A user Quit keeps its question; a forced one passes false so the editor saves a copy
            // instead.
            if (QuitOverride is not null) QuitOverride(ask); else Quit(ask);
            return false;
        }
        if (!go)
        {
            Log.Info("language: the restart was cancelled at a question");
            // The import flag set before the question is cleared only on this path; the quit and
            // restart paths keep it set.
            _importInProgress = false;
            if (_importItem is not null) _importItem.Enabled = true;
            return false;
        }
        _editorResolvedForExit = editorGo;
        return RestartNowForLanguage();
    }

    bool LanguageRestartRefused()
    {
        if (!_importInProgress && !_quitAsking && !IsShuttingDown) return false;
        Log.Info("language: a restart is under way or Clink is shutting down: this request is refused");
        if (!_disposed) SayT("Clink is restarting");
        return true;
    }

    /// <summary>Save the settings, stop and relaunch. When the relaunch fails, everything is put back and the new
    /// language waits for the next start.</summary>
    bool RestartNowForLanguage()
    {
        _importInProgress = true;
        if (_importItem is not null) _importItem.Enabled = false;
        // Read before StopForRestart so a failed relaunch can put the engine back the way it was.
        var wasRunning = Engine.IsRunning;
        var devLanguage = DevLanguage;
        if (devLanguage is not null)
        {
            // The dev override is dropped so the relaunch uses the saved language, and restored if
            // the relaunch fails.
            DevLanguage = null;
            Log.Info("language: restarting without --dev-language " + devLanguage);
        }
        // Saved before stopping, so the relaunched process reads the new language.
        Settings.Save();
        StopForRestart(false);
        if (RestartClink(out var error)) return true;
        DevLanguage = devLanguage;
        ContinueAfterFailedRestart(wasRunning);
        var note = Note.Of("Clink could not restart itself ({error}), so the new language applies the next time Clink starts", ("error", error));
        Say(note);
        ShowBalloon("Clink", note.Shown);
        return false;
    }

    internal string RecordingsFolder => Path.Combine(Settings.ClipsFolder, "Recordings");

    /// <summary>Whether a path lies directly in the recordings folder. The comparison folds case, matching Windows'
    /// own rule for file names.</summary>
    internal bool IsRecordingFile(string? path)
    {
        if (string.IsNullOrEmpty(path)) return false;
        try
        {
            // Both sides are made full and lose a trailing backslash, so relative paths and
            // "folder\" compare equal. Subfolders do not match.
            return string.Equals((Path.GetDirectoryName(Path.GetFullPath(path)) ?? "").TrimEnd('\\'),
                Path.GetFullPath(RecordingsFolder).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    internal bool IsRecordingEntry(ClipEntry e) => e.IsRecording || IsRecordingFile(e.Path);

    void AddRecording(string path, double duration, long size, string? game, string[]? audioTracks)
    {
        var existing = Library.Find(path);
        if (existing is not null)
        {
            // A file the library already has is only flagged as a recording, never added twice.
            if (!existing.IsRecording) { existing.IsRecording = true; Library.Update(existing); }
            return;
        }
        Library.Add(path, duration, size, game, audioTracks, isTrim: false, sourcePath: null, isRecording: true);
    }

    bool AwaitingTechnicalRestart => DateTime.UtcNow < _technicalRestartUntil;

    bool RecordingQueued => DateTime.UtcNow < _recordWhenReadyUntil;

    /// <summary>
    /// The label says stop while a start is only queued, since the next press cancels it.
    /// </summary>
    string RecordItemText => !Engine.IsRecording && !_wantRecording && !RecordingQueued
        ? L.T("Start recording")
        : L.T("Stop recording");

    string? RecordHotkeyLabel => Settings.Hotkeys
        .FirstOrDefault(h => string.Equals((h.Action ?? "").Trim(), "record", StringComparison.OrdinalIgnoreCase) && h.Keys.Vk > 0)
        ?.Keys.ToString();

    /// <summary>The one record button behind the window, the tray and the hotkey. A press while a stop is finishing
    /// or within 700 ms of the last one is answered, not acted on.</summary>
    public void ToggleRecording()
    {
        if (_disposed || _exiting) return;
        if (!Settings.ClipsEnabled) { ClipsOffNotice(); return; }
        if (_finishing) { SayT("Finishing the recording…"); return; }
        // Presses less than 700 ms apart are dropped, so a bouncing key or a double click does not
        // start and stop at once.
        if ((DateTime.UtcNow - _lastRecordToggleAt).TotalMilliseconds < 700) { SayT("One moment…"); return; }
        if (Engine.IsRecording || _wantRecording || RecordingQueued) { StopRecording(true); return; }
        StartRecording();
    }

    void StartRecording()
    {
        // GameOnly with no game found means the recorder waits for a game; such a press is
        // refused, not queued.
        var scene = !IsPaused && GameOnly && _gamePid == 0;
        if (!IsPaused && !scene && !_restarting && !_stopping && (_starting || AwaitingTechnicalRestart))
        {
            // The recorder is on its way: hold the press and start when it arrives, within QueuedStartWindow.
            _lastRecordToggleAt = DateTime.UtcNow;
            // A repeat press while queued does not push the deadline further out.
            if (!RecordingQueued) _recordWhenReadyUntil = DateTime.UtcNow + QueuedStartWindow;
            SayT("Recording starts when the recorder is ready");
            RaiseStateChanged();
            return;
        }
        if (_restarting || _stopping || !Engine.IsRunning)
        {
            var note = NotRecordingNote(scene);
            Say(note);
            if (!MainWindowInFront)
            {
                // The window answers a press on its own; without it in front, the error tone and a balloon do.
                if (Settings.ClickSound) ClickSound.PlayError();
                NotifyProblem(L.T("Recording not started"),
                    scene ? L.T("Not recording: waiting for a game. If your game is not detected, add it under Capture → Recording → Custom apps.") : note.Shown);
            }
            return;
        }
        _lastRecordToggleAt = DateTime.UtcNow;
        // Each start bumps the generation, so a pending continuation from an older recording sees
        // a mismatch.
        Interlocked.Increment(ref _recordingGen);
        var failure = TryStartRecording();
        if (failure is not null)
        {
            _wantRecording = false;
            Say(failure);
            if (Settings.ClickSound) ClickSound.PlayError();
            NotifyProblem(L.T("Recording not started"), failure.Shown);
            return;
        }
        _wantRecording = true;
        _autoPart = false;
        _emptyAutoParts = 0;
        // This recording belongs to the engine run that is up now.
        _partRunGen = _engineRunGen;
        if (Settings.ClickSound) ClickSound.Play(Settings.ClickVolume);
        SayT("Recording started");
        var hotkey = RecordHotkeyLabel;
        var hint = hotkey is not null ? L.T("Press {keys} to stop", ("keys", L.Ltr(hotkey))) : L.T("Stop it from the tray menu");
        Toasts.ShowRecordStarted(CurrentGame is not null ? L.T("{game} · {hint}", ("game", L.Isolate(CurrentGame)), ("hint", hint)) : hint);
        RaiseStateChanged();
    }

    /// <summary>A record press that came with the launch: held until the recorder is ready, then started the ordinary
    /// way. When nothing can record (paused, or waiting for a game), the ordinary start says why at once.</summary>
    internal void QueueRecordingAtLaunch()
    {
        // The deadline is set at once, so the record item shows a queued start before the
        // dispatcher runs the check.
        _recordWhenReadyUntil = DateTime.UtcNow + QueuedStartWindow;
        _ui.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, new Action(() =>
        {
            if (!RecordingQueued) return;
            // Paused or waiting for a game: the queue is dropped and the ordinary start runs so it
            // reports why.
            if (IsPaused || GameOnly && _gamePid == 0)
            {
                _recordWhenReadyUntil = DateTime.MinValue;
                StartRecording();
                return;
            }
            if (Engine.IsRunning)
            {
                StartQueuedRecording();
                return;
            }
            SayT("Recording starts when the recorder is ready");
        }));
    }

    /// <summary>Start the press that was put on hold — the ordinary start path, every check included, the clean
    /// chime and the same notes a manual press gets. On the UI thread.</summary>
    void StartQueuedRecording()
    {
        if (!RecordingQueued) return;
        _recordWhenReadyUntil = DateTime.MinValue;
        // The queue is cleared first, so even a start that ends up skipped here cannot fire twice.
        if (_disposed || _exiting || Engine.IsRecording || _wantRecording) return;
        StartRecording();
    }

    /// <summary>The recording-start failure a full disk earns, from the numbers that disk reported — words only,
    /// so a unit test can name the reason without recording a gigabyte.</summary>
    internal static Note NotEnoughSpaceNote(Clink.Engine.NotEnoughFreeSpaceException ex) =>
        Note.Of("Not enough free space to record. {error}", ("error", Note.Of("Not enough free disk space to record ({free} MB free, {needed} MB needed)",
            ("free", ex.FreeBytes / (1024 * 1024)), ("needed", ex.NeededBytes / (1024 * 1024)))));

    Note? TryStartRecording()
    {
        // The game's title, when there is one, goes onto the recording's name and its library row.
        try { Engine.StartRecording(new Clink.Engine.RecordingOptions(RecordingsFolder), CurrentGame); return null; }
        catch (NotEnoughFreeSpaceException ex) { Log.Warn("Start recording: " + ex.Message); return NotEnoughSpaceNote(ex); }
        catch (IOException ex) { Log.Warn("Start recording: " + ex.Message); return Note.Of("Could not write the recording: {error}", ("error", ex.Message)); }
        catch (UnauthorizedAccessException ex) { Log.Warn("Start recording: " + ex.Message); return Note.Of("Could not write the recording: {error}", ("error", ex.Message)); }
        catch (AlreadyRecordingException ex) { Log.Warn("Start recording: " + ex.Message); return Note.Of("Already recording"); }
        catch (EngineNotRunningException ex) { Log.Warn("Start recording: " + ex.Message); return Note.Of("Not recording: the engine is not running"); }
        catch (Exception ex) { Log.Warn("Start recording: " + ex.Message); return Note.Verbatim(ex.Message); }
    }

    async void StopRecording(bool userRequested)
    {
        _lastRecordToggleAt = DateTime.UtcNow;
        // A stop is a decision, so no recording still waiting to be restarted may come back after it.
        Interlocked.Increment(ref _recordingGen);

        // A press that only cancels a queued start says so.
        var queued = RecordingQueued;
        _wantRecording = false;
        _recordWhenReadyUntil = DateTime.MinValue;

        // Stopping earns the same chime a starting press does — only for a press the user made.
        if (userRequested && Settings.ClickSound) ClickSound.Play(Settings.ClickVolume);

        if (!Engine.IsRecording)
        {
            if (queued) SayT("Recording cancelled");
            else SayT("Recording stopped");
            RaiseStateChanged();
            return;
        }
        // Cleared by OnRecordingEnded, or here when the stop throws, so the record button does not
        // stay blocked.
        _finishing = true;
        try { await Engine.StopRecordingAsync(); }
        // The engine ended the recording a moment before this ran; OnRecordingEnded reports that ending.
        catch (InvalidOperationException) { _finishing = false; }
        catch (Exception ex) { _finishing = false; Log.Warn("Stop recording: " + ex.Message); }
    }

    void EndRecordingWish(EngineStopCause cause)
    {
        _wantRecording = false;
        _recordWhenReadyUntil = DateTime.MinValue;
        // The cause is kept only for a recording that is running; OnRecordingEnded reads and
        // resets it.
        if (Engine.IsRecording) _stopCause = cause;
    }

    /// <summary>
    /// Marks the running recording's coming end as technical, so it is continued in a new part.
    /// </summary>
    void MarkTechnicalRestart()
    {
        if (Engine.IsRecording) _stopCause = EngineStopCause.Technical;
    }

    /// <summary>A technical restart is under way for <paramref name="delay"/> plus the slack: a record press in that
    /// time is held until the recorder is back.</summary>
    void BeginTechnicalRestart(TimeSpan delay)
    {
        // Record presses until this moment are queued instead of refused.
        _technicalRestartUntil = DateTime.UtcNow + delay + TechnicalRestartSlack;
        MarkTechnicalRestart();
    }

    /// <summary>New settings need a fresh engine; during a recording that waits until the recording stops.</summary>
    public void RequestEngineRestart()
    {
        if (Engine.IsRecording)
        {
            // A second request during the same recording adds no notice.
            if (_settingsRestartPending) return;
            _settingsRestartPending = true;
            SayT("Settings apply when the recording stops");
            Toasts.ShowNotice(L.T("Settings apply when the recording stops"), L.T("The recorder restarts with them afterwards"), false);
            return;
        }
        StartEngine();
    }

    void OnRecordingEnded(Clink.Engine.RecordingResult result)
    {
        // The cause is taken and reset at once, so it applies to this ending only.
        var cause = _stopCause;
        _stopCause = EngineStopCause.None;
        _finishing = false;
        if (result.Path is not null)
        {
            try { AddRecording(result.Path, result.DurationSeconds, result.SizeBytes, result.Game, result.AudioTracks); }
            catch (Exception ex) { Log.Warn("recording to library: " + ex.Message); }
        }
        // Quitting or the session ending: continuing would restart the engine against the shutdown.
        if (_disposed || _exiting)
        {
            _wantRecording = false;
            return;
        }

        // What happens next: see RecordingPolicy — the reason each stop has and who may carry on past it.
        var autoPart = RecordingPolicy.ShouldStartNewPart(result.Reason, cause, _wantRecording, _autoPart);
        // A window that keeps closing right after it opens would loop on empty parts: cap the consecutive empty
        // parts. One with video clears it.
        if (result.Reason == Clink.Engine.RecordingEndReason.Empty)
        {
            // The third empty part in a row ends the recording instead of continuing.
            if (autoPart && ++_emptyAutoParts >= 3) autoPart = false;
        }
        else _emptyAutoParts = 0;
        if (!autoPart) _wantRecording = false;

        var summary = RecordingPolicy.SavedSummaryNote(result.DurationSeconds, result.SizeBytes);
        if (RecordingPolicy.ProblemNote(result) is { } problem)
        {
            Say(Note.Of("{title}: {text}", ("title", problem.title), ("text", problem.detail)));
            if (Settings.ClickSound) ClickSound.PlayError();
            NotifyProblem(problem.title.Shown, problem.detail.Shown);
        }
        else if (autoPart)
        {
            // An empty part is continued without a word.
            if (result.Reason != Clink.Engine.RecordingEndReason.Empty && result.Path is not null)
                SayT("Recording part saved ({summary}), continuing in a new file", ("summary", summary));
        }
        else if (result.Reason == Clink.Engine.RecordingEndReason.Empty || result.Path is null)
        {
            SayT("Nothing recorded");
            Toasts.ShowNotice(L.T("Nothing recorded"), L.T("The recording had no video, so no file was kept"));
        }
        else
        {
            SayT("Recording saved ({summary})", ("summary", summary));
            Toasts.ShowRecordSaved(result.Game is not null ? L.T("{game} · {summary}", ("game", L.Isolate(result.Game)), ("summary", summary.Shown)) : summary.Shown);
        }

        var settingsRestart = _settingsRestartPending;
        // The pending settings restart runs before a continuation, so the next part records with
        // the new settings.
        if (settingsRestart) { StartEngine(); _settingsRestartPending = false; }

        if (autoPart)
        {
            // A technical restart, a stopped engine, an empty part or a settings restart continue at once.
            var continueNow = cause == EngineStopCause.Technical
                || result.Reason is Clink.Engine.RecordingEndReason.EngineStopped or Clink.Engine.RecordingEndReason.Empty
                || settingsRestart;
            // The current generation is passed, so a stop pressed before the continuation runs
            // cancels it.
            ContinueRecordingAsync(Volatile.Read(ref _recordingGen), _partRunGen, continueNow,
                result.Reason == Clink.Engine.RecordingEndReason.Discontinuity ? StallPause : TimeSpan.Zero);
        }
        RaiseStateChanged();
    }
}
