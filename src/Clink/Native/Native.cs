/*
 * Wraps the Win32 COM, Direct3D 11, DXGI, WinRT and Media Foundation calls that the rest of the
 * program uses to create GPU devices, textures, media types and samples. ComUtil turns failed
 * HRESULTs into COMException and handles interface queries and releases, which D3DDevice and Mf
 * build on. ClinkComWrappers supplies fixed vtables so managed IStream and audio-activation
 * handler objects can be handed to native code. D3DDevice picks a hardware adapter, by LUID or by
 * monitor, and builds the D3D11 device, WinRT wrapper and Media Foundation device manager on it.
 * Mf.EnsureStarted must run before the other Mf helpers call into Media Foundation.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Windows.Graphics.DirectX.Direct3D11;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.Graphics.Direct3D;
using Windows.Win32.Graphics.Direct3D11;
using Windows.Win32.Graphics.Dxgi;
using Windows.Win32.Graphics.Dxgi.Common;
using Windows.Win32.Graphics.Gdi;
using Windows.Win32.Media.Audio;
using Windows.Win32.Media.MediaFoundation;
using Windows.Win32.System.Com;
using Windows.Win32.System.WinRT;
using Windows.Win32.System.WinRT.Direct3D11;
using Windows.Win32.System.WinRT.Graphics.Capture;
using Windows.Win32.UI.Input.KeyboardAndMouse;
using Windows.Win32.UI.WindowsAndMessaging;

namespace Clink.Native;

/// <summary>
/// Small helpers shared by the native wrappers here: HRESULT checks, HSTRING creation, interface
/// queries, null-safe releases and a 100ns clock.
/// </summary>
static class ComUtil
{
    /// <summary>
    /// Throws only on a failed HRESULT; the message holds the caller's label, the code as eight hex
    /// digits, such as 0x80070005, and the system text for that code.
    /// </summary>
    public static void Check(this HRESULT hr, string what)
    {
        if (hr.Failed)
            throw new COMException($"{what} failed: 0x{(uint)hr.Value:X8} ({Marshal.GetPInvokeErrorMessage(hr.Value)})", hr.Value);
    }

    public static HSTRING CreateHString(string s)
    {
        // The length passed is in UTF-16 code units, which is what string.Length counts; the
        // caller owns the returned HSTRING and must delete it.
        PInvoke.WindowsCreateString(s, (uint)s.Length, out HSTRING h).Check("WindowsCreateString");
        return h;
    }

    /// <summary>Releases the interface and clears the pointer; a null pointer is left alone.</summary>
    public static unsafe void Release<T>(ref T* p) where T : unmanaged
    {
        // The field is cleared before Release runs, so a second call, such as a repeated Dispose,
        // finds null and does nothing.
        var q = p;
        p = null;
        if (q != null) ((IUnknown*)q)->Release();
    }

    /// <summary>The interface ID of the COM struct T, from its [Guid].</summary>
    public static Guid Iid<T>() where T : unmanaged => typeof(T).GUID;

    /// <summary>The object's interface T (by the struct's [Guid]), or null when it has none.</summary>
    public static unsafe T* TryQuery<T>(void* obj) where T : unmanaged
    {
        // A null object yields null instead of a call through a null vtable; a non-null result
        // carries a reference the caller must release.
        if (obj == null) return null;
        Guid iid = typeof(T).GUID;
        void* pv;
        return ((IUnknown*)obj)->QueryInterface(&iid, &pv).Succeeded ? (T*)pv : null;
    }

    /// <summary>The object's interface T; throws, naming <paramref name="what"/>, when it has none.</summary>
    public static unsafe T* Query<T>(void* obj, string what) where T : unmanaged
    {
        // Unlike TryQuery, obj must not be null; a failed QueryInterface throws through Check,
        // labelled with what.
        Guid iid = typeof(T).GUID;
        void* pv;
        ((IUnknown*)obj)->QueryInterface(&iid, &pv).Check(what);
        return (T*)pv;
    }

    /// <summary>QueryPerformanceCounter time in 100ns units, via Stopwatch.GetTimestamp.</summary>
    public static long QpcNow100ns()
    {
        // Splitting ticks into whole seconds and a remainder keeps the multiply by 10,000,000 from
        // overflowing on large counters. Example: freq 3,000,000 and ticks 7,500,000 give 2 s and
        // 1,500,000, so 20,000,000 + 5,000,000 = 25,000,000, which is 2.5 s.
        long ticks = Stopwatch.GetTimestamp(), freq = Stopwatch.Frequency;
        long seconds = ticks / freq, remainder = ticks % freq;
        return seconds * 10_000_000 + remainder * 10_000_000 / freq;
    }
}

/// <summary>Our own ComWrappers implementation: supplies the vtables for IStream and
/// IActivateAudioInterfaceCompletionHandler stubs, plus the IAgileObject marker.</summary>
internal sealed unsafe class ClinkComWrappers : ComWrappers
{
    /// <summary>
    /// Single shared instance; the vtable tables it returns are static and hold for all objects.
    /// </summary>
    public static readonly ClinkComWrappers Instance = new();

    /// <summary>
    /// The handler check runs first, so an object that implements both interfaces gets only the
    /// handler entries. The count must match the number of entries each builder fills, three for
    /// streams and two for the handler.
    /// </summary>
    protected override ComInterfaceEntry* ComputeVtables(object obj, CreateComInterfaceFlags flags, out int count)
    {
        if (obj is IActivateAudioInterfaceCompletionHandler.Interface)
        {
            count = 2;
            return s_activateEntries;
        }
        if (obj is IStream.Interface)
        {
            count = 3;
            return s_streamEntries;
        }
        throw new NotSupportedException($"No COM vtable for {obj.GetType()}");
    }

    /// <summary>
    /// Only managed objects are exposed to COM here; wrapping native objects into managed ones is
    /// not supported.
    /// </summary>
    protected override object CreateObject(nint externalComObject, CreateObjectFlags flags)
        => throw new NotSupportedException();

    protected override void ReleaseObjects(System.Collections.IEnumerable objects)
        => throw new NotSupportedException();

    /// <summary>
    /// AllocateTypeAssociatedMemory ties these blocks to the lifetime of the type, so the vtable
    /// pointers stay valid for as long as any COM client may call through them.
    /// </summary>
    static ComInterfaceEntry* BuildStreamEntries()
    {
        var vtbl = (IStream.Vtbl*)RuntimeHelpers.AllocateTypeAssociatedMemory(
            typeof(ClinkComWrappers), sizeof(IStream.Vtbl));
        Windows.Win32.ComHelpers.PopulateIUnknown<IStream>((IUnknown.Vtbl*)vtbl);
        IStream.PopulateVTable(vtbl);
        var iUnknown = (IUnknown.Vtbl*)RuntimeHelpers.AllocateTypeAssociatedMemory(
            typeof(ClinkComWrappers), sizeof(IUnknown.Vtbl));
        Windows.Win32.ComHelpers.PopulateIUnknown<IAgileObject>(iUnknown);
        var entries = (ComInterfaceEntry*)RuntimeHelpers.AllocateTypeAssociatedMemory(typeof(ClinkComWrappers), sizeof(ComInterfaceEntry) * 3);
        entries[0] = new() { IID = IStream.IID_Guid, Vtable = (nint)vtbl };
        // ISequentialStream reuses the IStream vtable because IStream extends it and its vtable
        // begins with the ISequentialStream methods.
        entries[1] = new() { IID = ISequentialStream.IID_Guid, Vtable = (nint)vtbl };
        // IAgileObject has no methods beyond IUnknown, so a bare IUnknown vtable is enough to
        // answer QueryInterface for it.
        entries[2] = new() { IID = IAgileObject.IID_Guid, Vtable = (nint)iUnknown };
        return entries;
    }

    /// <summary>
    /// Same layout as BuildStreamEntries, but with the completion handler interface and the agile
    /// marker only.
    /// </summary>
    static ComInterfaceEntry* BuildActivateEntries()
    {
        var vtbl = (IActivateAudioInterfaceCompletionHandler.Vtbl*)RuntimeHelpers.AllocateTypeAssociatedMemory(
            typeof(ClinkComWrappers), sizeof(IActivateAudioInterfaceCompletionHandler.Vtbl));
        Windows.Win32.ComHelpers.PopulateIUnknown<IActivateAudioInterfaceCompletionHandler>(
            (IUnknown.Vtbl*)vtbl);
        IActivateAudioInterfaceCompletionHandler.PopulateVTable(vtbl);
        var iUnknown = (IUnknown.Vtbl*)RuntimeHelpers.AllocateTypeAssociatedMemory(
            typeof(ClinkComWrappers), sizeof(IUnknown.Vtbl));
        Windows.Win32.ComHelpers.PopulateIUnknown<IAgileObject>(iUnknown);
        var entries = (ComInterfaceEntry*)RuntimeHelpers.AllocateTypeAssociatedMemory(typeof(ClinkComWrappers), sizeof(ComInterfaceEntry) * 2);
        entries[0] = new() { IID = IActivateAudioInterfaceCompletionHandler.IID_Guid, Vtable = (nint)vtbl };
        entries[1] = new() { IID = IAgileObject.IID_Guid, Vtable = (nint)iUnknown };
        return entries;
    }

    /// <summary>
    /// Built once, when the class is first initialized, and returned by every ComputeVtables call.
    /// </summary>
    static readonly ComInterfaceEntry* s_activateEntries = BuildActivateEntries();
    static readonly ComInterfaceEntry* s_streamEntries = BuildStreamEntries();
}

/// <summary>A D3D11 device plus Media Foundation device manager on a hardware adapter
/// (software adapters excluded).</summary>
internal sealed unsafe class D3DDevice : IDisposable
{
    [DllImport("gdi32.dll")]
    static extern int D3DKMTSetProcessSchedulingPriorityClass(nint hProcess, int priority); // NTSTATUS

    public string AdapterName = "";
    /// <summary>
    /// Device, Context, DxgiDevice and DeviceManager are owned references, each released and set to
    /// null by Dispose.
    /// </summary>
    public ID3D11Device* Device;
    public ID3D11DeviceContext* Context;
    public IDXGIDevice* DxgiDevice;
    public IMFDXGIDeviceManager* DeviceManager;
    /// <summary>
    /// Token from MFCreateDXGIDeviceManager; ResetDevice needs it to attach a device to the
    /// manager.
    /// </summary>
    public uint ResetToken;
    public readonly object ContextLock = new();   // Context isn't free-threaded; callers serialize here
    public LUID AdapterLuid;                      // for re-attaching the same GPU after a device-lost rebuild
    public IDirect3DDevice? WinRTDevice;          // cached WinRT wrapper of Device

    /// <summary>
    /// S_OK (default) when no device exists; otherwise the driver's reason, which is S_OK while the
    /// device is still usable.
    /// </summary>
    public HRESULT RemovedReason => Device == null ? default : Device->GetDeviceRemovedReason();

    /// <summary>
    /// Chooses the hardware adapter whose LUID equals luid, falling back to the first hardware
    /// adapter when luid is null or matches none. Then builds the device, the WinRT wrapper and the
    /// MF device manager on that adapter.
    /// </summary>
    public static D3DDevice CreateForAdapter(LUID? luid, bool lowPriority)
    {
        IDXGIFactory1* factory = null;
        IDXGIAdapter1* adapter = null;
        D3DDevice? result = null;
        try
        {
            var iid = IDXGIFactory1.IID_Guid;
            void* factoryPtr;
            PInvoke.CreateDXGIFactory1(&iid, &factoryPtr).Check("CreateDXGIFactory1");
            factory = (IDXGIFactory1*)factoryPtr;

            string existingName = "", firstName = "";
            IDXGIAdapter1* first = null;
            IDXGIAdapter1* cand;
            // Enumeration ends at the first failing index. A matching adapter is kept and skipped
            // for the fallback slot; the first other hardware adapter is kept as a fallback; every
            // other candidate is released at once.
            for (uint index = 0; factory->EnumAdapters1(index, &cand).Succeeded; index++)
            {
                DXGI_ADAPTER_DESC1 d;
                cand->GetDesc1(&d);
                bool hardware = (d.Flags & DXGI_ADAPTER_FLAG.DXGI_ADAPTER_FLAG_SOFTWARE) == 0;
                if (adapter == null && hardware && luid is { } want
                    && d.AdapterLuid.LowPart == want.LowPart && d.AdapterLuid.HighPart == want.HighPart)
                {
                    adapter = cand;
                    existingName = d.Description.ToString();
                    continue;
                }
                if (first == null && hardware)
                {
                    first = cand;
                    firstName = d.Description.ToString();
                }
                else
                    ComUtil.Release(ref cand);
            }
            // No LUID match: the fallback becomes the adapter, and the warning is logged only when
            // a LUID was asked for. Otherwise the unused fallback is released.
            if (adapter == null)
            {
                if (luid is { } missing)
                    Log.Warn($"Background GPU device: adapter LUID {missing.HighPart:X8}:{missing.LowPart:X8} not found (removed, or a software adapter); using {(first != null ? firstName : "no adapter")}");
                adapter = first;
                existingName = firstName;
            }
            else
                ComUtil.Release(ref first);
            if (adapter == null)
                throw new InvalidOperationException("No hardware graphics adapter found.");

            result = new D3DDevice { AdapterName = existingName };
            DXGI_ADAPTER_DESC1 adapterDesc;
            adapter->GetDesc1(&adapterDesc);
            // The LUID is read back from the chosen adapter, so it is set even when the fallback
            // was used; CreateForAdapter can take it later to reopen the same GPU.
            result.AdapterLuid = adapterDesc.AdapterLuid;

            // Feature levels 11_1 and 11_0, in that order of preference; the level obtained is not
            // kept.
            var levels = stackalloc D3D_FEATURE_LEVEL[]
            {
                D3D_FEATURE_LEVEL.D3D_FEATURE_LEVEL_11_1, D3D_FEATURE_LEVEL.D3D_FEATURE_LEVEL_11_0,
            };
            const D3D11_CREATE_DEVICE_FLAG flags =
                D3D11_CREATE_DEVICE_FLAG.D3D11_CREATE_DEVICE_BGRA_SUPPORT
                | D3D11_CREATE_DEVICE_FLAG.D3D11_CREATE_DEVICE_VIDEO_SUPPORT;
            ID3D11Device* device;
            ID3D11DeviceContext* context;
            D3D_FEATURE_LEVEL gotLevel;
            var hr = PInvoke.D3D11CreateDevice((IDXGIAdapter*)adapter, D3D_DRIVER_TYPE.D3D_DRIVER_TYPE_UNKNOWN, default(HMODULE), flags,
                levels, 2, PInvoke.D3D11_SDK_VERSION, &device, &gotLevel, &context);
            // Any failure of the first call triggers the retry without video support; only a
            // failure of the retry throws.
            if (hr.Failed)
            {
                // No video support on this adapter (rare) — proceed without it rather than failing.
                hr = PInvoke.D3D11CreateDevice((IDXGIAdapter*)adapter, D3D_DRIVER_TYPE.D3D_DRIVER_TYPE_UNKNOWN, default(HMODULE),
                    flags & ~D3D11_CREATE_DEVICE_FLAG.D3D11_CREATE_DEVICE_VIDEO_SUPPORT,
                    levels, 2, PInvoke.D3D11_SDK_VERSION, &device, &gotLevel, &context);
                hr.Check("D3D11CreateDevice");
            }
            result.Device = device;
            result.Context = context;

            // Turns on D3D's internal locking of the immediate context when the interface is
            // available; the setting stays after the local reference is released.
            var mt = ComUtil.TryQuery<ID3D11Multithread>(context);
            if (mt != null)
            {
                mt->SetMultithreadProtected(true);
                ComUtil.Release(ref mt);
            }
            result.DxgiDevice = ComUtil.Query<IDXGIDevice>(device, "QI IDXGIDevice");
            // The WinRT wrapper the capture frame pool is made on.
            IInspectable* inspectable;
            PInvoke.CreateDirect3D11DeviceFromDXGIDevice(result.DxgiDevice, &inspectable).Check("CreateDirect3D11DeviceFromDXGIDevice");
            // The local inspectable reference is released whether or not wrapping succeeds.
            try { result.WinRTDevice = WinRT.MarshalInterface<IDirect3DDevice>.FromAbi((nint)inspectable); }
            finally { ComUtil.Release(ref inspectable); }

            if (lowPriority)
            {
                // -7 is the lowest GPU thread priority the call accepts; failure is only logged,
                // and the device is still returned.
                var threadHr = result.DxgiDevice->SetGPUThreadPriority(-7);
                if (threadHr.Failed)
                    Log.Info($"Background GPU device: low GPU thread priority not set (0x{(uint)threadHr.Value:X8})");
            }

            IMFDXGIDeviceManager* manager;
            PInvoke.MFCreateDXGIDeviceManager(out uint token, &manager).Check("MFCreateDXGIDeviceManager");
            result.DeviceManager = manager;
            result.ResetToken = token;
            // Binds the new device to the manager under the token, so Media Foundation components
            // given the manager can use this device.
            manager->ResetDevice((IUnknown*)device, token).Check("IMFDXGIDeviceManager.ResetDevice");
            return result;
        }
        catch
        {
            // Disposing releases whichever members were already set, since each Release skips
            // nulls.
            result?.Dispose();
            throw;
        }
        finally
        {
            // Runs on success and failure; the device does not need these local references once it
            // exists.
            ComUtil.Release(ref adapter);
            ComUtil.Release(ref factory);
        }
    }

    /// <summary>A device on the adapter the monitor is attached to (the first hardware adapter when none is found).</summary>
    public static D3DDevice CreateForMonitor(nint monitor)
    {
        // Finds the adapter that has an output on this monitor handle and delegates to
        // CreateForAdapter with its LUID at normal priority.
        IDXGIFactory1* factory = null;
        LUID? luid = null;
        try
        {
            var iid = IDXGIFactory1.IID_Guid;
            void* factoryPtr;
            PInvoke.CreateDXGIFactory1(&iid, &factoryPtr).Check("CreateDXGIFactory1");
            factory = (IDXGIFactory1*)factoryPtr;
            IDXGIAdapter1* adapter;
            // Both loops stop as soon as a LUID is found. Each output and adapter is released
            // after its check, including the one that matched.
            for (uint a = 0; luid == null && factory->EnumAdapters1(a, &adapter).Succeeded; a++)
            {
                IDXGIOutput* output;
                for (uint o = 0; luid == null && adapter->EnumOutputs(o, &output).Succeeded; o++)
                {
                    DXGI_OUTPUT_DESC od;
                    if (output->GetDesc(&od).Succeeded && od.Monitor == (HMONITOR)monitor)
                    {
                        DXGI_ADAPTER_DESC1 ad;
                        adapter->GetDesc1(&ad);
                        luid = ad.AdapterLuid;
                    }
                    ComUtil.Release(ref output);
                }
                ComUtil.Release(ref adapter);
            }
        }
        finally { ComUtil.Release(ref factory); }
        // A null LUID, meaning no output matched, or a software adapter's LUID both end with
        // CreateForAdapter using the first hardware adapter.
        return CreateForAdapter(luid, lowPriority: false);
    }

    /// <summary>A single-mip, single-slice texture.</summary>
    public ID3D11Texture2D* CreateTexture(uint width, uint height, DXGI_FORMAT format,
        D3D11_BIND_FLAG bind, D3D11_USAGE usage = D3D11_USAGE.D3D11_USAGE_DEFAULT,
        D3D11_CPU_ACCESS_FLAG cpu = 0)
    {
        // No multisampling and no misc flags; no initial data is passed, so the contents start
        // undefined, and the caller owns the returned texture.
        var desc = new D3D11_TEXTURE2D_DESC
        {
            Width = width, Height = height, MipLevels = 1, ArraySize = 1,
            Format = format, SampleDesc = new() { Count = 1, Quality = 0 },
            Usage = usage, BindFlags = bind, CPUAccessFlags = cpu,
            MiscFlags = 0,
        };
        ID3D11Texture2D* texture;
        Device->CreateTexture2D(&desc, null, &texture).Check("CreateTexture2D");
        return texture;
    }

    public void Dispose()
    {
        // Releases in order from the MF manager and WinRT wrapper down to the device itself; all
        // fields end up null, so calling Dispose again does nothing.
        ComUtil.Release(ref DeviceManager);
        WinRTDevice?.Dispose();
        WinRTDevice = null;
        ComUtil.Release(ref DxgiDevice);
        ComUtil.Release(ref Context);
        ComUtil.Release(ref Device);
    }
}

/// <summary>Audio format and encoder property GUIDs.</summary>
internal static class KnownGuids
{
    public static readonly Guid KSDATAFORMAT_SUBTYPE_IEEE_FLOAT = new(0x00000003, 0x0000, 0x0010, 0x80, 0x00, 0x00, 0xAA, 0x00, 0x38, 0x9B, 0x71);
    public static readonly Guid KSDATAFORMAT_SUBTYPE_PCM = new(0x00000001, 0x0000, 0x0010, 0x80, 0x00, 0x00, 0xAA, 0x00, 0x38, 0x9B, 0x71);
    public static readonly Guid CODECAPI_AVEncCommonRateControlMode = new(0x1C0608E9, 0x370C, 0x4710, 0x8A, 0x58, 0xCB, 0x61, 0x81, 0xC4, 0x24, 0x23);
    public static readonly Guid CODECAPI_AVEncCommonMeanBitRate = new(0xF7222374, 0x2144, 0x4815, 0xB5, 0x50, 0xA3, 0x7F, 0x8E, 0x12, 0xEE, 0x52);
    public static readonly Guid CODECAPI_AVEncCommonMaxBitRate = new(0x9651EAE4, 0x39B9, 0x4EBF, 0x85, 0xEF, 0xD7, 0xF4, 0x44, 0xEC, 0x74, 0x65);
    public static readonly Guid CODECAPI_AVEncCommonQuality = new(0xFCBF57A3, 0x7EA5, 0x4B0C, 0x96, 0x44, 0x69, 0xB4, 0x0C, 0x39, 0xC3, 0x91);
    public static readonly Guid CODECAPI_AVEncCommonQualityVsSpeed = new(0x98332DF8, 0x03CD, 0x476B, 0x89, 0xFA, 0x3F, 0x9E, 0x44, 0x2D, 0xEC, 0x9F);
    public static readonly Guid CODECAPI_AVEncMPVGOPSize = new(0x95F31B26, 0x95A4, 0x41AA, 0x93, 0x03, 0x24, 0x6A, 0x7F, 0xC6, 0xEE, 0xF1);
    public static readonly Guid CODECAPI_AVEncMPVDefaultBPictureCount = new(0x8D390AAC, 0xDC5C, 0x4200, 0xB5, 0x7F, 0x81, 0x4D, 0x04, 0xBA, 0xBA, 0xB2);
    public static readonly Guid CODECAPI_AVLowLatencyMode = new(0x9C27891A, 0xED7A, 0x40E1, 0x88, 0xE8, 0xB2, 0x27, 0x27, 0xA0, 0x24, 0xEE);
    public static readonly Guid CODECAPI_AVEncVideoForceKeyFrame = new(0x398C1B98, 0x8353, 0x475A, 0x9E, 0xF2, 0x8F, 0x26, 0x5D, 0x26, 0x03, 0x45);
    public static readonly Guid CODECAPI_AVEncVideoMaxNumRefFrame = new(0x964829ED, 0x94F9, 0x43B4, 0xB7, 0x4D, 0xEF, 0x40, 0x94, 0x4B, 0x69, 0xA0);
    public static readonly Guid CODECAPI_AVEncH264CABACEnable = new(0xEE6CAD62, 0xD305, 0x4248, 0xA6, 0x0E, 0xE1, 0xB2, 0x55, 0xF7, 0xCA, 0xF8);
}

/// <summary>
/// Media Foundation helpers: setters throw on failure, getters fall back, and creators hand back
/// owned references.
/// </summary>
static unsafe class Mf
{
    static int s_started;
    public static void EnsureStarted()
    {
        // Only the call that moves the flag from 0 to 1 runs MFStartup; all later calls return at
        // once.
        if (Interlocked.Exchange(ref s_started, 1) == 0)
            PInvoke.MFStartup(PInvoke.MF_SDK_VERSION << 16 | PInvoke.MF_API_VERSION, PInvoke.MFSTARTUP_FULL).Check("MFStartup");
    }

    // Raw FACILITY_MF HRESULTs.
    public static readonly HRESULT MF_E_ATTRIBUTENOTFOUND = (HRESULT)unchecked((int)0xC00D36E6);
    /// <summary>
    /// What IMFMediaEventGenerator.GetEvent returns in no-wait mode when no event is queued.
    /// </summary>
    public static readonly HRESULT MF_E_NO_EVENTS_AVAILABLE = (HRESULT)unchecked((int)0xC00D3E80);
    /// <summary>
    /// Values of the event types an asynchronous transform sends, compared against the type of each
    /// received event.
    /// </summary>
    public const uint METransformNeedInput = 601;
    public const uint METransformHaveOutput = 602;
    public const uint METransformDrainComplete = 603;
    public const uint METransformMarker = 604;
    public const uint MEError = 1;

    public static void SetGuid(IMFAttributes* a, Guid key, Guid value) => a->SetGUID(&key, &value).Check("SetGUID");
    public static void SetU32(IMFAttributes* a, Guid key, uint value) => a->SetUINT32(&key, value).Check("SetUINT32");
    public static void SetU64(IMFAttributes* a, Guid key, ulong value) => a->SetUINT64(&key, value).Check("SetUINT64");
    /// <summary>
    /// Packs the width into the high 32 bits and the height into the low 32 bits: 1920×1080 becomes
    /// (1920 &lt;&lt; 32) | 1080.
    /// </summary>
    public static void SetSize(IMFAttributes* a, Guid key, uint w, uint h) => SetU64(a, key, (ulong)w << 32 | h);
    /// <summary>
    /// Same packing as SetSize: a rate of 60/1 becomes (60 &lt;&lt; 32) | 1.
    /// </summary>
    public static void SetRatio(IMFAttributes* a, Guid key, uint num, uint den) => SetU64(a, key, (ulong)num << 32 | den);

    public static void SetBlob(IMFAttributes* a, Guid key, ReadOnlySpan<byte> blob)
    {
        // Pins the span for the duration of the call; an empty span pins a null pointer and passes
        // length 0.
        fixed (byte* p = &blob.GetPinnableReference())
            a->SetBlob(&key, p, (uint)blob.Length).Check("SetBlob");
    }

    public static void SetUnknown(IMFAttributes* a, Guid key, void* unk) =>
        a->SetUnknown(&key, (IUnknown*)unk).Check("SetUnknown");

    /// <summary>
    /// A missing key or wrong type returns fallback and does not throw.
    /// </summary>
    public static uint GetU32(IMFAttributes* a, Guid key, uint fallback = 0)
    {
        uint v;
        return a->GetUINT32(&key, &v).Succeeded ? v : fallback;
    }

    public static ulong GetU64(IMFAttributes* a, Guid key, ulong fallback = 0)
    {
        ulong v;
        return a->GetUINT64(&key, &v).Succeeded ? v : fallback;
    }

    /// <summary>
    /// Any failure gives Guid.Empty.
    /// </summary>
    public static Guid GetGuid(IMFAttributes* a, Guid key)
    {
        Guid v;
        return a->GetGUID(&key, &v).Succeeded ? v : Guid.Empty;
    }

    /// <summary>
    /// Returns null when the key is missing. Otherwise the allocated copy is moved into a managed
    /// array and freed with CoTaskMemFree.
    /// </summary>
    public static byte[]? GetBlob(IMFAttributes* a, Guid key)
    {
        byte* ptr;
        uint size;
        if (a->GetAllocatedBlob(&key, &ptr, &size).Failed)
            return null;
        var blob = new byte[(int)size];
        Marshal.Copy((nint)ptr, blob, 0, (int)size);
        PInvoke.CoTaskMemFree(ptr);
        return blob;
    }

    public static IMFMediaType* CreateMediaType()
    {
        IMFMediaType* t;
        PInvoke.MFCreateMediaType(&t).Check("MFCreateMediaType");
        return t;
    }

    public static IMFAttributes* CreateAttributes(uint size)
    {
        IMFAttributes* a;
        PInvoke.MFCreateAttributes(&a, size).Check("MFCreateAttributes");
        return a;
    }

    /// <summary>
    /// Copies the bytes into a new memory buffer and wraps it in a sample with the given time and
    /// duration, both in 100ns units; the caller owns the sample.
    /// </summary>
    public static IMFSample* CreateMemorySample(ReadOnlySpan<byte> data, long time100ns, long duration100ns)
    {
        IMFMediaBuffer* buffer;
        // At least one byte is requested, so an empty span still gets a buffer; its current length
        // is then set to 0.
        PInvoke.MFCreateMemoryBuffer((uint)Math.Max(1, data.Length), &buffer)
            .Check("MFCreateMemoryBuffer");
        try
        {
            byte* dst;
            uint maxLen, curLen;
            buffer->Lock(&dst, &maxLen, &curLen).Check("IMFMediaBuffer.Lock");
            data.CopyTo(new Span<byte>(dst, data.Length));
            buffer->Unlock();
            buffer->SetCurrentLength((uint)data.Length);
            IMFSample* sample;
            PInvoke.MFCreateSample(&sample).Check("MFCreateSample");
            sample->AddBuffer(buffer).Check("AddBuffer");
            sample->SetSampleTime(time100ns);
            sample->SetSampleDuration(duration100ns);
            return sample;
        }
        finally
        {
            // The sample holds its own reference to the buffer, so the local one is always
            // released.
            buffer->Release();
        }
    }

    /// <summary>
    /// One ProcessOutput call on stream 0. When the transform does not provide its samples, one with a
    /// buffer of <paramref name="size"/> bytes is handed in. On success the caller owns <paramref name="sample"/>.
    /// </summary>
    public static HRESULT ProcessOutput(IMFTransform* mft, bool providesSamples, uint size, out IMFSample* sample)
    {
        // The transform fills own when it does not allocate output samples. Example:
        // providesSamples false and size 4096 hand in a sample with a 4096-byte buffer.
        IMFSample* own = null;
        if (!providesSamples)
        {
            IMFMediaBuffer* buffer;
            PInvoke.MFCreateSample(&own).Check("MFCreateSample");
            PInvoke.MFCreateMemoryBuffer(Math.Max(1u, size), &buffer).Check("MFCreateMemoryBuffer");
            // The sample holds its own reference to the buffer, so the local buffer reference is
            // dropped straight after.
            own->AddBuffer(buffer);
            buffer->Release();
        }
        var data = new MFT_OUTPUT_DATA_BUFFER { dwStreamID = 0, pSample = own };
        uint status;
        var hr = mft->ProcessOutput(0, 1, &data, &status);
        // Events returned with the output are not used, so they are released at once.
        if (data.pEvents != null) data.pEvents->Release();
        sample = hr.Succeeded ? data.pSample : null;
        // A transform that failed may still have handed back (or kept) the sample given to it.
        if (hr.Failed && data.pSample != null) data.pSample->Release();
        else if (hr.Failed && own != null && data.pSample != own) own->Release();
        return hr;
    }

    /// <summary>
    /// Copies the sample's data into a managed array, joining multiple buffers into one first.
    /// </summary>
    public static byte[] ReadSampleBytes(IMFSample* sample)
    {
        IMFMediaBuffer* buffer;
        // Gives a single buffer holding all of the sample's data, which the finally block
        // releases.
        sample->ConvertToContiguousBuffer(&buffer)
            .Check("ConvertToContiguousBuffer");
        try
        {
            byte* ptr;
            uint maxLen, currentLen;
            buffer->Lock(&ptr, &maxLen, &currentLen).Check("IMFMediaBuffer.Lock");
            // Only currentLen, the valid data, is copied, not the buffer's full capacity in
            // maxLen.
            var bytes = new byte[(int)currentLen];
            Marshal.Copy((nint)ptr, bytes, 0, (int)currentLen);
            buffer->Unlock();
            return bytes;
        }
        finally
        {
            buffer->Release();
        }
    }
}
