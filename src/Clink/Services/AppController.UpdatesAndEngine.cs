using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;
using Clink.Audio;
using Clink.Encode;
using Clink.Engine;
using Clink.Native;
using Clink.Services.Localization;
using Clink.UI;
using static Clink.Services.Localization.L;
using Application = System.Windows.Application;
using Clipboard = System.Windows.Clipboard;
using Cursor = System.Windows.Input.Cursor;
using Cursors = System.Windows.Input.Cursors;
using DataFormats = System.Windows.DataFormats;
using DragDropEffects = System.Windows.DragDropEffects;
using DragEventArgs = System.Windows.DragEventArgs;
using FileDialog = Microsoft.Win32.FileDialog;
using FileDialogCustomPlace = Microsoft.Win32.FileDialogCustomPlace;
using IDataObject = System.Windows.IDataObject;
using Keyboard = System.Windows.Input.Keyboard;
using ModifierKeys = System.Windows.Input.ModifierKeys;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;

namespace Clink.Services;

internal sealed partial class AppController : IDisposable
{
    // ---------- game detection ----------

    void PollGame()
    {
        var mon = SelectedMonitor;
        if (mon == null) return;
        // Only one poll runs at a time: a second call while the first is still on the thread pool
        // returns at once, and the flag is cleared on the UI thread just before the result is
        // handled.
        if (Interlocked.Exchange(ref _detecting, 1) == 1) return;
        // The pid and the custom app list are read here on the UI thread, so the background probe
        // works on a snapshot that later edits cannot change under it.
        var pid = _gamePid;
        var custom = Settings.CustomApps?.ToArray() ?? [];
        _ = Task.Run(() =>
        {
            GameProcessTracker.GameResult? found = null;
            var alive = false;
            try
            {
                // The pid is trusted while it lives: re-probing it means polling all monitors every second
                alive = pid != 0 && GameProcessTracker.IsAlive(pid);
                if (!alive) found = GameProcessTracker.DetectGame(mon, custom);
            }
            catch (Exception ex) { Log.Warn("game poll: " + ex.Message); }
            _ui.BeginInvoke(() =>
            {
                // Cleared before OnGamePoll runs, so a poll that OnGamePoll itself triggers is not
                // turned away.
                _detecting = 0;
                OnGamePoll(pid, alive, found);
            });
        });
    }

    void OnGamePoll(uint polledPid, bool alive, GameProcessTracker.GameResult? found)
    {
        // Anything learned while the poll ran is more recent
        if (polledPid != _gamePid) return;

        // The game is still running, so any stop that was scheduled after an earlier exit is
        // cancelled.
        if (alive) { _gameStopAt = null; return; }

        if (_gamePid != 0)
        {
            Log.Info($"Game exited: {CurrentGame}");
            GameProcessTracker.Forget(_gamePid);
            _gamePid = 0;
            CurrentGame = null;
            CurrentGameSource = null;
            _announceGame = null;
            // In game-only mode the recorder is not stopped right away: it gets GameExitGrace, and
            // a game found before then clears the deadline.
            if (GameOnly) _gameStopAt = DateTime.UtcNow + GameExitGrace;
            RaiseStateChanged();
        }

        if (found != null)
        {
            _gamePid = found.Value.Pid;
            CurrentGame = found.Value.Name;
            CurrentGameSource = found.Value.Source;
            _gameStopAt = null;
            Log.Info($"Game detected: {found.Value.Name} pid={found.Value.Pid} ({found.Value.Source})");
            if (!IsPaused && Settings.ClipsEnabled)
            {
                // If the recorder is already running, the announcement is shown now. Otherwise it
                // is kept in _announceGame and shown once a start succeeds.
                if (Engine.IsRunning && !_stopping) Toasts.ShowRecordingStarted(found.Value.Name);
                else
                {
                    _announceGame = found.Value.Name;
                    if (GameOnly) StartEngine();
                }
            }
            RaiseStateChanged();
        }

        // Pushed on every poll, including when nothing changed, so the engine and the hotkeys
        // always agree with _gamePid, which is 0 when no game is known.
        Engine.SetDetectedGame(_gamePid, CurrentGame);
        Hotkeys.GamePid = _gamePid;
    }

    // ---------- notifications ----------

    /// <summary>The place a problem is shown instead of the speech bubble: the settings window while
    /// Clink is being set up, so that a failure right after Apply is on the same window that asked.</summary>
    internal Action<string, string>? ProblemSink { get; set; }

