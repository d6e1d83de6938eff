using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Clink.Native;
using Clink.Screenshots.Editing;
using Clink.Screenshots.Geometry;
using Clink.Screenshots.Imaging;
using Clink.Screenshots.Sources;

namespace Clink.Tests;

/// <summary>
/// The screenshot editor's geometry: rectangles, device-to-DIP conversion, the image, its pixel source, and the drag that
/// makes a selection. None of it touches a window, a GPU, or the clipboard, so all of it is pure and deterministic.
/// </summary>
internal static class ScreenshotGeometryTests
{
    /// <summary>
    /// The primary monitor at the origin; every test that says Primary relies on 1920 × 1080 pixels
    /// starting at (0, 0).
    /// </summary>
    private static readonly RectI Primary = new(0, 0, 1920, 1080);
    /// <summary>
    /// Its right edge is x = 0, so it touches the primary; y = -360 centres it vertically against
    /// the 1080 rows, 1440 - 1080 = 360 split as 360 above and 0 below is not the case: it spans
    /// -360 to 1079, sharing the primary's bottom row.
    /// </summary>
    private static readonly RectI Left = new(-2560, -360, 2560, 1440); // a taller monitor to the left, the Windows way

    /// <summary>
    /// A text measurer for hit tests that claims no text note takes space, so text notes never
    /// register a hit.
    /// </summary>
    private static readonly Func<TextNote, System.Windows.Rect> NoText = _ => System.Windows.Rect.Empty;

    /// <summary>A 4 byte per pixel image where every pixel records its own coordinates, so a crop's offset is checkable.</summary>
    private static BgraImage Gradient(int w, int h, int offsetX = 0, int offsetY = 0)
    {
        // Each pixel stores x in blue, y in green and x + y in red, each cut to a byte, so images
        // wider or taller than 256 wrap around; tests keep sizes small enough that pixels stay
        // distinct.
        var img = new BgraImage(w, h);
        for (var y = 0; y < h; y++)
            for (var x = 0; x < w; x++)
                img.SetPixel(x, y, (byte)(x + offsetX), (byte)(y + offsetY), (byte)(x + y + offsetX + offsetY));
        return img;
    }
    #region RectI

    [UnitTest]
    public static void RectI_corners_intersection_union_and_inflate()
    {
        // The drag can end anywhere, in any order; the rectangle is always the same.
        Check.Equal(new RectI(10, 20, 30, 40), RectI.FromCorners(40, 60, 10, 20), "any drag direction");
        // A zero-area drag must compare equal to Empty, not to a zero-size rectangle at (5, 5), so
        // callers can compare against Empty directly.
        Check.Equal(RectI.Empty, RectI.FromCorners(5, 5, 5, 5), "equal points: exactly Empty, as every factory gives");
        Check.True(RectI.FromCorners(5, 5, 5, 5).IsEmpty);
        Check.Equal(RectI.Empty, RectI.FromCorners(5, 5, 9, 5), "no height");

        Check.Equal(new RectI(5, 5, 5, 5), new RectI(0, 0, 10, 10).Intersect(new RectI(5, 5, 10, 10)));
        // The right edge at x = 10 belongs to the next rectangle: widths are exclusive, so
        // abutting monitors never share a pixel.
        Check.True(new RectI(0, 0, 10, 10).Intersect(new RectI(10, 0, 5, 5)).IsEmpty, "touching edges do not overlap (the right edge is exclusive)");

        // The union spans from x = -5 to 15 and y = 0 to 10, giving width 20 and height 10.
        Check.Equal(new RectI(-5, 0, 20, 10),
                    new RectI(-5, 0, 5, 5).Union(new RectI(0, 5, 15, 5)));

        Check.Equal(new RectI(1, 1, 2, 2), new RectI(0, 0, 10, 10).Intersect(new RectI(1, 1, 2, 2)));
        // Inflate(1) grows each side by one: (1, 1, 2, 2) becomes (0, 0, 4, 4).
        Check.Equal(new RectI(0, 0, 4, 4), new RectI(1, 1, 2, 2).Inflate(1));
        // Shrinking a 2 × 2 by one on every side leaves 0 × 0, which must read as empty rather
        // than throw.
        Check.True(new RectI(1, 1, 2, 2).Inflate(-1).IsEmpty, "over-shrunk is empty");
        Check.True(new RectI(0, 0, 10, 10).Contains(9, 9));
        // Contains treats x = 10 as outside a width of 10, matching the exclusive right edge.
        Check.False(new RectI(0, 0, 10, 10).Contains(10, 9));

        // Empty must not stretch a union to the origin; the result is the other rectangle
        // unchanged.
        Check.Equal(new RectI(2, 2, 3, 3), RectI.Empty.Union(new RectI(2, 2, 3, 3)), "an empty rectangle adds nothing");
    }

    [UnitTest]
    public static void RectI_corner_pixels_are_both_inside_and_a_negative_size_cannot_be_made()
    {
        // A monitor's corner pixels are (0,0) and (1919,1079): the rectangle is 1920 × 1080 and holds both.
        Check.Equal(new RectI(0, 0, 1920, 1080), RectI.FromCornerPixels(0, 0, 1919, 1079), "corner pixel to corner pixel");
        // FromCornerPixels is inclusive on both ends, so its width is |x2 - x1| + 1: 1919 - 0 + 1
        // = 1920.
        Check.Equal(RectI.FromCornerPixels(0, 0, 1919, 1079), RectI.FromCornerPixels(1919, 1079, 0, 0), "either way round");
        Check.Equal(RectI.FromCornerPixels(10, 10, 20, 30), RectI.FromCornerPixels(20, 10, 10, 30));

        // Unlike FromCorners, equal corner pixels still give one pixel, because a pixel is always
        // inside its own selection.
        Check.Equal(new RectI(7, 7, 1, 1), RectI.FromCornerPixels(7, 7, 7, 7), "one pixel, never empty");
        // From x = -12 to -10 inclusive is 3 pixels; from y = -3 to 0 inclusive is 4.
        Check.Equal(new RectI(-12, -3, 3, 4), RectI.FromCornerPixels(-10, 0, -12, -3), "negative coordinates");

        // A size of -5 is a logic error, not an empty rectangle.
        Check.Throws<ArgumentOutOfRangeException>(() => new RectI(0, 0, -5, 3));
        // A negative height throws just like a negative width; both axes are checked.
        Check.Throws<ArgumentOutOfRangeException>(() => new RectI(0, 0, 5, -1));
        // A zero size is a valid empty rectangle and must not throw.
        Check.True(new RectI(3, 3, 0, 0).IsEmpty, "zero size is allowed, and empty");
        // The default struct must be empty so an uninitialised field never counts as a selection.
        Check.True(default(RectI).IsEmpty);

        // Inflate works on each axis on its own.
        var shrunk = new RectI(0, 3, 10, 4).Inflate(2, -1);
        // Width 10 + 2·2 = 14 and x moves to -2; height 4 - 2·1 = 2 and y moves to 4.
        Check.Equal(new RectI(-2, 4, 14, 2), shrunk, "each axis on its own");
        // An axis that shrinks to zero collapses the whole rectangle to Empty, even though the
        // other axis is unchanged.
        Check.Equal(RectI.Empty, new RectI(0, 0, 10, 4).Inflate(0, -2), "over-shrunk on one axis");
    }
    #endregion
    #region BgraImage.Crop and Compose

    [UnitTest]
    public static void BgraImage_crop_copies_the_pixels_of_the_rectangle_and_pads_what_is_outside_with_transparency()
    {
        // Gradient pixels encode their own position, so any wrong offset in a crop shows as a
        // wrong value.
        var src = Gradient(8, 6);

        var inside = src.Crop(new RectI(2, 1, 3, 2), pad: true);
        Check.Equal(3, inside.Width);
        Check.Equal(2, inside.Height);
        // The crop's origin maps to the source pixel at the rectangle's top-left, (2, 1).
        Check.Equal(src.GetPixel(2, 1), inside.GetPixel(0, 0));
        Check.Equal(src.GetPixel(4, 2), inside.GetPixel(2, 1));

        // Writing into the crop checks that it does not share memory with the source.
        inside.SetPixel(0, 0, 9, 9, 9);
        Check.NotEqual(9, src.GetPixel(2, 1).B, "a crop is a copy");

        // Extends past the right edge: the missing part is transparent black.
        var sticking = src.Crop(new RectI(6, 4, 4, 4), pad: true);
        Check.Equal(4, sticking.Width);
        // The crop starts at (6, 4), so its (1, 1) is source (7, 5), the source's last pixel.
        Check.Equal(src.GetPixel(7, 5), sticking.GetPixel(1, 1));
        // Everything past the source is zero in all four channels, alpha included, so padding
        // composes as transparent.
        Check.Equal((B: (byte)0, G: (byte)0, R: (byte)0, A: (byte)0), sticking.GetPixel(3, 3));

        // Negative origin: padding on the left and top too.
        var negative = src.Crop(new RectI(-2, -1, 4, 3), pad: true);
        // With origin (-2, -1), source (0, 0) lands at (2, 1) inside the crop.
        Check.Equal(src.GetPixel(0, 0), negative.GetPixel(2, 1));
        // The padding to the left and above is transparent too, not just the right and bottom.
        Check.Equal(0, negative.GetPixel(0, 0).A);

        // Cropping to Empty yields a zero-width image rather than throwing.
        Check.Equal(0, src.Crop(RectI.Empty).Width);
    }

