using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Clink.Screenshots.Editing;
using Clink.Screenshots.Imaging;
using Loc = Clink.Services.Localization.L;

namespace Clink.UI.Screenshots;

/// <summary>
/// The editor's working state: the undo stack, the open preview the current drag is shaping, the current selection, the chosen tool, and whether the output has changed since it was last saved.
/// </summary>
internal sealed class EditorSession
{
    /// <summary>
    /// Holds every committed document, so IsDirty and Export can compare by reference: a state is
    /// "the same" only when it is this exact instance.
    /// </summary>
    private readonly UndoStack<DocumentState> _undo;
    private DocumentState? _preview;
    /// <summary>
    /// The undo entry that was current at the last save; IsDirty compares against it by reference,
    /// so editing and then undoing back to it reads as clean again.
    /// </summary>
    private DocumentState _saved;
    /// <summary>
    /// Cached output for _exportedFor; both are cleared together and set together, so a stale image
    /// is never returned for a newer document.
    /// </summary>
    private BgraImage? _exported;
    private DocumentState? _exportedFor;
    private readonly System.Action<ScreenshotEditorOptions>? _persist;
    private bool _optionsDirty;

    /// <summary>Where image inputs are read from: the system clipboard in the app, a stub in tests.</summary>
    public IImageClipboard Clipboard { get; set; } = new SystemImageClipboard();

    /// <summary>Images that arrived while a drag—its throwaway insert included—was in flight, oldest first.</summary>
    private readonly Queue<(BgraImage Image, Point Centre)> _pendingInserts = new();

    /// <summary>
    /// Captured at construction, so the session must be built on the UI thread; OnUi and the
    /// queue's callbacks marshal back to this dispatcher.
    /// </summary>
    private readonly Dispatcher _dispatcher = Dispatcher.CurrentDispatcher;

    /// <param name="save">Where changes to the editor options are saved, on the UI thread: <see langword="null"/> in tests.</param>
    public EditorSession(DocumentState initial, ScreenshotEditorOptions? loadedOptions = null, System.Action<ScreenshotEditorOptions>? save = null, int undoLimit = 200)
    {
        _undo = new UndoStack<DocumentState>(initial, undoLimit);
        _saved = initial;
        // Cloned so that normalizing and editing here never touch the caller's instance;
        // FlushOptions hands out another clone for the same reason.
        Options = (loadedOptions ?? new ScreenshotEditorOptions()).Clone();
        Options.Normalize();
        _persist = save;
        Composer = RasterOps.NewComposer(out var ops);
        Ops = ops;
    }

    /// <summary>The composer and its operations, shared by the session's passes.</summary>
    public RasterComposer Composer { get; }

    internal RasterOps Ops { get; }

    private ComposeQueue? _queue;

    /// <summary>The background worker, made on first use so tests and tools that never raster pay no thread.</summary>
    public ComposeQueue Queue => _queue ??= CreateQueue();

    private ComposeQueue CreateQueue()
    {
        // Compose results come back through BeginInvoke at Render priority; once the dispatcher is
        // shutting down they are dropped rather than queued to a dead thread.
        var queue = new ComposeQueue(Composer, a =>
        {
            if (!_dispatcher.HasShutdownStarted)
            {
                _dispatcher.BeginInvoke(DispatcherPriority.Render, a);
            }
        })
        {
            Synchronous = _composeSync,
        };
        // Sharpness is deferred only when a background queue exists; synchronous passes apply it
        // at once.
        Composer.DeferSharpness = !_composeSync;
        queue.Failed += m => Notice?.Invoke(m);
        // An empty notice clears the failure line the window showed after Failed.
        queue.Recovered += () => Notice?.Invoke("");
        return queue;
    }

    private bool _composeSync;

    /// <summary>Runs compose passes on the UI thread, for tests.</summary>
    public bool ComposeSynchronously
    {
        get => _composeSync;
        set
        {
            _composeSync = value;
            Composer.DeferSharpness = !value;
            // The queue is created lazily, so the flag is stored first and applied here only if it
            // already exists; CreateQueue reads it otherwise.
            if (_queue is not null)
            {
                _queue.Synchronous = value;
            }
        }
    }

