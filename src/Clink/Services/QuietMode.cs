using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using Clink.Services.Localization;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.UI.WindowsAndMessaging;

namespace Clink.Services;

/// <summary>
/// A quiet dev instance (<c>--dev --dev-quiet</c>) runs beside the user's work without being seen:
/// it starts paused, its windows are put off screen or left a one-pixel sliver, none of them takes
/// the foreground, and when one does anyway the foreground goes back to the window the user had.
/// The rules are plain functions; the window handling runs only when <see cref="Active"/>.
/// </summary>
internal static class QuietMode
{
    /// <summary>This process is a quiet instance.</summary>
    public static bool Active => AppController.IsQuiet;

    public static bool IsQuiet(bool dev, bool devQuiet) => dev && devQuiet;

    /// <summary>
    /// A dev instance starts paused unless it is asked to record: --dev-record for a plain one,
    /// --dev-quiet-record for a quiet one (a capture border must never show on the user's screen).
    /// </summary>
    public static bool StartsPaused(bool dev, bool devRecord, bool devQuiet, bool devQuietRecord)
        => dev && (devQuiet ? !devQuietRecord : !devRecord);

    /// <summary>The dev marker is hidden only by --dev --dev-quiet --dev-no-marker.</summary>
    public static bool HidesMarker(bool dev, bool devQuiet, bool noMarker) => dev && devQuiet && noMarker;

    /// <summary>The demo game of a quiet dev instance, trimmed; null otherwise.</summary>
    public static string? DemoGameName(bool dev, bool devQuiet, string? game)
        => dev && devQuiet && !string.IsNullOrWhiteSpace(game) ? game.Trim() : null;

    /// <summary>The status a quiet dev instance shows for its demo game ("Recording · game"), or null.</summary>
    public static string? DemoStatusText(bool dev, bool devQuiet, string? game)
        => DemoGameName(dev, devQuiet, game) is { } name ? L.T("Recording · {game}", ("game", name)) : null;

    /// <summary>The game a sample toast names: the demo game, or the built-in sample.</summary>
    public static string SampleToastGame(string? demoGame)
        => string.IsNullOrWhiteSpace(demoGame) ? "Overwatch" : demoGame.Trim();

    /// <summary>What a path box shows: the placeholder in doc-shot mode, the real path otherwise.</summary>
    public static string Shown(bool docShots, string real, string placeholder) => docShots ? placeholder : real;

    // ---- the overlay scope: windows created inside it are overlays, which may take the foreground ----

    private static int s_overlayDepth;

    public static bool IsCreatingOverlay => Volatile.Read(ref s_overlayDepth) > 0;

    public static IDisposable CreatingOverlay()
    {
        Interlocked.Increment(ref s_overlayDepth);
        return new OverlayScope();
    }

