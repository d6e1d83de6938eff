using System;
using System.Collections.Generic;
using System.Windows.Media.Imaging;

namespace Clink.Screenshots.Imaging;

/// <summary>
/// An owned 32-bit BGRA pixel buffer: 4 bytes per pixel, rows top to bottom, packed with no
/// padding (<see cref="Stride"/> is always <see cref="Width"/> * 4). Matches the stride of
/// <see cref="BitmapSource"/> in Bgra32, so CopyPixels writes straight in.
/// </summary>
internal sealed class BgraImage
{
    /// <summary>Width * height limit: at 4 bytes per pixel the byte count still fits a positive int.</summary>
    public const long MaxPixels = 0x1FFFFFFF;

    public BgraImage(int width, int height) : this(width, height, null)
    {
    }

    /// <summary>
    /// Wraps an existing pixel buffer without copying, so pixels handed over in that form do not
    /// sit in memory twice; null allocates a zeroed one. The buffer must hold exactly
    /// <see cref="Width"/> * <see cref="Height"/> * 4 bytes.
    /// </summary>
    public BgraImage(int width, int height, byte[]? pixels)
    {
        if (width < 0 || height < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(width), "negative size");
        }

        // The product is taken in long so a huge width times height cannot wrap; the check keeps
        // width * height * 4 below int.MaxValue, which the line after relies on.
        if ((long)width * height > MaxPixels)
        {
            throw new ArgumentOutOfRangeException(nameof(width), $"{width} x {height} is too large");
        }

        Width = width;
        Height = height;
        // Cannot overflow: at most 0x1FFFFFFF pixels times 4 is 0x7FFFFFFC bytes.
        int pixelBytes = width * height * 4;
        if (pixels != null && pixels.Length != pixelBytes)
        {
            throw new ArgumentException($"{pixels.Length} bytes for {width} x {height} (need {pixelBytes})", nameof(pixels));
        }

