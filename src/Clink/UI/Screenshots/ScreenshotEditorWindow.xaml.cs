using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Clink.Screenshots;
using Clink.Screenshots.Editing;
using Clink.Screenshots.Imaging;
using Clink.Services;
using Clink.Services.Localization;
using Microsoft.Win32;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.Graphics.Gdi;
using Windows.Win32.UI.WindowsAndMessaging;

using KeyEventHandler = System.Windows.Input.KeyEventHandler;
using MouseButtonEventHandler = System.Windows.Input.MouseButtonEventHandler;
using RECT = Windows.Win32.Foundation.RECT;

namespace Clink.UI.Screenshots;

public partial class ScreenshotEditorWindow : Window, ICaptureExcludedWindow
{
    [DllImport("shcore.dll", EntryPoint = "GetDpiForMonitor")]
    static extern int GetDpiForMonitor(nint hmonitor, int dpiType, out uint dpiX, out uint dpiY);

    static ScreenshotEditorWindow()
    {
        // Registered once, before any editor window is built.
        CaptureExclusion.Register();
    }

    // The editor itself is kept out of screenshots; once its request is gone the
    // default is still to exclude it.
    bool ICaptureExcludedWindow.CaptureExcluded => _request?.ExcludeFromCapture ?? true;

    EditorRequest _request;
    EditorSession _session;

    internal ScreenshotEditorWindow(EditorRequest request)
    {
        InitializeComponent();
        _request = request;
        _session = new EditorSession(request.Document, request.Options, request.PersistOptions, 200);

        Title = L.T("Clink screenshot editor");
        TitleText.Text = request.Title;
        if (!string.IsNullOrWhiteSpace(request.Hint))
        {
            HintText.Text = request.Hint;
            HintText.Visibility = Visibility.Visible;
        }
        // A new capture offers Discard; reopening an existing picture offers Close. Both go
        // through the same close path.
        DiscardButton.Content = request.IsNewCapture ? L.T("Discard") : L.T("Close");
        DoneButton.Content = L.T("Done");
        CloseButton.ToolTip = L.T("Close ({keys})", ("keys", L.Ltr("Esc")));
        DiscardButton.ToolTip = L.T("Close without saving ({keys})", ("keys", L.Ltr("Esc")));
        DoneButton.ToolTip = L.T("Save the picture, copy it and close ({keys})", ("keys", L.Ltr("Ctrl+Enter")));

        Canvas.Attach(_session);
        Toolbar.Attach(_session);
        Toolbar.CopyRequested += () => Run(CopyAsync);
        Toolbar.SaveRequested += () => Run(() => SaveCoreAsync(finish: false));
        Toolbar.FitRequested += Canvas.ZoomToFit;
        Toolbar.ActualRequested += Canvas.ZoomActual;
        Toolbar.FocusCanvasRequested += () => Canvas.Focus();
        Toolbar.InsertRequested += OpenInsertPicker;
        Canvas.InsertImageRequested += OpenInsertPicker;
        Canvas.PasteRequested += PasteImage;
        _session.Notice += Say;
        Canvas.ViewChanged += () => Toolbar.SetZoom(Canvas.Zoom);
        // Set once here because ViewChanged fires only on later changes.
        Toolbar.SetZoom(Canvas.Zoom);

        // Sized before the window appears, on the image's own monitor.
        SourceInitialized += (_, _) =>
        {
            // Runs inside SourceInitialized, when the handle exists but nothing has been shown
            // yet.
            Place(request);
            // Excluded from screen captures when the request asks for it.
            if (request.ExcludeFromCapture) ScreenPlacement.ExcludeFromCapture(new System.Windows.Interop.WindowInteropHelper(this).Handle);
        };
        // Focus goes to the canvas so its keys work without a click first.
        Loaded += (_, _) => Canvas.Focus();
        // Losing activation means the Space key-up may never arrive here, so the drag mode is
        // released.
        Deactivated += (_, _) => Canvas.SpaceDown = false;
    }

    internal EditorSession Session => _session;

