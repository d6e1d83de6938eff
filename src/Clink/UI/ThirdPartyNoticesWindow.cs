using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Clink.Services;
using Clink.Services.Localization;

namespace Clink.UI;

/// <summary>
/// The licence notices of what ships inside Clink.exe (THIRD-PARTY-NOTICES.txt), read-only and
/// scrollable. One window at a time: asking again brings the open one forward.
/// </summary>
internal sealed class ThirdPartyNoticesWindow : Window
{
    private static ThirdPartyNoticesWindow? s_open;

    public ThirdPartyNoticesWindow()
    {
        Title = L.T("Third-party notices");
        Width = 780;
        Height = 580;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SetResourceReference(BackgroundProperty, "Bg");
        var text = new TextBox
        {
            Text = ThirdPartyNotices.Load(),
            IsReadOnly = true,
            TextWrapping = TextWrapping.NoWrap,
            FontFamily = new FontFamily("Consolas, Courier New"),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(8),
            // The notices are English legal text: they read left to right in every language.
            FlowDirection = FlowDirection.LeftToRight,
        };
        text.SetResourceReference(Control.BackgroundProperty, "Panel");
        text.SetResourceReference(Control.ForegroundProperty, "Fg");
        Content = new Border { Padding = new Thickness(12), Child = text };
        AppIcons.Attach(this);
    }

    /// <summary>Shows the notices over <paramref name="owner"/>, or brings forward the ones already open.</summary>
    internal static void ShowFor(Window owner)
    {
        if (s_open is { } open) { open.Activate(); return; }
        TestGuard.CheckLaunch("the third-party notices window");
        var window = new ThirdPartyNoticesWindow();
        if (owner.IsLoaded) window.Owner = owner;
        else window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        s_open = window;
        window.Closed += (_, _) => s_open = null;
        window.Show();
    }
}
