using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows.Interop;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.UI.WindowsAndMessaging;

namespace Clink.Services;

// One place for Clink's icon-size rule, so the taskbar and the window
// decorations never drift apart.
//
// Both sizes follow the taskbar's DPI: sm_cxsmicon at that DPI for the small
// icon, and 1.5 times that for the big one.
internal static class AppIcons
{
    private const uint ICON_SMALL = 0;
    private const uint ICON_BIG   = 1;
    private const uint WM_SETICON = 0x0080;

    // One icon object per size, resolved once.
    private static readonly object Gate = new();
    /// <summary>
    /// Keyed by pixel size; entries are never removed, so each distinct size keeps one icon alive
    /// for the process's life.
    /// </summary>
    private static readonly Dictionary<int, System.Drawing.Icon> Cache = new();

    // The DPI of the taskbar's own window, or the system DPI when that
    // cannot be read.
    public static uint TaskbarDpi()
    {
        // With no tray window found, the null handle makes GetDpiForWindow return 0, which falls
        // through to the system DPI.
        var tray = PInvoke.FindWindow("Shell_TrayWnd", (string?)null);
        uint dpi = PInvoke.GetDpiForWindow(tray);
        return dpi == 0 ? PInvoke.GetDpiForSystem() : dpi;
    }

    // sm_cxsmicon at that DPI is the small icon; the big one is 1.5 times that.
    public static int SmallIconSize() => PInvoke.GetSystemMetricsForDpi(SYSTEM_METRICS_INDEX.SM_CXSMICON, TaskbarDpi());
    /// <summary>
    /// Integer 3/2 scaling truncates: a 16 px small icon gives 24, a 21 px one gives 31.
    /// </summary>
    public static int TaskbarIconSize() => SmallIconSize() * 3 / 2;

    // The windows Attach was called for, so a refresh reaches only those.
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<System.Windows.Window, object> Attached = new();

    // Applies the icons at SourceInitialized and again on every DPI change.
    public static void Attach(System.Windows.Window w)
    {
        // The table holds the window weakly, so a closed window can still be collected;
        // AddOrUpdate makes a repeat call harmless.
        Attached.AddOrUpdate(w, new object());
        w.SourceInitialized += (_, _) => Apply(w);
        w.DpiChanged += (_, _) => Apply(w);
        // A window can already have its handle by the time this runs:
        // SourceInitialized has fired already and will not fire again.
        if (new WindowInteropHelper(w).Handle != 0)
            Apply(w);
    }

    // Re-applies the icons to every open window that was attached.
    public static void RefreshWindows()
    {
        try {
            // Outside a running WPF application there are no windows to walk.
            if (System.Windows.Application.Current is not { } app)
                return;
            foreach (System.Windows.Window w in app.Windows)
                if (Attached.TryGetValue(w, out _))
                    Apply(w);
        } catch (Exception ex) { Log.Warn("window icons refresh: " + ex.Message); }
    }

    // The small and the big icon, both sized from the taskbar's DPI.
    private static void Apply(System.Windows.Window w)
    {
        try {
            nint h = new WindowInteropHelper(w).Handle;
            if (h == 0)
                return;
            int small = SmallIconSize();
            SetIcon(h, ICON_SMALL, IconAt(small));
            // Computed from the same small size read, so both icons come from one DPI reading even
            // if the DPI changes in between.
            SetIcon(h, ICON_BIG, IconAt(small * 3 / 2));
        } catch (Exception ex) { Log.Warn("window icon: " + ex.Message); }
    }

    // WM_SETICON with the icon's handle; a missing icon is skipped.
    private static void SetIcon(nint hwnd, uint which, System.Drawing.Icon? icon)
    {
        if (icon is not null)
            PInvoke.SendMessage(new HWND(hwnd), WM_SETICON, (WPARAM)which, (LPARAM)icon.Handle);
    }

    // One cached object per size, taken from the exe's own icon at index 0.
    private static System.Drawing.Icon? IconAt(int size)
    {
        string? exe = Environment.ProcessPath;
        if (size <= 0 || exe is null)
            return null;
        lock (Gate) {
            // The lock keeps two threads from extracting and caching the same size twice.
            if (Cache.TryGetValue(size, out var hit))
                return hit;
            try {
                // Only a successful extraction is cached, so a size that failed is tried again on
                // the next call.
                var icon = System.Drawing.Icon.ExtractIcon(exe, 0, size);
                if (icon is not null)
                    Cache[size] = icon;
                return icon;
            } catch (Exception ex) { Log.Warn($"window icon {size} px: " + ex.Message); return null; }
        }
    }
}
