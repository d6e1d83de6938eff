namespace Windows.Win32.Graphics.Dxgi.Common;

/// <summary>
/// The curve has a fixed 1025 points inline, as in the header.
/// </summary>
internal partial struct DXGI_GAMMA_CONTROL
{
    internal DXGI_RGB Scale;

    internal DXGI_RGB Offset;

    internal __DXGI_RGB_1025 GammaCurve;
}
