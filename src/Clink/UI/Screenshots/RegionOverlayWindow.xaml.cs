/*
 * Shows one monitor's frozen image in a full-window overlay and drives a selection shared by all
 * overlays from mouse and keyboard input. Pointer positions are turned from DIPs into
 * virtual-desktop pixels using the monitor origin and DPI scale before they reach the selection.
 * Every change to the selection redraws the dim mask with its cut-out, the size badge, the
 * crosshair and the loupe. After picking, BeginEditing lays an editor canvas and toolbar over the
 * same image. Crop changes then flow into the shared OverlayEditState, and done, cancel and
 * failures leave through the callbacks given to BeginEditing; closing unsubscribes and releases
 * the session.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Clink.Screenshots;
using Clink.Screenshots.Editing;
using Clink.Screenshots.Geometry;
using Clink.Screenshots.Imaging;
using Clink.Screenshots.Sources;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.UI.WindowsAndMessaging;

namespace Clink.UI.Screenshots;

/// <summary>
/// The overlay over one monitor: its frozen picture, dimmed outside the area being picked, with a
/// crosshair, the size of the area and an optional loupe. Every monitor has one; they share the
/// <see cref="RegionSelection"/>, which works in virtual-desktop pixels. With "edit before sharing"
/// the window of the picked monitor turns into a small editor over the crop.
/// </summary>
public partial class RegionOverlayWindow : Window
{
    /// <summary>
    /// Each picture pixel fills this many DIPs in the loupe, so a loupe 160 DIPs wide shows 20
    /// pixels across.
    /// </summary>
    private const double LoupeZoom = 8;

    private readonly FrozenMonitor _monitor;
    private readonly RegionSelection _selection;
    private readonly bool _loupe;
    private readonly Action _forceClose;
    /// <summary>
    /// The monitor rectangle in virtual-desktop pixels; every conversion subtracts its X and Y to
    /// get monitor-local positions.
    /// </summary>
    private readonly RectI _bounds;
    /// <summary>
    /// Built once and used both as the frozen backdrop and as the loupe's source, so the loupe
    /// samples exactly the pixels on show.
    /// </summary>
    private readonly BitmapSource _picture;

    /// <summary>
    /// These edit fields stay null until BeginEditing runs, and handlers check them to tell picking
    /// from editing.
    /// </summary>
    private EditorSession? _session;
    private EditorCanvas? _canvas;
    private EditorToolbar? _toolbar;
    private OverlayEditState? _state;
    private Action<DocumentState>? _onDone;
    private Action? _cancel;
    private Action? _noteInput;
    private Action<Exception>? _fail;
    private OverlayEditSetup? _setup;

    internal RegionOverlayWindow(FrozenMonitor monitor, int index, RegionSelection selection, bool loupe, bool wantsKeyboard, Action forceClose)
    {
        InitializeComponent();
        _monitor = monitor;
        _selection = selection;
        _loupe = loupe;
        _forceClose = forceClose;
        _bounds = monitor.Bounds;
        WantsKeyboard = wantsKeyboard;
        Tag = index;
        _picture = monitor.Image.ToBitmapSource();
        Frozen.Source = _picture;
        // Nearest-neighbour keeps screen pixels sharp when WPF scales the image for DPI.
        RenderOptions.SetBitmapScalingMode(Frozen, BitmapScalingMode.NearestNeighbor);

        // A first guess in DIPs; SourceInitialized puts the window on the monitor's physical pixels.
        Left = _bounds.X;
        Top = _bounds.Y;
        Width = _bounds.Width;
        Height = _bounds.Height;
        // SetWindowPos needs the window handle, which exists only from SourceInitialized on.
        SourceInitialized += (_, _) => PlaceOnMonitor();
        // Redraw returns early until the window is loaded and needs ActualWidth and ActualHeight.
        Loaded += (_, _) => Redraw();
        // Any window's input raises Changed, so every monitor's overlay redraws together;
        // OnClosedCore removes this handler.
        _selection.Changed += OnSelectionChanged;
        Closed += (_, _) => OnClosedCore();
    }

    /// <summary>The window that takes the keyboard: the one under the cursor.</summary>
    internal bool WantsKeyboard { get; }

    /// <summary>Called on a click while another monitor's window edits: hands the keyboard back there.</summary>
    internal Action? InertClick { get; set; }

    /// <summary>Called when an insertion ends whose close was deferred meanwhile.</summary>
    internal Action? InsertEnded { get; set; }

    /// <summary>
    /// Only the horizontal DPI scale is read and is used for both axes; at 144 DPI it is 1.5.
    /// </summary>
    private double Scale => VisualTreeHelper.GetDpi(this).DpiScaleX;

    private void PlaceOnMonitor()
    {
        try
        {
            // SetWindowPos takes physical pixels, so the window covers the monitor exactly
            // whatever its DPI. The flags leave activation and z-order untouched.
            var hwnd = new WindowInteropHelper(this).Handle;
            PInvoke.SetWindowPos(new HWND(hwnd), HWND.Null, _bounds.X, _bounds.Y, _bounds.Width, _bounds.Height,
                SET_WINDOW_POS_FLAGS.SWP_NOACTIVATE | SET_WINDOW_POS_FLAGS.SWP_NOZORDER);
        }
        catch (Exception ex) { Log.Warn("screenshot: overlay placement: " + ex.Message); }
    }

    /// <summary>Activates the window and gives it the keyboard.</summary>
    internal void TakeKeyboard()
    {
        // Steps run in order: grant foreground, activate, then focus the editor canvas while
        // editing, else the window itself.
        Clink.Services.Hotkeys.GrantForeground();
        Activate();
        Focus();
        Keyboard.Focus(_canvas is not null ? _canvas : this);
    }

    // ---------------- picking ----------------

    private (int X, int Y) ToPx(Point dip)
    {
        var s = Scale;
        return (SelectionMath.DipToPx(dip.X, _bounds.X, s), SelectionMath.DipToPx(dip.Y, _bounds.Y, s));
    }

    private void OnSelectionChanged()
    {
        // While this window edits, selection changes must not overwrite the editor view with the
        // picking visuals.
        if (_state?.IsEditing == true) return;
        Redraw();
    }

    private void Redraw()
    {
        if (!IsLoaded) return;
        var scale = Scale;
        double w = ActualWidth, h = ActualHeight;
        // Once finished, the confirmed Result is drawn; while picking, the live Selection is.
        var band = _selection.Finished ? _selection.Result : _selection.Selection;
        // Only the part of the area on this monitor is cut out; if none falls here, the whole
        // monitor stays dimmed and no badge shows.
        var local = band.Intersect(_bounds);
        var whole = new RectangleGeometry(new Rect(0, 0, w, h));
        if (local.IsEmpty)
        {
            Dim.Data = whole;
            Band.Visibility = Visibility.Collapsed;
            SizeBadge.Visibility = Visibility.Collapsed;
        }
        else
        {
            var r = SelectionMath.ToDip(local, _bounds, scale);
            var hole = new Rect(r.X, r.Y, r.Width, r.Height);
            // Excluding the hole from the full rectangle leaves the dim layer everywhere except
            // over the picked area.
            Dim.Data = new CombinedGeometry(GeometryCombineMode.Exclude, whole, new RectangleGeometry(hole));
            Band.Visibility = Visibility.Visible;
            System.Windows.Controls.Canvas.SetLeft(Band, hole.X);
            System.Windows.Controls.Canvas.SetTop(Band, hole.Y);
            Band.Width = hole.Width;
            Band.Height = hole.Height;
            // The size is that of the whole area, even where it spans monitors.
            SizeText.Text = SelectionMath.SizeLabel(band);
            SizeBadge.Visibility = Visibility.Visible;
            // The badge may have been collapsed until now, so it is measured here to get a
            // DesiredSize for placement.
            SizeBadge.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            var (lx, ly) = SelectionMath.PlaceLabel(r, SizeBadge.DesiredSize.Width, SizeBadge.DesiredSize.Height, w, h);
            System.Windows.Controls.Canvas.SetLeft(SizeBadge, lx);
            System.Windows.Controls.Canvas.SetTop(SizeBadge, ly);
        }

        // The crosshair and loupe show only on the monitor holding the cursor and only while
        // picking.
        var onThis = _bounds.Contains(_selection.CursorX, _selection.CursorY) && !_selection.Finished;
        // Adding half a pixel centres the line on the cursor's pixel: cursor X 1000 on a monitor
        // at X 0 with scale 2 gives 500 + 0.25 = 500.25 DIPs, the middle of the pixel from 500 to
        // 500.5.
        var cx = (_selection.CursorX - _bounds.X) / scale + 0.5 / scale;
        var cy = (_selection.CursorY - _bounds.Y) / scale + 0.5 / scale;
        CrossH.Visibility = CrossV.Visibility = onThis ? Visibility.Visible : Visibility.Collapsed;
        CrossH.X1 = 0; CrossH.X2 = w; CrossH.Y1 = CrossH.Y2 = cy;
        CrossV.Y1 = 0; CrossV.Y2 = h; CrossV.X1 = CrossV.X2 = cx;
        UpdateLoupe(onThis, cx, cy);
    }

    private void UpdateLoupe(bool show, double cx, double cy)
    {
        if (!_loupe || !show)
        {
            Loupe.Visibility = Visibility.Collapsed;
            return;
        }
        // The pixels around the cursor, enlarged without smoothing so each one can be told apart.
        var span = Loupe.Width / LoupeZoom;
        int px = _selection.CursorX - _bounds.X, py = _selection.CursorY - _bounds.Y;
        var brush = new ImageBrush(_picture)
        {
            ViewboxUnits = BrushMappingMode.Absolute,
            Viewbox = new Rect(px - span / 2, py - span / 2, span, span),
            Stretch = Stretch.Fill,
        };
        // Without nearest-neighbour the enlarged pixels would blur into each other.
        RenderOptions.SetBitmapScalingMode(brush, BitmapScalingMode.NearestNeighbor);
        LoupeView.Fill = brush;
        var (x, y) = SelectionMath.PlaceLoupe(cx, cy, Loupe.Width, Loupe.Height, ActualWidth, ActualHeight);
        System.Windows.Controls.Canvas.SetLeft(Loupe, x);
        System.Windows.Controls.Canvas.SetTop(Loupe, y);
        Loupe.Visibility = Visibility.Visible;
    }

    private void Window_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // While editing, mouse input belongs to the editor canvas.
        if (_state?.IsEditing == true && _canvas is not null) return;
        if (_selection.Finished)
        {
            // The area is picked but this monitor is not the one editing, so the click hands the
            // keyboard back to the editing window.
            InertClick?.Invoke();
            return;
        }
        var (x, y) = ToPx(e.GetPosition(this));
        if (e.ChangedButton == MouseButton.Left)
        {
            // Capture keeps the mouse-up coming to this window even if the button is released off
            // it.
            CaptureMouse();
            _selection.BeginDrag(x, y);
        }
        else if (e.ChangedButton == MouseButton.Right)
        {
            _selection.RightClick();
        }
        e.Handled = true;
    }

    private void Window_MouseMove(object sender, MouseEventArgs e)
    {
        if (_selection.Finished) return;
        var (x, y) = ToPx(e.GetPosition(this));
        _selection.MoveCursor(x, y, Keyboard.Modifiers.HasFlag(ModifierKeys.Shift));
    }

    private void Window_MouseUp(object sender, MouseButtonEventArgs e)
    {
        // Only a left-button release that ends an active drag finishes the area.
        if (e.ChangedButton != MouseButton.Left || _selection.Finished || !_selection.Dragging) return;
        ReleaseMouseCapture();
        var (x, y) = ToPx(e.GetPosition(this));
        _selection.EndDrag(x, y, Keyboard.Modifiers.HasFlag(ModifierKeys.Shift));
        e.Handled = true;
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // With Alt held WPF reports Key.System and puts the real key in SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        if (_state?.IsEditing == true && _canvas is not null && _session is not null)
        {
            EditKey(e, key);
            return;
        }
        if (_selection.Finished) return;
        // Shift moves the cursor ten pixels per arrow press instead of one.
        var step = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? 10 : 1;
        switch (key)
        {
            case Key.Escape: _selection.Cancel(); break;
            case Key.Enter: _selection.Confirm(); break;
            case Key.Left: _selection.MoveCursor(_selection.CursorX - step, _selection.CursorY); break;
            case Key.Right: _selection.MoveCursor(_selection.CursorX + step, _selection.CursorY); break;
            case Key.Up: _selection.MoveCursor(_selection.CursorX, _selection.CursorY - step); break;
            case Key.Down: _selection.MoveCursor(_selection.CursorX, _selection.CursorY + step); break;
            // Space starts a drag at the cursor or ends the running one, giving keyboard-only
            // picking.
            case Key.Space:
                if (_selection.Dragging) _selection.EndDrag(_selection.CursorX, _selection.CursorY);
                else _selection.BeginDrag(_selection.CursorX, _selection.CursorY);
                break;
            // Unlisted keys stay unhandled so they keep routing.
            default: return;
        }
        e.Handled = true;
    }

    // ---------------- editing on the screen ----------------

    /// <summary>
    /// Turns this window into the editor of the crop: the frozen monitor picture is the document,
    /// the crop its crop, and a compact toolbar sits beside it. Done hands the document to
    /// <paramref name="onDone"/>; a failure goes to <paramref name="fail"/>.
    /// </summary>
    internal void BeginEditing(OverlayEditState state, OverlayEditSetup setup, Action<DocumentState> onDone, Action cancel,
        Action noteInput, Action<Exception> fail)
    {
        _state = state;
        _setup = setup;
        _onDone = onDone;
        _cancel = cancel;
        _noteInput = noteInput;
        _fail = fail;
        Marks.Visibility = Visibility.Collapsed;
        Cursor = Cursors.Arrow;

        // The whole monitor picture becomes the document and the picked area its crop.
        var doc = DocumentState.Create(_monitor.Image).WithCrop(state.Crop);
        var session = new EditorSession(doc, setup.Options, setup.PersistOptions);
        _session = session;
        var canvas = new EditorCanvas { Width = ActualWidth, Height = ActualHeight };
        _canvas = canvas;
        EditHost.Children.Add(canvas);
        canvas.Attach(session);
        // The frozen screen stays where it is: one picture pixel on one screen pixel, from the corner.
        canvas.SetView(1, new Point(0, 0));

        var toolbar = new EditorToolbar { Compact = true };
        _toolbar = toolbar;
        toolbar.Attach(session);
        EditHost.Children.Add(toolbar);
        EditHost.Visibility = Visibility.Visible;

        // Done and cancel can each come from the toolbar, the session and the keyboard, all ending
        // in the same callbacks.
        toolbar.DoneRequested += Done;
        toolbar.CancelRequested += () => _cancel?.Invoke();
        toolbar.FocusCanvasRequested += () => canvas.Focus();
        toolbar.InsertRequested += Insert;
        canvas.InsertImageRequested += Insert;
        // Guard sends async failures to the fail callback.
        canvas.PasteRequested += () => Guard(async () => await session.PasteImageAsync(canvas.ViewCentreDoc));
        session.CommitRequested += Done;
        session.CancelRequested += () => _cancel?.Invoke();
        session.StateChanged += OnEditChanged;
        toolbar.SizeChanged += (_, _) => PlaceToolbar();
        PlaceToolbar();
        // _canvas is set by now, so the keyboard goes to the canvas.
        TakeKeyboard();
    }

    private void OnEditChanged()
    {
        if (_session is null || _state is null) return;
        _noteInput?.Invoke();
        var crop = _session.State.Crop;
        // An empty crop is ignored; only a new non-empty crop is pushed into the shared state, and
        // the toolbar then follows it.
        if (!crop.IsEmpty && crop != _state.Crop)
        {
            _state.SetCrop(crop);
            PlaceToolbar();
        }
    }

    private void PlaceToolbar()
    {
        if (_toolbar is null || _state is null) return;
        var scale = Scale;
        _toolbar.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        // DesiredSize is in DIPs; multiplying by scale and rounding up gives physical pixels, e.g.
        // 301.2 × 1.25 = 376.5 → 377. The returned position is divided by scale to place it in
        // DIPs.
        var size = ((int)Math.Ceiling(_toolbar.DesiredSize.Width * scale), (int)Math.Ceiling(_toolbar.DesiredSize.Height * scale));
        var (x, y) = _state.ToolbarPosition(size);
        System.Windows.Controls.Canvas.SetLeft(_toolbar, x / scale);
        System.Windows.Controls.Canvas.SetTop(_toolbar, y / scale);
    }

    private void EditKey(KeyEventArgs e, Key key)
    {
        var focus = Keyboard.FocusedElement;
        // Typing covers the canvas's own text editing and any focused text box, so keys there are
        // not treated as shortcuts.
        var typing = _canvas!.IsTextEditing || focus is System.Windows.Controls.Primitives.TextBoxBase;
        var button = focus as System.Windows.Controls.Primitives.ButtonBase;
        var kind = OverlayEditKeys.Classify(key, typing, button is not null, button is System.Windows.Controls.Button { IsDefault: true });
        var action = OverlayEditKeys.Decide(key, Keyboard.Modifiers, _canvas.HasGesture, _session!.SelectedId is not null,
            _session.Tool == EditorTool.Select, kind, e.IsRepeat);
        _noteInput?.Invoke();
        switch (action)
        {
            case OverlayKeyAction.Commit: Done(); break;
            case OverlayKeyAction.Cancel: _cancel?.Invoke(); break;
            // A key the canvas does not handle stays unhandled.
            case OverlayKeyAction.Canvas: if (!_canvas.HandleKey(key, Keyboard.Modifiers)) return; break;
            case OverlayKeyAction.Swallow: break;
            default: return;
        }
        e.Handled = true;
    }

    private void Done()
    {
        if (_session is null || _onDone is null) return;
        try
        {
            // Text still being typed is committed first so that it is part of Committed.
            if (_canvas!.IsTextEditing) _canvas.CommitText();
            // Options are flushed before the document leaves.
            _session.FlushOptions();
            _onDone(_session.Committed);
        }
        catch (Exception ex) { _fail?.Invoke(ex); }
    }

    private void Insert()
    {
        // Inserting blocks a second picker while one is open.
        if (_session is null || _state is null || _canvas is null || _state.Inserting) return;
        var session = _session;
        // The session and canvas are held in locals so the async insert keeps using them after the
        // fields change.
        var canvas = _canvas;
        _state.BeginInsert();
        try
        {
            bool hasImage = false;
            // Clipboard access can throw; the picker then offers no paste.
            try { hasImage = Clipboard.ContainsImage() || Clipboard.ContainsData("PNG"); } catch { }
            var picker = new InsertImagePicker(new InsertPickerModel(_setup?.Recent, null, null), hasImage) { Owner = this, Topmost = true };
            Clink.Services.TestGuard.CheckLaunch("the insert-image picker");
            if (picker.ShowDialog() == true)
            {
                var centre = canvas.ViewCentreDoc;
                // The centre is read before the async work starts.
                if (picker.PasteChosen) Guard(async () => await session.PasteImageAsync(centre));
                else if (picker.PickedPath is string path) Guard(async () => await session.InsertImageFileAsync(path, centre));
            }
        }
        catch (Exception ex) { Log.Error("screenshot: overlay insert image", ex); }
        finally
        {
            // A close asked for while the picker was up runs now.
            if (_state.EndInsert()) InsertEnded?.Invoke();
            else TakeKeyboard();
        }
    }

    /// <summary>
    /// As an async void method it must catch its own errors; each one goes to the fail callback.
    /// </summary>
    private async void Guard(Func<Task> work)
    {
        try { await work(); }
        catch (Exception ex) { _fail?.Invoke(ex); }
    }

    private void OnClosedCore()
    {
        // Unsubscribing first stops closed windows from redrawing on later selection changes.
        _selection.Changed -= OnSelectionChanged;
        // A failing flush is only logged so that detach and release still run.
        try { _session?.FlushOptions(); } catch (Exception ex) { Log.Warn("screenshot: overlay options: " + ex.Message); }
        _canvas?.Detach();
        _session?.Release();
        _session = null;
    }
}
