using System.Collections.Generic;
using System.Windows;
using Clink.Screenshots.Editing;
using Clink.Screenshots.Imaging;

namespace Clink.Screenshots.Geometry;

/// <summary>Which handle of an object a point maps to; None for the object's body or nothing.</summary>
internal enum Handle
{
    None,
    TopLeft,
    Top,
    TopRight,
    Right,
    BottomRight,
    Bottom,
    BottomLeft,
    Left,
    Start,    // line start
    End,      // line end
}

/// <summary>The object under a point and the part the click landed on.</summary>
internal sealed record HitResult(Handle Handle, EditorObject? Object)
{
    public static readonly HitResult Nothing = new(Handle.None, null);
}

/// <summary>Topmost-object and handle hit testing for the editor document.
/// All metrics stay in drawn space: viewScale converts to view px.</summary>
internal static class HitTest
{
    /// <summary>Extra pick slop in view px beyond the object's own width.</summary>
    public const double SlopDip = 6.0;
    /// <summary>Handle hit slop in view px.</summary>
    public const double HandleHitDip = 7.0;

    /// <summary>
    /// Half the stroke width is in drawn units. The slop is converted from view px, so at viewScale
    /// 2 the 6 px slop becomes 3 drawn units. The floor keeps a zero scale from dividing by zero.
    /// </summary>
    public static double Tolerance(double width, double viewScale) =>
        (width / 2.0) + (SlopDip / System.Math.Max(viewScale, 1e-6));

    public static double DistanceToSegment(Point p, Point a, Point b)
    {
        Vector ab = b - a;
        double len2 = ab.LengthSquared;
        // A degenerate segment is treated as a point to avoid dividing by a near-zero squared
        // length.
        if (len2 < 1e-18)
            return (p - a).Length;
        // Projection parameter clamped to the segment, so points beyond the ends measure to the
        // nearest endpoint.
        double t = System.Math.Clamp(Vector.Multiply(p - a, ab) / len2, 0, 1);
        return (p - (a + (ab * t))).Length;
    }

    public static double DistanceToPolyline(Point p, IReadOnlyList<Point> pts)
    {
        if (pts.Count == 0)
            return double.PositiveInfinity;
        if (pts.Count == 1)
            return (p - pts[0]).Length;
        double best = double.PositiveInfinity;
        for (int i = 1; i < pts.Count; i++)
            best = System.Math.Min(best, DistanceToSegment(p, pts[i - 1], pts[i]));
        return best;
    }

    /// <summary>Distance from a point to a rectangle's border (points inside the rect are not "on" it).</summary>
    public static double DistanceToBorder(Point p, Rect r) =>
        DistanceToPolyline(p, new[] { r.TopLeft, r.TopRight, r.BottomRight, r.BottomLeft, r.TopLeft });

    /// <summary>Bounding box of an object in drawn space, for selection and fallback hit tests.</summary>
    public static Rect Bounds(EditorObject o, System.Func<TextNote, Rect> textBounds)
    {
        switch (o)
        {
            case PenStroke s:
                return Inflated(PointsBox(s.Pts), s.Width / 2.0);
            case FreehandArrow a:
            {
                // The inflation covers at least half a head length, so a head is covered even when
                // the freehand fit returns none.
                Rect box = Inflated(PointsBox(a.Pts), System.Math.Max(a.Width / 2.0, ArrowGeometry.HeadLength(a.Width) * 0.5));
                if (!box.IsEmpty && ArrowGeometry.Freehand(a.Pts, a.Width) is { HasHead: true } head)
                {
                    // The head corners can stick out past the point box because they spread
                    // sideways from the tip.
                    box.Union(head.Tip);
                    box.Union(head.BaseLeft);
                    box.Union(head.BaseRight);
                }
                return box;
            }
            case LineShape l:
            {
                // Union with the degenerate rect at B keeps B inside the box even when A and B
                // coincide.
                Rect box = Inflated(
                    Rect.Union(new Rect(l.A, l.B), new Rect(l.B, l.B)),
                    l.Arrow ? System.Math.Max(l.Width / 2.0, ArrowGeometry.HeadLength(l.Width) * 0.5) : l.Width / 2.0);
                if (l.Arrow && ArrowGeometry.Straight(l.A, l.B, l.Width, true) is { HasHead: true } head)
                {
                    box.Union(head.Tip);
                    box.Union(head.BaseLeft);
                    box.Union(head.BaseRight);
                }
                return box;
            }
            case RectOutline r:
                return Inflated(r.R, r.Width / 2.0);
            case TextNote t:
                return textBounds(t);
            case BlurRegion b:
                return ToRect(b.R);
            case HighlightRect h:
                return ToRect(h.R);
            case HighlightStroke h:
                return Inflated(PointsBox(h.Pts), h.Width / 2.0);
            case SpotlightBox s:
                return ToRect(s.Box);
            case MagnifyBox m:
                return ToRect(m.Dest);
            case SmartEraseRect s:
                return ToRect(s.R);
            case InsertedImage i:
                return ToRect(i.Dest);
            default:
                return Rect.Empty;
        }
    }

