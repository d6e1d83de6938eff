using System.Windows;

namespace Clink.Services;

/// <summary>Where a window goes during a quiet launch so that it stays out of sight.</summary>
internal static class QuietPlacement {
    /// <summary>How far past the right edge the window is put by default.</summary>
    public const double Margin = 200;

    /// <summary>A point past the right edge of the virtual screen, at its top. A negative margin counts as zero.</summary>
    public static Point OffScreen(Rect virtualScreen, Size windowSize, double margin = Margin) =>
        new Point(virtualScreen.Right + System.Math.Max(0, margin), virtualScreen.Top);

    /// <summary>The top-right pixel of the rightmost monitor that has a size, or null when there is none.</summary>
    public static Point? Sliver(System.Collections.Generic.IReadOnlyList<Rect> monitors, Size windowSize) {
        Rect? v = null;
        // Zero-sized monitors are skipped so a disconnected display does not win as rightmost.
        foreach (var m in monitors) if (m.Width > 0 && m.Height > 0 && (v is null || m.Right > v.Value.Right)) v = m;
        if (v is not { } r) return null;
        // Right - 1 is the last pixel column still on the monitor, so the window shows at most one
        // column.
        return new Point(r.Right - 1, r.Top);
    }

    /// <summary>Whether the window lies wholly outside the virtual screen.</summary>
    public static bool IsOffScreen(Rect virtualScreen, Rect window) => !window.IntersectsWith(virtualScreen);
}
