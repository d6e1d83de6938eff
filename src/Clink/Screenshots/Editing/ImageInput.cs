using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Media.Imaging;
using Clink.Screenshots.Imaging;
using Clink.Services.Localization;

namespace Clink.Screenshots.Editing;

/// <summary>
/// Turns pictures that come from outside the app into editable images.
/// </summary>
internal static partial class ImageInput
{
    public const int MaxSide = 16384;

    public const long MaxPixels = 100_000_000;

    public static string TooLarge => L.T("That picture is too large (the limit is 16384 pixels on a side and 100 megapixels)");

    public static string Unreadable => L.T("That file could not be read as a picture");

    internal static readonly int[] DibHeaderSizes = [12, 40, 52, 56, 64, 108, 124];

    internal static bool HasKnownMagic(ReadOnlySpan<byte> head)
    {
        // The signatures are PNG, JPEG, BMP and GIF. A head shorter than a signature never matches
        // it.
        if (head.Length >= 4 && head[0] is 0x89 && head[1] == 'P' && head[2] == 'N' && head[3] == 'G') return true;
        if (head.Length >= 3 && head[0] is 0xFF && head[1] is 0xD8 && head[2] is 0xFF) return true;
        if (head.Length >= 2 && head[0] == 'B' && head[1] == 'M') return true;
        return head.Length >= 4 && head[0] == 'G' && head[1] == 'I' && head[2] == 'F' && head[3] == '8';
    }

    /// <summary>
    /// Whether a picture of this size may be opened.
    /// </summary>
    public static bool WithinLimits(int w, int h) =>
        w > 0 && h > 0 && w <= MaxSide && h <= MaxSide && (long)w * h <= MaxPixels;