    /// <summary>A short line for the window to show, or empty to clear it: undo memory is full, a setting moved the picture, replacing an image failed.</summary>
    public event System.Action<string>? Notice;

    /// <summary>The document on screen right now: the open preview if a drag is in flight, otherwise the committed document.</summary>
    public DocumentState State => _preview ?? _undo.Current;

    /// <summary>The last committed document, ignoring any in-flight preview.</summary>
    public DocumentState Committed => _undo.Current;

    public bool HasPreview => _preview is not null;
    public bool CanUndo => _undo.CanUndo;
    public bool CanRedo => _undo.CanRedo;
    public int UndoDepth => _undo.Count;

    public EditorTool Tool { get; private set; }
    public ScreenshotEditorOptions Options { get; }
    public int? SelectedId { get; private set; }
    public EditorObject? Selected => SelectedId is { } id ? State.Find(id) : null;

    /// <summary>The output differs from what was last saved; actual undo depth, not how many edits were made, so undoing past a save reads as unsaved again.</summary>
    public bool IsDirty => !ReferenceEquals(_undo.Current, _saved);

    /// <summary>The document or tool changed; the window redraws.</summary>
    public event System.Action? StateChanged;

    private void Changed()
    {
        CheckRasterCount();
        StateChanged?.Invoke();
    }

    /// <summary>Warns, once, when the effects on the picture get numerous enough to slow its re-rendering.</summary>
    private void CheckRasterCount()
    {
        var n = _undo.Current.Raster.Count;
        // Warns once per crossing: the flag is reset only after the count falls below the limit,
        // so going from 50 to 51 stays quiet but dropping to 49 and back warns again.
        if (n >= RasterWarnCount && !_warnedMany)
        {
            _warnedMany = true;
            Log.Warn($"screenshot editor: {n} raster objects (blur, highlight, spotlight, magnify, erase, images): editing gets slower with each");
            Notice?.Invoke(Loc.Plural("{count} effects on this picture: more of them make editing slower. Consider flattening by saving and reopening.", n));
        }
        else if (n < RasterWarnCount)
        {
            _warnedMany = false;
        }
    }

    /// <summary>How many raster objects the picture carries before the session warns that editing gets slower.</summary>
    public const int RasterWarnCount = 50;

    private bool _warnedMany;

    /// <summary>Finishes the session: the title-bar button and Enter.</summary>
    public event System.Action? CommitRequested;

    /// <summary>Abandons the session: the title-bar button and Escape asks first; this event does the leaving.</summary>
    public event System.Action? CancelRequested;

    public void RequestCommit() => CommitRequested?.Invoke();

    public void RequestCancel() => CancelRequested?.Invoke();

    /// <summary>After the document has been saved to its file, so IsDirty only recognises this exact output as saved.</summary>
    public void MarkSaved()
    {
        _saved = _undo.Current;
        Changed();
    }

    public void SetTool(EditorTool tool)
    {
        // Reselecting the current tool leaves an in-flight drag alone; only a real switch cancels
        // the preview.
        if (tool == Tool)
        {
            return;
        }
        CancelPreview();
        Tool = tool;
        // Crop works on the whole picture, so any selected object is dropped.
        if (tool == EditorTool.Crop)
        {
            SelectedId = null;
        }
        Changed();
    }

    public void Select(int? id)
    {
        // An id that does not exist in the shown document is treated as deselecting.
        if (id.HasValue && State.Find(id.Value) is null)
        {
            id = null;
        }
        if (id == SelectedId)
        {
            return;
        }
        SelectedId = id;
        Changed();
    }

    public void SetPreview(DocumentState state)
    {
        _preview = state;
        Changed();
    }

