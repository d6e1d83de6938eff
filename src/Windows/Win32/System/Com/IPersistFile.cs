/*
 * Calls a native object through its IPersistFile method table. Each wrapper reads its slot and
 * passes the struct's own address, so it must be called through the native pointer, never on a
 * copy.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Windows.Win32.Foundation;

namespace Windows.Win32.System.Com;

/// <summary>Loads and saves an object from a file (objidl.h), such as a shell link.</summary>
[Guid("0000010B-0000-0000-C000-000000000046")]
internal unsafe partial struct IPersistFile : IComIID
{
    private void** lpVtbl;

    /// <summary>
    /// The interface ID; pass its address to QueryInterface on an object such as a shell link.
    /// </summary>
    internal static readonly Guid IID_Guid = new Guid(0x0000010B, 0x0000, 0x0000, 0xC0, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x46);

    /// <summary>
    /// dwMode is the STGM access mode used to open the file.
    /// </summary>
    internal HRESULT Load(PCWSTR pszFileName, STGM dwMode)
        => ((Vtbl*)lpVtbl)->Load_6((IPersistFile*)Unsafe.AsPointer(ref this), pszFileName, dwMode);

    /// <summary>
    /// With fRemember true, the object takes the saved file as its current one.
    /// </summary>
    internal HRESULT Save(PCWSTR pszFileName, BOOL fRemember)
        => ((Vtbl*)lpVtbl)->Save_7((IPersistFile*)Unsafe.AsPointer(ref this), pszFileName, fRemember);

    internal struct Vtbl
    {
        internal delegate* unmanaged[Stdcall]<IPersistFile*, Guid*, void**, HRESULT> QueryInterface_1;
        internal delegate* unmanaged[Stdcall]<IPersistFile*, uint> AddRef_2;
        internal delegate* unmanaged[Stdcall]<IPersistFile*, uint> Release_3;

        // IPersist::GetClassID, then IPersistFile::IsDirty.
        internal void* GetClassID_4;
        internal void* IsDirty_5;
        internal delegate* unmanaged[Stdcall]<IPersistFile*, PCWSTR, STGM, HRESULT> Load_6;
        internal delegate* unmanaged[Stdcall]<IPersistFile*, PCWSTR, BOOL, HRESULT> Save_7;
    }
}
