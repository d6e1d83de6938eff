using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Clink.Screenshots.Geometry;
using Clink.Screenshots.Imaging;

namespace Clink.Screenshots.Editing;

/// <summary>
/// Flattens a document: the raster composite, then the vector objects over it
/// at full resolution. Each run of consecutive shapes and each text note
/// becomes its own layer, in z-order. A run of shapes is cut into bounded
/// tiles, so a huge capture never needs a canvas-sized surface.
/// </summary>
internal static class Exporter
{
    private const int Lattice = 32;

    private const int TextMargin = 32;

    private const int ShapeMargin = 8;

    /// <summary>Canvases up to this many pixels on either side render in one piece.</summary>
    internal static int TileThreshold = 8192;

    /// <summary>Pixels per tile side when the canvas is larger.</summary>
    internal static int TileSize = 4096;

    /// <summary>Called with the phase name and the current managed thread id.</summary>
    internal static Action<string, int>? Probe;

    /// <summary>
    /// A rendered vector layer: premultiplied BGRA at its own size, placed at
    /// <c>(X, Y)</c> within the export result.
    /// </summary>
    internal sealed record VectorLayer(
        byte[] Pixels, int Width, int Height, int X, int Y);

    private static void Mark(string phase) =>
        Probe?.Invoke(phase, Environment.CurrentManagedThreadId);

    /// <summary>
    /// Where a text note is drawn, in capture coordinates: the note's glyph
    /// bounds grown by a margin, cut to whole lattice cells, then clipped to
    /// the lattice cells that cover the crop. Empty when nothing of the note
    /// falls inside the crop.
    /// </summary>
    internal static RectI TextArea(Rect box, RectI crop)
    {
        // Each edge moves outward by the margin and then to the next multiple of 32, so glyph
        // overhang survives. A box with Left 45 and Right 100 becomes 0 to 160.
        var grown = RectI.FromLtrb(
            (int)Math.Floor((box.Left - TextMargin) / Lattice) * Lattice,
            (int)Math.Floor((box.Top - TextMargin) / Lattice) * Lattice,
            (int)Math.Ceiling((box.Right + TextMargin) / Lattice) * Lattice,
            (int)Math.Ceiling((box.Bottom + TextMargin) / Lattice) * Lattice);
        // A note whose grown box misses the crop makes no layer, and the caller relies on this
        // empty result to skip it.
        if (grown.IsEmpty || grown.Intersect(crop).IsEmpty) return RectI.Empty;

        // Only the crop's own edges are snapped to the lattice. A crop from 10 to 50 is bounded by
        // 0 to 64, so a text layer can start before the crop or run past it.
        var bounded = RectI.FromLtrb(
            FloorLattice(crop.X), FloorLattice(crop.Y),
            CeilLattice(crop.X + crop.Width), CeilLattice(crop.Y + crop.Height));
        return grown.Intersect(bounded);
    }

    private static int FloorLattice(int v) => (int)Math.Floor(v / (double)Lattice) * Lattice;

    private static int CeilLattice(int v) => (int)Math.Ceiling(v / (double)Lattice) * Lattice;

    public static BgraImage Export(DocumentState doc, RasterComposer? composer = null)
    {
        composer ??= RasterOps.NewComposer();
        var crop = CropOf(doc);
        var image = ComposeCrop(doc, composer, crop);
        BlendLayers(image, RenderLayers(doc, crop));
        return image;
    }

