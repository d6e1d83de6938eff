using System.Diagnostics;

namespace Clink.Screenshots.Imaging;

/// <summary>Resampling: <see cref="Bilinear"/> magnification / non-integer scaling and the
/// integer box shrink <see cref="BoxReduce"/> that pre-reduces a large Bilinear shrink.</summary>
internal static class Resample
{
    /// <summary>
    /// Bilinear resample <paramref name="srcRect"/> of <paramref name="src"/> into
    /// <paramref name="dstRect"/> of <paramref name="dst"/>, for <paramref name="clip"/> ∩
    /// dstRect only. The drawImage math: output pixel centre i+0.5 maps to
    /// srcStart + (i + 0.5 - dstStart) * k - 0.5 over the k = srcLen/dstLen scale.
    /// Taps are clamped to the part of srcRect inside <paramref name="src"/>; where a tap is not
    /// opaque, colours are weighted by their alpha.
    /// </summary>
    public static void Bilinear(BgraImage src, BgraImage dst, RectI clip, RectI srcRect, RectI dstRect)
    {
        // src and dst must not alias: rows of dst are written while src is still being read.
        ImagingUtil.RequireNoAlias(src, dst);
        // sb is the part of srcRect that is inside the image; taps are clamped to it.
        RectI sb = srcRect.Intersect(src.Bounds);
        if (sb.IsEmpty || dstRect.IsEmpty)
            return;
        RectI vis = dstRect.Intersect(dst.Bounds).Intersect(clip);
        if (vis.IsEmpty)
            return;
        long t0 = Stopwatch.GetTimestamp();
        // Equal size and a source fully inside the image means every tap has weight 1, so a direct
        // copy gives the same pixels.
        if (srcRect.Width == dstRect.Width && srcRect.Height == dstRect.Height && src.Bounds.Contains(srcRect))
        {
            // 1:1 is exact at any position -- each tap lands on one pixel with weight 1 -- so it
            // is the blit, removing a position's influence on its rendering.
            dst.Blit(src, new RectI(srcRect.X + vis.X - dstRect.X, srcRect.Y + vis.Y - dstRect.Y,
                                    vis.Width, vis.Height), vis.X, vis.Y);
            return;
        }
        // Scale factors from output to source; above 1 means shrinking.
        double kx = (double)srcRect.Width / dstRect.Width, ky = (double)srcRect.Height / dstRect.Height;

        // Pre-reduce an integer shrink: a k-sized bilinear tap window cannot average a region
        // larger than the window, so a thumbnail of any big image would show aliasing.
        int redX = kx > 2 ? (int)kx : 1, redY = ky > 2 ? (int)ky : 1;
        // The axis tables hold one entry per visible output column or row; indices are in the
        // reduced frame when red > 1, otherwise relative to sb.
        Axis(vis.X, vis.Width, dstRect.X, srcRect.X, kx, sb.X, sb.Width, redX, out int[] xi0, out int[] xi1, out float[] wx);
        Axis(vis.Y, vis.Height, dstRect.Y, srcRect.Y, ky, sb.Y, sb.Height, redY, out int[] yi0, out int[] yi1, out float[] wy);
        BgraImage work;
        int offX, offY;
        if (redX > 1 || redY > 1)
        {
            // Block-aligned so the reduction is position-independent, clamped to the
            // source, and only the reduced rows/columns actually tapped by this rect.
            int x0 = xi0.Min(), x1 = xi1.Max(), y0 = yi0.Min(), y1 = yi1.Max();
            // Only the reduced blocks that are actually tapped are built, aligned to sb's grid so
            // each block covers the same pixels in every pass.
            RectI pre = new RectI(sb.X + x0 * redX, sb.Y + y0 * redY,
                                  (x1 - x0 + 1) * redX, (y1 - y0 + 1) * redY).Intersect(sb);
            work = BoxReduce(src, pre, redX, redY);
            // The reduced image starts at block x0, y0, so table indices are shifted back by that
            // amount.
            offX = -x0; offY = -y0;
        }
        else
        {
            // Unreduced indices are relative to sb, so offsetting by sb.X and sb.Y turns them into
            // image coordinates.
            work = src; offX = sb.X; offY = sb.Y;
        }
        // Columns as byte offsets into the (possibly reduced) tap image.
        for (int i = 0; i < xi0.Length; i++)
        {
            // Converted to byte offsets once, so the inner loop only adds them to a row offset.
            xi0[i] = (xi0[i] + offX) * 4;
            xi1[i] = (xi1[i] + offX) * 4;
        }
        byte[] sp = work.Pixels, dp = dst.Pixels;
        int ss = work.Stride, ds = dst.Stride, n = vis.Width;
        ImagingUtil.ForRows(vis.Y, vis.Bottom, vis.Area, y =>
        {
            int j = y - vis.Y;
            float wyy = wy[j];
            // Rows are converted to byte offsets with the tap image's stride, which differs
            // between the reduced and the full image.
            int r0 = (yi0[j] + offY) * ss, r1 = (yi1[j] + offY) * ss, o = y * ds + vis.X * 4;
            int i = 0;
            while (i < n)
            {
                int c00 = r0 + xi0[i], c10 = r0 + xi1[i], c01 = r1 + xi0[i], c11 = r1 + xi1[i];
                float wx1 = wx[i], wx0 = 1f - wx1, wy1 = wyy, wy0 = 1f - wyy;
                float w00 = wx0 * wy0, w10 = wx1 * wy0, w01 = wx0 * wy1, w11 = wx1 * wy1;
                if (sp[c00 + 3] == 255 && sp[c10 + 3] == 255 && sp[c01 + 3] == 255 && sp[c11 + 3] == 255)
                {
                    // Every tap opaque: the straight weighted average.
                    for (int c = 0; c < 3; c++)
                        dp[o + c] = ImagingUtil.ClampByte(sp[c00 + c] * w00 + sp[c10 + c] * w10
                                                          + sp[c01 + c] * w01 + sp[c11 + c] * w11);
                    // Alpha is set to 255 directly: the weights sum to 1, so the mix would only
                    // round toward it.
                    dp[o + 3] = 255;
                }
                else
                {
                    // A transparent tap's colour is whatever happens to be stored there; carry it
                    // at weight zero, not through the interpolation.
                    float a00 = sp[c00 + 3] * w00, a10 = sp[c10 + 3] * w10, a01 = sp[c01 + 3] * w01, a11 = sp[c11 + 3] * w11;
                    float aw = a00 + a10 + a01 + a11;
                    // With all taps transparent there is no colour to weight, so the result is
                    // fully transparent black.
                    if (aw <= 0f)
                    {
                        dp[o] = dp[o + 1] = dp[o + 2] = dp[o + 3] = 0;
                    }
                    else
                    {
                        for (int c = 0; c < 3; c++)
                            dp[o + c] = ImagingUtil.ClampByte((sp[c00 + c] * a00 + sp[c10 + c] * a10
                                                               + sp[c01 + c] * a01 + sp[c11 + c] * a11) / aw);
                        // aw is the bilinear mix of the alphas, so it is the output coverage.
                        dp[o + 3] = ImagingUtil.ClampByte(aw);
                    }
                }
                i++;
                o += 4;
            }
        });
        if (ImagingUtil.ShouldReport(t0, out double ms))
            ImagingUtil.Report("bilinear", $"{srcRect.Width}x{srcRect.Height} -> {dstRect.Width}x{dstRect.Height} ({vis.Width}x{vis.Height} drawn)", ms);
    }

