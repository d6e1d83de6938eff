using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using Clink.Native;
using Clink.Services;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.Graphics.Gdi;
using Windows.Win32.UI.WindowsAndMessaging;

// ScreenPlacement — pixel/display math for the UI: work areas, window sizes, DPI scale, and
// Place(), which computes a window's X,Y from its current size and moves it there. X/Y go through
// Win32 SetWindowPos with SWP_NOACTIVATE, so an overlay never takes focus, and into HWND_TOPMOST.
namespace Clink.UI;

internal static class ScreenPlacement
{
    // Exclude a window from screen-capture APIs (Windows 10 2004+).
    private const uint WDA_EXCLUDEFROMCAPTURE = 0x00000011;

    [DllImport("user32.dll")]
    private static extern int SetWindowDisplayAffinity(nint hwnd, uint affinity);

    // The work area to clamp to for a monitor, re-read from the OS by the monitor's handle.
    public static RECT WorkAreaOf(MonitorInfo? mon)
    {
        if (mon is not null)
        {
            if (TryWorkArea(new(mon.Handle), out var work)) return work;
            // The snapshot's handle went stale: re-resolve by the monitor's centre, with the
            // snapshot's own rect as the fallback.
            if (TryWorkArea(PInvoke.MonitorFromPoint(
                    new(mon.Left + mon.Width / 2, mon.Top + mon.Height / 2),
                    MONITOR_FROM_FLAGS.MONITOR_DEFAULTTONEAREST), out work))
                return work;
            // The rect is built from Left/Top plus Width/Height, so right and bottom are
            // exclusive: Left 1920, Width 2560 gives right 4480.
            return new(mon.Left, mon.Top, mon.Left + mon.Width, mon.Top + mon.Height);
        }

        // With no primary screen reported, a 1920x1080 area at the origin is used so callers still
        // get a usable rect.
        var wa = System.Windows.Forms.Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1920, 1080);
        return new RECT(wa);
    }

    private static unsafe bool TryWorkArea(HMONITOR hm, out RECT work)
    {
        work = default;
        if (hm.IsNull) return false;
        // GetMonitorInfo needs cbSize set to the struct size before the call.
        var info = new MONITORINFO { cbSize = (uint)sizeof(MONITORINFO) };
        if (!PInvoke.GetMonitorInfo(hm, ref info)) return false;
        work = info.rcWork;
        return true;
    }

    // A window's top-level HWND — null until the window has been shown.
    public static HWND HwndOf(System.Windows.Window w) =>
        new(new WindowInteropHelper(w).Handle);

    // Best-effort: has no effect before the window is shown or when the affinity is refused.
    public static void ExcludeFromCapture(nint hwnd)
    {
        if (hwnd != 0) SetWindowDisplayAffinity(hwnd, WDA_EXCLUDEFROMCAPTURE);
    }

    // No exclusion while DocShots is on.
    public static void ExcludeFromCaptureUnlessDocShots(nint hwnd)
    {
        if (!AppController.DocShots) ExcludeFromCapture(hwnd);
    }

    // The window's current pixel size: the HWND rect once the window has a handle,
    // otherwise the WPF ActualWidth/Height readout.
    public static (int W, int H) SizeOf(System.Windows.Window w)
    {
        var hwnd = HwndOf(w);
        if (!hwnd.IsNull && PInvoke.GetWindowRect(hwnd, out var rc))
            return (rc.right - rc.left, rc.bottom - rc.top);

        // The WPF size is cast to int, which drops any fraction, so 799.6 becomes 799.
        return ((int)w.ActualWidth, (int)w.ActualHeight);
    }

    // A window's current DPI scale (DPI/96); 1.0 when the window has no handle or no DPI is reported.
    public static double ScaleOf(System.Windows.Window w)
    {
        var hwnd = HwndOf(w);
        if (hwnd.IsNull) return 1.0;

        var dpi = PInvoke.GetDpiForWindow(hwnd);
        // 144 DPI gives 1.5; a zero DPI falls through to 1.0 rather than dividing to a zero scale.
        if (dpi != 0) return dpi / 96.0;

        return 1.0;
    }

    // Set a window's X,Y through Win32 SetWindowPos without activating it. Returns true when the
    // window's size changed across the move (the cue to recompute the position), false otherwise.
    public static unsafe bool Move(System.Windows.Window w, int x, int y)
    {
        var hwnd = HwndOf(w);
        if (hwnd.IsNull) return false;
        // Quiet mode: conceal instead of moving.
        if (QuietMode.Active)
        {
            QuietMode.Conceal((nint)hwnd.Value);
            return false;
        }

        var (w0, h0) = SizeOf(w);
        // SWP_NOSIZE makes Win32 ignore the 0,0 size, so only X,Y change; HWND_TOPMOST keeps the
        // overlay above normal windows.
        PInvoke.SetWindowPos(hwnd, HWND.HWND_TOPMOST, x, y, 0, 0,
            SET_WINDOW_POS_FLAGS.SWP_NOACTIVATE | SET_WINDOW_POS_FLAGS.SWP_NOSIZE);
        // Reading the size again after the move catches a resize during it, such as a DPI change
        // on reaching a display with a different scale.
        var (w1, h1) = SizeOf(w);
        return w1 != w0 || h1 != h0;
    }

    // Position a window from its current size: the callback computes X,Y, and the move is
    // re-issued once if the window's size changed across the first move.
    public static void Place(
        System.Windows.Window w,
        System.Func<int, int, (int X, int Y)> position)
    {
        // A second pass recomputes X,Y from the new size; the cap stops a loop if the size keeps
        // changing between displays.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            var (W, H) = SizeOf(w);
            var (locX, locY) = position(W, H);
            if (!Move(w, locX, locY)) break;
        } // at most 2 moves
    }
}
