/*
 * Holds the vtable pointer of a native media type and exposes only its three IUnknown slots.
 * Reference counting and QueryInterface therefore work directly on it, and everything else goes
 * through other interfaces.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Windows.Win32.Foundation;
using Windows.Win32.System.Com;
using Windows.Win32.System.Com.StructuredStorage;

namespace Windows.Win32.Media.MediaFoundation;

/// <summary>A media format (mfobjects.h); its fields are the MF_MT_* attributes, read and set through IMFAttributes.</summary>
[Guid("44AE0FA8-EA31-4109-8D2E-4CAE4997C555")]
internal unsafe partial struct IMFMediaType : IComIID
{
    private void** lpVtbl;

    internal static readonly Guid IID_Guid = new Guid(0x44AE0FA8, 0xEA31, 0x4109, 0x8D, 0x2E, 0x4C, 0xAE, 0x49, 0x97, 0xC5, 0x55);

    /// <summary>
    /// The MF_MT_* values are reached by calling QueryInterface with IMFAttributes.IID_Guid and
    /// using the returned attribute store, which must later be released.
    /// </summary>
    internal HRESULT QueryInterface(Guid* riid, void** ppvObject)
        => ((Vtbl*)lpVtbl)->QueryInterface_1((IMFMediaType*)Unsafe.AsPointer(ref this), riid, ppvObject);

    internal uint AddRef()
        => ((Vtbl*)lpVtbl)->AddRef_2((IMFMediaType*)Unsafe.AsPointer(ref this));

    internal uint Release()
        => ((Vtbl*)lpVtbl)->Release_3((IMFMediaType*)Unsafe.AsPointer(ref this));

    internal struct Vtbl
    {
        internal delegate* unmanaged[Stdcall]<IMFMediaType*, Guid*, void**, HRESULT> QueryInterface_1;
        internal delegate* unmanaged[Stdcall]<IMFMediaType*, uint> AddRef_2;
        internal delegate* unmanaged[Stdcall]<IMFMediaType*, uint> Release_3;
    }
}
