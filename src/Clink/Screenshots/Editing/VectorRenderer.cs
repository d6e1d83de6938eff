using System.Globalization;
using System.Windows;
using System.Windows.Media;
using Clink.Screenshots.Geometry;

namespace Clink.Screenshots.Editing;

/// <summary>
/// Draws the vector objects (pen strokes, lines and arrows, rectangles, text) into a drawing
/// context in picture coordinates: the same code for the canvas on screen and for the export.
/// </summary>
internal static class VectorRenderer
{
    private static readonly FontFamily s_font = new("Segoe UI");

    /// <summary>Grey-scale text, laid out at its ideal size, so the export does not depend on the
    /// screen's ClearType settings.</summary>
    public static void Configure(DrawingVisual visual)
    {
        TextOptions.SetTextRenderingMode(visual, TextRenderingMode.Grayscale);
        TextOptions.SetTextFormattingMode(visual, TextFormattingMode.Ideal);
    }

    /// <summary>The area a text note covers, its backdrop included; its top-left is the origin for a bare text.</summary>
    public static Rect TextBounds(TextNote note)
    {
        var text = Format(note);
        var pad = Padding(note);
        return new Rect(note.Origin.X - pad, note.Origin.Y - pad,
            Math.Max(1, text.WidthIncludingTrailingWhitespace) + 2 * pad, Math.Max(1, text.Height) + 2 * pad);
    }

    public static void Draw(DrawingContext dc, EditorObject o)
    {
        switch (o)
        {
            case PenStroke s:
                DrawPolyline(dc, s.Pts, Stroke(s.Color, s.Width));
                break;
            case LineShape l:
                DrawArrow(dc, ArrowGeometry.Straight(l.A, l.B, l.Width, l.Arrow), l.Color, l.Width);
                break;
            case FreehandArrow a:
                DrawArrow(dc, ArrowGeometry.Freehand(a.Pts, a.Width), a.Color, a.Width);
                break;
            case RectOutline r:
                var pen = new Pen(Brush(r.Color), r.Width) { LineJoin = PenLineJoin.Miter };
                pen.Freeze();
                dc.DrawRectangle(null, pen, r.R);
                break;
            case TextNote t:
                DrawText(dc, t);
                break;
        }
    }

    private static void DrawArrow(DrawingContext dc, ArrowShape shape, Color color, double width)
    {
        DrawPolyline(dc, shape.Shaft, Stroke(color, width));
        if (!shape.HasHead) return;
        var head = new StreamGeometry();
        using (var g = head.Open())
        {
            g.BeginFigure(shape.Tip, isFilled: true, isClosed: true);
            g.PolyLineTo([shape.BaseLeft, shape.BaseRight], isStroked: false, isSmoothJoin: false);
        }
        head.Freeze();
        dc.DrawGeometry(Brush(color), null, head);
    }

    private static void DrawPolyline(DrawingContext dc, IReadOnlyList<Point> pts, Pen pen)
    {
        if (pts.Count == 0) return;
        if (pts.Count == 1)
        {
            // A single point is a dot of the stroke's width.
            dc.DrawEllipse(pen.Brush, null, pts[0], pen.Thickness / 2, pen.Thickness / 2);
            return;
        }
        var line = new StreamGeometry();
        using (var g = line.Open())
        {
            g.BeginFigure(pts[0], isFilled: false, isClosed: false);
            g.PolyLineTo(pts.Skip(1).ToList(), isStroked: true, isSmoothJoin: true);
        }
        line.Freeze();
        dc.DrawGeometry(null, pen, line);
    }

    private static void DrawText(DrawingContext dc, TextNote t)
    {
        var text = Format(t);
        switch (t.Backdrop)
        {
            case TextBackdrop.Box:
                var box = TextBounds(t);
                dc.DrawRoundedRectangle(Brush(t.BackdropColor), null, box, Padding(t) / 2, Padding(t) / 2);
                dc.DrawText(text, t.Origin);
                break;
            case TextBackdrop.Outline:
                // The outline is the glyphs stroked wide in the backdrop colour, the text filled over it.
                var glyphs = text.BuildGeometry(t.Origin);
                var pen = new Pen(Brush(t.BackdropColor), Padding(t) * 2) { LineJoin = PenLineJoin.Round };
                pen.Freeze();
                dc.DrawGeometry(null, pen, glyphs);
                dc.DrawGeometry(Brush(t.Fill), null, glyphs);
                break;
            default:
                dc.DrawText(text, t.Origin);
                break;
        }
    }

    private static FormattedText Format(TextNote t) =>
        new(string.IsNullOrEmpty(t.Text) ? " " : t.Text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
            new Typeface(s_font, FontStyles.Normal, t.Bold ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal),
            Math.Clamp(t.Size, 1, 5000), Brush(t.Fill), 1.0);

    /// <summary>The room the backdrop takes around the text.</summary>
    private static double Padding(TextNote t) => t.Backdrop switch
    {
        TextBackdrop.Box => Math.Max(2, Math.Round(t.Size * 0.2)),
        TextBackdrop.Outline => Math.Max(1, Math.Round(t.Size / 12)),
        _ => 0,
    };

    private static Pen Stroke(Color c, double width)
    {
        var pen = new Pen(Brush(c), width) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
        pen.Freeze();
        return pen;
    }

    private static SolidColorBrush Brush(Color c)
    {
        var b = new SolidColorBrush(c);
        b.Freeze();
        return b;
    }
}
