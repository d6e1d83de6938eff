using System;
using System.Runtime.CompilerServices;

namespace Clink.Screenshots.Imaging;

/// <summary>
/// "Over" compositing in exact 8-bit integer math. Every rounded division in this file is
/// <c>(x + d/2) / d</c>, so 255 stays 255. Large areas blend their rows in parallel.
/// </summary>
internal static class Blend
{
    /// <summary>Below this many pixels a blend runs on one core — the fan-out costs more than it saves.</summary>
    private const int ParallelPixels = 256 * 1024;
    /// <summary>
    /// Composites a premultiplied BGRA image (exactly <paramref name="w"/> x <paramref name="h"/>)
    /// over <paramref name="dst"/> at (<paramref name="dstX"/>, <paramref name="dstY"/>), clipped
    /// to <paramref name="dst"/>.
    /// </summary>
    public static void OverPremultiplied(BgraImage dst, byte[] pbgra, int w, int h, int dstX, int dstY)
    {
        // Only a buffer that is too small is refused; a longer one is allowed, and rows are still
        // read at width w.
        if (pbgra.Length < w * h * 4)
        {
            throw new ArgumentException("buffer too small", nameof(pbgra));
        }

        // Negative sizes become an empty area, so nothing is drawn.
        var area = new RectI(dstX, dstY, Math.Max(0, w), Math.Max(0, h)).Intersect(dst.Bounds);
        if (area.IsEmpty)
        {
            return;
        }

        // Each row writes only its own destination bytes, so running rows in parallel cannot race.
        if ((long)area.Width * area.Height >= ParallelPixels)
        {
            System.Threading.Tasks.Parallel.For(area.Y, area.Bottom,
                y => BlendNormalRow(dst, pbgra, w, y, dstX, dstY, area));
        }
        else
        {
            for (int y = area.Y; y < area.Bottom; y++)
            {
                BlendNormalRow(dst, pbgra, w, y, dstX, dstY, area);
            }
        }
    }

    /// <summary>Straight-alpha image over <paramref name="dst"/>, scaled by <paramref name="opacity"/>.</summary>
    public static void OverStraight(BgraImage dst, BgraImage src, int dstX, int dstY, double opacity = 1.0)
    {
        // Opacity is clamped to 0..1 and rounded to 0..255; a result of 0 draws nothing.
        int op = (int)Math.Round(Math.Clamp(opacity, 0, 1) * 255);
        if (op == 0)
        {
            return;
        }

        var area = new RectI(dstX, dstY, src.Width, src.Height).Intersect(dst.Bounds);
        if (area.IsEmpty)
        {
            return;
        }

        if ((long)area.Width * area.Height >= ParallelPixels)
        {
            System.Threading.Tasks.Parallel.For(area.Y, area.Bottom,
                y => BlendStraightRow(dst, src, dstX, dstY, op, area, y));
        }
        else
        {
            for (int y = area.Y; y < area.Bottom; y++)
            {
                BlendStraightRow(dst, src, dstX, dstY, op, area, y);
            }
        }
    }

    /// <summary>One row of straight over; all rows are independent so the outer loop may parallelise.</summary>
    private static void BlendStraightRow(BgraImage dst, BgraImage src, int dstX, int dstY, int op, RectI area, int y)
    {
            int si = ((y - dstY) * src.Width + (area.X - dstX)) * 4;
            int di = y * dst.Stride + area.X * 4;

            byte[] d = dst.Pixels, s = src.Pixels;
            for (int n = 0; n < area.Width; n++)
            {
                // At full opacity the source alpha is used as it is, so opaque pixels keep the
                // copy path below.
                int a = op == 255 ? s[si + 3] : (s[si + 3] * op + 127) / 255;
                if (a != 0)
                {
                    int da = d[di + 3];
                    if (a == 255)
                    {
                        d[di] = s[si];
                        d[di + 1] = s[si + 1];
                        d[di + 2] = s[si + 2];
                        d[di + 3] = 255;
                    }
                    else
                    {
                        if (da == 255)
                        {
                            for (int c = 0; c < 3; c++)
                            {
                                d[di + c] = (byte)((s[si + c] * a + d[di + c] * (255 - a) + 127) / 255);
                            }
                        }
                        else
                        {
                            // The result alpha is a + da * (1 - a) on a 0..255 scale; for a = 128
                            // and da = 128, that is 128 + 64 = 192.
                            int iat = a + (da * (255 - a) + 127) / 255;
                            for (int c = 0; c < 3; c++)
                            {
                                // Both colours weighted by their coverage, then normalised by the result's alpha.
                                int sum = s[si + c] * a * 255 + d[di + c] * da * (255 - a);
                                // The sum is up to about 255^3 * 2, which fits an int; the
                                // division is done in long because iat * 255 with rounding is used
                                // as the divisor.
                                d[di + c] = iat == 0 ? (byte)0 : (byte)Math.Min(255, (int)((sum + iat * 255L / 2) / (iat * 255L)));
                            }

                            d[di + 3] = (byte)Math.Min(255, iat);
                        }
                    }
                }

                si += 4;
                di += 4;
            }
    }

    /// <summary>One row of premultiplied over; all rows are independent so the outer loop may parallelise.</summary>
    private static void BlendNormalRow(BgraImage dst, byte[] pbgra, int w, int y, int dstX, int dstY, RectI area)
    {
            // Source rows are w pixels wide, so the buffer may be wider than the clipped area that
            // is drawn.
            int si = ((y - dstY) * w + (area.X - dstX)) * 4;
            int di = y * dst.Stride + area.X * 4;

            byte[] d = dst.Pixels;
            for (int n = 0; n < area.Width; n++)
            {
                int fa = pbgra[si + 3];
                if (fa != 0)
                {
                    if (fa == 255)
                    {
                        d[di] = pbgra[si];
                        d[di + 1] = pbgra[si + 1];
                        d[di + 2] = pbgra[si + 2];
                        d[di + 3] = 255;
                    }
                    else
                    {
                        int inv = 255 - fa;
                        if (d[di + 3] == 255)
                        {
                            for (int c = 0; c < 3; c++)
                            {
                                // Premultiplied over onto an opaque destination: the source colour
                                // plus the destination scaled by 1 - alpha. Min absorbs source
                                // colours that exceed their alpha.
                                d[di + c] = (byte)Math.Min(255, pbgra[si + c] + (d[di + c] * inv + 127) / 255);
                            }
                        }
                        else
                        {
                            int ia = fa + (d[di + 3] * inv + 127) / 255;
                            for (int c = 0; c < 3; c++)
                            {
                                // The destination is straight alpha, so it is premultiplied first,
                                // blended, then divided by the result alpha again.
                                int imc = (d[di + c] * d[di + 3] + 127) / 255;
                                int imm = pbgra[si + c] + (imc * inv + 127) / 255;
                                d[di + c] = ia == 0 ? (byte)0 : (byte)Math.Min(255, (imm * 255 + ia / 2) / ia);
                            }

                            d[di + 3] = (byte)Math.Min(255, ia);
                        }
                    }
                }

                si += 4;
                di += 4;
            }
    }
}
