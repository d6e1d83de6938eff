/*
 * Builds the list of desktop monitors by collecting GDI monitor handles through an unmanaged
 * callback, then joining each handle with DXGI output data keyed by monitor handle and
 * DisplayConfig data keyed by GDI device name. The callback writes into a thread-static list that
 * Enumerate sets before enumeration and clears afterwards, so it must only run inside Enumerate.
 * Both query helpers swallow exceptions and return whatever they gathered. Missing data falls back
 * to defaults: an 80-nit SDR white level, empty names, zero max luminance, and no HDR unless one
 * source reports it.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Windows.Win32;
using Windows.Win32.Devices.Display;
using Windows.Win32.Foundation;
using Windows.Win32.Graphics.Dxgi;
using Windows.Win32.Graphics.Dxgi.Common;
using Windows.Win32.Graphics.Gdi;
using static Windows.Win32.PInvoke;

namespace Clink.Native;

internal sealed record MonitorInfo(
    nint    Handle,
    string  DeviceName,
    string  FriendlyName,
    int     Left,
    int     Top,
    int     Width,
    int     Height,
    bool    IsPrimary,
    bool    IsHdr,
    float   SdrWhiteNits,
    float   MaxLuminance,
    string  AdapterName)
{
    /// <summary>
    /// Uses the friendly name when there is one, otherwise the device name without its prefix; e.g.
    /// a blank FriendlyName, DeviceName "\\.\DISPLAY1", 1920×1080 and no HDR gives "DISPLAY1 ·
    /// 1920×1080".
    /// </summary>
    public string Label =>
        $"{(string.IsNullOrWhiteSpace(FriendlyName) ? DeviceName.Replace(@"\\.\", "") : FriendlyName)} · " +
        $"{Width}×{Height}{(IsHdr ? " · HDR" : "")}";

    public string ShortName => DeviceName.Replace(@"\\.\", "");
}

/// Combines GDI monitor enumeration with DXGI color-space and DisplayConfig SDR white level.
internal static class Monitors
{
    /// <summary>
    /// The callback gets no managed state, since lparam is unused, so it reaches the list through
    /// this field; being thread-static, Enumerate calls on different threads fill separate lists.
    /// </summary>
    [ThreadStatic] private static List<nint>? t_handles;

    /// <summary>
    /// The attribute lets the method's address be passed directly to EnumDisplayMonitors as a
    /// stdcall function pointer; the null-forgiving access relies on Enumerate having set t_handles
    /// first.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvStdcall) })]
    private static unsafe BOOL EnumProc(HMONITOR monitor, HDC hdc, RECT* rect, LPARAM lparam)
    {
        t_handles!.Add((nint)monitor.Value);
        // Returning true keeps GDI enumerating the remaining monitors.
        return true;
    }

    /// <summary>
    /// Every monitor attached to the desktop, in GDI's order: its place and size, whether it is the primary one
    /// and whether it shows HDR, with DXGI's color space and DisplayConfig's name and SDR white level.
    /// </summary>
    public static unsafe List<MonitorInfo> Enumerate()
    {
        // Cleared in the finally block, so no list stays attached to the thread if enumeration
        // throws.
        t_handles = new List<nint>();
        List<nint> handles;
        try
        {
            // A null device context and null clip rectangle ask GDI for every monitor on the
            // virtual desktop.
            EnumDisplayMonitors(default, null, &EnumProc, default);
            handles = t_handles;
        }
        finally { t_handles = null; }

        // Both sources are queried once up front, and each monitor is then matched to them by
        // lookup.
        var dxgi = QueryDxgiOutputs();
        var cfg = QueryDisplayConfig();
        var list = new List<MonitorInfo>();
        foreach (var h in handles)
        {
            var info = new MONITORINFOEXW();
            info.monitorInfo.cbSize = (uint)sizeof(MONITORINFOEXW);
            // cbSize must name the extended struct so szDevice is filled too; a monitor whose info
            // cannot be read is skipped, so the result can be shorter than the handle list.
            if (!GetMonitorInfo((HMONITOR)h, (MONITORINFO*)&info)) continue;
            var r = info.monitorInfo.rcMonitor;
            string device = info.szDevice.ToString();
            // On a miss, d stays default: zero max luminance and a null adapter name, hence the
            // "??" below.
            dxgi.TryGetValue(h, out var d);
            bool known = cfg.TryGetValue(device, out var c);
            // A monitor shows HDR when Windows has advanced color on for it, or DXGI reports the PQ color space.
            bool hdr = known && c.AdvancedColorEnabled
                || d.ColorSpace == DXGI_COLOR_SPACE_TYPE.DXGI_COLOR_SPACE_RGB_FULL_G2084_NONE_P2020;
            // Size comes from the monitor rectangle, e.g. left -1920 and right 0 give width 1920;
            // the SDR white level falls back to 80 when DisplayConfig has no entry or reports
            // zero.
            list.Add(new MonitorInfo(h, device, known ? c.Friendly : "", r.left, r.top, r.right - r.left, r.bottom - r.top,
                (info.monitorInfo.dwFlags & MONITORINFOF_PRIMARY) != 0, hdr, known && c.SdrWhiteNits > 0 ? c.SdrWhiteNits : 80f,
                d.MaxLuminance, d.Adapter ?? ""));
        }
        return list;
    }

    private readonly record struct DxgiInfo(
        DXGI_COLOR_SPACE_TYPE ColorSpace,
        float                MaxLuminance,
        string               Adapter);

    private readonly record struct CfgInfo(
        string Friendly,
        float  SdrWhiteNits,
        bool   AdvancedColorEnabled);

    /// <summary>
    /// Walks each adapter and each of its outputs until enumeration fails, keying results by
    /// monitor handle so they match the GDI handles; a later output for the same monitor overwrites
    /// an earlier one.
    /// </summary>
    private static unsafe Dictionary<nint, DxgiInfo> QueryDxgiOutputs()
    {
        var result = new Dictionary<nint, DxgiInfo>();

        IDXGIFactory1* factory = null;
        try
        {
            var iid = IDXGIFactory1.IID_Guid;
            void* pv;
            var hr = CreateDXGIFactory1(&iid, &pv);
            // If the factory cannot be created, no DXGI data is returned and every monitor gets
            // the defaults.
            if (hr.Failed) return result;
            factory = (IDXGIFactory1*)pv;

            for (uint ai = 0; ; ai++)
            {
                IDXGIAdapter1* adapter;
                if (factory->EnumAdapters1(ai, &adapter).Failed) break;

                DXGI_ADAPTER_DESC1 adesc;
                adapter->GetDesc1(&adesc);
                string adapterName = adesc.Description.ToString();

                for (uint oi = 0; ; oi++)
                {
                    IDXGIOutput* output;
                    if (adapter->EnumOutputs(oi, &output).Failed) break;

                    // IDXGIOutput6 supplies the real color space and peak luminance; without it
                    // the output is recorded as SDR with zero luminance.
                    var out6 = ComUtil.TryQuery<IDXGIOutput6>(output);
                    if (out6 != null)
                    {
                        hr = out6->GetDesc1(out var desc);
                        if (hr.Succeeded)
                            result[(nint)desc.Monitor.Value] =
                                new DxgiInfo(desc.ColorSpace, desc.MaxLuminance, adapterName);
                        // The IDXGIOutput6 pointer and the base output are released separately,
                        // each once per iteration; the factory is released in the finally block
                        // even after an exception.
                        ComUtil.Release(ref out6);
                    }
                    else
                    {
                        // Older path — falls back to sRGB assumption.
                        hr = output->GetDesc(out var desc);
                        if (hr.Succeeded)
                            result[(nint)desc.Monitor.Value] = new DxgiInfo(
                                DXGI_COLOR_SPACE_TYPE.DXGI_COLOR_SPACE_RGB_FULL_G22_NONE_P709,
                                0f, adapterName);
                    }
                    ComUtil.Release(ref output);
                }
                ComUtil.Release(ref adapter);
            }
        }
        catch { /* DXGI optional */ }
        finally { ComUtil.Release(ref factory); }

        return result;
    }

    /// <summary>
    /// Reads only active display paths, keyed case-insensitively by GDI source name so lookups by
    /// szDevice match.
    /// </summary>
    private static unsafe Dictionary<string, CfgInfo> QueryDisplayConfig()
    {
        var result = new Dictionary<string, CfgInfo>(StringComparer.OrdinalIgnoreCase);

        try
        {
            const QUERY_DISPLAY_CONFIG_FLAGS flags = QUERY_DISPLAY_CONFIG_FLAGS.QDC_ONLY_ACTIVE_PATHS;
            // Buffer sizes are fetched first; the query may lower the counts, so the loop uses the
            // returned pathCount.
            if (GetDisplayConfigBufferSizes(flags, out var pathCount, out var modeCount) != 0)
                return result;

            var paths = new DISPLAYCONFIG_PATH_INFO[(int)pathCount];
            var modes = new DISPLAYCONFIG_MODE_INFO[(int)modeCount];
            if (PInvoke.QueryDisplayConfig(flags, ref pathCount, paths, ref modeCount, modes) != 0)
                return result;

            for (int pi = 0; pi < (int)pathCount; pi++)
            {
                ref var path = ref paths[pi];

                // Source device name: GDI device name (\\.\DISPLAY1 etc.)
                DISPLAYCONFIG_SOURCE_DEVICE_NAME srcName = default;
                srcName.header.type     = DISPLAYCONFIG_DEVICE_INFO_TYPE.DISPLAYCONFIG_DEVICE_INFO_GET_SOURCE_NAME;
                srcName.header.size     = (uint)sizeof(DISPLAYCONFIG_SOURCE_DEVICE_NAME);
                srcName.header.adapterId = path.sourceInfo.adapterId;
                srcName.header.id        = path.sourceInfo.id;
                // A path whose GDI source name cannot be read is skipped, because that name is the
                // join key.
                if (DisplayConfigGetDeviceInfo(ref srcName.header) != 0) continue;
                string gdiName = srcName.viewGdiDeviceName.ToString();

                // Target friendly name.
                DISPLAYCONFIG_TARGET_DEVICE_NAME tgtName = default;
                tgtName.header.type      = DISPLAYCONFIG_DEVICE_INFO_TYPE.DISPLAYCONFIG_DEVICE_INFO_GET_TARGET_NAME;
                tgtName.header.size      = (uint)sizeof(DISPLAYCONFIG_TARGET_DEVICE_NAME);
                tgtName.header.adapterId = path.targetInfo.adapterId;
                tgtName.header.id        = path.targetInfo.id;
                string friendly = DisplayConfigGetDeviceInfo(ref tgtName.header) == 0
                    ? tgtName.monitorFriendlyDeviceName.ToString()
                    : "";

                // SDR white level (only meaningful for HDR monitors).
                DISPLAYCONFIG_SDR_WHITE_LEVEL wl = default;
                wl.header.type      = DISPLAYCONFIG_DEVICE_INFO_TYPE.DISPLAYCONFIG_DEVICE_INFO_GET_SDR_WHITE_LEVEL;
                wl.header.size      = (uint)sizeof(DISPLAYCONFIG_SDR_WHITE_LEVEL);
                wl.header.adapterId = path.targetInfo.adapterId;
                wl.header.id        = path.targetInfo.id;
                float sdrWhiteNits = 80f;
                // The reported level is in thousandths of 80 nits, so 1000 gives 80 nits and 2500
                // gives 200; a failed call or zero keeps 80.
                if (DisplayConfigGetDeviceInfo(ref wl.header) == 0 && wl.SDRWhiteLevel > 0)
                    sdrWhiteNits = wl.SDRWhiteLevel * 80f / 1000f;

                // HDR advanced color state.
                DISPLAYCONFIG_GET_ADVANCED_COLOR_INFO ac = default;
                ac.header.type      = DISPLAYCONFIG_DEVICE_INFO_TYPE.DISPLAYCONFIG_DEVICE_INFO_GET_ADVANCED_COLOR_INFO;
                ac.header.size      = (uint)sizeof(DISPLAYCONFIG_GET_ADVANCED_COLOR_INFO);
                ac.header.adapterId = path.targetInfo.adapterId;
                ac.header.id        = path.targetInfo.id;
                bool advancedColor = DisplayConfigGetDeviceInfo(ref ac.header) == 0 && ac.advancedColorEnabled;

                // When several paths share one source, the last path written wins.
                result[gdiName] = new CfgInfo(friendly, sdrWhiteNits, advancedColor);
            }
        }
        catch { /* DisplayConfig optional */ }

        return result;
    }
}
