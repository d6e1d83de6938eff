namespace Windows.Win32.Graphics.Dwm;

/// <summary>Window attributes DwmGetWindowAttribute reads (dwmapi.h).</summary>
internal enum DWMWINDOWATTRIBUTE : int
{
    DWMWA_CLOAKED = 14,
}