    /// <summary>
    /// As <see cref="Export"/>, but the composite runs on the thread pool
    /// while the vector layers render on the calling thread; the layers are
    /// then blended on the thread pool.
    /// </summary>
    public static async Task<BgraImage> ExportAsync(DocumentState doc, RasterComposer? composer = null)
    {
        composer ??= RasterOps.NewComposer();
        var crop = CropOf(doc);

        // The composite starts before the vector layers are rendered, so the two overlap. The
        // layers stay on the calling thread because the renderer uses WPF drawing objects.
        var compose = Task.Run(() => ComposeCrop(doc, composer, crop));
        List<VectorLayer> layers;
        try
        {
            layers = RenderLayers(doc, crop);
        }
        catch
        {
            // The composite task is awaited before the rendering fault is rethrown, so it never
            // outlives the call unobserved. Its own fault is dropped so the rendering fault is the
            // one reported.
            try { await compose.ConfigureAwait(false); } catch { }
            throw;
        }

        var image = await compose;
        // With no layers the blend task is skipped, and the composite is returned as it stands.
        if (layers.Count == 0) return image;

        await Task.Run(() => BlendLayers(image, layers));
        return image;
    }

    private static RectI CropOf(DocumentState doc)
    {
        var crop = doc.Crop.Intersect(doc.Base.Bounds);
        if (crop.IsEmpty) throw new InvalidOperationException("The crop is empty");
        return crop;
    }

    private static BgraImage ComposeCrop(DocumentState doc, RasterComposer composer, RectI crop)
    {
        Mark("compose");
        var full = composer.Compose(doc);
        // The crop is cut from the composite with takePixels, so the composite must cover it or
        // the crop has nothing to take from.
        if (!full.Bounds.Contains(crop)) throw new InvalidOperationException("The composite does not cover the crop");
        return full.Crop(crop);
    }

    /// <summary>
    /// The vector layers of a document in crop coordinates, in paint order:
    /// each run of consecutive non-text objects rendered together, each text
    /// note in a layer of its own.
    /// </summary>
    private static List<VectorLayer> RenderLayers(DocumentState doc, RectI crop)
    {
        var layers = new List<VectorLayer>();
        if (doc.Vector.IsEmpty) return layers;
        Mark("render");

        // Shapes collect until a text note arrives. Flushing them first keeps paint order, so a
        // note drawn after shapes ends up above them.
        var shapes = new List<EditorObject>();
        foreach (var o in doc.Vector)
        {
            if (o is TextNote note)
            {
                RenderShapes(shapes, crop, layers);
                shapes.Clear();
                RenderText(note, crop, layers);
            }
            else shapes.Add(o);
        }

        // This flushes the shapes that follow the last note, or every shape when the document has
        // no notes.
        RenderShapes(shapes, crop, layers);
        return layers;
    }

    /// <summary>
    /// Blends the vector layers over the composite.
    /// </summary>
    private static void BlendLayers(BgraImage result, List<VectorLayer> layers)
    {
        if (layers.Count == 0) return;
        Mark("blend");
        foreach (var layer in layers)
            Blend.OverPremultiplied(result, layer.Pixels, layer.Width, layer.Height, layer.X, layer.Y);
    }

