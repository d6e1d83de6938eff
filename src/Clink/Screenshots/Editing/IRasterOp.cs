using System;
using System.Collections.Immutable;
using System.Linq;
using System.Windows;
using Clink.Screenshots.Geometry;
using Clink.Screenshots.Imaging;

namespace Clink.Screenshots.Editing;

/// <summary>
/// Every method returns a new record, and a kind a method does not handle comes back as it is, or
/// null from WithColor and WithWidth.
/// </summary>
internal static class ObjectOps
{
    /// <summary><paramref name="o"/> moved by <c>(<paramref name="dx"/>,
    /// <paramref name="dy"/>)</c>. Pure geometry; every other field is carried.</summary>
    public static EditorObject Translate(this EditorObject o, double dx, double dy) => o switch
    {
        PenStroke r => r with { Pts = r.Pts.Select(p => new Point(p.X + dx, p.Y + dy)).ToImmutableArray() },
        LineShape r => r with { A = new Point(r.A.X + dx, r.A.Y + dy), B = new Point(r.B.X + dx, r.B.Y + dy) },
        FreehandArrow r => r with { Pts = r.Pts.Select(p => new Point(p.X + dx, p.Y + dy)).ToImmutableArray() },
        RectOutline r => r with { R = new System.Windows.Rect(r.R.X + dx, r.R.Y + dy, r.R.Width, r.R.Height) },
        TextNote r => r with { Origin = new Point(r.Origin.X + dx, r.Origin.Y + dy) },
        BlurRegion r => r with { R = r.R.Offset((int)Math.Round(dx), (int)Math.Round(dy)) },
        HighlightRect r => r with { R = r.R.Offset((int)Math.Round(dx), (int)Math.Round(dy)) },
        HighlightStroke r => r with { Pts = r.Pts.Select(p => new Point(p.X + dx, p.Y + dy)).ToImmutableArray() },
        SpotlightBox r => r with { Box = r.Box.Offset((int)Math.Round(dx), (int)Math.Round(dy)) },
        MagnifyBox r => r with { Dest = r.Dest.Offset((int)Math.Round(dx), (int)Math.Round(dy)) },
        SmartEraseRect r => r with { R = r.R.Offset((int)Math.Round(dx), (int)Math.Round(dy)) },
        InsertedImage r => r with { Dest = r.Dest.Offset((int)Math.Round(dx), (int)Math.Round(dy)) },
        _ => o,
    };

    /// <summary>
    /// <paramref name="o"/> resized to <paramref name="to"/> by the handle being
    /// dragged; <paramref name="o"/> is returned unchanged for a kind that has
    /// nothing there to resize. Shapes resize by handle (a line's end, a
    /// rectangle's corner), a picture and a mosaic by their rectangle.
    /// </summary>
    public static EditorObject Resize(EditorObject o, Handle handle, Point to, bool keepAspect)
    {
        // Edges are rounded separately and the size is kept at least 1, so a rectangle from 2.4 to
        // 2.6 becomes 2 to 3 with width 1, not 0.
        static RectI ToI(System.Windows.Rect u)
        {
            int x = (int)Math.Round(u.Left), y = (int)Math.Round(u.Top);
            int right = (int)Math.Round(u.Right), bottom = (int)Math.Round(u.Bottom);
            return new RectI(x, y, Math.Max(1, right - x), Math.Max(1, bottom - y));
        }
        static System.Windows.Rect FromI(RectI r) => new(r.X, r.Y, r.Width, r.Height);
        // A line dragged by any handle other than Start or End comes back unchanged.
        return o switch
        {
            LineShape r when handle == Handle.Start => r with { A = to },
            LineShape r when handle == Handle.End => r with { B = to },
            RectOutline r => r with { R = HitTest.ResizeRect(r.R, handle, to, keepAspect) },
            BlurRegion r => r with { R = ToI(HitTest.ResizeRect(FromI(r.R), handle, to, keepAspect)) },
            HighlightRect r => r with { R = ToI(HitTest.ResizeRect(FromI(r.R), handle, to, keepAspect)) },
            SpotlightBox r => r with { Box = ToI(HitTest.ResizeRect(FromI(r.Box), handle, to, keepAspect)) },
            MagnifyBox r => r with { Dest = MagnifyLayout.ResizeDest(r.Source, r.Dest, handle, to) },
            SmartEraseRect r => r with { R = ToI(HitTest.ResizeRect(FromI(r.R), handle, to, keepAspect)) },
            InsertedImage r => r with { Dest = ToI(HitTest.ResizeRect(FromI(r.Dest), handle, to, true)) },   // a picture keeps its proportions
            _ => o,
        };
    }

