using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Windows.Media;

namespace Clink.Screenshots.Imaging;

/// <summary>
/// Multiply blend of a highlight color over a region, like a highlighter pen.
/// </summary>
internal static class Highlight
{
    /// <summary>
    /// Multiply-blends <paramref name="hl"/> over <paramref name="img"/>'s existing pixels within
    /// <paramref name="mask"/>, weighted by the mask's coverage.
    /// </summary>
    public static void Multiply(BgraImage img, AlphaMask mask, System.Windows.Media.Color hl)
        => Multiply(img, img, mask.Bounds, mask, hl);

    public static void Multiply(BgraImage src, BgraImage dst, RectI clip, AlphaMask mask, System.Windows.Media.Color hl)
    {
        ImagingUtil.RequireSameSize(src, dst);
        var area = mask.Bounds.Intersect(src.Bounds);
        var r = area.Intersect(clip);
        if (r.IsEmpty)
        {
            return;
        }

        long start = Stopwatch.GetTimestamp();
        byte[] sp = src.Pixels, dp = dst.Pixels;
        // When src and dst differ, pixels with no mask coverage are copied so that dst still shows
        // the source there.
        bool copy = !ReferenceEquals(sp, dp);
        int stride = src.Stride;
        int mw = mask.Bounds.Width;

        ImagingUtil.ForRows(r.Y, r.Bottom, r.Area, y =>
        {
            int i = y * stride + r.X * 4;
            // Coverage is indexed with the mask's own row width, relative to its top-left corner.
            int q = (y - mask.Bounds.Y) * mw + (r.X - mask.Bounds.X);
            for (int x = 0; x < r.Width; x++, i += 4, q++)
            {
                int m = mask.Coverage[q];
                if (m == 0)
                {
                    if (copy)
                    {
                        dp[i] = sp[i];
                        dp[i + 1] = sp[i + 1];
                        dp[i + 2] = sp[i + 2];
                        dp[i + 3] = sp[i + 3];
                    }

                    continue;
                }

                MultiplyPixel(sp, dp, i, hl, m);
            }
        });
        if (ImagingUtil.ShouldReport(start, out double ms))
        {
            ImagingUtil.Report("highlight", $"mask {r.Width}x{r.Height}", ms);
        }
    }

    /// <summary>
    /// Multiply blend of <paramref name="hl"/> over a rectangle with full coverage and no
    /// anti-aliasing. Alpha is left untouched.
    /// </summary>
    public static void Rect(BgraImage img, RectI r, System.Windows.Media.Color hl) => Rect(img, img, r, r, hl);

    /// <summary>
    /// <paramref name="r"/> and <paramref name="clip"/> are in <paramref name="src"/> coordinates
    /// and land at the same place in <paramref name="dst"/>. The multiply paints the colour
    /// channels and copies alpha.
    /// </summary>
    public static void Rect(BgraImage src, BgraImage dst, RectI clip, RectI r, System.Windows.Media.Color hl)
    {
        ImagingUtil.RequireSameSize(src, dst);
        r = r.Intersect(src.Bounds).Intersect(clip);
        if (r.IsEmpty)
        {
            return;
        }

        long start = Stopwatch.GetTimestamp();
        byte[] sp = src.Pixels, dp = dst.Pixels;
        int stride = src.Stride;

        ImagingUtil.ForRows(r.Y, r.Bottom, r.Area, y =>
        {
            int i = y * stride + r.X * 4;
            for (int x = 0; x < r.Width; x++, i += 4)
            {
                // Full coverage, 255, so the pixel becomes src * hl / 255 per channel.
                MultiplyPixel(sp, dp, i, hl, 255);
            }
        });
        if (ImagingUtil.ShouldReport(start, out double ms))
        {
            ImagingUtil.Report("highlight-rect", $"{r.Width}x{r.Height}", ms);
        }
    }

    private static void MultiplyPixel(byte[] sp, byte[] dp, int i, System.Windows.Media.Color hl, int m)
    {
        dp[i] = Mul(sp[i], hl.B, m);
        dp[i + 1] = Mul(sp[i + 1], hl.G, m);
        dp[i + 2] = Mul(sp[i + 2], hl.R, m);
        dp[i + 3] = sp[i + 3];
    }

    private static byte Mul(byte src, int hl, int m)
    {
        // Blends between src and src * hl by coverage m in a single step over a scale of 255 * 255
        // = 65025. An m of 0 leaves src unchanged, and hl 255 keeps every colour.
        int mask = 65025 - m * (255 - hl);
        // 32512 is about half of 65025, which rounds the division to the nearest value.
        return (byte)((src * mask + 32512) / 65025);
    }
}
