using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using Clink.Native;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.Graphics.Gdi;
using Windows.Win32.UI.Shell;

namespace Clink.Services;

/// <summary>
/// Explorer thumbnails for the clips grid: one <c>IShellItemImageFactory::GetImage</c> per clip, so every
/// format Explorer can thumbnail gets one, recordings included. Synchronous and blocking: video
/// thumbnails open the demuxer to find a keyframe, so callers should keep this off the dispatcher.
/// </summary>
internal static class Thumbnails
{
    /// <summary>The thumbnail for <paramref name="path"/> at about <paramref name="width"/>x<paramref name="height"/>, or null when none can be made.</summary>
    public static unsafe BitmapSource? Get(string path, int width, int height)
    {
        try
        {
            Guid iid = IShellItemImageFactory.IID_Guid;
            void* ppv;
            fixed (char* wide = path)
            {
                if (PInvoke.SHCreateItemFromParsingName(new(wide), default, &iid, &ppv).Failed)
                    return null;
            }
            var factory = (IShellItemImageFactory*)ppv;
            try
            {
                HBITMAP hbmp;
                if (factory->GetImage(new SIZE { cx = width, cy = height },
                        SIIGBF.SIIGBF_RESIZETOFIT, &hbmp).Failed || hbmp.IsNull)
                    return null;                 // SIIGBF_THUMBNAILONLY is absent: we want the icon fallback
                try
                {
                    // CreateBitmapSourceFromHBitmap copies the pixels, so the HBITMAP can be
                    // deleted in finally once the copy exists.
                    var source = Imaging.CreateBitmapSourceFromHBitmap(
                        (nint)hbmp.Value, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                    // A frozen BitmapSource can be handed from this worker thread to the UI
                    // thread.
                    source.Freeze();             // safe off the dispatcher thread, cheap to render later
                    return source;
                }
                finally { PInvoke.DeleteObject(new HGDIOBJ(hbmp.Value)); }
            }
            finally { factory->Release(); }
        }
        catch (Exception ex)
        {
            Log.Warn("thumbnail: " + ex.Message);
            return null;
        }
    }
}
