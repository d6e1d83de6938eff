using System;
using System.Windows;
using Clink.Screenshots.Geometry;
using Clink.Screenshots.Imaging;

namespace Clink.Screenshots.Editing;

/// <summary>
/// Placement for an image inserted into the editor: at most half the capture in each dimension,
/// keeping the image's aspect, placed on the click point and kept inside the picture box.
/// </summary>
internal static class InsertPlacement
{
    public static RectI Fit(int imgW, int imgH, int picW, int picH, Point centre)
    {
        imgW = Math.Max(1, imgW); imgH = Math.Max(1, imgH);
        // Never scales up; e.g. a 2000x1000 image in an 800x600 capture gives f = min(0.2, 0.3) =
        // 0.2, so 400x200.
        double f = Math.Min(1.0, Math.Min(0.5 * picW / imgW, 0.5 * picH / imgH));
        // A zero or negative capture size makes f non-positive; the image is then kept at natural
        // size.
        if (!(f > 0)) f = 1;
        int w = Math.Max(1, (int)Math.Round(imgW * f));
        int h = Math.Max(1, (int)Math.Round(imgH * f));
        w = Math.Min(w, Math.Max(1, picW)); h = Math.Min(h, Math.Max(1, picH));
        int x = (int)Math.Round(centre.X - w / 2.0);
        int y = (int)Math.Round(centre.Y - h / 2.0);
        // The image is centred on the click, then pulled back so none of it spills past the
        // picture's edges.
        x = Math.Clamp(x, 0, Math.Max(0, picW - w));
        y = Math.Clamp(y, 0, Math.Max(0, picH - h));
        return new RectI(x, y, w, h);
    }
}
