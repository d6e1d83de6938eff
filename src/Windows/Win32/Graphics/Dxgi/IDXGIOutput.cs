/*
 * Wraps a native DXGI output as a struct holding lpVtbl, the pointer to the native method table,
 * so a pointer to this struct can stand for the native object. Each wrapper reads a function
 * pointer from Vtbl and calls it with the struct's own address as the object argument, returning
 * the native result unchanged. The nested Interface declares the output methods again for the
 * runtime's built-in COM interop, extending the IDXGIObject one.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Windows.Win32.Foundation;

namespace Windows.Win32.Graphics.Dxgi;

/// <summary>
/// A display connected to an adapter.
/// </summary>
[Guid("AE02EEDB-C735-4690-8D52-5A8DC20213AA")]
internal unsafe partial struct IDXGIOutput : IComIID
{
    /// <summary>
    /// Native code reads the object's first pointer-sized field as its method table, and every
    /// wrapper here casts this field to Vtbl*, so it has to stay at offset zero.
    /// </summary>
    private void** lpVtbl;

    internal static readonly Guid IID_Guid = new Guid(0xAE02EEDB, 0xC735, 0x4690, 0x8D, 0x52, 0x5A, 0x8D, 0xC2, 0x02, 0x13, 0xAA);

    internal HRESULT QueryInterface(Guid* riid, void** ppvObject)
        => ((Vtbl*)lpVtbl)->QueryInterface_1((IDXGIOutput*)Unsafe.AsPointer(ref this), riid, ppvObject);

    internal uint AddRef()
        => ((Vtbl*)lpVtbl)->AddRef_2((IDXGIOutput*)Unsafe.AsPointer(ref this));

    internal uint Release()
        => ((Vtbl*)lpVtbl)->Release_3((IDXGIOutput*)Unsafe.AsPointer(ref this));

    /// <summary>
    /// Unsafe.AsPointer(ref this) passes this struct's address, which is the native object only
    /// when the struct is reached through a pointer to it and not through a copy.
    /// </summary>
    internal HRESULT GetDesc(DXGI_OUTPUT_DESC* pDesc)
        => ((Vtbl*)lpVtbl)->GetDesc_8((IDXGIOutput*)Unsafe.AsPointer(ref this), pDesc);

    /// <summary>
    /// The description is written into pDesc even when the call fails, so callers check the
    /// HRESULT first.
    /// </summary>
    internal HRESULT GetDesc(out DXGI_OUTPUT_DESC pDesc)
    {
        // fixed pins the caller's storage, since an out parameter can refer to a field of a
        // movable object, and native code writes the description straight into it.
        fixed (DXGI_OUTPUT_DESC* pDescLocal = &pDesc)
        {
            return GetDesc(pDescLocal);
        }
    }

    /// <summary>
    /// The method table in the order of the SDK header. Slots that nothing here calls are kept as
    /// plain pointers, so the ones after them keep their places.
    /// </summary>
    internal struct Vtbl
    {
        internal delegate* unmanaged[Stdcall]<IDXGIOutput*, Guid*, void**, HRESULT> QueryInterface_1;
        internal delegate* unmanaged[Stdcall]<IDXGIOutput*, uint> AddRef_2;
        internal delegate* unmanaged[Stdcall]<IDXGIOutput*, uint> Release_3;
        /// <summary>
        /// Each void* is one pointer wide like the typed slots, so GetDesc_8 sits seven pointers
        /// in: 56 bytes on 64-bit, 28 on 32-bit.
        /// </summary>
        internal void* SetPrivateData_4;
        internal void* SetPrivateDataInterface_5;
        internal void* GetPrivateData_6;
        internal void* GetParent_7;
        internal delegate* unmanaged[Stdcall]<IDXGIOutput*, DXGI_OUTPUT_DESC*, HRESULT> GetDesc_8;
    }

    [ComImport]
    [Guid("AE02EEDB-C735-4690-8D52-5A8DC20213AA")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface Interface : IDXGIObject.Interface
    {
        [PreserveSig]
        HRESULT GetDesc(DXGI_OUTPUT_DESC* pDesc);

        [PreserveSig]
        HRESULT GetDisplayModeList(Windows.Win32.Graphics.Dxgi.Common.DXGI_FORMAT EnumFormat, DXGI_ENUM_MODES Flags, uint* pNumModes, Windows.Win32.Graphics.Dxgi.Common.DXGI_MODE_DESC* pDesc);

        [PreserveSig]
        HRESULT FindClosestMatchingMode(Windows.Win32.Graphics.Dxgi.Common.DXGI_MODE_DESC* pModeToMatch, Windows.Win32.Graphics.Dxgi.Common.DXGI_MODE_DESC* pClosestMatch, Windows.Win32.System.Com.IUnknown* pConcernedDevice);

        [PreserveSig]
        HRESULT GetGammaControlCapabilities(Windows.Win32.Graphics.Dxgi.Common.DXGI_GAMMA_CONTROL_CAPABILITIES* pGammaCaps);

        [PreserveSig]
        HRESULT SetGammaControl(Windows.Win32.Graphics.Dxgi.Common.DXGI_GAMMA_CONTROL* pArray);

        [PreserveSig]
        HRESULT GetGammaControl(Windows.Win32.Graphics.Dxgi.Common.DXGI_GAMMA_CONTROL* pArray);

        [PreserveSig]
        HRESULT GetFrameStatistics(DXGI_FRAME_STATISTICS* pStats);
    }
}