    unsafe double ScaleOfTarget(EditorRequest request, RECT wa)
    {
        try
        {
            // The image's own monitor when there is one, or the screen it came from.
            nint h = request.Monitor?.Handle ?? 0;
            if (h == 0)
                h = (nint)PInvoke.MonitorFromPoint(new System.Drawing.Point((wa.left + wa.right) / 2, (wa.top + wa.bottom) / 2), MONITOR_FROM_FLAGS.MONITOR_DEFAULTTONEAREST).Value;
            // dpiType 0 asks for the effective DPI, and a result of 0 is S_OK. 96 is the 100%
            // baseline, so 144 gives a scale of 1.5. Any failure falls through to the window's
            // current scale.
            if (h != 0 && GetDpiForMonitor(h, 0, out uint dx, out _) == 0 && dx > 0)
                return dx / 96.0;
        }
        catch (Exception ex) { Log.Warn("screenshot editor: monitor scale: " + ex.Message); }
        return ScreenPlacement.ScaleOf(this);
    }

    // Where the editor fits on its target screen, at that screen's scale: the picture
    // plus room for the chrome, at least a minimum size, at most 90% of the work area,
    // centred in it.
    internal static (int, int, int, int) Place(int imageW, int imageH, double dpi, int workLeft, int workTop, int workW, int workH)
    {
        // The picture plus chrome, floored at the minimum, capped at 90% of the work area. At dpi
        // 1.5, an image of 1920x1080 and a work area of 2560x1400 give w = min(max(1980, 1500),
        // 2304) = 1980 and h = min(max(1428, 1050), 1260) = 1260. That centres the window at (left
        // + 290, top + 70).
        int w = (int)Math.Min(Math.Max(imageW + 40 * dpi, 1000 * dpi), workW * 0.9);
        int h = (int)Math.Min(Math.Max(imageH + 232 * dpi, 700 * dpi), workH * 0.9);
        w = Math.Min(w, workW);
        h = Math.Min(h, workH);
        return (workLeft + (workW - w) / 2, workTop + (workH - h) / 2, w, h);
    }

    // The width the whole toolbar needs on one line.
    internal double ToolbarNeededWidth() => ToolbarNeededWidth(Toolbar, ToolbarHost.Padding);

    // The toolbar's unconstrained desired width plus the host's padding and room for
    // its border.
    internal static double ToolbarNeededWidth(FrameworkElement toolbar, Thickness hostPadding)
    {
        try
        {
            toolbar.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            // Ceiling keeps a fractional width from wrapping the last toolbar item. The + 2 covers
            // one pixel of border on each side.
            return Math.Ceiling(toolbar.DesiredSize.Width + hostPadding.Left + hostPadding.Right + 2);
        }
        catch (Exception ex) { Log.Warn("screenshot editor: toolbar width: " + ex.Message); return 0; }
    }

    /// <summary>
    /// Work-area pixels are turned into device-independent units so they can be compared with the
    /// XAML minimums. At dpi 1.5 a 2560-pixel work area caps the minimum width at 0.9 * 2560 / 1.5
    /// = 1536.
    /// </summary>
    internal static (double, double) MinSizeFor(double xamlMinW, double xamlMinH, double dpi, int workW, int workH)
        => (Math.Min(xamlMinW, 0.9 * workW / dpi), Math.Min(xamlMinH, 0.9 * workH / dpi));

