using System.Runtime;
using System.Windows.Media.Imaging;
using Clink.Native;
using Clink.Screenshots.Editing;
using Clink.Screenshots.Geometry;
using Clink.Screenshots.Imaging;
using Clink.Screenshots.Sources;
using Clink.Services;
using Clink.Services.Localization;

namespace Clink.Screenshots;

/// <summary>
/// Taking, editing, saving, listing, deleting and uploading screenshots. A capture freezes every
/// monitor, lets the user pick an area on the frozen picture, then (by the mode) saves it at once,
/// opens the editor on it first, or saves what was edited on the screen. One capture runs at a
/// time: a second trigger cancels the running one instead of queueing.
/// </summary>
internal sealed class ScreenshotService
{
    /// <summary>How long a tray trigger waits for the menu to fade out of the picture.</summary>
    public static readonly TimeSpan TrayDelay = TimeSpan.FromMilliseconds(300);

    /// <summary>Drive type of a local fixed disk (GetDriveType's DRIVE_FIXED).</summary>
    private const uint DriveFixed = 3, DriveRemote = 4;

    private readonly Settings _settings;
    private readonly IScreenshotToasts _toasts;
    private readonly IRegionPicker _picker;
    private readonly Func<string?> _game;
    private readonly Func<MonitorInfo?> _recordedMonitor;
    private readonly IReadOnlyList<IScreenshotSource> _sources;
    private readonly Func<IReadOnlyList<MonitorInfo>> _monitors;
    private readonly IScreenshotEditor? _editor;
    private readonly Lazy<ScreenshotHistory> _historyFile;
    private CancellationTokenSource? _capture;
    private CancellationTokenSource? _upload;

    public ScreenshotService(Settings settings, IScreenshotToasts toasts, IRegionPicker picker, Func<string?> game,
        Func<MonitorInfo?> recordedMonitor, IReadOnlyList<IScreenshotSource> sources,
        Func<IReadOnlyList<MonitorInfo>> monitors, IScreenshotEditor? editor = null)
    {
        _settings = settings;
        _toasts = toasts;
        _picker = picker;
        _game = game;
        _recordedMonitor = recordedMonitor;
        _sources = sources;
        _monitors = monitors;
        _editor = editor;
        // Read on first use, off the start-up path.
        _historyFile = new Lazy<ScreenshotHistory>(() =>
        {
            var history = new ScreenshotHistory(ScreenshotHistory.DefaultFile, FolderFor(settings));
            history.Changed += () => HistoryChanged?.Invoke();
            return history;
        });
    }

    private ScreenshotHistory History => _historyFile.Value;

    /// <summary>True from a trigger until its capture has ended.</summary>
    public bool IsBusy { get; private set; }

    /// <summary>The document behind the last saved edit, for "edit last"; null after a restart.</summary>
    public LastEditInfo? LastEdit { get; set; }

    public IReadOnlyList<ScreenshotEntry> HistoryEntries => History.Entries;

    /// <summary>Raised when the list of screenshots changed.</summary>
    public event Action? HistoryChanged;

    /// <summary>Held around every recycle, shared with SelfInstall, so only one Shell dialog shows at a time.</summary>
    internal static readonly object s_recycleLock = new();

    /// <summary>Sends a file to the recycle bin (full path, owner window).</summary>
    internal Action<string, nint> Recycler { get; set; } = RecycleBin.Recycle;

    /// <summary>
    /// Sends one PNG to Sydalor (path, progress, cancel); set by whoever holds the Sydalor client.
    /// Without it nothing is uploaded.
    /// </summary>
    internal Func<string, IProgress<double>?, CancellationToken, Task<SydalorUpload>>? Uploader { get; set; }

    /// <summary>
    /// Asks the consent gate in a context (its pop-up while consent is not given); set by whoever
    /// holds the gate. Without it nothing is asked.
    /// </summary>
    internal Func<ConsentContext, Task<bool>>? AskConsent { get; set; }

    /// <summary>Puts a share link on the clipboard; false when it could not.</summary>
    internal Func<string, bool> CopyLink { get; set; } = ScreenshotClipboard.CopyText;

    /// <summary>How many uploads Sydalor refused for the token.</summary>
    public int TokenRejections { get; private set; }

    /// <summary>Whether the last upload's token was refused.</summary>
    public bool SydalorTokenRejected { get; private set; }

    /// <summary>The drive type (GetDriveType's numbering) of a root like "C:\"; replaceable in tests.</summary>
    internal static Func<string, uint> DriveTypeOf { get; set; } = root =>
    {
        try
        {
            return new DriveInfo(root).DriveType switch
            {
                DriveType.NoRootDirectory => 1, DriveType.Removable => 2, DriveType.Fixed => DriveFixed,
                DriveType.Network => DriveRemote, DriveType.CDRom => 5, DriveType.Ram => 6, _ => 0,
            };
        }
        catch (Exception) { return 0; }
    };