    /// <summary>
    /// This differs from MainWindowInFront: a window that is shown but behind other windows still
    /// counts as visible here.
    /// </summary>
    static bool MainWindowVisible =>
        Application.Current?.MainWindow is { IsVisible: true };

    /// <summary>True when the main window is the window in front: visible, on top, and not minimized.</summary>
    static bool MainWindowInFront =>
        Application.Current?.MainWindow is { IsVisible: true, IsActive: true, WindowState: not WindowState.Minimized };

    /// <summary>A problem tells the person, on the screen in front.</summary>
    void NotifyProblem(string title, string text, bool overGame = false)
    {
        // While the settings window is being set up, the problem is answered on that window, which has
        // not been applied yet: a problem reported after Apply is then on the screen that asked
        var sink = ProblemSink;
        // When a sink is set, it takes every problem, including those over a game, and nothing
        // else shows them.
        if (sink != null) { sink(title, text); return; }

        // The balloon speaks in tray-icon coordinates and is exempted from exclusion, so over
        // fullscreen it is an unreadable corner rectangle: over a game it is a toast, and in front
        // of the settings window it is nothing at all, since the person is not looking at the icon
        if (MainWindowInFront) return;
        if (overGame || Hotkeys.GameInFront()) Toasts.ShowProblem(title, text);
        else ShowBalloon(title, text);
    }

    // ---------- updates ----------

    void OnUpdateAvailable(UpdateInfo info)
    {
        Log.Info($"update: v{info.Version} ({info.Tag}) available{(Settings.AutoUpdate ? "" : " (auto-update is off)")}");
    }

    void OnUpdateReady(ReleaseVersion version)
    {
        // The version is compared with the pending one, so a download that was superseded before
        // it finished is ignored.
        if (Updater.PendingVersion != version) return; // downloaded for the other channel, not wanted here

        if (_updateItem != null) { _updateItem.Text = L.T("Update to v{version}", ("version", L.Ltr(version.ToString()))); _updateItem.Visible = true; }

        // A missing process path is passed as an empty string rather than null.
        var blocker = Updater.InstallProblemReason(Environment.ProcessPath ?? "");
        var note = blocker == null
            ? Note.Of("v{version} downloaded - installs on next start, or click '{button}'",
                ("version", Note.Ltr(version.ToString())), ("button", Note.Of("Update to v{version}", ("version", Note.Ltr(version.ToString())))))
            : Note.Of("v{version} downloaded, but {problem}. Install it by hand from {folder}",
                ("version", Note.Ltr(version.ToString())), ("problem", blocker), ("folder", Note.Ltr(Updater.UpdatesDir)));
        Say(note);
        if (!MainWindowVisible) ShowBalloon(L.T("Clink update ready"), note.Shown);
        UpdateStateChanged?.Invoke();
    }

    void OnCheckFinished(UpdateNotice notice)
    {
        // A check that finishes after Dispose shows nothing.
        if (_disposed) return;
        if (_updateNotices.ShouldShow(notice))
        {
            Log.Info("update: notifying '" + notice.TitleNote.English + "': " + notice.TextNote.English);
            Say(notice.TextNote);
            // A problem with a check is known only when the check asked, and by then the window is
            // often already in front of the person, so looking right now is what shows it
            NotifyProblem(notice.Title, notice.Text);
        }
        UpdateStateChanged?.Invoke();
    }

    void OnPendingCleared()
    {
        // The menu item stays visible while any update is still pending.
        if (Updater.PendingVersion != null) return;
        if (_updateItem != null) _updateItem.Visible = false;
        UpdateStateChanged?.Invoke();
    }

    public void UpdateNow() => _ = UpdateNowAsync();

    async Task UpdateNowAsync()
    {
        try { await UpdateNowCoreAsync(); }
        catch (Exception ex) { Log.Error("update: unexpected failure", ex); if (!_exiting && !_disposed) { SayT("Update failed: {error}", ("error", ex.Message)); _applying = false; } }
    }

