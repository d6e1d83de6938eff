/*
 * Gives IDXGIOutput4 the same bridge, covering the IDXGIOutput3 slot and one of its own. Instance
 * methods call slots 1, 4 to 10, 14 to 16 and 19 to 26 through Vtbl with the struct's address as
 * the object argument, returning the native HRESULT without checking it. PopulateVTable fills
 * slots 4 to 26 with the static methods of matching names; slot 25, CheckOverlaySupport, is the
 * one IDXGIOutput3 adds after the 24 of IDXGIOutput2, and 26 is the one added here.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Windows.Win32.Foundation;

namespace Windows.Win32.Graphics.Dxgi;

/// <summary>
/// The native calls made on IDXGIOutput4, each through its slot of Vtbl, and
/// PopulateVTable, which points the slots of a managed implementation at its forwarding stubs.
/// </summary>
internal unsafe partial struct IDXGIOutput4
{
    /// <summary>
    /// The reference that a successful call leaves in *ppvObject belongs to the caller.
    /// </summary>
    internal HRESULT QueryInterface(global::System.Guid* riid, void** ppvObject)
        => ((Vtbl*)lpVtbl)->QueryInterface_1((IDXGIOutput4*)Unsafe.AsPointer(ref this), riid, ppvObject);

    /// <summary>
    /// Name is the key for the stored bytes; DataSize bytes are read from pData.
    /// </summary>
    internal HRESULT SetPrivateData(Guid* Name, uint DataSize, void* pData)
        => ((Vtbl*)lpVtbl)->SetPrivateData_4((IDXGIOutput4*)Unsafe.AsPointer(ref this), Name, DataSize, pData);

    internal HRESULT SetPrivateDataInterface(Guid* Name, Windows.Win32.System.Com.IUnknown* pUnknown)
        => ((Vtbl*)lpVtbl)->SetPrivateDataInterface_5((IDXGIOutput4*)Unsafe.AsPointer(ref this), Name, pUnknown);

    /// <summary>
    /// pDataSize carries the buffer size in and the stored size out.
    /// </summary>
    internal HRESULT GetPrivateData(Guid* Name, uint* pDataSize, void* pData)
        => ((Vtbl*)lpVtbl)->GetPrivateData_6((IDXGIOutput4*)Unsafe.AsPointer(ref this), Name, pDataSize, pData);

    internal HRESULT GetParent(Guid* riid, void** ppParent)
        => ((Vtbl*)lpVtbl)->GetParent_7((IDXGIOutput4*)Unsafe.AsPointer(ref this), riid, ppParent);

    internal HRESULT GetDesc(DXGI_OUTPUT_DESC* pDesc)
        => ((Vtbl*)lpVtbl)->GetDesc_8((IDXGIOutput4*)Unsafe.AsPointer(ref this), pDesc);

    internal HRESULT GetDisplayModeList(Windows.Win32.Graphics.Dxgi.Common.DXGI_FORMAT EnumFormat, DXGI_ENUM_MODES Flags, uint* pNumModes, Windows.Win32.Graphics.Dxgi.Common.DXGI_MODE_DESC* pDesc)
        => ((Vtbl*)lpVtbl)->GetDisplayModeList_9((IDXGIOutput4*)Unsafe.AsPointer(ref this), EnumFormat, Flags, pNumModes, pDesc);

    /// <summary>
    /// pConcernedDevice may be null; pClosestMatch receives the mode chosen for pModeToMatch.
    /// </summary>
    internal HRESULT FindClosestMatchingMode(Windows.Win32.Graphics.Dxgi.Common.DXGI_MODE_DESC* pModeToMatch, Windows.Win32.Graphics.Dxgi.Common.DXGI_MODE_DESC* pClosestMatch, Windows.Win32.System.Com.IUnknown* pConcernedDevice)
        => ((Vtbl*)lpVtbl)->FindClosestMatchingMode_10((IDXGIOutput4*)Unsafe.AsPointer(ref this), pModeToMatch, pClosestMatch, pConcernedDevice);

    internal HRESULT GetGammaControlCapabilities(Windows.Win32.Graphics.Dxgi.Common.DXGI_GAMMA_CONTROL_CAPABILITIES* pGammaCaps)
        => ((Vtbl*)lpVtbl)->GetGammaControlCapabilities_14((IDXGIOutput4*)Unsafe.AsPointer(ref this), pGammaCaps);

    internal HRESULT SetGammaControl(Windows.Win32.Graphics.Dxgi.Common.DXGI_GAMMA_CONTROL* pArray)
        => ((Vtbl*)lpVtbl)->SetGammaControl_15((IDXGIOutput4*)Unsafe.AsPointer(ref this), pArray);

    internal HRESULT GetGammaControl(Windows.Win32.Graphics.Dxgi.Common.DXGI_GAMMA_CONTROL* pArray)
        => ((Vtbl*)lpVtbl)->GetGammaControl_16((IDXGIOutput4*)Unsafe.AsPointer(ref this), pArray);

    /// <summary>
    /// Slot 19 follows 16 because 17 and 18 appear only in PopulateVTable.
    /// </summary>
    internal HRESULT GetFrameStatistics(DXGI_FRAME_STATISTICS* pStats)
        => ((Vtbl*)lpVtbl)->GetFrameStatistics_19((IDXGIOutput4*)Unsafe.AsPointer(ref this), pStats);

    internal HRESULT GetDisplayModeList1(Windows.Win32.Graphics.Dxgi.Common.DXGI_FORMAT EnumFormat, DXGI_ENUM_MODES Flags, uint* pNumModes, DXGI_MODE_DESC1* pDesc)
        => ((Vtbl*)lpVtbl)->GetDisplayModeList1_20((IDXGIOutput4*)Unsafe.AsPointer(ref this), EnumFormat, Flags, pNumModes, pDesc);

    internal HRESULT FindClosestMatchingMode1(DXGI_MODE_DESC1* pModeToMatch, DXGI_MODE_DESC1* pClosestMatch, Windows.Win32.System.Com.IUnknown* pConcernedDevice)
        => ((Vtbl*)lpVtbl)->FindClosestMatchingMode1_21((IDXGIOutput4*)Unsafe.AsPointer(ref this), pModeToMatch, pClosestMatch, pConcernedDevice);

    /// <summary>
    /// Writes support flags into *pFlags for EnumFormat as judged for pConcernedDevice; read them
    /// only after a success HRESULT.
    /// </summary>
    internal HRESULT CheckOverlaySupport(Windows.Win32.Graphics.Dxgi.Common.DXGI_FORMAT EnumFormat, Windows.Win32.System.Com.IUnknown* pConcernedDevice, uint* pFlags)
        => ((Vtbl*)lpVtbl)->CheckOverlaySupport_25((IDXGIOutput4*)Unsafe.AsPointer(ref this), EnumFormat, pConcernedDevice, pFlags);

    /// <summary>
    /// Like CheckOverlaySupport, but judges a format and color space pair, through slot 26.
    /// </summary>
    internal HRESULT CheckOverlayColorSpaceSupport(Windows.Win32.Graphics.Dxgi.Common.DXGI_FORMAT Format, Windows.Win32.Graphics.Dxgi.Common.DXGI_COLOR_SPACE_TYPE ColorSpace, Windows.Win32.System.Com.IUnknown* pConcernedDevice, uint* pFlags)
        => ((Vtbl*)lpVtbl)->CheckOverlayColorSpaceSupport_26((IDXGIOutput4*)Unsafe.AsPointer(ref this), Format, ColorSpace, pConcernedDevice, pFlags);

    /// <summary>
    /// Slots 1 to 3 are not written; each other slot from 4 to 26 gets exactly one line, and the
    /// field named, not the line's place, picks the slot.
    /// </summary>
    static void IVTable<IDXGIOutput4, Vtbl>.PopulateVTable(Vtbl* vtable)
    {
        vtable->SetPrivateData_4 = &SetPrivateData;
        vtable->SetPrivateDataInterface_5 = &SetPrivateDataInterface;
        vtable->GetPrivateData_6 = &GetPrivateData;
        vtable->GetParent_7 = &GetParent;
        vtable->GetDesc_8 = &GetDesc;
        vtable->GetDisplayModeList_9 = &GetDisplayModeList;
        vtable->FindClosestMatchingMode_10 = &FindClosestMatchingMode;
        // Slots 11 to 13, and 17, 18, 22, 23 and 24, appear only in this method, filled so the
        // table is set throughout from slot 4 on.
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
        vtable->DuplicateOutput_23 = &DuplicateOutput;
        vtable->SupportsOverlays_24 = &SupportsOverlays;
        vtable->CheckOverlaySupport_25 = &CheckOverlaySupport;
        // Slot 26 is the last one this table fills.
        vtable->CheckOverlayColorSpaceSupport_26 = &CheckOverlayColorSpaceSupport;
    }
}