    // ---------------- texts ----------------

    public static string SpanHint => L.T("Selection spanned monitors: it opened here to edit");

    public static string DisabledText => L.T("Turn them on under Settings → Screenshots");

    /// <summary>The toast's second line: the size, and what happened to the clipboard.</summary>
    public static string Subtitle(ScreenshotEntry entry, ScreenshotToastState state)
    {
        var size = SelectionMath.SizeLabel(entry.Width, entry.Height);
        if (state.Copied) return L.T("{size} · copied to clipboard", ("size", size));
        if (state.ClipboardBusy) return L.T("{size} · clipboard busy, not copied", ("size", size));
        return size;
    }

    // ---------------- capture ----------------

    /// <summary>Starts a capture and reports its failure instead of returning it.</summary>
    public void CaptureRegion(ScreenshotTrigger trigger) => Report(CaptureRegionAsync(trigger), "capture");

    /// <summary>
    /// Freezes the screen, lets the user pick an area and handles the pick by the mode. A trigger
    /// while a capture runs cancels that capture and returns at once.
    /// </summary>
    public Task CaptureRegionAsync(ScreenshotTrigger trigger)
    {
        if (!_settings.ScreenshotsEnabled)
        {
            _toasts.ShowNotice(L.T("Screenshots are off"), DisabledText);
            return Task.CompletedTask;
        }
        if (IsBusy)
        {
            Log.Info($"screenshot: {trigger} while a capture runs: cancelled it");
            _capture?.Cancel();
            _picker.Cancel();
            return Task.CompletedTask;
        }
        IsBusy = true;
        var cts = new CancellationTokenSource();
        _capture = cts;
        return RunCaptureAsync(trigger, cts);
    }

    private async Task RunCaptureAsync(ScreenshotTrigger trigger, CancellationTokenSource cts)
    {
        try
        {
            var ct = cts.Token;
            if (trigger == ScreenshotTrigger.Tray)
            {
                try { await Task.Delay(TrayDelay, ct); }
                catch (OperationCanceledException) { return; }
            }
            if (ct.IsCancellationRequested) return;

            FrozenDesktop desktop;
            try
            {
                var monitors = _monitors();
                desktop = await Task.Run(() => FrozenDesktop.CaptureAll(monitors, _sources), ct);
            }
            catch (ScreenshotCaptureException ex)
            {
                Log.Warn("screenshot: " + ex.Message);
                _toasts.ShowProblem(L.T("Screenshot not taken"), ex.UserText);
                return;
            }
            catch (OperationCanceledException) { return; }
            if (ct.IsCancellationRequested) return;

            var mode = ScreenshotModes.Normalize(_settings.ScreenshotMode);
            var edit = mode == ScreenshotModes.Before
                ? new OverlayEditSetup { Options = _settings.ScreenshotEditor.Clone(), PersistOptions = PersistOptions, Recent = () => RecentForPicker([]) }
                : null;
            RegionPickResult? pick;
            try
            {
                pick = await _picker.PickAsync(desktop, _settings.ScreenshotLoupe, ct, edit);
            }
            finally
            {
                _picker.Close();
            }
            if (pick is null || ct.IsCancellationRequested) return;
            // The pick is over: a new capture may start while this one is saved or edited (it is
            // saved as it is while the editor is open).
            IsBusy = false;
            if (ReferenceEquals(_capture, cts)) _capture = null;
            await HandlePickAsync(desktop, pick, mode);
        }
        finally
        {
            if (ReferenceEquals(_capture, cts))
            {
                _capture = null;
                IsBusy = false;
            }
            cts.Dispose();
        }
    }

