using System.Diagnostics;
using System.Windows;
using Clink.Engine;
using Clink.Native;
using Clink.Screenshots;
using Clink.Screenshots.Sources;
using Clink.Services.Localization;
using Microsoft.Win32;
using WinForms = System.Windows.Forms;

namespace Clink.Services;

// The pieces of the controller that the window, the tray, the toasts and App call into: the tray
// itself, the status dot, folders, the clipboard, the screenshot service and the exit path.
internal sealed partial class AppController
{
    private const int TrayTextLimit = 120; // the shell shows at most 127 characters of a tray tooltip
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private RecordingResult? _finishedOnExit;

    /// <summary>The screenshot service, made on first use with the real picker, sources and editor.</summary>
    internal ScreenshotService Screenshots => _screenshots ??= new ScreenshotService(Settings, Toasts,
        new UI.Screenshots.RegionOverlayPicker((title, text) => ShowBalloon(title, text)), () => CurrentGame,
        () => Engine.IsRunning ? SelectedMonitor : null, [new GdiScreenshotSource()], () => Monitors,
        _screenshotEditor ??= new UI.Screenshots.EditorWindowHost())
    {
        // The signed-in account's token, read at each upload, so a sign-in later is used.
        Uploader = (path, progress, ct) => SydalorClient.UploadAsync(Settings.SydalorToken ?? "", path, null, progress, ct,
            Settings.SydalorImageUploadUrl),
        AskConsent = EnsureSydalorConsentAsync,
    };

    /// <summary>A test's own screenshot service, in place of the real one.</summary>
    internal void UseScreenshotsForTests(ScreenshotService service) => _screenshots = service;

    /// <summary>The path after <c>screenshot-edit</c> in a command, unquoted; null for any other command.</summary>
    internal static string? EditPathOf(string cmd)
    {
        const string Verb = "screenshot-edit";
        var text = (cmd ?? "").Trim();
        if (!text.StartsWith(Verb, StringComparison.OrdinalIgnoreCase) || text.Length == Verb.Length || text[Verb.Length] != ' ')
            return null;
        var path = text[Verb.Length..].Trim().Trim('"');
        return path.Length > 0 ? path : null;
    }

    // ------------------------------------------------------------------ the tray

    /// <summary>The tooltip: the app's name and its status, cut to what the shell shows.</summary>
    internal static string TrayText(string app, string status) => CutForShell(app + " · " + status, TrayTextLimit);

    /// <summary>The app's name in the tray: a dev instance keeps its TEST mark there, even for doc shots.</summary>
    private static string TrayName => IsDev ? DevInstanceMarker.TrayText("Clink") : "Clink";

    /// <summary>The tray's status line: an engine error is spelled out, every other state is shown as it is.</summary>
    internal static string TrayStatusFor(string status, RecordingState state, EngineError? error) =>
        state == RecordingState.Error && error is not null
            ? L.T("Error: {error}", ("error", EngineStatusText.Error(error))) : status;

    private string TrayStatus => TrayStatusFor(DemoStatusText ?? StatusText, State, Engine.ErrorInfo);

    internal static string? ScreenshotHotkeyLabelFor(IReadOnlyList<HotkeyAction> hotkeys) =>
        LabelFor(hotkeys, HotkeyCommand.Screenshot);

    internal static string? ScreenshotEditHotkeyLabelFor(IReadOnlyList<HotkeyAction> hotkeys) =>
        LabelFor(hotkeys, HotkeyCommand.ScreenshotEditLast);

    // The first row bound to the command that has a key; an empty action is a clip, never a screenshot.
    private static string? LabelFor(IReadOnlyList<HotkeyAction> hotkeys, HotkeyCommand command) =>
        hotkeys.FirstOrDefault(h => !string.IsNullOrWhiteSpace(h.Action) && CommandFor(h.Action) == command && h.Keys.Vk > 0)
            ?.Keys.ToString();

