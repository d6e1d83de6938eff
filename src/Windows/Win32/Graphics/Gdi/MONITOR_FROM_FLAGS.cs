namespace Windows.Win32.Graphics.Gdi;

/// <summary>Which monitor MonitorFromPoint/MonitorFromWindow return when none contains the point (winuser.h).</summary>
internal enum MONITOR_FROM_FLAGS : uint
{
    MONITOR_DEFAULTTONULL = 0U,
    MONITOR_DEFAULTTOPRIMARY = 1U,
    MONITOR_DEFAULTTONEAREST = 2U,
}
