namespace Windows.Win32.Graphics.Gdi;

/// <summary>Raster operations for BitBlt (wingdi.h).</summary>
internal enum ROP_CODE : uint
{
    SRCCOPY = 0x00CC0020U,
    CAPTUREBLT = 0x40000000U,
}