    /// <summary>Adopts the preview as a committed edit, optionally selecting the result, and reports whether anything changed (a click with no drag leaves the document untouched).</summary>
    public bool CommitPreview(int? select = null)
    {
        var p = _preview;
        _preview = null;
        // Push reports false when the preview adds nothing, such as a click without a drag, so the
        // caller can tell no edit happened.
        var changed = p is not null && _undo.Push(p);
        if (select is { } id)
        {
            // The requested selection is taken only if the object survived into the committed
            // document; otherwise the previous selection is kept and then checked by FixSelection.
            SelectedId = _undo.Current.Find(id) is not null ? id : SelectedId;
        }
        FixSelection();
        Changed();
        // Images that arrived during the drag are inserted only now, after the commit, so each
        // lands as its own undo step on top of the finished edit.
        FlushPendingInserts();
        return changed;
    }

    public void CancelPreview()
    {
        if (_preview is null)
        {
            return;
        }
        _preview = null;
        FixSelection();
        Changed();
        FlushPendingInserts();
    }

    /// <summary>A discrete change (settings, color, delete): commit directly, pushing undo.</summary>
    public bool Apply(DocumentState next, int? select = null)
    {
        // Any open preview is discarded: the discrete edit replaces it rather than stacking on
        // top.
        _preview = null;
        var changed = _undo.Push(next);
        if (select is { } id && next.Find(id) is not null)
        {
            SelectedId = id;
        }
        FixSelection();
        Changed();
        FlushPendingInserts();
        return changed;
    }

    public EditorObject Add(EditorObject proto)
    {
        // New objects are built from Committed, not State, so an in-flight preview never leaks
        // into the undo history.
        var next = Committed.Add(proto, out var added);
        Apply(next, added.Id);
        return added;
    }

    public bool Undo()
    {
        _preview = null;
        var ok = _undo.Undo();
        FixSelection();
        Changed();
        FlushPendingInserts();
        return ok;
    }

    public bool Redo()
    {
        _preview = null;
        var ok = _undo.Redo();
        FixSelection();
        Changed();
        FlushPendingInserts();
        return ok;
    }

    private void FixSelection()
    {
        if (SelectedId is { } id && State.Find(id) is null)
        {
            SelectedId = null;
        }
    }

    public bool Delete()
    {
        if (SelectedId is not { } id)
        {
            return false;
        }
        var next = Committed.Remove(id);
        SelectedId = null;
        return Apply(next);
    }

    public bool Duplicate()
    {
        var obj = Selected;
        if (obj is null)
        {
            return false;
        }
        // Copies are offset by 12 pixels on each axis so the duplicate does not sit exactly over
        // the original.
        var copy = ObjectOps.Translate(obj, 12, 12);
        var next = Committed.Add(copy, out var added);
        return Apply(next, added.Id);
    }

    public bool Nudge(double dx, double dy)
    {
        var obj = Selected;
        return obj is not null && Apply(Committed.Replace(ObjectOps.Translate(obj, dx, dy)));
    }

    public bool Reorder(int delta)
    {
        if (SelectedId is not { } id)
        {
            return false;
        }
        var next = Committed.Reorder(id, delta);
        // Reorder returns the same instance when the object cannot move further, and that is
        // reported as no change without pushing undo.
        return !ReferenceEquals(next, Committed) && Apply(next);
    }

    public bool ResetCrop() => Apply(Committed.WithCrop(Committed.Base.Bounds));

    /// <summary>Colour for the selection (annotates or text), else the tool's next colour.</summary>
    public void SetColor(Color c)
    {
        // Text colour and annotation colour are remembered separately; either the text tool or a
        // selected note picks the text colour.
        if (Tool == EditorTool.Text || Selected is TextNote)
        {
            Options.TextColor = ScreenshotEditorOptions.ToHex(c);
        }
        else
        {
            Options.Color = ScreenshotEditorOptions.ToHex(c);
        }
        OptionsChanged();
        // WithColor returns null for objects that take no colour, so the option is still
        // remembered but the document stays unchanged.
        if (Selected is { } obj && ObjectOps.WithColor(obj, c) is { } next)
        {
            Apply(Committed.Replace(next));
        }
    }

    /// <summary>Stroke width for the selection (annotates), kept for new strokes and arrowheads, <paramref name="remember"/> false while dragging the track.</summary>
    public void SetWidth(double width, bool remember = true)
    {
        Options.Width = width;
        Options.Normalize();
        OptionsChanged();
        // The normalized width is used, not the raw argument, so the object and the remembered
        // option always agree.
        if (Selected is { } obj && ObjectOps.WithWidth(obj, Options.Width) is { } next)
        {
            Restyle(Committed.Replace(next), remember);
        }
    }

