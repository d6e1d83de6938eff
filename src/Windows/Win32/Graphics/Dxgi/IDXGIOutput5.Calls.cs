/*
 * Gives IDXGIOutput5 the same bridge, using fully qualified type names throughout since only
 * System.Runtime.CompilerServices is imported. Instance methods call slot 1 and the numbered slots
 * up to 27 through Vtbl with the struct's address as the object argument and return the HRESULT
 * untouched. PopulateVTable fills slots 4 to 27 with the static methods of matching names. Slot
 * 27, DuplicateOutput1, is the one added over IDXGIOutput4, and it hands back a new duplication
 * object through an out pointer.
 */
using System.Runtime.CompilerServices;

namespace Windows.Win32.Graphics.Dxgi;

/// <summary>
/// The native calls made on IDXGIOutput5, each through its slot of Vtbl, and
/// PopulateVTable, which points the slots of a managed implementation at its forwarding stubs.
/// </summary>
internal unsafe partial struct IDXGIOutput5
{
    /// <summary>
    /// *ppvObject receives an added reference on success; the caller releases it.
    /// </summary>
    internal global::Windows.Win32.Foundation.HRESULT QueryInterface(global::System.Guid* riid, void** ppvObject)
        => ((Vtbl*)lpVtbl)->QueryInterface_1((IDXGIOutput5*)Unsafe.AsPointer(ref this), riid, ppvObject);

    /// <summary>
    /// Stores DataSize bytes read from pData under the key Name; nothing on the managed side checks
    /// that pData spans that many bytes.
    /// </summary>
    internal global::Windows.Win32.Foundation.HRESULT SetPrivateData(global::System.Guid* Name, uint DataSize, void* pData)
        => ((Vtbl*)lpVtbl)->SetPrivateData_4((IDXGIOutput5*)Unsafe.AsPointer(ref this), Name, DataSize, pData);

    internal global::Windows.Win32.Foundation.HRESULT SetPrivateDataInterface(global::System.Guid* Name, global::Windows.Win32.System.Com.IUnknown* pUnknown)
        => ((Vtbl*)lpVtbl)->SetPrivateDataInterface_5((IDXGIOutput5*)Unsafe.AsPointer(ref this), Name, pUnknown);

    internal global::Windows.Win32.Foundation.HRESULT GetPrivateData(global::System.Guid* Name, uint* pDataSize, void* pData)
        => ((Vtbl*)lpVtbl)->GetPrivateData_6((IDXGIOutput5*)Unsafe.AsPointer(ref this), Name, pDataSize, pData);

    internal global::Windows.Win32.Foundation.HRESULT GetParent(global::System.Guid* riid, void** ppParent)
        => ((Vtbl*)lpVtbl)->GetParent_7((IDXGIOutput5*)Unsafe.AsPointer(ref this), riid, ppParent);

    /// <summary>
    /// Writes a whole DXGI_OUTPUT_DESC into pDesc; read it only after a success HRESULT.
    /// </summary>
    internal global::Windows.Win32.Foundation.HRESULT GetDesc(global::Windows.Win32.Graphics.Dxgi.DXGI_OUTPUT_DESC* pDesc)
        => ((Vtbl*)lpVtbl)->GetDesc_8((IDXGIOutput5*)Unsafe.AsPointer(ref this), pDesc);

    /// <summary>
    /// Call once with pDesc null to get the count in *pNumModes, then again with that many entries;
    /// for example a count of 12 needs room for 12 DXGI_MODE_DESC values.
    /// </summary>
    internal global::Windows.Win32.Foundation.HRESULT GetDisplayModeList(global::Windows.Win32.Graphics.Dxgi.Common.DXGI_FORMAT EnumFormat, global::Windows.Win32.Graphics.Dxgi.DXGI_ENUM_MODES Flags, uint* pNumModes, global::Windows.Win32.Graphics.Dxgi.Common.DXGI_MODE_DESC* pDesc)
        => ((Vtbl*)lpVtbl)->GetDisplayModeList_9((IDXGIOutput5*)Unsafe.AsPointer(ref this), EnumFormat, Flags, pNumModes, pDesc);

    /// <summary>
    /// pConcernedDevice may be null; the closest mode is written to pClosestMatch.
    /// </summary>
    internal global::Windows.Win32.Foundation.HRESULT FindClosestMatchingMode(global::Windows.Win32.Graphics.Dxgi.Common.DXGI_MODE_DESC* pModeToMatch, global::Windows.Win32.Graphics.Dxgi.Common.DXGI_MODE_DESC* pClosestMatch, global::Windows.Win32.System.Com.IUnknown* pConcernedDevice)
        => ((Vtbl*)lpVtbl)->FindClosestMatchingMode_10((IDXGIOutput5*)Unsafe.AsPointer(ref this), pModeToMatch, pClosestMatch, pConcernedDevice);

    internal global::Windows.Win32.Foundation.HRESULT GetGammaControlCapabilities(global::Windows.Win32.Graphics.Dxgi.Common.DXGI_GAMMA_CONTROL_CAPABILITIES* pGammaCaps)
        => ((Vtbl*)lpVtbl)->GetGammaControlCapabilities_14((IDXGIOutput5*)Unsafe.AsPointer(ref this), pGammaCaps);

    internal global::Windows.Win32.Foundation.HRESULT SetGammaControl(global::Windows.Win32.Graphics.Dxgi.Common.DXGI_GAMMA_CONTROL* pArray)
        => ((Vtbl*)lpVtbl)->SetGammaControl_15((IDXGIOutput5*)Unsafe.AsPointer(ref this), pArray);

