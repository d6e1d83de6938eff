using System.Diagnostics;

namespace Clink.Screenshots.Imaging;

/// <summary>
/// The spotlight: the box stays as it is, everything else is blurred by the radius and darkened by
/// the dim. With the gradient the effect fades in over the falloff outside the box; without it the
/// edge is hard.
/// </summary>
internal static class Spotlight
{
    /// <summary>
    /// The levels a spotlight blends towards, built from the whole picture: the picture blurred by
    /// <paramref name="radius"/> (none when the radius is 0, the picture itself then).
    /// </summary>
    public static SpotlightLevels Build(BgraImage src, int radius, bool gradient)
    {
        BgraImage? blurred = null;
        if (radius > 0 && !src.Bounds.IsEmpty)
        {
            blurred = src.Clone();
            BoxBlur.Blur(src, blurred, src.Bounds, src.Bounds, radius);
        }
        return new SpotlightLevels(src.Width, src.Height, radius, gradient, [blurred!], [false], !src.HasTransparency());
    }

    /// <summary>Writes the spotlit <paramref name="src"/> into <paramref name="dst"/> within <paramref name="clip"/>.</summary>
    public static void Blend(BgraImage src, BgraImage dst, RectI clip, SpotlightLevels levels, RectI box, double dim, int falloffPx)
    {
        ImagingUtil.RequireSameSize(src, dst);
        var area = clip.Intersect(src.Bounds);
        if (area.IsEmpty) return;
        long start = Stopwatch.GetTimestamp();
        var blurred = levels.Levels.Count > 0 && levels.Levels[0] is { } l && l.Width == src.Width && l.Height == src.Height ? l.Pixels : src.Pixels;
        byte[] sp = src.Pixels, dp = dst.Pixels;
        var stride = src.Stride;
        dim = Math.Clamp(double.IsFinite(dim) ? dim : 0, 0, 1);
        double fall = levels.Gradient ? Math.Max(0, falloffPx) : 0;

        ImagingUtil.ForRows(area.Y, area.Bottom, area.Area, y =>
        {
            var py = y + 0.5;
            // The vertical distance to the box, the same for the whole row.
            var dy = py < box.Y ? box.Y - py : py > box.Bottom ? py - box.Bottom : 0;
            var i = y * stride + area.X * 4;
            for (var x = area.X; x < area.Right; x++, i += 4)
            {
                var px = x + 0.5;
                var dx = px < box.X ? box.X - px : px > box.Right ? px - box.Right : 0;
                double w;
                if (dx == 0 && dy == 0) w = 0;
                else if (fall <= 0) w = 1;
                else
                {
                    var t = Math.Min(1, Math.Sqrt(dx * dx + dy * dy) / fall);
                    w = t * t * (3 - 2 * t); // smoothstep: no visible band where the fade ends
                }
                if (w == 0)
                {
                    dp[i] = sp[i]; dp[i + 1] = sp[i + 1]; dp[i + 2] = sp[i + 2]; dp[i + 3] = sp[i + 3];
                    continue;
                }
                var keep = 1 - dim * w;
                for (var c = 0; c < 3; c++)
                {
                    var v = (sp[i + c] + (blurred[i + c] - sp[i + c]) * w) * keep;
                    dp[i + c] = (byte)Math.Clamp((int)(v + 0.5), 0, 255);
                }
                dp[i + 3] = sp[i + 3];
            }
        });
        if (ImagingUtil.ShouldReport(start, out var ms))
            ImagingUtil.Report("spotlight", $"{area.Width}x{area.Height}", ms);
    }
}
