using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Diagnostics;
using System.Threading.Tasks;

namespace Clink.Screenshots.Imaging;

/// <summary>
/// Separable multi-pass box blur on BGRA (sliding window, clamp to edge). Three box passes
/// approximate a gaussian of the requested sigma. The running sums are kept in doubles.
/// </summary>
internal static class BoxBlur
{
    /// <summary>
    /// The three box radii giving a gaussian of standard deviation <paramref name="sigma"/>.
    /// </summary>
    public static int[] RadiiForSigma(double sigma)
    {
        var radii = new int[3];
        // Written as !(sigma > 0) so that NaN also gives zero radii, which means no blur.
        if (!(sigma > 0))
        {
            return radii;
        }

        // A huge sigma is capped instead of making the passes unbounded.
        if (!(sigma <= 1000))
        {
            sigma = 1000;
        }

        // 12 * sigma^2 / 3 is 12 * sigma^2 / n with n = 3 passes. This is the ideal box width for
        // three equal boxes.
        double wideal = Math.Sqrt(12 * sigma * sigma / 3 + 1);
        int wl = (int)Math.Floor(wideal);
        if (wl % 2 == 0)
        {
            wl--;
        }

        if (wl < 1)
        {
            wl = 1;
        }

        int wu = wl + 2;
        // Uses n boxes of width wl and the rest of width wu so the summed variance matches
        // sigma^2. Example: sigma 2 gives wl 3 and n 1, so the radii are 1, 2, 2.
        int n = (int)Math.Round((12 * sigma * sigma - 3 * wl * wl - 12 * wl - 9) / (-4.0 * wl - 4));
        for (int i = 0; i < 3; i++)
        {
            radii[i] = ((i < n ? wl : wu) - 1) / 2;
        }

        return radii;
    }

    /// <summary>Total kernel half-width: how far past a region pixels contribute.</summary>
    public static int ReadMargin(double sigma) => RadiiForSigma(sigma).Sum();

    /// <summary>Blurs <paramref name="region"/> in place.</summary>
    public static void Blur(BgraImage img, RectI region, double sigma) => Blur(img, img, region, region, sigma);

    /// <summary>
    /// Blurs <paramref name="region"/> of <paramref name="src"/> into the same place in
    /// <paramref name="dst"/>, writing only inside <paramref name="clip"/>. Pixels around the
    /// region within the kernel's reach are read too.
    /// </summary>
    public static void Blur(BgraImage src, BgraImage dst, RectI clip, RectI region, double sigma)
    {
        ImagingUtil.RequireSameSize(src, dst);
        var area = region.Intersect(src.Bounds);
        var write = area.Intersect(clip);
        if (write.IsEmpty)
        {
            return;
        }
        ImagingUtil.RequireSinglePass(src, dst, clip, area, "Blur");
        // Opacity is checked over the read margin too, because the blur pulls in pixels from
        // there.
        BlurInto(src, write, sigma, dst, write.X, write.Y, IsOpaque(src, area.Inflate(ReadMargin(sigma)).Intersect(src.Bounds)));
    }

