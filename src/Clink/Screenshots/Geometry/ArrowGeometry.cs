using System.Windows;
using System.Collections.Generic;

namespace Clink.Screenshots.Geometry;

/// <summary>Arrowhead and freehand-path geometry.</summary>
internal static class ArrowGeometry
{
    /// <summary>
    /// Half the apex angle of the head, so the head is 50 degrees wide at the tip.
    /// </summary>
    public const double HeadHalfAngleDegrees = 25;
    /// <summary>The shaft is cut this multiple of the head length back from the tip, so it ends
    /// inside the head instead of sticking out of it.</summary>
    private const double ShaftOverlap = 0.8;

    /// <summary>Length of the head: a multiple of the shaft width, floored for thin strokes.</summary>
    public static double HeadLength(double width) => System.Math.Max(10, width * 4.5);

    /// <summary>Tip and the two base corners of a head pointing along <paramref name="dir"/>
    /// (unit vector, tip at <paramref name="tip"/>).</summary>
    public static (Point Tip, Point BaseLeft, Point BaseRight) Head(Point tip, Vector dir, double width)
    {
        double len = HeadLength(width);
        // Half the base width. With a width of 4, len is 18 and tan(25°) is about 0.466, so
        // halfBase is about 8.4.
        double halfBase = len * System.Math.Tan(HeadHalfAngleDegrees * System.Math.PI / 180.0);
        Point baseMid = new(tip.X - (dir.X * len), tip.Y - (dir.Y * len));
        // Rotating dir a quarter turn gives the axis the two base corners are spread along.
        Vector perp = new(-dir.Y, dir.X);
        return (tip,
                new Point(baseMid.X + (perp.X * halfBase), baseMid.Y + (perp.Y * halfBase)),
                new Point(baseMid.X - (perp.X * halfBase), baseMid.Y - (perp.Y * halfBase)));
    }

    /// <summary>Total arc length of a polyline.</summary>
    public static double Length(IReadOnlyList<Point> pts)
    {
        double len = 0;
        for (int i = 1; i < pts.Count; i++)
            len += (pts[i] - pts[i - 1]).Length;
        return len;
    }

    /// <summary>Equal-spacing resample: points every <paramref name="step"/> along the arc,
    /// first point kept.</summary>
    public static List<Point> Resample(IReadOnlyList<Point> pts, double step)
    {
        var result = new List<Point>();
        if (pts.Count == 0)
            return result;
        result.Add(pts[0]);
        double carried = 0;        // arc travelled since the last emitted point
        for (int i = 1; i < pts.Count; i++)
        {
            Point from = pts[i - 1];
            Vector d = pts[i] - from;
            double segLen = d.Length;
            // Zero-length segments, such as repeated pointer samples, would divide by zero below.
            if (segLen <= 0)
                continue;
            // This is the distance into the current segment where the next emitted point falls. It
            // picks up the leftover arc that the previous segment carried over.
            double dist = step - carried;
            for (; dist <= segLen; dist += step)
                result.Add(from + (d * (dist / segLen)));
            // Arc already walked past the last point emitted in this segment, carried into the
            // next segment. When the segment is shorter than the remaining gap, this adds the
            // whole segment length.
            carried = segLen - (dist - step);
        }
        // Keep the true endpoint (it is what the head is derived from), dropping a resample
        // of it that landed within float noise.
        if (pts.Count > 1 && (result[result.Count - 1] - pts[pts.Count - 1]).Length > 1e-9)
            result.Add(pts[pts.Count - 1]);
        return result;
    }

    /// <summary>Head direction of a freehand stroke, fitted to the final stretch of the trail.
    /// Short strokes fall back to the start-to-end chord.</summary>
    public static Vector? FreehandDirection(IReadOnlyList<Point> pts, double width)
    {
        double total = Length(pts);
        // Too little travel to give a meaningful direction, so no head is drawn.
        if (pts.Count < 2 || total < 2)
            return null;
        double head = HeadLength(width);
        Vector? chord = Direction(pts[0], pts[pts.Count - 1]);
        if (total < head)
            return chord ?? Direction(pts[0], FarthestFrom(pts, pts[0]));
        var r = Resample(pts, 2);
        // The tail is three head lengths long, at least 12, and at most 40% of the stroke. With a
        // head of 18 and a total of 100, the window is min(54, 40) = 40.
        double window = System.Math.Min(System.Math.Max(3 * head, 12), 0.4 * total);
        // Short strokes still get a window of up to 12 (or the whole stroke). This overrides the
        // 40% cap.
        window = System.Math.Max(window, System.Math.Min(12, total));
        double limit = total - window;
        var tail = new List<Point>();
        double walked = 0;
        for (int i = 0; i < r.Count; i++)
        {
            if (i > 0)
                walked += (r[i] - r[i - 1]).Length;
            // The epsilon keeps a point that sits exactly on the window start despite rounding in
            // the walked sum.
            if (walked >= limit - 1e-9)
                tail.Add(r[i]);
        }
        if (tail.Count < 2)
            return chord;
        // Total least squares: the direction the tail is spread along, resolved so it keeps
        // pointing where the pen travelled.
        double mx = System.Linq.Enumerable.Average(tail, p => p.X), my = System.Linq.Enumerable.Average(tail, p => p.Y);
        double sxx = 0, syy = 0, sxy = 0;
        foreach (Point p in tail)
        {
            double dx = p.X - mx;
            double dy = p.Y - my;
            sxx += dx * dx;
            syy += dy * dy;
            sxy += dx * dy;
        }
        if (sxx + syy < 1e-9)
            return chord;
        // Angle of the principal axis of the tail's scatter. Only its line is known, not its
        // sense, which is why the sign is resolved below.
        double a = 0.5 * System.Math.Atan2(2 * sxy, sxx - syy);
        var dir = new Vector(System.Math.Cos(a), System.Math.Sin(a));
        Vector travel = tail[tail.Count - 1] - tail[0];
        // The fitted axis could point either way. Flipping it to agree with the net tail travel
        // makes the head face the way the pen moved.
        return Vector.Multiply(dir, travel) < 0 ? -dir : dir;
    }