    /// <summary>
    /// Reads any picture off disk. When there is a problem the returned
    /// string is the reason and the image is <see langword="null"/>.
    /// </summary>
    public static BgraImage? LoadFile(string path, out string? error)
    {
        error = null;
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            Span<byte> head = stackalloc byte[4];
            var got = ReadUpTo(stream, head);
            // The stream is rewound after the peek, so the decoder reads from the first byte.
            stream.Position = 0;
            if (!HasKnownMagic(head[..got]))
            {
                error = Unreadable;
                return null;
            }

            return FromStream(stream, out error);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
                                  or NotSupportedException or FileFormatException
                                  or InvalidOperationException or ArgumentException
                                  or COMException)
        {
            error = Unreadable;
            return null;
        }
    }

    /// <summary>
    /// Decodes a picture from a stream, and says why it could not.
    /// </summary>
    public static BgraImage? FromStream(Stream stream, out string? error, bool pngOnly = false) =>
        FromStream(stream, out error, out _, pngOnly);

    /// <summary>
    /// As <see cref="FromStream"/>, distinguishing a picture over the size
    /// limit from one that will not decode for any other reason, because only
    /// the first of those has a remedy the user can be shown.
    /// </summary>
    internal static BgraImage? FromStream(Stream stream, out string? error, out bool tooLarge, bool pngOnly = false)
    {
        error = null;
        tooLarge = false;
        try
        {
            if (stream.CanSeek)
            {
                // The size is peeked without decoding, so an oversized picture is refused before
                // any pixel memory is used. The position is restored afterwards so the decoder
                // starts where the caller left it.
                var start = stream.Position;
                var size = PeekSize(stream);
                stream.Position = start;
                if (size is (var w, var h) && !WithinLimits(w, h))
                {
                    // A zero or negative size counts as unreadable, not too large, because only a
                    // real oversize has a remedy the user can be shown.
                    tooLarge = w > 0 && h > 0;
                    error = tooLarge ? TooLarge : Unreadable;
                    return null;
                }
            }

            var decoder = pngOnly
                ? new PngBitmapDecoder(stream,
                    BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreColorProfile,
                    BitmapCacheOption.None)
                : BitmapDecoder.Create(stream,
                    BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreColorProfile,
                    BitmapCacheOption.None);
            if (decoder.Frames.Count == 0)
            {
                error = Unreadable;
                return null;
            }

            var frame = decoder.Frames[0];
            // The size is checked again after decoding. A stream that cannot seek gets no peek,
            // and some formats have no peekable size.
            if (!WithinLimits(frame.PixelWidth, frame.PixelHeight))
            {
                tooLarge = frame.PixelWidth > 0 && frame.PixelHeight > 0;
                error = tooLarge ? TooLarge : Unreadable;
                return null;
            }

            return BgraImage.From(frame);
        }
        catch (Exception e) when (e is IOException or NotSupportedException
                                  or FileFormatException or InvalidOperationException
                                  or ArgumentException or COMException)
        {
            // An exception is always reported as unreadable, even one thrown after the size was
            // known.
            tooLarge = false;
            error = Unreadable;
            return null;
        }
    }

    /// <summary>
    /// Adapts a decoded bitmap, and says why it could not be.
    /// </summary>
    public static BgraImage? FromBitmap(BitmapSource source, out string? error)
    {
        error = null;
        if (!WithinLimits(source.PixelWidth, source.PixelHeight))
        {
            error = source.PixelWidth > 0 && source.PixelHeight > 0 ? TooLarge : Unreadable;
            return null;
        }

        try
        {
            var image = BgraImage.From(source);
            // An image with no alpha anywhere is made opaque; an empty one is left as it is. The
            // AllTransparent summary says why.
            if (AllTransparent(image)) image.ForceOpaque();
            return image;
        }
        catch (Exception e) when (e is NotSupportedException or InvalidOperationException
                                  or ArgumentException or COMException)
        {
            error = Unreadable;
            return null;
        }
    }

    /// <summary>
    /// Whether every alpha is zero, so the image is made opaque.
    /// </summary>
    internal static bool AllTransparent(BgraImage image)
    {
        var px = image.Pixels;
        // An image with no pixels does not count as all transparent.
        if (px.Length == 0) return false;
        for (var i = 3; i < px.Length; i += 4) if (px[i] != 0) return false;
        return true;
    }

    /// <summary>
    /// The admission decision for a DIB clipboard format, over the signature
    /// and header it leads with, and says why.
    /// </summary>
    internal static bool DibVerdict(ReadOnlySpan<byte> head, out string? error)
    {
        error = null;

        if (head.Length >= 4)
        {
            // The first four bytes are the header size, and it must be one of the known DIB header
            // sizes. A head shorter than four bytes skips this check.
            var header = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(head);
            if (Array.IndexOf(DibHeaderSizes, header) < 0)
            {
                error = Unreadable;
                return false;
            }
        }

        // In a header of 40 bytes or more, the width is signed, and a width of zero or below is
        // refused.
        if (head.Length >= 12 && System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(head) >= 40
            && System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(head[4..]) <= 0)
        {
            error = Unreadable;
            return false;
        }

        if (BmpInfoSize(head) is not var (iw, ih))
        {
            error = Unreadable;
            return false;
        }

        // A 12-byte header with a zero dimension, or a parsed width of zero or below, lands here.
        if (iw <= 0 || ih <= 0)
        {
            error = Unreadable;
            return false;
        }

        if (!WithinLimits(iw, ih))
        {
            error = TooLarge;
            return false;
        }

        return true;
    }

    /// <summary>
    /// The pixel size from the header of a PNG, JPEG, BMP or GIF, read without decoding; null for
    /// anything else. The stream is left wherever the read ended.
    /// </summary>
    internal static (int Width, int Height)? PeekSize(Stream stream)
    {
        // 26 bytes hold a PNG's IHDR size and a BMP's file header with the start of its info header.
        Span<byte> head = stackalloc byte[26];
        var got = ReadUpTo(stream, head);
        head = head[..got];
        if (got >= 24 && head[0] is 0x89 && head[1] == 'P' && head[2] == 'N' && head[3] == 'G')
            return (System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(head[16..]),
                    System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(head[20..]));
        if (got >= 3 && head[0] is 0xFF && head[1] is 0xD8 && head[2] is 0xFF)
            return JpegSize(stream, head[2..]);
        if (got >= 26 && head[0] == 'B' && head[1] == 'M')
            return BmpInfoSize(head[14..]);
        if (got >= 10 && head[0] == 'G' && head[1] == 'I' && head[2] == 'F' && head[3] == '8')
            return (System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(head[6..]),
                    System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(head[8..]));
        return null;
    }

    /// <summary>
    /// The pixel size of the bitmap header a DIB clipboard format leads with.
    /// </summary>
    public static (int Width, int Height)? BmpInfoSize(ReadOnlySpan<byte> info)
    {
        if (info.Length < 8) return null;
        var size = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(info);
        return size switch
        {
            // OS/2 1.x: 16-bit dimensions at offset 4.
            12 => (System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(info[4..]),
                   System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(info[6..])),
            // A BITMAPINFOHEADER or a larger one with it at the front.
            >= 40 when info.Length >= 12 =>
                (System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(info[4..]),
                 System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(info[8..]) switch
                 {
                     int.MinValue => int.MaxValue,
                     var h => Math.Abs(h)
                 }),
            _ => null
        };
    }

    /// <summary>
    /// Reads until the buffer is full or the stream is done, across however
    /// many chunks a non-seeking stream chooses to deliver.
    /// </summary>
    private static int ReadUpTo(Stream s, Span<byte> buffer)
    {
        var total = 0;
        while (total < buffer.Length)
        {
            var read = s.Read(buffer[total..]);
            if (read <= 0) break;
            total += read;
        }
        return total;
    }

    /// <summary>
    /// The pixel size from a JPEG's marker structure. Only the start of each
    /// segment is read; the scan data is entropy coded and never needs
    /// decoding to reach the size segment, so an image far over the limit is
    /// refused after a few hundred bytes rather than decoded.
    /// </summary>
    private static (int Width, int Height)? JpegSize(Stream s, ReadOnlySpan<byte> already)
    {
        var pending = new Queue<byte>(already.ToArray());
        // At most a mebibyte is read from the stream beyond the bytes already peeked, and hostile
        // padding cannot make the walk run on for ever.
        var budget = 1L << 20;

        int Next()
        {
            if (pending.Count > 0) return pending.Dequeue();
            if (--budget < 0) return -1;
            return s.ReadByte();
        }

        for (var segments = 0; segments < 1024; segments++)
        {
            if (Next() != 0xFF) return null;
            int marker;
            // A run of 0xFF bytes is fill before a marker.
            do marker = Next(); while (marker == 0xFF);
            if (marker < 0) return null;

            // TEM and RST0 to RST7 carry no length field.
            if (marker == 0x01 || marker is >= 0xD0 and <= 0xD7) continue;
            // The scan has been reached before a frame header, or the image has ended, so there is
            // no size to give.
            if (marker is 0xD9 or 0xDA) return null;

            var hi = Next();
            var lo = Next();
            if (hi < 0 || lo < 0) return null;
            var length = (hi << 8) | lo;
            if (length < 2) return null;

            // SOF0 to SOF15 carry the size, except DHT (C4), JPG (C8) and DAC (CC), which share
            // that range.
            var frame = marker is >= 0xC0 and <= 0xCF
                        && marker is not (0xC4 or 0xC8 or 0xCC);
            if (frame)
            {
                if (length < 7) return null;
                var precision = Next();
                var h = (Next(), Next());
                var w = (Next(), Next());
                if (precision < 0 || w.Item2 < 0) return null;
                var height = (h.Item1 << 8) | h.Item2;
                var width = (w.Item1 << 8) | w.Item2;
                // A height of zero means the height is defined later in the scan, so no size is
                // given.
                return height != 0 ? (width, height) : null;
            }

            // Skips the rest of a non-frame segment; the length field counts its own two bytes.
            for (var i = 0; i < length - 2; i++)
                if (Next() < 0) return null;
        }

        return null;
    }

    /// <summary>
    /// Scales only when the picture is too big for the room it must fit in.
    /// </summary>
    public static BgraImage FitWithin(BgraImage image, int maxW, int maxH)
    {
        maxW = Math.Max(1, maxW);
        maxH = Math.Max(1, maxH);
        if (image.Width <= maxW && image.Height <= maxH) return image;

        // The smaller ratio keeps the aspect ratio. A 4000×1000 image fitted to 1000×1000 becomes
        // 1000×250.
        var scale = Math.Min((double)maxW / image.Width, (double)maxH / image.Height);
        var w = Math.Clamp((int)Math.Round(image.Width * scale), 1, maxW);
        var h = Math.Clamp((int)Math.Round(image.Height * scale), 1, maxH);
        var sized = new BgraImage(w, h);
        Resample.Bilinear(image, sized, sized.Bounds, image.Bounds, sized.Bounds);
        return sized;
    }
}
