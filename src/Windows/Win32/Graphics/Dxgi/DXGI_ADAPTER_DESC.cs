namespace Windows.Win32.Graphics.Dxgi;

/// <summary>
/// The memory sizes are SIZE_T in the header, so their width follows the process.
/// </summary>
internal partial struct DXGI_ADAPTER_DESC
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
}