    private string ScreenshotTrayText => ScreenshotHotkeyLabelFor(Settings.Hotkeys) is { } keys
        ? L.T("Take a screenshot ({keys})", ("keys", L.Ltr(keys))) : L.T("Take a screenshot");

    private string ScreenshotEditTrayText => ScreenshotEditHotkeyLabelFor(Settings.Hotkeys) is { } keys
        ? L.T("Edit the last screenshot ({keys})", ("keys", L.Ltr(keys))) : L.T("Edit the last screenshot");

    /// <summary>The tray menu, its items kept in the fields that the state updates rewrite.</summary>
    internal WinForms.ContextMenuStrip BuildTrayMenu()
    {
        var menu = new WinForms.ContextMenuStrip();
        // The shell does not mirror a menu by itself.
        if (L.IsRtl) menu.RightToLeft = WinForms.RightToLeft.Yes;
        WinForms.ToolStripMenuItem Item(string text, Action act)
        {
            var item = new WinForms.ToolStripMenuItem(text);
            item.Click += (_, _) => act();
            menu.Items.Add(item);
            return item;
        }
        _statusItem = Item(RtlFirst(TrayStatus), () => ShowRequested?.Invoke());
        _statusItem.Enabled = false;
        Item(L.T("Open Clink"), () => ShowRequested?.Invoke());
        menu.Items.Add(new WinForms.ToolStripSeparator());
        _clipItem = Item(ClipTrayText, () => ClipNow());
        _recordItem = Item(RecordItemText, ToggleRecording);
        _pauseItem = Item(PauseItemText, TogglePause);
        _shareLastItem = Item(L.T("Share the last clip"), ShareLast);
        _screenshotItem = Item(ScreenshotTrayText, () => Screenshots.CaptureRegion(ScreenshotTrigger.Tray));
        _screenshotEditItem = Item(ScreenshotEditTrayText, () => Screenshots.EditLast());
        _openFolderItem = Item(L.T("Open the clips folder"), () => OpenFolder());
        menu.Items.Add(new WinForms.ToolStripSeparator());
        _updateItem = Item(L.T("Update"), UpdateNow);
        _updateItem.Visible = PendingVersion is not null;
        _importItem = Item(L.T("Import settings…"), () => { if (SettingsImport.Pending is { } copy) ImportForeignSettings(copy); });
        _importItem.Visible = false;
        Item(L.T("Quit"), () => Quit());
        ApplyTrayVisibility();
        return menu;
    }

    private void CreateTray()
    {
        if (IsQuiet) return;
        // A copy of its own, not AppIcons' cached one: Dispose disposes it.
        try { _trayIcon = System.Drawing.Icon.ExtractIcon(Environment.ProcessPath!, 0, AppIcons.SmallIconSize()); }
        catch (Exception ex) { Log.Warn("tray icon: " + ex.Message); }
        _tray = new WinForms.NotifyIcon { Icon = _trayIcon ?? System.Drawing.SystemIcons.Application, ContextMenuStrip = BuildTrayMenu(), Text = TrayText(TrayName, TrayStatus), Visible = true };
        _tray.MouseClick += (_, e) => { if (e.Button == WinForms.MouseButtons.Left) ShowRequested?.Invoke(); };
    }

    /// <summary>Puts the icon back: Explorer forgets it when it restarts.</summary>
    private void RefreshTrayIcon()
    {
        if (_tray is null) return;
        _tray.Visible = false;
        _tray.Visible = true;
    }

    private void UpdateTray()
    {
        var status = TrayStatus;
        if (status == _trayText) return;
        _trayText = status;
        if (_statusItem is not null) _statusItem.Text = RtlFirst(status);
        if (_tray is not null) _tray.Text = TrayText(TrayName, status);
    }

    // ------------------------------------------------------------------ the status dot, startup, folders