    [UnitTest]
    public static void BgraImage_compose_places_each_part_in_virtual_coordinates_and_leaves_gaps_transparent()
    {
        // Two monitors side by side with a gap of two pixels: the gap must stay transparent in the composed image.
        var a = Gradient(10, 6, 0, 0);
        // The second monitor's pixels carry a blue offset of 100, so its pixels cannot be mistaken
        // for the first's.
        var b = Gradient(10, 6, 100, 0);

        // The selection spans virtual x 7 to 16 and y 1 to 3; part a covers x 0–9, the gap is x
        // 10–11, and part b starts at x 12.
        var c = BgraImage.Compose(new RectI(7, 1, 10, 3),
            (new RectI(0, 0, 10, 6), a),
            (new RectI(12, 0, 10, 6), b));

        // The composed image has the selection's size, not that of any part.
        Check.Equal(10, c.Width);
        Check.Equal(3, c.Height);
        Check.Equal(a.GetPixel(7, 1), c.GetPixel(0, 0));
        // Selection (2, 2) is virtual (9, 3), the last column of part a.
        Check.Equal(a.GetPixel(9, 3), c.GetPixel(2, 2));
        // Selection x 3 is virtual x 10, the first gap column, which no part covers.
        Check.Equal(0, c.GetPixel(3, 0).A, "the gap");
        Check.Equal(0, c.GetPixel(4, 2).A, "the gap");
        // Selection x 5 is virtual x 12, part b's first column, so b's local x is 0.
        Check.Equal(b.GetPixel(0, 1), c.GetPixel(5, 0)); // (12, 1) in the virtual screen
        Check.Equal(b.GetPixel(4, 3), c.GetPixel(9, 2));

        // An empty selection composes to an empty image even when parts are given.
        Check.Equal(0, BgraImage.Compose(RectI.Empty, (Primary, new BgraImage(1, 1))).Width);

        // A part that sticks out of the selection is clipped rather than wrapped around the edge.
        var clipped = BgraImage.Compose(new RectI(-3, -3, 6, 6), (new RectI(-5, -5, 5, 5), Gradient(5, 5)));
        // The selection starts at (-3, -3) and the part at (-5, -5), so selection (0, 0) is part
        // pixel (2, 2).
        Check.Equal(Gradient(5, 5).GetPixel(2, 2), clipped.GetPixel(0, 0));
        // Selection (3, 3) is virtual (0, 0), just past the part's exclusive edge, so it stays
        // transparent.
        Check.Equal(0, clipped.GetPixel(3, 3).A, "outside the part");
    }

    [UnitTest]
    public static void BgraImage_alpha_is_forced_opaque_and_detected()
    {
        var img = new BgraImage(4, 3);
        // A new image starts with alpha 0 everywhere, so it reports transparency before
        // ForceOpaque.
        Check.True(img.HasTransparency(), "GDI leaves alpha at 0");

        img.SetPixel(1, 1, 10, 20, 30, 0);
        // ForceOpaque changes the image in place and returns it for chaining.
        Check.True(ReferenceEquals(img, img.ForceOpaque()), "returns the same image");
        Check.False(img.HasTransparency());
        // Colour bytes survive; only alpha becomes 255.
        Check.Equal((10, 20, 30, 255), img.GetPixel(1, 1), "only alpha changes");
    }

    [UnitTest]
    public static void BgraImage_LooksBlack_samples_the_rectangle_and_ignores_empty_ones()
    {
        // A fully opaque black image that stands for a failed or protected capture.
        var img = new BgraImage(200, 100).ForceOpaque(); // all black, fully opaque
        Check.True(img.LooksBlack(img.Bounds, threshold: 2));
        Check.True(img.LooksBlack(new RectI(10, 10, 50, 50), threshold: 2));

        img.SetPixel(100, 50, 2, 2, 2);
        // The threshold is inclusive: channel values of 2 still count as black at threshold 2.
        Check.True(img.LooksBlack(img.Bounds, threshold: 2), "dark noise at the threshold is still black");

        img.SetPixel(0, 0, 0, 0, 3);
        // LooksBlack samples a grid rather than every pixel, and the grid always includes the
        // top-left, so one lit corner pixel is enough.
        Check.False(img.LooksBlack(img.Bounds, threshold: 2), "the sampled grid includes the top-left pixel");
        // A rectangle clear of the lit pixel still reads as black.
        Check.True(img.LooksBlack(new RectI(50, 10, 20, 20), threshold: 2), "a rectangle that avoids the lit pixel");

        // An empty rectangle yields false, not true, so it never triggers a black-capture warning.
        Check.False(new BgraImage(10, 10).Clone().LooksBlack(RectI.Empty, 2), "nothing to say about an empty rectangle");
        // A rectangle entirely outside the image also yields false.
        Check.False(img.LooksBlack(new RectI(500, 500, 10, 10), threshold: 2), "outside the image");

        var bright = Gradient(64, 64);
        bright.SetPixel(0, 0, 255, 255, 255);
        // A single white pixel at the sampled top-left makes the image not black.
        Check.False(bright.LooksBlack(bright.Bounds, threshold: 2));
    }

    [UnitTest]
    public static void BgraImage_converts_to_a_WPF_bitmap_and_back_unchanged()
    {
        // Thirteen pixels a row tests row handling where width times four is not a round power of
        // two.
        var src = Gradient(13, 7).ForceOpaque(); // an odd width, so each row gets padding

        // At 96 dpi a bitmap pixel and a WPF DIP are the same size.
        var bitmap = src.ToBitmapSource(dpi: 96);
        // Frozen WPF objects can be read from any thread, which is why the bitmap is checked as
        // frozen.
        Check.True(bitmap.IsFrozen, "usable from a worker thread");
        Check.Equal(13, bitmap.PixelWidth);
        Check.Equal(96, bitmap.DpiX, "96 dpi: one pixel, one DIP");

        var back = BgraImage.From(bitmap);
        // Round trip through the bitmap must keep every byte.
        Check.Equal(src.Pixels, back.Pixels);
        // A buffer of 3 bytes cannot hold 2 × 2 × 4 = 16, so the constructor rejects it.
        Check.Throws<ArgumentException>(() => new BgraImage(2, 2, new byte[3]));

        // The bitmap owns its memory: changing the picture afterwards does not change it.
        var first = src.ToBitmapSource();
        var second = src.ToBitmapSource();
        // Each call builds a new bitmap so later edits to the image never reach an earlier one.
        Check.False(ReferenceEquals(first, second), "always a fresh copy");
        Check.True(first.IsFrozen && second.IsFrozen, "both frozen");
        Check.Equal(BgraImage.From(first).Pixels, BgraImage.From(second).Pixels);

        src.Row(1)[0] = 77;
        // Row(1)[0] is the byte at offset Stride, the first byte of the second row; the new bitmap
        // sees the edit.
        Check.Equal(77, BgraImage.From(src.ToBitmapSource()).Pixels[src.Stride]);
        // The first bitmap still matches the image everywhere except that one byte, so it was
        // copied before the edit.
        Check.Equal(src.Pixels, BgraImage.From(first).Pixels.Select((b, i) => i == src.Stride ? (byte)77 : b).ToArray(), "the earlier bitmap is a copy and kept its pixels");
    }

    [UnitTest]
    public static void BgraImage_rows_spans_and_unpadded_crops()
    {
        var img = Gradient(8, 6);

        // A row is Width × 4 bytes, with no padding included.
        Check.Equal(8 * 4, img.Row(2).Length);
        // Within a row, pixel x starts at byte x × 4, and green is the second byte.
        Check.Equal(img.GetPixel(3, 2).G, img.Row(2)[3 * 4 + 1]);

        var row = img.Row(5);
        row[0] = 200;
        // Row returns a view of the image's buffer, so writing through it changes the image.
        Check.Equal(200, img.GetPixel(0, 5).B, "a row is the image's own memory");
        // Row indices outside 0 to Height - 1 throw rather than clamping.
        Check.Throws<ArgumentOutOfRangeException>(() => img.Row(6));
        Check.Throws<ArgumentOutOfRangeException>(() => img.Row(-1));

        Check.Equal(8 * 6 * 4, img.AsSpan().Length);

        // Without padding the crop is cut to the image: (6, 4, 4, 4) meets an 8 × 6 image in just
        // a 2 × 2 block.
        var cut = img.Crop(new RectI(6, 4, 4, 4), pad: false);
        Check.Equal((2, 2), (cut.Width, cut.Height), "cut to the image: only real pixels");
        Check.Equal(img.GetPixel(7, 5), cut.GetPixel(1, 1));

        var padded = img.Crop(new RectI(6, 4, 4, 4), pad: true);
        // With padding the crop keeps the requested 4 × 4 size.
        Check.Equal((4, 4), (padded.Width, padded.Height), "padded by default");

        var outside = img.Crop(new RectI(50, 50, 4, 4), pad: false);
        // An unpadded crop with no overlap gives an empty image.
        Check.Equal(0, outside.Width, "outside: nothing");
    }
    #endregion
    #region Premultiplied row conversion

