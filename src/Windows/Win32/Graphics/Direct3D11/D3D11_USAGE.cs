namespace Windows.Win32.Graphics.Direct3D11;

/// <summary>
/// DYNAMIC is written by the CPU through Map; STAGING is the only one the CPU can both map
/// and copy to or from the GPU.
/// </summary>
internal enum D3D11_USAGE
{
    D3D11_USAGE_DEFAULT = 0,
    D3D11_USAGE_IMMUTABLE = 1,
    D3D11_USAGE_DYNAMIC = 2,
    D3D11_USAGE_STAGING = 3,
}
