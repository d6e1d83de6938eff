namespace Windows.Win32;

internal static partial class PInvoke
{
    /// <summary>
    /// The two halves of MF_VERSION (mfapi.h): MFStartup takes MF_SDK_VERSION &lt;&lt; 16 | MF_API_VERSION,
    /// which is 0x20070.
    /// </summary>
    internal const uint MF_SDK_VERSION = 0x0002u;
    internal const uint MF_API_VERSION = 0x0070u;
}
