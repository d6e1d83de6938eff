using System.Diagnostics;
using System.Windows.Media;

namespace Clink.Screenshots.Imaging;

/// <summary>
/// Magnifier rendering: sample <paramref name="source"/> from <paramref name="src"/> into
/// <paramref name="dest"/> of <paramref name="dst"/>, with the source pixels -- not the result
/// -- steering the read. The outline is painted here, not by the caller, so the
/// magnifier stays one pass.
/// </summary>
internal static class Magnifier
{
    /// <summary>The outermost ring of the default dark outline.</summary>
    public static readonly Color OuterRing = Color.FromRgb(32, 32, 32);

    /// <summary>
    /// Nearest or bilinear magnification of source into dest, then a square outline drawn over
    /// dest; only pixels inside dst, clip and dest are written, outline included. src and dst must
    /// not share pixels.
    /// </summary>
    public static void Render(BgraImage src, BgraImage dst, RectI clip, RectI source, RectI dest,
                              bool smooth, Color outline, double outlineWidth)
    {
        ImagingUtil.RequireNoAlias(src, dst);
        RectI vis = dest.Intersect(dst.Bounds).Intersect(clip);
        if (vis.IsEmpty || source.IsEmpty || src.Width == 0 || src.Height == 0)
            return;
        long t0 = Stopwatch.GetTimestamp();
        // Scale factors from dest to source; below 1 when magnifying, e.g. a 20-pixel source into
        // a 200-pixel dest gives 0.1.
        double kx = (double)source.Width / dest.Width, ky = (double)source.Height / dest.Height;
        int bw = src.Width, bh = src.Height;
        byte[] sp = src.Pixels, dp = dst.Pixels;
        int ss = src.Stride, ds = dst.Stride;

        ImagingUtil.ForRows(vis.Y, vis.Bottom, vis.Area, y =>
        {
            // Output row y samples at the centre of its dest pixel, so with ky 0.1 the first row
            // reads source.Y + 0.05.
            double fy = source.Y + ((y - dest.Y) + 0.5) * ky; // source-space y of this output row
            int o = y * ds + vis.X * 4;
            if (!smooth)
            {
                // Taps are clamped to the whole image, not to source, so a source rect hanging off
                // the edge repeats the edge pixel.
                int r0 = Math.Clamp((int)Math.Floor(fy), 0, bh - 1);
                for (int px = vis.X; px < vis.Right; px++)
                {
                    int c0 = Math.Clamp((int)Math.Floor(source.X + ((px - dest.X) + 0.5) * kx), 0, bw - 1);
                    int s = r0 * ss + c0 * 4;
                    dp[o] = sp[s]; dp[o + 1] = sp[s + 1]; dp[o + 2] = sp[s + 2]; dp[o + 3] = sp[s + 3];
                    o += 4;
                }
            }
            else
            {
                // Shifting by half a pixel puts integer values on pixel centres; clamping to [0,
                // bh-1] keeps both taps inside the image.
                double hy = Math.Clamp(fy - 0.5, 0.0, bh - 1.0); // pixel-centre coordinates
                // j1 is clamped so the last row pairs with itself at weight wy instead of reading
                // past the buffer.
                int j0 = (int)hy, j1 = Math.Min(j0 + 1, bh - 1);
                float wy = (float)(hy - j0);
                for (int px = vis.X; px < vis.Right; px++)
                {
                    double hx = Math.Clamp(source.X + ((px - dest.X) + 0.5) * kx - 0.5, 0.0, bw - 1.0);
                    int i0 = (int)hx, i1 = Math.Min(i0 + 1, bw - 1);
                    float wx = (float)(hx - i0);
                    int p00 = j0 * ss + i0 * 4, p10 = j0 * ss + i1 * 4;
                    int p01 = j1 * ss + i0 * 4, p11 = j1 * ss + i1 * 4;
                    for (int c = 0; c < 4; c++) // all four channels, so the edges land premultiplied too
                    {
                        float top = sp[p00 + c] + (sp[p10 + c] - sp[p00 + c]) * wx;
                        float bot = sp[p01 + c] + (sp[p11 + c] - sp[p01 + c]) * wx;
                        dp[o + c] = ImagingUtil.ClampByte(top + (bot - top) * wy);
                    }
                    o += 4;
                }
            }
        });

        // The square outline, one ring per column walking inwards.
        int cols = (int)Math.Round(Math.Max(0.0, outlineWidth));
        // The loop runs cols+1 times, so an outline width of 2 paints three rings: the dark outer
        // ring plus two in the caller's colour.
        if (cols > 0)
            for (int k = 0; k <= cols; k++)
            {
                // Each ring is dest shrunk by k on every side; Inflate returns Empty once it
                // passes the middle, which ends the walk.
                RectI ring = dest.Inflate(-k);
                if (ring.IsEmpty)
                    break;
                // OuterRing is the harmonised dark on the outermost column only; the rest is the
                // caller's colour.
                Color c = k == 0 ? OuterRing : outline;
                FillRect(dst, new RectI(ring.X, ring.Y, ring.Width, 1), c, vis);
                // A one-pixel-tall ring already has its only row painted; skipping the bottom row
                // avoids blending a translucent colour twice.
                if (ring.Height > 1)
                    FillRect(dst, new RectI(ring.X, ring.Bottom - 1, ring.Width, 1), c, vis);
                if (ring.Height > 2)
                {
                    // Side columns skip the top and bottom rows already painted, so translucent
                    // corners are blended once.
                    FillRect(dst, new RectI(ring.X, ring.Y + 1, 1, ring.Height - 2), c, vis);
                    if (ring.Width > 1)
                        FillRect(dst, new RectI(ring.Right - 1, ring.Y + 1, 1, ring.Height - 2), c, vis);
                }
            }

        // Timing is reported only when ShouldReport says so; the rendering does not depend on it.
        if (ImagingUtil.ShouldReport(t0, out double ms))
            ImagingUtil.Report("magnify", $"{source} -> {dest} {(smooth ? "smooth" : "nearest")}", ms);
    }

    /// <summary>One-pixel rule, source-over, in premultiplied space.</summary>
    private static void FillRect(BgraImage dst, RectI r, Color c, RectI limit)
    {
        // limit is the visible area, so the outline never writes outside dst or the clip.
        r = r.Intersect(limit);
        if (r.IsEmpty)
            return;
        byte[] p = dst.Pixels;
        int a = c.A;
        for (int y = r.Y; y < r.Bottom; y++)
        {
            int o = y * dst.Stride + r.X * 4;
            for (int x = r.X; x < r.Right; x++, o += 4)
            {
                if (a == 255)
                {
                    // An opaque colour replaces the pixel and makes it opaque.
                    p[o] = c.B; p[o + 1] = c.G; p[o + 2] = c.R; p[o + 3] = 255;
                }
                else
                {
                    // Translucent colour mixes each channel with the existing one, rounding to
                    // nearest via +127; alpha is left unchanged.
                    p[o] = (byte)((c.B * a + p[o] * (255 - a) + 127) / 255);
                    p[o + 1] = (byte)((c.G * a + p[o + 1] * (255 - a) + 127) / 255);
                    p[o + 2] = (byte)((c.R * a + p[o + 2] * (255 - a) + 127) / 255);
                }
            }
        }
    }
}