    private sealed class OverlayScope : IDisposable
    {
        private int _disposed;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) == 0) Interlocked.Decrement(ref s_overlayDepth);
        }
    }

    // ---- window handling (only in a quiet instance) ----

    private static readonly QuietForegroundGuard s_guard = new();
    private static Windows.Win32.UI.Accessibility.WINEVENTPROC? s_proc;
    private static nint s_hook;
    private static nint s_showHook;
    private static readonly HashSet<nint> s_hidden = [];

    /// <summary>Watches foreground changes, to hand the foreground back when one of ours takes it, and the
    /// windows this process shows, to conceal each of ours as it appears (message boxes and popups too).</summary>
    public static void InstallWindowHook()
    {
        if (s_hook != 0) return;
        s_proc = OnWinEvent;
        s_hook = PInvoke.SetWinEventHook(PInvoke.EVENT_SYSTEM_FOREGROUND, PInvoke.EVENT_SYSTEM_FOREGROUND, 0, s_proc, 0, 0,
            PInvoke.WINEVENT_OUTOFCONTEXT);
        if (s_hook == 0) Log.Warn("quiet: the foreground hook could not be set");
        s_showHook = PInvoke.SetWinEventHook(PInvoke.EVENT_OBJECT_SHOW, PInvoke.EVENT_OBJECT_SHOW, 0, s_proc,
            (uint)Environment.ProcessId, 0, PInvoke.WINEVENT_OUTOFCONTEXT);
        if (s_showHook == 0) Log.Warn("quiet: the window hook could not be set");
    }

    public static void RemoveWindowHook()
    {
        if (s_hook != 0) PInvoke.UnhookWinEvent(s_hook);
        if (s_showHook != 0) PInvoke.UnhookWinEvent(s_showHook);
        s_hook = 0;
        s_showHook = 0;
        s_proc = null;
        s_guard.Reset();
    }

    /// <summary>Every WPF window of ours is concealed when it has loaded (inside Show, at its first size),
    /// unless it is an overlay; the window hook conceals the rest of ours (message boxes, popups).</summary>
    public static void RegisterWindowHandlers()
    {
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent, new RoutedEventHandler((sender, _) =>
        {
            if (sender is not Window w || IsCreatingOverlay) return;
            var hwnd = new WindowInteropHelper(w).Handle;
            if (hwnd != 0) Conceal(hwnd);
        }));
    }

    private static unsafe void OnWinEvent(nint hook, uint evt, nint hwnd, int idObject, int idChild, uint thread, uint time)
    {
        try
        {
            if (evt == PInvoke.EVENT_OBJECT_SHOW)
            {
                // The event comes after Show has returned and an overlay's scope has closed, so a WPF
                // Window is left to the Loaded handler, which runs inside Show and knows an overlay.
                if (idObject == PInvoke.OBJID_WINDOW && idChild == 0 && HwndSource.FromHwnd(hwnd)?.RootVisual is not Window
                    && Classify(hwnd) == QuietWindowKind.Ours) Conceal(hwnd);
                return;
            }
            uint pid = 0;
            PInvoke.GetWindowThreadProcessId((HWND)hwnd, &pid);
            bool own = pid == (uint)Environment.ProcessId;
            var (action, target) = s_guard.OnForeground(hwnd, own, IsCreatingOverlay, own && s_hidden.Contains(hwnd),
                IsUsable, (nint)PInvoke.GetForegroundWindow(), Environment.TickCount64);
            if (action == QuietForegroundAction.Restore) PInvoke.SetForegroundWindow((HWND)target);
        }
        catch (Exception ex)
        {
            Log.Warn("quiet: foreground " + ex.Message);
        }
    }

    /// <summary>What a window of this process is, by what Windows says of it (QuietWindows.Classify).</summary>
    private static unsafe QuietWindowKind Classify(nint hwnd)
    {
        var h = (HWND)hwnd;
        var style = (uint)PInvoke.GetWindowLongPtr(h, WINDOW_LONG_PTR_INDEX.GWL_STYLE);
        // A top-level window's parent is the desktop; a message-only window's is the message root
        // (a child's is its parent window, which Classify tells by the child style).
        bool messageOnly = PInvoke.GetAncestor(h, GET_ANCESTOR_FLAGS.GA_PARENT) != PInvoke.GetDesktopWindow();
        Span<char> name = stackalloc char[257];
        var className = new string(name[..PInvoke.GetClassName(h, name)]);
        var text = stackalloc char[256];
        var title = new string(text, 0, PInvoke.GetWindowText(h, (PWSTR)text, 256));
        // GetClassName spells the standard dialog's atom as "#32770", which Classify takes as well.
        return QuietWindows.Classify(messageOnly, style, 0, className, title, IsCreatingOverlay);
    }

    private static unsafe bool IsUsable(nint hwnd)
    {
        uint pid = 0;
        bool exists = PInvoke.GetWindowThreadProcessId((HWND)hwnd, &pid) != 0;
        return QuietWindows.IsUsableTarget(exists, PInvoke.IsWindowVisible((HWND)hwnd), false, pid == (uint)Environment.ProcessId);
    }

    /// <summary>Shows a window without taking the foreground.</summary>
    public static void ShowWithoutActivating(Window window)
    {
        window.ShowActivated = false;
        window.Show();
    }

    /// <summary>Puts the main window right of every monitor, at its own size.</summary>
    public static void PlaceMainWindow(Window window)
    {
        var origin = QuietPlacement.OffScreen(VirtualScreen, new Size(window.Width, window.Height));
        window.WindowStartupLocation = WindowStartupLocation.Manual;
        window.Left = origin.X;
        window.Top = origin.Y;
        window.ShowActivated = false;
    }

    /// <summary>Leaves a window one pixel column over the right-most monitor, so Windows still counts it as on screen.</summary>
    public static void Conceal(nint hwnd)
    {
        s_hidden.Add(hwnd);
        if (HwndSource.FromHwnd(hwnd)?.RootVisual is not Window w)
        {
            ConcealNative(hwnd);
            return;
        }
        var size = new Size(double.IsNaN(w.Width) ? w.ActualWidth : w.Width, double.IsNaN(w.Height) ? w.ActualHeight : w.Height);
        var dpi = VisualTreeHelper.GetDpi(w);
        var monitors = System.Windows.Forms.Screen.AllScreens
            .Select(s => new Rect(s.Bounds.X / dpi.DpiScaleX, s.Bounds.Y / dpi.DpiScaleY,
                s.Bounds.Width / dpi.DpiScaleX, s.Bounds.Height / dpi.DpiScaleY))
            .ToList();
        var at = QuietPlacement.Sliver(monitors, size) ?? QuietPlacement.OffScreen(VirtualScreen, size);
        w.Left = at.X;
        w.Top = at.Y;
    }

    /// <summary>A window that is no WPF Window (a message box, a dialog, a popup such as a combo's drop-down)
    /// is moved in pixels, without activating it.</summary>
    private static void ConcealNative(nint hwnd)
    {
        if (!PInvoke.GetWindowRect((HWND)hwnd, out var r)) return;
        var size = new Size(r.right - r.left, r.bottom - r.top);
        var monitors = System.Windows.Forms.Screen.AllScreens
            .Select(s => new Rect(s.Bounds.X, s.Bounds.Y, s.Bounds.Width, s.Bounds.Height)).ToList();
        var all = System.Windows.Forms.SystemInformation.VirtualScreen;
        var at = QuietPlacement.Sliver(monitors, size) ?? QuietPlacement.OffScreen(new Rect(all.X, all.Y, all.Width, all.Height), size);
        PInvoke.SetWindowPos((HWND)hwnd, default, (int)at.X, (int)at.Y, 0, 0,
            SET_WINDOW_POS_FLAGS.SWP_NOSIZE | SET_WINDOW_POS_FLAGS.SWP_NOZORDER | SET_WINDOW_POS_FLAGS.SWP_NOACTIVATE);
    }

    private static Rect VirtualScreen => new(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop,
        SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);
}
