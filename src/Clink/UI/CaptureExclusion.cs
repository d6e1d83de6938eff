using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace Clink.UI;

// windows that carry this interface, and the windows they own, are kept out of
// screen captures
internal interface ICaptureExcludedWindow
{
    /// <summary>
    /// a default interface member: implementing windows are excluded unless they override this
    /// </summary>
    bool CaptureExcluded => true;
}

// keeps the app's own windows out of screen captures. tooltips, context menus and
// owned windows each have their own window handle, so each one is excluded as it
// opens, whenever the window it belongs to is excluded
internal static class CaptureExclusion
{
    private static int s_registered;

    public static void Register()
    {
        // Exchange lets only the first call through, even from two threads; registering the class
        // handlers twice would run each one twice
        if (Interlocked.Exchange(ref s_registered, 1) == 1) return;

        // tooltips opened on an excluded window
        EventManager.RegisterClassHandler(typeof(ToolTip), ToolTip.OpenedEvent,
            new RoutedEventHandler((s, _) =>
            {
                // a tooltip's target may sit inside a popup with no window of its own, so
                // OwnerWindow walks up through menus and parents to find one
                if (s is ToolTip tip &&
                    tip.PlacementTarget is { } target &&
                    IsExcluded(OwnerWindow(target)) &&
                    PresentationSource.FromVisual(tip) is HwndSource src)
                    ScreenPlacement.ExcludeFromCapture(src.Handle);
            }));

        // context menus opened on an excluded window
        EventManager.RegisterClassHandler(typeof(ContextMenu), ContextMenu.OpenedEvent,
            new RoutedEventHandler((s, _) =>
            {
                if (s is ContextMenu menu &&
                    menu.PlacementTarget is { } target &&
                    IsExcluded(Window.GetWindow(target)) &&
                    PresentationSource.FromVisual(menu) is HwndSource src)
                    ScreenPlacement.ExcludeFromCapture(src.Handle);
            }));

        // windows owned by an excluded window, once they have loaded
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
            new RoutedEventHandler((s, _) =>
            {
                // an owned window is excluded when anything up its owner chain is; by Loaded it
                // has a window handle to pass on
                if (s is Window { Owner: { } owner } w && IsExcluded(owner) &&
                    PresentationSource.FromVisual(w) is HwndSource src)
                    ScreenPlacement.ExcludeFromCapture(src.Handle);
            }));
    }

    // the window an element belongs to: directly if it has one, otherwise through the
    // context menu it sits in, its menu items' parents, or its visual and logical parents
    private static Window? OwnerWindow(DependencyObject element)
    {
        if (Window.GetWindow(element) is { } window) return window;
        DependencyObject? up = element;
        // at most 16 steps, so a cyclic or very deep tree cannot loop forever; past that the
        // element counts as having no window
        for (var guard = 0; up is not null && guard < 16; guard++)
        {
            if (up is ContextMenu { PlacementTarget: { } target }) return Window.GetWindow(target);
            var container = up is MenuItem item ? ItemsControl.ItemsControlFromItemContainer(item) : null;
            // VisualTreeHelper.GetParent accepts only Visual or Visual3D, so other elements go by
            // their logical parent
            up = container ?? ((up is System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D) ? System.Windows.Media.VisualTreeHelper.GetParent(up) : null)
                 ?? LogicalTreeHelper.GetParent(up);
        }
        return null;
    }

    // true when the window, or one of the windows that own it, asks to be excluded
    internal static bool IsExcluded(Window? window)
    {
        // the owner chain is capped at 16 windows for the same reason
        for (var guard = 0; window is not null && guard < 16; window = window.Owner, guard++)
        {
            if (window is ICaptureExcludedWindow excluded && excluded.CaptureExcluded) return true;
        }
        return false;
    }
}
