/*
 * Startup and single-instance plumbing for the app controller. The constructor captures the
 * current dispatcher and routes updater events onto it. Start then loads monitors, the clip
 * library and hotkeys, wires engine events back to that dispatcher, and starts the pipe server,
 * tray and one-second timer. It starts the recorder according to the Clips setting and recording
 * mode, then shows any pending notices. Tick drives the game-only stop grace, the
 * record-when-ready timeout and standby retries. A second launch fails to take the mutex and sends
 * its command line by line over the per-session pipe, and the running copy executes it on the UI
 * thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Clink.Engine;
using Clink.Native;
using Clink.Services.Localization;
using Clink.Screenshots;
using Clink.UI;
using Microsoft.Win32;

namespace Clink.Services;

/// <summary>
/// Holds the engine; the "Clips on" setting and the recording mode decide
/// whether capture runs.
/// </summary>
sealed partial class AppController : IDisposable
{
    /// <summary>
    /// Cancels the pipe server loop started in Start; its token is the one PipeServerAsync checks
    /// between connections.
    /// </summary>
    readonly CancellationTokenSource _cts = new();
    readonly SemaphoreSlim _engineGate = new(1, 1);

    /// <summary>UTC time of the most recent <c>clip</c> command that arrived while recording wasn't running.</summary>
    DateTime _clipRefusedAt = DateTime.MinValue;

    long _signInShownVersion = -1L;
    /// <summary>
    /// Account refresh timing, the delay function and the clock are internally settable properties,
    /// so code in this assembly can swap the waits and time source.
    /// </summary>
    internal TimeSpan StartupAccountRefreshDelay { get; set; } = TimeSpan.FromSeconds(8);
    internal Func<TimeSpan, CancellationToken, Task> RefreshDelay { get; set; } = (d, ct) => Task.Delay(d, ct);
    internal TimeSpan DailyAccountRefreshInterval { get; set; } = TimeSpan.FromHours(24);
    internal TimeSpan TooLargeRefreshDebounce { get; set; } = TimeSpan.FromMinutes(10);
    internal Func<DateTime> UtcNowForRefresh { get; set; } = () => DateTime.UtcNow;
    DateTime _lastTooLargeRefresh = DateTime.MinValue;
    internal Func<bool> ConfirmCloudSharingOn { get; set; } = ShowCloudSharingConfirm;

    public ClipLibrary Library { get; } = new();
    public Clink.Engine.Engine Engine { get; } = new();
    public List<MonitorInfo> Monitors { get; private set; } = [];
    public string LastNotice { get; private set; } = "";
    /// <summary>
    /// These DateTime fields use DateTime.MinValue to mean "never" or "not armed"; Tick compares
    /// _lastStartAt against now, so a MinValue start time lets the first retry happen at once.
    /// </summary>
    DateTime _lastClipAt = DateTime.MinValue;
    DateTime _lastStartAt = DateTime.MinValue;
    string _trayText = "";
    DateTime _lastRecordToggleAt = DateTime.MinValue;
    DateTime _technicalRestartUntil = DateTime.MinValue;
    /// <summary>
    /// Deadline for a recording that waits on the recorder; Tick announces a failure once it passes
    /// and resets it to MinValue so the notice is not repeated.
    /// </summary>
    DateTime _recordWhenReadyUntil = DateTime.MinValue;
    readonly object _recoverGate = new();
    readonly UpdateNoticeGate _updateNotices = new();

    /// <summary>
    /// Keyed by reference, so two ClipEntry objects that compare equal still get separate upload
    /// entries.
    /// </summary>
    readonly Dictionary<ClipEntry, (Task<ShareOutcome> Task, bool Joined)> _uploads = new(ReferenceEqualityComparer.Instance);
    readonly List<CancellationTokenSource> _uploadCancels = new();

    /// <summary>
    /// The default launcher disposes the returned process object right away, leaving only the
    /// started process running.
    /// </summary>
    internal System.Action<ProcessStartInfo> StartProcess { get; set; } = psi => TestGuard.Start(psi)?.Dispose();
    public string CaptureBorderDetail { get; private set; } = "";
    /// <summary>
    /// Share phases are looked up by a string key that ignores case.
    /// </summary>
    readonly Dictionary<string, SharePhase> _sharePhases = new(StringComparer.OrdinalIgnoreCase);
    internal Func<bool> GameOrFullScreenProbe { get; set; } = () => Hotkeys.GameInFront() || UserNotificationState.FullScreenInFront();
    readonly List<ShareWindow> _shareWindows = new();
    readonly List<Task> _saves = new();
    internal IShareTranscoder ShareTranscoderImpl { get; set; } = DefaultShareTranscoder.Instance;
    internal Func<string, long> FreeSpaceProbe { get; set; } = DefaultFreeSpace;
    readonly SemaphoreSlim _shareGate = new(1, 1);
    readonly Dictionary<string, ShareJob> _shareJobs = new(StringComparer.Ordinal);

    public event System.Action FeaturesChanged;

    public AppController(Settings settings, Updater updater)
    {
        Settings = settings;
        // The dispatcher of the constructing thread becomes the UI dispatcher, so the controller
        // has to be built on the UI thread.
        _ui = System.Windows.Threading.Dispatcher.CurrentDispatcher;
        Instance = this;
        SydalorClient.UploadTooLarge += OnUploadTooLarge;
        Updater = updater;
        Toasts = new Toasts(settings, () => SelectedMonitor);
        Archive = new ArchiveService(settings, Library);
        // Updater events are queued onto the UI dispatcher with BeginInvoke, so their handlers run
        // on the UI thread whichever thread raised them.
        Updater.UpdateAvailable += info => _ui.BeginInvoke(() => OnUpdateAvailable(info));
        Updater.UpdateReady += version => _ui.BeginInvoke(() => OnUpdateReady(version));
        Updater.PendingCleared += () => _ui.BeginInvoke(OnPendingCleared);
        Updater.CheckFinished += notice => _ui.BeginInvoke(() => OnCheckFinished(notice));
    }

    /// <summary>
    /// Volatile read, so callers on other threads see the latest value of the start generation
    /// counter that SetClipsEnabled increments.
    /// </summary>
    internal int EngineStartGeneration => Volatile.Read(ref _startGen);

    /// <summary>Turns clips on or off. False when that would leave no feature on.</summary>
    public bool SetClipsEnabled(bool on)
    {
        // Asking for the current state is a success with no side effects, no save and no feature
        // refresh.
        if (Settings.ClipsEnabled == on) return true;
        // Turning clips off while screenshots are already off is refused, which keeps at least one
        // feature enabled.
        if (!on && !Settings.ScreenshotsEnabled)
        {
            SayT("At least one feature has to stay on");
            return false;
        }
        Settings.ClipsEnabled = on;
        Settings.Save();
        Log.Info("features: Clips turned " + (on ? "on" : "off"));
        if (on) StartEngine();
        else
        {
            // A pending recording wish counts as recording, so the user still gets the "Recording
            // stopped" notice when the engine had not begun yet.
            bool wasRecording = Engine.IsRecording || _wantRecording;
            if (wasRecording) StopRecording(false);
            EndRecordingWish(EngineStopCause.Pause);
            // Drops any wait for the recorder to become ready, so Tick will not later report that
            // a recording failed to start.
            _recordWhenReadyUntil = DateTime.MinValue;
            // With no running engine there is nothing to stop, but the start generation is bumped
            // and the starting flag cleared.
            if (Engine.IsRunning) StopEngine();
            else { Interlocked.Increment(ref _startGen); _starting = false; }
            if (wasRecording)
            {
                SayT("Recording stopped");
                Toasts.ShowNotice(L.T("Recording stopped"), L.T("Clips are turned off"), false);
            }
        }
        // Both the on and off paths end here, so hotkeys, the status dot and FeaturesChanged
        // subscribers all see the new setting.
        ApplyFeatures();
        return true;
    }

    /// <summary>Tests: is a recording wish pending, without starting anything.</summary>
    internal bool WantRecordingForTests { get => _wantRecording; set => _wantRecording = value; }

    /// <summary>Same as for clips, for screenshots.</summary>
    public bool SetScreenshotsEnabled(bool on)
    {
        if (Settings.ScreenshotsEnabled == on) return true;
        if (!on && !Settings.ClipsEnabled)
        {
            SayT("At least one feature has to stay on");
            return false;
        }
        Settings.ScreenshotsEnabled = on;
        Settings.Save();
        Log.Info("features: Screenshots turned " + (on ? "on" : "off"));
        ApplyFeatures();
        return true;
    }

    void ApplyFeatures()
    {
        // Hotkeys are reloaded first so the active set matches the feature flags before listeners
        // are told.
        ReloadHotkeys();
        ApplyStatusDot();
        RaiseStateChanged();
        FeaturesChanged?.Invoke();
    }

    /// <summary>
    /// Start paused when StartsPaused is set: nothing is recorded. Called
    /// first in Start.
    /// </summary>
    internal void ApplyStartPause()
    {
        // IsPaused is set before anything else in Start, so Tick's retry condition, which requires
        // not paused, never starts recording in this mode.
        if (!StartsPaused) return;
        IsPaused = true;
        Log.Info("dev: paused, nothing is recorded (--dev-record records)");
    }

    public void Start()
    {
        ApplyStartPause();
        Monitors = Clink.Native.Monitors.Enumerate();
        Library.Load(Settings.ClipsFolder);
        MigrateHotkeys();
        // Hotkey callbacks are queued onto the UI thread instead of running in the hook's context.
        Hotkeys.Install(ActiveHotkeys, a => _ui.BeginInvoke(() => OnHotkey(a)));
        // Probe the codecs in the background so the first recording doesn't wait for it.
        _ = Task.Run(() => { try { _ = Capabilities.Codecs; } catch (Exception e) { Log.Warn("codec probe: " + e.Message); } });
        Engine.StateChanged += () => _ui.BeginInvoke(RaiseStateChanged);
        Engine.CaptureBorderDetermined += (state, detail) => {
            // A failure to queue onto the dispatcher is logged, so the exception does not reach
            // the engine code raising the event.
            try { _ui.BeginInvoke(() => OnCaptureBorder(state, detail)); }
            catch (Exception e) { Log.Warn("capture border: " + e.Message); }
        };
        Engine.RecordingStopped += (result) => {
            try { _ui.BeginInvoke(() => OnRecordingEnded(result)); }
            catch (Exception e) { Log.Warn("recording end: " + e.Message); }
        };
        //Leftovers from crashed sessions are recovered once the handlers above are wired.
        RecoverRecordingsAsync();
        // Not awaited; the loop keeps accepting one connection at a time until _cts is cancelled.
        PipeServerAsync(_cts.Token);
        CreateTray();
        // Background priority timer on the UI dispatcher, so Tick runs on the UI thread once a
        // second.
        _timer = new System.Windows.Threading.DispatcherTimer(TimeSpan.FromSeconds(1), System.Windows.Threading.DispatcherPriority.Background, (_, _) => Tick(), _ui);
        _timer.Start();
        SystemEvents.DisplaySettingsChanged += OnDisplayChanged;
        SystemEvents.PowerModeChanged += OnPowerModeChanged;
        if (Settings.RunAtStartup) SetRunAtStartup(true);
        // Three startup paths: clips off starts nothing, game-only mode polls for a game and
        // waits, otherwise the engine starts now.
        if (!Settings.ClipsEnabled) Log.Info("Clips are turned off (Settings → App → Features): the recorder is not started");
        else if (GameOnly) { Log.Info("Recording mode: only while a game or custom app runs"); PollGame(); }
        else StartEngine();
        Archive.Start();
        try { ShareCache.Current.StartSchedule(null, null); }
        catch (Exception e) { Log.Warn("share cache: cleanup not scheduled: " + e.Message); }
        ScheduleAccountRefresh();
        ApplyStatusDot();
        // Dev builds skip the background update checks.
        if (!IsDev) Updater.StartBackgroundChecks();
        // The following notices come from work done before Start, such as update install, settings
        // load, hotkey setup, app-data redirect and import, and are surfaced now that the tray
        // exists.
        if (Updater.InstallProblemNote is { } updateProblem)
        {
            Say(updateProblem);
            ShowBalloon(L.T("Clink update not installed"), updateProblem.Shown);
        }
        if (Settings.LoadProblem is { } settingsProblem)
        {
            Say(Note.Verbatim(settingsProblem));
            ShowBalloon(
                Settings.FileWasSkipped ? L.T("Clink settings not loaded") : L.T("Clink settings partly read"),
                settingsProblem);
        }
        if (_hotkeyNotice is { } hotkeyProblem)
            ShowBalloon(L.T("Clink hotkey"), hotkeyProblem);
        if (AppDataRedirect.NoticeNote is { } redirectMoved) Say(redirectMoved);
        if (Settings.ImportedFrom is { } imported)
            SayT("Imported the settings Clink saved while started from inside {app} ({saved})",
                ("app", Note.Isolate(imported.FriendlyName)), ("saved", imported.SavedLocalText));
        if (SettingsImport.TakeClipsNoticeNote() is { } clipsNotice)
        {
            Say(clipsNotice);
            ShowBalloon("Clink", clipsNotice.Shown);
        }
        if (SettingsImport.TakeNetworkPathsNoticeNote() is { } pathNotice)
        {
            Say(pathNotice);
            ShowBalloon("Clink", pathNotice.Shown);
        }
        SettingsImport.PendingChanged += OnImportPending;
        // The import scan runs only after PendingChanged is subscribed, so a result found by the
        // scan reaches OnImportPending.
        if (CanOfferImport) SettingsImport.Scan(Settings);
        RaiseStateChanged();
    }

    /// <summary>Whether this launch may offer to import settings. Off for a dev build.</summary>
    internal bool CanOfferImport => SettingsImport.CanOffer(Settings, IsDev);

    /// <summary>Once a second: game detector, and standby retries.</summary>
    void Tick()
    {
        PollGame();
        var now = DateTime.UtcNow;
        if (GameOnly)
        {
            //Record only while a game runs; stop after a short grace if it exits.
            if (_gamePid == 0 && Engine.IsRunning && !_stopping && _gameStopAt == null && !IsPaused) _gameStopAt = now + GameExitGrace;
            if (_gameStopAt is { } t && now >= t)
            {
                _gameStopAt = null;
                // Rechecked at expiry: if a game came back during the grace period, the recorder
                // keeps running and the deadline is simply cleared.
                if (_gamePid == 0 && Engine.IsRunning)
                {
                    Log.Info("No game running, stopping the recorder");
                    EndRecordingWish(EngineStopCause.GameEnded);
                    StopEngine();
                }
            }
        }
        //The recorder did not come up in time; say so once and give the wait up.
        if (_recordWhenReadyUntil != DateTime.MinValue && now >= _recordWhenReadyUntil)
        {
            _recordWhenReadyUntil = DateTime.MinValue;
            SayT("Recording not started: the recorder did not get ready");
            NotifyProblem(L.T("Recording not started"), L.T("The recorder did not get ready"), false);
        }
        //Standby retry: try again shortly after a device loss, then back off.
        var allowed = Settings.ClipsEnabled && !IsPaused && !_restarting && (!GameOnly || _gamePid != 0);
        int baseWait = Engine.DeviceLost ? 10 : 30;
        // With no error the wait is 10 seconds. With an error it is the base shifted by failures
        // minus one, clamped to 0..2. Example: device lost (base 10) gives 10, 20 and then 40
        // seconds for failures 1, 2 and 3 or more; otherwise 30, 60 and 120.
        var wait = TimeSpan.FromSeconds(Engine.Error == null ? 10 : baseWait << Math.Clamp(_startFailures - 1, 0, 2));
        if (allowed && !Engine.IsRunning && !_starting && now - _lastStartAt > wait)
        {
            if (Engine.DeviceLost) SayT("The GPU was reset, restarting capture");
            if (Engine.Error != null) Log.Info("Retrying the recorder after: " + Engine.Error);
            StartEngine();
        }
        RaiseStateChanged();
    }

    internal static string ClipsOffText => L.T("Clips are turned off — Settings → App → Features");

    /// <summary>Commands that mean clips and make no sense with that feature off.</summary>
    internal static bool IsClipsCommand(string cmd) =>
        cmd.Trim().ToLowerInvariant() is "clip" or "trim" or "share" or "record" or "pause" or "resume";

    void ClipsOffNotice()
    {
        SayT("Clips are turned off — Settings → App → Features");
        NotifyProblem(L.T("Clips are off"), ClipsOffText, false);
    }

    // --- single instance / pipe ---------------------------------------------------

    public static bool AcquireSingleInstance(string[] args)
    {
        bool createdNew;
        // An access-denied mutex means another security context already holds it, so it is handled
        // like an existing instance.
        try { s_mutex = new Mutex(true, MutexName, out createdNew); }
        catch (UnauthorizedAccessException) { createdNew = false; }
        if (createdNew) return true;
        // A bare second launch forwards "show" so the running copy brings itself forward.
        SendCommand(CommandFromArgs(args) ?? "show");
        return false;
    }

    internal static int CurrentSessionId => SessionId;

    /// <summary>
    /// A notice when an older copy from another path still runs in this
    /// session; null when there is none, or when a copy of this version or
    /// newer, or one from this same path, runs.
    /// </summary>
    internal static string OlderRunningCopy(IEnumerable<RunningClink> running, string ownPath, ReleaseVersion? ownVersion,
        int ownPid, int ownSession, string forwardedCommand, bool dev, bool restart = false)
    {
        // No notice for dev runs, restarts, launches that forward a command, an unreadable own
        // version or an empty own path.
        if (dev || restart || forwardedCommand != null || ownVersion is not { } own || string.IsNullOrEmpty(ownPath))
            return null;
        var ownFull = FullPathOrSelf(ownPath);
        string notice = null;
        foreach (var copy in running)
        {
            // Skips this process, copies in other sessions and copies whose path could not be
            // read.
            if (copy.Pid == ownPid || copy.SessionId != ownSession || string.IsNullOrEmpty(copy.ExePath)) continue;
            // A copy from this same path means no notice at all, even if an older copy was seen
            // earlier in the loop.
            if (string.Equals(FullPathOrSelf(copy.ExePath), ownFull, StringComparison.OrdinalIgnoreCase)) return null;
            if (ReleaseVersion.Parse(copy.Version) is not { } version) continue;
            // Any same-or-newer copy also cancels the notice. Example: copies at 1.2 and 1.5 with
            // own 1.4 give null whatever their order.
            if (version >= own) return null;
            // Only the first older copy found supplies the notice text.
            notice ??= L.T("An older Clink (v{version}) is still running from {path}. Right-click its tray icon, choose Quit, then start Clink again.",
                ("version", L.Ltr(version.ToString())), ("path", L.Ltr(copy.ExePath)));
        }
        return notice;
    }

    static string FullPathOrSelf(string path)
    {
        // Paths that cannot be normalised are compared as given.
        try { return Path.GetFullPath(path); }
        catch (Exception) { return path; }
    }

    /// <summary>The product version when it parses as a release, else the file version; null when unreadable.</summary>
    internal static string FileVersionText(string path)
    {
        if (string.IsNullOrEmpty(path)) return null;
        try
        {
            var info = FileVersionInfo.GetVersionInfo(path);
            // ProductVersion is used only when it parses as a release version; otherwise the file
            // version string is returned unparsed.
            return ReleaseVersion.Parse(info.ProductVersion).HasValue ? info.ProductVersion : info.FileVersion;
        }
        catch (Exception) { return null; }
    }

    internal static ReleaseVersion? OwnFileVersion() => ReleaseVersion.Parse(FileVersionText(Environment.ProcessPath));

    /// <summary>Every running process named like this app or like this executable.</summary>
    internal static List<RunningClink> RunningClinks()
    {
        var found = new List<RunningClink>();
        // A set, so an executable named Clink is not scanned twice.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "Clink" };
        try
        {
            var own = Path.GetFileNameWithoutExtension(Environment.ProcessPath);
            if (!string.IsNullOrEmpty(own)) names.Add(own);
        }
        catch (Exception) { }
        foreach (var name in names)
        {
            Process[] processes;
            try { processes = Process.GetProcessesByName(name); }
            catch (Exception) { continue; }
            foreach (var p in processes)
            {
                // Each Process object is disposed; reading MainModule can throw, for example for
                // another user's process, and that copy is then left out.
                using (p)
                {
                    try
                    {
                        var exe = p.MainModule?.FileName;
                        found.Add(new RunningClink(p.Id, p.SessionId, exe, FileVersionText(exe)));
                    }
                    catch (Exception) { }
                }
            }
        }
        return found;
    }

    public static void SendCommand(string cmd)
    {
        try
        {
            // Limited to the current user's pipe and a two-second connect; any failure is only
            // logged, so the command is dropped.
            using var client = new NamedPipeClientStream(".", SessionPipeName, PipeDirection.Out, PipeOptions.CurrentUserOnly);
            client.Connect(2000);
            using var sw = new StreamWriter(client);
            sw.WriteLine(cmd);
            sw.Flush();
        }
        catch (Exception ex) { Log.Warn("pipe send: " + ex.Message); }
    }

    async Task PipeServerAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // One server instance per loop pass reading a single line; a new instance is
                // created for the next client.
                using var server = new NamedPipeServerStream(SessionPipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
                await server.WaitForConnectionAsync(ct);
                using var r = new StreamReader(server);
                var line = await r.ReadLineAsync(ct);
                // The command runs on the UI thread, not on the pipe's async continuation.
                if (line != null) _ui.BeginInvoke(() => RunCommand(line));
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                Log.Warn("pipe server: " + ex.Message);
                // A short pause after an error keeps a failing pipe from spinning; ContinueWith
                // swallows the cancellation of that delay so the loop re-checks the token.
                await Task.Delay(500, ct).ContinueWith(_ => { });
            }
        }
    }

    internal void RunCommand(string cmd)
    {
        // Edit requests are handled before the clips-off check, so opening a screenshot file works
        // with clips off.
        if (EditPathOf(cmd) is { } edited) { Screenshots.EditFile(edited, true); return; }
        if (!Settings.ClipsEnabled && IsClipsCommand(cmd)) { ClipsOffNotice(); return; }
        switch (cmd.Trim().ToLowerInvariant())
        {
            case "clip": ClipNow(null); break;
            case "screenshot": Screenshots.CaptureRegion(ScreenshotTrigger.Cli); break;
            case "screenshot-edit-last": Screenshots.EditLast(); break;
            case "show": ShowRequested?.Invoke(); break;
            case "trim": TrimLastRequested?.Invoke(); break;
            case "share": ShareLast(); break;
            case "record": ToggleRecording(); break;
            // Pause and resume only toggle when the state differs, so repeating either command is
            // harmless.
            case "pause": if (!IsPaused) TogglePause(); break;
            case "resume": if (IsPaused) TogglePause(); break;
            // Unknown commands are logged cut to 40 characters plus an ellipsis.
            default: Log.Warn("pipe: unknown command " + (cmd.Length > 40 ? cmd[..40] + "…" : cmd)); break;
        }
    }

    /// <summary>A command the launch itself carried, run once the app is up.</summary>
    internal void RunStartupCommand(string cmd)
    {
        // With clips off, the command is queued anyway so RunCommand shows the clips-off notice
        // once the app is idle.
        if (!Settings.ClipsEnabled && IsClipsCommand(cmd))
        {
            _ui.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, () => RunCommand(cmd));
            return;
        }
        // A launch-time record request is queued rather than toggled, as the recorder is not
        // running yet.
        if (cmd == "record") { QueueRecordingAtLaunch(); return; }
        if (cmd != "clip")
        {
            _ui.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, () => RunCommand(cmd));
            return;
        }
        //Nothing was recorded before this launch, so a clip has nothing to save.
        _clipRefusedAt = DateTime.UtcNow;
        _ui.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, () => ShowBalloon(
            L.T("Clink started"),
            GameOnly
                ? L.T("It was not running, so there was nothing to save yet. It records while a game runs.")
                : L.T("It was not running, so there was nothing to save yet. It is recording now.")));
    }

    /// <summary>The command a launch's arguments ask for, or null.</summary>
    public static string CommandFromArgs(string[] args)
    {
        // Order here decides priority, not order in args: "--record --clip" yields "clip".
        if (args.Any(a => a.Equals("--clip", StringComparison.OrdinalIgnoreCase))) return "clip";
        if (args.Any(a => a.Equals("--screenshot", StringComparison.OrdinalIgnoreCase))) return "screenshot";
        if (args.Any(a => a.Equals("--screenshot-edit-last", StringComparison.OrdinalIgnoreCase))) return "screenshot-edit-last";
        if (EditCommandFromArgs(args) is { } edit) return edit;
        if (args.Any(a => a.Equals("--trim-last", StringComparison.OrdinalIgnoreCase))) return "trim";
        if (args.Any(a => a.Equals("--share-last", StringComparison.OrdinalIgnoreCase))) return "share";
        if (args.Any(a => a.Equals("--record", StringComparison.OrdinalIgnoreCase))) return "record";
        return null;
    }

    /// <summary>
    /// --screenshot-edit followed by a file: open that file in the screenshot
    /// editor of the running copy.
    /// </summary>
    internal static string EditCommandFromArgs(string[] args)
    {
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i].Equals("--screenshot-edit", StringComparison.OrdinalIgnoreCase))
            {
                // Null when the switch is last, is followed by another switch or by blank text.
                if (i + 1 >= args.Length || args[i + 1].StartsWith("--", StringComparison.Ordinal)
                    || string.IsNullOrWhiteSpace(args[i + 1])) return null;
                // The path is trimmed and made absolute against this process's current directory,
                // because the running copy may have a different one.
                try { return "screenshot-edit " + Path.GetFullPath(args[i + 1].Trim()); }
                catch (Exception) { return null; }
            }
        }
        return null;
    }

    /// <summary>Release the single-instance mutex. Idempotent.</summary>
    public static void ReleaseSingleInstance()
    {
        // The static is cleared before release, so a second call finds null and returns.
        var mutex = s_mutex;
        s_mutex = null;
        if (mutex == null) return;
        // ReleaseMutex throws when this thread does not own the mutex; that and dispose failures
        // are ignored.
        try { mutex.ReleaseMutex(); } catch (Exception) { }
        try { mutex.Dispose(); } catch (Exception) { }
    }

    /// <summary>The pid a re-launched copy waits on before it goes on.</summary>
    internal static int? AfterPid(IEnumerable<string> args)
    {
        var list = args.ToList();
        // The loop bound ensures a value follows the switch; the first switch decides, and a bad
        // value yields null without looking further.
        for (int i = 0; i + 1 < list.Count; i++)
        {
            if (list[i].Equals(AfterPidSwitch, StringComparison.OrdinalIgnoreCase))
                return int.TryParse(list[i + 1], NumberStyles.None, CultureInfo.InvariantCulture, out var pid) && pid > 0 ? pid : null;
        }
        return null;
    }

    /// <summary>True if the pid is not running any more (or was never valid).</summary>
    internal static bool WaitForExit(int pid, TimeSpan limit)
    {
        // Never waits on itself.
        if (pid == Environment.ProcessId) return true;
        try
        {
            using var p = Process.GetProcessById(pid);
            // False when the process is still running after the limit.
            return p.WaitForExit(limit);
        }
        catch (Exception) { return true; }  // already gone, or no rights, no wait needed
    }

    /// <summary>What a restarted copy is launched with.</summary>
    internal static string[] AfterPidArguments() => [AfterPidSwitch, Environment.ProcessId.ToString(CultureInfo.InvariantCulture)];

    /// <summary>The arguments minus our own restart wiring, for deciding what the launch asked for.</summary>
    static IEnumerable<string> WithoutAfterPid(IEnumerable<string> args)
    {
        var list = args.ToList();
        for (int i = 0; i < list.Count; i++)
        {
            if (list[i].Equals(AfterPidSwitch, StringComparison.OrdinalIgnoreCase))
            {
                // The value is skipped only when it parses as a number; a non-numeric word after
                // the switch is kept as an ordinary argument.
                if (i + 1 < list.Count
                    && int.TryParse(list[i + 1], NumberStyles.None, CultureInfo.InvariantCulture, out _)) i++;
                continue;
            }
            yield return list[i];
        }
    }

}