    [UnitTest]
    public static void BgraImage_premultiplied_bytes_convert_to_straight_alpha_and_back()
    {
        var img = new BgraImage(4, 1);
        // The B, G, R and A bytes are set separately, in that order.
        img.SetPixel(0, 0, 200, 100, 50, 255); // opaque
        img.SetPixel(1, 0, 200, 100, 50, 128); // half
        img.SetPixel(2, 0, 255, 255, 255, 1); // nearly transparent
        img.SetPixel(3, 0, 9, 9, 9, 0); // fully transparent

        // Premultiplied bytes scale each colour by alpha / 255, as WPF's Pbgra32 format expects.
        var pbgra = img.ToPbgra();

        // Full alpha leaves colour unchanged.
        Check.Equal(new byte[] { 200, 100, 50, 255 }, pbgra[..4]);
        // At alpha 128 each colour is about halved: 200 → 100, 100 → 50, 50 → 25.
        Check.Equal(new byte[] { 100, 50, 25, 128 }, pbgra[4..8], "colour times alpha");
        // Alpha 0 zeroes the colour, so the original 9, 9, 9 cannot be recovered.
        Check.Equal(new byte[] { 0, 0, 0, 0 }, pbgra[12..]);
        Check.Equal(200, img.GetPixel(1, 0).B, "ToPbgra leaves the image alone");

        // Converting back divides by alpha, so rounding can move colours by a step or two.
        var back = BgraImage.FromPbgra(4, 1, pbgra);
        Check.Equal(img.GetPixel(0, 0), back.GetPixel(0, 0));
        var half = back.GetPixel(1, 0);
        Check.True(Math.Abs(half.B - 200) <= 2 && Math.Abs(half.G - 100) <= 2 && Math.Abs(half.R - 50) <= 2 && half.A == 128,
            $"about the colour again: {half}");
        // Fully transparent pixels come back as all zeros, not as their old colour.
        Check.Equal((0, 0, 0, 0), back.GetPixel(3, 0), "A = 0 is transparent black");

        // Going through a real Pbgra32 WPF bitmap must give the same result as converting the raw
        // bytes.
        var viaBitmap = BgraImage.FromPbgra(BitmapSource.Create(4, 1, 96, 96, PixelFormats.Pbgra32, null, img.ToPbgra(), 4 * 4));
        Check.Equal(img.GetPixel(0, 0), viaBitmap.GetPixel(0, 0));
        Check.Equal(128, viaBitmap.GetPixel(1, 0).A);
        Check.True(Math.Abs(viaBitmap.GetPixel(1, 0).B - 200) <= 2);
    }
    #endregion
    #region FrozenDesktop and brightness

    [UnitTest]
    public static void FrozenDesktop_composes_a_rectangle_across_monitors_and_finds_black_captures()
    {
        // A fake monitor whose device name is built from its x, so two fakes with distinct x never
        // share a name.
        static FrozenMonitor Fake(RectI r, BgraImage img) =>
            new(new MonitorInfo(0, @"\\.\DISPLAY" + r.X, "", r.X, r.Y, r.Width, r.Height, false, false, 80f, 0, ""), img, "test");

        // Primary covers pixels (0, 0) to (63, 47).
        var primary = Gradient(64, 48);                                                       // at (0, 0) .. (63, 47)
        // A 32 × 32 image whose pixels carry an offset of 50, making it distinguishable from the
        // primary.
        var left = new BgraImage(32, 32, Gradient(32, 32, 50, 50).Pixels);                  // at (-32, -10)

        var desktop = new FrozenDesktop([Fake(new RectI(0, 0, 64, 48), primary), Fake(new RectI(-32, -10, 32, 32), left)], DateTime.Now);

        // The union runs from x = -32 to 63 and y = -10 to 47: 96 × 58.
        Check.Equal(new RectI(-32, -10, 96, 58), desktop.VirtualBounds);

        // A selection over both monitors: the left monitor's last column and the primary's first three.
        var across = desktop.Compose(new RectI(-1, 0, 4, 2));
        Check.Equal(primary.GetPixel(0, 0), across.GetPixel(1, 0), "the primary's top-left");
        // Virtual (-1, 0) is local (31, 10) on the left monitor, since it starts at (-32, -10).
        Check.Equal(left.GetPixel(31, 10), across.GetPixel(0, 0), "across the edge: the left monitor's last column");

        // A selection that hangs below the left monitor: that part is on no monitor.
        var hanging = desktop.Compose(new RectI(-1, 30, 2, 2));
        // Virtual y 31 is below the left monitor, which ends at y 21, and x -1 is not on the
        // primary, so the pixel is transparent.
        Check.Equal(0, hanging.GetPixel(0, 1).A, "below the left monitor (a gap)");

        // (-5, 0) is inside the left monitor.
        Check.True(desktop.MonitorAt(-5, 0) != null && desktop.MonitorAt(-5, 0)!.Bounds.X == -32);
        // (-5, 40) is below the left monitor and left of the primary: on no monitor.
        Check.Null(desktop.MonitorAt(-5, 40));

        var black = new BgraImage(40, 40).ForceOpaque();
        var blackDesktop = new FrozenDesktop([Fake(new RectI(0, 0, 40, 40), black), Fake(new RectI(40, 0, 32, 32), left)], DateTime.Now);
        Check.True(blackDesktop.LooksBlack(new RectI(0, 0, 40, 40)));
        // A rectangle covering a lit monitor as well is not black, even though one monitor is.
        Check.False(blackDesktop.LooksBlack(new RectI(0, 0, 72, 32)), "one monitor in the rectangle is not black");
        // A rectangle on no monitor is never reported as black.
        Check.False(blackDesktop.LooksBlack(new RectI(500, 500, 5, 5)), "a rectangle on no monitor");

        // A black crop on a monitor that is not black as a whole.
        var lit = new BgraImage(40, 40).ForceOpaque();
        // The only lit pixel sits outside the crop below.
        lit.SetPixel(39, 39, 200, 200, 200);                                                    // the lower-right corner
        var mode = new FrozenDesktop([Fake(new RectI(0, 0, 40, 40), lit)], DateTime.Now);

        Check.True(mode.LooksBlack(new RectI(0, 0, 20, 20)), "the crop is black");
        // WholeMonitorsLookBlack judges each monitor the rectangle touches as a whole, so the lit
        // corner counts here.
        Check.False(mode.WholeMonitorsLookBlack(new RectI(0, 0, 20, 20)), "the monitor is not");
        Check.True(blackDesktop.WholeMonitorsLookBlack(new RectI(5, 5, 10, 10)), "a monitor black as a whole");
        // The rectangle reaches x 49 and so touches the lit monitor starting at x 40.
        Check.False(blackDesktop.WholeMonitorsLookBlack(new RectI(30, 0, 20, 20)), "spanning a lit monitor too");
        Check.False(blackDesktop.WholeMonitorsLookBlack(new RectI(500, 500, 5, 5)), "on no monitor");
    }
    #endregion
    #region SelectionMath: rectangles, splitting, finding, squares

    [UnitTest]
    public static void SelectionMath_normalises_a_drag_in_any_direction_and_clamps_it_to_the_virtual_screen()
    {
        var bounds = SelectionMath.VirtualBounds([Primary, Left]);
        // The two monitors together span x -2560 to 1919 (4480 wide) and y -360 to 1079 (1440
        // high).
        Check.Equal(new RectI(-2560, -360, 4480, 1440), bounds);

        // Down-right, down-left, up-right, up-left: the same rectangle every time.
        Check.Equal(new RectI(100, 200, 300, 400), SelectionMath.Normalize(400, 600, 100, 200));
        // Normalize treats its points as exclusive corners, unlike the corner-pixel band: 400 -
        // 100 = 300 wide.
        Check.Equal(new RectI(100, 200, 300, 400), SelectionMath.Normalize(100, 600, 400, 200));

        // Dragging off the screen clamps to it.
        Check.Equal(bounds, SelectionMath.Clamp(new RectI(-5000, -2000, 10000, 5000), bounds));
        // Clamping cuts the part above and left of the virtual screen: 140 - 40 = 100 each way.
        Check.Equal(new RectI(-2560, -360, 100, 100), SelectionMath.Clamp(new RectI(-2600, -400, 140, 140), bounds));
        Check.True(SelectionMath.Clamp(new RectI(3000, 0, 50, 50), bounds).IsEmpty, "entirely outside");
        // No monitors give an empty virtual screen.
        Check.True(SelectionMath.VirtualBounds([]).IsEmpty);
    }