    void Place(EditorRequest request)
    {
        try
        {
            nint hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            RECT wa = ScreenPlacement.WorkAreaOf(request.Monitor);
            double dpi = ScaleOfTarget(request, wa);
            // A raised minimum must give way to the screen: a minimum larger than the
            // work area would push the window past it.
            var (minW, minH) = MinSizeFor(Math.Max(MinWidth, ToolbarNeededWidth()), MinHeight, dpi,
                                          wa.right - wa.left, wa.bottom - wa.top);
            // Assigned before SetWindowPos, so the minimum cannot push the size past what Place
            // computed.
            MinWidth = minW;
            MinHeight = minH;
            var image = request.Document.Base;
            var (wx, wy, w, h) = Place(image.Width, image.Height, dpi, wa.left, wa.top, wa.right - wa.left, wa.bottom - wa.top);
            // A move to a monitor with another scale can change the size the window
            // ends up with: set it again if the first pass did not land on it.
            for (int i = 0; i < 2; i++)
            {
                // The size is given in physical pixels, already scaled for the target monitor. The
                // loop makes at most two attempts and stops as soon as the window rectangle
                // matches.
                PInvoke.SetWindowPos(new HWND(hwnd), HWND.Null, wx, wy, w, h,
                                     SET_WINDOW_POS_FLAGS.SWP_NOACTIVATE | SET_WINDOW_POS_FLAGS.SWP_NOZORDER);
                if (PInvoke.GetWindowRect(new HWND(hwnd), out RECT wr) && wr.right - wr.left == w && wr.bottom - wr.top == h) break;
            }
        }
        catch (Exception ex) { Log.Warn("screenshot editor: placement: " + ex.Message); }
    }

    void Say(string text) => StatusText.Text = text;

    void OpenInsertPicker() => Run(OpenInsertPickerAsync);

    // The chooser, then the insertion it asks for, placed at the centre of the view.
    async Task OpenInsertPickerAsync()
    {
        // A save, copy or other insertion in progress makes the picker a no-op.
        if (_session == null || _busy || _inserting) return;
        // A text being edited is committed before the new image is inserted.
        if (Canvas.IsTextEditing) Canvas.CommitText();
        try
        {
            bool hasImage = false;
            // The clipboard can throw while another process holds it; that case counts as having
            // no image.
            try { hasImage = Clipboard.ContainsImage() || Clipboard.ContainsData("PNG"); } catch { }
            var picker = new InsertImagePicker(new InsertPickerModel(_request?.Recent, null, null), hasImage) { Owner = this };
            TestGuard.CheckLaunch("the insert-image picker");
            if (picker.ShowDialog() == true && _session != null)
            {
                // The centre is taken after the dialog closes, so it reflects the view as it is at
                // insertion time.
                var centre = Canvas.ViewCentreDoc;
                if (picker.PasteChosen)
                    await InsertAsync((() => _session.PasteImageAsync(centre)));
                else if (picker.PickedPath is string path)
                    await InsertAsync((() => _session.InsertImageFileAsync(path, centre)));
            }
        }
        catch (Exception ex)
        {
            Log.Error("screenshot editor: insert image", ex);
            Say(L.T("Could not insert the image: {error}", ("error", ex.Message)));
        }
        Canvas.Focus();
    }

    // Only one insertion runs at a time.
    bool _inserting;
    // Set while ResolveForQuitAsync is on: the save prompt it may show is its own,
    // and a close request that arrives then must not show another one.
    bool _resolvingQuit;

    internal bool ResolvingQuit => _resolvingQuit;

    async Task InsertAsync(Func<Task<(bool ok, string error)>> insert)
    {
        // A second paste or insert while one is reading is dropped, not queued.
        if (_session == null || _inserting) return;
        _inserting = true;
        Say(L.T("Reading the picture…"));
        try
        {
            var (ok, _) = await insert();
            // Only success clears the status line; after a failure the last message is left in
            // place.
            if (ok) Say("");
        }
        finally { _inserting = false; }
    }

    void PasteImage()
    {
        if (_session == null || _busy) return;
        // The centre is read now, before the insertion is queued, so later panning does not move
        // it.
        var centre = Canvas.ViewCentreDoc;
        Run(() => InsertAsync((() => _session.PasteImageAsync(centre))));
    }

    // Runs an async action without waiting for it; exceptions are caught and logged
    // rather than allowed to crash.
    static async void Run(Func<Task> action)
    {
        try { await action(); }
        catch (Exception ex) { Log.Error("screenshot editor", ex); }
    }