    /// <summary>
    /// Renders a run of shapes into tiles over the part of the crop they
    /// reach. Tiles no shape touches are skipped. Each tile is rendered with
    /// a margin around it and only its own pixels are kept, so strokes that
    /// cross a tile border continue across it.
    /// </summary>
    private static void RenderShapes(List<EditorObject> shapes, RectI crop, List<VectorLayer> layers)
    {
        if (shapes.Count == 0) return;

        // A crop no larger than the threshold on both sides is one tile. A larger crop is cut into
        // TileSize squares, and edge tiles are shorter.
        var wholeCanvas = crop.Width <= TileThreshold && crop.Height <= TileThreshold;
        // Setting TileSize to zero or less would stop the loops from advancing, so the step is at
        // least 1.
        var step = Math.Max(1, TileSize);
        var tileW = wholeCanvas ? crop.Width : step;
        var tileH = wholeCanvas ? crop.Height : step;

        // Bounds become crop-relative and gain a stroke margin on every side. Empty bounds drop
        // out, and if no shape has bounds there is nothing to render.
        var marginBounds = shapes
            .Select(o => HitTest.Bounds(o, VectorRenderer.TextBounds))
            .Where(b => !b.IsEmpty)
            .Select(b => new Rect(b.X - crop.X - ShapeMargin, b.Y - crop.Y - ShapeMargin,
                                  b.Width + 2 * ShapeMargin, b.Height + 2 * ShapeMargin))
            .ToList();
        if (marginBounds.Count == 0) return;

        var shapeBox = marginBounds[0];
        // Union starts from the first element and visits it again; joining a rectangle with itself
        // changes nothing.
        foreach (var b in marginBounds) shapeBox.Union(b);
        var box = RectI.FromLtrb(
            (int)Math.Floor(shapeBox.Left), (int)Math.Floor(shapeBox.Top),
            (int)Math.Ceiling(shapeBox.Right), (int)Math.Ceiling(shapeBox.Bottom));
        var have = new RectI(0, 0, crop.Width, crop.Height);

        for (var y = 0; y < crop.Height; y += tileH)
        for (var x = 0; x < crop.Width; x += tileW)
        {
            var tw = Math.Min(tileW, crop.Width - x);
            var th = Math.Min(tileH, crop.Height - y);
            var tileRect = new Rect(x, y, tw, th);

            if (!marginBounds.Any(b => b.IntersectsWith(tileRect))) continue;

            // Only the part of the tile the shapes' combined box reaches becomes a layer, so an
            // almost empty tile yields a small layer.
            var claimed = new RectI(x, y, tw, th).Intersect(box);
            if (claimed.IsEmpty) continue;

            // The render area is the claimed area plus a margin, clipped to the crop. Strokes that
            // cross the tile edge are drawn whole, and only the claimed pixels are kept.
            var render = claimed.Inflate(ShapeMargin).Intersect(have);
            var pixels = Render(shapes, crop.X + render.X, crop.Y + render.Y,
                                 render.Width, render.Height,
                                 new RectI(claimed.X - render.X, claimed.Y - render.Y, claimed.Width, claimed.Height));
            layers.Add(new VectorLayer(pixels, claimed.Width, claimed.Height, claimed.X, claimed.Y));
        }
    }

    private static void RenderText(TextNote note, RectI crop, List<VectorLayer> layers)
    {
        var area = TextArea(VectorRenderer.TextBounds(note), crop);
        if (area.IsEmpty) return;
        var pixels = Render([note], area.X, area.Y, area.Width, area.Height,
                            take: new RectI(0, 0, area.Width, area.Height));
        // The text area is in capture coordinates, and the layer offset is made relative to the
        // crop.
        layers.Add(new VectorLayer(pixels, area.Width, area.Height, area.X - crop.X, area.Y - crop.Y));
    }

    /// <summary>
    /// Renders the objects into a canvas <paramref name="w"/>&#215;<paramref name="h"/>
    /// whose top-left is <paramref name="originX"/>,<paramref name="originY"/>
    /// in capture coordinates, and returns the pixels inside
    /// <paramref name="take"/> as premultiplied BGRA.
    /// </summary>
    private static byte[] Render(IEnumerable<EditorObject> objects, int originX, int originY,
                                  int w, int h, RectI take)
    {
        var visual = new DrawingVisual();
        VectorRenderer.Configure(visual);
        using (var dc = visual.RenderOpen())
        {
            // Drawing is shifted so the render area's top-left lands at the bitmap origin.
            dc.PushTransform(new TranslateTransform(-originX, -originY));
            foreach (var o in objects) VectorRenderer.Draw(dc, o);
            dc.Pop();
        }

        var target = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
        target.Render(visual);
        var bytes = new byte[take.Width * take.Height * 4];
        // When the take covers the whole bitmap, the copy uses no source rectangle.
        if (take.X == 0 && take.Y == 0 && take.Width == w && take.Height == h)
            target.CopyPixels(bytes, take.Width * 4, 0);
        else
            target.CopyPixels(new Int32Rect(take.X, take.Y, take.Width, take.Height),
                              bytes, take.Width * 4, 0);
        return bytes;
    }
}
