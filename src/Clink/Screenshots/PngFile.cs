using System.IO;
using System.Windows.Media.Imaging;
using Clink.Screenshots.Imaging;

namespace Clink.Screenshots;

/// <summary>
/// The on-disk PNG codec: encoding, a write that never leaves a torn file,
/// and a size-checked decode that keeps the file's own pixel format.
/// </summary>
internal static partial class PngFile
{
    /// <summary>Ceilings checked from the header before any decoding.</summary>
    public const int MaxSide = 16384;
    /// <summary>
    /// Checked as a long product: 16384 × 16384 is about 268 million, so both sides at the maximum
    /// still fail this limit.
    /// </summary>
    public const long MaxPixels = 100_000_000;

    /// <summary>Encodes a bitmap as PNG bytes.</summary>
    public static byte[] Encode(BitmapSource bitmap)
    {
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var ms = new MemoryStream();
        encoder.Save(ms);
        return ms.ToArray();
    }

    /// <summary>
    /// Writes to a temporary name beside the target, flushed to disk, then
    /// moves it into place. An existing file is not overwritten, and the
    /// temporary file is removed when anything fails.
    /// </summary>
    public static void WriteAtomic(string path, byte[] png)
    {
        // A unique temporary name beside the target.
        string partial = path + "." + Guid.NewGuid().ToString("N") + ".partial";
        try
        {
            // CreateNew fails if the name somehow exists, so an unrelated file is never truncated.
            using (var fs = new FileStream(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024))
            {
                fs.Write(png, 0, png.Length);
                // Flushed to disk before the move so the renamed file never points at unwritten
                // data.
                fs.Flush(flushToDisk: true);
            }
            // overwrite: false makes an existing target fail the save; the catch then deletes the
            // partial file.
            File.Move(partial, path, overwrite: false);
        }
        catch
        {
            try { File.Delete(partial); } catch { }
            // Rethrown after cleanup; a failed delete is ignored so the original error is what
            // surfaces.
            throw;
        }
    }

    /// <summary>
    /// Header-validated load at the file’s own pixel format, without colour
    /// profile conversion. Null when the size is out of bounds, there is no
    /// frame, or the frame doesn't match the header.
    /// </summary>
    public static BgraImage? Decode(string path)
    {
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        return Decode(fs);
    }

    internal static BgraImage? Decode(Stream fs)
    {
        // The decoder must start where the header was read, so the position is restored rather
        // than set to 0.
        long start = fs.Position;
        var header = ReadSize(fs);
        if (header is null || header.Value.W > MaxSide || header.Value.H > MaxSide
            || (long)header.Value.W * header.Value.H > MaxPixels) return null;
        fs.Position = start;

        // BitmapCacheOption.None reads lazily from the stream, so fs must stay open while
        // BgraImage.From reads the frame.
        var decoder = new PngBitmapDecoder(fs,
            BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreColorProfile,
            BitmapCacheOption.None);
        if (decoder.Frames.Count == 0) return null;
        var frame = decoder.Frames[0];
        // Re-check after decoding: the header gates the cost, the actual
        // frame is what is returned.
        if (frame.PixelWidth != header.Value.W || frame.PixelHeight != header.Value.H) return null;

        return BgraImage.From(frame);
    }

    /// <summary>Size from a PNG's signature and IHDR chunk; null when the stream does not start as a PNG.</summary>
    internal static (int W, int H)? ReadSize(Stream s)
    {
        Span<byte> head = stackalloc byte[24];
        var got = 0;
        while (got < head.Length && s.Read(head[got..]) is var n && n > 0) got += n;
        ReadOnlySpan<byte> signature = [0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A];
        if (got < head.Length || !head[..8].SequenceEqual(signature) || !head[12..16].SequenceEqual("IHDR"u8)) return null;
        int w = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(head[16..]);
        int h = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(head[20..]);
        return w > 0 && h > 0 ? (w, h) : null;
    }

    /// <summary>Size from the header without decoding any pixels; null when the file can't be read.</summary>
    public static (int W, int H)? ReadSize(string path)
    {
        try
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            return ReadSize(fs);
        }
        catch
        {
            // Unreadable: no size.
            return null;
        }
    }
}