    [UnitTest]
    public static void SelectionMath_splits_a_selection_at_the_monitor_edges()
    {
        var parts = SelectionMath.SplitByMonitor(new RectI(-100, 0, 300, 50), [Primary, Left]);

        Check.Equal(2, parts.Count);
        // Parts are listed in monitor order; the first is on the primary, whose local coordinates
        // equal global ones.
        Check.Equal(new MonitorPart(0, new RectI(0, 0, 200, 50), new RectI(0, 0, 200, 50)), parts[0]);
        // The left monitor starts at (-2560, -360), so global (-100, 0) is local (2460, 360).
        Check.Equal(new MonitorPart(1, new RectI(-100, 0, 100, 50), new RectI(2460, 360, 100, 50)), parts[1],
            "local = relative to that monitor's top-left");

        Check.Equal(1, SelectionMath.SplitByMonitor(new RectI(10, 10, 20, 20), [Primary, Left]).Count);
        Check.Equal(0, SelectionMath.SplitByMonitor(RectI.Empty, [Primary, Left]).Count);
        // A selection off every monitor splits into nothing.
        Check.Equal(0, SelectionMath.SplitByMonitor(new RectI(5000, 5000, 10, 10), [Primary, Left]).Count);

        // Two monitors with a gap and the gap black: the selection in the gap belongs to neither.
        RectI[] gap = [new RectI(0, 0, 100, 100), new RectI(150, 0, 100, 100)];
        // From x 90 to 159: ten columns on the first monitor, ten on the second, and the 40 gap
        // columns belong to neither.
        var pieces = SelectionMath.SplitByMonitor(new RectI(90, 10, 70, 10), gap);
        Check.Equal([10, 10], pieces.Select(p => p.Global.Width).ToArray());
    }

    [UnitTest]
    public static void SelectionMath_finds_the_monitor_under_or_nearest_to_a_point()
    {
        Check.Equal(0, SelectionMath.MonitorIndexAt(0, 0, [Primary, Left]));
        Check.Equal(1, SelectionMath.MonitorIndexAt(-1, 0, [Primary, Left]));
        Check.Equal(0, SelectionMath.MonitorIndexAt(1919, 1079, [Primary, Left]));
        // A point off every monitor goes to the nearest one rather than to none.
        Check.Equal(0, SelectionMath.MonitorIndexAt(2500, 500, [Primary, Left]), "right of the primary: nearest");
        Check.Equal(1, SelectionMath.MonitorIndexAt(-3000, -400, [Primary, Left]));
        // No monitors give -1.
        Check.Equal(-1, SelectionMath.MonitorIndexAt(0, 0, []));
    }

    [UnitTest]
    public static void SelectionMath_square_drags_stay_square_inside_the_screen()
    {
        var bounds = new RectI(0, 0, 100, 100);

        // The drag is 20 across and 10 down; the square takes the longer, 20, along both axes.
        Check.Equal((70, 70), SelectionMath.SquareCorner(50, 50, 70, 60, bounds), "the longer drag wins");
        Check.Equal((30, 30), SelectionMath.SquareCorner(50, 50, 40, 30, bounds), "up and left");
        // Moving left and down, each axis keeps its own sign: (50 - 20, 50 + 20).
        Check.Equal((30, 70), SelectionMath.SquareCorner(50, 50, 40, 70, bounds), "each axis keeps its own direction");

        // The screen edge — and its corner pixel is the last one, 99.
        Check.Equal((99, 99), SelectionMath.SquareCorner(80, 80, 99, 90, bounds), "shrinks to stay inside: the last pixel is 99");
        // Toward the top-left the room is 20, so both axes stop at 0.
        Check.Equal((0, 0), SelectionMath.SquareCorner(20, 20, 0, 5, bounds), "and at the top-left edge");
        Check.Equal((50, 50), SelectionMath.SquareCorner(50, 50, 50, 50, bounds));

        // Squaring is applied through the corner-pixel band, so the result really is square.
        var (sx, sy) = SelectionMath.SquareCorner(80, 80, 99, 90, bounds);
        var band = SelectionMath.Band(80, 80, sx, sy);
        // The band from pixel 80 to 99 inclusive is 20 wide, so a square corner gives a square
        // band.
        Check.Equal(new RectI(80, 80, 20, 20), band, "the band to the corner pixel is square and ends at the edge");
        Check.True(bounds.Contains(band));
    }

    [UnitTest]
    public static void SelectionMath_the_band_holds_both_corner_pixels_whichever_way_it_is_dragged()
    {
        // A drag from one corner pixel to the other, in all four directions, is the same rectangle: both pixels are in it.
        Check.Equal(new RectI(0, 0, 1920, 1080), SelectionMath.Band(0, 0, 1919, 1079), "corner to corner of a 1920 x 1080 monitor");
        Check.Equal(new RectI(0, 0, 1920, 1080), SelectionMath.Band(1919, 1079, 0, 0), "dragged up and left: the same size");
        Check.Equal(SelectionMath.Band(100, 100, 300, 200), SelectionMath.Band(300, 100, 100, 200), "right-to-left equals left-to-right");
        Check.Equal(SelectionMath.Band(100, 100, 300, 200), SelectionMath.Band(100, 200, 300, 100), "bottom-to-top equals top-to-bottom");

        // A whole monitor, with a negative origin, is exactly its own size.
        Check.Equal(new RectI(-2560, -360, 2560, 1440), SelectionMath.Band(-2560, -360, -1, 1079), "a whole monitor with a negative origin");
    }

    [UnitTest]
    public static void SelectionMath_finds_the_monitor_of_a_rectangle_the_game_rule_and_an_unchanged_layout()
    {
        RectI[] monitors = [Primary, Left];

        // Most of the rectangle's area decides the monitor: 200 columns on the primary against 100
        // on the left one.
        Check.Equal(0, SelectionMath.MonitorIndexOf(new RectI(-100, 0, 300, 50), monitors), "most of it is on the primary");
        Check.Equal(1, SelectionMath.MonitorIndexOf(new RectI(-300, 0, 400, 50), monitors), "most of it is on the left one");
        // On a tie the earlier monitor in the list wins.
        Check.Equal(0, SelectionMath.MonitorIndexOf(new RectI(-100, 0, 200, 50), monitors), "equal parts: the first");
        // A rectangle on no monitor goes to the nearest one rather than -1.
        Check.Equal(0, SelectionMath.MonitorIndexOf(new RectI(3000, 100, 10, 10), monitors), "on none: the nearest");
        Check.Equal(-1, SelectionMath.MonitorIndexOf(new RectI(0, 0, 5, 5), []));

        // The game a screenshot was taken over, or null.
        Check.Equal("Overwatch", SelectionMath.GameFor("Overwatch", Primary, new RectI(1900, 10, 50, 50)),
            "overlaps the recorded monitor");
        Check.Null(SelectionMath.GameFor("Overwatch", Primary, new RectI(-500, 10, 50, 50)), "on another monitor");
        // Starting at x 1920 only touches the primary's exclusive edge, so it does not overlap it.
        Check.Null(SelectionMath.GameFor("Overwatch", Primary, new RectI(1920, 0, 50, 50)), "touching its edge is not on it");
        Check.Null(SelectionMath.GameFor("Overwatch", recordedMonitor: null, new RectI(10, 10, 50, 50)), "no recorded monitor");
        // A game name of only whitespace counts as no game.
        Check.Null(SelectionMath.GameFor(" ", Primary, new RectI(10, 10, 50, 50)), "no game");
        Check.Null(SelectionMath.GameFor(game: null, Primary, new RectI(10, 10, 50, 50)));

        // Whether the monitor layout is unchanged.
        Check.True(SelectionMath.SameLayout([Primary, Left], [Left, Primary]), "order does not matter");
        Check.False(SelectionMath.SameLayout([Primary, Left], [Primary]), "a monitor went away");
        Check.False(SelectionMath.SameLayout([Primary], [new RectI(0, 0, 1280, 720)]), "a resolution change");
        Check.False(SelectionMath.SameLayout([Primary], []));
    }
    #endregion
    #region SelectionMath: scale, conversion, label and loupe placement

