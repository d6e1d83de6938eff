using System.Windows;
using System.Windows.Input;

using Clink.Services;
using Clink.Services.Localization;

namespace Clink.UI;

// asks before a clip is deleted, in the app's own look instead of a MessageBox.
// the window has no title bar; it is dragged by its header

public partial class ClipDeleteConfirmWindow : Window
{
    internal bool Confirmed { get; private set; }
    /// <summary>
    /// only true when a delete button finished the dialog
    /// </summary>
    internal bool DoNotAskAgain => Confirmed && DoNotAskCheck.IsChecked == true;

    // which button finished the dialog: the clip alone, the clip with its trims, or
    // cancel. Read back after ShowDialog, the same way Confirmed is.
    internal ClipDeleteChoice Choice { get; private set; }

    /// <summary>
    /// no trims and no blocked text, so the single delete button is shown
    /// </summary>
    internal ClipDeleteConfirmWindow(string body, Window? owner) : this(body, owner, trimCount: 0, blockedText: null)
    { }

    // with trims to offer, the single delete button becomes two: the clip alone, or the
    // clip together with its trims. ClipDeleter decides when that applies
    internal ClipDeleteConfirmWindow(string body, Window? owner, int trimCount, string? blockedText)
    {
        InitializeComponent();
        BodyText.Text = body;

        if (ClipDeleter.TrimsMode(trimCount))
        {
            // the two finishing buttons need the wider window
            Width = 560;
            DeleteButton.Visibility = Visibility.Collapsed;
            // "do not ask again" is not offered alongside the two finishing buttons
            DoNotAskCheck.Visibility = Visibility.Collapsed;
            ClipOnlyButton.Visibility = Visibility.Visible;
            WithTrimsButton.Visibility = Visibility.Visible;
            WithTrimsButton.Content = L.Plural("Delete clip and {count} trims", trimCount);
            if (!string.IsNullOrEmpty(blockedText))
            {
                // a trim that is in use stays: deleting the clip with its trims is not
                // on offer, and the reason is shown
                BlockedText.Text = blockedText;
                BlockedText.Visibility = Visibility.Visible;
                WithTrimsButton.IsEnabled = false;
                System.Windows.Automation.AutomationProperties.SetHelpText(WithTrimsButton, blockedText);
            }
        }

        // WPF throws when Owner is set to a window that has not been shown, so an unloaded owner
        // is ignored and the dialog centres on the screen instead
        if (owner is { IsLoaded: true })
        {
            Owner = owner;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
    }

    // for other uses of the same window: its own heading and delete button wording,
    // without the "do not ask again" check
    internal ClipDeleteConfirmWindow(string title, string body, string deleteLabel, Window? owner)
        : this(body, owner)
    {
        Title = title;
        TitleText.Text = title;
        DeleteButton.Content = deleteLabel;
        System.Windows.Automation.AutomationProperties.SetName(DeleteButton, deleteLabel);
        DoNotAskCheck.Visibility = Visibility.Collapsed;
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // the input is ignored for a moment after the window has first shown: a
        // message box already on its way opens under the mouse, so the click that
        // fired it also fires one of these buttons — the same button in lucky
        // places, deleting buttons in others
        _shownAt = Environment.TickCount64;
        // focus starts on cancel, so a stray key press does not delete
        CancelButton.Focus();
    }

    /// <summary>
    /// stays at MaxValue until Loaded records when the window was shown
    /// </summary>
    private long _shownAt = long.MaxValue;

    private bool InputReady => SydalorConsentWindow.AcceptsInput(_shownAt, Environment.TickCount64);

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (!InputReady) return;
        Confirmed = true;
        Choice = ClipDeleteChoice.ClipOnly;
        DialogResult = true;
    }

    /// <summary>
    /// deleting the clip alone takes the same path as the single delete button, input guard
    /// included
    /// </summary>
    private void ClipOnly_Click(object sender, RoutedEventArgs e) => Delete_Click(sender, e);

    private void WithTrims_Click(object sender, RoutedEventArgs e)
    {
        if (!InputReady) return;
        Confirmed = true;
        Choice = ClipDeleteChoice.ClipAndTrims;
        DialogResult = true;
    }

    /// <summary>
    /// cancel has no input guard: an early stray click can only ever cancel
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        Confirmed = false;
        Choice = ClipDeleteChoice.Cancel;
        DialogResult = false;
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        // enter cancels instead of pressing the focused button, so a stray enter never deletes
        Cancel_Click(sender, e);
    }
}

// Cancel is the default, so a dialog closed any other way deletes nothing.
internal enum ClipDeleteChoice { Cancel, ClipOnly, ClipAndTrims }
