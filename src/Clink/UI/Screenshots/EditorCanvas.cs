using System.Collections.Immutable;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Clink.Screenshots.Editing;
using Clink.Screenshots.Geometry;
using Clink.Screenshots.Imaging;

namespace Clink.UI.Screenshots;

/// <summary>
/// The editor's drawing surface: shows the composed picture of the session's state with its vector
/// objects, the crop and the selection; turns mouse drags into previews that are committed as one
/// undo step when the drag ends; zooms and pans; and handles the editor's keys.
/// </summary>
/// <remarks>
/// <see cref="Zoom"/> is in physical pixels per picture pixel, so 100% shows every pixel of the
/// picture on one pixel of the screen whatever the DPI scale; view points are in DIPs.
/// </remarks>
internal sealed class EditorCanvas : System.Windows.Controls.Canvas
{
    public const double MinZoom = 0.02, MaxZoom = 32;
    /// <summary>The room Fit leaves on each side, in physical pixels.</summary>
    private const double FitMargin = 16;

    private enum GestureKind { None, Crop, MoveCrop, RasterRect, HighlightStroke, Pen, FreehandArrow, Line, Rectangle, Move, Resize, Pan }

    private EditorSession? _session;
    private double _zoom = 1;
    /// <summary>Where the picture's origin is in the view, in DIPs.</summary>
    private Vector _offset;
    private bool _placed;

    /// <summary>The picture shown: a copy of the last composite (or of the base when there is nothing to compose).</summary>
    private BgraImage? _shown;
    private WriteableBitmap? _bitmap;

    private GestureKind _gesture;
    private Point _startDoc;
    private Point _lastView;
    private EditorTool _gestureTool;
    private List<Point>? _points;
    private RectI _cropAtStart;
    private EditorObject? _target;
    private Handle _handle;

    private TextBox? _textBox;
    private Point _textOrigin;
    private int? _textEdited;

    public EditorCanvas()
    {
        Focusable = true;
        FocusVisualStyle = null;
        ClipToBounds = true;
        Background = Brushes.Transparent;
    }

    /// <summary>The zoom or the scroll position changed.</summary>
    public event Action? ViewChanged;

    /// <summary>The user asked to insert a picture (the toolbar's dialog).</summary>
    public event Action? InsertImageRequested;

    /// <summary>The user pasted (Ctrl+V).</summary>
    public event Action? PasteRequested;

    /// <summary>Physical pixels per picture pixel.</summary>
    public double Zoom => _zoom;

    /// <summary>DIPs per picture pixel.</summary>
    public double ScaleDip => _zoom / Dpi;

    /// <summary>Held Space: a drag pans the view.</summary>
    public bool SpaceDown { get; set; }

    public bool HasGesture => _gesture != GestureKind.None;

    public bool IsTextEditing => _textBox is not null;

    /// <summary>True from attaching a document with effects until its first composite arrives.</summary>
    public bool FirstCompositePending { get; private set; }

    /// <summary>How many composites were shown.</summary>
    public int ComposedCount { get; private set; }

    private double Dpi => VisualTreeHelper.GetDpi(this).DpiScaleX;

    // ---------------- the session ----------------

    public void Attach(EditorSession session)
    {
        Detach();
        _session = session;
        session.StateChanged += OnStateChanged;
        session.Queue.Completed += OnComposed;
        var state = session.State;
        if (NeedsCompose(state))
        {
            // A document with effects shows nothing until its composite: never the raw original.
            FirstCompositePending = true;
            _shown = null;
            session.Queue.Request(state, force: true);
        }
        else
        {
            Show(state.Base.Clone(), state.Base.Bounds, plain: true);
        }
        _placed = false;
        if (ActualWidth > 0) ZoomToFit();
        InvalidateVisual();
    }

    public void Detach()
    {
        if (_session is null) return;
        if (_textBox is not null) CommitText();
        _session.StateChanged -= OnStateChanged;
        _session.Queue.Completed -= OnComposed;
        _session = null;
        _gesture = GestureKind.None;
    }

