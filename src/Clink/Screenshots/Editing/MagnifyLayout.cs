using System;
using Clink.Screenshots.Geometry;
using Clink.Screenshots.Imaging;

namespace Clink.Screenshots.Editing;

// Placement of a magnifier's destination so it stays inside the screenshot while
// repositioning and while its zoom is being set.
internal static class MagnifyLayout
{
    public const int Gap = 12;   // minimum clearance between source and destination

    public const int MinSide = 8;

    private static (int w, int h) SizeFor(RectI source, double zoom, RectI bounds)
    {
        // Each side is at least one pixel before dividing, so a zero-sized source still gives a
        // valid, nonzero ratio below.
        double w = Math.Max(1, source.Width * zoom), h = Math.Max(1, source.Height * zoom);
        // Scales down uniformly, never up, so the zoomed size fits the bounds and keeps its
        // aspect; e.g. 100x50 at zoom 4 into 300x300 gives f = 0.75, so 300x150.
        double f = Math.Min(1, Math.Min(bounds.Width / w, bounds.Height / h));
        if (f < 1) { w *= f; h *= f; }
        return (Math.Max(1, (int)Math.Round(w)), Math.Max(1, (int)Math.Round(h)));
    }

    /// <summary>First fit among right/below/left/above the source, else a clamped overlap spot.</summary>
    public static RectI PlaceDest(RectI source, double zoom, RectI bounds)
    {
        var (w, h) = SizeFor(source, zoom, bounds);
        // Largest top-left that keeps the destination inside; zero when it is as wide or tall as
        // the bounds.
        int maxX = Math.Max(0, bounds.Width - w), maxY = Math.Max(0, bounds.Height - h);
        RectI[] candidates =
        {
            new RectI(source.Right + Gap, Math.Clamp(source.Y, 0, maxY), w, h),
            new RectI(Math.Clamp(source.X, 0, maxX), source.Bottom + Gap, w, h),
            new RectI(source.X - Gap - w, Math.Clamp(source.Y, 0, maxY), w, h),
            new RectI(Math.Clamp(source.X, 0, maxX), source.Y - Gap - h, w, h),
        };
        // The order of the candidates sets the preference; the first one fully inside the bounds
        // wins.
        foreach (var c in candidates) if (bounds.Contains(c)) return c;
        // When no side fits, the destination sits over the source's own corner, clamped so it
        // stays in bounds.
        return new RectI(Math.Clamp(source.X, 0, maxX), Math.Clamp(source.Y, 0, maxY), w, h);
    }

    /// <summary>Re-size the destination keeping its centre, clamped into bounds.</summary>
    public static RectI WithZoom(RectI dest, RectI source, double zoom, RectI bounds)
    {
        var (w, h) = SizeFor(source, zoom, bounds);
        // Keeps the current centre so the zoom changes in place instead of growing from the
        // top-left.
        int cx = dest.X + dest.Width / 2, cy = dest.Y + dest.Height / 2;
        int x = Math.Clamp(cx - w / 2, 0, Math.Max(0, bounds.Width - w));
        int y = Math.Clamp(cy - h / 2, 0, Math.Max(0, bounds.Height - h));
        return new RectI(x, y, w, h);
    }

    /// <summary>
    /// Resize the popped-out magnifier by an edge/corner drag, snapping the rectangle to
    /// the source's aspect. A corner keeps its opposite corner; a straight edge stays centred on
    /// the edge it left and fits height/width to the aspect.
    /// </summary>
    public static RectI ResizeDest(RectI source, RectI dest, Handle handle, System.Windows.Point to)
    {
        // The source's aspect is used when it has area; otherwise the destination's own aspect is
        // kept so the divisions below stay finite.
        var aspect = source.Width > 0 && source.Height > 0
            ? (double)source.Width / source.Height
            : (double)dest.Width / Math.Max(1, dest.Height);
        var src = new System.Windows.Rect(dest.X, dest.Y, dest.Width, dest.Height);
        var free = HitTest.ResizeRect(src, handle, to, true, MinSide);
        bool horizontal = handle is Handle.Top or Handle.Bottom;
        bool vertical = handle is Handle.Right or Handle.Left;

        double w = free.Width, h = free.Height;
        // A top or bottom edge drag sets the height and derives the width; any other handle
        // derives the height from the width.
        if (horizontal) w = h * aspect; else h = w / aspect;
        // The minimum is applied on both axes in turn, so the smaller side ends up at least
        // MinSide while the aspect holds.
        if (w < MinSide) { w = MinSide; h = w / aspect; }
        if (h < MinSide) { h = MinSide; w = h * aspect; }

        // Left-side handles keep the right edge fixed and top-side handles keep the bottom fixed,
        // so the opposite corner stays put.
        double x = handle is Handle.TopLeft or Handle.BottomLeft or Handle.Left ? src.Right - w : src.Left;
        double y = handle is Handle.TopLeft or Handle.TopRight or Handle.Top ? src.Bottom - h : src.Top;
        // Straight edges re-centre along the other axis because that side's length changed to
        // match the aspect.
        if (vertical) y = src.Top + (src.Height - h) / 2;
        if (horizontal) x = src.Left + (src.Width - w) / 2;

        int rx = (int)Math.Round(x), ry = (int)Math.Round(y);
        return new RectI(rx, ry, Math.Max(1, (int)Math.Round(w)), Math.Max(1, (int)Math.Round(h)));
    }

    public static RectI MoveSource(RectI source, int dx, int dy, RectI bounds)
    {
        // Moves only; the size never changes, and the result is clamped so the source stays within
        // the bounds.
        int x = Math.Clamp(source.X + dx, 0, Math.Max(0, bounds.Width - source.Width));
        int y = Math.Clamp(source.Y + dy, 0, Math.Max(0, bounds.Height - source.Height));
        return new RectI(x, y, source.Width, source.Height);
    }
}