    async Task UpdateNowCoreAsync()
    {
        if (IsDev) { Say(Updater.DevModeNoteText); return; }
        // _applying is set only after every early return below, so those returns never need to
        // clear it.
        if (_applying) { SayT("Still checking…"); return; }

        // A release is re-used of both checks, but never across the dev boundary: a dev build needs
        // a dev asset and must never install an installer or a release, and the other way around
        var pendingInitial = Updater.PendingVersion;
        if (pendingInitial is { } version &&
            !Updater.ShouldInstall(version, Updater.Current, Settings.UseDevBuilds, forImmediateUpdate: true))
        {
            Updater.DropStalePending();
            SayT("v{version} was downloaded for the other update channel and is not installed - click the version in the footer to check again",
                ("version", Note.Ltr(version.ToString())));
            return;
        }

        // A path, a version and the file on disk are all needed. If any of them is missing, there
        // is nothing to install.
        if (Updater.PendingPath is not { } pending || Updater.PendingVersion is not { } resolved || !File.Exists(pending))
        { SayT("No update downloaded yet"); return; }

        if (Updater.InstallProblemReason(Environment.ProcessPath ?? "") is { } problem)
        { SayT("Cannot install v{version}: {problem}. Install it by hand from {folder}",
               ("version", Note.Ltr(Updater.PendingVersion!.Value.ToString())), ("problem", problem), ("folder", Note.Ltr(Updater.UpdatesDir))); return; }

        version = resolved;
        // This is set before the first await and cleared on every path that returns. It is not
        // cleared after StartApply succeeds, because Quit follows.
        _applying = true;
        Updater.ApplyToken token;
        try
        {
            Log.Info($"update: installing v{version} from {pending}"); SayT("Checking v{version} before installing…", ("version", Note.Ltr(version.ToString()))); // before: VerifyPending hashes the whole file, which on the release installer takes long enough to look like a hang
            token = await Task.Run(() => Updater.PrepareApply(pending));  // verifies the package and stages the copy
        }
        catch (Updater.ApplyRefusedException refused)
        {
            _applying = false;
            // The refusal in full goes to the log: the note shown says less than it does
            Log.Warn("update: not installed: " + refused.Message);
            Say(Updater.RefusalNote(refused, version));
            return;
        }
        catch (Exception ex) { _applying = false; Log.Error("update: not installed", ex); SayT("Update failed to start: {error}", ("error", Updater.UserErrorOf(ex))); return; }

        // The check above awaited a hash of the whole file: Exit in that gap changes what comes next
        if (!StillTheUpdateToInstall(_exiting || _disposed, Updater.PendingPath, pending,
                version, Updater.Current, Settings.UseDevBuilds))
        { _applying = false; Log.Warn($"update: v{version} is no longer the update to install; not starting it"); SayT("v{version} is no longer the update to install", ("version", Note.Ltr(version.ToString()))); return; }
        try { Updater.StartApply(token, Environment.ProcessPath, UpdateRestartArguments(MainWindowVisible)); }
        catch (Exception ex) { _applying = false; Log.Error("update: launch failed", ex); SayT("Update failed to start: {error}", ("error", Updater.UserErrorOf(ex))); return; }
        // This copy quits only once the installer has been launched. A failed launch returns above
        // and keeps running.
        Quit(false);
    }

    /// <summary>The condition to start installing an update that was verified a moment ago: not quitting,
    /// the pending update is still the one that was verified, and it is still one to install.</summary>
    internal static bool StillTheUpdateToInstall(bool quitting, string? pendingPath, string preparedPath,
        ReleaseVersion version, ReleaseVersion current, bool useDevBuilds) =>
        !quitting
        && string.Equals(pendingPath, preparedPath, StringComparison.OrdinalIgnoreCase)
        && Updater.ShouldInstall(version, current, useDevBuilds, forImmediateUpdate: true);

    /// <summary>--minimized is what stops the new copy from showing its window: it starts on the tray
    /// instead, which is where this one was. The switches this copy was started with ride along too,
    /// and for the same reason: without --dev the update that ends this dev copy starts a release one.</summary>
    internal static System.Collections.Generic.List<string> UpdateRestartArguments(bool windowVisible) =>
        [windowVisible ? "--show" : "--minimized",
         ..DevSwitches(),
         ..AfterPidArguments()];

    void OnImportPending()
    {
        // Import notices can arrive from other threads. The menu and the balloon are touched only
        // on the UI thread.
        if (!_ui.CheckAccess()) { _ui.BeginInvoke(OnImportPending); return; }
        var copy = SettingsImport.Pending;
        if (_importItem != null)
        {
            _importItem.Visible = copy != null;
            if (copy != null)
                _importItem.Text = L.T("Import settings saved {saved} ({app} copy)…",
                    ("saved", copy.SavedLocalText), ("app", Isolate(copy.FriendlyName)));
        }
        if (copy == null)
            return;
        if (!_importOffered)
        {
            // The balloon is shown once per run. Later notices only update the menu item.
            _importOffered = true;
            ShowBalloon("Clink", L.T("Settings from another copy of Clink found: right-click the tray icon to import"));
        }
        // Dev only: consume a pending import non-interactively, for a throwaway copy that cannot be clicked through
        if (IsDev && DevAcceptImport && !_importAccepted)
        {
            _importAccepted = true;
            Log.Info("import: --dev-accept-import, importing now");
            ImportForeignSettings(copy);
        }
    }

