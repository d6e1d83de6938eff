using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using Clink.Services;
using Clink.Services.Localization;
using static Clink.Services.Localization.L;

namespace Clink.UI;

/// <summary>
/// The one-time dialog asking a user who has now had a Sydalor account created whether they want to take part.
/// It also confirms turning the cloud sharing switch on.
/// </summary>
public partial class SydalorConsentWindow : Window, ICaptureExcludedWindow
{
	public enum Mode
	{
		/// <summary>The consent dialog: "Allow cloud sharing" / "Not now", and a "Don't ask again" option.</summary>
		Consent,

		/// <summary>The cloud sharing switch: "allow", or cancel, with nothing permanent to choose.</summary>
		ConfirmCloudSharing,
	}

	internal static string WarningTextValue => L.T("Anything you upload is immediately publicly accessible to anyone who has the link. Links are not private and cannot be recalled by Clink.");

	private readonly bool _excludeFromCapture;
	private readonly Mode _mode;
	// What the user chose, read by the caller once the dialog has closed.
	internal ConsentAnswer Answer { get; private set; } = new(ConsentChoice.NotNow, false);

	// Clicks that land right after the window appears are ignored: the click that opened it, or the second click of a double-click, must not count as an answer.
	// 400 ms is longer than a double-click, and short enough not to notice.
	internal static readonly TimeSpan InputDelay = TimeSpan.FromMilliseconds(400);
	/// <summary>
	/// It stays at MaxValue until Loaded, so the difference in AcceptsInput is negative and every
	/// gated click is ignored before the window is shown.
	/// </summary>
	private long _shownAt = long.MaxValue;

	static SydalorConsentWindow() => Clink.UI.CaptureExclusion.Register();

	bool ICaptureExcludedWindow.CaptureExcluded => _excludeFromCapture;

	internal SydalorConsentWindow(Mode mode, bool offerAutoUpload, bool excludeFromCapture)
	{
		InitializeComponent();
		_mode = mode;
		_excludeFromCapture = excludeFromCapture;
		// The warning sentence lives in one place, so no second window has to repeat it.
		WarningText.Text = WarningTextValue;
		// Only the consent prompt offers automatic upload, and only when the caller asks for it.
		AutoUploadCheck.Visibility = mode == Mode.Consent && offerAutoUpload ? Visibility.Visible : Visibility.Collapsed;
		if (mode == Mode.ConfirmCloudSharing)
		{
			Title = L.T("Allow cloud sharing?");
			TitleText.Text = L.T("Allow cloud sharing?");
			BodyText.Text = L.T("Turning cloud sharing on lets Clink upload clips and screenshots to your Sydalor account when you ask it to, and shows the sharing buttons again.");
			EnableButton.Content = L.T("Yes, allow cloud sharing");
			NotNowButton.Content = L.T("Cancel");
			// There is nothing for "Don't ask again" to store: the switch itself is the permanent record, and this only ever changes in response to it.
			DontAskButton.Visibility = Visibility.Collapsed;
		}
		if (excludeFromCapture)
		{
			// In quiet mode the window is not kept on top.
			Topmost = !QuietMode.Active; // above the parent dialog, so it cannot be hidden behind it
			SourceInitialized += (_, _) =>
			{
				ScreenPlacement.ExcludeFromCapture(new WindowInteropHelper(this).Handle);
			};
		}
	}

	private void Finish(ConsentChoice choice)
	{
		// Recorded before the window closes, so a caller reading Show's return value sees the final state rather than the
		// defaults. Automatic upload counts only with consent given in the consent prompt, where the box is shown.
		Answer = new ConsentAnswer(choice, choice == ConsentChoice.Enable && _mode == Mode.Consent && AutoUploadCheck.Visibility == Visibility.Visible && AutoUploadCheck.IsChecked == true);
		// Only consent closes the dialog with a true result.
		DialogResult = choice == ConsentChoice.Enable;
	}

	private void Window_Loaded(object sender, RoutedEventArgs e)
	{
		// Not when the window is constructed: it can be shown any time after that, and the accidental-input test is about the dialog appearing.
		_shownAt = Environment.TickCount64;
		// Keyboard focus sits on "Not now", as a neutral starting point that a single stray Enter cannot turn into consent.
		NotNowButton.Focus();
	}

	/// <summary>Whether a click at the given moment should do anything, given when the window appeared.</summary>
	internal static bool AcceptsInput(long shownAtTicks, long nowTicks) => nowTicks - shownAtTicks >= (long)InputDelay.TotalMilliseconds;
	private bool InputReady => AcceptsInput(_shownAt, Environment.TickCount64);

	private void Enable_Click(object sender, RoutedEventArgs e) { if (InputReady) Finish(ConsentChoice.Enable); }
	/// <summary>
	/// This is not gated by the delay, since an early click here can only decline.
	/// </summary>
	private void NotNow_Click(object sender, RoutedEventArgs e) => Finish(ConsentChoice.NotNow);
	private void DontAsk_Click(object sender, RoutedEventArgs e)
	{
		if (!InputReady) return;
		Finish(ConsentChoice.DontAskAgain);
	}

	private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
	{
		// No title bar: the header is what lets the user move it.
		if (e.ButtonState == MouseButtonState.Pressed) DragMove();
	}

	private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
	{
		if (e.Key == Key.Escape)
		{
			// Escape never opts a user in: it answers "Not now".
			Finish(ConsentChoice.NotNow);
			// Marking the key handled stops Escape from reaching anything else.
			e.Handled = true;
		}
	}
}
