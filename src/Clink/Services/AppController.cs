using System.IO;
using System.Windows;
using System.Windows.Threading;
using Clink.Engine;
using Clink.Services.Localization;
using Drawing = System.Drawing;
using WinForms = System.Windows.Forms;

namespace Clink.Services;

/// <summary>
/// The app's brain: the buffer, hotkeys, clip saving, the tray icon, and the wiring between the
/// engine, the updater and the preferences window. Forms live in the UI layer and talk to it
/// through its state and events.
/// </summary>
internal sealed partial class AppController : IDisposable
{
    SydalorSignInSession? _signIn;
    /// The one session that talks to Sydalor.
    internal SydalorSignInSession SignIn => _signIn ??= MakeSignIn();

    /// A new sign-in arrived. The cards add or remove their account area.
    public event Action<SignInState>? SignInChanged;

    /// The first browser handoff finished. Open the welcome screen once.
    public event Action? SydalorWelcomeNeeded;

    /// Remote cleanup failed after local sign-out. The cards show one inline bar.
    public event Action<string>? SydalorRemoteCleanupNeeded;

    // True once the app asks to exit, restarts or is disposed. A SydalorClient callback that
    // lands after that must not open a browser, raise a notice, or write the saved sign-in
    // back to disk.
    internal bool IsShuttingDown => _disposed || _exiting || _restarting;

    // The test seam. The opener used by every real handoff. When it is set the session does
    // not launch a browser.
    // null keeps the normal behaviour.
    internal Action<Uri>? SignInOpenerOverride { get; set; }

    // Used by the test-only auth server after it completes a sign-in. It must skip the
    // balloon from OnSignedIn.
    // null keeps the normal behaviour.
    internal Action<SignInState>? SignedInOverride { get; set; }

    SydalorSignInSession MakeSignIn()
    {
        // Settings.Save and RunOnUi are passed as callbacks so the session writes settings and
        // touches the UI only through this controller. The opener is read on each call, so an
        // override set after the session exists still applies.
        var session = new SydalorSignInSession(
            Settings,
            uri => (SignInOpenerOverride ?? SydalorSignInSession.OpenInBrowser)(uri),
            () => Settings.Save(),
            action => RunOnUi(action));
        // Changed is raised off the UI thread. The hop runs ShowSignInState on the dispatcher,
        // which then reads session.Current itself rather than the raised value.
        session.Changed += _ => _ui.BeginInvoke(() => ShowSignInState(session));
        session.Completed += state => _ui.BeginInvoke(() =>
        {
            // A newer session may already be current. The old reply must not open its states.
            if (IsCurrentSignIn(state, session.Current, Settings.CloudSharingEnabled))
            {
                OnSignedIn(state);
            }
        });
        session.WelcomeNeeded += state => _ui.BeginInvoke(() =>
        {
            // `state` is what the old session answered. Gating on it alone is wrong when
            // the user signs out and in again before this lands: the screen would open a
            // second time. So gate on the current session too.
            if (!_disposed && IsCurrentSignIn(state, session.Current, Settings.CloudSharingEnabled) && !Settings.SydalorWelcomeShown)
            {
                SydalorWelcomeNeeded?.Invoke();
            }
        });
        session.RemoteCleanupNeeded += name => _ui.BeginInvoke(() =>
        {
            if (!_disposed)
            {
                SydalorRemoteCleanupNeeded?.Invoke(name);
            }
        });
        return session;
    }

    /// <summary>
    /// Only update the sign-in shell on the UI thread. A lambda can otherwise land after
    /// shutdown and use a disposed session or dispatcher.
    /// </summary>
    Task RunOnUi(Action action)
    {
        if (_ui.CheckAccess()) // on the UI thread: run it now, exceptions included
        {
            // Exceptions are caught here so the caller gets them through the task, the same way an
            // InvokeAsync failure would reach it.
            try { action(); return Task.CompletedTask; }
            catch (Exception ex) { return Task.FromException(ex); }
        }
        // Do not block here: one caller waits inside a dispatcher lambda already running
        // there. Let callers that need it await the outcome.
        return _ui.HasShutdownStarted
            ? Task.FromCanceled(new System.Threading.CancellationToken(true))
            : _ui.InvokeAsync(action).Task;
    }

