namespace Windows.Win32.Graphics.Gdi;

/// <summary>A DIB's header and color table (wingdi.h).</summary>
internal partial struct BITMAPINFO
{
    internal BITMAPINFOHEADER bmiHeader;

    // The first entry of a variable-length color table; 32-bit BI_RGB bitmaps use none.
    internal RGBQUAD bmiColors;
}

/// <summary>The dimensions and color format of a DIB (wingdi.h).</summary>
internal partial struct BITMAPINFOHEADER
{
    internal uint biSize;
    internal int biWidth;
    internal int biHeight;
    internal ushort biPlanes;
    internal ushort biBitCount;
    internal uint biCompression;
    internal uint biSizeImage;
    internal int biXPelsPerMeter;
    internal int biYPelsPerMeter;
    internal uint biClrUsed;
    internal uint biClrImportant;
}

/// <summary>One color table entry (wingdi.h).</summary>
internal partial struct RGBQUAD
{
    internal byte rgbBlue;
    internal byte rgbGreen;
    internal byte rgbRed;
    internal byte rgbReserved;
}