    private static Rect ToRect(RectI r) => new(r.X, r.Y, r.Width, r.Height);

    private static Rect Inflated(Rect r, double by)
    {
        if (r.IsEmpty)
            return r;
        r.Inflate(by, by);
        return r;
    }

    private static Rect PointsBox(IReadOnlyList<Point> pts)
    {
        if (pts.Count == 0)
            return Rect.Empty;
        double minX = System.Linq.Enumerable.Min(pts, p => p.X);
        double minY = System.Linq.Enumerable.Min(pts, p => p.Y);
        double maxX = System.Linq.Enumerable.Max(pts, p => p.X);
        double maxY = System.Linq.Enumerable.Max(pts, p => p.Y);
        return new Rect(minX, minY, maxX - minX, maxY - minY);
    }

    /// <summary>Whether a point is on the visible stroke of an object (stroke tolerance for vector
    /// shapes, interior for filled raster edits).</summary>
    public static bool HitObject(EditorObject o, Point p, double viewScale, System.Func<TextNote, Rect> textBounds)
    {
        switch (o)
        {
            case PenStroke s:
                return DistanceToPolyline(p, s.Pts) <= Tolerance(s.Width, viewScale);
            case FreehandArrow a:
                return DistanceToPolyline(p, a.Pts) <= Tolerance(a.Width, viewScale)
                    || (a.Pts.Length > 0 && (p - a.Pts[^1]).Length <= ArrowGeometry.HeadLength(a.Width) * 0.6);
            case LineShape l:
                return DistanceToSegment(p, l.A, l.B) <= Tolerance(l.Width, viewScale)
                    || (l.Arrow && (p - l.B).Length <= ArrowGeometry.HeadLength(l.Width) * 0.6);
            case RectOutline r:
                return DistanceToBorder(p, r.R) <= Tolerance(r.Width, viewScale);
            case HighlightStroke h:
                return DistanceToPolyline(p, h.Pts) <= Tolerance(h.Width, viewScale);
        }
        // Filled objects and text fall back to their inflated bounds, so a click anywhere inside
        // counts as a hit.
        Rect b = Bounds(o, textBounds);
        if (b.IsEmpty)
            return false;
        b.Inflate(SlopDip / System.Math.Max(viewScale, 1e-6), SlopDip / System.Math.Max(viewScale, 1e-6));
        return b.Contains(p);
    }

    /// <summary>Topmost object under a point: vector objects first, then raster, each in reverse
    /// creation order (the most recently drawn wins).</summary>
    public static EditorObject? Topmost(DocumentState doc, Point p, double viewScale, System.Func<TextNote, Rect> textBounds)
    {
        // Vector objects are checked before any raster object, so they win even over raster edits
        // made later.
        for (int i = doc.Vector.Count - 1; i >= 0; i--)
            if (HitObject(doc.Vector[i], p, viewScale, textBounds))
                return doc.Vector[i];
        for (int i = doc.Raster.Count - 1; i >= 0; i--)
            if (HitObject(doc.Raster[i], p, viewScale, textBounds))
                return doc.Raster[i];
        return null;
    }

    /// <summary>Handle points of an object in drawn space; objects without handles move as a whole.</summary>
    public static IReadOnlyList<(Handle Handle, Point At)> HandlesOf(EditorObject o) => o switch
    {
        LineShape l => new[] { (Handle.Start, l.A), (Handle.End, l.B) },
        RectOutline r => RectHandles(r.R),
        BlurRegion b => RectHandles(ToRect(b.R)),
        HighlightRect h => RectHandles(ToRect(h.R)),
        SpotlightBox s => RectHandles(ToRect(s.Box)),
        MagnifyBox m => RectHandles(ToRect(m.Dest)),
        SmartEraseRect s => RectHandles(ToRect(s.R)),
        InsertedImage i => RectHandles(ToRect(i.Dest)),
        _ => System.Array.Empty<(Handle, Point)>(),
    };

    public static IReadOnlyList<(Handle Handle, Point At)> RectHandles(Rect r)
    {
        double mx = r.X + (r.Width / 2.0);
        double my = r.Y + (r.Height / 2.0);
        return new[]
        {
            (Handle.TopLeft, new Point(r.Left, r.Top)),
            (Handle.Top, new Point(mx, r.Top)),
            (Handle.TopRight, new Point(r.Right, r.Top)),
            (Handle.Right, new Point(r.Right, my)),
            (Handle.BottomRight, new Point(r.Right, r.Bottom)),
            (Handle.Bottom, new Point(mx, r.Bottom)),
            (Handle.BottomLeft, new Point(r.Left, r.Bottom)),
            (Handle.Left, new Point(r.Left, my)),
        };
    }