    public void SetFontSize(double size, bool remember = true)
    {
        Options.FontSize = size;
        Options.Normalize();
        OptionsChanged();
        if (Selected is TextNote t)
        {
            Restyle(Committed.Replace(t with { Size = Options.FontSize }), remember);
        }
    }

    /// <summary>One document per gesture: a final value commits and undoes as a unit; values while a slider is still being dragged only preview, off the undo stack until released.</summary>
    private void Restyle(DocumentState next, bool final)
    {
        if (final)
        {
            Apply(next);
        }
        else
        {
            SetPreview(next);
        }
    }

    public void SetBold(bool bold)
    {
        Options.Bold = bold;
        OptionsChanged();
        if (Selected is TextNote t)
        {
            Apply(Committed.Replace(t with { Bold = bold }));
        }
    }

    public void SetBackdrop(TextBackdrop backdrop)
    {
        // Stored as lowercase text; BackdropOption maps it back and falls back to Outline for any
        // unknown value.
        Options.TextBackdrop = backdrop.ToString().ToLowerInvariant();
        OptionsChanged();
        if (Selected is TextNote t)
        {
            Apply(Committed.Replace(t with { Backdrop = backdrop, BackdropColor = Options.BackdropColorValue }));
        }
    }

    public TextBackdrop BackdropOption => Options.TextBackdrop switch
    {
        "none" => TextBackdrop.None,
        "box" => TextBackdrop.Box,
        _ => TextBackdrop.Outline,
    };

    /// <summary>The fall-off width in pixels: a share of the picture's smaller side.</summary>
    internal int FalloffPx() => FalloffPx(Options.SpotFalloffPercent, Committed.Base.Bounds);

    /// <summary>
    /// At least one pixel. For example, on a 1920 by 1080 picture at 5 percent: min side 1080 times
    /// 5 divided by 100 gives 54.
    /// </summary>
    internal static int FalloffPx(int percent, RectI bounds) => System.Math.Max(1,
        (int)System.Math.Round(System.Math.Min(bounds.Width, bounds.Height) * percent / 100.0));

    /// <summary>One raster object for <paramref name="tool"/> over <paramref name="r"/>, drawn with the rectangle tool and placed with the move handle; null for any other tool.</summary>
    internal EditorObject? NewRasterObject(EditorTool tool, RectI r)
    {
        var o = Options;
        return tool switch
        {
            EditorTool.Blur => new BlurRegion(0, r, o.BlurRadius, false, o.PixelateBlock),
            EditorTool.Pixelate => new BlurRegion(0, r, o.BlurRadius, true, o.PixelateBlock),
            EditorTool.Highlight => new HighlightRect(0, r, o.HighlightColorValue),
            EditorTool.Spotlight => new SpotlightBox(0, r, o.SpotDim, o.SpotRadius, o.SpotGradient, FalloffPx()),
            EditorTool.Erase => new SmartEraseRect(0, r),
            EditorTool.Magnify => NewMagnify(r),
            _ => null,
        };
    }

    /// <summary>A magnify box for a source rectangle, the picture sent to the spare side of it, smaller near the corner or edge of the picture.</summary>
    internal MagnifyBox NewMagnify(RectI source)
    {
        var o = Options;
        var dest = MagnifyLayout.PlaceDest(source, o.MagnifyZoom, Committed.Base.Bounds);
        // An outline width of 0 means no outline is drawn, while the chosen outline width stays
        // remembered in the options.
        return new MagnifyBox(0, source, dest, o.MagnifyOutlineColorValue, o.MagnifyOutline ? o.MagnifyOutlineWidth : 0, o.MagnifySmooth);
    }

    /// <summary>Blur radius for the selection and for new regions; <paramref name="remember"/> false while dragging the control.</summary>
    public void SetBlurRadius(int radius, bool remember = true)
    {
        Options.BlurRadius = radius;
        Options.Normalize();
        OptionsChanged();
        if (Selected is BlurRegion { Pixelate: false } b)
        {
            Restyle(Committed.Replace(b with { Radius = Options.BlurRadius }), remember);
        }
    }