    private static bool NeedsCompose(DocumentState state) => !state.Raster.IsEmpty || !state.Adjust.IsIdentity;

    private void OnStateChanged()
    {
        if (_session is not { } s) return;
        var state = s.State;
        // Nothing to compose: the base itself is the picture, shown at once; the queue still gets
        // the state so a composite in flight for an earlier state is not shown over it.
        if (!NeedsCompose(state) && !FirstCompositePending && !(_plain && ReferenceEquals(_shownBase, state.Base)))
            Show(state.Base.Clone(), state.Base.Bounds, plain: true);
        s.Queue.Request(state, interactive: HasGesture);
        InvalidateVisual();
    }

    /// <summary>The base the plain picture shown was copied from.</summary>
    private BgraImage? _shownBase;
    /// <summary>Is what is shown the plain base (no composite)?</summary>
    private bool _plain;

    private void OnComposed(ComposeResult result)
    {
        if (_session is null) return;
        FirstCompositePending = false;
        ComposedCount++;
        var full = _shown is null || _shown.Width != result.Image.Width || _shown.Height != result.Image.Height || _plain;
        if (full) Show(result.Image.Clone(), result.Image.Bounds, plain: false);
        else
        {
            var dirty = result.Dirty.Intersect(result.Image.Bounds);
            if (!dirty.IsEmpty)
            {
                _shown!.Blit(result.Image, dirty, dirty.X, dirty.Y);
                WriteBitmap(dirty);
            }
        }
        // A composite of a state without effects is the base itself.
        _plain = !NeedsCompose(_session.State);
        _shownBase = _session.State.Base;
        InvalidateVisual();
    }

    private void Show(BgraImage image, RectI area, bool plain)
    {
        _shown = image;
        _shownBase = _session?.State.Base;
        _plain = plain;
        if (_bitmap is null || _bitmap.PixelWidth != image.Width || _bitmap.PixelHeight != image.Height)
            _bitmap = image.Width > 0 && image.Height > 0 ? new WriteableBitmap(image.Width, image.Height, 96, 96, PixelFormats.Bgra32, null) : null;
        WriteBitmap(area);
    }

    private void WriteBitmap(RectI area)
    {
        if (_bitmap is null || _shown is null || area.IsEmpty) return;
        _bitmap.WritePixels(new Int32Rect(area.X, area.Y, area.Width, area.Height), _shown.Pixels,
            _shown.Stride, area.X, area.Y);
    }

    /// <summary>The pixel shown at a picture point (transparent before anything is shown); null off the picture.</summary>
    public (byte B, byte G, byte R, byte A)? ShownPixel(int x, int y)
    {
        var state = _session?.State;
        if (state is null || x < 0 || y < 0 || x >= state.Base.Width || y >= state.Base.Height) return null;
        if (_shown is null || x >= _shown.Width || y >= _shown.Height) return (0, 0, 0, 0);
        return _shown.GetPixel(x, y);
    }

    // ---------------- the view ----------------

    public Point DocToView(Point p) => new(_offset.X + p.X * ScaleDip, _offset.Y + p.Y * ScaleDip);

    public Point ViewToDoc(Point p) => new((p.X - _offset.X) / ScaleDip, (p.Y - _offset.Y) / ScaleDip);

    /// <summary>The picture point at the middle of the view.</summary>
    public Point ViewCentreDoc => ViewToDoc(new Point(ActualWidth / 2, ActualHeight / 2));

    /// <summary>The whole crop in view, at most at 100%.</summary>
    public void ZoomToFit()
    {
        if (_session is null) return;
        var crop = _session.State.Crop.IsEmpty ? _session.State.Base.Bounds : _session.State.Crop;
        var dpi = Dpi;
        double w = ActualWidth * dpi - 2 * FitMargin, h = ActualHeight * dpi - 2 * FitMargin;
        var zoom = crop.Width > 0 && crop.Height > 0 && w > 0 && h > 0 ? Math.Min(1, Math.Min(w / crop.Width, h / crop.Height)) : 1;
        _zoom = Math.Clamp(zoom, MinZoom, MaxZoom);
        var scale = ScaleDip;
        _offset = new Vector((ActualWidth - crop.Width * scale) / 2 - crop.X * scale, (ActualHeight - crop.Height * scale) / 2 - crop.Y * scale);
        _placed = true;
        Changed();
    }