    private async Task HandlePickAsync(FrozenDesktop desktop, RegionPickResult pick, string mode)
    {
        var game = GameFor(desktop, pick.Rect);
        if (pick.Document is { } doc)
        {
            // Edited on the screen: the crop is saved with the annotations inside it; "edit last"
            // gets the document rebased onto the crop.
            if (doc.Crop.IsEmpty)
            {
                Log.Warn("screenshot: the edited crop is empty: not saved");
                _toasts.ShowProblem(L.T("Screenshot not saved"), L.T("The selection is empty"));
                return;
            }
            var edited = await Exporter.ExportAsync(doc);
            var rebased = doc.Rebase(doc.Crop);
            var saved = SaveAndAnnounce(edited, game, WarnBlack(desktop, pick.Rect, game is not null));
            if (saved is not null) LastEdit = new LastEditInfo(rebased, saved.Path, File.GetLastWriteTimeUtc(saved.Path));
            return;
        }

        var picture = desktop.Compose(pick.Rect).ForceOpaque();
        if (mode == ScreenshotModes.After || pick.SpansMonitors)
        {
            if (_editor is { IsOpen: false } editor)
            {
                var opened = false;
                try
                {
                    var request = NewCaptureRequest(picture, game, pick.SpansMonitors ? SpanHint : null,
                        pick.MonitorIndex >= 0 && pick.MonitorIndex < desktop.Monitors.Count ? desktop.Monitors[pick.MonitorIndex].Monitor : null);
                    opened = await editor.EditAsync(request);
                }
                catch (Exception ex)
                {
                    Log.Error("screenshot: the editor did not open; the capture is saved as it is", ex);
                }
                if (opened) return;
            }
            else if (_editor is not null)
            {
                Log.Info("screenshot: an editor is open: the capture is saved as it is");
            }
        }
        SaveAndAnnounce(picture, game, WarnBlack(desktop, pick.Rect, game is not null));
    }

    /// <summary>The game's name when the area is on the monitor being recorded.</summary>
    private string? GameFor(FrozenDesktop desktop, RectI area)
    {
        var game = _game();
        if (string.IsNullOrWhiteSpace(game) || _recordedMonitor() is not { } recorded) return null;
        var bounds = new RectI(recorded.Left, recorded.Top, recorded.Width, recorded.Height);
        return bounds.Intersects(area) ? game : null;
    }

    /// <summary>
    /// Should the picture get the black warning instead of the normal toast? When every monitor it
    /// touches is black as a whole, or it is black where a game is active; a lit pixel rules it out.
    /// </summary>
    public static bool WarnBlack(FrozenDesktop desktop, RectI area, bool gameActive) =>
        desktop.WholeMonitorsLookBlack(area) || (gameActive && desktop.LooksBlack(area));

    /// <summary>Saves a finished picture, copies it, says so and offers or starts the upload.</summary>
    private ScreenshotEntry? SaveAndAnnounce(BgraImage picture, string? game, bool black, string? editedFrom = null)
    {
        SaveResult result;
        try
        {
            result = SaveToDisk(picture, FolderFor(_settings), game, DateTime.Now, History, editedFrom);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            Log.Warn("screenshot: not saved: " + ex.Message);
            _toasts.ShowProblem(L.T("Screenshot not saved"), ex.Message);
            return null;
        }
        Announce(result, black);
        return result.Entry;
    }

    private void Announce(SaveResult result, bool black)
    {
        if (_settings.ClickSound) ClickSound.Play(1.0);
        SydalorNudge.CountScreenshot(_settings);
        var state = CopyToClipboard(result);
        if (black)
        {
            _toasts.ShowProblem(L.T("Screenshot is black"),
                L.T("The picture is black: the game or a protected window may not allow screenshots"));
        }
        else
        {
            _toasts.ShowScreenshot(result.Entry, state);
        }
        if (AutoUpload) _ = UploadAsync(result.Entry);
        // Once the screenshots make the nudge due, the gate asks unasked; the ask is recorded
        // first, so a capture while its pop-up is open does not ask again.
        if (AskConsent is { } ask && SydalorNudge.IsDue(_settings, DateTime.UtcNow))
        {
            SydalorNudge.MarkPrompted(_settings, DateTime.UtcNow);
            _ = ask(ConsentContext.Proactive);
        }
    }

    private bool AutoUpload => _settings.ScreenshotUpload && _settings.SydalorConsent && _settings.CloudSharingEnabled;

    private ScreenshotToastState CopyToClipboard(SaveResult result)
    {
        var signedIn = !string.IsNullOrWhiteSpace(_settings.SydalorToken);
        var canUpload = _settings.CloudSharingEnabled && !AutoUpload;
        if (!_settings.ScreenshotCopyImage) return new ScreenshotToastState(AccountSignedIn: signedIn, CanUpload: canUpload);
        bool copied;
        try
        {
            var bitmap = PngFile.Decode(result.Entry.Path)?.ToBitmapSource();
            copied = bitmap is not null && ScreenshotClipboard.Copy(bitmap, result.Png);
        }
        catch (Exception ex)
        {
            Log.Warn("screenshot: clipboard: " + ex.Message);
            copied = false;
        }
        return new ScreenshotToastState(Copied: copied, ClipboardBusy: !copied, AccountSignedIn: signedIn, CanUpload: canUpload);
    }

    /// <summary>The PNG written and its entry; <see cref="Png"/> holds the very bytes of the file.</summary>
    internal sealed record SaveResult(ScreenshotEntry Entry, byte[] Png);

