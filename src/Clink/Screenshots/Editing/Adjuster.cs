using Clink.Screenshots.Imaging;

namespace Clink.Screenshots.Editing;

/// <summary>
/// Brightness/contrast is a lookup table per channel; sharpness is an unsharp mask whose strength is the sharpness value divided by 100.
/// </summary>
internal static class Adjuster
{
    /// <summary>Brightness then contrast, as one look-up table; <paramref name="src"/> itself when both are zero.</summary>
    public static BgraImage Lut(AdjustmentValues v, BgraImage src)
    {
        // The source is returned as is, not copied, so callers must not write into the result when
        // both values are zero.
        if (v.Brightness == 0 && v.Contrast == 0) return src;

        // A fresh picture each time, so the source stays unchanged for the next set of values.
        var dst = new BgraImage(src.Width, src.Height);
        LutInto(v, src, dst);
        return dst;
    }

    /// <summary>
    /// The same look-up table, written into a picture that already exists; <paramref name="dst"/> must not be <paramref name="src"/>.
    /// </summary>
    public static void LutInto(AdjustmentValues v, BgraImage src, BgraImage dst)
    {
        // The table is applied from src into dst; the same picture on both sides would read pixels
        // that were already rewritten.
        if (ReferenceEquals(src, dst)) throw new ArgumentException("dst must not be src", nameof(dst));

        Adjustments.Apply(src, dst, src.Bounds, Adjustments.BuildLut(v.Brightness, v.Contrast));
    }

    /// <summary>The unsharp mask; <paramref name="baseImage"/> itself when Sharpness is zero or less.</summary>
    public static BgraImage Sharpen(int sharpness, BgraImage baseImage)
    {
        // Negative values are treated like zero: no sharpening, and no copy.
        if (sharpness <= 0) return baseImage;

        var dst = new BgraImage(baseImage.Width, baseImage.Height);
        // Strength is sharpness divided by 100: a value of 50 gives 0.5. The 1.5 is the mask's
        // fixed second parameter.
        Adjustments.Unsharp(baseImage, dst, baseImage.Bounds, sharpness / 100.0, 1.5);
        return dst;
    }

    /// <summary>
    /// Sharpness first, then brightness and contrast.
    /// </summary>
    public static BgraImage Full(AdjustmentValues v, BgraImage src) => Lut(v, Sharpen(v.Sharpness, src));
}
