namespace Windows.Win32.Graphics.Dxgi;

/// <summary>
/// Pitch is the byte distance between rows, which may exceed the row width.
/// </summary>
internal unsafe partial struct DXGI_MAPPED_RECT
{
    internal int Pitch;

    internal byte* pBits;
}