    /// <summary>Asks, and does so without hiding the settings window behind the question: hiding a window
    /// left behind a question is what makes a window answerable by clicks it does not show.</summary>
    void AskToImport()
    {
        var copy = SettingsImport.Pending;
        // No question is asked while an import is under way, since that import is already stopping
        // this copy.
        if (copy == null || _importInProgress) return;
        var message = ImportQuestion(copy);
        var visible = Application.Current?.MainWindow;
        TestGuard.CheckLaunch("a message box (import settings)");
        var choice = Dialog.Show(visible is { IsVisible: true } ? visible : null,
            message, MessageBoxButton.YesNoCancel, MessageBoxImage.Question,
            MessageBoxResult.None, "Clink");
        // Cancel or closing the box records nothing, so the copy is offered again later. Only No
        // declines it for good.
        if (choice == MessageBoxResult.Yes) ImportForeignSettings(copy);
        else if (choice == MessageBoxResult.No) SettingsImport.Decline(Settings, copy);
    }

    /// <summary>The question asked about bringing over another copy's settings, with what the
    /// import would change named by its setting's name. Separate from <see cref="AskToImport"/>,
    /// which is about showing a message box, so that the text itself has a test.</summary>
    internal static string ImportQuestion(ForeignSettings copy) =>
        copy.Differences.Count > 0
            ? L.T("Clink also has settings saved {saved} by a copy of Clink that was started from inside {app}.\n\nThey differ from yours in: {changes}.\n\nImport them and restart Clink? Your current settings are kept as settings.pre-import.json (or the next free settings.pre-import.N.json).\n\nIf you say no, Clink keeps your settings and stops asking about this copy. To decide later, cancel or close this message.",
                ("saved", copy.SavedLocalText), ("app", Isolate(copy.FriendlyName)),
                ("changes", SettingsImport.LabelList(copy.Differences)))
            : L.T("Clink also has settings saved {saved} by a copy of Clink that was started from inside {app}.\n\nThey differ from yours in: a few settings.\n\nImport them and restart Clink? Your current settings are kept as settings.pre-import.json (or the next free settings.pre-import.N.json).\n\nIf you say no, Clink keeps your settings and stops asking about this copy. To decide later, cancel or close this message.",
                ("saved", copy.SavedLocalText), ("app", Isolate(copy.FriendlyName)));

    internal bool ImportInProgress => _importInProgress;

    /// <summary>The end <see cref="RestartClink"/> performs once another copy is running. When null,
    /// this copy quits.</summary>
    internal Action? ExitForRestart { get; set; }

    /// <summary>The arguments the running copy was started with, for the restart it starts: a second copy
    /// of this one, same arguments, with only the settings file changed underneath both. Null when not known.</summary>
    internal IReadOnlyList<string>? CommandLine { get; set; }