    internal global::Windows.Win32.Foundation.HRESULT GetGammaControl(global::Windows.Win32.Graphics.Dxgi.Common.DXGI_GAMMA_CONTROL* pArray)
        => ((Vtbl*)lpVtbl)->GetGammaControl_16((IDXGIOutput5*)Unsafe.AsPointer(ref this), pArray);

    /// <summary>
    /// Slots 17 and 18 sit between GetGammaControl_16 and this slot 19 and appear only in
    /// PopulateVTable.
    /// </summary>
    internal global::Windows.Win32.Foundation.HRESULT GetFrameStatistics(global::Windows.Win32.Graphics.Dxgi.DXGI_FRAME_STATISTICS* pStats)
        => ((Vtbl*)lpVtbl)->GetFrameStatistics_19((IDXGIOutput5*)Unsafe.AsPointer(ref this), pStats);

    internal global::Windows.Win32.Foundation.HRESULT GetDisplayModeList1(global::Windows.Win32.Graphics.Dxgi.Common.DXGI_FORMAT EnumFormat, global::Windows.Win32.Graphics.Dxgi.DXGI_ENUM_MODES Flags, uint* pNumModes, global::Windows.Win32.Graphics.Dxgi.DXGI_MODE_DESC1* pDesc)
        => ((Vtbl*)lpVtbl)->GetDisplayModeList1_20((IDXGIOutput5*)Unsafe.AsPointer(ref this), EnumFormat, Flags, pNumModes, pDesc);

    internal global::Windows.Win32.Foundation.HRESULT FindClosestMatchingMode1(global::Windows.Win32.Graphics.Dxgi.DXGI_MODE_DESC1* pModeToMatch, global::Windows.Win32.Graphics.Dxgi.DXGI_MODE_DESC1* pClosestMatch, global::Windows.Win32.System.Com.IUnknown* pConcernedDevice)
        => ((Vtbl*)lpVtbl)->FindClosestMatchingMode1_21((IDXGIOutput5*)Unsafe.AsPointer(ref this), pModeToMatch, pClosestMatch, pConcernedDevice);

    /// <summary>
    /// Slot 25 in the chain: the one IDXGIOutput3 adds after the 24 slots of IDXGIOutput2.
    /// </summary>
    internal global::Windows.Win32.Foundation.HRESULT CheckOverlaySupport(global::Windows.Win32.Graphics.Dxgi.Common.DXGI_FORMAT EnumFormat, global::Windows.Win32.System.Com.IUnknown* pConcernedDevice, uint* pFlags)
        => ((Vtbl*)lpVtbl)->CheckOverlaySupport_25((IDXGIOutput5*)Unsafe.AsPointer(ref this), EnumFormat, pConcernedDevice, pFlags);

    internal global::Windows.Win32.Foundation.HRESULT CheckOverlayColorSpaceSupport(global::Windows.Win32.Graphics.Dxgi.Common.DXGI_FORMAT Format, global::Windows.Win32.Graphics.Dxgi.Common.DXGI_COLOR_SPACE_TYPE ColorSpace, global::Windows.Win32.System.Com.IUnknown* pConcernedDevice, uint* pFlags)
        => ((Vtbl*)lpVtbl)->CheckOverlayColorSpaceSupport_26((IDXGIOutput5*)Unsafe.AsPointer(ref this), Format, ColorSpace, pConcernedDevice, pFlags);

    /// <summary>
    /// Native code reads SupportedFormatsCount entries from pSupportedFormats, so with a count of 2
    /// it reads pSupportedFormats[0] and [1]; on success *ppOutputDuplication holds a new
    /// IDXGIOutputDuplication reference the caller must Release.
    /// </summary>
    internal global::Windows.Win32.Foundation.HRESULT DuplicateOutput1(global::Windows.Win32.System.Com.IUnknown* pDevice, uint Flags, uint SupportedFormatsCount, global::Windows.Win32.Graphics.Dxgi.Common.DXGI_FORMAT* pSupportedFormats, global::Windows.Win32.Graphics.Dxgi.IDXGIOutputDuplication** ppOutputDuplication)
        => ((Vtbl*)lpVtbl)->DuplicateOutput1_27((IDXGIOutput5*)Unsafe.AsPointer(ref this), pDevice, Flags, SupportedFormatsCount, pSupportedFormats, ppOutputDuplication);

    /// <summary>
    /// Slots 1 to 3 stay as the caller left them; each line writes one named field, so the order of
    /// lines has no effect on the layout.
    /// </summary>
    static void IVTable<IDXGIOutput5, Vtbl>.PopulateVTable(Vtbl* vtable)
    {
        vtable->SetPrivateData_4 = &SetPrivateData;
        vtable->SetPrivateDataInterface_5 = &SetPrivateDataInterface;
        vtable->GetPrivateData_6 = &GetPrivateData;
        vtable->GetParent_7 = &GetParent;
        vtable->GetDesc_8 = &GetDesc;
        vtable->GetDisplayModeList_9 = &GetDisplayModeList;
        vtable->FindClosestMatchingMode_10 = &FindClosestMatchingMode;
        // Slots 11 to 13 appear only here, filled so native callers find every slot from 4 to 27
        // set.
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
        // DuplicateOutput_23 and DuplicateOutput1_27 are separate slots, each pointing at its own
        // static method.
        vtable->DuplicateOutput_23 = &DuplicateOutput;
        vtable->SupportsOverlays_24 = &SupportsOverlays;
        vtable->CheckOverlaySupport_25 = &CheckOverlaySupport;
        vtable->CheckOverlayColorSpaceSupport_26 = &CheckOverlayColorSpaceSupport;
        // Slot 27 is the last entry filled here.
        vtable->DuplicateOutput1_27 = &DuplicateOutput1;
    }
}