    /// <summary>100%: one physical pixel per picture pixel, about the middle of the view.</summary>
    public void ZoomActual() => ZoomTo(1, new Point(ActualWidth / 2, ActualHeight / 2));

    public void ZoomBy(double factor, Point anchor) => ZoomTo(_zoom * factor, anchor);

    /// <summary>Zooms keeping the picture point under <paramref name="anchor"/> (a view point) where it is.</summary>
    public void ZoomTo(double zoom, Point anchor)
    {
        var at = ViewToDoc(anchor);
        _zoom = Math.Clamp(double.IsFinite(zoom) ? zoom : 1, MinZoom, MaxZoom);
        _offset = new Vector(anchor.X - at.X * ScaleDip, anchor.Y - at.Y * ScaleDip);
        _placed = true;
        Changed();
    }

    /// <summary>Sets the zoom and where the picture's origin is in the view (the overlay keeps the frozen screen in place).</summary>
    internal void SetView(double zoom, Point origin)
    {
        _zoom = Math.Clamp(zoom, MinZoom, MaxZoom);
        _offset = (Vector)origin;
        _placed = true;
        Changed();
    }

    public void PanBy(double dx, double dy)
    {
        _offset += new Vector(dx, dy);
        Changed();
    }

    private void Changed()
    {
        InvalidateVisual();
        if (_textBox is not null) PlaceTextBox();
        ViewChanged?.Invoke();
    }

    protected override void OnRenderSizeChanged(SizeChangedInfo info)
    {
        base.OnRenderSizeChanged(info);
        if (!_placed) ZoomToFit();
    }

