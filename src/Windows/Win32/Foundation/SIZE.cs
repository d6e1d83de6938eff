namespace Windows.Win32.Foundation;

/// <summary>A width and height (windef.h).</summary>
internal partial struct SIZE
{
    internal int cx;
    internal int cy;
}
