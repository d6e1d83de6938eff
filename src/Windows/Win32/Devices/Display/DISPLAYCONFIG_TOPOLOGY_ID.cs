namespace Windows.Win32.Devices.Display;

/// <summary>The desktop topology QueryDisplayConfig reports with QDC_DATABASE_CURRENT (wingdi.h).</summary>
[Flags]
internal enum DISPLAYCONFIG_TOPOLOGY_ID
{
    DISPLAYCONFIG_TOPOLOGY_INTERNAL = 0x00000001,
    DISPLAYCONFIG_TOPOLOGY_CLONE = 0x00000002,
    DISPLAYCONFIG_TOPOLOGY_EXTEND = 0x00000004,
    DISPLAYCONFIG_TOPOLOGY_EXTERNAL = 0x00000008,
}