    [UnitTest]
    public static void SelectionMath_pixels_and_DIPs_round_trip_exactly_at_every_common_scale()
    {
        foreach (var scale in new[] { 1.0, 1.25, 1.5, 1.75, 2.0 })
        {
            // Every pixel maps to a DIP position inside its own cell, and back to itself.
            foreach (var origin in new[] { 0, 1920, -2560, -1366 })
                for (var px = origin - 5; px < origin + 4000; px += 7)
                {
                    var dip = SelectionMath.PxToDip(px, origin, scale);
                    Check.Equal(px, SelectionMath.DipToPx(dip, origin, scale),
                        $"scale {scale}, origin {origin}, pixel {px}");
                }

            // A rectangle inside a monitor with a negative origin stays where it is.
            var r = SelectionMath.ToDip(new RectI(-2460, 360, 300, 150), Left, scale);
            Check.Near(100 / scale, r.X, 1e-9, "x relative to the monitor");
            Check.Near(720 / scale, r.Y, 1e-9);
            Check.Near(300 / scale, r.Width, 1e-9);
            Check.Equal(new RectI(-2460, 360, 300, 150), SelectionMath.DipToPx(r, Left, scale), $"and back, scale {scale}");

            foreach (var rect in new[] { new RectI(0, 0, 1, 1), new RectI(17, 33, 101, 7), new RectI(1919, 1079, 1, 1) })
                Check.Equal(rect, SelectionMath.DipToPx(SelectionMath.ToDip(rect, Primary, scale), Primary, scale), $"{rect} at scale {scale}");
        }

        // A sliver smaller than a device pixel rounds to nothing.
        Check.True(SelectionMath.DipToPx(new DipRect(10, 10, 0.1, 0.1), Primary, 1.0).IsEmpty, "rounds to nothing");

        Check.Equal("1280 x 720", SelectionMath.SizeLabel(new RectI(5, 5, 1280, 720)));
    }

    [UnitTest]
    public static void SelectionMath_places_the_label_and_the_loupe_inside_the_area()
    {
        // Normal: above the area, at its left edge, 4 DIPs clear of it.
        Check.Equal((100.0, 76.0), SelectionMath.PlaceLabel(new DipRect(100, 100, 200, 100), 80, 20, 1000, 800, 4));

        // No room above: inside, at the top.
        Check.Equal((100.0, 9.0), SelectionMath.PlaceLabel(new DipRect(100, 5, 200, 100), 80, 20, 1000, 800, 4));

        // The screen edge pushes it back inside.
        Check.Equal(920.0, SelectionMath.PlaceLabel(new DipRect(990, 100, 5, 5), 80, 20, 1000, 800, 4).X, "kept inside on the right");

        // Loupe: to the bottom right of the cursor, flipping to the other side near a screen edge.
        Check.Equal((124.0, 124.0), SelectionMath.PlaceLoupe(100, 100, 136, 150, 1920, 1080, 24));
        Check.Equal((1740.0, 896.0), SelectionMath.PlaceLoupe(1900, 1070, 136, 150, 1920, 1080, 24), "flipped to the other side at the corner");

        // An area smaller than the box: the box at the origin.
        Check.Equal((0.0, 0.0), SelectionMath.PlaceLoupe(50, 50, 136, 150, 100, 100, 24), "an area smaller than the box");
    }
    #endregion
    #region RegionSelection

    private static RegionSelection Region(out List<RectI> committed, out int[] cancelled)
    {
        // Wires the events into lists so each test can count commits and cancels.
        var region = new RegionSelection([Primary, Left]);
        var done = new List<RectI>();
        // A one-element array lets the lambda and the out parameter share a counter.
        var count = new[] { 0 };
        region.Committed += r => done.Add(r);
        region.Cancelled += () => count[0]++;
        committed = done;
        cancelled = count;
        return region;
    }

    [UnitTest]
    public static void RegionSelection_a_drag_commits_on_release_in_any_direction()
    {
        var region = Region(out var committed, out var cancelled);

        // Up and to the left.
        region.BeginDrag(300, 400);
        region.MoveCursor(100, 100, square: false);
        Check.True(region.Dragging);
        // From (300, 400) to (100, 100) inclusive is 201 × 301 pixels.
        Check.Equal(new RectI(100, 100, 201, 301), region.Selection, "the band follows the pointer and holds both corner pixels");

        Check.True(region.EndDrag(100, 100, square: false, commit: true));
        Check.Equal([new RectI(100, 100, 201, 301)], committed.ToArray());
        // A mouse drag records its outcome as Drag.
        Check.Equal(PickOutcome.Drag, region.Outcome);
        Check.True(region.Finished);
        Check.Equal(0, cancelled[0]);

        // Finished is final: further input does nothing.
        region.MoveCursor(5, 5, square: false);
        // After finishing, movement and Cancel are ignored and raise no events.
        region.Cancel();
        Check.Equal(1, committed.Count);
        Check.Equal(0, cancelled[0]);
    }

    [UnitTest]
    public static void RegionSelection_a_cross_monitor_drag_is_one_rectangle_in_virtual_pixels()
    {
        var region = Region(out var committed, out _);

        // From the primary into the left monitor.
        region.BeginDrag(1800, 300);
        region.MoveCursor(-2000, 900, square: false);
        region.EndDrag(-2000, 900, square: false, commit: true);

        // From x -2000 to 1800 inclusive is 3801; from y 300 to 900 inclusive is 601.
        Check.Equal(new RectI(-2000, 300, 3801, 601), committed.Single());
        Check.Equal(2, SelectionMath.SplitByMonitor(committed.Single(), region.Monitors).Count);
    }

    [UnitTest]
    public static void RegionSelection_a_click_or_a_tiny_drag_clears_and_commits_nothing()
    {
        var region = Region(out var committed, out _);

        // A click without moving: 1 × 1 px, under the minimum.
        region.BeginDrag(50, 50);
        // A click is a 1 × 1 band, below the three-pixel minimum, so EndDrag reports false.
        Check.False(region.EndDrag(50, 50, square: false, commit: true), "a click (1 x 1 px) makes nothing");

        // A jitter of a pixel or two is the same.
        region.BeginDrag(50, 50);
        Check.False(region.EndDrag(51, 52, square: false, commit: true), "2 x 3 px is under the minimum");
        Check.Equal(0, committed.Count);
        Check.True(region.Selection.IsEmpty);
        // A rejected drag does not finish the capture; the user can drag again.
        Check.False(region.Finished);

        // The minimum is exactly three pixels.
        region.BeginDrag(50, 50);
        Check.True(region.EndDrag(52, 52, square: false, commit: true), "3 x 3 is the smallest drag");
        // From 50 to 52 inclusive is three pixels each way, the smallest accepted band.
        Check.Equal(new RectI(50, 50, 3, 3), committed.Single());
    }

    [UnitTest]
    public static void RegionSelection_corner_to_corner_is_the_whole_monitor_in_every_direction()
    {
        // A drag from one corner pixel to the other, through all four, is the same rectangle and the same size — and a whole
        // monitor is exactly its own size.
        foreach (var (sx, sy, ex, ey) in new[] { (0, 0, 1919, 1079), (1919, 1079, 0, 0), (1919, 0, 0, 1079), (0, 1079, 1919, 0) })
        {
            var region = Region(out var committed, out _);
            region.BeginDrag(sx, sy);
            region.MoveCursor(ex, ey, square: false);
            region.EndDrag(ex, ey, square: false, commit: true);

            // Every direction of a corner-to-corner drag gives exactly the primary's rectangle.
            Check.Equal(Primary, committed.Single(), $"({sx},{sy}) to ({ex},{ey})");
        }

        var up = Region(out var a, out _);
        up.BeginDrag(300, 200);
        up.EndDrag(100, 100, square: false, commit: true);
        var down = Region(out var b, out _);
        down.BeginDrag(100, 100);
        down.EndDrag(300, 200, square: false, commit: true);
        // No MoveCursor precedes EndDrag here, so the end point alone must set the band.
        Check.Equal(b.Single(), a.Single(), "a drag left / up is as big as one right / down");
    }

    [UnitTest]
    public static void RegionSelection_a_throwing_Changed_subscriber_still_ends_the_capture()
    {
        // Changed is only a redraw request: a subscriber that throws must not keep the capture from ending.
        var region = Region(out var committed, out var cancelled);

        // Changed throws, but Committed and Cancelled must still fire before the exception
        // escapes.
        region.Changed += () => throw new InvalidOperationException("a window failed to redraw");

        Check.Throws<InvalidOperationException>(() => region.Cancel());
        // Cancelled fired even though the call threw.
        Check.Equal(1, cancelled[0], "Cancelled was raised anyway");
        Check.True(region.Finished);

        var after = Region(out var second, out _);
        after.BeginDrag(10, 10);
        after.Changed += () => throw new InvalidOperationException("redraw");

        Check.Throws<InvalidOperationException>(() => after.EndDrag(100, 100, square: false, commit: true));
        // From 10 to 100 inclusive is 91 pixels.
        Check.Equal([new RectI(10, 10, 91, 91)], second.ToArray(), "Committed was raised anyway");

        var monitor = Region(out var third, out _);
        monitor.Changed += () => throw new InvalidOperationException("redraw");

        // (5, 5) is on the primary, so the whole primary is committed.
        Check.Throws<InvalidOperationException>(() => monitor.CommitMonitorAt(5, 5));
        Check.Equal([Primary], third.ToArray());
        Check.Equal(PickOutcome.WholeMonitor, monitor.Outcome);
    }

