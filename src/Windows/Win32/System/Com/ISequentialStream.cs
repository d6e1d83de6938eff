using System.Runtime.InteropServices;
using Windows.Win32.Foundation;

namespace Windows.Win32.System.Com;

/// <summary>Sequential read and write (objidl.h); the base of <see cref="IStream"/>.</summary>
[Guid("0C733A30-2A1C-11CE-ADE5-00AA0044773D")]
internal unsafe partial struct ISequentialStream : IComIID
{
    private void** lpVtbl;

    internal static readonly Guid IID_Guid = new Guid(0x0C733A30, 0x2A1C, 0x11CE, 0xAD, 0xE5, 0x00, 0xAA, 0x00, 0x44, 0x77, 0x3D);

    /// <summary>
    /// PreserveSig returns each HRESULT as is instead of throwing. IStream.Interface redeclares
    /// Read and Write so its own vtable still starts with them.
    /// </summary>
    [ComImport]
    [Guid("0C733A30-2A1C-11CE-ADE5-00AA0044773D")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface Interface
    {
        [PreserveSig]
        HRESULT Read(void* pv, uint cb, uint* pcbRead);

        [PreserveSig]
        HRESULT Write(void* pv, uint cb, uint* pcbWritten);
    }
}
