namespace Windows.Win32.Graphics.Direct3D11;

/// <summary>
/// WRITE_DISCARD is only for DYNAMIC resources; it hands back fresh memory each time.
/// </summary>
internal enum D3D11_MAP
{
    D3D11_MAP_READ = 1,
    D3D11_MAP_WRITE = 2,
    D3D11_MAP_READ_WRITE = 3,
    D3D11_MAP_WRITE_DISCARD = 4,
    D3D11_MAP_WRITE_NO_OVERWRITE = 5,
}