    /// <summary>
    /// Writes the picture as a new PNG in the folder, named after the game and the time, and adds
    /// it to the history. A name taken meanwhile (another save in the same second) moves on to the
    /// next free one; nothing is ever overwritten and no partial file is left.
    /// </summary>
    public static SaveResult SaveToDisk(BgraImage picture, string folder, string? game, DateTime when,
        ScreenshotHistory history, string? editedFrom = null)
    {
        if (picture.Width <= 0 || picture.Height <= 0)
            throw new InvalidOperationException("An empty picture cannot be saved");
        var png = PngFile.Encode(picture.ToBitmapSource());
        Directory.CreateDirectory(folder);
        var baseName = ScreenshotNaming.BaseName(game, when);
        for (var attempt = 0; ; attempt++)
        {
            var path = ScreenshotNaming.UniquePath(folder, baseName);
            try
            {
                PngFile.WriteAtomic(path, png);
            }
            catch (IOException) when (attempt < 100 && File.Exists(path))
            {
                continue; // another save took the name first
            }
            var entry = new ScreenshotEntry
            {
                Path = path, Created = when, Width = picture.Width, Height = picture.Height,
                Size = png.LongLength, Game = string.IsNullOrWhiteSpace(game) ? null : game, EditedFrom = editedFrom,
                WrittenUtc = File.GetLastWriteTimeUtc(path),
            };
            history.Add(entry);
            return new SaveResult(entry, png);
        }
    }

    // ---------------- the editor ----------------

    private EditorRequest NewCaptureRequest(BgraImage picture, string? game, string? hint, MonitorInfo? monitor)
    {
        var session = new EditSave(this, game, null);
        return new EditorRequest
        {
            Document = DocumentState.Create(picture),
            Title = L.T("New screenshot"),
            Hint = hint,
            IsNewCapture = true,
            Monitor = monitor,
            ExcludeFromCapture = _settings.ScreenshotEditorExcludeFromCapture,
            Options = _settings.ScreenshotEditor.Clone(),
            PersistOptions = PersistOptions,
            Recent = () => RecentForPicker([]),
            SaveAsync = session.SaveAsync,
        };
    }

    private void PersistOptions(ScreenshotEditorOptions options)
    {
        _settings.ScreenshotEditor = options.Clone();
        try { _settings.Save(); }
        catch (Exception ex) { Log.Warn("screenshot editor: options not saved: " + ex.Message); }
    }

    /// <summary>
    /// The saves of one editor session: the first writes a new file (next to the original when a
    /// saved picture is edited), each later one replaces that file; Done announces it once.
    /// </summary>
    private sealed class EditSave(ScreenshotService owner, string? game, string? editedFrom)
    {
        private SaveResult? _saved;
        private BgraImage? _lastImage;
        private bool _announced;

        public Task<bool> SaveAsync(BgraImage image, DocumentState doc, bool done)
        {
            try
            {
                if (_saved is null)
                {
                    var folder = editedFrom is not null ? Path.GetDirectoryName(editedFrom) ?? FolderFor(owner._settings) : FolderFor(owner._settings);
                    _saved = SaveToDisk(image, folder, game, DateTime.Now, owner.History, editedFrom);
                }
                else if (!ReferenceEquals(image, _lastImage))
                {
                    var png = PngFile.Encode(image.ToBitmapSource());
                    var path = _saved.Entry.Path;
                    var partial = path + "." + Guid.NewGuid().ToString("N") + ".partial";
                    try
                    {
                        File.WriteAllBytes(partial, png);
                        File.Move(partial, path, overwrite: true);
                    }
                    catch
                    {
                        try { File.Delete(partial); } catch { }
                        throw;
                    }
                    var entry = _saved.Entry;
                    entry.Width = image.Width;
                    entry.Height = image.Height;
                    entry.Size = png.LongLength;
                    entry.Created = DateTime.Now;
                    entry.WrittenUtc = File.GetLastWriteTimeUtc(path);
                    owner.History.Add(entry);
                    _saved = new SaveResult(entry, png);
                }
                _lastImage = image;
                owner.LastEdit = new LastEditInfo(doc, _saved.Entry.Path, File.GetLastWriteTimeUtc(_saved.Entry.Path));
                if (done && !_announced)
                {
                    _announced = true;
                    owner.Announce(_saved, black: false);
                }
                return Task.FromResult(true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                Log.Warn("screenshot editor: not saved: " + ex.Message);
                owner._toasts.ShowProblem(L.T("Screenshot not saved"), ex.Message);
                return Task.FromResult(false);
            }
        }
    }

    public void EditLast() => Report(EditLastAsync(), "edit last");

