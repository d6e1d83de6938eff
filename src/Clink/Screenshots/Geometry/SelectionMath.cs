using System.Globalization;
using Clink.Screenshots.Imaging;
using Clink.Services.Localization;

namespace Clink.Screenshots.Geometry;

/// <summary>The geometry of the screenshot overlay, independent of any UI framework. Everything here works in one coordinate
/// space: the virtual desktop's device pixels; the DIP helpers convert to and from the overlay's own space.</summary>
internal static class SelectionMath
{
    /// <summary>Smallest band, per side in device pixels, that counts as a drag. Smaller bands commit nothing.</summary>
    public const int MinDragSize = 3;

    /// <summary>The bounding rectangle of all monitor rectangles (virtual-desktop device pixels).</summary>
    public static RectI VirtualBounds(IEnumerable<RectI> monitors)
    {
        RectI bounds = RectI.Empty;
        foreach (RectI r in monitors)
            bounds = bounds.Union(r);
        return bounds;
    }

    /// <summary>The crop rectangle from two drag corners (in any order) — the one left in hand when the drag ends.</summary>
    public static RectI Normalize(int x1, int y1, int x2, int y2) => RectI.FromCorners(x1, y1, x2, y2);

    /// <summary>The band swept from <paramref name="anchorX"/>,<paramref name="anchorY"/> to a corner. Clamping it to
    /// the virtual bounds is <see cref="Clamp"/>'s job.</summary>
    public static RectI Band(int anchorX, int anchorY, int x, int y) => RectI.FromCornerPixels(anchorX, anchorY, x, y);

    /// <summary>The part of a drag band that lies within the virtual bounds. A release outside still commits the part
    /// inside; a band entirely outside comes back empty.</summary>
    public static RectI Clamp(RectI r, RectI virtualBounds) => r.Intersect(virtualBounds);

    /// <summary>The release corner for a square drag: the larger of the two drag distances, limited by the room left
    /// towards the bounds on both axes, so the square stays inside them.</summary>
    public static (int X, int Y) SquareCorner(int anchorX, int anchorY, int x, int y, RectI bounds)
    {
        int dx = x - anchorX;
        int dy = y - anchorY;
        // Direction comes from the release point; where it coincides with the anchor, down-right.
        int sx = dx < 0 ? -1 : 1;
        int sy = dy < 0 ? -1 : 1;
        // Right and Bottom are exclusive, hence the -1: the far corner must stay on a real pixel.
        // With bounds 0..1920 and anchor 1900, at most 19 steps to the right.
        int limit = Math.Min(
            sx > 0 ? bounds.Right - 1 - anchorX : anchorX - bounds.X,
            sy > 0 ? bounds.Bottom - 1 - anchorY : anchorY - bounds.Y);
        // The result is never negative, so an anchor on the edge gives a zero-size square instead
        // of flipping direction.
        int steps = Math.Max(0, Math.Min(Math.Max(Math.Abs(dx), Math.Abs(dy)), limit));
        return (anchorX + sx * steps, anchorY + sy * steps);
    }

    /// <summary>The monitor index a rectangle lives on: the one it overlaps most. A rectangle that overlaps none
    /// goes to the monitor nearest its midpoint.</summary>
    public static int MonitorIndexOf(RectI r, IReadOnlyList<RectI> monitors)
    {
        int index = -1;
        // Starting from zero means a monitor must overlap by at least one pixel to win; ties go to
        // the lower index.
        long best = 0;
        for (int i = 0; i < monitors.Count; i++)
        {
            long overlap = r.Intersect(monitors[i]).Area;
            if (overlap > best)
            {
                best = overlap;
                index = i;
            }
        }
        // The midpoint rounds toward zero, e.g. X=10, Width=5 gives 12.
        return index >= 0 ? index : MonitorIndexAt(r.X + r.Width / 2, r.Y + r.Height / 2, monitors);
    }

    /// <summary>The game a result is about, if any: the recorded game, when its recorded monitor intersects the
    /// result's rectangle. Absent, blank, or elsewhere gives <c>null</c>.</summary>
    public static string? GameFor(string? game, RectI? recordedMonitor, RectI rect)
    {
        if (string.IsNullOrWhiteSpace(game) || recordedMonitor is not { } m || !m.Intersects(rect))
            return null;
        return game;
    }

    /// <summary>Whether two monitor layouts are the same rectangles, order-insensitive. A mere reorder is not a
    /// change of layout.</summary>
    public static bool SameLayout(IEnumerable<RectI> a, IEnumerable<RectI> b) =>
        a.OrderBy(r => r.X).ThenBy(r => r.Y).ThenBy(r => r.Width).ThenBy(r => r.Height)
            .SequenceEqual(b.OrderBy(r => r.X).ThenBy(r => r.Y).ThenBy(r => r.Width).ThenBy(r => r.Height));