    /// <summary>
    /// Output→source mapping for one axis of a windowed resample: output v0+i gets source tap
    /// indices (i0,i1) and weight (i1's), clamped to the frame [s0, s0+len). When f > 1
    /// the frame is first reduced f:1, and the geometry is <i>block-centred</i>: reduced block k
    /// stands for source [s0+kf, s0+(k+1)f), so its centre lies at kf + (f−1)/2 and only the
    /// frame's last block may be a remainder. With f == 1 this is the plain
    /// frame clamp.
    /// </summary>
    private static void Axis(int v0, int count, int dstStart, int srcStart,
                             double k, int s0, int len, int f,
                             out int[] i0, out int[] i1, out float[] w)
    {
        i0 = new int[count]; i1 = new int[count]; w = new float[count];
        // Number of f-wide blocks minus one, rounded up; e.g. len 10 with f 4 gives blocks of 4,
        // 4, 2 and last 2.
        int last = (len + f - 1) / f - 1; // index of the frame's final output block (the partial one)
        // A block's centre in source coordinates; for f 4 from s0 0 it is 1.5, the middle of
        // pixels 0 to 3.
        double c0 = s0 + (Math.Min(f, len) - 1) / 2.0;             // window block 0's centre
        // For len 10 and f 4 the last block covers pixels 8 and 9, so its centre is 8.5 rather
        // than 9.5.
        double cLast = s0 + last * f + (len - last * f - 1) / 2.0; // the final block's centre
        for (int j = 0; j < count; j++)
        {
            double x = srcStart + (v0 + j - dstStart + 0.5) * k - 0.5;
            // Positions before the first centre use block 0 at full weight; a single-block frame
            // always does.
            if (last == 0 || x <= c0) { i0[j] = i1[j] = 0; w[j] = 0f; }
            else if (x >= cLast) { i0[j] = i1[j] = last; w[j] = 0f; }
            else
            {
                // Blocks are a fixed f apart except before the shorter last one, so b is clamped
                // and the final gap uses cLast.
                int b = Math.Clamp((int)Math.Floor((x - c0) / f), 0, last - 1);
                double cb = c0 + b * (double)f, cb1 = b + 1 == last ? cLast : cb + f;
                i0[j] = b; i1[j] = b + 1;
                w[j] = (float)Math.Clamp((x - cb) / (cb1 - cb), 0, 1);
            }
        }
    }