    /// <summary>
    /// Opens the editor on the last screenshot: the live document while its file is as it was
    /// saved, else the PNG (its annotations are pixels now).
    /// </summary>
    public async Task EditLastAsync()
    {
        if (!CanEdit()) return;
        if (LastEdit is { } last && File.Exists(last.Path) && File.GetLastWriteTimeUtc(last.Path) == last.FileTimeUtc)
        {
            await OpenEditorAsync(last.Document, last.Path);
            return;
        }
        var newest = History.Entries.FirstOrDefault(e => IsOpenableFile(e.Path, KnownFolders()));
        if (newest is null)
        {
            _toasts.ShowNotice(L.T("No screenshot to edit"), L.T("Take a screenshot first"));
            return;
        }
        await EditFileAsync(newest.Path);
    }

    public void EditFile(string path, bool fromCommandLine) => Report(EditFileAsync(path, fromCommandLine), "edit file");

    /// <summary>
    /// Opens a PNG in the editor: one given on the command line from anywhere, any other only from
    /// a screenshots folder.
    /// </summary>
    public async Task EditFileAsync(string path, bool fromCommandLine = false)
    {
        if (!CanEdit()) return;
        var allowed = fromCommandLine ? IsExplicitEditable(path) : IsOpenableFile(path, KnownFolders());
        BgraImage? picture = null;
        string? why = allowed ? null : L.T("Only a PNG file in a screenshots folder can be opened");
        if (allowed)
        {
            try
            {
                picture = await Task.Run(() => PngFile.Decode(path));
                if (picture is null) why = L.T("The file is not a picture Clink can open");
            }
            catch (Exception ex)
            {
                why = L.T("The file could not be read ({detail})", ("detail", ex.Message));
            }
        }
        if (picture is null)
        {
            Log.Warn($"screenshot: not opened: {path}: {why}");
            _toasts.ShowProblem(L.T("Screenshot not opened"), why ?? "");
            return;
        }
        await OpenEditorAsync(DocumentState.Create(picture), path);
    }

    private bool CanEdit()
    {
        if (!_settings.ScreenshotsEnabled)
        {
            _toasts.ShowNotice(L.T("Screenshots are off"), DisabledText);
            return false;
        }
        if (_editor is null)
        {
            _toasts.ShowNotice(L.T("Editor not available"), L.T("The screenshot editor cannot be opened here"));
            return false;
        }
        if (_editor.IsOpen)
        {
            _editor.Activate();
            return false;
        }
        return true;
    }

    private async Task OpenEditorAsync(DocumentState doc, string path)
    {
        var entry = History.Find(path);
        var session = new EditSave(this, entry?.Game, path);
        var request = new EditorRequest
        {
            Document = doc,
            Title = Path.GetFileName(path),
            IsNewCapture = false,
            ExcludeFromCapture = _settings.ScreenshotEditorExcludeFromCapture,
            Options = _settings.ScreenshotEditor.Clone(),
            PersistOptions = PersistOptions,
            Recent = () => RecentForPicker([path]),
            SaveAsync = session.SaveAsync,
        };
        if (!await _editor!.EditAsync(request))
            _toasts.ShowNotice(L.T("Editor already open"), L.T("Finish the open picture first"));
    }

    // ---------------- the list ----------------

    /// <summary>The screenshots folder and every folder screenshots were saved to; a network folder
    /// only while the screenshots folder is one too.</summary>
    public IReadOnlyList<string> KnownFolders()
    {
        var folder = FolderFor(_settings);
        var network = IsUnc(folder);
        var known = new List<string> { folder };
        foreach (var root in History.Roots)
            if ((network || !IsUnc(root)) && !known.Contains(root, StringComparer.OrdinalIgnoreCase))
                known.Add(root);
        return known;
    }

    /// <summary>Is this a PNG in a screenshots folder (so the shell may be handed it)?</summary>
    public bool IsOpenableEntry(string? path) => IsOpenable(path, KnownFolders());

    /// <summary>The saved screenshots the insert picker may offer, without the files named in
    /// <paramref name="visibleOnScreen"/>, and those files.</summary>
    public (IReadOnlyList<ScreenshotEntry> Entries, IReadOnlyList<string> VisibleOnScreen) RecentForPicker(IEnumerable<string> visibleOnScreen)
    {
        var visible = visibleOnScreen.Where(p => !string.IsNullOrWhiteSpace(p)).ToList();
        var known = KnownFolders();
        var skip = new HashSet<string>(visible.Select(p => Normalize(p) ?? p), StringComparer.OrdinalIgnoreCase);
        var entries = History.Entries
            .Where(e => IsOpenable(e.Path, known) && !skip.Contains(Normalize(e.Path) ?? e.Path) && IsOpenableFile(e.Path, known))
            .ToList();
        return (entries, visible);
    }

