using System.Runtime.InteropServices;

namespace Windows.Win32.System.Com.StructuredStorage;

/// <summary>A structured storage (objidl.h); here only as the type of a PROPVARIANT field.</summary>
[Guid("0000000B-0000-0000-C000-000000000046")]
internal unsafe partial struct IStorage : IComIID
{
    private void** lpVtbl;

    internal static readonly Guid IID_Guid = new Guid(0x0000000B, 0x0000, 0x0000, 0xC0, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x46);
}