    [UnitTest]
    public static void RegionSelection_the_band_is_clamped_to_the_screen_and_Shift_keeps_it_square()
    {
        // To the primary's right and bottom edge pixels.
        var region = Region(out var committed, out _);
        region.BeginDrag(1900, 1000);
        region.MoveCursor(1919, 1079, square: false);
        // From 1900 to 1919 inclusive is 20; from 1000 to 1079 is 80.
        Check.Equal(new RectI(1900, 1000, 20, 80), region.Selection, "up to and including the primary's right and bottom edge pixels");

        region.MoveCursor(1919, 1079, square: true);
        // Only 20 columns fit to the right, so the square shrinks to 20 × 20.
        Check.Equal(new RectI(1900, 1000, 20, 20), region.Selection, "square, shrunk to fit the room on the right");

        region.MoveCursor(1700, 900, square: true);
        // The drag is 200 left and 100 up; the longer 200 sets both sides, and inclusive pixels
        // make 201.
        Check.Equal(new RectI(1700, 800, 201, 201), region.Selection, "the longer drag (200) sets the side, both corner pixels inside");

        region.EndDrag(1700, 900, square: true, commit: true);
        Check.Equal(new RectI(1700, 800, 201, 201), committed.Single());

        // Up-left to the virtual screen's own top-left pixel.
        var square = Region(out _, out _);
        square.BeginDrag(-2550, -350);
        square.MoveCursor(-2560, -360, square: true);
        // From -2550 back to -2560 inclusive is 11 pixels each way, and the screen's corner pixel
        // is inside.
        Check.Equal(new RectI(-2560, -360, 11, 11), square.Selection, "the virtual screen's corner pixel is the last one");
    }

    [UnitTest]
    public static void RegionSelection_right_click_clears_the_band_first_and_cancels_when_there_is_none()
    {
        var region = Region(out var committed, out var cancelled);

        // While making a band: this click is spent on it, not on a choice.
        region.BeginDrag(10, 10);
        region.MoveCursor(100, 100, square: false);

        // RightClick returns false while it only clears a band, and true when it cancels.
        Check.False(region.RightClick(), "clears the band being made");
        Check.False(region.Dragging);
        Check.True(region.Selection.IsEmpty);
        Check.Equal(0, cancelled[0]);

        // Nothing more to clear: the capture is cancelled.
        Check.True(region.RightClick(), "nothing to clear: cancel");
        Check.Equal(1, cancelled[0]);
        Check.True(region.Finished);
        Check.Equal(0, committed.Count);
        // A cancelled capture leaves Result empty.
        Check.True(region.Result.IsEmpty);
    }

    [UnitTest]
    public static void RegionSelection_Enter_takes_the_whole_monitor_under_the_pointer_and_Esc_cancels()
    {
        // No band: Enter takes the monitor under the pointer.
        var outside = Region(out var wholeMonitor, out _);
        // (-100, 100) is on the left monitor.
        outside.MoveCursor(-100, 100, square: false);
        outside.Confirm();
        Check.Equal(Left, wholeMonitor.Single(), "the left monitor, whole");
        Check.Equal(Left, outside.Result);

        // With a band, Enter commits the band — keyboard takes the monitor only when there is none.
        var band = Region(out var committed, out var cancelled);
        band.MoveCursor(500, 500, square: false);
        // MoveCursor before BeginDrag only sets the pointer position; the band starts on
        // BeginDrag.
        band.BeginDrag(500, 500);
        band.MoveCursor(700, 650, square: false);
        band.Confirm();
        // From 500 to 700 inclusive is 201; from 500 to 650 inclusive is 151.
        Check.Equal(new RectI(500, 500, 201, 151), committed.Single(), "Enter with a band commits the band");
        // Enter with a band records Keyboard, while Enter with none records WholeMonitor.
        Check.Equal(PickOutcome.Keyboard, band.Outcome);
        Check.Equal(PickOutcome.WholeMonitor, outside.Outcome);

        // Esc.
        var esc = Region(out var none, out var cancels);
        esc.Cancel();
        Check.Equal(1, cancels[0]);
        Check.Equal(0, none.Count);
        // Confirm after Cancel does nothing because the capture already finished.
        esc.Confirm();
        Check.Equal(0, none.Count, "finished is final");
    }
    #endregion
    #region ArrowGeometry

    /// <summary>
    /// A freehand stroke heading along <paramref name="dir"/>: the travel is straight, but every point is off to one side
    /// by up to <paramref name="jitter"/>.
    /// </summary>
    private static List<Point> HandStroke(Point from, Vector dir, double length, int seed, double jitter)
    {
        // A fixed seed keeps each stroke, and therefore each test run, the same.
        var rng = new Random(seed);
        // The perpendicular to dir, used for the sideways jitter.
        var side = new Vector(-dir.Y, dir.X);
        var points = new List<Point>();
        // One point every three units of travel, including the starting point.
        for (var t = 0.0; t <= length; t += 3)
            points.Add(from + dir * t + side * ((rng.NextDouble() - 0.5) * 2 * jitter));
        return points;
    }

    /// <summary>
    /// The angle between two vectors in degrees, without sign.
    /// </summary>
    private static double Degrees(Vector a, Vector b) => Math.Abs(Vector.AngleBetween(a, b));

    [UnitTest]
    public static void A_freehand_arrow_head_points_the_way_the_hand_was_going_despite_jitter()
    {
        // The hand wobbles around its line; the head still points along it.
        foreach (var (name, dir) in new[]
        {
            ("east", new Vector(1, 0)),
            ("north-east", new Vector(Math.Sqrt(0.5), -Math.Sqrt(0.5))),
            ("south-west", new Vector(-Math.Sqrt(0.5), Math.Sqrt(0.5))),
            ("north", new Vector(0, -1)),
        })
            for (var seed = 1; seed <= 25; seed++)
            {
                // Jitter 1.5 on a 240-long stroke with width 4 tests that the wobble is smoothed
                // out.
                var heading = ArrowGeometry.FreehandDirection(HandStroke(new Point(100, 100), dir, 240, seed, 1.5), width: 4);

                Check.True(heading is not null, $"{name} seed {seed}: a head");
                var error = Degrees(dir, heading!.Value);
                // Each stroke's head must be within five degrees of the true direction.
                Check.True(error <= 5, $"{name} seed {seed}: {error:0.0} degrees off the truth");
                // The direction is returned normalised.
                Check.Near(1, heading.Value.Length, 1e-9, "a unit vector");
            }
    }

    [UnitTest]
    public static void A_freehand_arrow_follows_the_final_leg_of_an_L_shaped_stroke()
    {
        // East along the top of an L, then north up its side: the head points along the last leg, not from start to end.
        var stroke = new List<Point>();
        // The horizontal leg: 0 to 99 in steps of 3.
        for (var x = 0; x <= 100; x += 3) stroke.Add(new Point(x, 0));
        // The vertical leg starts at -3 so the corner point is not repeated.
        for (var y = -3; y >= -60; y -= 3) stroke.Add(new Point(100, y));

        var heading = ArrowGeometry.FreehandDirection(stroke, width: 4)!.Value;

        // The start-to-end diagonal would point up and right; the head must follow only the last
        // leg.
        Check.True(Degrees(new Vector(0, -1), heading) <= 5, "north, not the diagonal from start to end");
    }

    [UnitTest]
    public static void A_short_freehand_stroke_uses_first_to_last_and_a_dot_has_no_head()
    {
        // A short stroke: the direction from the first point to the last.
        var onIt = ArrowGeometry.FreehandDirection([new(0, 0), new(3, 1), new(6, 2)], width: 4)!.Value;
        // With three points on a short stroke the head is the unit vector from first to last, (6,
        // 2) / √40.
        Check.Near(new Vector(6, 2).X / new Vector(6, 2).Length, onIt.X, 1e-9);
        Check.Near(new Vector(6, 2).Y / new Vector(6, 2).Length, onIt.Y, 1e-9);

        // A dot: 1.1 px.
        Check.Null(ArrowGeometry.FreehandDirection([new(5, 5), new(6, 5.5)], width: 4), "1.1 px: a dot");
        Check.Null(ArrowGeometry.FreehandDirection([new(5, 5)], 4), "one point");
        Check.Null(ArrowGeometry.FreehandDirection([], 4));

        // A dot has no head, but is still drawn.
        var shape = ArrowGeometry.Freehand([new(5, 5), new(6, 5.5)], width: 4);
        Check.False(shape.HasHead);
        // The dot has no head but its shaft still has points so it is drawn.
        Check.True(shape.Shaft.Length != 0, "the dot is still drawn");

        // A straight arrow one px long has no head even when one is asked for.
        Check.False(ArrowGeometry.Straight(new(0, 0), new(1, 0), 4, arrow: true).HasHead,
            "a straight arrow under 2 px has no head either");
    }