    /// <summary>Brings another copy's settings in and puts them into force by starting a copy of this one and
    /// leaving, since the whole UI is built around the settings read at start and there is nothing on screen
    /// worth keeping. If the new copy cannot be started, the import has not been applied and this one goes on.</summary>
    public void ImportForeignSettings(ForeignSettings copy)
    {
        if (!_ui.CheckAccess()) { _ui.BeginInvoke(() => ImportForeignSettings(copy)); return; }
        // The flag is set before anything else, so a second import arriving through BeginInvoke is
        // turned away here rather than stopping the recorder twice.
        if (_importInProgress) { Log.Info("import: one is under way already: this request is refused"); SayT("An import is already under way"); return; }
        _importInProgress = true;
        // Cleared only on the paths that leave this copy on screen: on the path that ends it, the
        // recorder, the archive and the hotkeys are already cut, so importing again would be acting
        // on a copy that is closing down
        if (_importItem != null) _importItem.Enabled = false;
        // This is read before StopForRestart stops the recorder, since afterwards it would always
        // be false.
        var wasRecording = Engine.IsRunning;
        ImportResult result;
        // The stop sits inside the try, so a failure in either stopping or importing is undone by
        // ContinueAfterFailedRestart.
        try { StopForRestart(); result = SettingsImport.Import(copy); }
        catch (Exception ex)
        {
            Log.Error("import: failed", ex);
            ContinueAfterFailedRestart(wasRecording);
            // This says the copy was not brought in at all, which is what the person needs:
            // nothing they had has gone anywhere
            var failed = Note.Of("Could not import those settings: {error}", ("error", ex.Message));
            Say(failed);
            ShowBalloon("Clink", failed.Shown);
            return;
        }
        var clipsNotice = result.ClipsNoticeNote;
        if (clipsNotice != null) Say(clipsNotice);
        else SayT("Imported the settings saved {saved}: restarting Clink", ("saved", copy.SavedLocalText));
        // If the new copy cannot be started, the import has not been applied and this one is still
        // running: restore what was stopped, since nothing else is going to happen now
        if (RestartClink(out var error)) return;
        ContinueAfterFailedRestart(wasRecording);
        // The (possibly noted) clip merge only happens with the restart, so when the restart failed the
        // settings file is written out once more without it, and the next copy to be started asks again
        SettingsImport.ForgetPendingClipMerge();
        // This runs after ContinueAfterFailedRestart has thawed saves, because a save made while
        // frozen would not reach the file.
        Settings.Save();
        // The copy is offered again, so the import item and the question come back.
        SettingsImport.Offer(copy);
        var restartFailed = Note.Of("Clink could not restart itself ({error}), so the import was not applied: your settings are as they were", ("error", error));
        Say(restartFailed);
        ShowBalloon("Clink", restartFailed.Shown);
    }

    /// <summary>
    /// Freezes anything a copy could write onto the settings between the stop and the exit, so that
    /// the copy started afterwards loads them and nothing of this copy's settles on top of them.
    /// </summary>
    private void StopForRestart(bool freezeLibrary = true)
    {
        // This is set first, so StartEngine calls arriving during the stop return before they
        // touch the recorder.
        _restarting = true; // everything that could start the recorder is stopped from this point: the copy that starts the import applies the settings
        // Letting go and stopping what is being recorded, together, is one decision: a clip started
        // after the stop would be recording what settings another copy started to replace
        EndRecordingWish(EngineStopCause.Shutdown);
        // Saves are frozen before anything is stopped, because stopping can itself save settings,
        // and those saves would land on top of the imported file.
        Settings.FreezeSaves();
        if (freezeLibrary) Library.FreezeSaves();
        // Bumping the generation here makes any start already queued on the thread pool return
        // without starting the recorder.
        Interlocked.Increment(ref _startGen);
        _starting = false;
        try { _signIn?.Shutdown(); }
        catch (Exception ex) { Log.Warn("restart: sign-in: " + ex.Message); }
        // Waited for rather than raced: a start that has passed the Interlocked bump but not yet stopping
        // the recorder can finish just after a single Stop, and an import or a folder move restarts behind
        // that race with a recorder still running whose clips then go to the new copy's folder
        try { if (_engineGate.Wait(RecorderStopLimit)) { try { Engine.Stop(); } finally { _engineGate.Release(); } } else Log.Warn("restart: the recorder was still starting; it is left to the shutdown"); }
        catch (Exception ex) { Log.Warn("restart: could not stop the recorder: " + ex.Message); }
        try { Archive.Stop(); }
        catch (Exception ex) { Log.Warn("restart: could not stop the archive: " + ex.Message); }
    }

    /// <summary>Undoes <see cref="StopForRestart"/> when the copy that was to replace this one could
    /// not be started: the settings are saved again and the recorder and the archive start again.</summary>
    private void ContinueAfterFailedRestart(bool restartRecorder)
    {
        Settings.ThawSaves();
        Library.ThawSaves();
        _restarting = false;
        _editorResolvedForExit = false; // an answer given for an exit that did not happen must not carry onto the next one
        try { Archive.Start(); }
        catch (Exception ex) { Log.Warn("restart: could not start the archive again: " + ex.Message); }
        // StartEngine honours everything that wanted the recorder off while it was being stopped
        // here: pausing, the game being gone, and unticked recording
        if (restartRecorder) StartEngine();
        // The import flag is cleared last, after the recorder and the archive have been restarted,
        // so a new import cannot begin partway through the recovery.
        _importInProgress = false;
        if (_importItem != null) _importItem.Enabled = true;
        RaiseStateChanged();
    }

