/*
 * Reads a picture from the Windows clipboard, trying PNG data first so alpha survives, then the
 * clipboard bitmap after vetting its DIB header and pixel size. Read returns either a decoded
 * BgraImage (PNG route) or a frozen BitmapSource (bitmap route), never both, with a user-facing
 * error when neither is available. GetImage turns the bitmap route's result into a BgraImage.
 * COMExceptions are retried up to five times with a 60 ms pause between attempts.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Media.Imaging;
using Clink.Screenshots.Imaging;
using Clink.Services.Localization;

namespace Clink.Screenshots.Editing;

/// <summary>The Windows clipboard.</summary>
internal sealed class SystemImageClipboard : IImageClipboard
{
    /// <summary><see cref="Read"/>'s picture, with a <c>PNG</c>'s alpha kept;
    /// <c>null</c> when nothing readable is there.</summary>
    public BgraImage GetImage(out string? error)
    {
        (BgraImage? alpha, BitmapSource? rendered) = Read(out error);
        return alpha ?? (rendered is null ? null : ImageInput.FromBitmap(rendered, out error));
    }

    public (BgraImage? Image, BitmapSource? Bitmap) Read(out string? error)
    {
        error = null;
        for (int attempt = 0; attempt < 5; attempt++)
        {
            try
            {
                // Checked first, since it keeps the alpha.
                if (System.Windows.Clipboard.ContainsData("PNG"))
                {
                    if (System.Windows.Clipboard.GetData("PNG") is Stream png)
                    {
                        using (png)
                        {
                            BgraImage? image = ImageInput.FromStream(png, out error, out bool tooLarge, pngOnly: true);
                            // An oversized PNG ends the search here so it is reported as too large
                            // rather than read again through the bitmap route; any other PNG
                            // failure clears the error and falls through.
                            if (image is not null || tooLarge) return (image, null);
                            error = null;
                        }
                    }
                }

                if (System.Windows.Clipboard.ContainsImage())
                {
                    // The DIB's header is judged before the picture is decoded.
                    var dib = DibHeader();
                    // A rejected header returns at once with DibVerdict's error; a missing or
                    // unreadable header skips this check.
                    if (dib is { } raw && !ImageInput.DibVerdict(raw.Span, out error)) return (null, null);

                    BitmapSource? image = System.Windows.Clipboard.GetImage();
                    if (image is not null)
                    {
                        if (!ImageInput.WithinLimits(image.PixelWidth, image.PixelHeight))
                        {
                            // A zero or negative dimension is reported as unreadable rather than
                            // too large.
                            error = image.PixelWidth > 0 && image.PixelHeight > 0
                                ? ImageInput.TooLarge : ImageInput.Unreadable;
                            return (null, null);
                        }
                        // Freezing lets the bitmap be used from threads other than the one that
                        // read it.
                        if (image.CanFreeze) image.Freeze();
                        return (null, image);
                    }
                }

                error = L.T("There is no picture on the clipboard");
                return (null, null);
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                // The owner may still be writing: give it a beat and look again.
                Thread.Sleep(60);
            }
        }
        // Reached only after all five attempts threw a COMException.
        error = L.T("The clipboard is busy: try again");
        return (null, null);
    }

    private static System.ReadOnlyMemory<byte>? DibHeader()
    {
        try
        {
            // COMExceptions are not caught below, so they reach Read's retry loop; any other
            // failure returns null.
            if (!System.Windows.Clipboard.ContainsData(DataFormats.Dib) ||
                System.Windows.Clipboard.GetData(DataFormats.Dib) is not Stream dib) return null;
            using (dib)
            {
                byte[] buffer = new byte[16];   // a `BITMAPINFOHEADER` is 40 bytes, a v5 one 124
                int got = dib.Read(buffer, 0, buffer.Length);
                // Only the bytes actually read are returned, so the span may be shorter than 16 or
                // empty.
                return buffer.AsMemory(0, got);
            }
        }
        catch (Exception ex) when (ex is not System.Runtime.InteropServices.COMException) { return null; }
    }
}
