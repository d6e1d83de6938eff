using System.Windows.Input;

namespace Clink.Screenshots.Geometry;

/// <summary>Who the keyboard belongs to for the next decision: typed text edits itself, a
/// focused button keeps its native keys, and anything else goes to the drawing surface.</summary>
internal enum OverlayKeyFocus
{
    Typing,
    Button,
    Canvas,
}

/// <summary>What the overlay does with one KeyDown: Pass leaves it unhandled, Commit and Cancel
/// end the edit, Canvas hands the key to the drawing surface, Swallow marks it handled with no
/// further effect.</summary>
internal enum OverlayKeyAction
{
    Pass,
    Commit,
    Cancel,
    Canvas,
    Swallow,
}

/// <summary>Key routing for the annotation overlay.</summary>
internal static class OverlayEditKeys
{
    public static OverlayKeyFocus Classify(Key key, bool typing, bool buttonBase, bool pressesEnter)
    {
        if (typing)
            return OverlayKeyFocus.Typing;
        // A focused button keeps its native keys; it claims Enter only when Enter presses it,
        // otherwise Enter falls through to the canvas.
        if (buttonBase && !((key == Key.Return || key == Key.Enter) && !pressesEnter))
            return OverlayKeyFocus.Button;
        return OverlayKeyFocus.Canvas;
    }

    public static OverlayKeyAction Decide(Key key, ModifierKeys mods, bool hasGesture, bool hasSelection, bool selectToolActive, OverlayKeyFocus focus, bool isRepeat)
    {
        if (focus == OverlayKeyFocus.Typing)
            return OverlayKeyAction.Pass;
        bool ctrl = mods.HasFlag(ModifierKeys.Control);
        bool alt = mods.HasFlag(ModifierKeys.Alt);
        // Alt+Enter is left to fall through to the canvas rather than committing.
        if (key == Key.Enter && !alt)
        {
            // A focused button presses itself; an auto-repeated Enter doesn't commit again.
            if (focus == OverlayKeyFocus.Button)
                return OverlayKeyAction.Pass;
            if (!isRepeat)
                return OverlayKeyAction.Commit;
            return OverlayKeyAction.Swallow;
        }
        if (key == Key.Escape && !ctrl)
        {
            // A pending gesture or selection is cancelled by the canvas itself.
            if (!hasGesture && !hasSelection && selectToolActive)
                return OverlayKeyAction.Cancel;
            return OverlayKeyAction.Canvas;
        }
        if (key == Key.Space)
        {
            // Space is swallowed unless a button has focus, so it never reaches other controls
            // while drawing. A focused button still gets it as a press.
            if (focus != OverlayKeyFocus.Button)
                return OverlayKeyAction.Swallow;
            return OverlayKeyAction.Pass;
        }
        return OverlayKeyAction.Canvas;
    }
}