    /// <summary>
    /// <paramref name="o"/> in another colour, or <c>null</c> when the kind has no
    /// colour to change. Text takes it as its fill.
    /// </summary>
    public static EditorObject? WithColor(EditorObject o, System.Windows.Media.Color color) => o switch
    {
        PenStroke r => r with { Color = color },
        LineShape r => r with { Color = color },
        FreehandArrow r => r with { Color = color },
        RectOutline r => r with { Color = color },
        TextNote r => r with { Fill = color },
        _ => null,
    };

    /// <summary>
    /// <paramref name="o"/> drawn with another stroke width, or <c>null</c> for a
    /// kind that is not drawn with one.
    /// </summary>
    public static EditorObject? WithWidth(EditorObject o, double width) => o switch
    {
        PenStroke r => r with { Width = width },
        LineShape r => r with { Width = width },
        FreehandArrow r => r with { Width = width },
        RectOutline r => r with { Width = width },
        _ => null,
    };

    // Conversions between the integer rectangle and the WPF one.
    internal static RectI ToI(System.Windows.Rect r)
    {
        // Same rounding as Resize's local helper: edges rounded, each side at least 1.
        int l = (int)Math.Round(r.Left), t = (int)Math.Round(r.Top), rt = (int)Math.Round(r.Right), b = (int)Math.Round(r.Bottom);
        return new RectI(l, t, Math.Max(1, rt - l), Math.Max(1, b - t));
    }
    internal static System.Windows.Rect ToWpf(RectI r) => new(r.X, r.Y, r.Width, r.Height);
}

/// <summary>
/// A rectangle and a long stamp; nothing here reads them.
/// </summary>
internal readonly record struct OpContext(RectI Bounds, long InputStamp);

// Image tools: each implements IRasterOp — its affected rectangle, the margin
// it reads outside it, and one Apply pass.
internal interface IRasterOp
{
    RectI Affects { get; }      // the output rectangle this pass guarantees final after a full Apply
    int ReadMargin { get; }     // how far reads may reach outside a tile (0, or the kernel's radius)
    void Apply(BgraImage src, BgraImage dst, RectI area);   // fully defines dst over `area` and nothing outside it

    /// <summary>The part of this pass's output a change to its input can alter:
    /// the changed region itself, plus that region widened by the read margin
    /// where it falls inside <see cref="Affects"/>.</summary>
    RectI AffectedBy(RectI changedInput)
    {
        if (changedInput.IsEmpty) return RectI.Empty;
        // A change at (10,10,4,4) with margin 3 becomes (7,7,10,10) inside Affects, but stays
        // (10,10,4,4) wherever Affects does not reach.
        return changedInput.Union(changedInput.Inflate(ReadMargin).Intersect(Affects));
    }

    /// <summary>The smallest region of this pass's *input* that writing
    /// <paramref name="neededOutput"/> needs: the output itself, plus the read
    /// margin where the pass writes there (none where it is a plain copy).</summary>
    RectI ReadRegion(RectI neededOutput)
    {
        // Empty output needs no input at all.
        if (neededOutput.IsEmpty) return RectI.Empty;
        RectI writes = neededOutput.Intersect(Affects);
        // With no writes in the region the pass only copies, so the region is read as it stands;
        // otherwise the written part is widened by the margin, which may reach outside the image.
        return writes.IsEmpty ? neededOutput : neededOutput.Union(writes.Inflate(ReadMargin));
    }
}