    [UnitTest]
    public static void The_arrow_head_is_max_10_or_4_and_a_half_widths_long_with_a_25_degree_half_angle()
    {
        // The head is max(10, 4.5 × width): 10 for widths 1 and 2, 13.5 for 3, 45 for 10.
        Check.Equal(10, ArrowGeometry.HeadLength(1));
        Check.Equal(10, ArrowGeometry.HeadLength(2));
        Check.Near(13.5, ArrowGeometry.HeadLength(3), 1e-6);
        Check.Near(45, ArrowGeometry.HeadLength(10), 1e-6);

        var (tip, b, c) = ArrowGeometry.Head(new Point(100, 50), new Vector(1, 0), 4);
        // 4.5 × 4 = 18, the head length for width 4.
        var len = 18.0;
        // Each wing sits tan 25° × 18 ≈ 8.4 off the shaft.
        var wing = len * Math.Tan(25 * Math.PI / 180); // 8.4

        Check.Equal(new Point(100, 50), tip);
        // Both wing base points are 18 back from the tip at x 100.
        Check.Near(82, b.X, 1e-9);
        Check.Near(82, c.X, 1e-9);
        Check.Near(Math.Abs(b.Y - 50), wing, 1e-9);
        Check.Near(Math.Abs(c.Y - 50), wing, 1e-9);
        // Each wing is 25° from the shaft, 50° between them.
        Check.Near(50, Degrees(b - tip, c - tip), 1e-6, "25 degrees either side of the shaft");
    }

    [UnitTest]
    public static void The_arrow_shaft_stops_inside_the_head_so_it_does_not_poke_through()
    {
        var arrow = ArrowGeometry.Straight(new Point(0, 0), new Point(100, 0), 4, arrow: true);
        Check.True(arrow.HasHead);
        // 100 - 0.8 × 18: cut inside the head.
        Check.Near(85.6, arrow.Shaft[^1].X, 1e-9);
        Check.Equal(new Point(100, 0), arrow.Tip);

        var plain = ArrowGeometry.Straight(new Point(0, 0), new Point(100, 0), 4, arrow: false);
        Check.False(plain.HasHead);
        Check.Equal(new Point(100, 0), plain.Shaft[^1], "a plain line goes all the way");

        // The same for a freehand stroke pulled straight: its cut is measured along itself.
        var straightened = new List<Point>();
        for (var x = 0; x <= 200; x += 4) straightened.Add(new Point(x, 0));
        var drawn = ArrowGeometry.Freehand(straightened, width: 4);
        Check.True(drawn.HasHead);
        // Length 200, head 18: the shaft ends at 200 - 14.4 = 185.6 measured along the stroke.
        Check.Near(185.6, drawn.Shaft[^1].X, 1e-6, "cut at L - 0.8 * head length");
        Check.Equal(new Point(200, 0), drawn.Tip, "the head is at the end of the stroke");
        Check.Near(0, drawn.Shaft[0].X, 1e-9, "and the shaft starts where the stroke did");
    }

    [UnitTest]
    public static void Resampling_walks_the_polyline_at_even_arc_length_and_keeps_the_end()
    {
        // Across a corner: 10 + 10 px, sampled every 2 px, always ending exactly on the last point.
        var pts = ArrowGeometry.Resample([new(0, 0), new(10, 0), new(10, 10)], step: 2);

        // A 20 px path at step 2 gives points at 0, 2, …, 20: eleven in all.
        Check.Equal(11, pts.Count, "0, 2, ..., 20 along the path");
        // Arc length 12 is two past the corner at 10, on the vertical leg.
        Check.Equal(new Point(10, 2), pts[6]); // at arc length 12: two px up the vertical leg
        Check.Equal(new Point(10, 10), pts[^1]);

        // A length that does not divide evenly still ends on the true end of the stroke, not the last multiple of the step.
        var odd = ArrowGeometry.Resample([new(0, 0), new(5, 0)], step: 2);
        Check.Equal(new Point(5, 0), odd[^1], "the last point is always there");
        // Length 5 at step 2 gives 0, 2, 4 and then the true end at 5.
        Check.Equal(4, odd.Count);

        // Segment lengths 5 and 2 sum to 7.
        Check.Equal(7, ArrowGeometry.Length([new(0, 0), new(3, 4), new(3, 6)]));
    }
    #endregion
    #region StrokeSmoothing

    [UnitTest]
    public static void Chaikin_smoothing_keeps_the_ends_and_reduces_the_total_turning()
    {
        // A zigzag: as sharp as a freehand stroke gets.
        var zigzag = new List<Point>();
        // Alternating y 0 and 6 every 10 units: every interior point is a corner.
        for (var i = 0; i < 12; i++)
            zigzag.Add(new Point(i * 10, i % 2 == 0 ? 0 : 6));

        // Two rounds of Chaikin corner cutting.
        var once = StrokeSmoothing.Chaikin(zigzag, 2);

        // End points stay the pen's own.
        Check.Equal(zigzag[0], once[0], "start kept");
        Check.Equal(zigzag[^1], once[^1], "end kept");
        // Cutting corners adds points.
        Check.True(once.Count > zigzag.Count);

        // The sum of the turning angles is kept, and the sharpest corner gets smaller.
        Check.Near(StrokeSmoothing.TotalTurning(zigzag), StrokeSmoothing.TotalTurning(once), 1e-6, "the sum of the angles is kept");
        // The sharpest corner is at most 60 % of the original.
        Check.True(StrokeSmoothing.MaxTurning(once) < StrokeSmoothing.MaxTurning(zigzag) * 0.6, "the sharpest corner is rounded");

        // So the bending energy goes down too.
        Check.True(StrokeSmoothing.BendingEnergy(once) < StrokeSmoothing.BendingEnergy(zigzag) * 0.5, "less bending");

        // The same on a hand stroke, and more iterations bring no more bending.
        var hand = HandStroke(new Point(0, 0), new Vector(1, 0), 300, seed: 7, jitter: 1.5);
        var smooth = StrokeSmoothing.Chaikin(hand, 2);
        Check.Equal(hand[0], smooth[0]);
        Check.Equal(hand[^1], smooth[^1]);
        Check.True(StrokeSmoothing.BendingEnergy(smooth) < StrokeSmoothing.BendingEnergy(hand) * 0.5,
            $"bending {StrokeSmoothing.BendingEnergy(hand):0.0} -> {StrokeSmoothing.BendingEnergy(smooth):0.0}");
        // A third round must not raise the bending energy above two rounds, within floating-point
        // slack.
        Check.True(StrokeSmoothing.BendingEnergy(StrokeSmoothing.Chaikin(hand, 3)) <= StrokeSmoothing.BendingEnergy(smooth) + 1e-9,
            "more iterations, no more bending");

        // A straight line is a fixed point of the smoother.
        foreach (var p in StrokeSmoothing.Chaikin([new(0, 0), new(10, 10), new(20, 20)], 2))
            Check.Near(p.X, p.Y, 1e-9, "a straight line stays on its line");

        // With two points there is no corner, so they are returned as they are.
        Check.Equal(2, StrokeSmoothing.Chaikin([new(0, 0), new(5, 5)], 2).Count, "two points: nothing to cut");
        Check.Equal(0, StrokeSmoothing.Chaikin([], 2).Count);

        // Points closer than 1 to the last kept point are dropped, but the final point stays even
        // though it is only 0.1 from (5, 0).
        Check.Equal(
            [new Point(0, 0), new Point(5, 0), new Point(5.1, 0)],
            StrokeSmoothing.Decimate([new(0, 0), new(0.2, 0), new(0.4, 0), new(5, 0), new(5.1, 0)], 1).ToArray(),
            "close points dropped, the last kept");
    }
    #endregion
    #region ObjectHit, Hit and ResizeRect

    // Nothing in these tests draws text, so no text note is measured.

    private static DocumentState EmptyDoc() => DocumentState.Create(new BgraImage(200, 200));
    private static System.Windows.Media.Color Red => Colors.Red;

    [UnitTest]
    public static void The_pick_distance_is_a_fixed_number_of_screen_DIPs_so_it_shrinks_when_zoomed_in()
    {
        // Only the added line is needed; the document it returns is discarded.
        EmptyDoc().Add(new LineShape(0, new Point(0, 50), new Point(100, 50), Red, 4, false), out var line);

        // At 100 %: half the 4 px width plus six screen DIPs.
        Check.Near(8, HitTest.Tolerance(width: 4, viewScale: 1), 1e-6);
        Check.True(HitTest.HitObject(line, new Point(50, 57), viewScale: 1, NoText), "7 px away at 100%");
        Check.False(HitTest.HitObject(line, new Point(50, 59), viewScale: 1, NoText), "9 px away at 100%");

        // At 400 % the six screen DIPs are 1.5 px: the same 7 px is outside.
        Check.Near(3.5, HitTest.Tolerance(width: 4, viewScale: 4), 1e-6);
        Check.False(HitTest.HitObject(line, new Point(50, 57), viewScale: 4, NoText), "the same 7 px is far away at 400%");
        Check.True(HitTest.HitObject(line, new Point(50, 53), viewScale: 4, NoText), "3 px at 400%");
        // At zoom 0.25 the six DIPs are 24 px: 2 + 24 = 26, so 25 px still hits.
        Check.True(HitTest.HitObject(line, new Point(50, 75), viewScale: 0.25, NoText), "25 px at 25%");

        // Distance is to the segment, not the infinite line, so points past an end are far.
        Check.False(HitTest.HitObject(line, new Point(120, 50), viewScale: 1, NoText), "past the end");
        // Past the end the distance is to (100, 50): √(3² + 4²) = 5.
        Check.Near(5, HitTest.DistanceToSegment(new Point(103, 54), new Point(0, 50), new Point(100, 50)), 1e-9, "distance to the end point");
        Check.Near(3, HitTest.DistanceToPolyline(new Point(5, 3), [new Point(0, 0), new Point(10, 0)]), 1e-6);
    }