    internal static void BlurInto(BgraImage src, RectI region, double sigma, BgraImage dst, int dstX, int dstY,
        bool? opaqueArea = null)
    {
        if (!(src.Bounds.Contains(region) && dst.Bounds.Contains(new RectI(dstX, dstY, region.Width, region.Height))))
        {
            throw new ArgumentOutOfRangeException(nameof(region), "the region and its destination must lie inside the images");
        }
        long start = Stopwatch.GetTimestamp();

        var radii = RadiiForSigma(sigma);
        int total = radii[0] + radii[1] + radii[2];
        if (total == 0)
        {
            // With zero radii the region is only copied, and a copy in place onto itself is
            // skipped.
            if (!ReferenceEquals(src.Pixels, dst.Pixels) || dstX != region.X || dstY != region.Y)
            {
                dst.Blit(src, region, dstX, dstY);
            }

            return;
        }

        // The work area is the region grown by the total radius and clipped to the image; edges
        // outside it are clamped.
        var area = region.Inflate(total).Intersect(src.Bounds);
        int ew = area.Width, eh = area.Height;
        long pixels = (long)ew * eh;

        byte[] sp = src.Pixels;
        int stride = src.Stride;
        bool opaque = opaqueArea ?? IsOpaque(src, area);

        // Two work planes, and a third when alpha is blurred apart from the colours; the pool
        // keeps them for the next blur.
        var plane = PlanePool.Rent((int)pixels);
        var result = PlanePool.Rent((int)pixels);
        // Opaque areas skip the alpha plane, which saves a third plane per blur.
        var doneA = opaque ? null : PlanePool.Rent((int)pixels);
        try
        {
            byte[] dp = dst.Pixels;
            int ds = dst.Stride;
            int ox = dstX - region.X, oy = dstY - region.Y;

            if (opaque)
            {
                // One colour plane at a time.
                for (int c = 0; c < 3; c++)
                {
                    LoadPlane(sp, stride, area, c, false, plane, pixels);
                    float[] done = BlurPlane(plane, result, ew, eh, radii, pixels);
                    ImagingUtil.ForRows(region.Y, region.Bottom, region.Area, y =>
                    {
                        int o = (y + oy) * ds + (region.X + ox) * 4 + c;
                        int q = (y - area.Y) * ew + (region.X - area.X);
                        for (int x = 0; x < region.Width; x++, o += 4, q++)
                        {
                            // Rounds to the nearest value and clamps to 0..255 against float
                            // drift.
                            int value = (int)(done[q] + 0.5f);
                            dp[o] = value < 0 ? (byte)0 : value > 255 ? (byte)255 : (byte)value;
                        }
                    });
                }

                for (int y = region.Y; y < region.Bottom; y++)
                {
                    int o = (y + oy) * ds + (region.X + ox) * 4 + 3;
                    for (int x = 0; x < region.Width; x++, o += 4)
                    {
                        dp[o] = 255;
                    }
                }
            }
            else
            {
                // The colour planes hold premultiplied values so each pixel counts by its
                // coverage, and each blurred colour is normalised by the blurred alpha; where
                // that alpha is under half a step the colour is zero.
                LoadPlane(sp, stride, area, 3, false, plane, pixels);
                float[] aDone = BlurPlane(plane, result, ew, eh, radii, pixels);
                // BlurPlane returns one of the two buffers, so the other one is free scratch while
                // aDone is kept.
                float[] w = aDone == plane ? result : plane;
                float[] hA = doneA!;
                for (int c = 0; c < 3; c++)
                {
                    LoadPlane(sp, stride, area, c, true, w, pixels);
                    // The third plane lets aDone survive all three colour passes.
                    float[] done = BlurPlane(w, hA, ew, eh, radii, pixels);
                    ImagingUtil.ForRows(region.Y, region.Bottom, region.Area, y =>
                    {
                        int o = (y + oy) * ds + (region.X + ox) * 4 + c;
                        int q = (y - area.Y) * ew + (region.X - area.X);
                        for (int x = 0; x < region.Width; x++, o += 4, q++)
                        {
                            float a = aDone[q];
                            // Premultiplied values scale up to 255 * 255, so dividing by the
                            // blurred alpha returns straight colour.
                            int value = a < 0.5f ? 0 : (int)(done[q] / a + 0.5f);
                            dp[o] = value < 0 ? (byte)0 : value > 255 ? (byte)255 : (byte)value;
                        }
                    });
                }

                ImagingUtil.ForRows(region.Y, region.Bottom, region.Area, y =>
                {
                    int o = (y + oy) * ds + (region.X + ox) * 4 + 3;
                    int q = (y - area.Y) * ew + (region.X - area.X);
                    for (int x = 0; x < region.Width; x++, o += 4, q++)
                    {
                        int value = (int)(aDone[q] + 0.5f);
                        dp[o] = value < 0 ? (byte)0 : value > 255 ? (byte)255 : (byte)value;
                    }
                });
            }
        }
        finally
        {
            PlanePool.Return(plane);
            PlanePool.Return(result);
            PlanePool.Return(doneA);
        }

        if (ImagingUtil.ShouldReport(start, out double ms))
        {
            ImagingUtil.Report("blur", $"{region.Width}x{region.Height} sigma {sigma:0.##} radii {radii[0]},{radii[1]},{radii[2]}{(opaque ? "" : " premultiplied")}", ms);
        }
    }