    void ShowSignInState(SydalorSignInSession session)
    {
        if (_disposed) { return; }
        SignInState state = session.Current;
        // Versions only move forward for the cards. A late or repeated Changed that carries the
        // version already shown, or an older one, is dropped, so the cards never step back to an
        // earlier state.
        if (state.Version <= _signInShownVersion) { return; }
        _signInShownVersion = state.Version;
        SignInChanged?.Invoke(state);
    }

    /// <summary>
    /// Whether a sign-in result still belongs to the account the user sees. Sign out / in
    /// starts a new pass, so a late account check from the last account does nothing.
    /// </summary>
    internal static bool IsCurrentSignIn(SignInState raised, SignInState now, bool cloudSharing)
    {
        // Nothing counts as current once sharing is off or the account is not signed in, whatever
        // the raised state says.
        if (!cloudSharing || now.Status != SignInStatus.SignedIn) { return false; }
        // A result without a run id can only be matched by its version.
        return raised.RunId == 0
            ? now.Version == raised.Version
            : now.RunId == raised.RunId;
    }

    void OnSignedIn(SignInState state)
    {
        // Sharing can be turned off while the reply is on its way. That choice wins over the late
        // completion.
        if (_disposed || !Settings.CloudSharingEnabled) { return; } // shutting down, and the user's intent wins
        // The override takes the place of the toast and the foreground grant together.
        if (SignedInOverride is { } test)
        {
            test(state);
            return;
        }
        // A null username becomes "", so the wording without a name is chosen.
        string name = state.Username ?? "";
        try
        {
            Toasts.ShowNotice(
                name.Length == 0 ? L.T("Signed in to Sydalor") : L.T("Signed in to Sydalor as {name}", ("name", name)),
                L.T("Your Sydalor account is connected"), false);
        }
        catch (Exception ex) { Log.Warn("sign-in toast: " + ex.Message); }
        // This lets a window opened next come to the front after the browser had focus. A failure
        // is only logged.
        try { Hotkeys.GrantForeground(); } catch (Exception ex) { Log.Warn("sign-in foreground: " + ex.Message); }
    }

    internal void SaveManualSydalorToken(string token) => SignIn.SaveManualToken(token);

    // The catch-up check for an account that was already signed in when the app started.
    internal Task? StartupAccountRefresh { get; private set; }

    // A startup catch-up runs after a short wait; after that the account is checked again
    // on an interval while the app is running.
    internal void ScheduleAccountRefresh()
    {
        // Only one scheduling ever runs. A second call, or one made during shutdown, does nothing.
        if (DailyAccountRefresh != null || IsShuttingDown) { return; }
        SydalorSignInSession session = SignIn;
        // Every value is read on the calling thread before the tasks start, so the tasks never
        // touch these members later.
        System.Threading.CancellationToken ct = _cts.Token;
        TimeSpan startupWait = StartupAccountRefreshDelay;
        Func<TimeSpan, System.Threading.CancellationToken, Task> wait = RefreshDelay;
        TimeSpan interval = DailyAccountRefreshInterval;
        Task? startup = StartupAccountRefresh;
        // The startup catch-up is created at most once, and only when a linked token may be
        // refreshed right now.
        if (startup == null && CanRefreshAccount())
        {
            // Cancellation, a shutdown check and logging all stay inside the task.
            startup = StartupAccountRefresh = Task.Run(async () =>
            {
                try
                {
                    await wait(startupWait, ct).ConfigureAwait(false);
                    // Shutdown can begin during the wait, and cancellation does not cover every
                    // way the app exits. Checking again stops a refresh from starting after exit.
                    if (!IsShuttingDown) { await session.RefreshAccountAsync(ct).ConfigureAwait(false); }
                }
                catch (OperationCanceledException) { }  // the app is closing
                catch (Exception ex) { Log.Warn("startup account check: " + ex.GetType().Name); }
            });
        }
        DailyAccountRefresh = Task.Run(async () =>
        {
            try
            {
                // Let the startup catch-up finish, so a single check does not run twice.
                if (startup != null) { await startup.ConfigureAwait(false); }
                // The flag is checked both before and after each wait, so a shutdown during the
                // interval ends the loop without another refresh.
                while (!IsShuttingDown)
                {
                    await wait(interval, ct).ConfigureAwait(false);
                    if (IsShuttingDown) { break; }
                    // Each interval that passes is counted, whether or not the refresh ran.
                    // Interlocked is used because this runs on a pool thread.
                    Interlocked.Increment(ref DailyRefreshes);
                    // The conditions are checked on every pass, so signing out or turning sharing
                    // off skips the refresh but keeps the loop going.
                    if (CanRefreshAccount())
                    {
                        await session.RefreshAccountAsync(ct).ConfigureAwait(false);
                    }
                }
            }
            catch (OperationCanceledException) { }  // the app is closing
            catch (Exception ex) { Log.Warn("daily account check: " + ex.GetType().Name); }
        });
    }