    /// <summary>
    /// Alpha-weighted box-average of <paramref name="r"/> into a ceil(w/kx) x ceil(h/ky) image:
    /// each block's RGB weighted by its alpha over its <em>in-image</em> area, alpha the average
    /// coverage. Averaging a transparent pixel's stored colour at full weight -- what a flat
    /// average does -- bleeds that colour under its neighbours. Used to pre-reduce a Bilinear
    /// shrink past the tap window; <paramref name="r"/> is clamped to the image.
    /// </summary>
    public static BgraImage BoxReduce(BgraImage src, RectI r, int kx, int ky)
    {
        // The rectangle is clamped to the image, so edge blocks average only in-image pixels and n
        // counts only those.
        r = r.Intersect(src.Bounds);
        kx = Math.Max(1, kx); ky = Math.Max(1, ky);
        // Output size rounds up, so a remainder strip still gets its own block; e.g. width 10 by 4
        // gives 3 columns.
        int ow = (r.Width + kx - 1) / kx, oh = (r.Height + ky - 1) / ky;
        var dst = new BgraImage(ow, oh);
        // A fresh BgraImage is returned even when empty, so callers never get null.
        if (ow == 0 || oh == 0)
            return dst;
        long t0 = Stopwatch.GetTimestamp();
        byte[] sp = src.Pixels, op = dst.Pixels;
        ImagingUtil.ForRows(0, oh, r.Area, bo =>
        {
            int y0 = r.Y + bo * ky, y1 = Math.Min(r.Bottom, y0 + ky);
            for (int bx = 0; bx < ow; bx++)
            {
                int x0 = r.X + bx * kx, x1 = Math.Min(r.Right, x0 + kx);
                double cr = 0, cg = 0, cb = 0, ca = 0;
                for (int y = y0; y < y1; y++)
                {
                    int o = y * src.Stride + x0 * 4;
                    for (int x = x0; x < x1; x++, o += 4)
                    {
                        double a = sp[o + 3];
                        cr += sp[o] * a; cg += sp[o + 1] * a; cb += sp[o + 2] * a; ca += a;
                    }
                }
                int n = (x1 - x0) * (y1 - y0);
                int di = (bo * ow + bx) * 4;
                // Blocks with no coverage are left untouched in the new image.
                if (ca > 0)
                {
                    op[di] = ImagingUtil.ClampByte(cr / ca);
                    op[di + 1] = ImagingUtil.ClampByte(cg / ca);
                    op[di + 2] = ImagingUtil.ClampByte(cb / ca);
                    // Alpha is the block's mean coverage over its in-image pixel count.
                    op[di + 3] = ImagingUtil.ClampByte(ca / n);
                }
            }
        });
        if (ImagingUtil.ShouldReport(t0, out double ms))
            ImagingUtil.Report("box-reduce", $"{r.Width}x{r.Height} by {kx}x{ky}", ms);
        return dst;
    }

