using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Clink.Tests;

/// <summary>The helper that the layout tests save their screenshots with.</summary>
internal static class ToastShareLayoutTests
{
    /// <summary>Draws <paramref name="root"/> as it is laid out to <c>name.png</c> in <paramref name="folder"/>.</summary>
    internal static void SaveShot(FrameworkElement root, string folder, string name)
    {
        var bitmap = new RenderTargetBitmap((int)Math.Ceiling(root.ActualWidth), (int)Math.Ceiling(root.ActualHeight),
            96, 96, PixelFormats.Pbgra32);
        bitmap.Render(root);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        Directory.CreateDirectory(folder);
        using var file = File.Create(Path.Combine(folder, name + ".png"));
        encoder.Save(file);
    }
}
