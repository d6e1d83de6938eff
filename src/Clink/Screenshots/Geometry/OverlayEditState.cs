using Clink.Screenshots.Imaging;

namespace Clink.Screenshots.Geometry;

/// <summary>What the overlay is doing. Everything the overlay knows about that can be decided without a window, a
/// monitor, a bitmap, or a clock belongs here, so the cases that matter are plain method calls and field reads in a
/// unit test (cf. RegionSelection).</summary>
internal sealed class OverlayEditState
{
    private readonly Func<long> _clock;
    private long _lastInput;
    private bool _suspended;
    private bool _closePending;

    public OverlayEditState(IReadOnlyList<RectI> monitors, bool editBefore, Func<long>? clock = null)
    {
        Monitors = monitors;
        EditBefore = editBefore;
        // Defaults to the system tick count in milliseconds; tests pass a clock so idle timeouts
        // can be driven without waiting.
        _clock = clock ?? (() => Environment.TickCount64);
        // The idle clock starts at construction, so an overlay that never sees input still times
        // out.
        _lastInput = _clock();
    }

    /// <summary>Monitors in virtual space (payload device pixels) — the union that <see cref="Selection"/> is in.</summary>
    public IReadOnlyList<RectI> Monitors { get; }
    public bool EditBefore { get; }
    public OverlayPhase Phase { get; private set; } = OverlayPhase.Selecting;

    /// <summary>The screenshot region, virtual space.</summary>
    public RectI Selection { get; private set; }
    /// <summary>Which monitor the crop lives on (index into <see cref="Monitors"/>); <c>-1</c> until one is chosen.</summary>
    public int MonitorIndex { get; private set; } = -1;
    /// <summary>The selected monitor in virtual space; empty if none is selected.</summary>
    public RectI MonitorBounds =>
        MonitorIndex < 0 ? RectI.Empty : Monitors[MonitorIndex];
    /// <summary>The crop on that monitor, monitor-local. Edits and the saved file use this.</summary>
    public RectI Crop { get; private set; }
    /// <summary>The crop in virtual space (payload device pixels).</summary>
    public RectI CropVirtual =>
        Crop.IsEmpty ? RectI.Empty : Crop.Offset(MonitorBounds.X, MonitorBounds.Y);

    /// <summary>Raised when <see cref="Crop"/> changes, after the state is consistent.</summary>
    public event Action? CropChanged;

    public bool IsEditing => Phase == OverlayPhase.Editing;
    public bool IsEnded =>
        Phase is OverlayPhase.Done or OverlayPhase.Cancelled or OverlayPhase.SplitAcrossMonitors;

    /// <summary>
    /// Selection → edit, or straight to Done when editing was off. The routing is
    /// decided entirely here: which phase, whether there is a crop, and whether the
    /// selection had to be split across monitors.
    /// </summary>
    public OverlayPhase SelectionCommitted(RectI selection)
    {
        // A second commit, or one after cancel or confirm, changes nothing and just reports the
        // current phase.
        if (Phase != OverlayPhase.Selecting)
            return Phase;
        Selection = selection;
        // Committing counts as activity, so the longer edit timeout starts from this moment rather
        // than from the last mouse move.
        NoteInput();
        if (!EditBefore)
            return Phase = OverlayPhase.Done;

        // Editing only works on one monitor's pixels, so the selection is split first and only a
        // single part may go on to be edited.
        IReadOnlyList<MonitorPart> parts = SelectionMath.SplitByMonitor(selection, Monitors);
        if (parts.Count == 0)
            return Phase = OverlayPhase.Cancelled;      // selection wasn't on any monitor
        if (parts.Count > 1)
            return Phase = OverlayPhase.SplitAcrossMonitors;
        // MonitorIndex is set before Crop so that MonitorBounds and CropVirtual are already
        // consistent when Crop is read.
        MonitorIndex = parts[0].Index;
        Crop = parts[0].Local;
        return Phase = OverlayPhase.Editing;
    }

    /// <summary>Keep a crop inside its monitor. A crop that ends up empty or unchanged is ignored.</summary>
    public void SetCrop(RectI crop)
    {
        if (Phase != OverlayPhase.Editing)
            return;
        RectI monitor = MonitorBounds;
        // The crop is monitor-local, so the clamp uses the monitor's size at origin zero, not its
        // virtual position.
        RectI clamped = crop.Intersect(new RectI(0, 0, monitor.Width, monitor.Height));
        // Skipping an unchanged crop keeps CropChanged from firing on every mouse move that lands
        // on the same rectangle.
        if (clamped.IsEmpty || clamped == Crop)
            return;
        Crop = clamped;
        // Raised only after Crop is assigned, so handlers see the new value.
        CropChanged?.Invoke();
    }

    /// <summary>Finish editing. False unless the overlay is editing.</summary>
    public bool Confirm()
    {
        if (Phase != OverlayPhase.Editing)
            return false;
        Phase = OverlayPhase.Done;
        return true;
    }

    public void Cancel()
    {
        // Once ended (Done, Cancelled or split), a late cancel must not overwrite the outcome.
        if (!IsEnded)
            Phase = OverlayPhase.Cancelled;
    }

    /// <summary>Record activity (mouse move, selection, crop). Resets the relevant timeout.</summary>
    public void NoteInput() => _lastInput = _clock();

    /// <summary>How long to wait before giving up: short while selecting, longer while editing.</summary>
    public static readonly TimeSpan SelectingIdleTimeout = TimeSpan.FromMinutes(2);
    public static readonly TimeSpan EditIdleTimeout = TimeSpan.FromMinutes(20);

    /// <summary>
    /// Read fresh on each check, so the limit switches to the edit timeout as soon as the phase
    /// becomes Editing.
    /// </summary>
    public TimeSpan IdleLimit => IsEditing ? EditIdleTimeout : SelectingIdleTimeout;

    /// <summary>True once the overlay has sat idle for its timeout. <see cref="Suspend"/> withholds the verdict.</summary>
    public bool IsIdle(TimeSpan timeout) => !_suspended && (_clock() - _lastInput) >= (long)timeout.TotalMilliseconds;

    /// <summary>Suppress the timeout without forgetting it ran.</summary>
    public void Suspend() => _suspended = true;
    /// <summary>Resume and restart the clock from now, so the suspended time does not count as idle.</summary>
    public void Resume() { _suspended = false; NoteInput(); }

    /// <summary>An insertion callback currently owns the overlay's state.</summary>
    public bool Inserting { get; private set; }

    /// <summary>Mark that an insertion callback is running; must be balanced by <see cref="EndInsert"/>.</summary>
    public void BeginInsert() => Inserting = true;

    /// <summary>Defer a close while an insertion callback owns the state.</summary>
    public bool TryDeferClose()
    {
        if (!Inserting)
            return false;
        // Only one close is remembered however many are requested; EndInsert hands it back once.
        _closePending = true;
        return true;
    }

    /// <summary>End the callback; true means close runs once afterwards.</summary>
    public bool EndInsert()
    {
        // The pending flag is cleared along with Inserting, so a close requested during one
        // insertion never carries over to the next.
        Inserting = false;
        bool pending = _closePending;
        _closePending = false;
        return pending;
    }

    public (int X, int Y) ToolbarPosition((int X, int Y) toolbar)
    {
        RectI m = MonitorBounds;
        // The toolbar is placed in monitor-local space, the same space as Crop, with an 8-pixel
        // margin.
        return ToolbarPlacement.Place(Crop, toolbar, new RectI(0, 0, m.Width, m.Height), ToolbarPlacement.Gap);
    }
}
