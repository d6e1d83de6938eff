namespace Windows.Win32.UI.WindowsAndMessaging;

/// <summary>GetSystemMetrics indexes (winuser.h).</summary>
internal enum SYSTEM_METRICS_INDEX : int
{
    /// <summary>
    /// The recommended small icon width, in pixels, as GetSystemMetrics returns it.
    /// </summary>
    SM_CXSMICON = 49,
}
