namespace Windows.Win32.Graphics.Dxgi.Common;

/// <summary>
/// Count 1 with Quality 0 is a texture without multisampling.
/// </summary>
internal partial struct DXGI_SAMPLE_DESC
{
    internal uint Count;

    internal uint Quality;
}