    /// <summary>True when every pixel of <paramref name="area"/> is fully opaque.</summary>
    internal static bool IsOpaque(BgraImage src, RectI area)
    {
        byte[] p = src.Pixels;
        for (int y = area.Y; y < area.Bottom; y++)
        {
            int o = y * src.Stride + area.X * 4 + 3;
            for (int x = 0; x < area.Width; x++, o += 4)
            {
                if (p[o] != 255)
                {
                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Copies channel <paramref name="c"/> of <paramref name="e"/> into a plane, multiplied by
    /// the pixel's alpha when <paramref name="premultiply"/> is set.
    /// </summary>
    private static void LoadPlane(byte[] sp, int stride, RectI e, int c, bool premultiply, float[] plane, long pixels)
    {
        int ew = e.Width;
        ImagingUtil.ForRows(0, e.Height, pixels, ey =>
        {
            int i = (e.Y + ey) * stride + e.X * 4;
            int p = ey * ew;
            if (premultiply)
            {
                for (int x = 0; x < ew; x++, i += 4)
                {
                    plane[p + x] = sp[i + c] * sp[i + 3];
                }

                return;
            }

            for (int x = 0; x < ew; x++, i += 4)
            {
                plane[p + x] = sp[i + c];
            }
        });
    }

    /// <summary>
    /// The box passes over one plane, horizontal then vertical, swapping the two buffers after
    /// each; returns the buffer holding the result.
    /// </summary>
    private static float[] BlurPlane(float[] a, float[] b, int w, int h, int[] radii, long pixels)
    {
        // The passes swap buffers each time, so which buffer holds the result depends on how many
        // radii are non-zero.
        float[] src = a, dst = b;
        foreach (int r in radii)
        {
            if (r > 0)
            {
                HPass(src, dst, w, h, r, pixels);
                (src, dst) = (dst, src);
            }
        }

        foreach (int r in radii)
        {
            if (r > 0)
            {
                VPass(src, dst, w, h, r, pixels);
                (src, dst) = (dst, src);
            }
        }

        return src;
    }

    private static void HPass(float[] a, float[] b, int w, int h, int r, long pixels)
    {
        double d = 2 * r + 1;
        ImagingUtil.ForRows(0, h, pixels, y =>
        {
            int row = y * w;
            // Clamp to edge: the first pixel stands in for the r pixels left of the row, plus
            // itself.
            double sum = (r + 1) * (double)a[row];
            for (int i = 1; i <= r; i++)
            {
                sum += a[row + Math.Min(i, w - 1)];
            }

            for (int x = 0; x < w; x++)
            {
                b[row + x] = (float)(sum / d);
                // Slides the window one step: the pixel entering on the right is added and the one
                // leaving on the left is taken away. The sum is a double so rounding error does
                // not build up along the row.
                sum += a[row + Math.Min(x + 1 + r, w - 1)] - (double)a[row + Math.Max(x - r, 0)];
            }
        });
    }

    /// <summary>
    /// A chunk of columns at a time with their running sums side by side, so the slide reads
    /// each row in order instead of striding the whole plane per pixel.
    /// </summary>
    private static void VPass(float[] a, float[] b, int w, int h, int r, long pixels)
    {
        double d = 2 * r + 1;
        int chunks = (w + VChunk - 1) / VChunk;
        Action<int> body = s =>
        {
            int x = s * VChunk;
            int cw = Math.Min(w, x + VChunk) - x;
            // Holds VChunk doubles on the stack, which is 512 bytes; the loop uses only cw of
            // them.
            Span<double> sum = stackalloc double[VChunk];
            for (int i = 0; i < cw; i++)
            {
                sum[i] = (r + 1) * (double)a[x + i];
            }

            for (int k = 1; k <= r; k++)
            {
                // Rows past the bottom clamp to the last row, the same as HPass does at the row
                // ends.
                int row = Math.Min(k, h - 1) * w + x;
                for (int i = 0; i < cw; i++)
                {
                    sum[i] += a[row + i];
                }
            }

            for (int y = 0; y < h; y++)
            {
                int o = y * w + x;
                int p = Math.Min(y + 1 + r, h - 1) * w + x;
                int m = Math.Max(y - r, 0) * w + x;
                for (int i = 0; i < cw; i++)
                {
                    b[o + i] = (float)(sum[i] / d);
                    sum[i] += a[p + i] - (double)a[m + i];
                }
            }
        };
        // Small planes run on one core; the fan-out would cost more than it saves.
        if (pixels >= ImagingUtil.ParallelPixels && chunks > 1)
        {
            Parallel.For(0, chunks, body);
        }
        else
        {
            for (int s = 0; s < chunks; s++)
            {
                body(s);
            }
        }
    }

    /// <summary>Columns per chunk in the vertical pass.</summary>
    private const int VChunk = 64;
}
