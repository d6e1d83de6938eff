using System.Diagnostics;

namespace Clink.Screenshots.Imaging;

/// <summary>
/// Pixelation: replace each <paramref name="block"/>-aligned tile in <paramref name="region"/>
/// with the average colour of the part of the image in it. The grid is *region-relative* --
/// anchored at the region's top-left, so tiles at its edges are cut short, as the old per-stroke
/// implementation did -- and *image-aligned*, so it is identical whichever part is rendered.
/// </summary>
internal static class Pixelate
{
    /// <summary>
    /// In-place pixelation: source and destination are the same image and the whole region is the
    /// clip.
    /// </summary>
    public static void Apply(BgraImage img, RectI region, int block)
        => Apply(img, img, region, region, block);

    /// <summary>
    /// src and dst must match in size; they may be the same image, because each tile is summed
    /// before any pixel in it is written.
    /// </summary>
    public static void Apply(BgraImage src, BgraImage dst, RectI clip, RectI region, int block)
    {
        ImagingUtil.RequireSameSize(src, dst);
        // ir is the region inside the image and bounds the averaging; rw also limits which pixels
        // are written this pass.
        RectI ir = region.Intersect(src.Bounds);
        RectI rw = ir.Intersect(clip);
        if (rw.IsEmpty)
            return;
        // Blocks of 0 or below are treated the same as 1; the area is only copied, and only when
        // src and dst differ.
        if (block <= 1) // a 1px block is the identity: keep it that way
        {
            if (src.Pixels != dst.Pixels)
                dst.Blit(src, rw, rw.X, rw.Y);
            return;
        }
        long t0 = Stopwatch.GetTimestamp();
        // Indices of the tiles rw touches, on the grid anchored at the region's top-left.
        int firstBx = (rw.X - region.X) / block, lastBx = (rw.Right - 1 - region.X) / block;
        // Tile indices are relative to region, not rw, so a pass over part of the region finds the
        // same tiles as a full pass.
        int firstBy = (rw.Y - region.Y) / block, lastBy = (rw.Bottom - 1 - region.Y) / block;
        byte[] sp = src.Pixels, dp = dst.Pixels;
        int stride = src.Stride;
        // Rows of tiles are processed in parallel; each tile row writes only its own pixel rows.
        ImagingUtil.ForRows(firstBy, lastBy + 1, rw.Area, by =>
        {
            // Tile bounds are clamped to ir, so edge tiles average only their in-image part;
            // rowTop and rowBot further limit writes to rw.
            int ty = Math.Max(ir.Y, region.Y + by * block), ey = Math.Min(ir.Bottom, region.Y + (by + 1) * block);
            int rowTop = Math.Max(ty, rw.Y), rowBot = Math.Min(ey, rw.Bottom);
            for (int bx = firstBx; bx <= lastBx; bx++)
            {
                // The tile spans its full width within ir even when rw covers only part of it, so
                // the average stays the same.
                int tx = Math.Max(ir.X, region.X + bx * block), ex = Math.Min(ir.Right, region.X + (bx + 1) * block);
                // Sum the tile's coverage: alpha-weighted components, source alpha, pixel count.
                long sr = 0, sg = 0, sb = 0, sa = 0;
                for (int yy = ty; yy < ey; yy++)
                {
                    int o = yy * stride + tx * 4;
                    for (int xx = tx; xx < ex; xx++, o += 4)
                    {
                        int a = sp[o + 3];
                        sr += sp[o] * a; sg += sp[o + 1] * a; sb += sp[o + 2] * a; sa += a;
                    }
                }
                // n is the tile's in-image pixel count; h is half of it, added to round the
                // division to nearest.
                long n = (long)(ex - tx) * (ey - ty), h = n / 2;
                byte fr, fg, fb, fa;
                if (sa == 255L * n) // fully opaque: the plain average
                {
                    // With every alpha 255, sr/255 is the plain channel sum, so this is a rounded
                    // mean.
                    fr = (byte)((sr / 255 + h) / n);
                    fg = (byte)((sg / 255 + h) / n);
                    fb = (byte)((sb / 255 + h) / n);
                    fa = 255;
                }
                else if (sa == 0) // fully transparent stays transparent
                {
                    fr = fg = fb = fa = 0;
                }
                else
                {
                    // Each visible pixel weighted by its alpha: sum(c*a)/sa. Every c*a <= 255*a, so
                    // the quotient stays under 256.
                    long hs = sa / 2;
                    fr = (byte)((sr + hs) / sa);
                    fg = (byte)((sg + hs) / sa);
                    fb = (byte)((sb + hs) / sa);
                    // Alpha is the mean coverage, e.g. two pixels at alpha 255 and 0 give 128.
                    fa = (byte)((sa + h) / n);
                }
                // The part of the tile actually inside this pass's region.
                int x0 = Math.Max(tx, rw.X), x1 = Math.Min(ex, rw.Right);
                // Only the part of the tile inside rw is written, which keeps partial passes
                // consistent with a full render.
                for (int yy = rowTop; yy < rowBot; yy++)
                {
                    int o = yy * stride + x0 * 4;
                    for (int xx = x0; xx < x1; xx++, o += 4)
                    {
                        dp[o] = fr; dp[o + 1] = fg; dp[o + 2] = fb; dp[o + 3] = fa;
                    }
                }
            }
        });
        if (ImagingUtil.ShouldReport(t0, out double ms))
            ImagingUtil.Report("pixelate", $"{rw.Width}x{rw.Height} block {block}", ms);
    }
}
