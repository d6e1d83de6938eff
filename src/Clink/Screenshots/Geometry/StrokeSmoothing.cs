using System.Windows;

namespace Clink.Screenshots.Geometry;

/// <summary>Brush stroke smoothing by iterative Chaikin corner-cutting, plus per-stroke diagnostics
/// (total turning, bending energy, peak turning) and minimum-distance decimation.</summary>
internal static class StrokeSmoothing
{
    public static List<Point> Chaikin(IReadOnlyList<Point> pts, int iterations)
    {
        List<Point> cur = pts.ToList();
        // Fewer than three points have no corner to cut and are returned unchanged. Each pass
        // roughly doubles the point count.
        for (int it = 0; it < iterations && cur.Count >= 3; it++)
        {
            // The first and last points are kept exactly, and the quarter points next to them are
            // left out, so the stroke still starts and ends where it was drawn.
            var next = new List<Point>(cur.Count * 2) { cur[0] };
            for (int i = 0; i < cur.Count - 1; i++)
            {
                Point p = cur[i], q = cur[i + 1];
                var r = new Point(0.75 * p.X + 0.25 * q.X, 0.75 * p.Y + 0.25 * q.Y);
                var s = new Point(0.25 * p.X + 0.75 * q.X, 0.25 * p.Y + 0.75 * q.Y);
                if (i > 0)
                    next.Add(r);
                if (i < cur.Count - 2)
                    next.Add(s);
            }
            next.Add(cur[cur.Count - 1]);
            cur = next;
        }
        return cur;
    }

    /// <summary>Sum of |turning| over consecutive segment pairs with non-zero length (radians).</summary>
    public static double TotalTurning(IReadOnlyList<Point> pts)
    {
        double sum = 0;
        for (int i = 1; i + 1 < pts.Count; i++)
        {
            Vector a = pts[i] - pts[i - 1], b = pts[i + 1] - pts[i];
            // Segments of near-zero length have no direction, so turns next to repeated points are
            // skipped.
            if (a.LengthSquared < 1e-18 || b.LengthSquared < 1e-18)
                continue;
            // Atan2 of the cross and dot products gives the signed turn in (-π, π]; a right angle
            // adds π/2.
            sum += Math.Abs(Math.Atan2(a.X * b.Y - a.Y * b.X, a.X * b.X + a.Y * b.Y));
        }
        return sum;
    }

    /// <summary>Sum of turning²: bending-energy proxy.</summary>
    public static double BendingEnergy(IReadOnlyList<Point> pts)
    {
        double sum = 0;
        for (int i = 1; i + 1 < pts.Count; i++)
        {
            Vector a = pts[i] - pts[i - 1], b = pts[i + 1] - pts[i];
            if (a.LengthSquared < 1e-18 || b.LengthSquared < 1e-18)
                continue;
            double t = Math.Atan2(a.X * b.Y - a.Y * b.X, a.X * b.X + a.Y * b.Y);
            sum += t * t;
        }
        return sum;
    }

    /// <summary>Peak |turning| at an interior point: shows whether a single sharp corner survived.</summary>
    public static double MaxTurning(IReadOnlyList<Point> pts)
    {
        double max = 0;
        for (int i = 1; i + 1 < pts.Count; i++)
        {
            Vector a = pts[i] - pts[i - 1], b = pts[i + 1] - pts[i];
            if (a.LengthSquared < 1e-18 || b.LengthSquared < 1e-18)
                continue;
            max = Math.Max(max, Math.Abs(Math.Atan2(a.X * b.Y - a.Y * b.X, a.X * b.X + a.Y * b.Y)));
        }
        return max;
    }

    /// <summary>Minimum-distance decimation; the endpoint is kept even if it would fail the distance test.</summary>
    public static List<Point> Decimate(IReadOnlyList<Point> pts, double minDistance)
    {
        var kept = new List<Point>();
        foreach (Point p in pts)
        {
            if (kept.Count == 0 || (p - kept[kept.Count - 1]).Length >= minDistance)
                kept.Add(p);
        }
        // The last point is added even if it is closer than minDistance, so the kept stroke still
        // reaches the real end. An empty input returns empty before the indexing.
        if (pts.Count > 1 && kept[kept.Count - 1] != pts[pts.Count - 1])
            kept.Add(pts[pts.Count - 1]);
        return kept;
    }
}