    /// <summary>
    /// Sends the screenshot's file to the recycle bin and its entry out of the list (an entry with
    /// a Sydalor link stays for the link). Only a PNG in a screenshots folder on a local fixed drive
    /// is touched; an entry whose file is gone is just removed - unless <paramref name="waitForEditor"/>
    /// (a bulk delete), which leaves it and says the file is gone.
    /// </summary>
    public async Task<ScreenshotDeleteResult> DeleteAsync(ScreenshotEntry entry, nint ownerWindow = 0, bool waitForEditor = false)
    {
        var path = entry.Path;
        // The path alone decides first, so a network path is never looked at.
        if (IsUnc(path) || !IsOpenable(path, KnownFolders())) return ScreenshotDeleteResult.Refused;
        if (!File.Exists(path))
        {
            if (waitForEditor) return ScreenshotDeleteResult.FileGone;
            return Unlist(path) ? ScreenshotDeleteResult.Deleted : ScreenshotDeleteResult.ListNotUpdated;
        }
        if (!IsOnLocalFixedDrive(path)) return ScreenshotDeleteResult.Refused;
        if (_editor is { IsOpen: true } && LastEdit is { } open && string.Equals(open.Path, path, StringComparison.OrdinalIgnoreCase))
            return ScreenshotDeleteResult.EditorOpen;
        try
        {
            var full = Path.GetFullPath(path);
            var recycler = Recycler;
            await Task.Run(() => { lock (s_recycleLock) recycler(full, ownerWindow); });
        }
        catch (Exception ex)
        {
            Log.Warn("screenshot: delete: " + ex.Message);
            return ScreenshotDeleteResult.Failed;
        }
        if (LastEdit is { } last && string.Equals(last.Path, path, StringComparison.OrdinalIgnoreCase)) LastEdit = null;
        var listed = entry.SydalorLink is not null ? History.Save() : Unlist(path);
        return listed ? ScreenshotDeleteResult.Deleted : ScreenshotDeleteResult.ListNotUpdated;
    }

    /// <summary>Takes the path's entry out of the list; a path that is not listed is out already.</summary>
    private bool Unlist(string path) => History.Find(path) is null || History.Remove(path);

    // ---------------- upload ----------------

    /// <summary>Why an upload did not go: the log's English, the toast's and the batch line's words.</summary>
    internal sealed record UploadSkip(string Log, string Toast, Note Batch);

    /// <summary>Null when the file is what was saved; otherwise why it is not uploaded.</summary>
    public static UploadSkip? ChangedSinceSaved(ScreenshotEntry entry, Func<string, long>? sizeOf = null)
    {
        sizeOf ??= p => new FileInfo(p).Length;
        (Note Reason, Note Batch) why;
        try
        {
            if (!File.Exists(entry.Path)) why = (Note.Of("the file is gone"), Note.Of("The file is gone"));
            else if (sizeOf(entry.Path) != entry.Size)
                why = (Note.Of("the file changed after it was saved"), Note.Of("The file changed after it was saved"));
            else return null;
        }
        catch (Exception ex)
        {
            why = (Note.Of("the file could not be checked ({detail})", ("detail", ex.Message)),
                Note.Of("The file could not be checked ({detail})", ("detail", ex.Message)));
        }
        return new UploadSkip(why.Reason.English,
            L.T("Saved locally, but it was not uploaded: {reason}.", ("reason", why.Reason.Shown)), why.Batch);
    }