    /// <summary>
    /// Starts the copy that is to run from now on and then leaves this one, holding that quit back until
    /// the start is confirmed: quitting cuts the recorder, the hotkeys and the archive, and once they are
    /// cut they are gone, so a start that failed after <see cref="StopForRestart"/> would leave the running
    /// copy stopped until the person starts one by hand. <paramref name="error"/> says what went wrong.
    /// </summary>
    internal bool RestartClink(out string? error)
    {
        error = null;
        // UseShellExecute is off so that ArgumentList passes each argument as it is, without
        // re-quoting by hand.
        var psi = new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = false };
        // CommandLine is preferred when it was given. GetCommandLineArgs holds the program path
        // first, hence Skip(1).
        foreach (var arg in RestartArguments(CommandLine ?? Environment.GetCommandLineArgs().Skip(1)))
            psi.ArgumentList.Add(arg);
        foreach (var arg in AfterPidArguments()) psi.ArgumentList.Add(arg);
        try { StartProcess.Invoke(psi); }
        catch (Exception ex) { Log.Error("restart: could not start Clink again", ex); error = ex.Message; return false; }
        Log.Info("restart: the new Clink is started (" + string.Join(' ', psi.ArgumentList) + "); this one ends");
        // The single-instance hold is let go only after the new process has started. If the start
        // fails, this copy keeps the hold and goes on.
        ReleaseSingleInstance();
        // With no ExitForRestart set, this copy quits the same way the update path does.
        var exit = ExitForRestart ?? (() => Quit(false));
        exit();
        return true;
    }

    /// <summary>
    /// The arguments this copy was started with, kept for the copy that starts in its place, minus the
    /// switches that only mean something once: every line of one stays in the new copy's argument array,
    /// which at the next restart is looked up by flag name, where repeated lines make the lookup take
    /// the first of them and drop the rest of the flag's value, so the second restart starts a recorder
    /// that the first restart left behind.
    /// Which of these the new copy is given is a decision of its own, made by <see cref="RestartClink"/>.
    /// </summary>
    internal static List<string> RestartArguments(IEnumerable<string> args)
    {
        // These are one-time actions and start-up modes. A restart must not repeat them or start
        // minimized.
        string[] once = ["--clip", "--trim-last", "--share-last", "--record", "--screenshot", "--screenshot-edit-last",
            "--minimized", "--no-update"];
        var rest = new List<string>();
        var list = WithoutAfterPid(DevOptions.WithoutSwitches(args)).ToList();
        for (int i = 0; i < list.Count; i++)
        {
            // --screenshot-edit drops its value along with it, unless the next item is another
            // switch. For example, ["--screenshot-edit", "a.png", "--show"] gives ["--show"].
            if (list[i].Equals("--screenshot-edit", StringComparison.OrdinalIgnoreCase))
            { if (i + 1 < list.Count && !list[i + 1].StartsWith("--", StringComparison.Ordinal)) i++; }
            else if (!once.Contains(list[i], StringComparer.OrdinalIgnoreCase)) rest.Add(list[i]);
        }
        // The new copy comes up with its window shown
        if (!rest.Contains("--show", StringComparer.OrdinalIgnoreCase)) rest.Add("--show");
        // --dev belongs to this build: a restart always means to keep it
        rest.AddRange(DevSwitches());
        return rest;
    }

    void OnDisplayChanged(object? sender, EventArgs e)
    {
        _ui.BeginInvoke(async () =>
        {
            // Displays can flap while Windows redraws the desktop: stop, wait for
            // the displays to settle, rebuild
            BeginTechnicalRestart(TimeSpan.FromMilliseconds(1500));
            // The wait matches the window given to BeginTechnicalRestart, so the capture comes
            // back as that window ends.
            await Task.Delay(1500);
            RefreshTrayIcon(); // the tray vanishes when explorer.exe restarts
            AppIcons.RefreshWindows();
            // The monitors are enumerated again before StartEngine, because BuildConfig picks the
            // monitor from this list.
            Monitors = Clink.Native.Monitors.Enumerate(); // what the settings window's list is based upon too, from the same enumeration
            SayT("Display changed, restarting capture");
            MarkTechnicalRestart();
            StartEngine();
            ApplyStatusDot();
        });
    }

    void OnPowerModeChanged(object? sender, PowerModeChangedEventArgs e)
    {
        if (e.Mode == PowerModes.Suspend)
            _ui.BeginInvoke(MarkTechnicalRestart);
        if (e.Mode == PowerModes.Resume)
            _ui.BeginInvoke(async () =>
            {
                // Displays can take a few seconds to wake
                BeginTechnicalRestart(TimeSpan.FromSeconds(3));
                // This matches the 3-second window passed just above.
                await Task.Delay(3000);
                Monitors = Clink.Native.Monitors.Enumerate();
                MarkTechnicalRestart();
                StartEngine();
            });
    }

    /// <summary>
    /// The saved device name is matched case-insensitively. If it is gone, the primary monitor is
    /// used, then any monitor. The result is null only when no monitor is listed, and BuildConfig
    /// throws in that case.
    /// </summary>
    public MonitorInfo? SelectedMonitor
        => Monitors.FirstOrDefault(m => string.Equals(m.DeviceName, Settings.MonitorDevice, StringComparison.OrdinalIgnoreCase))
           ?? Monitors.FirstOrDefault(m => m.IsPrimary) ?? Monitors.FirstOrDefault();

    /// <summary>
    /// There is always one track, plus one for each source that is ticked. For example, game and
    /// mic on gives 3.
    /// </summary>
    public int AudioTrackCount => 1
        + (Settings.TrackGame ? 1 : 0) + (Settings.TrackMic ? 1 : 0) + (Settings.TrackVoice ? 1 : 0) + (Settings.TrackDesktop ? 1 : 0);

    public EngineConfig BuildConfig()
    {
        var mon = SelectedMonitor ?? throw new InvalidOperationException("No monitor found");
        var (w, h) = OutputSize(mon, Settings.Resolution);

        // The buffer is held to between 5 seconds and an hour before the bitrate is worked out
        // from it, so the bitrate and the engine see the same buffer length.
        int buf = Math.Clamp(Settings.BufferSeconds, 5, 3600);
        double bitrate = Capabilities.ResolveBitrate(Settings, AudioTrackCount, buf).Mbps;

        return new EngineConfig
        {
            Monitor = mon, OutWidth = w, OutHeight = h,
            Fps = (uint)Math.Clamp(Settings.Fps, 15, 120),
            BitrateMbps = Math.Clamp(bitrate, 0.5, 200),
            Codec = EngineConfig.NormalizeCodec(Settings.Codec),
            GopSeconds = Math.Clamp(Settings.KeyframeSeconds, 0.25f, 5f),
            BufferSeconds = buf,
            CaptureCursor = Settings.CaptureCursor,
            TrackDesktop = Settings.TrackDesktop, TrackGame = Settings.TrackGame,
            TrackMic = Settings.TrackMic, TrackVoice = Settings.TrackVoice,
            AllDeviceId = Settings.AllDeviceId, MicDeviceId = Settings.MicDeviceId,
            GameProcess = GameProcessTracker.NormalizeName(Settings.GameProcess),
            VoiceApp = GameProcessTracker.NormalizeName(Settings.VoiceApp),
            HdrKnee = Settings.HdrKnee, HdrPeak = Settings.HdrPeak, ClipsFolder = Settings.ClipsFolder,
            EncoderTuning = EncoderExperiments.Resolve(Settings.EncoderExperiment,
                Capabilities.SizeTargetBytes(Settings.SizeTarget) > 0),
        };
    }

    public static (uint w, uint h) OutputSize(MonitorInfo mon, string resolution)
    {
        // Only the three named heights are known. Any other value gives 0, which keeps the
        // monitor's own size.
        int tall = resolution.Trim().ToLowerInvariant() switch { "1440p" => 1440, "1080p" => 1080, "720p" => 720, _ => 0 };
        double w = mon.Width, h = mon.Height;
        var shortSide = Math.Min(w, h);  // portrait resolutions must scale to their short side as well
        // It only ever scales down, and it scales on the short side. For example, a 2560x1440
        // monitor at "1080p" gives s = 0.75 and 1920x1080, and a 1080x1920 portrait monitor at
        // "720p" gives s = 2/3 and 720x1280. A 720p setting on a 720-tall monitor leaves it
        // unchanged.
        if (tall > 0 && tall < shortSide) { double s = (double)tall / shortSide; w *= s; h *= s; }
        // Both sides are rounded to an even number. For example, 1366x768 at 720p gives 1280.625 x
        // 720, which becomes 1280x720. At native size, 1366 stays 1366.
        return ((uint)(Math.Round(w / 2) * 2), (uint)(Math.Round(h / 2) * 2));
    }

    public void StartEngine()
    {
        // Any start, even one that ends up doing nothing, ends the technical-restart window.
        _technicalRestartUntil = DateTime.MinValue;
        if (!Settings.ClipsEnabled)
        {
            if (Engine.IsRunning && !_stopping) { EndRecordingWish(EngineStopCause.Pause); StopEngine(); }
            RaiseStateChanged();
            return;
        }
        // While pausing or restarting for an import, nothing starts the recorder.
        // ContinueAfterFailedRestart clears _restarting before calling here.
        if (IsPaused || _restarting) return;
        if (GameOnly && _gamePid == 0)
        {
            if (Engine.IsRunning)
            {
                EndRecordingWish(EngineStopCause.GameEnded);
                StopEngine();
            }
            RaiseStateChanged();
            return;
        }
        // Every start and every stop bumps _startGen. Work queued on the thread pool acts only if
        // its generation is still the latest, so the most recent request wins and older ones do
        // nothing.
        var gen = Interlocked.Increment(ref _startGen);
        _settingsRestartPending = false;
        _lastStartAt = DateTime.UtcNow;
        EngineConfig cfg;
        try { cfg = BuildConfig(); }
        catch (Exception ex) { SayT("Cannot start: {error}", ("error", ex.Message)); if (_stopping) StopEngine(); return; }
        _stopping = false;
        _starting = true;
        _ = Task.Run(() =>
        {
            // The gate lets only one Engine.Start or Engine.Stop run at a time. The generation is
            // checked after the gate is taken, so a start that waited behind a stop, and was
            // overtaken by a newer request, does not start.
            _engineGate.Wait();
            try
            {
                if (gen != _startGen) return;
                try
                {
                    // Checked here rather than in the UI: asking D3D11 is not instant
                    var effective = Capabilities.EffectiveCodec(cfg.Codec, cfg.OutWidth, cfg.OutHeight);
                    if (effective != cfg.Codec)
                    {
                        Log.Info(Capabilities.IsSupported(cfg.Codec)
                            ? $"H.264 cannot encode {cfg.OutWidth}x{cfg.OutHeight}, recording {effective}"
                            : $"Codec {cfg.Codec} has no hardware encoder here, recording {effective}");
                        cfg.Codec = effective;
                    }
                }
                catch (Exception ex) { Log.Warn("codec check: " + ex.Message); }
                try { Engine.Start(cfg); }
                catch (Exception ex) { Log.Error("Engine start", ex); }
            }
            finally { _engineGate.Release(); }
            _ui.BeginInvoke(() =>
            {
                // Only the latest start may clear _starting or count a failure. An older start
                // that finishes late leaves the state to the newer request.
                if (gen == _startGen)
                {
                    _starting = false;
                    if (Engine.IsRunning)
                    {
                        _startFailures = 0;
                        _engineRunGen++;
                        StartQueuedRecording();
                    }
                    else if (Engine.ErrorInfo is { } engineError)
                    {
                        SayT("Recording failed: {error}", ("error", Clink.Services.Localization.EngineStatusText.ErrorNote(engineError)));
                        // Only the first failure in a run of failures raises a problem notice.
                        // Later ones are only said. The count resets on a successful start and on
                        // StopEngine.
                        if (_startFailures++ == 0) NotifyProblem(L.T("Clink is not recording"), Clink.Services.Localization.EngineStatusText.Error(engineError));
                    }
                }
                // This sits outside the generation check, so a held game announcement is shown
                // once the recorder is running, whichever start brought it up.
                if (Engine.IsRunning) { var g = _announceGame; if (g != null) { _announceGame = null; Toasts.ShowRecordingStarted(g); } }
                RaiseStateChanged();
            });
        });
    }

    private void StopEngine()
    {
        // The bump makes any start still queued skip its Engine.Start.
        var gen = Interlocked.Increment(ref _startGen);
        _starting = false;
        _startFailures = 0;
        _stopping = true;
        _ = Task.Run(() =>
        {
            bool stopped = false;
            _engineGate.Wait();
            // The stop is skipped when a newer start or stop has come in since, and only a stop
            // that actually ran triggers the collection below.
            try { if (gen == _startGen) { Engine.Stop(); stopped = true; } }
            catch (Exception ex) { Log.Warn("Engine stop: " + ex.Message); }
            finally { _engineGate.Release(); }
            // A full GC outside the engine lock: finalizer dependent state from an earlier clip
            // otherwise waits until the next gen-2, which a clip-length session may not reach
            if (stopped) { try { GC.Collect(GC.MaxGeneration, GCCollectionMode.Aggressive, blocking: true, compacting: true); } catch { } }
            // _stopping is cleared only by the latest request. The state change is raised either
            // way.
            _ui.BeginInvoke(() => { if (gen == _startGen) _stopping = false; RaiseStateChanged(); });
        });
    }
}