    public void SetPixelateBlock(int block, bool remember = true)
    {
        Options.PixelateBlock = block;
        Options.Normalize();
        OptionsChanged();
        if (Selected is BlurRegion { Pixelate: true } b)
        {
            Restyle(Committed.Replace(b with { Block = Options.PixelateBlock }), remember);
        }
    }

    public void SetHighlightColor(Color c)
    {
        // Alpha is dropped so the highlight colour is always stored opaque.
        Options.HighlightColor = ScreenshotEditorOptions.ToHex(Color.FromRgb(c.R, c.G, c.B));
        OptionsChanged();
        var color = Options.HighlightColorValue;
        if (Selected is HighlightRect h)
        {
            Apply(Committed.Replace(h with { Color = color }));
        }
        else if (Selected is HighlightStroke s)
        {
            Apply(Committed.Replace(s with { Color = color }));
        }
    }

    public void SetHighlightWidth(double width, bool remember = true)
    {
        Options.HighlightWidth = width;
        Options.Normalize();
        OptionsChanged();
        if (Selected is HighlightStroke s)
        {
            Restyle(Committed.Replace(s with { Width = Options.HighlightWidth }), remember);
        }
    }

    public void SetHighlightFreehand(bool freehand)
    {
        Options.HighlightFreehand = freehand;
        OptionsChanged();
    }

    public void SetSpotDim(double dim, bool remember = true)
    {
        Options.SpotDim = dim;
        Options.Normalize();
        OptionsChanged();
        if (Selected is SpotlightBox s)
        {
            Restyle(Committed.Replace(s with { Dim = Options.SpotDim }), remember);
        }
    }

    public void SetSpotRadius(int radius, bool remember = true)
    {
        Options.SpotRadius = radius;
        Options.Normalize();
        OptionsChanged();
        if (Selected is SpotlightBox s)
        {
            Restyle(Committed.Replace(s with { Radius = Options.SpotRadius }), remember);
        }
    }

    public void SetSpotGradient(bool gradient)
    {
        Options.SpotGradient = gradient;
        OptionsChanged();
        if (Selected is SpotlightBox s)
        {
            Apply(Committed.Replace(s with { Gradient = gradient }));
        }
    }

    /// <summary>Spotlight fall-off width as a share of the picture's smaller side; <paramref name="remember"/> false while dragging the slider.</summary>
    public void SetSpotFalloff(int percent, bool remember = true)
    {
        Options.SpotFalloffPercent = percent;
        Options.Normalize();
        OptionsChanged();
        if (Selected is SpotlightBox s)
        {
            Restyle(Committed.Replace(s with { FalloffPx = FalloffPx() }), remember);
        }
    }

    /// <summary>Magnification for the selected magnify effect, its enlarged copy kept where it is.</summary>
    public void SetMagnifyZoom(double zoom, bool remember = true)
    {
        Options.MagnifyZoom = zoom;
        Options.Normalize();
        OptionsChanged();
        if (Selected is MagnifyBox m)
        {
            // Rezooming keeps the enlarged copy's current destination and refits it, rather than
            // placing it anew.
            Restyle(Committed.Replace(m with { Dest = MagnifyLayout.WithZoom(m.Dest, m.Source, Options.MagnifyZoom, Committed.Base.Bounds) }), remember);
        }
    }

    public void SetMagnifyOutline(bool on)
    {
        Options.MagnifyOutline = on;
        OptionsChanged();
        if (Selected is MagnifyBox m)
        {
            Apply(Committed.Replace(m with { OutlineWidth = on ? Options.MagnifyOutlineWidth : 0 }));
        }
    }

    public void SetMagnifyOutlineColor(Color c)
    {
        Options.MagnifyOutlineColor = ScreenshotEditorOptions.ToHex(c);
        OptionsChanged();
        if (Selected is MagnifyBox m)
        {
            Apply(Committed.Replace(m with { Outline = Options.MagnifyOutlineColorValue }));
        }
    }

