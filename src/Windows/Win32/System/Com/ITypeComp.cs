using System.Runtime.InteropServices;

namespace Windows.Win32.System.Com;

/// <summary>Type library name binding (oaidl.h); here only as the type of a BINDPTR field.</summary>
[Guid("00020403-0000-0000-C000-000000000046")]
internal unsafe partial struct ITypeComp : IComIID
{
    private void** lpVtbl;

    internal static readonly Guid IID_Guid = new Guid(0x00020403, 0x0000, 0x0000, 0xC0, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x46);
}
