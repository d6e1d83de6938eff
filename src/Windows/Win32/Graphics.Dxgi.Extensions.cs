/*
 * Lets C# call DXGI COM interface methods through extension methods that take in, out and ref
 * parameters and spans instead of raw pointers. Each wrapper pins its managed arguments with fixed
 * and passes the resulting pointers, plus any length taken from a span, to the matching method on
 * the interface's Interface type. It returns the HRESULT untouched, so the caller must test for
 * success or failure. Static classes group the wrappers by interface: the private data and parent
 * helpers appear in every class, and factories, outputs, adapters and devices get extra members.
 * No state is shared between calls.
 */
namespace Windows.Win32
{
//
// Ihave exported just the ones we need because CsWin32 produces too much
// https://github.com/microsoft/CsWin32
//

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
internal static class Graphics_Dxgi_IDXGIObject_Extensions
{
    /// <summary>
    /// Stores the caller's bytes on the object under a GUID key. The size argument is the span
    /// length cast to uint, so a 16-byte span sends 16 and the native side reads 16 bytes from the
    /// pinned start. An empty span pins to a null reference, so the call gets a null pointer and
    /// size 0. The attribute ranks this overload above lower-ranked applicable candidates, so the
    /// compiler prefers it when both fit.
    /// </summary>
    [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
    internal static unsafe global::Windows.Win32.Foundation.HRESULT SetPrivateData(this global::Windows.Win32.Graphics.Dxgi.IDXGIObject.Interface @this, in global::System.Guid Name, global::System.ReadOnlySpan<byte> pData){ fixed (byte* pData_ = &pData.GetPinnableReference()) fixed (global::System.Guid* _Name_local = &Name) { return @this.SetPrivateData(_Name_local, (uint)(pData.Length), pData_); } }
    /// <summary>
    /// Only the GUID key needs pinning here. pUnknown is already a raw pointer and is forwarded
    /// unchanged; it is marked optional, so null may be passed.
    /// </summary>
    internal static unsafe global::Windows.Win32.Foundation.HRESULT SetPrivateDataInterface(this global::Windows.Win32.Graphics.Dxgi.IDXGIObject.Interface @this, in global::System.Guid Name, [global::System.Runtime.InteropServices.Optional] global::Windows.Win32.System.Com.IUnknown* pUnknown){ fixed (global::System.Guid* Name_ = &Name) { return @this.SetPrivateDataInterface(Name_, pUnknown); } }
    /// <summary>
    /// Unlike SetPrivateData, the buffer size does not come from the span, and pData.Length is
    /// never used. pDataSize is pinned and passed by address, so the native side can read it and
    /// write back through it. The caller must keep pDataSize no larger than the span, for example
    /// 32 for a 32-byte buffer, because that value is the only capacity the native side is told.
    /// </summary>
    internal static unsafe global::Windows.Win32.Foundation.HRESULT GetPrivateData(this global::Windows.Win32.Graphics.Dxgi.IDXGIObject.Interface @this, in global::System.Guid Name, ref uint pDataSize, global::System.Span<byte> pData){ fixed (byte* pData_ = &pData.GetPinnableReference()) fixed (uint* _pDataSize_local = &pDataSize) fixed (global::System.Guid* _Name_local = &Name) { return @this.GetPrivateData(_Name_local, _pDataSize_local, pData_); } }
    /// <summary>
    /// The interface id comes from typeof(T).GUID, so T must be a type whose GUID is the id of the
    /// wanted interface. ppParent is set to null first: this satisfies the out rule and leaves null
    /// if the native call writes nothing. The local is then pinned so its address can be passed as
    /// void**. By COM convention, a returned interface carries a reference that the caller must
    /// release.
    /// </summary>
    [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
    internal static unsafe global::Windows.Win32.Foundation.HRESULT GetParent<T>(this global::Windows.Win32.Graphics.Dxgi.IDXGIObject.Interface @this, out T* ppParent) where T : unmanaged{ var riid = typeof(T).GUID; ppParent = default; fixed (T** ppParent_ = &ppParent) { var __result = @this.GetParent(&riid, (void**)ppParent_); return __result; } }
}

/// <summary>
/// Wrappers for the factory interface: the object-level helpers again, plus window association
/// lookup and swap chain creation.
/// </summary>
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
internal static class Graphics_Dxgi_IDXGIFactory_Extensions
{
    /// <summary>
    /// Same shape as the object-level SetPrivateData: the length comes from the span, an empty span
    /// becomes a null pointer with size 0, and the HRESULT is returned unchanged.
    /// </summary>
    [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
    internal static unsafe global::Windows.Win32.Foundation.HRESULT SetPrivateData(this global::Windows.Win32.Graphics.Dxgi.IDXGIFactory.Interface @this, in global::System.Guid Name, global::System.ReadOnlySpan<byte> pData){ fixed (byte* pData_ = &pData.GetPinnableReference()) fixed (global::System.Guid* _Name_local = &Name) { return @this.SetPrivateData(_Name_local, (uint)(pData.Length), pData_); } }
    /// <summary>
    /// Pins the key GUID and forwards the optional interface pointer, which may be null, unchanged.
    /// </summary>
    internal static unsafe global::Windows.Win32.Foundation.HRESULT SetPrivateDataInterface(this global::Windows.Win32.Graphics.Dxgi.IDXGIFactory.Interface @this, in global::System.Guid Name, [global::System.Runtime.InteropServices.Optional] global::Windows.Win32.System.Com.IUnknown* pUnknown){ fixed (global::System.Guid* Name_ = &Name) { return @this.SetPrivateDataInterface(Name_, pUnknown); } }
    /// <summary>
    /// pDataSize passes both ways through its pinned address and is independent of the span length,
    /// so the two must agree before the call.
    /// </summary>
    internal static unsafe global::Windows.Win32.Foundation.HRESULT GetPrivateData(this global::Windows.Win32.Graphics.Dxgi.IDXGIFactory.Interface @this, in global::System.Guid Name, ref uint pDataSize, global::System.Span<byte> pData){ fixed (byte* pData_ = &pData.GetPinnableReference()) fixed (uint* _pDataSize_local = &pDataSize) fixed (global::System.Guid* _Name_local = &Name) { return @this.GetPrivateData(_Name_local, _pDataSize_local, pData_); } }
    /// <summary>
    /// typeof(T).GUID selects the requested interface. ppParent starts null, so it is null rather
    /// than stale if the native call writes nothing.
    /// </summary>
    [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
    internal static unsafe global::Windows.Win32.Foundation.HRESULT GetParent<T>(this global::Windows.Win32.Graphics.Dxgi.IDXGIFactory.Interface @this, out T* ppParent) where T : unmanaged{ var riid = typeof(T).GUID; ppParent = default; fixed (T** ppParent_ = &ppParent) { var __result = @this.GetParent(&riid, (void**)ppParent_); return __result; } }
    /// <summary>
    /// pWindowHandle's storage is pinned and passed to the native method, so the HWND it writes
    /// lands directly in the caller's variable. The returned HRESULT is the only sign of success.
    /// </summary>
    internal static unsafe global::Windows.Win32.Foundation.HRESULT GetWindowAssociation(this global::Windows.Win32.Graphics.Dxgi.IDXGIFactory.Interface @this, out global::Windows.Win32.Foundation.HWND pWindowHandle){ fixed (global::Windows.Win32.Foundation.HWND* pWindowHandle_ = &pWindowHandle) { return @this.GetWindowAssociation(pWindowHandle_); } }
    /// <summary>
    /// Only the description struct is pinned; pDevice and ppSwapChain stay raw pointers. The caller
    /// must therefore supply a valid device pointer and writable storage for the swap chain
    /// pointer. Any created swap chain is written through ppSwapChain, and by COM convention the
    /// caller releases it.
    /// </summary>
    internal static unsafe global::Windows.Win32.Foundation.HRESULT CreateSwapChain(this global::Windows.Win32.Graphics.Dxgi.IDXGIFactory.Interface @this, global::Windows.Win32.System.Com.IUnknown* pDevice, in global::Windows.Win32.Graphics.Dxgi.DXGI_SWAP_CHAIN_DESC pDesc, global::Windows.Win32.Graphics.Dxgi.IDXGISwapChain** ppSwapChain){ fixed (global::Windows.Win32.Graphics.Dxgi.DXGI_SWAP_CHAIN_DESC* pDesc_ = &pDesc) { return @this.CreateSwapChain(pDevice, pDesc_, ppSwapChain); } }
}

/// <summary>
/// Wrappers for the extended factory interface. The members match the factory class one for one;
/// only the receiver type differs.
/// </summary>
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
internal static class Graphics_Dxgi_IDXGIFactory1_Extensions
{
    /// <summary>
    /// The byte count is pData.Length cast to uint; the receiver here is the extended factory
    /// interface.
    /// </summary>
    [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
    internal static unsafe global::Windows.Win32.Foundation.HRESULT SetPrivateData(this global::Windows.Win32.Graphics.Dxgi.IDXGIFactory1.Interface @this, in global::System.Guid Name, global::System.ReadOnlySpan<byte> pData){ fixed (byte* pData_ = &pData.GetPinnableReference()) fixed (global::System.Guid* _Name_local = &Name) { return @this.SetPrivateData(_Name_local, (uint)(pData.Length), pData_); } }
    /// <summary>
    /// The pointer to attach goes through as given; only the GUID key is pinned.
    /// </summary>
    internal static unsafe global::Windows.Win32.Foundation.HRESULT SetPrivateDataInterface(this global::Windows.Win32.Graphics.Dxgi.IDXGIFactory1.Interface @this, in global::System.Guid Name, [global::System.Runtime.InteropServices.Optional] global::Windows.Win32.System.Com.IUnknown* pUnknown){ fixed (global::System.Guid* Name_ = &Name) { return @this.SetPrivateDataInterface(Name_, pUnknown); } }
    /// <summary>
    /// The native side sees the capacity only through pDataSize, so a span shorter than that value
    /// is the caller's responsibility.
    /// </summary>
    internal static unsafe global::Windows.Win32.Foundation.HRESULT GetPrivateData(this global::Windows.Win32.Graphics.Dxgi.IDXGIFactory1.Interface @this, in global::System.Guid Name, ref uint pDataSize, global::System.Span<byte> pData){ fixed (byte* pData_ = &pData.GetPinnableReference()) fixed (uint* _pDataSize_local = &pDataSize) fixed (global::System.Guid* _Name_local = &Name) { return @this.GetPrivateData(_Name_local, _pDataSize_local, pData_); } }
    /// <summary>
    /// The parent pointer is returned through the nulled and pinned ppParent; the result is still
    /// an HRESULT to check.
    /// </summary>
    [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
    internal static unsafe global::Windows.Win32.Foundation.HRESULT GetParent<T>(this global::Windows.Win32.Graphics.Dxgi.IDXGIFactory1.Interface @this, out T* ppParent) where T : unmanaged{ var riid = typeof(T).GUID; ppParent = default; fixed (T** ppParent_ = &ppParent) { var __result = @this.GetParent(&riid, (void**)ppParent_); return __result; } }
    /// <summary>
    /// Writes the associated window handle into the caller's HWND through its pinned storage.
    /// </summary>
    internal static unsafe global::Windows.Win32.Foundation.HRESULT GetWindowAssociation(this global::Windows.Win32.Graphics.Dxgi.IDXGIFactory1.Interface @this, out global::Windows.Win32.Foundation.HWND pWindowHandle){ fixed (global::Windows.Win32.Foundation.HWND* pWindowHandle_ = &pWindowHandle) { return @this.GetWindowAssociation(pWindowHandle_); } }
    /// <summary>
    /// The description is pinned from the in parameter; the device and result pointers are passed
    /// as raw pointers, unchanged.
    /// </summary>
    internal static unsafe global::Windows.Win32.Foundation.HRESULT CreateSwapChain(this global::Windows.Win32.Graphics.Dxgi.IDXGIFactory1.Interface @this, global::Windows.Win32.System.Com.IUnknown* pDevice, in global::Windows.Win32.Graphics.Dxgi.DXGI_SWAP_CHAIN_DESC pDesc, global::Windows.Win32.Graphics.Dxgi.IDXGISwapChain** ppSwapChain){ fixed (global::Windows.Win32.Graphics.Dxgi.DXGI_SWAP_CHAIN_DESC* pDesc_ = &pDesc) { return @this.CreateSwapChain(pDevice, pDesc_, ppSwapChain); } }
}

/// <summary>
/// Wrappers for the output interface, adding mode enumeration and matching, gamma control and frame
/// statistics to the object-level helpers.
/// </summary>
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
internal static class Graphics_Dxgi_IDXGIOutput1_Extensions
{
    /// <summary>
    /// The span supplies both the pointer and the count, so these always match; the receiver is the
    /// output interface.
    /// </summary>
    [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
    internal static unsafe global::Windows.Win32.Foundation.HRESULT SetPrivateData(this global::Windows.Win32.Graphics.Dxgi.IDXGIOutput1.Interface @this, in global::System.Guid Name, global::System.ReadOnlySpan<byte> pData){ fixed (byte* pData_ = &pData.GetPinnableReference()) fixed (global::System.Guid* _Name_local = &Name) { return @this.SetPrivateData(_Name_local, (uint)(pData.Length), pData_); } }
    /// <summary>
    /// Forwards a possibly null interface pointer under the pinned key.
    /// </summary>
    internal static unsafe global::Windows.Win32.Foundation.HRESULT SetPrivateDataInterface(this global::Windows.Win32.Graphics.Dxgi.IDXGIOutput1.Interface @this, in global::System.Guid Name, [global::System.Runtime.InteropServices.Optional] global::Windows.Win32.System.Com.IUnknown* pUnknown){ fixed (global::System.Guid* Name_ = &Name) { return @this.SetPrivateDataInterface(Name_, pUnknown); } }
    /// <summary>
    /// The size is in-out through its pinned address; it is not checked against the span length.
    /// </summary>
    internal static unsafe global::Windows.Win32.Foundation.HRESULT GetPrivateData(this global::Windows.Win32.Graphics.Dxgi.IDXGIOutput1.Interface @this, in global::System.Guid Name, ref uint pDataSize, global::System.Span<byte> pData){ fixed (byte* pData_ = &pData.GetPinnableReference()) fixed (uint* _pDataSize_local = &pDataSize) fixed (global::System.Guid* _Name_local = &Name) { return @this.GetPrivateData(_Name_local, _pDataSize_local, pData_); } }
    /// <summary>
    /// Requests the parent by T's GUID into a pointer that starts out null.
    /// </summary>
    [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
    internal static unsafe global::Windows.Win32.Foundation.HRESULT GetParent<T>(this global::Windows.Win32.Graphics.Dxgi.IDXGIOutput1.Interface @this, out T* ppParent) where T : unmanaged{ var riid = typeof(T).GUID; ppParent = default; fixed (T** ppParent_ = &ppParent) { var __result = @this.GetParent(&riid, (void**)ppParent_); return __result; } }
    /// <summary>
    /// Pins the caller's DXGI_OUTPUT_DESC so the native call fills it in place.
    /// </summary>
    internal static unsafe global::Windows.Win32.Foundation.HRESULT GetDesc(this global::Windows.Win32.Graphics.Dxgi.IDXGIOutput1.Interface @this, out global::Windows.Win32.Graphics.Dxgi.DXGI_OUTPUT_DESC pDesc){ fixed (global::Windows.Win32.Graphics.Dxgi.DXGI_OUTPUT_DESC* pDesc_ = &pDesc) { return @this.GetDesc(pDesc_); } }
    /// <summary>
    /// The mode count is passed by address so it can go in and come back out; the span's length is
    /// not used. The span is optional: a default or empty span pins to a null pointer, so a call
    /// can carry only pNumModes. A later call can then pass a buffer of that many entries, and
    /// pNumModes must not exceed the span's length.
    /// </summary>
    internal static unsafe global::Windows.Win32.Foundation.HRESULT GetDisplayModeList(this global::Windows.Win32.Graphics.Dxgi.IDXGIOutput1.Interface @this, global::Windows.Win32.Graphics.Dxgi.Common.DXGI_FORMAT EnumFormat, global::Windows.Win32.Graphics.Dxgi.DXGI_ENUM_MODES Flags, ref uint pNumModes, [global::System.Runtime.InteropServices.Optional] global::System.Span<global::Windows.Win32.Graphics.Dxgi.Common.DXGI_MODE_DESC> pDesc){ fixed (global::Windows.Win32.Graphics.Dxgi.Common.DXGI_MODE_DESC* pDesc_ = &pDesc.GetPinnableReference()) fixed (uint* _pNumModes_local = &pNumModes) { return @this.GetDisplayModeList(EnumFormat, Flags, _pNumModes_local, pDesc_); } }
    /// <summary>
    /// Both the mode to match and the result slot are pinned: the native side reads the first and
    /// writes the second. pConcernedDevice is an optional raw pointer, forwarded unchanged, and may
    /// be null.
    /// </summary>
    internal static unsafe global::Windows.Win32.Foundation.HRESULT FindClosestMatchingMode(this global::Windows.Win32.Graphics.Dxgi.IDXGIOutput1.Interface @this, in global::Windows.Win32.Graphics.Dxgi.Common.DXGI_MODE_DESC pModeToMatch, out global::Windows.Win32.Graphics.Dxgi.Common.DXGI_MODE_DESC pClosestMatch, [global::System.Runtime.InteropServices.Optional] global::Windows.Win32.System.Com.IUnknown* pConcernedDevice){ fixed (global::Windows.Win32.Graphics.Dxgi.Common.DXGI_MODE_DESC* pClosestMatch_ = &pClosestMatch) fixed (global::Windows.Win32.Graphics.Dxgi.Common.DXGI_MODE_DESC* pModeToMatch_ = &pModeToMatch) { return @this.FindClosestMatchingMode(pModeToMatch_, pClosestMatch_, pConcernedDevice); } }
    /// <summary>
    /// Fills the caller's gamma capabilities struct through its pinned address.
    /// </summary>
    internal static unsafe global::Windows.Win32.Foundation.HRESULT GetGammaControlCapabilities(this global::Windows.Win32.Graphics.Dxgi.IDXGIOutput1.Interface @this, out global::Windows.Win32.Graphics.Dxgi.Common.DXGI_GAMMA_CONTROL_CAPABILITIES pGammaCaps){ fixed (global::Windows.Win32.Graphics.Dxgi.Common.DXGI_GAMMA_CONTROL_CAPABILITIES* pGammaCaps_ = &pGammaCaps) { return @this.GetGammaControlCapabilities(pGammaCaps_); } }
    /// <summary>
    /// Pins the in gamma struct so the native side reads the ramp from the caller's storage.
    /// </summary>
    internal static unsafe global::Windows.Win32.Foundation.HRESULT SetGammaControl(this global::Windows.Win32.Graphics.Dxgi.IDXGIOutput1.Interface @this, in global::Windows.Win32.Graphics.Dxgi.Common.DXGI_GAMMA_CONTROL pArray){ fixed (global::Windows.Win32.Graphics.Dxgi.Common.DXGI_GAMMA_CONTROL* pArray_ = &pArray) { return @this.SetGammaControl(pArray_); } }
    /// <summary>
    /// Counterpart of SetGammaControl: the pinned storage of the out struct receives the current
    /// ramp.
    /// </summary>
    internal static unsafe global::Windows.Win32.Foundation.HRESULT GetGammaControl(this global::Windows.Win32.Graphics.Dxgi.IDXGIOutput1.Interface @this, out global::Windows.Win32.Graphics.Dxgi.Common.DXGI_GAMMA_CONTROL pArray){ fixed (global::Windows.Win32.Graphics.Dxgi.Common.DXGI_GAMMA_CONTROL* pArray_ = &pArray) { return @this.GetGammaControl(pArray_); } }
    /// <summary>
    /// Statistics land in the caller's struct through the pinned out parameter; the HRESULT shows
    /// whether they were filled.
    /// </summary>
    internal static unsafe global::Windows.Win32.Foundation.HRESULT GetFrameStatistics(this global::Windows.Win32.Graphics.Dxgi.IDXGIOutput1.Interface @this, out global::Windows.Win32.Graphics.Dxgi.DXGI_FRAME_STATISTICS pStats){ fixed (global::Windows.Win32.Graphics.Dxgi.DXGI_FRAME_STATISTICS* pStats_ = &pStats) { return @this.GetFrameStatistics(pStats_); } }
    /// <summary>
    /// Same in-out count rule as GetDisplayModeList, but with DXGI_MODE_DESC1 entries; an empty
    /// span again sends a null pointer.
    /// </summary>
    internal static unsafe global::Windows.Win32.Foundation.HRESULT GetDisplayModeList1(this global::Windows.Win32.Graphics.Dxgi.IDXGIOutput1.Interface @this, global::Windows.Win32.Graphics.Dxgi.Common.DXGI_FORMAT EnumFormat, global::Windows.Win32.Graphics.Dxgi.DXGI_ENUM_MODES Flags, ref uint pNumModes, [global::System.Runtime.InteropServices.Optional] global::System.Span<global::Windows.Win32.Graphics.Dxgi.DXGI_MODE_DESC1> pDesc){ fixed (global::Windows.Win32.Graphics.Dxgi.DXGI_MODE_DESC1* pDesc_ = &pDesc.GetPinnableReference()) fixed (uint* _pNumModes_local = &pNumModes) { return @this.GetDisplayModeList1(EnumFormat, Flags, _pNumModes_local, pDesc_); } }
    /// <summary>
    /// DXGI_MODE_DESC1 form of FindClosestMatchingMode, with the same pinning and the same optional
    /// device pointer.
    /// </summary>
    internal static unsafe global::Windows.Win32.Foundation.HRESULT FindClosestMatchingMode1(this global::Windows.Win32.Graphics.Dxgi.IDXGIOutput1.Interface @this, in global::Windows.Win32.Graphics.Dxgi.DXGI_MODE_DESC1 pModeToMatch, out global::Windows.Win32.Graphics.Dxgi.DXGI_MODE_DESC1 pClosestMatch, [global::System.Runtime.InteropServices.Optional] global::Windows.Win32.System.Com.IUnknown* pConcernedDevice){ fixed (global::Windows.Win32.Graphics.Dxgi.DXGI_MODE_DESC1* pClosestMatch_ = &pClosestMatch) fixed (global::Windows.Win32.Graphics.Dxgi.DXGI_MODE_DESC1* pModeToMatch_ = &pModeToMatch) { return @this.FindClosestMatchingMode1(pModeToMatch_, pClosestMatch_, pConcernedDevice); } }
}

/// <summary>
/// Wrappers for the adapter interface: the object-level helpers plus description and interface
/// support queries.
/// </summary>
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
internal static class Graphics_Dxgi_IDXGIAdapter_Extensions
{
    /// <summary>
    /// The pointer and length both come from pData; an empty span sends null and 0.
    /// </summary>
    [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
    internal static unsafe global::Windows.Win32.Foundation.HRESULT SetPrivateData(this global::Windows.Win32.Graphics.Dxgi.IDXGIAdapter.Interface @this, in global::System.Guid Name, global::System.ReadOnlySpan<byte> pData){ fixed (byte* pData_ = &pData.GetPinnableReference()) fixed (global::System.Guid* _Name_local = &Name) { return @this.SetPrivateData(_Name_local, (uint)(pData.Length), pData_); } }
    /// <summary>
    /// The GUID is pinned and pUnknown is passed through as is.
    /// </summary>
    internal static unsafe global::Windows.Win32.Foundation.HRESULT SetPrivateDataInterface(this global::Windows.Win32.Graphics.Dxgi.IDXGIAdapter.Interface @this, in global::System.Guid Name, [global::System.Runtime.InteropServices.Optional] global::Windows.Win32.System.Com.IUnknown* pUnknown){ fixed (global::System.Guid* Name_ = &Name) { return @this.SetPrivateDataInterface(Name_, pUnknown); } }
    /// <summary>
    /// The caller sets pDataSize before the call, and the native side can update it through the
    /// pinned address.
    /// </summary>
    internal static unsafe global::Windows.Win32.Foundation.HRESULT GetPrivateData(this global::Windows.Win32.Graphics.Dxgi.IDXGIAdapter.Interface @this, in global::System.Guid Name, ref uint pDataSize, global::System.Span<byte> pData){ fixed (byte* pData_ = &pData.GetPinnableReference()) fixed (uint* _pDataSize_local = &pDataSize) fixed (global::System.Guid* _Name_local = &Name) { return @this.GetPrivateData(_Name_local, _pDataSize_local, pData_); } }
    /// <summary>
    /// Parent lookup by typeof(T).GUID, with ppParent nulled first.
    /// </summary>
    [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
    internal static unsafe global::Windows.Win32.Foundation.HRESULT GetParent<T>(this global::Windows.Win32.Graphics.Dxgi.IDXGIAdapter.Interface @this, out T* ppParent) where T : unmanaged{ var riid = typeof(T).GUID; ppParent = default; fixed (T** ppParent_ = &ppParent) { var __result = @this.GetParent(&riid, (void**)ppParent_); return __result; } }
    /// <summary>
    /// Fills a DXGI_ADAPTER_DESC in the caller's variable through its pinned address.
    /// </summary>
    internal static unsafe global::Windows.Win32.Foundation.HRESULT GetDesc(this global::Windows.Win32.Graphics.Dxgi.IDXGIAdapter.Interface @this, out global::Windows.Win32.Graphics.Dxgi.DXGI_ADAPTER_DESC pDesc){ fixed (global::Windows.Win32.Graphics.Dxgi.DXGI_ADAPTER_DESC* pDesc_ = &pDesc) { return @this.GetDesc(pDesc_); } }
    /// <summary>
    /// The interface id is pinned from the in Guid, and the version is written into the caller's
    /// long through its pinned address. The HRESULT reports the outcome, so check it before reading
    /// pUMDVersion.
    /// </summary>
    internal static unsafe global::Windows.Win32.Foundation.HRESULT CheckInterfaceSupport(this global::Windows.Win32.Graphics.Dxgi.IDXGIAdapter.Interface @this, in global::System.Guid InterfaceName, out long pUMDVersion){ fixed (long* pUMDVersion_ = &pUMDVersion) fixed (global::System.Guid* _InterfaceName_local = &InterfaceName) { return @this.CheckInterfaceSupport(_InterfaceName_local, pUMDVersion_); } }
}

/// <summary>
/// Wrappers for the extended adapter interface, which add GetDesc1 to the adapter members.
/// </summary>
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
internal static class Graphics_Dxgi_IDXGIAdapter1_Extensions
{
    /// <summary>
    /// Private data setter for the extended adapter; the size is taken from the span.
    /// </summary>
    [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
    internal static unsafe global::Windows.Win32.Foundation.HRESULT SetPrivateData(this global::Windows.Win32.Graphics.Dxgi.IDXGIAdapter1.Interface @this, in global::System.Guid Name, global::System.ReadOnlySpan<byte> pData){ fixed (byte* pData_ = &pData.GetPinnableReference()) fixed (global::System.Guid* _Name_local = &Name) { return @this.SetPrivateData(_Name_local, (uint)(pData.Length), pData_); } }
    /// <summary>
    /// Attaches an optional interface pointer under the pinned key.
    /// </summary>
    internal static unsafe global::Windows.Win32.Foundation.HRESULT SetPrivateDataInterface(this global::Windows.Win32.Graphics.Dxgi.IDXGIAdapter1.Interface @this, in global::System.Guid Name, [global::System.Runtime.InteropServices.Optional] global::Windows.Win32.System.Com.IUnknown* pUnknown){ fixed (global::System.Guid* Name_ = &Name) { return @this.SetPrivateDataInterface(Name_, pUnknown); } }
    /// <summary>
    /// The reported size returns through pDataSize, independent of pData.Length.
    /// </summary>
    internal static unsafe global::Windows.Win32.Foundation.HRESULT GetPrivateData(this global::Windows.Win32.Graphics.Dxgi.IDXGIAdapter1.Interface @this, in global::System.Guid Name, ref uint pDataSize, global::System.Span<byte> pData){ fixed (byte* pData_ = &pData.GetPinnableReference()) fixed (uint* _pDataSize_local = &pDataSize) fixed (global::System.Guid* _Name_local = &Name) { return @this.GetPrivateData(_Name_local, _pDataSize_local, pData_); } }
    /// <summary>
    /// The parent interface returns through ppParent; by COM convention the caller releases it.
    /// </summary>
    [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
    internal static unsafe global::Windows.Win32.Foundation.HRESULT GetParent<T>(this global::Windows.Win32.Graphics.Dxgi.IDXGIAdapter1.Interface @this, out T* ppParent) where T : unmanaged{ var riid = typeof(T).GUID; ppParent = default; fixed (T** ppParent_ = &ppParent) { var __result = @this.GetParent(&riid, (void**)ppParent_); return __result; } }
    /// <summary>
    /// The older description form, filled into the caller's struct in place.
    /// </summary>
    internal static unsafe global::Windows.Win32.Foundation.HRESULT GetDesc(this global::Windows.Win32.Graphics.Dxgi.IDXGIAdapter1.Interface @this, out global::Windows.Win32.Graphics.Dxgi.DXGI_ADAPTER_DESC pDesc){ fixed (global::Windows.Win32.Graphics.Dxgi.DXGI_ADAPTER_DESC* pDesc_ = &pDesc) { return @this.GetDesc(pDesc_); } }
    /// <summary>
    /// Same support query as on the base adapter; pUMDVersion is written through its pinned
    /// address.
    /// </summary>
    internal static unsafe global::Windows.Win32.Foundation.HRESULT CheckInterfaceSupport(this global::Windows.Win32.Graphics.Dxgi.IDXGIAdapter1.Interface @this, in global::System.Guid InterfaceName, out long pUMDVersion){ fixed (long* pUMDVersion_ = &pUMDVersion) fixed (global::System.Guid* _InterfaceName_local = &InterfaceName) { return @this.CheckInterfaceSupport(_InterfaceName_local, pUMDVersion_); } }
    /// <summary>
    /// Like GetDesc, but fills the larger DXGI_ADAPTER_DESC1 struct.
    /// </summary>
    internal static unsafe global::Windows.Win32.Foundation.HRESULT GetDesc1(this global::Windows.Win32.Graphics.Dxgi.IDXGIAdapter1.Interface @this, out global::Windows.Win32.Graphics.Dxgi.DXGI_ADAPTER_DESC1 pDesc){ fixed (global::Windows.Win32.Graphics.Dxgi.DXGI_ADAPTER_DESC1* pDesc_ = &pDesc) { return @this.GetDesc1(pDesc_); } }
}

/// <summary>
/// Wrappers for device sub-objects, which add a way back to the owning device.
/// </summary>
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
internal static class Graphics_Dxgi_IDXGIDeviceSubObject_Extensions
{
    /// <summary>
    /// Private data setter for a sub-object; the span gives both the pointer and the count.
    /// </summary>
    [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
    internal static unsafe global::Windows.Win32.Foundation.HRESULT SetPrivateData(this global::Windows.Win32.Graphics.Dxgi.IDXGIDeviceSubObject.Interface @this, in global::System.Guid Name, global::System.ReadOnlySpan<byte> pData){ fixed (byte* pData_ = &pData.GetPinnableReference()) fixed (global::System.Guid* _Name_local = &Name) { return @this.SetPrivateData(_Name_local, (uint)(pData.Length), pData_); } }
    /// <summary>
    /// Only the GUID is pinned; null is allowed for pUnknown.
    /// </summary>
    internal static unsafe global::Windows.Win32.Foundation.HRESULT SetPrivateDataInterface(this global::Windows.Win32.Graphics.Dxgi.IDXGIDeviceSubObject.Interface @this, in global::System.Guid Name, [global::System.Runtime.InteropServices.Optional] global::Windows.Win32.System.Com.IUnknown* pUnknown){ fixed (global::System.Guid* Name_ = &Name) { return @this.SetPrivateDataInterface(Name_, pUnknown); } }
    /// <summary>
    /// pDataSize is read and written through its pinned address, separately from the span.
    /// </summary>
    internal static unsafe global::Windows.Win32.Foundation.HRESULT GetPrivateData(this global::Windows.Win32.Graphics.Dxgi.IDXGIDeviceSubObject.Interface @this, in global::System.Guid Name, ref uint pDataSize, global::System.Span<byte> pData){ fixed (byte* pData_ = &pData.GetPinnableReference()) fixed (uint* _pDataSize_local = &pDataSize) fixed (global::System.Guid* _Name_local = &Name) { return @this.GetPrivateData(_Name_local, _pDataSize_local, pData_); } }
    /// <summary>
    /// Parent lookup by T's GUID into a nulled, pinned pointer.
    /// </summary>
    [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
    internal static unsafe global::Windows.Win32.Foundation.HRESULT GetParent<T>(this global::Windows.Win32.Graphics.Dxgi.IDXGIDeviceSubObject.Interface @this, out T* ppParent) where T : unmanaged{ var riid = typeof(T).GUID; ppParent = default; fixed (T** ppParent_ = &ppParent) { var __result = @this.GetParent(&riid, (void**)ppParent_); return __result; } }
    /// <summary>
    /// Works like GetParent&lt;T&gt;: the interface id is typeof(T).GUID, and ppDevice is set to
    /// null, then pinned. The device pointer comes back through it, and by COM convention the
    /// caller releases it.
    /// </summary>
    [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
    internal static unsafe global::Windows.Win32.Foundation.HRESULT GetDevice<T>(this global::Windows.Win32.Graphics.Dxgi.IDXGIDeviceSubObject.Interface @this, out T* ppDevice) where T : unmanaged{ var riid = typeof(T).GUID; ppDevice = default; fixed (T** ppDevice_ = &ppDevice) { var __result = @this.GetDevice(&riid, (void**)ppDevice_); return __result; } }
}

/// <summary>
/// Wrappers for the device interface, adding residency queries and a GPU thread priority read.
/// </summary>
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
internal static class Graphics_Dxgi_IDXGIDevice_Extensions
{
    /// <summary>
    /// Private data setter on the device; the size is pData.Length cast to uint.
    /// </summary>
    [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
    internal static unsafe global::Windows.Win32.Foundation.HRESULT SetPrivateData(this global::Windows.Win32.Graphics.Dxgi.IDXGIDevice.Interface @this, in global::System.Guid Name, global::System.ReadOnlySpan<byte> pData){ fixed (byte* pData_ = &pData.GetPinnableReference()) fixed (global::System.Guid* _Name_local = &Name) { return @this.SetPrivateData(_Name_local, (uint)(pData.Length), pData_); } }
    /// <summary>
    /// Forwards the optional interface pointer under the pinned key.
    /// </summary>
    internal static unsafe global::Windows.Win32.Foundation.HRESULT SetPrivateDataInterface(this global::Windows.Win32.Graphics.Dxgi.IDXGIDevice.Interface @this, in global::System.Guid Name, [global::System.Runtime.InteropServices.Optional] global::Windows.Win32.System.Com.IUnknown* pUnknown){ fixed (global::System.Guid* Name_ = &Name) { return @this.SetPrivateDataInterface(Name_, pUnknown); } }
    /// <summary>
    /// The capacity is told only through pDataSize, which the native side can overwrite.
    /// </summary>
    internal static unsafe global::Windows.Win32.Foundation.HRESULT GetPrivateData(this global::Windows.Win32.Graphics.Dxgi.IDXGIDevice.Interface @this, in global::System.Guid Name, ref uint pDataSize, global::System.Span<byte> pData){ fixed (byte* pData_ = &pData.GetPinnableReference()) fixed (uint* _pDataSize_local = &pDataSize) fixed (global::System.Guid* _Name_local = &Name) { return @this.GetPrivateData(_Name_local, _pDataSize_local, pData_); } }
    /// <summary>
    /// Requests the device's parent by typeof(T).GUID; ppParent is null before the call.
    /// </summary>
    [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
    internal static unsafe global::Windows.Win32.Foundation.HRESULT GetParent<T>(this global::Windows.Win32.Graphics.Dxgi.IDXGIDevice.Interface @this, out T* ppParent) where T : unmanaged{ var riid = typeof(T).GUID; ppParent = default; fixed (T** ppParent_ = &ppParent) { var __result = @this.GetParent(&riid, (void**)ppParent_); return __result; } }
    /// <summary>
    /// The count is taken from pResidencyStatus.Length: a span of 3 status slots sends 3, and
    /// ppResources must point to at least that many resource pointers. The native side writes
    /// statuses into the pinned span. An empty span sends a null pointer and a count of 0.
    /// </summary>
    [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
    internal static unsafe global::Windows.Win32.Foundation.HRESULT QueryResourceResidency(this global::Windows.Win32.Graphics.Dxgi.IDXGIDevice.Interface @this, global::Windows.Win32.System.Com.IUnknown** ppResources, global::System.Span<global::Windows.Win32.Graphics.Dxgi.DXGI_RESIDENCY> pResidencyStatus){ fixed (global::Windows.Win32.Graphics.Dxgi.DXGI_RESIDENCY* pResidencyStatus_ = &pResidencyStatus.GetPinnableReference()) { return @this.QueryResourceResidency(ppResources, pResidencyStatus_, (uint)(pResidencyStatus.Length)); } }
    /// <summary>
    /// Reads the device's GPU thread priority into the caller's int through its pinned address.
    /// </summary>
    internal static unsafe global::Windows.Win32.Foundation.HRESULT GetGPUThreadPriority(this global::Windows.Win32.Graphics.Dxgi.IDXGIDevice.Interface @this, out int pPriority){ fixed (int* pPriority_ = &pPriority) { return @this.GetGPUThreadPriority(pPriority_); } }
}
}