    /// <summary>Shows, moves or hides the status dot to match the settings and the state.</summary>
    public void ApplyStatusDot()
    {
        var monitor = SelectedMonitor;
        if (!Settings.StatusDot || !Settings.ClipsEnabled || monitor is null)
        {
            _dot?.Close();
            _dot = null;
            return;
        }
        _dot ??= new UI.StatusDotWindow();
        _dot.Place(monitor, Settings.StatusDotPosition);
        _dot.Apply(State, IsManualRecording);
        if (!_dot.IsVisible && !IsQuiet) _dot.Show();
    }

    /// <summary>Starts Clink with Windows, hidden in the tray, or stops doing so.</summary>
    public void SetRunAtStartup(bool on)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKey);
            string name = "Clink" + InstanceSuffix;
            if (on) key.SetValue(name, $"\"{Environment.ProcessPath}\" --minimized");
            else key.DeleteValue(name, throwOnMissingValue: false);
        }
        catch (Exception ex) { Log.Warn("run at startup: " + ex.Message); }
    }

    /// <summary>Opens Explorer on the file, or on the clips folder.</summary>
    public void OpenFolder(string? path = null)
    {
        if (TestGuard.Active) { TestGuard.CheckLaunch("explorer: " + (path ?? Settings.ClipsFolder)); return; }
        try
        {
            if (path is not null && File.Exists(path)) Process.Start("explorer.exe", $"/select,\"{path}\"");
            else
            {
                var folder = path is not null ? Path.GetDirectoryName(path) ?? Settings.ClipsFolder : Settings.ClipsFolder;
                Directory.CreateDirectory(folder);
                Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true });
            }
        }
        catch (Exception ex) { Log.Warn("open folder: " + ex.Message); SayT("Could not open the folder: {error}", ("error", ex.Message)); }
    }

    public void OpenScreenshotsFolder()
    {
        var folder = ScreenshotService.FolderFor(Settings);
        try { Directory.CreateDirectory(folder); } catch (Exception ex) { Log.Warn("screenshots folder: " + ex.Message); }
        OpenFolder(Path.Combine(folder, "."));
    }

    /// <summary>Asks the main window to open the trim editor on <paramref name="entry"/>; false when no window listens.</summary>
    public bool RequestTrim(ClipEntry entry)
    {
        if (TrimRequested is not { } handler) return false;
        handler(entry);
        return true;
    }

    /// <summary>Raised to bring the Sydalor card into view with its token box focused.</summary>
    public event Action? SydalorSetupRequested;

    public void ShowSydalorSetup()
    {
        ShowRequested?.Invoke();
        SydalorSetupRequested?.Invoke();
    }

    // ------------------------------------------------------------------ the clipboard

    /// <summary>Where a test's clipboard writes go instead of the real clipboard.</summary>
    internal Action<string>? ClipboardOverride { get; set; }

    /// <summary>Puts the text on the clipboard; false when the clipboard would not take it.</summary>
    internal bool TryCopyToClipboard(string text)
    {
        try
        {
            if (ClipboardOverride is { } over) over(text);
            else Clipboard.SetText(text);
            return true;
        }
        catch (Exception ex) { Log.Warn("clipboard: " + ex.Message); return false; }
    }

    public void CopyToClipboard(string text)
    {
        if (TryCopyToClipboard(text)) SayT("Copied to the clipboard");
        else SayT("Could not copy to the clipboard");
    }

    // ------------------------------------------------------------------ share progress lines

    /// <summary>The shared "Uploading… 40 %" line of the rows, the toast and the trim editor.</summary>
    internal static string UploadingPercentText(double progress) =>
        L.T("Uploading… {percent}", ("percent", progress.ToString("P0", L.FormatCulture)));

    /// <summary>While a copy of the clip waits for its turn or is being made, the copy's line; otherwise the upload's.</summary>
    internal string ShareProgressText(ClipEntry entry, double progress)
    {
        SharePhase? phase;
        lock (_sharePhases) phase = _sharePhases.TryGetValue(entry.Path, out var p) ? p : null;
        return phase switch
        {
            SharePhase.Waiting => ShareFitModel.WaitingText,
            SharePhase.Copying => ShareFitModel.WorkingText(ShareFitModel.ForSydalor(Settings.SydalorPlus), null, progress),
            _ => UploadingPercentText(progress),
        };
    }

    // ------------------------------------------------------------------ recordings, saves and the exit

    /// <summary>Recordings left unfinished by a crash are rebuilt and put in the library, off the UI thread;
    /// the count is said, and each one that could not be recovered (its files are kept) is a problem notice.</summary>
    internal Task RecoverRecordingsAsync() => Task.Run(() =>
    {
        lock (_recoverGate)
        {
            IReadOnlyList<RecordingResult> found;
            try { found = Clink.Engine.Engine.RecoverRecordings(RecordingsFolder); }
            catch (Exception ex) { Log.Warn("recover recordings: " + ex.Message); return; }
            foreach (var r in found.Where(r => r.Path is not null))
                _ui.BeginInvoke(() => AddRecording(r.Path!, r.DurationSeconds, r.SizeBytes, r.Game, r.AudioTracks));
            if (found.Count > 0) Log.Info($"recovered {found.Count} unfinished recording(s)");
            var recovered = found.Count(r => r.Path is not null);
            if (recovered > 0) _ui.BeginInvoke(() => Say(RecordingPolicy.RecoveredTitleNote(recovered)));
            foreach (var r in found)
                if (RecordingPolicy.Problem(r) is { } problem)
                    _ui.BeginInvoke(() => NotifyProblem(problem.title, problem.detail));
        }
    });

    /// <summary>Ends a running recording before the process goes, waiting for it to be written.
    /// <paramref name="switchTo"/> turns the controller to exiting, so nothing continues the recording.</summary>
    internal void StopRecordingForExit(bool switchTo)
    {
        if (switchTo) _exiting = true;
        _wantRecording = false;
        _recordWhenReadyUntil = DateTime.MinValue;
        if (!Engine.IsRecording) return;
        try
        {
            var stop = Engine.StopRecordingAsync();
            if (stop.Wait(RecorderStopLimit)) _finishedOnExit = stop.Result;
            else Log.Warn("Exit: the recording did not finish in time");
        }
        catch (Exception ex) { Log.Warn("Exit: stop recording: " + ex.Message); }
    }

    /// <summary>The recording ended on the way out reaches the library, since OnRecordingEnded no longer runs.</summary>
    private void AddFinishedRecordingOnExit()
    {
        if (_finishedOnExit is not { Path: { } path } r) return;
        _finishedOnExit = null;
        try { AddRecording(path, r.DurationSeconds, r.SizeBytes, r.Game, r.AudioTracks); }
        catch (Exception ex) { Log.Warn("Exit: recording to library: " + ex.Message); }
    }

    private void WaitForSaves(TimeSpan limit)
    {
        Task[] saves;
        lock (_saves) saves = [.. _saves];
        if (saves.Length > 0 && !Task.WaitAll(saves, limit)) Log.Warn("Exit: a save was still running");
    }

    private void WaitForShareCopies(TimeSpan limit)
    {
        Task[] copies;
        lock (_shareJobs) copies = [.. _shareJobs.Values.Select(j => j.Task).OfType<Task>()];
        foreach (var job in _shareJobs.Values.ToList()) job.Cts.Cancel();
        try { if (copies.Length > 0 && !Task.WaitAll(copies, limit)) Log.Warn("Exit: a share copy was still running"); }
        catch (AggregateException) { /* cancelled copies end in an exception; only the wait matters */ }
    }

    /// <summary>Free bytes on the volume of <paramref name="folder"/>; -1 when it cannot be read.</summary>
    private static long DefaultFreeSpace(string folder)
    {
        try { return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(folder))!).AvailableFreeSpace; }
        catch { return -1; }
    }
}