    /// <summary>Which handle of the given set the point lands on (nearest within slop), or None.</summary>
    public static Handle HitHandle(IReadOnlyList<(Handle Handle, Point At)> handles, Point p, double viewScale)
    {
        double slop = HandleHitDip / System.Math.Max(viewScale, 1e-6);
        Handle best = Handle.None;
        double bestDist = double.PositiveInfinity;
        foreach ((Handle handle, Point at) in handles)
        {
            double d = (p - at).Length;
            // When handles overlap on a tiny rect, the nearest one wins. On an exact tie, the
            // earlier handle in the list is kept.
            if (d <= slop && d < bestDist)
            {
                best = handle;
                bestDist = d;
            }
        }
        return best;
    }

    /// <summary>Full hit test: the selected object's handles first (so a handle wins over the
    /// object body), then the topmost object under the point.</summary>
    public static HitResult Hit(DocumentState doc, EditorObject? selected, Point p, double viewScale, System.Func<TextNote, Rect> textBounds)
    {
        if (selected is not null)
        {
            // Handles are tested first and may lie outside the body's own hit area, such as the
            // slop just outside a corner.
            Handle handle = HitHandle(HandlesOf(selected), p, viewScale);
            if (handle != Handle.None)
                return new HitResult(handle, selected);
        }
        EditorObject? top = Topmost(doc, p, viewScale, textBounds);
        return top is not null ? new HitResult(Handle.None, top) : HitResult.Nothing;
    }

    /// <summary>Resizes a rect by dragging one handle. With <paramref name="keepAspect"/> a corner
    /// drag keeps the original width-to-height ratio; neither side ends up below
    /// <paramref name="minSize"/>.</summary>
    public static Rect ResizeRect(Rect orig, Handle handle, Point to, bool keepAspect, double minSize = 1.0)
    {
        double left = orig.Left, top = orig.Top, right = orig.Right, bottom = orig.Bottom;
        bool adjustLeft = handle is Handle.TopLeft or Handle.Left or Handle.BottomLeft;
        bool adjustRight = handle is Handle.TopRight or Handle.Right or Handle.BottomRight;
        bool adjustTop = handle is Handle.TopLeft or Handle.Top or Handle.TopRight;
        bool adjustBottom = handle is Handle.BottomLeft or Handle.Bottom or Handle.BottomRight;
        // Only corner drags on a rect with a nonzero area keep the aspect ratio. Edge drags and
        // degenerate rects resize freely.
        if (keepAspect && (adjustLeft || adjustRight) && (adjustTop || adjustBottom) && orig.Width > 0 && orig.Height > 0)
        {
            // The opposite corner stays put: derive the dragged bound from the larger axis so the
            // cursor can push on either. Done before the bounds are replaced with the drag point.
            double fixedX = adjustLeft ? right : left;
            double fixedY = adjustTop ? bottom : top;
            double w = System.Math.Abs(to.X - fixedX);
            double h = System.Math.Abs(to.Y - fixedY);
            double aspect = orig.Width / orig.Height;
            // Whichever axis needs more room wins. For a 200x100 original dragged to a 150x100
            // offset, w/aspect is 75, which is less than 100, so w becomes 200.
            if (w / aspect > h)
                h = w / aspect;
            else
                w = h * aspect;
            // Signs come from the cursor side, so a drag past the fixed corner flips the box
            // instead of clamping it.
            double sx = to.X < fixedX ? -1 : 1;
            double sy = to.Y < fixedY ? -1 : 1;
            to = new Point(fixedX + (sx * w), fixedY + (sy * h));
        }
        if (adjustLeft)
            left = to.X;
        if (adjustRight)
            right = to.X;
        if (adjustTop)
            top = to.Y;
        if (adjustBottom)
            bottom = to.Y;
        // Normalising lets a handle dragged past its opposite edge produce a mirrored rect rather
        // than a negative size.
        double nx = System.Math.Min(left, right), nxR = System.Math.Max(left, right);
        double ny = System.Math.Min(top, bottom), nyR = System.Math.Max(top, bottom);
        if (nxR - nx < minSize)
        {
            // For a left or top drag, the far edge stays fixed and the minimum grows toward the
            // dragged side. Otherwise the near edge is kept.
            if (adjustLeft && !adjustRight)
                nx = nxR - minSize;
            else
                nxR = nx + minSize;
        }
        if (nyR - ny < minSize)
        {
            if (adjustTop && !adjustBottom)
                ny = nyR - minSize;
            else
                nyR = ny + minSize;
        }
        return new Rect(nx, ny, nxR - nx, nyR - ny);
    }
}