    public void SetMagnifySmooth(bool smooth)
    {
        Options.MagnifySmooth = smooth;
        OptionsChanged();
        if (Selected is MagnifyBox m)
        {
            Apply(Committed.Replace(m with { Smooth = smooth }));
        }
    }

    public void SetImageOpacity(double opacity, bool remember = true)
    {
        Options.ImageOpacity = opacity;
        Options.Normalize();
        OptionsChanged();
        if (Selected is InsertedImage img)
        {
            Restyle(Committed.Replace(img with { Opacity = Options.ImageOpacity }), remember);
        }
    }

    /// <summary>Replaces the whole-picture adjustments, one gesture per call's <paramref name="remember"/>; values are clamped, not rejected, so a step can never overshoot the slider.</summary>
    public void SetAdjust(AdjustmentValues values, bool remember = true)
    {
        values = new AdjustmentValues(
            System.Math.Clamp(values.Brightness, -100, 100),
            System.Math.Clamp(values.Contrast, -100, 100),
            System.Math.Clamp(values.Sharpness, 0, 200));
        // An unchanged value reuses Committed itself, so Apply finds nothing to push and a final
        // release with no change adds no undo step.
        var next = values.Equals(Committed.Adjust) ? Committed : Committed with { Adjust = values };
        Restyle(next, remember);
    }

    /// <summary>Back to neutral; true when there was something to reset, so the action greys out otherwise.</summary>
    public bool ResetAdjust()
    {
        if (Committed.Adjust.IsIdentity)
        {
            // Still clears a slider preview, since a drag may have shown a change that was then
            // moved back to neutral.
            CancelPreview();
            return false;
        }
        return Apply(Committed with { Adjust = AdjustmentValues.Identity });
    }

    /// <summary>A picture added to the editor, fitted, centred on <paramref name="centre"/>, kept inside the screenshot, selected and the tool back to select; returns the object added.</summary>
    public EditorObject InsertImage(BgraImage image, Point centre)
    {
        var bounds = Committed.Base;
        // Fitted before placing so the picture never exceeds the screenshot and InsertPlacement
        // gets sizes that fit.
        image = ImageInput.FitWithin(image, bounds.Width, bounds.Height);
        var r = InsertPlacement.Fit(image.Width, image.Height, bounds.Width, bounds.Height, centre);
        var added = Add(new InsertedImage(0, image, r, Options.ImageOpacity));
        SetTool(EditorTool.Select);
        return added;
    }

    /// <summary>Requires the UI thread: every caller is on it, so reading notices here is safe.</summary>
    public async Task<(bool Ok, string? Error)> PasteImageAsync(Point centre)
    {
        BgraImage? direct;
        BitmapSource? wpf;
        string? error;
        try
        {
            (direct, wpf) = Clipboard.Read(out error);
        }
        catch (System.Exception e)
        {
            Log.Warn("screenshot editor: paste: " + e.Message);
            direct = null;
            wpf = null;
            error = Loc.T("Could not read the clipboard");
        }
        // An error from Read is kept if present; only when it gave none does the generic "no
        // picture" message apply.
        if (direct is null && wpf is null)
        {
            error ??= Loc.T("There is no picture on the clipboard");
            Notice?.Invoke(error);
            return (false, error);
        }
        // Bounds are read here, on the UI thread, and copied into locals so the worker never
        // touches session state.
        var bounds = Committed.Base;
        if (wpf is not null)
        {
            // Convert off the UI thread.
            var bw = bounds.Width;
            var bh = bounds.Height;
            var src = wpf;
            var (converted, err) = await Task.Run(() =>
            {
                var image = ImageInput.FromBitmap(src, out var e);
                return (image is null ? null : ImageInput.FitWithin(image, bw, bh), e);
            }).ConfigureAwait(false);
            return await OnUi(() => Finish(converted, centre, err ?? Loc.T("Could not read that picture")));
        }
        var pasted = direct!;
        BgraImage integrated;
        // A direct image that already fits needs no work and is finished at once, with no thread
        // hop.
        if (pasted.Width > bounds.Width || pasted.Height > bounds.Height)
        {
            var w = bounds.Width;
            var h = bounds.Height;
            integrated = await Task.Run(() => ImageInput.FitWithin(pasted, w, h)).ConfigureAwait(false);
            return await OnUi(() => Finish(integrated, centre, null));
        }
        return Finish(pasted, centre, null);
    }

