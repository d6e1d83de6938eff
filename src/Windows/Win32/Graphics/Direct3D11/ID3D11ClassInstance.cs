/*
 * Wraps a native class-instance COM object in two ways. The struct overlays the object, holds its
 * method-table pointer and calls the three IUnknown slots directly. The nested Interface declares
 * the descriptive getters for use through the runtime's built-in COM interop, on top of the
 * inherited ID3D11DeviceChild interface.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Windows.Win32.Foundation;

namespace Windows.Win32.Graphics.Direct3D11;

[Guid("A6CD7FAA-B0B7-4A2F-9436-8662A65797CB")]
internal unsafe partial struct ID3D11ClassInstance : IComIID
{
    /// <summary>
    /// The native object's first field is its method-table pointer; each wrapper casts it to Vtbl
    /// to find the slot it calls.
    /// </summary>
    private void** lpVtbl;

    internal static readonly Guid IID_Guid = new Guid(0xA6CD7FAA, 0xB0B7, 0x4A2F, 0x94, 0x36, 0x86, 0x62, 0xA6, 0x57, 0x97, 0xCB);

    /// <summary>
    /// Each call passes this struct's own address as the native this pointer. It is only correct
    /// when the struct sits at the native object's address and is reached through a pointer, never
    /// through a copy.
    /// </summary>
    internal HRESULT QueryInterface(Guid* riid, void** ppvObject)
        => ((Vtbl*)lpVtbl)->QueryInterface_1((ID3D11ClassInstance*)Unsafe.AsPointer(ref this), riid, ppvObject);

    internal uint AddRef()
        => ((Vtbl*)lpVtbl)->AddRef_2((ID3D11ClassInstance*)Unsafe.AsPointer(ref this));

    internal uint Release()
        => ((Vtbl*)lpVtbl)->Release_3((ID3D11ClassInstance*)Unsafe.AsPointer(ref this));

    /// <summary>
    /// The method table in the order of the SDK header. Slots that nothing here calls are kept as
    /// plain pointers, so the ones after them keep their places.
    /// </summary>
    internal struct Vtbl
    {
        internal delegate* unmanaged[Stdcall]<ID3D11ClassInstance*, Guid*, void**, HRESULT> QueryInterface_1;
        internal delegate* unmanaged[Stdcall]<ID3D11ClassInstance*, uint> AddRef_2;
        internal delegate* unmanaged[Stdcall]<ID3D11ClassInstance*, uint> Release_3;
    }

    [ComImport]
    [Guid("A6CD7FAA-B0B7-4A2F-9436-8662A65797CB")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface Interface : ID3D11DeviceChild.Interface
    {
        /// <summary>
        /// PreserveSig stops the runtime from treating the result as an HRESULT to turn into an
        /// exception; these methods return nothing natively.
        /// </summary>
        [PreserveSig]
        void GetDesc(D3D11_CLASS_INSTANCE_DESC* pDesc);

        [PreserveSig]
        void GetInstanceName(Windows.Win32.Foundation.PSTR pInstanceName, nuint* pBufferLength);

        [PreserveSig]
        void GetTypeName(Windows.Win32.Foundation.PSTR pTypeName, nuint* pBufferLength);
    }
}