    internal int DailyRefreshes;

    internal Task? DailyAccountRefresh { get; private set; }
    internal Task? TooLargeRefresh { get; private set; }

    bool CanRefreshAccount()
    {
        // A refresh needs all of these: linked through connect, a token that is not blank, and
        // sharing on. A dev run also needs DevToken.
        if (!Settings.SydalorLinkedViaConnect) { return false; }
        if (string.IsNullOrWhiteSpace(Settings.SydalorToken)) { return false; }
        if (!Settings.CloudSharingEnabled) { return false; }
        return !IsDev || DevToken;
    }

    // The server turned an upload away for its body size. Check the account again, in case
    // its limit changed. Several 413s can arrive in the same burst, so the check is
    // debounced, and it runs off the dispatcher.
    internal void OnUploadTooLarge()
    {
        // This is checked before posting to the dispatcher, so nothing is queued to one that is
        // shutting down.
        if (IsShuttingDown || _ui.HasShutdownStarted) { return; }
        _ui.BeginInvoke(() =>
        {
            if (IsShuttingDown || !CanRefreshAccount()) { return; }
            DateTime now = UtcNowForRefresh();
            // For example, with a debounce of one minute, a 413 that arrives 20 seconds after the
            // last check is dropped. Only the first 413 in a burst sets the time.
            if (now - _lastTooLargeRefresh < TooLargeRefreshDebounce) { return; }
            _lastTooLargeRefresh = now;
            SydalorSignInSession session = SignIn;
            System.Threading.CancellationToken ct = _cts.Token;
            // If a new check starts, it replaces the task seen in TooLargeRefresh. The refresh
            // runs on the pool, off the dispatcher.
            TooLargeRefresh = Task.Run(async () =>
            {
                try { await session.RefreshAccountAsync(ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { }  // the app is closing
                catch (Exception ex) { Log.Warn("account check after 413: " + ex.GetType().Name); }
            });
        });
    }

    /// Whether the welcome screen starts with automatic screenshot uploads ticked.
    internal bool WelcomeInitialAutoUpload => ConsentGate.WelcomeInitialAutoUpload(Settings);

    // The welcome screen's choice. It makes sharing real in one place, which the sign-in
    // itself no longer does.
    internal void ApplyWelcome(bool startSharing, bool autoUpload)
    {
        ConsentGate.ApplyWelcome(Settings, startSharing, autoUpload);
        // Not now still counts as asking: decline cools off rather than re-asking every
        // start.
        if (!startSharing) { Clink.Screenshots.SydalorNudge.MarkPrompted(Settings, DateTime.UtcNow); }
        // A failed save is only logged. The choice still applies in memory for this run.
        try { Settings.Save(); }
        catch (Exception ex) { Log.Warn("welcome: settings not saved: " + ex.Message); }
        Log.Info(startSharing
            ? "welcome: sharing started" + (autoUpload ? " (automatic screenshot uploads on)" : "")
            : "welcome: not now");
        // Consent listeners are told first, then general state watchers, so the tray redraws with
        // the new consent.
        Consent.NotifyChanged();
        RaiseStateChanged();
    }

    ConsentGate? _consent;

    // Every "share with Sydalor for me" path shares AppController.Consent, so both tray
    // toggles recognise a consent given in any of them.
    internal ConsentGate Consent => _consent ??= MakeConsentGate();

    ConsentGate MakeConsentGate() => new(Settings)
    {
        Prompt = PromptConsentAsync,
        Notice = (context, title, text) =>
        {
            // The text always goes through Say. A balloon is added only for hotkey and tray
            // actions, where the main window may not be in view.
            Say(text);
            // A balloon from a tray hotkey says what just happened off the main window.
            if (context is ConsentContext.CreateClip or ConsentContext.ImportExisting
                or ConsentContext.ScreenshotUploadHotkey or ConsentContext.ClipUpload
                or ConsentContext.CopyShareLink)
            {
                Toasts.ShowNotice(title.Shown, text.Shown, false);
            }
        },
        OpenTokenSetup = ShowSydalorSetup,
    };

    /// The test-facing consent helper.
    internal Task<bool> EnsureSydalorConsentAsync(ConsentContext context) => Consent.EnsureAsync(context);

    /// The test seam, alongside SignInOpenerOverride. When set, this answer is used in place
    /// of the dialog, so a test can answer it without the dialog opening.
    /// null keeps the normal behaviour.
    internal Func<ConsentContext, Task<ConsentAnswer>>? ConsentPromptOverride { get; set; }

    Task<ConsentAnswer> PromptConsentAsync(ConsentContext context)
    {
        // The override skips the dialog and the thread hop completely.
        if (ConsentPromptOverride is { } prompt) { return prompt(context); }
        // Hotkey threads are not the dispatcher, so the window hops there first.
        if (!_ui.CheckAccess()) { return _ui.InvokeAsync(() => PromptConsentAsync(context)).Task.Unwrap(); }
        try
        {
            // One window for both wordings. A manual screenshot upload or a proactive ask
            // stands on its own; otherwise the active window is the owner, or the dialog
            // would open behind it.
            bool own = context is ConsentContext.ScreenshotUploadManual or ConsentContext.Proactive;
            // Standalone contexts get no owner. For the others the owner may still be null when
            // nothing fit is open, and the window then stands on its own.
            Window? owner = own ? null : ActiveOwner();
            var window = new UI.SydalorConsentWindow(
                UI.SydalorConsentWindow.Mode.Consent,
                ConsentGate.OffersAutoUpload(context),
                own || owner == null);
            if (owner != null)
            {
                window.Owner = owner;
                window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            // The app may be in the background when a hotkey fires. Without the grant, the modal
            // could open without focus.
            Hotkeys.GrantForeground();
            TestGuard.CheckLaunch("the Sydalor consent window");
            window.ShowDialog();
            return Task.FromResult(window.Answer);
        }
        catch (Exception ex)
        {
            Log.Error("consent pop-up", ex);
            // Any failure to show the dialog counts as Not now with no automatic upload, so
            // consent is never assumed.
            return Task.FromResult(new ConsentAnswer(ConsentChoice.NotNow, false));
        }
    }

    static Window? ActiveOwner()
    {
        // Toasts are skipped because they are visible but not useful as owners. The active visible
        // window comes first, then the main window.
        Window? owner = Application.Current?.Windows.OfType<Window>()
            .Where(w => w.IsVisible && w is not UI.ToastWindow)
            .FirstOrDefault(w => w.IsActive) ?? Application.Current?.MainWindow;
        // A closed main window can still sit in Application.Current?.MainWindow.
        // Reject that too, or the confirm window gets a dead owner and ShowDialog throws.
        return owner?.IsVisible == true && owner.WindowState != WindowState.Minimized ? owner : null;
    }

    /// <summary>
    /// Fires when cloud sharing is turned on or off, on the tray toggle or the settings
    /// switch. The screenshot cards listen to it so the page does not go stale.
    /// </summary>
    public event Action? CloudSharingChanged;

    static bool ShowCloudSharingConfirm()
    {
        try
        {
            Window? owner = ActiveOwner();
            var window = new UI.SydalorConsentWindow(
                UI.SydalorConsentWindow.Mode.ConfirmCloudSharing,
                false,
                owner == null);
            if (owner != null)
            {
                window.Owner = owner;
                window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            TestGuard.CheckLaunch("the cloud sharing confirm window");
            // Only an explicit true counts as confirmed. A dialog that is closed, or returns false
            // or null, declines.
            return window.ShowDialog() == true;
        }
        catch (Exception ex)
        {
            Log.Error("cloud sharing confirmation", ex);
            return false;
        }
    }

    /// <summary>
    /// The one place both toggles set the setting. Turning it off stops uploads and the
    /// sign-in that are already running. Turning it on confirms first and returns what was
    /// set, for the switch to show.
    /// </summary>
    public bool SetCloudSharing(bool on)
    {
        // Setting the current value again does nothing: no save and no events.
        if (Settings.CloudSharingEnabled == on) { return on; }
        if (on && !ConfirmCloudSharingOn())
        {
            // Cancelled: the setting is left as it was. State why in the log.
            Log.Info("cloud sharing: turning it on was cancelled");
            // The stored value is returned unchanged, so the switch snaps back to what is really
            // set.
            return Settings.CloudSharingEnabled;
        }
        // The setting is saved before uploads are cancelled, so any upload that finishes now
        // already reads sharing as off.
        Settings.CloudSharingEnabled = on;
        Settings.Save();
        Log.Info("cloud sharing: turned " + (on ? "on" : "off"));
        if (!on)
        {
            // Clip upload tasks check the flag when they complete. Cancel the ones already
            // sent too: they hold tokens that were read earlier.
            foreach (CancellationTokenSource cancel in _uploadCancels.ToArray())
            {
                try { cancel.Cancel(); } catch (ObjectDisposedException) { }
            }
            // Clean up after the clip uploads above: those do not register with _screenshots.
            _screenshots?.CancelRunningUpload();
            // Last, so a sign-in in progress stops too.
            _signIn?.StopForCloudSharingOff();
        }
        // The tray hotkey is refreshed before the events fire, so listeners see the updated tray.
        UpdateTrayHotkey();
        CloudSharingChanged?.Invoke();
        Consent.NotifyChanged();
        RaiseStateChanged();
        return on;
    }

    // The note shown when cloud sharing is off. Its wording is ConsentGate's.
    internal static Note CloudOffNote => ConsentGate.CloudOffNote;
    internal static string CloudOffText => ConsentGate.CloudOffText;

    // true when this run is not the installed app: its own settings, pipe and instance lock.
    public static bool IsDev => InstanceSuffix.Length > 0;

    // The dev-only switches are mutable so UI tests can set them in-process.
    public static bool DevHotkeys { get; set; }
    public static bool DevAcceptImport { get; set; }

    public static bool DevToken { get; set; }

    /// <summary>
    /// Dev only: start recording on launch.
    /// </summary>
    public static bool DevRecord { get; set; }

    /// <summary>
    /// This is derived each time from the dev switches. Shipped runs pass IsDev as false.
    /// </summary>
    internal static bool StartsPaused => QuietMode.StartsPaused(IsDev, DevRecord, DevQuiet, DevQuietRecord);

    public static bool DevQuiet { get; set; }

    /// <summary>
    /// Dev only: quiet mode that still records.
    /// </summary>
    public static bool DevQuietRecord { get; set; }

    /// <summary>Effective quiet state, same names as the fields they derive from.</summary>
    public static bool IsQuiet => QuietMode.IsQuiet(IsDev, DevQuiet);

    /// <summary>Dev only: hide the "dev build" label.</summary>
    public static bool DevNoMarker { get; set; }

    /// <summary>
    /// Dev only: pin the tray status line to this text for the docs pictures. Production
    /// builds never see it.
    /// </summary>
    public static string? DevDemoStatus { get; set; }
    public static string? DevLanguage { get; set; }

    /// <summary>Dev only: the shipped dev build and UI tests keep the DEV label. Docs shots hide it.</summary>
    public static bool ShowsDevMarker => IsDev && !DocShots;

    /// <summary>Dev only: the label is off for a docs picture, not in the shipped dev build.</summary>
    public static bool DocShots => QuietMode.HidesMarker(IsDev, DevQuiet, DevNoMarker);

    /// <summary>The overriding "Demo" line, or null for the normal status.</summary>
    public static string? DemoStatusText => QuietMode.DemoStatusText(IsDev, DevQuiet, DevDemoStatus);

    /// <summary>
    /// Dev only: the game the demo status points at, or null.
    /// </summary>
    public static string? DemoGame => QuietMode.DemoGameName(IsDev, DevQuiet, DevDemoStatus);

    /// <summary>
    /// The suffix keeps a dev run's pipe apart from the installed app's pipe.
    /// </summary>
    public static string PipeName => "Clink.Control" + InstanceSuffix;

    /// <summary>The launching session's own pipe, for a CLI or UI test; no cross-session guard.</summary>
    public static string SessionPipeName =>
        PipeName + ".s" + SessionId.ToString(System.Globalization.CultureInfo.InvariantCulture);

    static int SessionId
    {
        // If the session cannot be read, this falls back to 0 and never throws.
        get { try { return System.Diagnostics.Process.GetCurrentProcess().SessionId; } catch (Exception) { return 0; } }
    }

    /// <summary>
    /// The suffix gives dev runs their own single-instance lock.
    /// </summary>
    internal static string MutexName => "Clink.SingleInstance.6F1B" + InstanceSuffix;

    // Test-only launch switches to put on a respawn, so a dev parent's behaviour survives
    // the relaunch. Shipped builds return none.
    internal static List<string> DevSwitches() => IsDev
        ? DevOptions.Switches(Services.Settings.Dir, DevHotkeys, DevRecord, DevToken, SettingsImport.PackagesRoot, DevQuiet, DevQuietRecord, DevNoMarker, DevDemoStatus, DevLanguage)
        : new List<string>();

    static Mutex? s_mutex;

    readonly Dispatcher _ui;
    WinForms.NotifyIcon? _tray;
    Drawing.Icon? _trayIcon;
    WinForms.ToolStripMenuItem? _statusItem;
    WinForms.ToolStripMenuItem? _clipItem;
    WinForms.ToolStripMenuItem? _pauseItem;
    WinForms.ToolStripMenuItem? _updateItem;
    WinForms.ToolStripMenuItem? _importItem;
    WinForms.ToolStripMenuItem? _screenshotItem;
    WinForms.ToolStripMenuItem? _screenshotEditItem;
    WinForms.ToolStripMenuItem? _shareLastItem;
    WinForms.ToolStripMenuItem? _openFolderItem;
    WinForms.ToolStripMenuItem? _recordItem;
    DispatcherTimer? _timer;
    UI.StatusDotWindow? _dot;

    int _saving;
    Task<ClipEntry?>? _saveTask;

    int _startGen;
    bool _starting;
    bool _stopping;
    int _startFailures;
    bool _disposed;
    uint _gamePid;
    DateTime? _gameStopAt;
    string? _announceGame;
    int _detecting;
    string? _hotkeyNotice;
    bool _importOffered;
    bool _importAccepted;
    bool _wantRecording;
    EngineStopCause _stopCause;
    bool _settingsRestartPending;
    bool _exiting;
    int _recordingGen;
    int _engineRunGen;
    int _partRunGen;
    bool _autoPart;
    int _emptyAutoParts;
    bool _finishing;
    bool _applying;
    bool _importInProgress;
    bool _restarting;
    bool _borderNoticeShownThisRun;
    bool _quitAsking;
    bool _forcedQuitPending;
    bool _userQuitPending;
    bool _editorResolvedForExit;

    const string Gone = "The clip's file is not there any more";

    Clink.Screenshots.ScreenshotService? _screenshots;
    UI.Screenshots.EditorWindowHost? _screenshotEditor;
    UI.ShareFilesWindow? _shareFilesWindow;

    /// <summary>
    /// <c>--after-pid</c>: the predecessor this launch is waiting out. Part of the spawn arguments,
    /// so the new process needs no handshake.
    /// </summary>
    const string AfterPidSwitch = "--after-pid";

    public Settings Settings { get; }
    public Updater Updater { get; }
    public UI.Toasts Toasts { get; }
    public ArchiveService Archive { get; }

    /// <summary>True while the status is Paused. Same as <see cref="State"/> == Paused.</summary>
    public bool IsPaused { get; private set; }

    Note? _refusal;
    Note? _shareError;

    /// <summary>The current share refusal, or null. Settings reads this as its share error.</summary>
    public string? ShareRefusal => _refusal?.Shown;
    internal ShareRefusalKind RefusalKind { get; private set; }

    /// <summary>The current share error, or null. <see cref="ShareRefusal"/>'s sibling.</summary>
    public string? ShareError => _shareError?.Shown;

    /// <summary>The current share error as a note, for the page to translate in its own tab.</summary>
    internal Note? ShareErrorNote => _shareError;

    /// <summary>Diagnostics: whether the last upload came back as an authorization failure.</summary>
    internal bool ShareTokenRejected { get; private set; }

    /// <summary>The last upload's outcome. UI tests read this; it is overwritten per clip.</summary>
    public ShareOutcome LastShareOutcome { get; private set; } = ShareOutcome.None;

    public static string ShareWindowFailedText => L.T("Could not open the share window");

    /// <summary>True once this install has a Sydalor token, signed in via connect or saved by hand.</summary>
    public bool HasSydalorToken => !string.IsNullOrWhiteSpace(Settings.SydalorToken);

    public ReleaseVersion? PendingVersion => Updater.PendingVersion;

    /// <summary>The game a clip would be attributed to, or null.</summary>
    public string? CurrentGame { get; private set; }

    /// <summary>Where the current game was found, or null. Read by the attribution UI test.</summary>
    public string? CurrentGameSource { get; private set; }

    /// <summary>True when Settings asks for game sessions rather than continuous footage.</summary>
    public bool GameOnly => string.Equals(Settings.RecordingMode, "game",
        StringComparison.OrdinalIgnoreCase);

    /// <summary>The recorder's state, for the popover. No state of its own.</summary>
    public RecordingState State
    {
        get
        {
            // The checks run in order of priority. Paused comes before Running, and a game-only
            // wait comes before Error, so an engine error while waiting for a game still shows as
            // waiting.
            if (IsPaused) { return RecordingState.Paused; }
            if (Engine.IsRunning) { return RecordingState.Recording; }
            if (GameOnly && _gamePid == 0) { return RecordingState.WaitingForGame; }
            if (Engine.Error != null) { return RecordingState.Error; }
            // A moment between game sessions, or still starting the first one.
            return RecordingState.Starting;
        }
    }

    /// <summary>True while a hotkey recording is going or wanted, and not paused.</summary>
    public bool IsManualRecording => !IsPaused && (Engine.IsRecording || _wantRecording);

    /// <summary>The tray's status line for the current state and game.</summary>
    public string StatusText
    {
        get
        {
            bool clips = Settings.ClipsEnabled;
            // Clips being off overrides every recording state.
            if (!clips) { return L.T("Clips are off"); }
            // Manual seconds are passed only during a hotkey recording. Otherwise the plain
            // recording line is used.
            return StatusTextFor(clips, State, _wantRecording && !Engine.IsRecording,
                IsManualRecording ? Engine.Recording?.Seconds : null, CurrentGame);
        }
    }

    /// <summary>
    /// The status line from its inputs, with the clock passed in. The clock is the caller's
    /// value: formatting it reads no clock, which is how the roll-over tests test it.
    /// Strings only, so the UI test reads the same line the tray shows.
    /// </summary>
    internal static string StatusTextFor(
        bool clipsEnabled, RecordingState state, bool betweenParts, double? manualSeconds, string? game) =>
        !clipsEnabled ? L.T("Clips are off") :
        state switch
        {
            RecordingState.Paused => L.T("Paused"),
            _ when betweenParts => L.T("Recording (resuming…)"),
            RecordingState.Recording when manualSeconds is double seconds =>
                RecordingPolicy.StatusLine(seconds, game),
            RecordingState.Recording => game != null
                ? L.T("Recording · {game}", ("game", L.Isolate(game))) : L.T("status|Recording"),
            RecordingState.WaitingForGame => L.T("Waiting for a game…"),
            RecordingState.Error => L.T("Error"),
            _ => L.T("Starting…"),
        };

    public event Action? StateChanged;
    public event Action<string>? Notice;
    public event Action<ClipEntry>? ClipSaved;
    public event Action? ShowRequested;
    public event Action? TrimLastRequested;

    /// <summary>
    /// Fires when a clip should be shortened.
    /// </summary>
    public event Action<ClipEntry>? TrimRequested;
    public event Action? UpdateStateChanged;

    internal bool IsUploading(ClipEntry entry) =>
        _uploads.Keys.Any(e => ReferenceEquals(e, entry) || string.Equals(e.Path, entry.Path, StringComparison.OrdinalIgnoreCase));
}
