using System.Runtime.InteropServices;

namespace Windows.Win32.System.Com;

/// <summary>
/// Marker interface (objidl.h): an object that answers it may be called from any apartment
/// without marshaling. It has no methods beyond IUnknown.
/// </summary>
[Guid("94EA2B94-E9CC-49E0-C0FF-EE64CA8F5B90")]
internal unsafe partial struct IAgileObject : IComIID
{
    private void** lpVtbl;

    internal static readonly Guid IID_Guid = new Guid(0x94EA2B94, 0xE9CC, 0x49E0, 0xC0, 0xFF, 0xEE, 0x64, 0xCA, 0x8F, 0x5B, 0x90);
}
