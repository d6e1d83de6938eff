using System.Runtime.InteropServices;

namespace Windows.Win32.System.Ole;

/// <summary>A user-defined type's description (oaidl.h); here only as the type of a VARIANT field.</summary>
[Guid("0000002F-0000-0000-C000-000000000046")]
internal unsafe partial struct IRecordInfo : IComIID
{
    private void** lpVtbl;

    internal static readonly Guid IID_Guid = new Guid(0x0000002F, 0x0000, 0x0000, 0xC0, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x46);
}
