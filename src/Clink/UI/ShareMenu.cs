/*
 * Builds and opens a styled drop-down menu under a button. Share choices and bulk actions are both
 * reduced to one list of header, tooltip, enabled flag and callback, which a shared builder turns
 * into menu items. A key test lets callers open the menu from the keyboard. Each menu runs at most
 * one pick, reports when it closes, and moves focus to its first item only when keyboard input
 * opened it.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Clink.Services;
namespace Clink.UI;

internal static class ShareMenu
{
    /// <summary>
    /// Share choices are always enabled, and each callback hands the item's choice to onPick.
    /// </summary>
    public static ContextMenu Open(Button target, IReadOnlyList<ShareChoiceItem> items,
        Action<ShareChoice> onPick, Action? onClosed = null, FrameworkElement? below = null)
        => Show(target,
            items.Select(i => (i.Header, i.ToolTip, true, (Action)(() => onPick(i.Choice)))).ToList(),
            onClosed, below);

    public static ContextMenu OpenBulk(Button target, IReadOnlyList<BulkActionItem> items,
        Action<BulkAction> onPick, Action? onClosed = null, FrameworkElement? below = null)
        => Show(target,
            items.Select(i => (i.Header, i.ToolTip, i.Enabled, (Action)(() => onPick(i.Action)))).ToList(),
            onClosed, below);

    public static bool IsOpenKey(KeyEventArgs e)
    {
        // While Alt is held, WPF reports Key.System and puts the real key in SystemKey, so
        // Alt+Down is only visible through SystemKey.
        Key key = e.Key is Key.System ? e.SystemKey : e.Key;
        ModifierKeys mods = Keyboard.Modifiers;
        return key is Key.Down && mods.HasFlag(ModifierKeys.Alt)
            || key is Key.F10 && mods.HasFlag(ModifierKeys.Shift);
    }

    private static ContextMenu Show(Button target,
        IReadOnlyList<(string Header, string ToolTip, bool Enabled, Action Pick)> items,
        Action? onClosed, FrameworkElement? below)
    {
        var menu = new ContextMenu
        {
            Style = (Style)target.FindResource("FlyoutMenu"),
            PlacementTarget = target,
            Placement = PlacementMode.Bottom,
            FlowDirection = target.FlowDirection,
        };
        // The placement area starts one below-width to the left of the target and spans both
        // widths, for example below 80 wide and target 30 wide gives x -80, width 110.
        if (below is not null)
            menu.PlacementRectangle = new Rect(-below.ActualWidth, 0, below.ActualWidth + target.ActualWidth, target.ActualHeight);

        var itemStyle = (Style)target.FindResource("FlyoutMenuItem");
        // Shared by every item's Click handler in this menu, so only the first click runs a
        // callback.
        bool picked = false;
        foreach (var (header, tip, enabled, pick) in items)
        {
            var item = new MenuItem { Header = header, ToolTip = tip, Style = itemStyle, IsEnabled = enabled };
            // Keep the explanatory tooltip visible on disabled items, and give AT a stable
            // name: the header's underscore markers are mnemonics a screen reader
            // would otherwise read out.
            ToolTipService.SetShowOnDisabled(item, true);
            // For example "_Copy link" becomes "Copy link".
            AutomationProperties.SetName(item, header.Replace("_", ""));
            item.Click += (_, _) =>
            {
                if (picked) return; // don't pick twice
                picked = true;
                pick();
            };
            menu.Items.Add(item);
        }
        // onClosed runs whether or not an item was picked.
        menu.Closed += (_, _) => onClosed?.Invoke();
        // Only a keystroke should move focus into the open menu (screen
        // readers then announce its items); a click must not pull focus in.
        bool byKeyboard = InputManager.Current.MostRecentInputDevice is KeyboardDevice;
        menu.IsOpen = true;
        // Focus is queued at Input priority so it runs after this call returns, and an empty menu
        // gets no focus.
        if (byKeyboard && menu.Items.Count > 0)
            menu.Dispatcher.BeginInvoke(
                () => (menu.Items[0] as MenuItem)?.Focus(),
                System.Windows.Threading.DispatcherPriority.Input);
        return menu;
    }
}
