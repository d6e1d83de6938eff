/*
 * Bit flags passed to the config queries as one uint; each value is a single bit, so several
 * combine with |.
 */
namespace Windows.Win32.Devices.Display;

/// <summary>Which display paths GetDisplayConfigBufferSizes and QueryDisplayConfig report (wingdi.h).</summary>
[Flags]
internal enum QUERY_DISPLAY_CONFIG_FLAGS : uint
{
    QDC_ALL_PATHS = 0x00000001,
    QDC_ONLY_ACTIVE_PATHS = 0x00000002,
    /// <summary>
    /// The flag under which QueryDisplayConfig reports a DISPLAYCONFIG_TOPOLOGY_ID.
    /// </summary>
    QDC_DATABASE_CURRENT = 0x00000004,
    QDC_VIRTUAL_MODE_AWARE = 0x00000010,
    QDC_INCLUDE_HMD = 0x00000020,
    QDC_VIRTUAL_REFRESH_RATE_AWARE = 0x00000040,
}
