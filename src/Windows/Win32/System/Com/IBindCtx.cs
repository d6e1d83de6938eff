using System.Runtime.InteropServices;

namespace Windows.Win32.System.Com;

/// <summary>A moniker bind context (objidl.h); here only as an optional parameter that the callers leave null.</summary>
[Guid("0000000E-0000-0000-C000-000000000046")]
internal unsafe partial struct IBindCtx : IComIID
{
    private void** lpVtbl;

    internal static readonly Guid IID_Guid = new Guid(0x0000000E, 0x0000, 0x0000, 0xC0, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x46);
}
