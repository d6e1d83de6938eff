namespace Windows.Win32.Graphics.Dxgi;

/// <summary>
/// AdapterLuid names the adapter for as long as the system runs; it is how the same GPU is
/// found again after the device is rebuilt.
/// </summary>
internal partial struct DXGI_ADAPTER_DESC1
{
    internal __char_128 Description;

    internal uint VendorId;

    internal uint DeviceId;

    internal uint SubSysId;

    internal uint Revision;

    internal nuint DedicatedVideoMemory;

    internal nuint DedicatedSystemMemory;

    internal nuint SharedSystemMemory;

    internal Windows.Win32.Foundation.LUID AdapterLuid;

    internal DXGI_ADAPTER_FLAG Flags;
}
