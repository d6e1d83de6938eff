/*
 * Wraps a native 2D texture pointer as a struct whose first field is the object's method-table
 * pointer, so a pointer to the native object can be read as a pointer to this struct. Each method
 * reads a function pointer from that table by slot and calls it with the struct's own address as
 * the object argument. That address is right only when the struct is reached through the native
 * pointer, not as a copied value.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Windows.Win32.Foundation;

namespace Windows.Win32.Graphics.Direct3D11;

[Guid("6F15AAF2-D208-4E89-9AB4-489535D34F9C")]
internal unsafe partial struct ID3D11Texture2D : IComIID
{
    /// <summary>
    /// Must stay the first and only field, because the struct is laid over the native object.
    /// </summary>
    private void** lpVtbl;

    internal static readonly Guid IID_Guid = new Guid(0x6F15AAF2, 0xD208, 0x4E89, 0x9A, 0xB4, 0x48, 0x95, 0x35, 0xD3, 0x4F, 0x9C);

    internal HRESULT QueryInterface(Guid* riid, void** ppvObject)
        => ((Vtbl*)lpVtbl)->QueryInterface_1((ID3D11Texture2D*)Unsafe.AsPointer(ref this), riid, ppvObject);

    internal uint AddRef()
        => ((Vtbl*)lpVtbl)->AddRef_2((ID3D11Texture2D*)Unsafe.AsPointer(ref this));

    internal uint Release()
        => ((Vtbl*)lpVtbl)->Release_3((ID3D11Texture2D*)Unsafe.AsPointer(ref this));

    /// <summary>
    /// Returns nothing; the native method fills *pDesc, so pDesc must point to writable storage.
    /// </summary>
    internal void GetDesc(D3D11_TEXTURE2D_DESC* pDesc)
        => ((Vtbl*)lpVtbl)->GetDesc_11((ID3D11Texture2D*)Unsafe.AsPointer(ref this), pDesc);

    /// <summary>
    /// The method table in the order of the SDK header. Slots that nothing here calls are kept as
    /// plain pointers, so the ones after them keep their places.
    /// </summary>
    internal struct Vtbl
    {
        internal delegate* unmanaged[Stdcall]<ID3D11Texture2D*, Guid*, void**, HRESULT> QueryInterface_1;
        internal delegate* unmanaged[Stdcall]<ID3D11Texture2D*, uint> AddRef_2;
        internal delegate* unmanaged[Stdcall]<ID3D11Texture2D*, uint> Release_3;
        internal void* GetDevice_4;
        internal void* GetPrivateData_5;
        internal void* SetPrivateData_6;
        internal void* SetPrivateDataInterface_7;
        internal void* GetType_8;
        internal void* SetEvictionPriority_9;
        internal void* GetEvictionPriority_10;
        internal delegate* unmanaged[Stdcall]<ID3D11Texture2D*, D3D11_TEXTURE2D_DESC*, void> GetDesc_11;
    }
}
