using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using Clink.Native;
using Clink.Services;
using Clink.Services.Localization;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.UI.WindowsAndMessaging;
using Point = System.Windows.Point;

namespace Clink.UI;

/// Everything Clink keeps for a clip, as something Discord or any file box accepts. The card is the drag handle; after
/// the drop Clink looks again, and a file that vanished from the library after a drop is logged. Without a Sydalor
/// token there is no link to copy, and the intro line says so.
public partial class ShareWindow : Window, ICaptureExcludedWindow
{
    /// Set alongside the file list so a drop target prefers copying the file over moving it.
    internal const string PreferredDropEffect = "Preferred DropEffect";
    /// <summary>DROPEFFECT_COPY, the value written under <see cref="PreferredDropEffect"/>.</summary>
    internal const int DropEffectCopy = (int)System.Windows.DragDropEffects.Copy;

    /// What the drag offers a drop target: copy only, so a library file is never moved or linked away.
    internal const System.Windows.DragDropEffects DragEffects = System.Windows.DragDropEffects.Copy;

    const int ToastMargin = 16;

    private static string DragHint => L.T("Drag into Discord, a browser upload box or a folder");

    internal ClipEntry Entry { get; }

    private FileState _state;
    private bool _checking;
    private bool _closed;
    private bool _dragArmed;
    private bool _stateNote;
    private bool _afterDrag;
    private bool _openingFolder;
    private long _thumbSize;
    private string? _thumbMissFor;
    private Point _dragFrom;
    private long _fitSize;
    private bool _fitAsked;
    private bool _fitDeclined;
    private int _fitGen;
    private Task? _fitPending;
    private ShareCopyResult? _fitCopy;
    private ShareFitState _fit = ShareFitState.Fits;
    private ShareFitTarget _fitTarget = ShareFitModel.ForPlan(null);
    private CancellationTokenSource _fitCts = new CancellationTokenSource();

    static ShareWindow() => CaptureExclusion.Register();