    /// <summary>
    /// <paramref name="src"/>'s full frame resampled into <paramref name="dest"/> of
    /// <paramref name="dst"/> for <paramref name="clip"/> ∩ dest, source-over composited at
    /// <paramref name="opacity"/>. The resample lands in a scratch image first and is then
    /// composited onto the destination. <paramref name="opacity"/> is scaled in integer 8.8,
    /// which is what drawing a uniformly-faded source means.
    /// </summary>
    public static void Over(BgraImage src, BgraImage dst, RectI clip, RectI dest, double opacity)
    {
        ImagingUtil.RequireNoAlias(src, dst);
        // Opacity is clamped to 0..1; zero or below draws nothing.
        opacity = Math.Clamp(opacity, 0, 1);
        RectI vis = dest.Intersect(dst.Bounds).Intersect(clip);
        if (vis.IsEmpty || src.Width == 0 || src.Height == 0 || opacity <= 0)
            return;
        long t0 = Stopwatch.GetTimestamp();
        // Scratch exactly the pixels this call writes (block-independence).
        var tmp = new BgraImage(vis.Width, vis.Height);
        // The whole source is resampled into dest shifted by -vis, so the scratch pixel (0,0) is
        // dst pixel vis.X, vis.Y.
        Bilinear(src, tmp, tmp.Bounds, src.Bounds, dest.Offset(-vis.X, -vis.Y));
        byte[] tp = tmp.Pixels, dp = dst.Pixels;
        // Opacity in 8.8 fixed point, e.g. 0.5 gives 128; at 256 the scratch alpha is used
        // unchanged.
        int op = (int)Math.Round(opacity * 256);
        ImagingUtil.ForRows(0, vis.Height, vis.Area, ty =>
        {
            int ts = ty * tmp.Stride, o = (vis.Y + ty) * dst.Stride + vis.X * 4;
            for (int x = 0; x < vis.Width; x++, ts += 4, o += 4)
            {
                // Scratch alpha scaled by opacity with rounding; e.g. alpha 200 at op 128 gives
                // 100.
                int ca = op >= 256 ? tp[ts + 3] : tp[ts + 3] * op + 128 >> 8;
                if (ca == 0)
                    continue;
                if (ca == 255)
                {
                    dp[o] = tp[ts]; dp[o + 1] = tp[ts + 1]; dp[o + 2] = tp[ts + 2]; dp[o + 3] = 255;
                    continue;
                }
                // sum is 255 times the result alpha; colours are weighted by source and
                // destination coverage and divided by it.
                int da = dp[o + 3] * (255 - ca), sum = ca * 255 + da;
                if (sum == 0)
                    continue;
                for (int c = 0; c < 3; c++)
                    dp[o + c] = (byte)((tp[ts + c] * ca * 255 + dp[o + c] * da + sum / 2) / sum);
                // Result alpha rounded back to 0..255 from the 255-scaled sum.
                dp[o + 3] = (byte)((sum + 127) / 255);
            }
        });
        if (ImagingUtil.ShouldReport(t0, out double ms))
            ImagingUtil.Report("over", $"{src.Width}x{src.Height} -> {dest} opacity {opacity:0.##}", ms);
    }
}
