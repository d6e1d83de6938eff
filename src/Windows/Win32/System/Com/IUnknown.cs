using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Windows.Win32.Foundation;

namespace Windows.Win32.System.Com;

/// <summary>
/// The root COM interface (unknwn.h): QueryInterface, AddRef and Release, slots 1 to 3 of every vtable.
/// </summary>
[Guid("00000000-0000-0000-C000-000000000046")]
internal unsafe partial struct IUnknown : IComIID
{
    private void** lpVtbl;

    internal static readonly Guid IID_Guid = new Guid(0x00000000, 0x0000, 0x0000, 0xC0, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x46);

    /// <summary>
    /// lpVtbl[0], [1] and [2] are the Vtbl fields QueryInterface_1, AddRef_2 and Release_3.
    /// </summary>
    internal HRESULT QueryInterface(Guid* riid, void** ppvObject)
        => ((delegate* unmanaged[Stdcall]<IUnknown*, Guid*, void**, HRESULT>)lpVtbl[0])((IUnknown*)Unsafe.AsPointer(ref this), riid, ppvObject);

    /// <summary>
    /// The IID is T's [Guid] attribute, read through typeof(T).GUID, so T must carry its
    /// interface's Guid. COM sets the result to null on failure.
    /// </summary>
    internal HRESULT QueryInterface<T>(out T* ppvObject)
        where T : unmanaged
    {
        Guid riid = typeof(T).GUID;
        void* pv;
        HRESULT hr = QueryInterface(&riid, &pv);
        ppvObject = (T*)pv;
        return hr;
    }

    internal uint AddRef()
        => ((delegate* unmanaged[Stdcall]<IUnknown*, uint>)lpVtbl[1])((IUnknown*)Unsafe.AsPointer(ref this));

    /// <summary>
    /// The returned count is for debugging only; after the last Release the object may be freed, so
    /// the pointer must not be used again.
    /// </summary>
    internal uint Release()
        => ((delegate* unmanaged[Stdcall]<IUnknown*, uint>)lpVtbl[2])((IUnknown*)Unsafe.AsPointer(ref this));

    internal struct Vtbl
    {
        internal delegate* unmanaged[Stdcall]<IUnknown*, Guid*, void**, HRESULT> QueryInterface_1;
        internal delegate* unmanaged[Stdcall]<IUnknown*, uint> AddRef_2;
        internal delegate* unmanaged[Stdcall]<IUnknown*, uint> Release_3;
    }

    [ComImport]
    [Guid("00000000-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface Interface
    {
    }
}
