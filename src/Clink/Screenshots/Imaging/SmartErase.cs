using System.Diagnostics;
namespace Clink.Screenshots.Imaging;
/// <summary>
/// Fill a region from the colour sampled just outside it.
///
/// Bands up to <c>ring</c> px wide are sampled on each side of the region (top/bottom/left/right),
/// clipped at the image edge; a side only counts where the image has room for it. If the sampled
/// pixels are nearly uniform (per-channel p10-p90 span within the tolerance), or no side exists, the
/// region gets a flat fill of the per-channel median. Otherwise each band is reduced to a filtered
/// profile and the region is blended from them: with all four sides, linear along both axes minus
/// the bilinear corner term; with two opposite sides, linear between them; with two adjacent sides,
/// inverse-square distance weighting; with one side, that side's profile.
/// </summary>
internal static class SmartErase
{
    /// <summary>Fill <paramref name="r"/> in place. <paramref name="ring"/> is how far out to sample; <paramref name="tolerance"/> is how scattered (p10-p90 span, bytes) a ring may yet be while still counting as flat.</summary>
    public static void Fill(BgraImage img, RectI r, int ring = 3, int tolerance = 12) => Fill(img, img, r, r, ring, tolerance);
    /// <summary>
    /// Same, reading from <paramref name="src"/> and writing <paramref name="dst"/>, but writing only
    /// the part of the region that lies within <paramref name="clip"/>.
    /// </summary>
    public static void Fill(BgraImage src, BgraImage dst, RectI clip, RectI r, int ring = 3, int tolerance = 12)
    {
        ImagingUtil.RequireSameSize(src, dst);
        // The sampling geometry uses b, the region clipped to the image, while only wr, b further
        // clipped to clip, is written; a tile of a larger erase therefore samples the same ring as
        // the whole region would.
        var b = r.Intersect(src.Bounds); var wr = b.Intersect(clip);
        if (wr.IsEmpty) return;
        var swSmartErase = Stopwatch.GetTimestamp(); ring = Math.Max(1, ring);
        int imgW = src.Width, imgH = src.Height, stride = src.Stride, nc;
        int x0 = b.X, y0 = b.Y, x1 = b.Right, y1 = b.Bottom, w = b.Width, h = b.Height;
        byte[] px = src.Pixels, outp = dst.Pixels;
        // Each band depth is capped by the room between the region and the image edge, so a region
        // at x0 = 1 with ring 3 gets a left band only 1 px deep.
        int ringT = Math.Min(ring, y0), ringB = Math.Min(ring, imgH - y1), ringL = Math.Min(ring, x0), ringR = Math.Min(ring, imgW - x1);
        bool hasT = ringT > 0, hasB = ringB > 0, hasL = ringL > 0, hasR = ringR > 0;
        // True only when the region fills the image on all four sides; a region touching just one
        // edge still has other sides to sample.
        bool touchesEdge = !hasT && !hasB && !hasL && !hasR;
        // With no outside ring the samples come from the region's own border, which is about to be
        // overwritten, so reading and writing must not overlap across passes.
        if (touchesEdge) ImagingUtil.RequireSinglePass(src, dst, clip, b, "Fill");
        // Enumerate the ring: four bands around (top, bottom, left, right).
        var idx = new List<int>();
        if (touchesEdge)
        {
            // No room outside the region on any side: sample the region's own border instead.
            for (int y = y0; y < y1; y++)
            {
                bool edge = y == y0 || y == y1 - 1;
                for (int x = x0; x < x1; x++)
                {
                    // Interior rows contribute only their first and last columns; the jump to x1 -
                    // 2 lets the loop's x++ land on x1 - 1. For a one-column region x1 - 2 is x0 -
                    // 1, and x++ brings it back to x0, whose sample has already been added, so the
                    // loop ends.
                    if (!edge && x != x0 && x != x1 - 1)
                    {
                        // interior row: jump straight to its last column
                        x = x1 - 2;
                        continue;
                    }
                    idx.Add(y * stride + x * 4);
                }
            }
        }
        else
        {
            for (int y = y0 - ringT; y < y1 + ringB; y++)
            {
                bool within = y >= y0 && y < y1;
                for (int x = x0 - ringL; x < x1 + ringR; x++)
                {
                    // Inside the region: skip to its right edge.
                    if (within && x >= x0 && x < x1) { x = x1 - 1; continue; }
                    idx.Add(y * stride + x * 4);
                }
            }
        }
        // Dominant colour of the ring: the per-channel median of the sampled pixels. A solid panel
        // dominates the ring even where the region crosses glyphs; an antialiased mix scatters, and
        // that scatter is what gates the flat test below.
        bool opaque = true;
        // Check whether every sampled pixel is fully opaque.
        foreach (int i in idx) if (px[i + 3] != 255) { opaque = false; break; }
        var hist = new long[3, 256]; long w0 = 0;
        // If opaque, each point gets a weight of 1; otherwise each point is weighted by its alpha value.
        foreach (int i in idx)
        {
            // A fully opaque ring counts each pixel once; otherwise alpha is the weight, so fully
            // transparent pixels drop out entirely.
            int wgt = opaque ? 1 : px[i + 3];
            if (wgt == 0) continue;
            hist[0, px[i]] += wgt; hist[1, px[i + 1]] += wgt; hist[2, px[i + 2]] += wgt; w0 += wgt;
        }
        var dom = new byte[3]; int spread = 0;
        if (w0 > 0) for (int c = 0; c < 3; c++)
        {
            // lo and hi are the 10th and 90th percentiles by weight; with w0 = 101 they are ranks
            // 10 and 90 and the median is rank 50.
            int lo = Nth(hist, c, (long)(0.1 * (w0 - 1))), hi = Nth(hist, c, (long)Math.Ceiling(0.9 * (w0 - 1)));
            dom[c] = (byte)Nth(hist, c, w0 / 2); spread = Math.Max(spread, hi - lo);
        }
        // When every sample is transparent, w0 is 0 and the region is cleared to transparent
        // rather than blended.
        if (touchesEdge || w0 == 0 || spread <= tolerance)
        {
            for (int y = wr.Y; y < wr.Bottom; y++)
            {
                int row = y * stride + wr.X * 4;
                for (int x = wr.X; x < wr.Right; x++, row += 4)
                {
                    outp[row] = dom[0]; outp[row + 1] = dom[1]; outp[row + 2] = dom[2];
                    outp[row + 3] = w0 == 0 ? (byte)0 : (byte)255;
                }
            }
            if (ImagingUtil.ShouldReport(swSmartErase, out var msFlat)) ImagingUtil.Report("smart-erase", $"{w}x{h} flat", msFlat);
            return;
        }
        // Interpolation: for each side, a 1-D profile along the region's edge, taking per channel the
        // median across the band's depth; then filtered with a 5-tap median followed by a 3-tap mean.
        // Then the value at each pixel is, with all four sides:
        //  (1-fy) T + fy B + (1-fx) L + fx R
        //       - ( (1-fx)(1-fy) c00 + fx (1-fy) c10 + (1-fx) fy c01 + fx fy c11 )
        // where fx, fy (vx, vy below) are the pixel's fractional position between the band centres.
        nc = opaque ? 3 : 4; // premultiplied profiles carry alpha as a fourth channel
        // Top and bottom profiles span the corners as well, so they are indexed from x0 - ringL;
        // left and right profiles start at y0 - ringT.
        int cols = w + ringL + ringR, rows = h + ringT + ringB;
        double[] T = hasT ? Filter(Profile(px, stride, x0 - ringL, y0 - ringT, cols, ringT, true, opaque), cols, nc) : null;
        double[] B = hasB ? Filter(Profile(px, stride, x0 - ringL, y1, cols, ringB, true, opaque), cols, nc) : null;
        double[] L = hasL ? Filter(Profile(px, stride, x0 - ringL, y0 - ringT, ringL, rows, false, opaque), rows, nc) : null;
        double[] R = hasR ? Filter(Profile(px, stride, x1, y0 - ringT, ringR, rows, false, opaque), rows, nc) : null;
        // Locations of the profiles: the centre of each band (the bands may differ in depth).
        double yT = y0 - (ringT + 1) / 2.0, yB = y1 - 1 + (ringB + 1) / 2.0, xL = x0 - (ringL + 1) / 2.0, xR = x1 - 1 + (ringR + 1) / 2.0;
        double[] c00 = null, c10 = null, c01 = null, c11 = null; bool four = hasT && hasB && hasL && hasR;
        // The corner blocks are counted twice, once by the vertical pair and once by the
        // horizontal pair, so their bilinear blend is subtracted once.
        if (four)
        {
            c00 = BlockMedian(px, stride, x0 - ringL, y0 - ringT, ringL, ringT, opaque);
            c10 = BlockMedian(px, stride, x1, y0 - ringT, ringR, ringT, opaque);
            c01 = BlockMedian(px, stride, x0 - ringL, y1, ringL, ringB, opaque);
            c11 = BlockMedian(px, stride, x1, y1, ringR, ringB, opaque);
        }
        ImagingUtil.ForRows(wr.Y, wr.Bottom, wr.Area, y =>
        {
            int lrow = (y - y0 + ringT) * nc; // index into the left/right profiles
            // vy runs from 0 at the top band centre to 1 at the bottom one, so it stays strictly
            // between 0 and 1 for pixels inside the region.
            double vy = hasT && hasB ? (y - yT) / (yB - yT) : 0;
            Span<double> val = stackalloc double[4];
            int outRow = y * stride + wr.X * 4;
            for (int x = wr.X; x < wr.Right; x++, outRow += 4)
            {
                int tcol = (x - x0 + ringL) * nc; // index into the top/bottom profiles
                double vx = hasL && hasR ? (x - xL) / (xR - xL) : 0;
                for (int c = 0; c < nc; c++)
                {
                    double v;
                    if (four) v = (1 - vy) * T![tcol + c] + vy * B![tcol + c] + (1 - vx) * L![lrow + c] + vx * R![lrow + c]
                                  - ((1 - vx) * (1 - vy) * c00![c] + vx * (1 - vy) * c10![c] + (1 - vx) * vy * c01![c] + vx * vy * c11![c]);
                    else if (hasT && hasB) v = T![tcol + c] + vy * (B![tcol + c] - T![tcol + c]);
                    else if (hasL && hasR) v = L![lrow + c] + vx * (R![lrow + c] - L![lrow + c]);
                    else if ((hasT || hasB) && (hasL || hasR))
                    {
                        // u and p are at least 1 because band centres lie outside the region, so
                        // the inverse-square weights never divide by zero.
                        double u = hasT ? y - yT : yB - y, p = hasL ? x - xL : xR - x;
                        double wu = 1 / (u * u), wp = 1 / (p * p);
                        v = (wu * (hasT ? T![tcol + c] : B![tcol + c]) + wp * (hasL ? L![lrow + c] : R![lrow + c])) / (wu + wp);
                    }
                    else if (hasT) v = T![tcol + c];
                    else if (hasB) v = B![tcol + c];
                    else if (hasL) v = L![lrow + c];
                    else v = R![lrow + c];
                    val[c] = v;
                }
                if (opaque) { outp[outRow] = ImagingUtil.ClampByte(val[0]); outp[outRow + 1] = ImagingUtil.ClampByte(val[1]); outp[outRow + 2] = ImagingUtil.ClampByte(val[2]); }
                else
                {
                    double a = val[3];
                    // Premultiplied results are divided back by alpha; near-zero alpha gives
                    // transparent black to avoid blowing up the colour.
                    for (int c = 0; c < 3; c++) outp[outRow + c] = a > 1e-6 ? ImagingUtil.ClampByte(val[c] * 255 / a) : (byte)0;
                    if (a <= 1e-6) { outp[outRow + 3] = 0; continue; }
                }
                outp[outRow + 3] = 255;
            }
        });
        if (ImagingUtil.ShouldReport(swSmartErase, out var ms))
        {
            static string H(bool on, string side) => on ? side : "";
            ImagingUtil.Report("smart-erase", $"{w}x{h} sides {H(hasT, "T")}{H(hasB, "B")}{H(hasL, "L")}{H(hasR, "R")}{(opaque ? "" : " premultiplied")}", ms);
        }
    }
    /// <summary>The <paramref name="idx"/>-th smallest value (0-based) of channel <paramref name="c"/>'s histogram.</summary>
    static int Nth(long[,] hist, int c, long idx)
    { long acc = 0; for (int v = 0; v < 256; v++) { acc += hist[c, v]; if (acc > idx) return v; } return 255; }
    /// <summary>One channel of one pixel: the straight sample when opaque; otherwise the alpha channel as is and the colour channels premultiplied by alpha.</summary>
    static double Sample(byte[] p, int i, int c, bool opaque) => opaque ? p[i + c] : c == 3 ? p[i + 3] : (double)p[i + c] * p[i + 3] / 255.0;
    /// <summary>Median of <paramref name="v"/>[0..n) (sorted in place; for even n, the mean of the two middle values).</summary>
    static double Median(double[] v, int n) { Array.Sort(v, 0, n); return n % 2 == 1 ? v[n / 2] : (v[n / 2 - 1] + v[n / 2]) / 2; }
    /// <summary>The per-column profile of a band: for each of its columns, or rows, the per-channel median down it.</summary>
    static double[] Profile(byte[] p, int stride, int sx, int sy, int cols, int rows, bool alongX, bool opaque)
    {
        // In the non-opaque case, the fourth channel is alpha, and the colour channels are
        // premultiplied so that transparent pixels pull the median less.
        int nc = opaque ? 3 : 4, n = alongX ? cols : rows, m = alongX ? rows : cols;
        var prof = new double[n * nc]; var col = new double[m];
        for (int t = 0; t < n; t++)
        {
            for (int c = 0; c < nc; c++)
            {
                for (int j = 0; j < m; j++)
                {
                    int x = alongX ? sx + t : sx + j, y = alongX ? sy + j : sy + t;
                    col[j] = Sample(p, y * stride + x * 4, c, opaque);
                }
                prof[t * nc + c] = Median(col, m);
            }
        }
        return prof;
    }
    /// <summary>A 5-tap median then a 3-tap mean along a profile, per channel; the windows shrink towards the ends.</summary>
    static double[] Filter(double[] profile, int n, int nc)
    {
        var med = new double[profile.Length];
        var win = new double[5];
        for (int c = 0; c < nc; c++)
            for (int t = 0; t < n; t++)
            {
                // The window radius shrinks near the ends so the window always fits, for example
                // radius 0 at t = 0 and radius 1 at t = 1.
                int rad = Math.Min(2, Math.Min(t, n - 1 - t)), cnt = 0;
                for (int k = t - rad; k <= t + rad; k++) win[cnt++] = profile[k * nc + c];
                Array.Sort(win, 0, cnt);
                med[t * nc + c] = win[cnt / 2]; // cnt is odd (1, 3 or 5), so the median is the middle
            }
        var dst = new double[profile.Length];
        for (int c = 0; c < nc; c++)
            for (int t = 0; t < n; t++)
            {
                int rad = Math.Min(1, Math.Min(t, n - 1 - t));
                double s = 0;
                for (int k = t - rad; k <= t + rad; k++) s += med[k * nc + c];
                dst[t * nc + c] = s / (2 * rad + 1);
            }
        return dst;
    }
    /// <summary>Per-channel median of a block (the corner blocks).</summary>
    static double[] BlockMedian(byte[] p, int stride, int sx, int sy, int cols, int rows, bool opaque)
    {
        int nc = opaque ? 3 : 4; var val = new double[nc]; var tmp = new double[cols * rows];
        for (int c = 0; c < nc; c++)
        {
            int cnt = 0;
            for (int y = sy; y < sy + rows; y++) for (int x = sx; x < sx + cols; x++) tmp[cnt++] = Sample(p, y * stride + x * 4, c, opaque);
            val[c] = Median(tmp, cnt);
        }
        return val;
    }
}
