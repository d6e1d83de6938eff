using System;
using System.Collections.Generic;

namespace Clink.Services;

/// <summary>Per-window classification for quiet launch, kept apart from the native calls so it can be tested.</summary>
internal static class QuietWindows {
    private const uint WS_CHILD = 0x40000000;

    /// <summary>The atom of the standard dialog class, <c>#32770</c>.</summary>
    public const int DialogAtom = 32770;

    /// <summary>Classifies a window, in this order: message-only windows and child windows are not top-level; a window
    /// created while an overlay is being built is an overlay; a standard dialog is ours; the WPF notification windows
    /// matched by exact title are foreign; a <c>HwndWrapper[</c> class is ours; anything else is foreign.</summary>
    public static QuietWindowKind Classify(
        bool messageOnly, uint style, int classAtom, string className, string? title, bool creatingOverlay = false) {
        // Checks run in the documented order; moving the overlay test above this line would treat
        // child windows as overlays.
        if (messageOnly || (style & WS_CHILD) != 0) return QuietWindowKind.NotTopLevel;
        if (creatingOverlay) return QuietWindowKind.Overlay;
        // The atom is checked first; the class name covers callers that only have the name string.
        if (classAtom == DialogAtom || className == "#32770") return QuietWindowKind.Ours;
        // These WPF helper windows also carry an HwndWrapper class, so they must be excluded
        // before the prefix test below.
        if (title is "SystemResourceNotifyWindow" or "MediaContextNotificationWindow") return QuietWindowKind.Foreign;
        if (className != null && className.StartsWith("HwndWrapper[", StringComparison.Ordinal)) return QuietWindowKind.Ours;
        return QuietWindowKind.Foreign;
    }

    /// <summary>Whether a window is a real, visible, uncloaked window of another process that can be brought forward.</summary>
    public static bool IsUsableTarget(bool exists, bool visible, bool cloaked, bool ownProcess) =>
        exists && visible && !cloaked && !ownProcess;
}

/// <summary>The decision behind handing the foreground back during a quiet launch, held apart from Win32 so the whole
/// transition is testable.</summary>
internal sealed class QuietForegroundGuard {
    public const int MaxRestores = 5;
    public const long WindowMs = 1000;

    public QuietForegroundGuard() { }

    /// <summary>The window we take the foreground back FROM, or 0 when there is none to hand back to.</summary>
    public nint LastOther { get; private set; }

    /// <summary><paramref name="hwnd"/> is the window that became foreground; <paramref name="currentForeground"/> is
    /// what is foreground now, because by then the user may already have moved on and a restore would wrestle the
    /// foreground away from them.</summary>
    public (QuietForegroundAction Action, nint Target) OnForeground(
        nint hwnd, bool ownProcess, bool overlay, bool hidden,
        Func<nint, bool> isUsable, nint currentForeground, long nowMs
    ) {
        // A null handle carries no window to remember or restore.
        if (hwnd == 0) return (QuietForegroundAction.None, 0);
        // Every foreground change to another process updates the target, so the latest foreign
        // window is the one restored.
        if (!ownProcess) { LastOther = hwnd; return (QuietForegroundAction.Remembered, 0); }
        if (overlay) return (QuietForegroundAction.Exempt, 0);
        if (!hidden) return (QuietForegroundAction.None, 0);          // already visible
        // Stale means the user has already moved the foreground elsewhere; restoring would take it
        // back from them.
        if (currentForeground != hwnd) return (QuietForegroundAction.Stale, 0);

        // Re-validate at use time: the window may have died since it was remembered.
        if (LastOther == 0 || LastOther == hwnd || !isUsable(LastOther)) {
            // Clearing prevents retrying a dead or self-referencing target on each later event.
            LastOther = 0;
            return (QuietForegroundAction.NothingToRestore, 0);
        }

        while (_restores.Count > 0 && nowMs - _restores.Peek() >= WindowMs) _restores.Dequeue();
        // A throttled call does not enqueue, so it does not extend the window.
        if (_restores.Count >= MaxRestores) return (QuietForegroundAction.Throttled, 0);

        _restores.Enqueue(nowMs);
        return (QuietForegroundAction.Restore, LastOther);
    }

    /// <summary>
    /// Clears both the target and the restore history, so the throttle starts fresh.
    /// </summary>
    public void Reset() { LastOther = 0; _restores.Clear(); }

    private readonly Queue<long> _restores = new();
}
