using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media.Imaging;

namespace Clink.Screenshots;

/// <summary>
/// Puts a capture on the clipboard as PNG and as a bitmap (CF_DIB) for apps
/// that don't read PNG. The Windows sequence number tells when the clipboard
/// changed.
/// </summary>
internal static class ScreenshotClipboard
{
    public static uint Sequence() => Windows.Win32.PInvoke.GetClipboardSequenceNumber();

    /// <summary>Copies the share link as text; false when the clipboard could not be taken.</summary>
    public static bool CopyText(string text)
    {
        try
        {
            // Another window holding the clipboard open would make the set fail; checking first
            // turns that into a logged false.
            if (!Windows.Win32.PInvoke.GetOpenClipboardWindow().IsNull)
            {
                Log.Warn("screenshot: clipboard busy (another window has it open): link not copied");
                return false;
            }
            Clipboard.SetDataObject(text, copy: true);
            return true;
        }
        catch (Exception ex)
        {
            Log.Warn($"screenshot: clipboard (link): {ex.Message}");
            return false;
        }
    }

    /// <summary>Copies the capture; false when the clipboard could not be taken.</summary>
    public static bool Copy(BitmapSource bitmap, byte[] png)
    {
        try
        {
            if (!Windows.Win32.PInvoke.GetOpenClipboardWindow().IsNull)
            {
                Log.Warn("screenshot: clipboard busy (another window has it open): not copied");
                return false;
            }
            var data = new DataObject();
            // The "PNG" format is registered from the raw encoded bytes, keeping alpha for apps
            // that read it.
            data.SetData("PNG", new MemoryStream(png), false);
            data.SetData(DataFormats.Bitmap, bitmap, autoConvert: true);   // CF_DIB for apps that don't read PNG
            // copy: true keeps the data on the clipboard after the app exits.
            Clipboard.SetDataObject(data, copy: true);
            return true;
        }
        catch (ExternalException ex)
        {
            // The clipboard could not be opened or set; the HRESULT goes to the log.
            Log.Warn($"screenshot: clipboard busy: 0x{ex.HResult:X8}: not copied");
            return false;
        }
        catch (Exception ex)
        {
            Log.Warn($"screenshot: clipboard: {ex.Message}");
            return false;
        }
    }
}