        Pixels = pixels ?? new byte[pixelBytes];
    }

    public int Width { get; }

    public int Height { get; }

    public byte[] Pixels { get; }

    public int Stride => Width * 4;

    public RectI Bounds => new(0, 0, Width, Height);

    public BgraImage Clone() => new(Width, Height, (byte[])Pixels.Clone());

    /// <summary>The pixel at (x, y) as B, G, R, A.</summary>
    public (byte B, byte G, byte R, byte A) GetPixel(int x, int y)
    {
        // The uint casts fold the negative test into one compare: -1 becomes a huge value, so it
        // fails the upper bound too.
        if ((uint)x >= (uint)Width || (uint)y >= (uint)Height)
        {
            throw new ArgumentOutOfRangeException(nameof(x), $"({x},{y}) is outside {Width} x {Height}");
        }

        int i = y * Stride + x * 4;
        return (Pixels[i], Pixels[i + 1], Pixels[i + 2], Pixels[i + 3]);
    }

    public void SetPixel(int x, int y, byte b, byte g, byte r, byte a = 255)
    {
        if ((uint)x >= (uint)Width || (uint)y >= (uint)Height)
        {
            throw new ArgumentOutOfRangeException(nameof(x), $"({x},{y}) is outside {Width} x {Height}");
        }

        int i = y * Stride + x * 4;
        Pixels[i] = b;
        Pixels[i + 1] = g;
        Pixels[i + 2] = r;
        Pixels[i + 3] = a;
    }

    /// <summary>One row of pixels as BGRA, top row when y is 0.</summary>
    public Span<byte> Row(int y)
    {
        if ((uint)y >= (uint)Height)
        {
            throw new ArgumentOutOfRangeException(nameof(y), $"row {y} is outside {Width} x {Height}");
        }

        return Pixels.AsSpan(y * Stride, Stride);
    }

    /// <summary>The whole buffer as BGRA, for streams that write rows in order.</summary>
    public Span<byte> AsSpan() => Pixels.AsSpan();

    /// <summary>
    /// <paramref name="r"/> as a new image — padded with transparent pixels where it reaches
    /// outside — or the overlap with it when <paramref name="pad"/> is false. An empty result does
    /// not touch the buffer.
    /// </summary>
    public BgraImage Crop(RectI r, bool pad = true)
    {
        if (!pad)
        {
            r = r.Intersect(Bounds);
        }

        if (r.IsEmpty)
        {
            return new BgraImage(0, 0);
        }

        var result = new BgraImage(r.Width, r.Height);
        result.Blit(this, r, 0, 0);
        return result;
    }

    /// <summary>
    /// Copies <paramref name="srcRect"/> from <paramref name="src"/> to (<paramref name="dstX"/>,
    /// <paramref name="dstY"/>) in this image, clipping to both.
    /// </summary>
    public void Blit(BgraImage src, RectI srcRect, int dstX, int dstY)
    {
        var srcArea = srcRect.Intersect(src.Bounds);
        if (srcArea.IsEmpty)
        {
            return;
        }

        // If srcRect started outside src, the clipped source moved right or down; the destination
        // moves by the same amount so pixels stay aligned.
        int dx = dstX + (srcArea.X - srcRect.X);
        int dy = dstY + (srcArea.Y - srcRect.Y);
        var dst = new RectI(dx, dy, srcArea.Width, srcArea.Height).Intersect(Bounds);
        if (dst.IsEmpty)
        {
            return;
        }

        // Move back by how much the destination lost to the clip.
        int sx = srcArea.X + (dst.X - dx);
        // Example: dx of -3 clipped to 0 gives dst.X - dx = 3, so copying starts 3 pixels further
        // into the source.
        int sy = srcArea.Y + (dst.Y - dy);
        int rowBytes = dst.Width * 4;
        for (int row = 0; row < dst.Height; row++)
        {
            // Rows are copied whole with BlockCopy; this works because both images are packed with
            // stride Width * 4.
            Buffer.BlockCopy(src.Pixels, (sy + row) * src.Stride + sx * 4,
                Pixels, (dst.Y + row) * Stride + dst.X * 4, rowBytes);
        }
    }

    /// <summary>Several already-cropped pieces joined into one image of <paramref name="area"/>, parts landing where their rects say.</summary>
    public static BgraImage Compose(RectI area, params IEnumerable<(RectI rect, BgraImage part)> parts)
    {
        if (area.IsEmpty)
        {
            return new BgraImage(0, 0);
        }

        var result = new BgraImage(area.Width, area.Height);
        foreach (var (rect, part) in parts)
        {
            // Take only the part of rect that lies inside the area.
            var placed = rect.Intersect(area);
            if (placed.IsEmpty)
            {
                continue;
            }

            // The piece is in the part's own coordinates: the offset of the overlap from the
            // rect's corner.
            var piece = new RectI(placed.X - rect.X, placed.Y - rect.Y, placed.Width, placed.Height);
            result.Blit(part, piece, placed.X - area.X, placed.Y - area.Y);
        }

        return result;
    }

    /// <summary>Sets all pixels fully opaque (for saving formats that ignore alpha, like JPEG).</summary>
    public BgraImage ForceOpaque()
    {
        byte[] p = Pixels;
        // Starts at index 3, the alpha byte of the first pixel, and steps one pixel at a time.
        for (int i = 3; i < p.Length; i += 4)
        {
            p[i] = 255;
        }

        return this;
    }

    public bool HasTransparency()
    {
        byte[] p = Pixels;
        for (int i = 3; i < p.Length; i += 4)
        {
            if (p[i] != 255)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// True when a 64x64 sample of <paramref name="r"/> is pure black — catches a capture that
    /// failed silently with a black frame instead of an error.
    /// </summary>
    public bool LooksBlack(RectI r, int threshold = 2)
    {
        var area = r.Intersect(Bounds);
        if (area.IsEmpty)
        {
            return false;
        }

        int n = Math.Min(64, area.Width);
        int m = Math.Min(64, area.Height);
        for (int j = 0; j < m; j++)
        {
            // The sample spreads evenly over the area; with m = 64 and a height of 640, rows 0,
            // 10, 20 and so on are read. Small areas are read in full.
            int y = area.Y + (int)((long)j * area.Height / m);
            for (int i = 0; i < n; i++)
            {
                int x = area.X + (int)((long)i * area.Width / n);
                int idx = y * Stride + x * 4;
                // Alpha is ignored; only B, G and R are compared, and a value above the threshold
                // counts as not black.
                if (Pixels[idx] > threshold || Pixels[idx + 1] > threshold || Pixels[idx + 2] > threshold)
                {
                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>A frozen Bgra32 <see cref="BitmapSource"/> made from this buffer.</summary>
    public BitmapSource ToBitmapSource(double dpi = 96.0)
    {
        // BitmapSource.Create does not accept a zero size, so an empty image is refused here.
        if (Width == 0 || Height == 0)
        {
            throw new InvalidOperationException("an empty image has no bitmap");
        }

        var bmp = BitmapSource.Create(Width, Height, dpi, dpi,
            System.Windows.Media.PixelFormats.Bgra32, null, Pixels, Stride);
        bmp.Freeze();
        return bmp;
    }

    /// <summary>Copies any <see cref="BitmapSource"/> into a new Bgra32 buffer, converting if needed.</summary>
    public static BgraImage From(BitmapSource source)
    {
        var bmp = source.Format == System.Windows.Media.PixelFormats.Bgra32
            ? source
            : new FormatConvertedBitmap(source, System.Windows.Media.PixelFormats.Bgra32, null, 0);
        var image = new BgraImage(bmp.PixelWidth, bmp.PixelHeight);
        if (bmp.PixelWidth > 0 && bmp.PixelHeight > 0)
        {
            // Int32Rect.Empty copies the whole bitmap; a zero-sized source is skipped and leaves
            // an empty image.
            bmp.CopyPixels(System.Windows.Int32Rect.Empty, image.Pixels, image.Stride, 0);
        }

        return image;
    }

    /// <summary>
    /// Copies a <see cref="BitmapSource"/> as premultiplied BGRA (converting when it is in another
    /// format) and turns it into straight alpha with <see cref="FromPbgra(int,int,byte[])"/>.
    /// </summary>
    public static BgraImage FromPbgra(BitmapSource source)
    {
        var bmp = source.Format == System.Windows.Media.PixelFormats.Pbgra32
            ? source
            : new FormatConvertedBitmap(source, System.Windows.Media.PixelFormats.Pbgra32, null, 0);
        int w = bmp.PixelWidth, h = bmp.PixelHeight;
        var pixels = new byte[w * h * 4];
        if (w > 0 && h > 0)
        {
            bmp.CopyPixels(System.Windows.Int32Rect.Empty, pixels, w * 4, 0);
        }

        return FromPbgra(w, h, pixels);
    }

    /// <summary>
    /// A buffer of premultiplied pixels, converted in place to straight alpha. Convert back on
    /// the way out with <see cref="ToPbgra"/>.
    /// </summary>
    public static BgraImage FromPbgra(int width, int height, byte[] pbgra)
    {
        // The given buffer is wrapped, not copied, so the caller's array itself is turned into
        // straight alpha.
        var image = new BgraImage(width, height, pbgra);
        byte[] p = image.Pixels;
        for (int i = 0; i < p.Length; i += 4)
        {
            int a = p[i + 3];
            if (a == 255)
            {
                continue;
            }
            if (a == 0)
            {
                // Clear pixels carry no colour.
                p[i] = p[i + 1] = p[i + 2] = 0;
                continue;
            }

            for (int c = 0; c < 3; c++)
            {
                // Divides by alpha with rounding: a value of 64 at alpha 128 gives (16320 + 64) /
                // 128 = 128. Min caps colours that were larger than their alpha.
                p[i + c] = (byte)Math.Min(255, (p[i + c] * 255 + a / 2) / a);
            }
        }

        return image;
    }

    /// <summary>
    /// The pixel data back in premultiplied form, as <see cref="FromPbgra(int,int,byte[])"/>
    /// read it.
    /// </summary>
    public byte[] ToPbgra()
    {
        byte[] p = (byte[])Pixels.Clone();
        for (int i = 0; i < p.Length; i += 4)
        {
            int a = p[i + 3];
            if (a == 255)
            {
                continue;
            }

            for (int c = 0; c < 3; c++)
            {
                // Rounded multiply by alpha / 255; at alpha 0 the colours become 0, matching the
                // clear pixels that FromPbgra produces.
                p[i + c] = (byte)((p[i + c] * a + 127) / 255);
            }
        }

        return p;
    }
}