    /// <summary>The picture in a file, inserted like a pasted one; requires the UI thread.</summary>
    public async Task<(bool Ok, string? Error)> InsertImageFileAsync(string path, Point centre)
    {
        var bounds = Committed.Base;
        var w = bounds.Width;
        var h = bounds.Height;
        var (image, error) = await Task.Run(() =>
        {
            var img = ImageInput.LoadFile(path, out var e);
            return (img is null ? null : ImageInput.FitWithin(img, w, h), e);
        }).ConfigureAwait(false);
        return await OnUi(() => Finish(image, centre, error ?? Loc.T("Could not read that picture")));
    }

    private (bool Ok, string? Error) Finish(BgraImage? image, Point centre, string? error)
    {
        // The window may have closed while the picture was being converted; nothing is inserted
        // into a released session.
        if (_released)
        {
            return (false, Loc.T("The editor was closed"));
        }
        if (image is null)
        {
            Notice?.Invoke(error);
            return (false, error);
        }
        // Inserting now would push undo under an open preview; the picture waits in the queue
        // until the drag ends.
        if (_preview is not null)
        {
            // A drag is in flight (a shape's throwaway insert too): its commit pushes undo against the document it began with.
            _pendingInserts.Enqueue((image, centre));
        }
        else
        {
            InsertImage(image, centre);
        }
        return (true, null);
    }

    private void FlushPendingInserts()
    {
        // Stops as soon as a preview opens again or the session is released, keeping the order in
        // which pictures arrived.
        while (_preview is null && _pendingInserts.Count > 0 && !_released)
        {
            var (image, centre) = _pendingInserts.Dequeue();
            InsertImage(image, centre);
        }
        if (_released)
        {
            _pendingInserts.Clear();
        }
    }

    /// <summary>Images waiting for the current drag to end.</summary>
    internal int PendingInserts => _pendingInserts.Count;

    /// <summary>Runs <paramref name="f"/> on the UI thread, directly when already on it.</summary>
    private Task<T> OnUi<T>(System.Func<T> f) => _dispatcher.CheckAccess()
        ? Task.FromResult(f())
        : _dispatcher.InvokeAsync(f).Task;

    /// <summary>Updated the picture's look: shown now, remembered once the gesture that changed it ends (or on <see cref="FlushOptions"/>).</summary>
    private void OptionsChanged()
    {
        _optionsDirty = true;
        Changed();
    }

    /// <summary>Writes a pending options change; cheap when there is none, so the window calls it whenever a switch of the editor may be near (tool, gesture, key).</summary>
    public void FlushOptions()
    {
        if (!_optionsDirty)
        {
            return;
        }
        // Cleared before calling out so that a persist callback raising a new change is not lost.
        _optionsDirty = false;
        _persist?.Invoke(Options.Clone());
    }

    /// <summary>The output to save or copy: the committed document rendered at full size, computed once per revision.</summary>
    public BgraImage Export()
    {
        var doc = Committed;
        if (_exported is null || !ReferenceEquals(_exportedFor, doc))
        {
            // Export uses its own composer, so it neither disturbs nor reuses the on-screen
            // composer's caches, and its memory is freed right after.
            var composer = RasterOps.NewComposer();
            // The old image is dropped before rendering so both are not held at once.
            _exported = null;
            _exported = Exporter.Export(doc, composer);
            ExportComposerBytes = composer.Memory.Total;
            composer.Clear();
            _exportedFor = doc;
        }
        return _exported;
    }

    private (DocumentState Doc, Task<BgraImage> Job)? _exportJob;

    /// <summary>The output off the UI thread, computed once per revision; a request for a revision already being exported joins that export.</summary>
    public Task<BgraImage> ExportAsync()
    {
        var doc = Committed;
        if (_exported is not null && ReferenceEquals(_exportedFor, doc))
        {
            return Task.FromResult(_exported);
        }
        // A finished job is not reused here: its result is in _exported unless the session was
        // released, in which case a new export runs.
        if (_exportJob is { } pending && ReferenceEquals(pending.Item1, doc) && !pending.Item2.IsCompleted)
        {
            return pending.Item2;
        }
        var job = ExportCoreAsync(doc);
        _exportJob = (doc, job);
        return job;
    }

