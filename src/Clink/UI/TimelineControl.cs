using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace Clink.UI;

/// <summary>
/// The trim window's timeline: the clip's length as a bar, the playhead, and (while trimming)
/// the kept selection with a handle at each end. A press on the bar scrubs; a press on a handle
/// drags that end of the selection. Times are in seconds.
/// </summary>
internal sealed class TimelineControl : FrameworkElement
{
    private const double HandleGrab = 8; // pixels either side of a handle that pick it up
    private double _duration, _start, _end, _position;
    private IReadOnlyList<double>? _keyframes;
    private bool _showSelection;

    public TimelineControl()
    {
        // A timeline reads left to right in every language.
        FlowDirection = FlowDirection.LeftToRight;
        Focusable = false;
    }

    /// <summary>The user moved the playhead; the new time is passed.</summary>
    public event Action<double>? PositionSeeked;
    /// <summary>The user dragged a selection handle.</summary>
    public event Action? SelectionChanged;

    public double Duration { get => _duration; set { _duration = Math.Max(0, value); InvalidateVisual(); } }
    public double SelectionStart { get => _start; set { _start = value; InvalidateVisual(); } }
    public double SelectionEnd { get => _end; set { _end = value; InvalidateVisual(); } }
    public double Position { get => _position; set { _position = value; InvalidateVisual(); } }
    public bool ShowSelection { get => _showSelection; set { _showSelection = value; InvalidateVisual(); } }

    /// <summary>Keyframe times, sorted; null until the scan of the open file ends.</summary>
    public IReadOnlyList<double>? Keyframes { get => _keyframes; set { _keyframes = value; InvalidateVisual(); } }

    public bool IsScrubbing { get; private set; }
    public bool IsDraggingHandle => DraggingHandle != 0;
    /// <summary>0 when no handle is held, 1 for the start handle, 2 for the end handle.</summary>
    public int DraggingHandle { get; private set; }

    /// <summary>The last keyframe at or before <paramref name="t"/>: a cut copied without
    /// re-encoding can only begin there. Unchanged while no keyframes are known.</summary>
    public double SnapToKeyframe(double t)
    {
        if (_keyframes is not { Count: > 0 } keys) return t;
        double best = keys[0] <= t ? keys[0] : t;
        foreach (var k in keys)
            if (k <= t) best = k; else break;
        return best;
    }

    private double X(double t) => _duration > 0 ? Math.Clamp(t / _duration, 0, 1) * ActualWidth : 0;
    private double T(double x) => ActualWidth > 0 ? Math.Clamp(x / ActualWidth, 0, 1) * _duration : 0;

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight, mid = h / 2;
        var track = (TryFindResource("Muted") as Brush) ?? Brushes.Gray;
        var accent = (TryFindResource("Accent") as Brush) ?? Brushes.DodgerBlue;
        var fore = (TryFindResource("Fg") as Brush) ?? Brushes.White;
        // A transparent fill makes the whole area take the mouse, not just the drawn bar.
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, w, h));
        dc.DrawRectangle(track, null, new Rect(0, mid - 3, w, 6));
        if (_keyframes != null)
        {
            var tick = new Pen(track, 1);
            foreach (var k in _keyframes) dc.DrawLine(tick, new Point(X(k), mid + 6), new Point(X(k), h - 4));
        }
        if (_showSelection)
        {
            double a = X(_start), b = X(_end);
            dc.DrawRectangle(accent, null, new Rect(a, mid - 3, Math.Max(0, b - a), 6));
            foreach (var x in new[] { a, b }) dc.DrawRectangle(accent, null, new Rect(x - 3, 2, 6, h - 4));
        }
        double p = X(_position);
        dc.DrawLine(new Pen(fore, 2), new Point(p, 0), new Point(p, h));
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        double x = e.GetPosition(this).X;
        DraggingHandle = !_showSelection ? 0
            : Math.Abs(x - X(_start)) <= HandleGrab ? 1
            : Math.Abs(x - X(_end)) <= HandleGrab ? 2 : 0;
        IsScrubbing = DraggingHandle == 0;
        CaptureMouse();
        Move(x);
        e.Handled = true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (IsMouseCaptured) Move(e.GetPosition(this).X);
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        if (!IsMouseCaptured) return;
        Move(e.GetPosition(this).X);
        ReleaseMouseCapture();
        e.Handled = true;
    }

    protected override void OnLostMouseCapture(MouseEventArgs e)
    {
        bool wasHandle = IsDraggingHandle;
        IsScrubbing = false;
        DraggingHandle = 0;
        // The listeners hear that the drag ended, so the frame under the playhead is shown again.
        if (wasHandle) SelectionChanged?.Invoke();
    }

    private void Move(double x)
    {
        double t = T(x);
        // The selection keeps at least 0.2 s, the same gap the I and O keys keep.
        switch (DraggingHandle)
        {
            case 1:
                SelectionStart = Math.Clamp(SnapToKeyframe(t), 0, Math.Max(0, _end - 0.2));
                SelectionChanged?.Invoke();
                break;
            case 2:
                SelectionEnd = Math.Clamp(t, Math.Min(_duration, _start + 0.2), _duration);
                SelectionChanged?.Invoke();
                break;
            default:
                Position = t;
                PositionSeeked?.Invoke(t);
                break;
        }
    }
}
