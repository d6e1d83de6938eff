/*
 * Lets managed code call a native IDXGIOutput1 and lets native code call a managed one. Each
 * instance method reads the typed function pointer from the slot whose number ends its name,
 * passes the struct's own address as the object argument and returns the HRESULT as is, with no
 * checks on the managed side. PopulateVTable runs the other way, writing the addresses of static
 * methods of the same names into slots 4 to 23. Both directions depend on the slot numbers
 * matching the native interface order.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Windows.Win32.Foundation;
using Windows.Win32.System.Com;

namespace Windows.Win32.Graphics.Dxgi;

/// <summary>
/// The native calls made on IDXGIOutput1, each through its slot of Vtbl, and
/// PopulateVTable, which points the slots of a managed implementation at its forwarding stubs.
/// </summary>
internal unsafe partial struct IDXGIOutput1
{
    /// <summary>
    /// QueryInterface is the one wrapper here below slot 4; on success *ppvObject holds a reference
    /// the caller must Release.
    /// </summary>
    internal /* PreserveSig */ Windows.Win32.Foundation.HRESULT QueryInterface(global::System.Guid* riid, void** ppvObject)
        => ((Vtbl*)lpVtbl)->QueryInterface_1((IDXGIOutput1*)Unsafe.AsPointer(ref this), riid, ppvObject);

    /// <summary>
    /// Stores DataSize bytes read from pData on the native object under the key Name;
    /// GetPrivateData reads them back by the same key.
    /// </summary>
    internal /* PreserveSig */ Windows.Win32.Foundation.HRESULT SetPrivateData(global::System.Guid* Name, uint DataSize, void* pData)
        => ((Vtbl*)lpVtbl)->SetPrivateData_4((IDXGIOutput1*)Unsafe.AsPointer(ref this), Name, DataSize, pData);

    internal /* PreserveSig */ Windows.Win32.Foundation.HRESULT SetPrivateDataInterface(global::System.Guid* Name, /* Optional */ Windows.Win32.System.Com.IUnknown* pUnknown)
        => ((Vtbl*)lpVtbl)->SetPrivateDataInterface_5((IDXGIOutput1*)Unsafe.AsPointer(ref this), Name, pUnknown);

    /// <summary>
    /// *pDataSize goes in as the buffer size and comes back as the stored size.
    /// </summary>
    internal /* PreserveSig */ Windows.Win32.Foundation.HRESULT GetPrivateData(global::System.Guid* Name, uint* pDataSize, void* pData)
        => ((Vtbl*)lpVtbl)->GetPrivateData_6((IDXGIOutput1*)Unsafe.AsPointer(ref this), Name, pDataSize, pData);

    internal /* PreserveSig */ Windows.Win32.Foundation.HRESULT GetParent(global::System.Guid* riid, void** ppParent)
        => ((Vtbl*)lpVtbl)->GetParent_7((IDXGIOutput1*)Unsafe.AsPointer(ref this), riid, ppParent);

    internal /* PreserveSig */ Windows.Win32.Foundation.HRESULT GetDesc(global::Windows.Win32.Graphics.Dxgi.DXGI_OUTPUT_DESC* pDesc)
        => ((Vtbl*)lpVtbl)->GetDesc_8((IDXGIOutput1*)Unsafe.AsPointer(ref this), pDesc);

    /// <summary>
    /// With pDesc null only *pNumModes is written; a second call with a buffer of that many entries
    /// fills it.
    /// </summary>
    internal /* PreserveSig */ Windows.Win32.Foundation.HRESULT GetDisplayModeList(Windows.Win32.Graphics.Dxgi.Common.DXGI_FORMAT EnumFormat, Windows.Win32.Graphics.Dxgi.DXGI_ENUM_MODES Flags, uint* pNumModes, /* Optional */ Windows.Win32.Graphics.Dxgi.Common.DXGI_MODE_DESC* pDesc)
        => ((Vtbl*)lpVtbl)->GetDisplayModeList_9((IDXGIOutput1*)Unsafe.AsPointer(ref this), EnumFormat, Flags, pNumModes, pDesc);

    internal /* PreserveSig */ Windows.Win32.Foundation.HRESULT FindClosestMatchingMode(Windows.Win32.Graphics.Dxgi.Common.DXGI_MODE_DESC* pModeToMatch, Windows.Win32.Graphics.Dxgi.Common.DXGI_MODE_DESC* pClosestMatch, /* Optional */ Windows.Win32.System.Com.IUnknown* pConcernedDevice)
        => ((Vtbl*)lpVtbl)->FindClosestMatchingMode_10((IDXGIOutput1*)Unsafe.AsPointer(ref this), pModeToMatch, pClosestMatch, pConcernedDevice);

    /// <summary>
    /// Wrapper slot numbers jump from 10 to 14; in this file slots 11 to 13 appear only in
    /// PopulateVTable, as do 17, 18, 22 and 23.
    /// </summary>
    internal /* PreserveSig */ Windows.Win32.Foundation.HRESULT GetGammaControlCapabilities(Windows.Win32.Graphics.Dxgi.Common.DXGI_GAMMA_CONTROL_CAPABILITIES* pGammaCaps)
        => ((Vtbl*)lpVtbl)->GetGammaControlCapabilities_14((IDXGIOutput1*)Unsafe.AsPointer(ref this), pGammaCaps);

    internal /* PreserveSig */ Windows.Win32.Foundation.HRESULT SetGammaControl(Windows.Win32.Graphics.Dxgi.Common.DXGI_GAMMA_CONTROL* pArray)
        => ((Vtbl*)lpVtbl)->SetGammaControl_15((IDXGIOutput1*)Unsafe.AsPointer(ref this), pArray);

    internal /* PreserveSig */ Windows.Win32.Foundation.HRESULT GetGammaControl(Windows.Win32.Graphics.Dxgi.Common.DXGI_GAMMA_CONTROL* pArray)
        => ((Vtbl*)lpVtbl)->GetGammaControl_16((IDXGIOutput1*)Unsafe.AsPointer(ref this), pArray);

    internal /* PreserveSig */ Windows.Win32.Foundation.HRESULT GetFrameStatistics(global::Windows.Win32.Graphics.Dxgi.DXGI_FRAME_STATISTICS* pStats)
        => ((Vtbl*)lpVtbl)->GetFrameStatistics_19((IDXGIOutput1*)Unsafe.AsPointer(ref this), pStats);

    /// <summary>
    /// Same count-then-fill use as GetDisplayModeList, but through slot 20 with DXGI_MODE_DESC1
    /// entries.
    /// </summary>
    internal /* PreserveSig */ Windows.Win32.Foundation.HRESULT GetDisplayModeList1(Windows.Win32.Graphics.Dxgi.Common.DXGI_FORMAT EnumFormat, Windows.Win32.Graphics.Dxgi.DXGI_ENUM_MODES Flags, uint* pNumModes, /* Optional */ Windows.Win32.Graphics.Dxgi.DXGI_MODE_DESC1* pDesc)
        => ((Vtbl*)lpVtbl)->GetDisplayModeList1_20((IDXGIOutput1*)Unsafe.AsPointer(ref this), EnumFormat, Flags, pNumModes, pDesc);

    internal /* PreserveSig */ Windows.Win32.Foundation.HRESULT FindClosestMatchingMode1(Windows.Win32.Graphics.Dxgi.DXGI_MODE_DESC1* pModeToMatch, Windows.Win32.Graphics.Dxgi.DXGI_MODE_DESC1* pClosestMatch, /* Optional */ Windows.Win32.System.Com.IUnknown* pConcernedDevice)
        => ((Vtbl*)lpVtbl)->FindClosestMatchingMode1_21((IDXGIOutput1*)Unsafe.AsPointer(ref this), pModeToMatch, pClosestMatch, pConcernedDevice);

    /// <summary>
    /// Slots 1 to 3 are left as they are, so QueryInterface, AddRef and Release have to be in the
    /// table by other means before native code calls through it.
    /// </summary>
    static void IVTable<IDXGIOutput1, Vtbl>.PopulateVTable(Vtbl* vtable)
    {
        // A slot takes only a plain function pointer, so each &Name resolves to a static method of
        // that name, which receives the object pointer as an argument; the field named on the
        // left, not the line order, decides the slot.
        vtable->SetPrivateData_4 = &SetPrivateData;
        vtable->SetPrivateDataInterface_5 = &SetPrivateDataInterface;
        vtable->GetPrivateData_6 = &GetPrivateData;
        vtable->GetParent_7 = &GetParent;
        vtable->GetDesc_8 = &GetDesc;
        vtable->GetDisplayModeList_9 = &GetDisplayModeList;
        vtable->FindClosestMatchingMode_10 = &FindClosestMatchingMode;
        vtable->WaitForVBlank_11 = &WaitForVBlank;
        vtable->TakeOwnership_12 = &TakeOwnership;
        vtable->ReleaseOwnership_13 = &ReleaseOwnership;
        vtable->GetGammaControlCapabilities_14 = &GetGammaControlCapabilities;
        vtable->SetGammaControl_15 = &SetGammaControl;
        vtable->GetGammaControl_16 = &GetGammaControl;
        vtable->SetDisplaySurface_17 = &SetDisplaySurface;
        vtable->GetDisplaySurfaceData_18 = &GetDisplaySurfaceData;
        vtable->GetFrameStatistics_19 = &GetFrameStatistics;
        vtable->GetDisplayModeList1_20 = &GetDisplayModeList1;
        vtable->FindClosestMatchingMode1_21 = &FindClosestMatchingMode1;
        vtable->GetDisplaySurfaceData1_22 = &GetDisplaySurfaceData1;
        // Slot 23 ends this table; the IDXGIOutput2 table in the next file goes on at
        // SupportsOverlays_24.
        vtable->DuplicateOutput_23 = &DuplicateOutput;
    }
}
