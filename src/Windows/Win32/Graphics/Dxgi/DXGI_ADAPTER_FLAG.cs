namespace Windows.Win32.Graphics.Dxgi;

/// <summary>
/// SOFTWARE marks the Basic Render Driver, which has no GPU behind it.
/// </summary>
[global::System.Flags]
internal enum DXGI_ADAPTER_FLAG : uint
{
    DXGI_ADAPTER_FLAG_NONE = 0,
    DXGI_ADAPTER_FLAG_REMOTE = 1,
    DXGI_ADAPTER_FLAG_SOFTWARE = 2,
}
