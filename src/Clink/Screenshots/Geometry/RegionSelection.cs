using Clink.Screenshots.Imaging;

namespace Clink.Screenshots.Geometry;

/// <summary>
/// Drag or keyboard selection over the whole virtual desktop. One overlay spans all monitors, so
/// "edges all around" falls out of coordinates. The window layer raises input; this class decides what the band is, with no
/// window, monitor, or clock involved.
/// </summary>
internal sealed class RegionSelection
{
    private int _anchorX, _anchorY;

    public RegionSelection(IReadOnlyList<RectI> monitors)
    {
        Monitors = monitors;
        VirtualBounds = SelectionMath.VirtualBounds(monitors);
    }

    public IReadOnlyList<RectI> Monitors { get; }
    public RectI VirtualBounds { get; }

    /// <summary>The band being drawn while holding the button; <see cref="Result"/> once released.</summary>
    public RectI Selection { get; private set; }
    public bool Dragging { get; private set; }
    /// <summary>The point the band is drawn to.</summary>
    public int CursorX { get; private set; }
    public int CursorY { get; private set; }
    public bool Finished { get; private set; }
    public RectI Result { get; private set; }
    public PickOutcome Outcome { get; private set; }

    /// <summary>Raised when something drawn changed and needs a repaint.</summary>
    public event Action? Changed;
    public event Action<RectI>? Committed;
    public event Action? Cancelled;

    public void MoveCursor(int x, int y, bool square = false)
    {
        if (Finished)
            return;
        CursorX = x;
        CursorY = y;
        // Without a drag the cursor is still tracked, so a keyboard Confirm can fall back to the
        // monitor under it.
        if (Dragging)
            Selection = BandTo(x, y, square);
        Changed?.Invoke();
    }

    public void BeginDrag(int x, int y)
    {
        if (Finished)
            return;
        _anchorX = x;
        _anchorY = y;
        CursorX = x;
        CursorY = y;
        Dragging = true;
        // A new drag starts from nothing; the old band is cleared so a tiny drag cannot commit it.
        Selection = RectI.Empty;
        Changed?.Invoke();
    }

    /// <summary>Ends the drag, and commits unless told not to. <c>commit: false</c> leaves the band in view for a
    /// caller that still has a say afterwards.</summary>
    public bool EndDrag(int x, int y, bool square = false, bool commit = true)
    {
        if (Finished || !Dragging)
            return false;
        CursorX = x;
        CursorY = y;
        Selection = BandTo(x, y, square);
        Dragging = false;
        if (!IsUsable(Selection))
        {
            // The usability check runs after clamping, so a drag mostly outside the desktop can
            // also end up as nothing.
            Selection = RectI.Empty;    // a bare click (or a sliver) is nothing, and nothing is what gets returned
            Changed?.Invoke();
            return false;
        }
        if (!commit)
        {
            Changed?.Invoke();
            return false;
        }
        Commit(Selection, PickOutcome.Drag);
        return true;
    }

    /// <summary>Right click: back out of an in-progress band if there is one, else cancel. Returns whether
    /// it actually cancelled.</summary>
    public bool RightClick()
    {
        if (Finished)
            return false;
        // The first right click only discards the band; a second one, with nothing drawn, cancels
        // the overlay.
        bool cancelable = Dragging || !Selection.IsEmpty;
        if (cancelable)
        {
            Dragging = false;
            Selection = RectI.Empty;
            Changed?.Invoke();
            return false;
        }
        Cancel();
        return true;
    }

    /// <summary>Keyboard confirm: commit whatever was drawn, else the monitor under the cursor.</summary>
    public void Confirm()
    {
        if (Finished)
            return;
        // While still dragging, the band is taken up to the last cursor position, never squared.
        RectI band = Dragging ? BandTo(CursorX, CursorY, square: false) : Selection;
        Dragging = false;
        if (IsUsable(band))
        {
            Selection = band;
            Commit(band, PickOutcome.Keyboard);
            return;
        }
        CommitMonitorAt(CursorX, CursorY);
    }

    /// <summary>Commit the monitor under the given virtual point (or the nearest one if between them); cancels when
    /// there is no monitor at all.</summary>
    public void CommitMonitorAt(int x, int y)
    {
        if (Finished)
            return;
        int match = SelectionMath.MonitorIndexAt(x, y, Monitors);
        if (match < 0)
        {
            Cancel();
            return;
        }
        Dragging = false;
        Selection = Monitors[match];
        Commit(Monitors[match], PickOutcome.WholeMonitor);
    }

    public void Cancel()
    {
        if (Finished)
            return;
        Finished = true;
        Dragging = false;
        Selection = RectI.Empty;
        Result = RectI.Empty;
        // Cancelled is raised even if a repaint handler throws, so listeners always learn the
        // overlay ended.
        try
        {
            Changed?.Invoke();
        }
        finally
        {
            Cancelled?.Invoke();
        }
    }

    /// <summary>The band from the anchor to a corner, made square if asked, clamped to the virtual bounds.</summary>
    private RectI BandTo(int x, int y, bool square)
    {
        if (square)
        {
            (x, y) = SelectionMath.SquareCorner(_anchorX, _anchorY, x, y, VirtualBounds);
        }
        // Squaring happens before clamping; SquareCorner already keeps the square inside the
        // bounds, so the clamp cannot make it lopsided.
        return SelectionMath.Clamp(SelectionMath.Band(_anchorX, _anchorY, x, y), VirtualBounds);
    }

    private static bool IsUsable(RectI r) => r.Width >= SelectionMath.MinDragSize && r.Height >= SelectionMath.MinDragSize;

    private void Commit(RectI rect, PickOutcome outcome)
    {
        Finished = true;
        Result = rect;
        Outcome = outcome;
        // Committed fires even if a Changed handler throws; Finished and Result are set first so
        // handlers see the final state.
        try
        {
            Changed?.Invoke();
        }
        finally
        {
            Committed?.Invoke(rect);
        }
    }
}