    // Copies without closing. The bitmap and its PNG are made off the UI thread.
    async Task CopyAsync()
    {
        if (_session == null || _busy) return;
        if (Canvas.IsTextEditing) Canvas.CommitText();
        SetBusy(true);
        Say(L.T("Copying…"));
        try
        {
            var image = await _session.ExportAsync();
            // Both the bitmap and the PNG encoding are built on a pool thread at 96 DPI; only the
            // clipboard call runs on the UI thread.
            var (bitmap, png) = await Task.Run(() => { var b = image.ToBitmapSource(96); return (b, PngFile.Encode(b)); });
            bool ok = ScreenshotClipboard.Copy(bitmap, png);
            // A false result means the clipboard could not be taken, and only the status line says
            // so.
            Say(ok ? L.T("Copied to the clipboard") : L.T("The clipboard is busy: not copied"));
        }
        catch (Exception ex)
        {
            Log.Error("screenshot editor: copy", ex);
            Say(L.T("Could not copy: {error}", ("error", ex.Message)));
        }
        finally { SetBusy(false); }
        Canvas.Focus();
    }

    // Saves the current base image. Returns whether it did; `finish` says whether the
    // save is part of leaving the editor.
    internal async Task<bool> SaveCoreAsync(bool finish)
    {
        if (_session == null || _request == null || _busy) return false;
        if (Canvas.IsTextEditing) Canvas.CommitText();
        SetBusy(true);
        Say(L.T("Saving…"));
        try
        {
            // The document is taken before the export: it is only marked saved if
            // nothing was committed in the meantime.
            var doc = _session.Committed;
            var image = await _session.ExportAsync();
            // The window may have closed during the export; OnClosed nulls both fields, so nothing
            // may be touched after that.
            if (_session == null || _request == null) return false;
            bool saved = await _request.SaveAsync(image, doc, finish);
            // Closed while saving: the result is still reported, but the window state is gone.
            if (_session == null) return saved;
            if (saved)
            {
                _everSaved = true;
                // A commit made during the awaits replaces Committed. That later state stays
                // dirty, so its edits are still offered for saving.
                if (ReferenceEquals(_session.Committed, doc)) _session.MarkSaved();
                Say(finish ? "" : L.T("Saved"));
            }
            else
                Say(L.T("Could not save (the reason is in the notification)"));
            return saved;
        }
        catch (Exception ex)
        {
            Log.Error("screenshot editor: save", ex);
            Say(L.T("Could not save: {error}", ("error", ex.Message)));
            return false;
        }
        finally { SetBusy(false); }
    }

