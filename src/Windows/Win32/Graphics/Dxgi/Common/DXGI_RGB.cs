/*
 * Float red, green and blue, as gamma scale, offset and curve use.
 */
namespace Windows.Win32.Graphics.Dxgi.Common;

internal partial struct DXGI_RGB
{
    internal float Red;

    internal float Green;

    internal float Blue;
}