    /// <summary>
    /// Uploads a saved screenshot to Sydalor and records its link. Only a PNG in a screenshots
    /// folder, unchanged since it was saved, with cloud sharing on, consent given and a token.
    /// <paramref name="canContinueSydalor"/> marks a batch: a problem goes to
    /// <paramref name="onNote"/> instead of a toast.
    /// </summary>
    public async Task<bool> UploadAsync(ScreenshotEntry entry, bool manual = false, int? batchSize = null,
        ConsentContext consentContext = default, bool canContinueSydalor = false,
        IProgress<double>? progress = null, Action<Note>? onNote = null)
    {
        void Problem(Note note, string log)
        {
            Log.Warn($"screenshot: upload skipped for {Path.GetFileName(entry.Path)}: {log}");
            if (canContinueSydalor) onNote?.Invoke(note);
            else _toasts.ShowProblem(L.T("Screenshot not uploaded"), note.Shown);
        }

        if (!IsOpenable(entry.Path, KnownFolders()))
        {
            Problem(Note.Of("Only a PNG file in a screenshots folder can be uploaded"), "not a screenshot in a screenshots folder");
            return false;
        }
        if (await Task.Run(() => ChangedSinceSaved(entry)) is { } skip)
        {
            Log.Warn($"screenshot: upload skipped for {Path.GetFileName(entry.Path)}: {skip.Log}");
            if (canContinueSydalor) onNote?.Invoke(skip.Batch);
            else _toasts.ShowProblem(L.T("Screenshot not uploaded"), skip.Toast);
            return false;
        }
        // One upload the user asked for asks the gate first, in its own context, as the toast
        // does; a batch item was asked for once, up front.
        if (manual && !canContinueSydalor && !_settings.SydalorConsent && AskConsent is { } ask)
            await ask(consentContext);
        if (!_settings.CloudSharingEnabled || !_settings.SydalorConsent || string.IsNullOrWhiteSpace(_settings.SydalorToken) || Uploader is not { } upload)
        {
            Log.Info($"screenshot: upload of {Path.GetFileName(entry.Path)} declined ({consentContext}): sharing is off or not set up");
            onNote?.Invoke(ConsentGate.CloudOffNote);
            if (!canContinueSydalor) _toasts.ShowScreenshotUploading(entry).Declined();
            return false;
        }

        var toast = canContinueSydalor ? null : _toasts.ShowScreenshotUploading(entry);
        var cts = new CancellationTokenSource();
        _upload = cts;
        if (toast is not null) toast.OnCancel = cts.Cancel;
        var report = new Progress<double>(f => { progress?.Report(f); toast?.Report(f); });
        try
        {
            var result = await upload(entry.Path, report, cts.Token);
            SydalorTokenRejected = false;
            entry.SydalorLink = result.Link;
            entry.SydalorPageUrl = result.PageUrl;
            entry.SydalorId = result.Id;
            History.Update(entry, sydalorLink: true);
            // A batch copies every link at once when it is through.
            var copied = !canContinueSydalor && _settings.ScreenshotCopyLink && CopyLink(result.Link);
            toast?.Succeeded(result.Link, copied);
            Log.Info($"screenshot: uploaded {Path.GetFileName(entry.Path)}{(manual ? " (asked for)" : "")}{(batchSize is { } n ? $" (1 of {n})" : "")}");
            return true;
        }
        catch (OperationCanceledException)
        {
            Log.Info("screenshot: upload cancelled");
            toast?.Failed();
            return false;
        }
        catch (Exception ex)
        {
            if (ex is SydalorHttpException http && SydalorClient.IsTokenRejection(http.StatusCode, http.ErrorText))
            {
                TokenRejections++;
                SydalorTokenRejected = true;
            }
            Log.Warn("screenshot: upload failed: " + ex.Message);
            onNote?.Invoke(Note.Verbatim(UserText.Of(ex)));
            toast?.Failed();
            if (!canContinueSydalor) _toasts.ShowProblem(L.T("Screenshot not uploaded"), UserText.Of(ex));
            return false;
        }
        finally
        {
            if (ReferenceEquals(_upload, cts)) _upload = null;
            cts.Dispose();
        }
    }

    /// <summary>Cancels the running upload.</summary>
    public void CancelRunningUpload()
    {
        try { _upload?.Cancel(); }
        catch (ObjectDisposedException) { }
    }

    /// <summary>Cancels the running upload at exit and gives it up to <paramref name="limit"/> to stop.</summary>
    public void CancelUploads(TimeSpan limit)
    {
        CancelRunningUpload();
        var until = DateTime.UtcNow + limit;
        while (_upload is not null && DateTime.UtcNow < until) Thread.Sleep(20);
    }

    // ---------------- folders and paths ----------------

    /// <summary>The screenshots folder: the setting, or "Screenshots" in the clips folder.</summary>
    public static string FolderFor(Settings settings) =>
        string.IsNullOrWhiteSpace(settings.ScreenshotsFolder) ? Join(settings.ClipsFolder, "Screenshots") : settings.ScreenshotsFolder;

    /// <summary>Joins with the separator the folder is written with, so a Windows path stays one.</summary>
    internal static string Join(string folder, string name)
    {
        var sep = folder.Contains('\\') && !folder.Contains('/') ? '\\' : Path.DirectorySeparatorChar;
        return folder.TrimEnd('\\', '/') + sep + name;
    }

    /// <summary>A path to another machine (\\server\share or //server).</summary>
    public static bool IsUnc(string? path) =>
        path is { Length: >= 2 } && path[0] is '\\' or '/' && path[1] is '\\' or '/';

    /// <summary>A folder on a network share or a mapped network drive.</summary>
    public static bool IsNetworkFolder(string? path) =>
        IsUnc(path) || (RootOf(path) is { } root && DriveTypeOf(root) == DriveRemote);

