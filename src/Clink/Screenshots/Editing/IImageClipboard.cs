using System.Windows.Media.Imaging;
using Clink.Screenshots.Imaging;

namespace Clink.Screenshots.Editing;

/// <summary>
/// Reads pictures off the clipboard.
/// </summary>
internal interface IImageClipboard
{
    /// <summary>
    /// The picture now on the clipboard, decoded.
    /// </summary>
    BgraImage? GetImage(out string? error);

    /// <summary>
    /// Reads the picture once, as an editable image and as a displayable
    /// frame, so the two never come from different decodes.
    /// </summary>
    (BgraImage? Image, BitmapSource? Bitmap) Read(out string? error) => (GetImage(out error), null);
}