    /// <summary>The actual export, apart so its working memory can be released the moment it finishes rather than at session end.</summary>
    private async Task<BgraImage> ExportCoreAsync(DocumentState doc)
    {
        var composer = RasterOps.NewComposer();
        // The cache is cleared when the job starts, so Export cannot return an image for an older
        // revision while this runs.
        _exported = null;
        _exportedFor = null;
        try
        {
            var exported = await Exporter.ExportAsync(doc, composer);
            ExportComposerBytes = composer.Memory.Total;
            // After Release the result still goes to the caller but is not cached, so released
            // buffers stay released.
            if (!_released)
            {
                _exported = exported;
                _exportedFor = doc;
            }
            return exported;
        }
        finally
        {
            composer.Clear();
        }
    }

    /// <summary>What the last export asked of the composer along the way, for the memory line, which only shows what the session holds between exports.</summary>
    internal long ExportComposerBytes { get; private set; }

    /// <summary>Where the session's picture memory is, to the bytes: the base photograph and inserted pictures of every history state, the composer's pictures with their caches, and the export it holds ready.</summary>
    internal EditorMemory Memory()
    {
        // Compared by reference: undo states share the same base and inserted images, and each
        // buffer is counted only once.
        var seen = new HashSet<BgraImage>(ReferenceEqualityComparer.Instance);
        long bases = 0;
        long inserted = 0;
        void Count(DocumentState s)
        {
            if (seen.Add(s.Base))
            {
                bases += s.Base.Pixels.Length;
            }
            foreach (var o in s.Raster)
            {
                if (o is InsertedImage img && seen.Add(img.Image))
                {
                    inserted += img.Image.Pixels.Length;
                }
            }
        }
        foreach (var s in _undo.States)
        {
            Count(s);
        }
        if (_preview is not null)
        {
            Count(_preview);
        }
        var now = State.Base;
        return new EditorMemory(
            Composer.Memory,
            PlanePool.KeptBytes,
            _exported?.Pixels.Length ?? 0,
            ExportComposerBytes,
            bases,
            (long)now.Width * now.Height * 4,
            inserted);
    }

    /// <summary>The memory in MB, one line a support message quotes.</summary>
    internal string MemoryText()
    {
        // Invariant culture keeps the decimal point the same in every log, whatever the user's
        // locale.
        static string Mb(long b) => (b / 1048576.0).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);
        var m = Memory();
        var d = m.Display;
        return $"{Mb(m.Total)} MB held: base picture(s) {Mb(m.Bases)} MB, canvas bitmap {Mb(m.Bitmap)} MB, {d.PictureCount} composer picture(s) {Mb(d.Pictures)} MB, levels+masks {Mb(d.Caches)} MB (peak {Mb(d.PeakCaches)}), " +
            $"inserted images (all undo states) {Mb(m.Inserted)} MB, blur planes {Mb(m.Planes)} MB, exported {Mb(m.Exported)} MB; the export composer held {Mb(m.ExportTransient)} MB while it ran";
    }

    private bool _released;

    /// <summary>Lets go of the editor's large buffers (the session services same-thread callers after close), logging first what the session held.</summary>
    public void Release()
    {
        // Set first, so conversions still running and flushes see the session as closed before any
        // buffer goes.
        _released = true;
        _pendingInserts.Clear();
        _queue?.Shutdown();
        // Memory is logged before the buffers are cleared, and a failure to measure never stops
        // the release.
        try
        {
            Log.Info("screenshot editor: memory at close: " + MemoryText());
        }
        catch (System.Exception e)
        {
            Log.Warn("screenshot editor: memory: " + e.Message);
        }
        _exported = null;
        _exportedFor = null;
        _exportJob = null;
        Composer.Clear();
        Ops.SpotCache.Clear();
        PlanePool.Clear();
    }
}