    [UnitTest]
    public static void The_topmost_object_wins_and_the_vector_band_is_above_the_raster_band()
    {
        // Add returns a new document each time and hands back the added object.
        var doc = EmptyDoc()
            .Add(new BlurRegion(0, new RectI(10, 10, 100, 100), 4, false, 8), out var blur)
            .Add(new LineShape(0, new Point(0, 50), new Point(100, 50), Red, 4, false), out var line)
            .Add(new RectOutline(0, new System.Windows.Rect(20, 30, 60, 40), Red, 4), out var rect);

        // At (50,50) the blur's body and the line are both hit: the vector band is drawn above the raster band, so the
        // line wins over the blur.
        var at = new Point(50, 50);
        // (50, 50) is inside the outline's interior, which does not hit, so the line on top of the
        // blur wins.
        Check.Equal(line.Id, HitTest.Topmost(doc, at, viewScale: 1, NoText)!.Id, "a rectangle outline is hit on its border only: the line under its interior is reachable");

        // At (20,50) the outline's left border and the line cross: the one added later is on top.
        var cross = new Point(20, 50);
        // Among vector objects the later one is on top.
        Check.Equal(rect.Id, HitTest.Topmost(doc, cross, viewScale: 1, NoText)!.Id, "where both are hit, the one added later is on top");
        // int.MinValue moves the outline to the back of its band.
        doc = doc.Reorder(rect.Id, int.MinValue);
        Check.Equal(line.Id, HitTest.Topmost(doc, cross, viewScale: 1, NoText)!.Id, "sent to the back: the line is on top now");

        // The raster band has nothing on top of it at this spot.
        Check.Equal(blur.Id, HitTest.Topmost(doc, new Point(100, 100), viewScale: 1, NoText)!.Id, "only the raster object is there");
        // Nothing covers (190, 190), so there is no hit.
        Check.Null(HitTest.Topmost(doc, new Point(190, 190), viewScale: 1, NoText));
    }

    [UnitTest]
    public static void Handles_of_the_selected_object_win_over_whatever_lies_on_top()
    {
        // The selected rectangle's corner lies under a newer line.
        var doc = EmptyDoc()
            .Add(new RectOutline(0, new System.Windows.Rect(20, 20, 40, 40), Red, 2), out var rect)
            .Add(new LineShape(0, new Point(40, 60), new Point(100, 60), Red, 6, false), out var line);

        // The rectangle's bottom-right corner is (60, 60), and the width-6 line at y 60 also
        // covers it.
        var corner = new Point(60, 60); // the corner, and on the line
        Check.Equal(line.Id, HitTest.Hit(doc, selected: null, corner, 1, NoText).Object!.Id, "nothing selected: the object on top");

        // With the rectangle selected its handle beats the line drawn on top of it.
        var hit = HitTest.Hit(doc, selected: rect, corner, 1, NoText);
        Check.Equal(Handle.BottomRight, hit.Handle);
        Check.Equal(rect.Id, hit.Object!.Id);

        // The handle's reach is in screen DIPs: 6 px is inside it at 100 %, outside at 400 %.
        Check.Equal(Handle.BottomRight, HitTest.Hit(doc, rect, new Point(66, 60), 1, NoText).Handle, "6 px at 100% (7 DIP reach)");
        // At zoom 4 those 6 px are 24 DIPs, beyond the reach.
        Check.Equal(Handle.None, HitTest.Hit(doc, rect, new Point(66, 60), 4, NoText).Handle, "6 px is 24 DIP at 400%");

        // The line's handles.
        Check.Equal(2, HitTest.HandlesOf(line).Count);
        Check.Equal(Handle.End, HitTest.Hit(doc, line, new Point(99, 60), 1, NoText).Handle);
        // A rectangle has four corner and four edge handles.
        Check.Equal(8, HitTest.HandlesOf(rect).Count);

        // A stroke can only be moved — resizing freehand ink makes no sense.
        var ink = new PenStroke(1, System.Collections.Immutable.ImmutableArray.Create(new Point(0, 0), new Point(9, 9)), Red, 3);
        Check.Equal(0, HitTest.HandlesOf(ink).Count, "freehand: move only");
    }

    [UnitTest]
    public static void Resizing_a_rectangle_keeps_the_opposite_side_flips_past_it_and_can_keep_the_proportions()
    {
        var rect = new System.Windows.Rect(20, 20, 40, 20);

        // Dragging the bottom-right corner keeps the top-left.
        Check.Equal(new System.Windows.Rect(20, 20, 60, 30), HitTest.ResizeRect(rect, Handle.BottomRight, new Point(80, 50), keepAspect: false, 1));

        // An edge handle ignores the other axis, so y 999 has no effect.
        Check.Equal(new System.Windows.Rect(10, 20, 50, 20), HitTest.ResizeRect(rect, Handle.Left, new(10, 999), false, 1), "an edge handle moves one side only");

        // Dragged past the opposite side: a valid, flipped rectangle, never a negative one.
        Check.Equal(new System.Windows.Rect(60, 20, 20, 20), HitTest.ResizeRect(rect, Handle.Left, new(80, 5), false, 1), "dragged past the right side: flipped");

        // Proportions kept, anchored on the fixed corner.
        var kept = HitTest.ResizeRect(rect, Handle.BottomRight, new(100, 45), keepAspect: true, 1);
        // Proportions 40:20 stay 2:1 with the top-left fixed.
        Check.Near(2, kept.Width / kept.Height, 1e-9, "2:1 stays 2:1");
        Check.Near(20, kept.X, 1e-6);
        Check.Near(20, kept.Y, 1e-6);

        // The minimum, in the object's own pixels.
        Check.True(HitTest.ResizeRect(rect, Handle.BottomRight, new(20, 20), false, 5).Width >= 5, "never collapses");

        // Anchored on the other side too, shrinking.
        var flipped = HitTest.ResizeRect(rect, Handle.TopLeft, new(0, 0), keepAspect: true, 1);
        // Dragging the top-left keeps the bottom-right at (60, 40).
        Check.Near(60, flipped.Right, 1e-6);
        Check.Near(40, flipped.Bottom, 1e-6);
    }

    [UnitTest]
    public static void The_toolbar_goes_below_the_selection_else_above_else_inside_and_stays_in_the_work_area()
    {
        var work = new RectI(0, 0, 1920, 1040);
        var bar = (w: 500, h: 48);

        // Below the selection: 200 + 300 + 8 = 508, aligned to its left edge.
        Check.Equal((100, 508), ToolbarPlacement.Place(new RectI(100, 200, 300, 300), bar, work, gap: 8), "below, left-aligned, 8 px gap");

        // The selection ends at 1020 and 1020 + 8 + 48 exceeds 1040, so the bar goes above: 500 -
        // 8 - 48 = 444.
        Check.Equal((100, 444), ToolbarPlacement.Place(new RectI(100, 500, 300, 520), bar, work, gap: 8), "below does not fit: above, top - 8 - 48");

        // Neither above nor below fits, so the bar sits inside at the work area's bottom: 1040 -
        // 48 - 18 is not used; it is the selection's bottom 1030 - 8 - 48 = 974.
        Check.Equal((0, 974), ToolbarPlacement.Place(new RectI(0, 20, 1920, 1010), bar, work, gap: 8), "neither fits: inside, at the bottom");

        // Next to the right edge: the bar stays on the work area.
        Check.Equal((1420, 508), ToolbarPlacement.Place(new RectI(1800, 200, 100, 300), bar, work, gap: 8), "right edge");

        // Negative virtual screen (another monitor above and to the left), left edge of the work area.
        var neg = new RectI(-1920, -200, 1920, 1080);
        // The selection starts left of the work area, so x clamps to -1920; y is 100 + 200 + 8 =
        // 308.
        Check.Equal((-1920, 308), ToolbarPlacement.Place(new RectI(-1950, 100, 200, 200), bar, neg, gap: 8), "left edge of a negative work area");

        // The bar does not fit the screen at all: its top left corner at the work area's top left corner.
        Check.Equal(0, ToolbarPlacement.Place(new RectI(100, 100, 100, 100), (3000, 48), work, gap: 8).X);
        Check.Equal(0, ToolbarPlacement.Place(new RectI(0, 0, 1920, 1040), (500, 2000), work, gap: 8).Y);
    }
    #endregion
}