    // ---------------- drawing ----------------

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        if (_session is not { } s) return;
        var state = s.State;
        var scale = ScaleDip;
        dc.PushTransform(new TranslateTransform(_offset.X, _offset.Y));
        dc.PushTransform(new ScaleTransform(scale, scale));
        if (_bitmap is not null) dc.DrawImage(_bitmap, new Rect(0, 0, state.Base.Width, state.Base.Height));
        foreach (var o in state.Vector)
            if (o.Id != _textEdited) VectorRenderer.Draw(dc, o);
        // Outside the crop the picture is dimmed.
        var crop = state.Crop;
        if (crop != state.Base.Bounds)
        {
            var dim = new SolidColorBrush(Color.FromArgb(150, 0, 0, 0));
            var outside = new CombinedGeometry(GeometryCombineMode.Exclude,
                new RectangleGeometry(new Rect(0, 0, state.Base.Width, state.Base.Height)),
                new RectangleGeometry(new Rect(crop.X, crop.Y, crop.Width, crop.Height)));
            dc.DrawGeometry(dim, new Pen(Brushes.White, 1 / scale), outside);
        }
        if (s.Selected is { } sel)
        {
            var box = HitTest.Bounds(sel, VectorRenderer.TextBounds);
            if (!box.IsEmpty)
            {
                var pen = new Pen(new SolidColorBrush(Color.FromRgb(0x1E, 0x88, 0xE5)), 1 / scale) { DashStyle = DashStyles.Dash };
                dc.DrawRectangle(null, pen, box);
                var r = 4 / scale;
                foreach (var (_, at) in HitTest.HandlesOf(sel))
                    dc.DrawRectangle(Brushes.White, new Pen(Brushes.Black, 1 / scale), new Rect(at.X - r, at.Y - r, 2 * r, 2 * r));
            }
        }
        dc.Pop();
        dc.Pop();
    }

    // ---------------- gestures ----------------

    /// <summary>Starts a crop drag at a picture point: inside an existing crop it moves the crop,
    /// anywhere else (or on an uncropped picture) it draws a new one.</summary>
    public void BeginCrop(Point doc)
    {
        if (_session is not { } s) return;
        _startDoc = doc;
        _cropAtStart = s.Committed.Crop;
        var uncropped = _cropAtStart == s.Committed.Base.Bounds;
        _gesture = !uncropped && _cropAtStart.Contains((int)Math.Floor(doc.X), (int)Math.Floor(doc.Y)) ? GestureKind.MoveCrop : GestureKind.Crop;
    }

    /// <summary>Starts drawing a blur, pixelate, highlight, spotlight, magnify or erase rectangle.</summary>
    public void BeginRasterRect(EditorTool tool, Point doc)
    {
        if (_session is null) return;
        _gesture = GestureKind.RasterRect;
        _gestureTool = tool;
        _startDoc = doc;
    }

    /// <summary>Starts a freehand highlight stroke.</summary>
    public void BeginHighlightStroke(Point doc)
    {
        if (_session is null) return;
        _gesture = GestureKind.HighlightStroke;
        _points = [doc];
    }

    /// <summary>Starts dragging the view; a drag in flight is dropped.</summary>
    public void BeginPan(Point view)
    {
        if (HasGesture) _session?.CancelPreview();
        _gesture = GestureKind.Pan;
        _lastView = view;
    }

    private void BeginShape(GestureKind kind, Point doc)
    {
        _gesture = kind;
        _startDoc = doc;
        _points = [doc];
    }

    /// <summary>Continues the gesture to a view point.</summary>
    public void DragTo(Point view, ModifierKeys mods = ModifierKeys.None)
    {
        if (_session is not { } s || _gesture == GestureKind.None) return;
        var doc = ViewToDoc(view);
        var shift = mods.HasFlag(ModifierKeys.Shift);
        var committed = s.Committed;
        switch (_gesture)
        {
            case GestureKind.Pan:
                PanBy(view.X - _lastView.X, view.Y - _lastView.Y);
                _lastView = view;
                return;
            case GestureKind.Crop:
                var crop = RectFrom(_startDoc, doc, shift).Intersect(committed.Base.Bounds);
                s.SetPreview(committed.WithCrop(crop));
                return;
            case GestureKind.MoveCrop:
                int dx = (int)Math.Round(doc.X - _startDoc.X), dy = (int)Math.Round(doc.Y - _startDoc.Y);
                var b = committed.Base.Bounds;
                dx = Math.Clamp(dx, b.X - _cropAtStart.X, b.Right - _cropAtStart.Right);
                dy = Math.Clamp(dy, b.Y - _cropAtStart.Y, b.Bottom - _cropAtStart.Bottom);
                s.SetPreview(committed.WithCrop(_cropAtStart.Offset(dx, dy)));
                return;
            case GestureKind.RasterRect:
                var r = RectFrom(_startDoc, doc, shift).Intersect(committed.Base.Bounds);
                if (r.IsEmpty || s.NewRasterObject(_gestureTool, r) is not { } obj) { s.CancelPreview(); return; }
                s.SetPreview(committed.Add(obj, out _target));
                return;
            case GestureKind.HighlightStroke:
                _points!.Add(doc);
                s.SetPreview(committed.Add(new HighlightStroke(0, [.. _points], s.Options.HighlightWidth, s.Options.HighlightColorValue), out _target));
                return;
            case GestureKind.Pen:
            case GestureKind.FreehandArrow:
                _points!.Add(doc);
                EditorObject stroke = _gesture == GestureKind.Pen
                    ? new PenStroke(0, [.. _points], s.Options.ColorValue, s.Options.Width)
                    : new FreehandArrow(0, [.. _points], s.Options.ColorValue, s.Options.Width);
                s.SetPreview(committed.Add(stroke, out _target));
                return;
            case GestureKind.Line:
                var end = shift ? Snap45(_startDoc, doc) : doc;
                s.SetPreview(committed.Add(new LineShape(0, _startDoc, end, s.Options.ColorValue, s.Options.Width, _gestureTool != EditorTool.Line), out _target));
                return;
            case GestureKind.Rectangle:
                var rect = new Rect(_startDoc, shift ? SquareCorner(_startDoc, doc) : doc);
                s.SetPreview(committed.Add(new RectOutline(0, rect, s.Options.ColorValue, s.Options.Width), out _target));
                return;
            case GestureKind.Move when _target is not null:
                s.SetPreview(committed.Replace(ObjectOps.Translate(_target, doc.X - _startDoc.X, doc.Y - _startDoc.Y)));
                return;
            case GestureKind.Resize when _target is not null:
                s.SetPreview(committed.Replace(ObjectOps.Resize(_target, _handle, doc, shift)));
                return;
        }
    }

    /// <summary>Ends the gesture: its preview becomes one undo step (a click without a drag adds nothing).</summary>
    public void EndGesture(Point view)
    {
        if (_session is not { } s || _gesture == GestureKind.None) { _gesture = GestureKind.None; return; }
        var kind = _gesture;
        _gesture = GestureKind.None;
        if (kind == GestureKind.Pan) return;
        if (!s.HasPreview) return;
        if (kind is GestureKind.Crop && s.State.Crop.IsEmpty) { s.CancelPreview(); return; }
        var select = kind is GestureKind.Crop or GestureKind.MoveCrop ? null : _target?.Id;
        s.CommitPreview(select);
        _target = null;
        _points = null;
    }

    /// <summary>Drops the gesture and its preview.</summary>
    private void CancelGesture()
    {
        _gesture = GestureKind.None;
        _target = null;
        _points = null;
        _session?.CancelPreview();
    }

    /// <summary>The pixel rectangle between two picture points, squared with Shift.</summary>
    private static RectI RectFrom(Point a, Point b, bool square)
    {
        if (square) b = SquareCorner(a, b);
        return RectI.FromCorners((int)Math.Round(a.X), (int)Math.Round(a.Y), (int)Math.Round(b.X), (int)Math.Round(b.Y));
    }

    private static Point SquareCorner(Point a, Point b)
    {
        var side = Math.Max(Math.Abs(b.X - a.X), Math.Abs(b.Y - a.Y));
        return new Point(a.X + Math.CopySign(side, b.X - a.X), a.Y + Math.CopySign(side, b.Y - a.Y));
    }

    /// <summary>The end point on the nearest multiple of 45 degrees.</summary>
    private static Point Snap45(Point a, Point b)
    {
        var v = b - a;
        var angle = Math.Round(Math.Atan2(v.Y, v.X) / (Math.PI / 4)) * (Math.PI / 4);
        return a + new Vector(Math.Cos(angle), Math.Sin(angle)) * v.Length;
    }

    // ---------------- the mouse ----------------

    protected override void OnMouseDown(MouseButtonEventArgs e)
    {
        base.OnMouseDown(e);
        if (_session is not { } s) return;
        Focus();
        var view = e.GetPosition(this);
        if (e.ChangedButton == MouseButton.Middle || (e.ChangedButton == MouseButton.Left && SpaceDown))
        {
            BeginPan(view);
        }
        else if (e.ChangedButton == MouseButton.Left)
        {
            if (_textBox is not null) { CommitText(); e.Handled = true; return; }
            var doc = ViewToDoc(view);
            switch (s.Tool)
            {
                case EditorTool.Crop: BeginCrop(doc); break;
                case EditorTool.Highlight when s.Options.HighlightFreehand && !Keyboard.Modifiers.HasFlag(ModifierKeys.Shift):
                    BeginHighlightStroke(doc); break;
                case EditorTool.Blur or EditorTool.Pixelate or EditorTool.Highlight or EditorTool.Spotlight or EditorTool.Magnify or EditorTool.Erase:
                    BeginRasterRect(s.Tool, doc); break;
                case EditorTool.Pen: BeginShape(GestureKind.Pen, doc); break;
                case EditorTool.Arrow: BeginShape(GestureKind.FreehandArrow, doc); break;
                case EditorTool.StraightArrow or EditorTool.Line: _gestureTool = s.Tool; BeginShape(GestureKind.Line, doc); break;
                case EditorTool.Rectangle: BeginShape(GestureKind.Rectangle, doc); break;
                case EditorTool.Text: BeginText(doc, null); e.Handled = true; return;
                default: BeginSelect(doc, e.ClickCount); break;
            }
        }
        else return;
        if (HasGesture) CaptureMouse();
        e.Handled = true;
    }

    /// <summary>A press with the select tool at a picture point: on a handle of the selection it
    /// resizes, on an object it selects and moves it, a double click on a text edits it, and on
    /// nothing it drops the selection.</summary>
    internal void BeginSelect(Point doc, int clicks)
    {
        if (_session is not { } s) return;
        var hit = HitTest.Hit(s.State, s.Selected, doc, ScaleDip, VectorRenderer.TextBounds);
        if (hit.Object is null)
        {
            s.Select(null);
            return;
        }
        if (clicks >= 2 && hit.Object is TextNote note)
        {
            BeginText(note.Origin, note);
            return;
        }
        s.Select(hit.Object.Id);
        _target = hit.Object;
        _handle = hit.Handle;
        _startDoc = doc;
        _gesture = hit.Handle == Handle.None ? GestureKind.Move : GestureKind.Resize;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (HasGesture) DragTo(e.GetPosition(this), Keyboard.Modifiers);
    }

    protected override void OnMouseUp(MouseButtonEventArgs e)
    {
        base.OnMouseUp(e);
        if (!HasGesture) return;
        EndGesture(e.GetPosition(this));
        ReleaseMouseCapture();
        _session?.FlushOptions();
        e.Handled = true;
    }

    protected override void OnLostMouseCapture(MouseEventArgs e)
    {
        base.OnLostMouseCapture(e);
        // The capture went elsewhere (a window came up): the drag cannot end properly.
        if (HasGesture) CancelGesture();
    }

    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        base.OnMouseWheel(e);
        var view = e.GetPosition(this);
        ZoomBy(e.Delta > 0 ? 1.15 : 1 / 1.15, view);
        e.Handled = true;
    }

    // ---------------- text ----------------

    private void BeginText(Point origin, TextNote? existing)
    {
        if (_session is not { } s) return;
        _textOrigin = origin;
        _textEdited = existing?.Id;
        if (existing is not null) s.Select(existing.Id);
        _textBox = new TextBox
        {
            Text = existing?.Text ?? "",
            AcceptsReturn = true,
            MinWidth = 40,
            Background = Brushes.Transparent,
            BorderBrush = new SolidColorBrush(Color.FromRgb(0x1E, 0x88, 0xE5)),
            Foreground = new SolidColorBrush(existing?.Fill ?? s.Options.TextColorValue),
            FontFamily = new FontFamily("Segoe UI"),
            FontWeight = (existing?.Bold ?? s.Options.Bold) ? FontWeights.Bold : FontWeights.Normal,
        };
        _textBox.LostKeyboardFocus += (_, _) => { if (_textBox is not null) CommitText(); };
        // Enter finishes the text, as the tool's tip says; Shift+Enter is a new line (AcceptsReturn).
        _textBox.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape || e.Key == Key.Enter && !Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) { CommitText(); Focus(); e.Handled = true; }
        };
        Children.Add(_textBox);
        PlaceTextBox();
        InvalidateVisual();
        Dispatcher.BeginInvoke(() => _textBox?.Focus());
    }

    private void PlaceTextBox()
    {
        if (_textBox is null || _session is null) return;
        var at = DocToView(_textOrigin);
        SetLeft(_textBox, at.X);
        SetTop(_textBox, at.Y);
        var size = _textEdited is { } id && _session.State.Find(id) is TextNote n ? n.Size : _session.Options.FontSize;
        _textBox.FontSize = Math.Max(1, size * ScaleDip);
    }

    /// <summary>Ends text editing: the text becomes a note (or replaces the one edited); empty text adds nothing.</summary>
    public void CommitText()
    {
        var box = _textBox;
        if (box is null) return;
        _textBox = null;
        Children.Remove(box);
        var edited = _textEdited;
        _textEdited = null;
        InvalidateVisual();
        if (_session is not { } s) return;
        var text = box.Text;
        if (edited is { } id && s.Committed.Find(id) is TextNote old)
        {
            if (string.IsNullOrWhiteSpace(text)) s.Apply(s.Committed.Remove(id));
            else if (text != old.Text) s.Apply(s.Committed.Replace(old with { Text = text }), id);
            return;
        }
        if (string.IsNullOrWhiteSpace(text)) return;
        var o = s.Options;
        s.Add(new TextNote(0, _textOrigin, text, o.FontSize, o.TextColorValue, o.Bold, s.BackdropOption, o.BackdropColorValue));
    }

    // ---------------- keys ----------------

    /// <summary>The editor's keys; false for a key the window (or the system) should handle.</summary>
    public bool HandleKey(Key key, ModifierKeys mods)
    {
        if (_session is not { } s) return false;
        if (HasGesture)
        {
            // During a drag every key is taken, so nothing changes the document under it; Esc drops it.
            if (key == Key.Escape) CancelGesture();
            return true;
        }
        if (mods.HasFlag(ModifierKeys.Alt)) return false;
        var ctrl = mods.HasFlag(ModifierKeys.Control);
        var shift = mods.HasFlag(ModifierKeys.Shift);
        if (ctrl)
        {
            switch (key)
            {
                case Key.Z when shift: s.Redo(); return true;
                case Key.Z: s.Undo(); return true;
                case Key.Y: s.Redo(); return true;
                case Key.D: s.Duplicate(); return true;
                case Key.V: PasteRequested?.Invoke(); return true;
                case Key.D0 or Key.NumPad0: ZoomToFit(); return true;
                case Key.D1 or Key.NumPad1: ZoomActual(); return true;
                case Key.OemPlus or Key.Add: ZoomBy(1.25, new Point(ActualWidth / 2, ActualHeight / 2)); return true;
                case Key.OemMinus or Key.Subtract: ZoomBy(1 / 1.25, new Point(ActualWidth / 2, ActualHeight / 2)); return true;
                default: return false;
            }
        }
        switch (key)
        {
            case Key.Escape:
                if (s.SelectedId is not null) { s.Select(null); return true; }
                if (s.Tool != EditorTool.Select) { s.SetTool(EditorTool.Select); return true; }
                return false;
            case Key.Delete or Key.Back:
                return s.Delete();
            case Key.Left or Key.Right or Key.Up or Key.Down:
                if (s.Selected is null) return false;
                var step = shift ? 10 : 1;
                s.Nudge(key == Key.Left ? -step : key == Key.Right ? step : 0, key == Key.Up ? -step : key == Key.Down ? step : 0);
                return true;
            case Key.PageUp: return s.Reorder(1);
            case Key.PageDown: return s.Reorder(-1);
            // The plain key the Insert button's tip names.
            case Key.I: InsertImageRequested?.Invoke(); return true;
        }
        EditorTool? tool = key switch
        {
            Key.V => EditorTool.Select,
            Key.C => EditorTool.Crop,
            Key.P => EditorTool.Pen,
            Key.A => shift ? EditorTool.StraightArrow : EditorTool.Arrow,
            Key.L => EditorTool.Line,
            Key.R => EditorTool.Rectangle,
            Key.T => EditorTool.Text,
            Key.H => EditorTool.Highlight,
            Key.B => EditorTool.Blur,
            Key.X => EditorTool.Pixelate,
            Key.S => EditorTool.Spotlight,
            Key.M => EditorTool.Magnify,
            Key.E => EditorTool.Erase,
            _ => null,
        };
        if (tool is { } t)
        {
            s.SetTool(t);
            return true;
        }
        return false;
    }
}