    void SetBusy(bool busy)
    {
        // _busy is cleared before the queued close is posted, so RequestCloseAsync does not find
        // the window busy and re-queue itself.
        _busy = busy;
        // A close request that arrived while busy runs now.
        if (!busy && _closeWhenIdle)
        {
            _closeWhenIdle = false;
            // Posted rather than called, so the caller's finally and the rest of SetBusy finish
            // before the close prompt appears.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal,
                new Action(() => Run(RequestCloseAsync)));
        }
        ToolbarHost.IsEnabled = !busy;
        DoneButton.IsEnabled = !busy;
        DiscardButton.IsEnabled = !busy;
        CloseButton.IsEnabled = !busy;
        Canvas.IsEnabled = !busy;
    }

    async Task DoneAsync()
    {
        if (_session == null || _request == null || _busy) return;
        if (Canvas.IsTextEditing) Canvas.CommitText();
        // Nothing to save and nothing done: closing is enough.
        if (!_request.IsNewCapture && !_everSaved && !_session.IsDirty)
        {
            // Setting the approval first lets OnClosing pass the close instead of asking again.
            CloseApproved();
            return;
        }
        if (await SaveCoreAsync(finish: true)) CloseApproved();
    }

    // Called when the app is exiting (a quit, the end of the session, or a restart).
    // Edits made after the last save must not be lost without a word: when the user
    // chose to quit, they are asked; otherwise a copy is saved. The return says
    // whether the app may go on exiting.
    internal async Task<bool> ResolveForQuitAsync(bool userInitiated, bool forRestart = false)
    {
        _resolvingQuit = true;
        try { return await ResolveForQuitCoreAsync(userInitiated, forRestart); }
        finally { _resolvingQuit = false; }
    }

    async Task<bool> ResolveForQuitCoreAsync(bool userInitiated, bool forRestart)
    {
        // Waits for a running save or copy for at most 100 * 50 ms = 5 seconds, then goes on even
        // if it is still busy.
        for (int i = 0; _busy && i < 100; i++) await Task.Delay(50);
        if (_session == null) return true;
        if (Canvas.IsTextEditing) Canvas.CommitText();
        if (!_session.IsDirty) return true;
        // Never a prompt hidden in the task bar while the exit waits on it.
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        // An exit the user did not choose never waits on a prompt. The copy is saved without
        // finishing, and the exit goes on even when that save fails.
        if (!userInitiated) { Log.Info("screenshot editor: unsaved edits at exit: saving a copy"); if (!await SaveCoreAsync(finish: false)) Log.Warn("screenshot editor: the edits could not be saved at exit"); return true; }
        Hotkeys.GrantForeground();
        Activate();
        // MessageBox starts a modal loop: must never run inside an unattended run.
        TestGuard.CheckLaunch("a message box (save edits before quit)");
        var result = Dialog.Show(this, SavePromptText(HoldsUnsavedNewCapture, onQuit: true, forRestart),
                                 MessageBoxButton.YesNoCancel, MessageBoxImage.Question,
                                 MessageBoxResult.None, L.T("Clink screenshot editor"));
        // Cancel stops the whole exit, not just this window.
        if (result == MessageBoxResult.Cancel) return false;
        // No lets the exit proceed without saving. Yes lets it proceed only if the save succeeded,
        // so a failed save keeps the app running with the edits.
        return result != MessageBoxResult.Yes || await SaveCoreAsync(finish: false);
    }

    bool _closeApproved, _busy, _everSaved, _closeWhenIdle;
    // Whether the editor holds a fresh capture that has not been saved yet; it picks
    // the wording of the save prompt.
    bool HoldsUnsavedNewCapture { get { var r = _request; return r != null && r.IsNewCapture && !_everSaved; } }

    // The save prompt's wording: a fresh capture or changes to a kept one, when
    // closing, quitting or restarting.
    internal static string SavePromptText(bool unsavedNewCapture, bool onQuit, bool onRestart = false)
        => unsavedNewCapture
            ? (onQuit
                ? (onRestart ? L.T("Save this screenshot before Clink restarts?") : L.T("Save this screenshot before Clink quits?"))
                : L.T("Save this screenshot?"))
            : (onQuit
                ? (onRestart ? L.T("Save the changes to this screenshot before Clink restarts?") : L.T("Save the changes to this screenshot before Clink quits?"))
                : L.T("Save the changes to this screenshot?"));

    internal void CloseApproved()
    {
        _closeApproved = true;
        Close();
    }

    // A close arriving while a save or export is running waits until it is done.
    internal async Task RequestCloseAsync()
    {
        if (_session == null) return;
        // The quit's own pass is running: its prompt is the whole request, so a
        // second close must not show the same prompt again over it.
        if (_resolvingQuit) { _closeWhenIdle = false; return; }
        // The close is remembered and replayed by SetBusy(false) when the running operation ends.
        if (_busy) { _closeWhenIdle = true; return; }
        if (Canvas.IsTextEditing) Canvas.CommitText();
        if (_session.IsDirty)
        {
            TestGuard.CheckLaunch("a message box (save edits)");
            var result = Dialog.Show(this, SavePromptText(HoldsUnsavedNewCapture, onQuit: false),
                                     MessageBoxButton.YesNoCancel, MessageBoxImage.Question,
                                     MessageBoxResult.None, L.T("Clink screenshot editor"));
            if (result == MessageBoxResult.Cancel) return;
            // If the save fails, the window stays open with its edits.
            if (result == MessageBoxResult.Yes && !await SaveCoreAsync(finish: true)) return;
        }
        CloseApproved();
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        if (!_closeApproved)
        {
            // Every close path enters here, synchronously; the asking is a separate
            // pass so no handler reentrantly closes the window under itself.
            e.Cancel = true;
            // While busy the close is only remembered; SetBusy(false) runs it later.
            if (_busy) _closeWhenIdle = true;
            else Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal,
                new Action(() => Run(RequestCloseAsync)));
        }
        // Called even when the close is cancelled, so the base Closing handlers still run.
        base.OnClosing(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        // Options are flushed before the session is released; a failure there is logged and must
        // not stop the teardown.
        try { _session?.FlushOptions(); } catch (Exception ex) { Log.Warn("screenshot editor: options: " + ex.Message); }
        Canvas.Detach();
        _session?.Release();
        // From here on _session and _request are null, which every async path checks after it
        // resumes.
        _session = null;
        _request = null;
        base.OnClosed(e);
        // Once the window is gone, a full collection with a compacted large object
        // heap frees the editor's large bitmaps. Deferred until the application is
        // idle, so the other handlers of this close run first.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, new Action(() =>
        {
            // CompactOnce applies to the next blocking full collection only, then resets by
            // itself.
            System.Runtime.GCSettings.LargeObjectHeapCompactionMode = System.Runtime.GCLargeObjectHeapCompactionMode.CompactOnce;
            GC.Collect();
            // The second collection reclaims what the finalizers let go.
            GC.WaitForPendingFinalizers();
            GC.Collect();
        }));
    }

    /// <summary>
    /// DragMove only works while the left button is down; the state check avoids calling it
    /// otherwise.
    /// </summary>
    void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) { if (e.ButtonState == MouseButtonState.Pressed) DragMove(); }
    void Close_Click(object sender, RoutedEventArgs e) => Run(RequestCloseAsync);
    void Discard_Click(object sender, RoutedEventArgs e) => Run(RequestCloseAsync);
    void Done_Click(object sender, RoutedEventArgs e) => Run(DoneAsync);

    void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // While busy every key is swallowed, including Esc and the shortcuts, so nothing starts a
        // second operation.
        if (_busy) { e.Handled = true; return; }
        // With Alt held, WPF reports the key as Key.System and puts the real key in SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        var mods = Keyboard.Modifiers;
        bool ctrl = mods.HasFlag(ModifierKeys.Control);
        var focus = Keyboard.FocusedElement;
        bool inText = Canvas.IsTextEditing || focus is System.Windows.Controls.Primitives.TextBoxBase ||
                      focus is System.Windows.Controls.Slider || focus is System.Windows.Controls.ComboBox;

        // Save and Done are checked before the text check, so they work even while typing.
        if (ctrl && key == Key.S)
        {
            Run(() => SaveCoreAsync(finish: false));
            e.Handled = true;
            return;
        }
        if (ctrl && key == Key.Enter)
        {
            Run(DoneAsync);
            e.Handled = true;
            return;
        }
        // Esc closes an open toolbar popup before the close logic below can see the key.
        if (key == Key.Escape && Toolbar.AdjustPopup.IsOpen)
        {
            Toolbar.AdjustPopup.IsOpen = false;
            e.Handled = true;
            return;
        }
        // While typing or in any control, keys belong to that control.
        if (inText) return;

        if (ctrl && key == Key.C)
        {
            Run(CopyAsync);
            e.Handled = true;
            return;
        }
        // Hold Space to drag the view: not with Alt held or while a button has focus.
        if (key == Key.Space && !e.IsRepeat && !mods.HasFlag(ModifierKeys.Alt) &&
            focus is not System.Windows.Controls.Primitives.ButtonBase)
        {
            Canvas.SpaceDown = true;
            e.Handled = true;
            return;
        }
        if (_session == null) return;
        // The canvas's own keys come next.
        if (Canvas.HandleKey(key, mods))
        {
            e.Handled = true;
            return;
        }
        // Esc closes, asking about unsaved edits; ctrl+Enter is Done, which saves.
        if (key == Key.Escape && !ctrl)
        {
            Run(RequestCloseAsync);
            e.Handled = true;
        }
    }

    void Window_PreviewKeyUp(object sender, KeyEventArgs e)
    {
        // Uses the same Key.System unwrapping as key-down, so Space released with Alt still ends
        // the drag.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        if (key == Key.Space)
            Canvas.SpaceDown = false;
    }
}