    internal ShareWindow(ClipEntry entry)
    {
        Entry = entry;
        InitializeComponent();
        CloseX.ToolTip = L.T("Close ({keys})", ("keys", L.Ltr("Esc")));
        CopyButton.ToolTip = L.T("Copy the file, then paste it into Discord or a folder with {paste} ({copy} in this window does the same)",
            ("paste", L.Ltr("Ctrl+V")), ("copy", L.Ltr("Ctrl+C")));
        MakeCopyButton.Content = ShareFitModel.MakeCopyText(_fitTarget);
        CancelCopyButton.Content = ShareFitModel.CancelText;
        UseOriginalButton.Content = ShareFitModel.UseOriginalText;
        AppIcons.Attach(this);
        var hasToken = HasToken();
        // With cloud sharing switched off, or with a token already there, the setup button is not offered.
        var cloudOff = CloudSharingOff();
        if (cloudOff || hasToken) SetUpSydalorButton.Visibility = Visibility.Collapsed;
        IntroText.Text = IntroFor(cloudOff || hasToken);
        ShowEntry();

        // Archived files still have to be checked once the window is up (the archive can be offline).
        _state = entry.IsArchived ? FileState.Unknown : FileState.Present;
        ShowState();

        Loaded += (_, _) =>
        {
            CheckAsync();
        };
        // Coming forward again: the file may have arrived or vanished while the window sat in the background.
        Activated += (_, _) =>
        {
            // Quiet mode keeps the window out of the topmost band even when it comes forward.
            if (!QuietMode.Active) Topmost = true;
            CheckAsync();
        };
        // Steps behind the game when the game takes the foreground.
        Deactivated += (_, _) => Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(UpdateTopmost));
        SourceInitialized += (_, _) =>
        {
            ScreenPlacement.ExcludeFromCaptureUnlessDocShots(new WindowInteropHelper(this).Handle);
            // Follows the app's state signal for the topmost and fit updates.
            AppController.Instance.StateChanged += OnStateTick;
        };
        // Unsubscribing keeps the app's state signal from holding the closed window; LeaveFit
        // disposes any copy and turns a running job's answer into a dispose.
        Closed += (_, _) => { _closed = true; AppController.Instance.StateChanged -= OnStateTick; LeaveFit(); };
    }

    internal void OnStateTick()
    {
        UpdateTopmost();
        RefreshFit(false);
    }

    /// The intro line: with a token the person drags or copies the file, without one it says there is no link to copy.
    internal static string IntroFor(bool hasToken)
        => hasToken ? L.T("Drag the file where you want it, or copy it:")
                    : L.T("No Sydalor token yet, so there is no link to copy. Share the file itself:");

    private static bool HasToken()
    {
        var app = AppController.Instance;
        return app is not null && app.HasSydalorToken;
    }

    private static bool CloudSharingOff() => AppController.Instance?.Settings.CloudSharingEnabled == false;

    /// A one-file data object for the drag and the "Copy file" button.
    internal static DataObject FileData(string path) => FileData(new[] { path });

    /// The file drop list plus the copy-only preferred drop effect.
    internal static DataObject FileData(IReadOnlyList<string> paths)
    {
        // The list is copied to an array, since the file drop format wants a string array.
        var data = new DataObject(DataFormats.FileDrop, paths.ToArray());
        // The preferred drop effect is a 4-byte little-endian DROPEFFECT value in a stream, as
        // Explorer expects; Copy is 1.
        data.SetData(PreferredDropEffect, new MemoryStream(BitConverter.GetBytes(DropEffectCopy)));
        return data;
    }

    /// Size and length line under the title, skipping what is not known yet.
    internal static string MetaFor(long size, double duration)
    {
        var parts = new List<string>(2);
        if (size > 0)
            parts.Add(L.Bytes(size));
        if (duration > 0)
            parts.Add(L.ClipLength(duration));
        return string.Join(" · ", parts);
    }

    /// The file as it is now. Archived files are asked about by their folder first; a folder that cannot be reached
    /// means the archive is offline.
    internal enum FileState { Unknown, Present, Missing, Offline }

    internal static FileState Probe(string path, bool archived)
    {
        var dir = Path.GetDirectoryName(path);
        try
        {
            // Local files are just present or missing; only archived files can be offline.
            if (!archived) return File.Exists(path) ? FileState.Present : FileState.Missing;
            // An unreachable folder of an archived file is read as the archive being offline, not
            // as the file being deleted.
            if (dir is null || !Directory.Exists(dir))
                return FileState.Offline;
            // GetAttributes throws FileNotFoundException for a missing file, which lets a missing
            // file in a reachable folder be told apart from an offline archive.
            File.GetAttributes(path);
            return FileState.Present;
        }
        catch (FileNotFoundException)
        {
            try
            {
                // The folder is asked again: if it disappeared meanwhile the archive counts as
                // offline.
                return dir is not null && Directory.Exists(dir) ? FileState.Missing : FileState.Offline;
            }
            catch
            {
                return FileState.Offline;
            }
        }
        catch
        {
            return FileState.Offline;
        }
    }

    private void ShowEntry()
    {
        NameText.Text = Entry.FileName;
        // Names what the drag hands over: the smaller copy once one has been made, otherwise the library file.
        MetaText.Text = _fit.Kind == ShareFitStateKind.Done && _fit.Copy is { } copy
            ? ShareFitModel.DoneDetails(copy.Bytes, copy.Seconds, copy.Label)
            : MetaFor(Entry.Size, Entry.Duration);
        if (_thumbSize != Entry.Size) ThumbImage.Source = null;
    }

    private async Task CheckAsync()
    {
        if (_closed) return;
        // The fit block is refreshed even when a probe is already running; only the file probe
        // below is guarded against running twice.
        RefreshFit(settingChanged: true);
        // A second caller returns at once; the loop below picks up its change through the entry
        // and drag checks at the end.
        if (_checking) return;
        _checking = true;
        try
        {
            while (!_closed)
            {
                ShowEntry();
                var path = Entry.Path;
                var archived = Entry.IsArchived;
                var size = Entry.Size;
                // The drag flag is taken and cleared before the await, so a drag that ends during
                // the probe sets it again and forces one more pass.
                var afterDrag = _afterDrag;
                _afterDrag = false;
                // A file already known to be present keeps its enabled buttons during the
                // re-check; only other states show "looking".
                if (_state != FileState.Present)
                {
                    _state = FileState.Unknown;
                    ShowState();
                }
                var state = await Task.Run(() => Probe(path, archived));
                if (_closed) return;
                // A file gone right after a drop means the drop target may have moved it out of the library.
                if (afterDrag && state != FileState.Present)
                    Log.Warn($"share window: after the drag {System.IO.Path.GetFileName(path)} is {state}: a drop target may have moved it out of the library");
                _state = state;
                ShowState();

                // A thumbnail failure is remembered for this exact file state, or every coming-forward would try again.
                var key = path + "|" + size;
                if (state == FileState.Present && ThumbImage.Source is null && _thumbMissFor != key)
                {
                    var frame = await Task.Run(() => Thumbnails.Get(path, 176, 100));
                    // The thumbnail is only used if the size is unchanged, so a frame from an
                    // older file state is never shown.
                    if (!_closed && Entry.Size == size)
                    {
                        if (frame is not null && ThumbImage.Source is null)
                        {
                            ThumbImage.Source = frame;
                            _thumbSize = size;
                        }
                        else if (frame is null) _thumbMissFor = key;
                    }
                }
                // Done unless the entry changed or another drag ended meanwhile; then it is checked again right away.
                if (!_afterDrag && Entry.Path == path && Entry.IsArchived == archived && Entry.Size == size) break;
            }
        }
        finally { _checking = false; }
    }

    private void ShowState()
    {
        var present = _state == FileState.Present;
        CopyButton.IsEnabled = FolderButton.IsEnabled = present;
        // The card is the drag handle, so it is only enabled while the file is there.
        Card.IsEnabled = present;
        switch (_state)
        {
            case FileState.Present:
                HintText.Text = DragHint;
                HintText.ClearValue(TextBlock.ForegroundProperty);
                // The offline note is cleared only when this window put it there, so a drag or
                // clipboard status is not wiped by a re-check.
                if (_stateNote) { SetStatus(null); _stateNote = false; }
                break;
            case FileState.Unknown:
                HintText.Text = ClipRow.LookingText;
                HintText.ClearValue(TextBlock.ForegroundProperty);
                break;
            default:
                HintText.Text = _state == FileState.Offline
                    ? ClipRow.ArchiveOffline
                    : Entry.IsArchived ? ClipRow.DeletedFromArchiveText : ClipRow.LocalDeleted;
                HintText.SetResourceReference(TextBlock.ForegroundProperty, "Warn");
                if (_state == FileState.Offline)
                {
                    SetStatus(L.T("Clink looks again when you come back to this window."), "Muted");
                    _stateNote = true;
                }
                else SetStatus(null);
                break;
        }
    }

    /// The status line under the card; a new text is announced to screen readers.
    private void SetStatus(string? text, string brush = "Accent2")
    {
        var newText = text ?? "";
        var changed = StatusText.Text != newText;
        StatusText.Text = newText;
        StatusText.SetResourceReference(TextBlock.ForegroundProperty, brush);
        // Only a changed, non-empty text is announced, so re-setting the same line does not repeat
        // it to a screen reader.
        if (changed && newText.Length > 0)
        {
            StatusAnnouncements++;
            RaiseLive(StatusText);
        }
    }

    internal void BringForward(bool activate = true)
    {
        if (_closed) return;
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        CheckAsync();
        if (activate && !QuietMode.Active) Activate();
    }

    /// Placed like the late toast, in the chosen corner of the work area of the monitor that holds the game.
    internal void ShowOverGame(MonitorInfo monitor, string toastPosition)
    {
        // Not activating keeps focus on the game when the window pops up.
        ShowActivated = false;
        WindowStartupLocation = WindowStartupLocation.Manual;
        // Shown invisible first so the window's own size is known before it is placed.
        Opacity = 0;
        Show();
        UpdateLayout();
        var wa = ScreenPlacement.WorkAreaOf(monitor);
        // The margin is scaled to device pixels, e.g. 16 at 150% gives 24.
        ScreenPlacement.Place(this, (w, h) => ToastCorner(wa.left, wa.top, wa.right, wa.bottom, toastPosition, w, h, (int)Math.Round(ToastMargin * ScreenPlacement.ScaleOf(this))));
        Opacity = 1;
    }

    /// Where the window's top-left has to go so it sits in a corner of the monitor's usable area: the first word
    /// picks top or bottom, the last one left or right, anything else centres.
    internal static (int x, int y) ToastCorner(int left, int top, int right, int bottom,
                                               string position, int w, int h, int margin)
    {
        // A null position falls back to bottom-right. Example: work area 0,0 to 1920,1040, window
        // 380x200, margin 16 gives "bottom-right" at (1524, 824) and "center" at (770, 420).
        var p = (position ?? "bottom-right").Trim().ToLowerInvariant();
        var onTop = p.StartsWith("top", StringComparison.Ordinal);
        var onBottom = p.StartsWith("bottom", StringComparison.Ordinal);
        var onLeft = p.EndsWith("left", StringComparison.Ordinal);
        var onRight = p.EndsWith("right", StringComparison.Ordinal);
        // A word that is neither left nor right centres on that axis, so "top" alone gives a
        // top-centre window.
        var x = onLeft ? left + margin : onRight ? right - margin - w : (left + right - w) / 2;
        var y = onTop ? top + margin : onBottom ? bottom - margin - h : (top + bottom - h) / 2;
        return (x, y);
    }

    private void UpdateTopmost()
    {
        if (_closed || QuietMode.Active) return;
        KeepBehindGame(this);
    }

    /// While the game is in front the window leaves the topmost band and sits right under the game's window;
    /// otherwise it goes back on top.
    internal static void KeepBehindGame(Window window)
    {
        var inFront = Hotkeys.GameInFront();
        // Only the switch away from topmost places the window; SetWindowPos with the foreground
        // handle as insert-after puts it directly under the game without taking focus.
        if (inFront && window.Topmost)
        {
            window.Topmost = false;
            var foreground = PInvoke.GetForegroundWindow();
            var handle = new WindowInteropHelper(window).Handle;
            if (!foreground.IsNull && handle != 0)
                PInvoke.SetWindowPos(new HWND(handle), foreground, 0, 0, 0, 0,
                    SET_WINDOW_POS_FLAGS.SWP_NOACTIVATE | SET_WINDOW_POS_FLAGS.SWP_NOMOVE | SET_WINDOW_POS_FLAGS.SWP_NOSIZE);
        }
        else if (!inFront && !window.Topmost) window.Topmost = true;
    }

    private void Card_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        _dragFrom = e.GetPosition(null);
        // A drag is armed only on a present file, so a press on a missing or offline card never
        // starts one.
        _dragArmed = _state == FileState.Present;
    }

    private void Card_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) => _dragArmed = false;

    private void Card_MouseMove(object sender, MouseEventArgs e)
    {
        if (!_dragArmed) return;
        if (e.LeftButton != MouseButtonState.Pressed)
        {
            _dragArmed = false;
            return;
        }
        var at = e.GetPosition(null);
        // The system drag distance keeps a plain click on the card from starting a drag.
        if (Math.Abs(at.X - _dragFrom.X) < SystemParameters.MinimumHorizontalDragDistance
            && Math.Abs(at.Y - _dragFrom.Y) < SystemParameters.MinimumVerticalDragDistance)
            return;
        // Disarming before the drag means the mouse moves the drag itself produces cannot start a
        // second one.
        _dragArmed = false;
        StartDrag();
    }

    /// The copy-only drag of the card; afterwards the file is checked again.
    private void StartDrag()
    {
        try
        {
            SetStatus(null);
            var path = SharePathNow();
            if (path is null) return;
            // DoDragDrop blocks until the drop ends and returns the effect the target chose.
            var effect = DragDrop.DoDragDrop(Card, FileData(path), DragEffects);
            if (effect == System.Windows.DragDropEffects.Copy)
                SetStatus(L.T("Dropped. The clip stays in your library."));
            // The drag offers copy only, so a move answer is logged as unexpected.
            if ((effect & System.Windows.DragDropEffects.Move) != 0)
                Log.Warn($"share window: a drop target answered {effect} to the copy-only drag of {Entry.FileName}");
            // The flag makes the next check log a file that is gone right after the drop.
            _afterDrag = true;
            CheckAsync();
        }
        catch (Exception ex)
        {
            Log.Warn("share window: drag failed: " + ex.Message);
            SetStatus(L.T("Could not start the drag: {error}", ("error", ex.Message)), "Warn");
        }
    }

    internal ShareFitStateKind FitKind => _fit.Kind;

    internal bool FitIdle => _fitPending is null;

    internal ShareFitTarget FitTarget => _fitTarget;

    /// The smaller copy, once made, is what the drag and the copy button hand over; otherwise the library file.
    internal string SharePath
        => _fit.Kind == ShareFitStateKind.Done && _fit.Copy is { } copy ? copy.Path : Entry.Path;

    /// The path a drop or paste gets right now. Null when the smaller copy has gone away meanwhile; the window then
    /// says so and looks again.
    internal string? SharePathNow()
    {
        var path = SharePath;
        // Only a finished copy can vanish under the window; the library file path is returned as
        // is and checked by the file probe instead.
        if (_fit.Kind != ShareFitStateKind.Done || File.Exists(path)) return path;
        // Dropping the vanished copy and starting a re-check makes the next drag or paste use a
        // fresh answer.
        LeaveFit();
        SetFit(ShareFitState.Over);
        SetStatus(L.T("The smaller copy is not there any more. Clink looks again."), "Warn");
        RefreshFit(true);
        return null;
    }

    /// A changed limit or file size starts the fit check over; with <paramref name="settingChanged"/> an unchanged one
    /// re-checks an over-limit state or a finished copy while nothing is running.
    internal void RefreshFit(bool settingChanged)
    {
        if (_closed || AppController.Instance is not { } app) return;
        var target = ShareFitModel.ForSettings(app.Settings);
        var size = Entry.Size;
        // Same limit and same size as the last ask: only a settingChanged re-check of "over" or
        // "done" is started, and only when no job is running, so repeated state ticks do not
        // restart work.
        if (_fitAsked && target.LimitBytes == _fitTarget.LimitBytes && size == _fitSize)
        {
            if (settingChanged && _fitPending is null
                && _fit.Kind is ShareFitStateKind.Over or ShareFitStateKind.Done)
                BeginFit(app, target, size, make: false);
            return;
        }
        // A new limit or a new file size is a new question, so an earlier decline no longer
        // applies.
        _fitDeclined = false;
        BeginFit(app, target, size, make: false);
    }

    /// Looks for (or makes) a copy that fits the target. An unchanged finished copy stays shown while it is checked again.
    private void BeginFit(AppController app, ShareFitTarget target, long size, bool make)
    {
        // A finished copy is kept only when a plain re-check (not a make) finds the same limit and
        // the same file size; anything else disposes it in LeaveFit below.
        var keepCopy = !make && _fit.Kind == ShareFitStateKind.Done
            && target.LimitBytes == _fitTarget.LimitBytes && size == _fitSize;
        var previous = _fit;
        LeaveFit(keepCopy);
        _fitTarget = target;
        _fitSize = size;
        _fitAsked = true;
        // A file already under the limit needs no job at all, so nothing is pending and the block
        // collapses.
        if (ShareFitModel.StateFor(size, target).Kind == ShareFitStateKind.Fits)
        {
            SetFit(ShareFitState.Fits);
            return;
        }
        var gen = _fitGen;
        if (make)
        {
            SetFit(ShareFitState.Preparing);
            var task = app.MakeShareCopyAsync(Entry, target, new FitSink(this, gen), _fitCts.Token);
            _fitPending = task;
            _ = FitAnswerAsync(new WeakReference<ShareWindow>(this), Dispatcher, task, gen);
            return;
        }
        // While the re-check runs, a kept copy stays the thing the drag hands over; otherwise the
        // block says "over" until the answer comes.
        SetFit(keepCopy ? previous : ShareFitState.Over);
        var check = app.FindShareCopyAsync(Entry, target, new FitSink(this, gen), _fitCts.Token);
        _fitPending = check;
        _ = FitAnswerAsync(new WeakReference<ShareWindow>(this), Dispatcher, check, gen);
    }

    /// Hands the answer to the window, which it holds only weakly: when the window is gone, or the dispatcher
    /// no longer runs, nobody takes the finished copy and it is disposed.
    private static async Task FitAnswerAsync(WeakReference<ShareWindow> window, Dispatcher dispatcher, Task task, int gen)
    {
        ShareCopyResult? answer = null;
        try
        {
            // The answer is awaited off the dispatcher; a failed or cancelled task leaves the
            // answer null, and the window then falls back to what the size alone says.
            await task.ConfigureAwait(false);
            answer = ((Task<ShareCopyResult?>)task).Result;
        }
        catch (Exception ex) { Log.Warn("share window: the smaller copy: " + ex.Message); }
        try
        {
            // BeginInvoke throws once the dispatcher has shut down; the catch below then disposes
            // the copy so no file handle outlives the window.
            await dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                if (window.TryGetTarget(out var w)) w.ApplyFitAnswer(answer, gen);
                else answer?.Dispose();
            }));
        }
        catch (Exception)
        {
            answer?.Dispose();
        }
    }

    private sealed class FitSink(ShareWindow window, int gen) : IProgress<ShareCopyProgress>
    {
        public void Report(ShareCopyProgress progress)
        {
            var w = window;
            if (w is null) return;
            try { _ = w.Dispatcher.BeginInvoke(() => w.OnFitProgress(gen, progress)); }
            catch (Exception) { } // The window closed while the encode was reporting: nothing left to show it on.
        }
    }

    private void ApplyFitAnswer(ShareCopyResult? result, int gen)
    {
        // Both a closed window and a generation mismatch mean no field will hold this result, so
        // disposing it here is the only release it gets.
        if (_closed || gen != _fitGen)
        {
            // A stale answer: nobody else will take this copy, so it is disposed.
            result?.Dispose();
            return;
        }
        _fitPending = null;
        if (result is null)
        {
            // No answer at all: the window says only what it knows from the size.
            FitDisposeCopy();
            SetFit(ShareFitModel.StateFor(Entry.Size, _fitTarget));
            return;
        }
        var state = ShareFitModel.StateFor(result);
        // A missing library file is not the copy's problem: the window falls back to the file itself.
        if (result.Outcome == ShareCopyOutcome.Failed && result.ErrorKind == ShareCopyError.FileMissing)
            state = ShareFitState.Fits;
        if (state.Kind == ShareFitStateKind.Done)
        {
            // UseOriginal sets this flag, and MakeCopy and a changed limit or size clear it; a
            // re-check that finds a copy while it is set shows "over" again instead.
            if (_fitDeclined)
            {
                // The person declined the copy before it arrived: declined stays declined.
                result.Dispose();
                FitDisposeCopy();
                SetFit(ShareFitState.Over);
                return;
            }
            // The old copy is released before the new one is stored, so at most one copy is held
            // at a time.
            FitDisposeCopy();
            _fitCopy = result;
            SetFit(state);
            return;
        }
        // Any non-Done result carries no copy the window keeps, so it is released at once.
        result.Dispose();
        FitDisposeCopy();
        SetFit(state);
    }

    private void FitDisposeCopy()
    {
        var old = _fitCopy;
        _fitCopy = null;
        old?.Dispose();
    }

    /// Drops what is waiting: the generation bump turns a running job's answer into a dispose, the pending task is
    /// abandoned, and the copy is disposed unless the caller keeps it.
    private void LeaveFit(bool keepCopyOpen = false)
    {
        _fitGen++;
        if (_fitPending is { } pending)
        {
            ShareCopyResult.Abandon(pending);
            _fitPending = null;
        }
        if (!keepCopyOpen) FitDisposeCopy();
    }

    private void OnFitProgress(int gen, ShareCopyProgress progress)
    {
        if (_closed || gen != _fitGen || _fitPending is null) return;
        SetFit(ShareFitModel.StateFor(progress));
    }

    /// Shows the fit block and makes the states announce themselves: when one arrives while the person already sits
    /// in it, focus moves to the button they push next.
    private void SetFit(ShareFitState state)
    {
        // Focus is read before the buttons change, since hiding the focused button drops focus out
        // of the panel.
        var hadFocus = FitPanel.IsKeyboardFocusWithin;
        var previous = _fit.Kind;
        _fit = state;
        FitPanel.Visibility = state.Kind == ShareFitStateKind.Fits ? Visibility.Collapsed : Visibility.Visible;
        FitText.Text = ShareFitModel.Text(state, _fitTarget, Entry.Size, Entry.Duration) ?? "";
        FitText.SetResourceReference(TextBlock.ForegroundProperty,
            state.Kind is ShareFitStateKind.Over or ShareFitStateKind.Refused ? "Warn" : "Accent2");
        MakeCopyButton.Content = ShareFitModel.MakeCopyText(_fitTarget);
        MakeCopyButton.Visibility = ShareFitModel.CanMakeCopy(state) ? Visibility.Visible : Visibility.Collapsed;
        CancelCopyButton.Content = ShareFitModel.CancelText;
        CancelCopyButton.Visibility = state.Kind is ShareFitStateKind.Preparing or ShareFitStateKind.Working
            or ShareFitStateKind.Waiting ? Visibility.Visible : Visibility.Collapsed;
        UseOriginalButton.Content = ShareFitModel.UseOriginalText;
        UseOriginalButton.Visibility = state.Kind == ShareFitStateKind.Done ? Visibility.Visible : Visibility.Collapsed;
        FitProgress.Visibility = state.Kind is ShareFitStateKind.Preparing or ShareFitStateKind.Working
            or ShareFitStateKind.Waiting ? Visibility.Visible : Visibility.Collapsed;
        FitProgress.IsIndeterminate = state.Kind is ShareFitStateKind.Preparing or ShareFitStateKind.Waiting;
        FitProgress.Value = state.Kind == ShareFitStateKind.Working ? state.Progress : 0;
        ShowEntry();
        // Progress updates within one state change only the bar, so they are neither announced nor
        // moving focus.
        if (state.Kind != previous)
        {
            FitAnnouncements++;
            RaiseLive(FitText);
            if (hadFocus) FocusFor(state.Kind, state).Focus();
        }
    }

    /// Where the focus goes when the person could not be left on the button they just used (it disappeared or moved).
    internal Button FocusFor(ShareFitStateKind kind, ShareFitState state)
    {
        if (kind is ShareFitStateKind.Preparing or ShareFitStateKind.Working or ShareFitStateKind.Waiting)
            return CancelCopyButton;
        if (kind == ShareFitStateKind.Done)
            return CopyButton.IsEnabled ? CopyButton : UseOriginalButton;
        return ShareFitModel.CanMakeCopy(state) ? MakeCopyButton : CopyButton;
    }

    /// How often the fit text and the status line were announced.
    internal int FitAnnouncements { get; private set; }
    internal int StatusAnnouncements { get; private set; }

    /// Tells a screen reader that the text changed. Does nothing when no one is listening, and a failure is only logged.
    internal static void RaiseLive(TextBlock tb)
    {
        // A hidden text block is not announced, and with no listener no peer is created at all.
        if (!tb.IsVisible || !AutomationPeer.ListenerExists(AutomationEvents.LiveRegionChanged)) return;
        try
        {
            var peer = UIElementAutomationPeer.FromElement(tb) ?? UIElementAutomationPeer.CreatePeerForElement(tb);
            if (peer is null) return;
            peer.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
        }
        catch (Exception ex) { Log.Warn("live region: " + ex.Message); }
    }

    private void MakeCopy_Click(object sender, RoutedEventArgs e) => MakeCopy();

    /// Makes a smaller copy for the current target.
    internal void MakeCopy()
    {
        if (_closed || !ShareFitModel.CanMakeCopy(_fit)) return;
        if (AppController.Instance is not { } app) return;
        _fitDeclined = false;
        BeginFit(app, ShareFitModel.ForSettings(app.Settings), Entry.Size, make: true);
    }

    private void CancelCopy_Click(object sender, RoutedEventArgs e) => CancelCopy();

    /// Stops the running copy; the window stays about this clip and shows it as over the limit again.
    internal void CancelCopy()
    {
        if (_closed || _fit.Kind is not (ShareFitStateKind.Preparing or ShareFitStateKind.Working
            or ShareFitStateKind.Waiting)) return;
        // A fresh source replaces the cancelled one first, so the next BeginFit never starts with
        // an already-cancelled token.
        var cts = _fitCts;
        _fitCts = new CancellationTokenSource();
        // The source may already have been disposed elsewhere; the cancel is then skipped and the
        // state still goes back to "over".
        try { cts.Cancel(); }
        catch (ObjectDisposedException) { }
        // LeaveFit abandons the pending task and disposes any copy; a late answer from the
        // cancelled job then fails the generation check and is disposed.
        LeaveFit();
        _fitGen++;
        SetFit(ShareFitState.Over);
    }

    private void UseOriginal_Click(object sender, RoutedEventArgs e) => UseOriginal();

    /// The copy is dropped, the drag and the "Copy file" button hand over the library file again, and the
    /// window stops offering copies at this target.
    internal void UseOriginal()
    {
        if (_closed || _fit.Kind != ShareFitStateKind.Done) return;
        _fitDeclined = true;
        LeaveFit();
        SetFit(ShareFitState.Over);
    }

    private void CopyFile_Click(object sender, RoutedEventArgs e) => CopyFile();

    /// For targets that want a paste: puts the file on the Windows clipboard.
    private void CopyFile()
    {
        // The copy button is disabled unless the file is present; this repeats that rule for the
        // Ctrl+C route.
        if (_state != FileState.Present) return;
        try
        {
            var p = SharePathNow();
            if (p is null) return; // The copy is gone: the status line already says so.
            // copy: true keeps the file list on the clipboard after the window closes.
            Clipboard.SetDataObject(FileData(p), copy: true);
            SetStatus(L.T("File copied. Paste it with {keys} into Discord or a folder.", ("keys", L.Ltr("Ctrl+V"))));
        }
        catch (Exception ex)
        {
            Log.Warn("share window: clipboard: " + ex.Message);
            SetStatus(L.T("Could not copy the file: {error}", ("error", ex.Message)), "Warn");
        }
    }

    private async void OpenFolder_Click(object sender, RoutedEventArgs e) => await OpenFolderAsync();

    /// Selects the file in Explorer, once a fresh check has found it.
    private async Task OpenFolderAsync()
    {
        // The flag keeps a double click from starting two probes and two Explorer windows.
        if (_state != FileState.Present || _openingFolder) return;
        _openingFolder = true;
        try
        {
            var path = Entry.Path;
            var archived = Entry.IsArchived;
            SetStatus(L.T("Looking for the file…"), "Muted"); // An archive disk may need time to spin up.
            // A fresh probe runs before Explorer is started, so a file deleted since the last
            // check is reported instead of opening the wrong folder.
            var state = await Task.Run(() => Probe(path, archived));
            if (_closed) return;
            if (state != FileState.Present)
            {
                _state = state;
                ShowState();
                return;
            }
            SetStatus(null);
            // The /select argument quotes the path so spaces in folder or file names stay one
            // argument.
            TestGuard.Start("explorer.exe", "/select,\"" + path + "\"");
        }
        catch (Exception ex)
        {
            Log.Warn("share window: open folder: " + ex.Message);
            SetStatus(L.T("Could not open the folder: {error}", ("error", ex.Message)), "Warn");
        }
        finally { _openingFolder = false; }
    }

    private void SetUpSydalor_Click(object sender, RoutedEventArgs e)
    {
        AppController.Instance.ShowSydalorSetup();
        Close();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed)
            DragMove();
    }

    /// Escape closes the window.
    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            // Marked handled so the key does not reach a focused control first.
            e.Handled = true;
            Close();
            return;
        }
        // Ctrl+C copies the file like the button does.
        if (e.Key == Key.C && Keyboard.Modifiers == ModifierKeys.Control)
        {
            e.Handled = true;
            CopyFile();
        }
    }
}