    /// <summary>Is this on a local fixed disk? A network or device path is refused from the path alone.</summary>
    public static bool IsOnLocalFixedDrive(string? path) =>
        !IsUnc(path) && RootOf(path) is { } root && DriveTypeOf(root) == DriveFixed;

    /// <summary>A PNG inside one of the folders (<paramref name="folder"/> alone here).</summary>
    public static bool IsOpenable(string? path, string folder) => IsOpenable(path, [folder]);

    /// <summary>
    /// Is this a PNG the shell may be handed: a fully qualified path with no stream, device or ".."
    /// way out, inside one of <paramref name="roots"/> - or anywhere when the roots are null (a
    /// path the user gave).
    /// </summary>
    public static bool IsOpenable(string? path, IEnumerable<string>? roots)
    {
        var full = Normalize(path);
        if (full is null || !full.EndsWith(".png", StringComparison.OrdinalIgnoreCase)) return false;
        if (roots is null) return true;
        foreach (var root in roots)
        {
            var r = Normalize(root)?.TrimEnd('\\', '/');
            if (string.IsNullOrEmpty(r)) continue;
            if (full.Length > r.Length + 1 && full.StartsWith(r, StringComparison.OrdinalIgnoreCase) && full[r.Length] is '\\' or '/')
                return true;
        }
        return false;
    }

    /// <summary>An openable path whose file exists and is a regular file, not a directory or a link.</summary>
    public static bool IsOpenableFile(string? path, IEnumerable<string>? roots)
    {
        if (!IsOpenable(path, roots)) return false;
        try
        {
            var info = new FileInfo(path!);
            return info.Exists && (info.Attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) == 0 && info.LinkTarget is null;
        }
        catch (Exception) { return false; }
    }

    /// <summary>A PNG the user named (the command line): anywhere, but a real file.</summary>
    public static bool IsExplicitEditable(string? path) => IsOpenableFile(path, null);

    /// <summary>"C:\" for a drive path, the system root for a rooted local path, else null.</summary>
    private static string? RootOf(string? path)
    {
        if (path is null || IsUnc(path)) return null;
        if (path.Length >= 3 && char.IsAsciiLetter(path[0]) && path[1] == ':' && path[2] is '\\' or '/')
            return path[..2] + "\\";
        return Path.IsPathFullyQualified(path) ? Path.GetPathRoot(path) : null;
    }

    /// <summary>
    /// The path resolved (".", ".." and separators) when it is fully qualified and names no stream
    /// or device; null otherwise. Windows paths are read as Windows paths on any system.
    /// </summary>
    private static string? Normalize(string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || path.IndexOfAny(['\0', '*', '?', '"', '<', '>', '|']) >= 0) return null;
        string prefix;
        string rest;
        if (path.Length >= 3 && char.IsAsciiLetter(path[0]) && path[1] == ':' && path[2] is '\\' or '/')
        {
            prefix = path[..2];
            rest = path[3..];
        }
        else if (IsUnc(path))
        {
            // A device path (\\?\, \\.\) is never a screenshot.
            var parts = path[2..].Split('\\', '/');
            if (parts.Length < 2 || parts[0] is "" or "?" or "." || parts[1] == "") return null;
            prefix = "\\\\" + parts[0] + "\\" + parts[1];
            rest = string.Join('\\', parts.Skip(2));
        }
        else if (path[0] == '/' && Path.DirectorySeparatorChar == '/')
        {
            prefix = "";
            rest = path[1..];
        }
        else return null;
        var kept = new List<string>();
        foreach (var part in rest.Split('\\', '/'))
        {
            if (part is "" or ".") continue;
            if (part == "..")
            {
                if (kept.Count == 0) return null;
                kept.RemoveAt(kept.Count - 1);
                continue;
            }
            // A colon after the drive is an alternate data stream.
            if (part.Contains(':')) return null;
            kept.Add(part);
        }
        var sep = prefix.Length == 0 ? '/' : '\\';
        return prefix + sep + string.Join(sep, kept);
    }

    /// <summary>Gives the memory of a large capture back once it is done with.</summary>
    public static void CompactMemory()
    {
        PlanePool.Clear();
        GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
        GC.Collect();
    }

    /// <summary>Logs and reports a fire-and-forget job's failure.</summary>
    private void Report(Task task, string what)
    {
        task.ContinueWith(t =>
        {
            var ex = t.Exception!.GetBaseException();
            Log.Error("screenshot: " + what, ex);
            _toasts.ShowProblem(L.T("Screenshot not taken"), UserText.Of(ex));
        }, CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);
    }
}