    /// <summary>The monitor containing a point, else the nearest by distance to its rectangle; <c>-1</c> when there
    /// are no monitors.</summary>
    public static int MonitorIndexAt(int x, int y, IReadOnlyList<RectI> monitors)
    {
        int best = -1;
        long bestDistance = long.MaxValue;
        for (int i = 0; i < monitors.Count; i++)
        {
            RectI m = monitors[i];
            if (m.Contains(x, y))
                return i;
            // The distance is measured to the nearest inside pixel, Right-1 and Bottom-1, because
            // those edges are exclusive. Squared distances are kept in long, so nothing overflows.
            long dx = x < m.X ? m.X - x : x >= m.Right ? x - (m.Right - 1) : 0;
            long dy = y < m.Y ? m.Y - y : y >= m.Bottom ? y - (m.Bottom - 1) : 0;
            long d = dx * dx + dy * dy;
            if (d < bestDistance)
            {
                bestDistance = d;
                best = i;
            }
        }
        return best;
    }

    /// <summary>Splits a selection by the monitors it crosses, with each part also in its own monitor's pixel space.
    /// The seams are the monitor boundaries. Parts are in monitor order.</summary>
    public static IReadOnlyList<MonitorPart> SplitByMonitor(RectI selection, IReadOnlyList<RectI> monitors)
    {
        var parts = new List<MonitorPart>();
        // An empty selection gives no parts, which the caller treats as cancelled.
        if (selection.IsEmpty)
            return parts;
        for (int i = 0; i < monitors.Count; i++)
        {
            RectI overlap = selection.Intersect(monitors[i]);
            if (overlap.IsEmpty)
                continue;
            RectI local = overlap.Offset(-monitors[i].X, -monitors[i].Y);
            parts.Add(new MonitorPart(i, overlap, local));
        }
        return parts;
    }

    /// <summary>Device pixels to DIPs relative to an origin, and back.</summary>
    public static double PxToDip(int px, int origin, double scale) => (px - origin) / scale;
    /// <summary>
    /// Rounding away from zero makes a half pixel land the same way on either side of the origin,
    /// e.g. 2.5 → 3 and -2.5 → -3.
    /// </summary>
    public static int DipToPx(double dip, int origin, double scale) => origin + (int)Math.Round(dip * scale, MidpointRounding.AwayFromZero);

    /// <summary>A device-pixel rect to DIP space relative to the monitor's origin.</summary>
    public static DipRect ToDip(RectI r, RectI monitor, double scale) =>
        new(PxToDip(r.X, monitor.X, scale), PxToDip(r.Y, monitor.Y, scale), r.Width / scale, r.Height / scale);
    public static RectI DipToPx(DipRect r, RectI monitor, double scale) =>
        RectI.FromLtrb(DipToPx(r.X, monitor.X, scale), DipToPx(r.Y, monitor.Y, scale), DipToPx(r.Right, monitor.X, scale), DipToPx(r.Bottom, monitor.Y, scale));

    /// <summary>The "W x H" size label for a crop.</summary>
    public static string SizeLabel(RectI r) => SizeLabel(r.Width, r.Height);
    public static string SizeLabel(int width, int height) =>
        L.T("{width} x {height}", ("width", width.ToString(CultureInfo.InvariantCulture)),
            ("height", height.ToString(CultureInfo.InvariantCulture)));

    /// <summary>Where the size label goes: above the crop's top-left, falling back to just inside its top edge when there's
    /// no room above, and clamped inside <paramref name="areaWidth"/> × <paramref name="areaHeight"/>. Coordinates are
    /// relative to the overlay window (the crop and the label share it).</summary>
    public static (double X, double Y) PlaceLabel(DipRect selection, double labelWidth, double labelHeight, double areaWidth, double areaHeight, double gap = 4)
    {
        double y = selection.Y - labelHeight - gap;
        if (y < 0)
            y = selection.Y + gap;
        double x = selection.X;
        // If the label is wider than the area, Min goes negative and Max pins it at 0: the left
        // edge wins.
        x = Math.Max(0, Math.Min(x, areaWidth - labelWidth));
        y = Math.Max(0, Math.Min(y, areaHeight - labelHeight));
        return (x, y);
    }

    /// <summary>Place the editor's loupe beside the pointer, flipping to whichever side has room and clamping into the screen —
    /// so edit-mode zoom appears where you're looking instead of fixed in a corner. All values in DIPs, overlay-local.</summary>
    public static (double X, double Y) PlaceLoupe(double pointerX, double pointerY, double width, double height, double areaWidth, double areaHeight, double offset = 24)
    {
        double x = pointerX + offset;
        double y = pointerY + offset;
        if (x + width > areaWidth)
            x = pointerX - offset - width;
        if (y + height > areaHeight)
            y = pointerY - offset - height;
        // The inner Max(0, …) keeps a loupe larger than the area pinned at 0 instead of being
        // pushed off-screen.
        x = Math.Max(0, Math.Min(x, Math.Max(0, areaWidth - width)));
        y = Math.Max(0, Math.Min(y, Math.Max(0, areaHeight - height)));
        return (x, y);
    }

}

/// <summary>A rectangle in device-independent pixels, for the overlay's WPF drawing.</summary>
internal readonly record struct DipRect(double X, double Y, double Width, double Height)
{
    public double Right => X + Width;
    public double Bottom => Y + Height;
}

/// <summary>One monitor's slice of a split selection: its index, its overlap in virtual space, and that same overlap in the
/// monitor's own pixel space.</summary>
internal readonly record struct MonitorPart(int Index, RectI Global, RectI Local);
