namespace Windows.Win32.Graphics.Gdi;

/// <summary>How a DIB's color table is read (wingdi.h).</summary>
internal enum DIB_USAGE : uint
{
    DIB_RGB_COLORS = 0U,
    DIB_PAL_COLORS = 1U,
}
