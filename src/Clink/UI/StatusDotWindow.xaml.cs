using System;
using System.Windows;
using System.Windows.Interop;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.UI.WindowsAndMessaging;
using Clink.Native;
using Clink.Services;

namespace Clink.UI;

/// <summary>
/// A tiny always-on-top dot showing the app's recording state. Click-through and hidden
/// from captures — it tells you something, so it stays quiet: no animation, no chrome.
/// </summary>
public partial class StatusDotWindow : Window
{
    const int EdgeMargin = 8;

    public StatusDotWindow()
    {
        InitializeComponent();
        // The window handle exists only once the source is initialized, so the extended styles
        // can't be set from the constructor.
        SourceInitialized += (_, _) =>
        {
            MakeClickThrough();
        };
    }

    /// <summary>Let clicks pass through, never take activation, and stay out of captures.</summary>
    void MakeClickThrough()
    {
        var hwnd = new HWND(new WindowInteropHelper(this).Handle);
        nint exStyle = PInvoke.GetWindowLongPtr(hwnd, WINDOW_LONG_PTR_INDEX.GWL_EXSTYLE);
        // The bits are ORed into the existing extended style so the styles WPF already set stay;
        // NOACTIVATE keeps focus where it was, TRANSPARENT lets mouse input fall through.
        exStyle |= (nint)(WINDOW_EX_STYLE.WS_EX_NOACTIVATE | WINDOW_EX_STYLE.WS_EX_TRANSPARENT);
        PInvoke.SetWindowLongPtr(hwnd, WINDOW_LONG_PTR_INDEX.GWL_EXSTYLE, exStyle);
        ScreenPlacement.ExcludeFromCapture(new WindowInteropHelper(this).Handle);
    }

    /// <summary>The resource key a dot state paints with. A deliberate on-screen mark (the
    /// manual stop button) is danger-red while running, so it can't be confused with the
    /// incidental dot.</summary>
    internal static string KeyFor(RecordingState state, bool manual) => manual && state == RecordingState.Recording
        ? "Danger"
        : state switch
        {
            RecordingState.Recording => "Good",     // green: normal recording
            RecordingState.Error     => "Danger",   // red: needs action
            RecordingState.Paused    => "Muted",    // gray: paused
            _                        => "Warn",     // orange: idle or busy
        };

    /// <summary>Paint the dot for a state.</summary>
    internal void Apply(RecordingState state, bool manualRecording = false)
    {
        string key = KeyFor(state, manualRecording);
        Dot.SetResourceReference(System.Windows.Shapes.Ellipse.FillProperty, key);
        // The stop-button look: a foreground-colored rim, so the red round is
        // unmistakably the manual control — visually its own object, not the status light.
        bool manual = manualRecording && state == RecordingState.Recording;
        if (manual)
            Dot.SetResourceReference(System.Windows.Shapes.Ellipse.StrokeProperty, "Fg");
        else
            Dot.Stroke = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0x80, 0, 0, 0));
        Dot.StrokeThickness = manual ? 2 : 1;
        Dot.ToolTip = null;                        // no legend to hover for; the dot states the case itself
        // Topmost is asserted again on every repaint, but never while hidden or in quiet mode; the
        // zero position and size are ignored because of NOMOVE and NOSIZE.
        if (IsVisible && !QuietMode.Active)
            PInvoke.SetWindowPos(ScreenPlacement.HwndOf(this), Windows.Win32.Foundation.HWND.HWND_TOPMOST, 0, 0, 0, 0,
                SET_WINDOW_POS_FLAGS.SWP_NOACTIVATE | SET_WINDOW_POS_FLAGS.SWP_NOMOVE | SET_WINDOW_POS_FLAGS.SWP_NOSIZE);
    }

    /// <summary>Put the dot in a corner of a monitor. The position is the setting's text
    /// ("top-right", "bottom-left", ...), read fresh so a change takes effect at once.</summary>
    internal void Place(MonitorInfo monitor, string position)
    {
        // Shown at zero opacity first so the window has a handle and a size to place with, without
        // flashing at its old spot before it moves.
        if (!IsVisible)
        {
            Opacity = 0;
            Show();
        }
        var wa = ScreenPlacement.WorkAreaOf(monitor);
        // A null setting means top-right. Anything not starting with "bottom" is treated as top,
        // and anything not ending with "left" as right.
        string pos = (position ?? "top-right").Trim().ToLowerInvariant();
        bool bottom = pos.StartsWith("bottom", StringComparison.OrdinalIgnoreCase);
        bool left = pos.EndsWith("left", StringComparison.OrdinalIgnoreCase);
        // The margin is an on-screen gap, so it scales with the window's scale factor.
        ScreenPlacement.Place(this, (w, h) =>
        {
            double scale = ScreenPlacement.ScaleOf(this);
            // At a scale of 1.5 the 8-unit margin becomes 12.
            int margin = (int)Math.Round(EdgeMargin * scale);
            // With the work area's right edge at 1920, a margin of 12 and a width of 20, x is
            // 1888.
            int x = left ? wa.left + margin : wa.right - margin - w;
            int y = bottom ? wa.bottom - margin - h : wa.top + margin;
            return (x, y);
        });
        Opacity = 1;
    }
}