    private static Point FarthestFrom(IReadOnlyList<Point> pts, Point p) =>
        System.Linq.Enumerable.First(System.Linq.Enumerable.OrderByDescending(pts, q => (q - p).LengthSquared));

    /// <summary>Unit direction from <paramref name="a"/> to <paramref name="b"/>, or null when the
    /// two points coincide.</summary>
    public static Vector? Direction(Point a, Point b)
    {
        Vector d = b - a;
        double len = d.Length;
        return len < 1e-9 ? null : d / len;
    }

    /// <summary>The polyline cut at <paramref name="length"/> of arc from its start,
    /// interpolating the last segment; the first point is kept.</summary>
    public static List<Point> CutAtLength(IReadOnlyList<Point> pts, double length)
    {
        var result = new List<Point>();
        if (pts.Count == 0)
            return result;
        result.Add(pts[0]);
        if (length <= 0)
            return result;
        double walked = 0;
        for (int i = 1; i < pts.Count; i++)
        {
            double segLen = (pts[i] - pts[i - 1]).Length;
            // A segment that reaches the target length is cut inside itself. If length exceeds the
            // total arc, the whole polyline comes back unchanged.
            if ((walked + segLen) >= length)
            {
                // A zero-length segment can only meet the condition when walked already equals
                // length, so the point is just its start.
                double t = segLen <= 0 ? 0 : (length - walked) / segLen;
                result.Add(pts[i - 1] + ((pts[i] - pts[i - 1]) * t));
                return result;
            }
            walked += segLen;
            result.Add(pts[i]);
        }
        return result;
    }

    /// <summary>Freehand result: the smoothed stroke cut back by the head overlap, plus a head at
    /// the last point along the fitted direction.</summary>
    public static ArrowShape Freehand(IReadOnlyList<Point> pts, double width)
    {
        if (pts.Count == 0)
            return new ArrowShape(System.Array.Empty<Point>(), false, default, default, default);
        // The head uses the raw points, both for its direction and for the tip, so the tip stays
        // at the true last sample. Only the shaft is smoothed.
        var smoothed = StrokeSmoothing.Chaikin(pts, 2);
        if (FreehandDirection(pts, width) is not { } shaft)
            return new ArrowShape(smoothed.ToArray(), false, pts[pts.Count - 1], pts[pts.Count - 1], pts[pts.Count - 1]);
        double head = HeadLength(width);
        // The shaft ends 0.8 head lengths before the end of the smoothed arc so it is hidden under
        // the head. A negative length leaves just the first point.
        var body = CutAtLength(smoothed, Length(smoothed) - (ShaftOverlap * head));
        var (tip, baseLeft, baseRight) = Head(pts[pts.Count - 1], shaft, width);
        return new ArrowShape(body.ToArray(), true, tip, baseLeft, baseRight);
    }

    /// <summary>Straight-line result. Without an arrow, or for a segment too short to carry a
    /// head, the plain segment comes back with no head.</summary>
    public static ArrowShape Straight(Point a, Point b, double width, bool arrow)
    {
        Vector? dir = Direction(a, b);
        // Segments under 2 units get no head, matching the minimum travel used for freehand
        // strokes.
        if (!arrow || dir is null || (b - a).Length < 2)
            return new ArrowShape(new[] { a, b }, false, b, b, b);
        double len = (b - a).Length;
        // The neck is clamped at a, so on a line shorter than the overlap the shaft shrinks to a
        // point instead of reversing past the start.
        Point neck = a + (dir.Value * System.Math.Max(0, len - (ShaftOverlap * HeadLength(width))));
        var (tip, baseLeft, baseRight) = Head(b, dir.Value, width);
        return new ArrowShape(new[] { a, neck }, true, tip, baseLeft, baseRight);
    }
}
