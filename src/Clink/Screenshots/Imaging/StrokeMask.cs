using System.Collections.Immutable;
using System.Windows;

namespace Clink.Screenshots.Imaging;

/// <summary>
/// The coverage of a freehand highlight: a polyline of the given width with round ends and
/// joins, anti-aliased over one pixel, clipped to the image.
/// </summary>
internal static class StrokeMask
{
    /// <summary>The pixels the stroke can touch, within <paramref name="bounds"/>; the mask's bounds.</summary>
    public static RectI BoundsOf(ImmutableArray<Point> pts, double width, RectI bounds)
    {
        if (pts.IsDefaultOrEmpty || !(width > 0)) return RectI.Empty;
        double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
        foreach (var p in pts)
        {
            minX = Math.Min(minX, p.X); minY = Math.Min(minY, p.Y);
            maxX = Math.Max(maxX, p.X); maxY = Math.Max(maxY, p.Y);
        }
        // Half the width, plus the pixel of anti-aliasing at the edge.
        var reach = width / 2 + 1;
        var box = RectI.FromLtrb(
            (int)Math.Max(int.MinValue / 4, Math.Floor(minX - reach)), (int)Math.Max(int.MinValue / 4, Math.Floor(minY - reach)),
            (int)Math.Min(int.MaxValue / 4, Math.Ceiling(maxX + reach)), (int)Math.Min(int.MaxValue / 4, Math.Ceiling(maxY + reach)));
        return box.Intersect(bounds);
    }

    public static AlphaMask Rasterize(ImmutableArray<Point> pts, double width, RectI bounds)
    {
        var box = BoundsOf(pts, width, bounds);
        if (box.IsEmpty) return AlphaMask.None;
        var coverage = new byte[box.Width * box.Height];
        var half = width / 2;
        // Each segment only paints its own neighbourhood and keeps the highest coverage, so a long
        // freehand stroke costs the area it covers, not points times pixels.
        for (var i = 0; i < pts.Length; i++)
        {
            var a = pts[i];
            var b = i + 1 < pts.Length ? pts[i + 1] : a;
            if (i + 1 == pts.Length && pts.Length > 1) break;
            var seg = RectI.FromLtrb(
                (int)Math.Floor(Math.Min(a.X, b.X) - half - 1), (int)Math.Floor(Math.Min(a.Y, b.Y) - half - 1),
                (int)Math.Ceiling(Math.Max(a.X, b.X) + half + 1), (int)Math.Ceiling(Math.Max(a.Y, b.Y) + half + 1)).Intersect(box);
            if (seg.IsEmpty) continue;
            double dx = b.X - a.X, dy = b.Y - a.Y, len2 = dx * dx + dy * dy;
            for (var y = seg.Y; y < seg.Bottom; y++)
            {
                var row = (y - box.Y) * box.Width - box.X;
                var py = y + 0.5;
                for (var x = seg.X; x < seg.Right; x++)
                {
                    var px = x + 0.5;
                    // The distance from the pixel's centre to the segment.
                    var t = len2 > 0 ? Math.Clamp(((px - a.X) * dx + (py - a.Y) * dy) / len2, 0, 1) : 0;
                    double ex = px - (a.X + t * dx), ey = py - (a.Y + t * dy);
                    var c = Math.Clamp(half + 0.5 - Math.Sqrt(ex * ex + ey * ey), 0, 1);
                    var v = (byte)Math.Round(c * 255);
                    if (v > coverage[row + x]) coverage[row + x] = v;
                }
            }
        }
        return new AlphaMask(box, coverage);
    }
}
