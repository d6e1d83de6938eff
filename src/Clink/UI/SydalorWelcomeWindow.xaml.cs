using System.Windows;
using System.Windows.Automation;
using System.Windows.Input;
using System.Windows.Interop;
using Clink.Services;

namespace Clink.UI;

/// <summary>
/// Shows <see cref="SydalorWelcomeModel"/>, which owns the wording and the two
/// independent answers. The window only displays them and reports back.
/// </summary>
public partial class SydalorWelcomeWindow : Window, ICaptureExcludedWindow
{
	private readonly SydalorWelcomeModel _model;
	private readonly Func<bool> _appShuttingDown;

	bool ICaptureExcludedWindow.CaptureExcluded => true;

	static SydalorWelcomeWindow() => Clink.UI.CaptureExclusion.Register();

	// When the window appeared; a click before the input delay has passed is ignored.
	private long _shownAt = long.MaxValue;
	/// <summary>
	/// The clock is replaceable, and reads in milliseconds like Environment.TickCount64, because
	/// AcceptsInput compares milliseconds.
	/// </summary>
	internal Func<long> Clock { get; set; } = () => Environment.TickCount64;

	internal SydalorWelcomeWindow(SydalorWelcomeModel model, string username, Func<bool> appShuttingDown)
	{
		InitializeComponent();
		_model = model;
		_appShuttingDown = appShuttingDown;

		Title = SydalorWelcomeModel.Title;
		TitleText.Text = SydalorWelcomeModel.Title;
		SignedInText.Text = SydalorWelcomeModel.SignedInLine(username);
		AutoUploadLabel.Text = SydalorWelcomeModel.AutoUploadLabel;
		// The checkbox is given the label's text as its name, so a screen reader says what it is.
		AutomationProperties.SetName(AutoUploadCheck, SydalorWelcomeModel.AutoUploadLabel);
		AutoUploadCheck.IsChecked = model.InitialAutoUpload;
		AutoUploadDetail.Text = SydalorWelcomeModel.AutoUploadDetail;
		ClipsText.Text = SydalorWelcomeModel.ClipsLine;
		ChangeLaterText.Text = SydalorWelcomeModel.ChangeLaterLine;
		StartButton.Content = SydalorWelcomeModel.StartLabel;
		NotNowButton.Content = SydalorWelcomeModel.NotNowLabel;
		// No caption text remains on a purpose-built surface, so the one visible control carries its own name.
		CloseButton.ToolTip = SydalorWelcomeModel.CloseLabel;

		// In quiet mode the window is shown without taking focus; it is never kept on top.
		ShowActivated = !QuietMode.Active;
		Topmost = false;

		SourceInitialized += (_, _) =>
		{
			// Excluded as early as the handle exists, so it never appears in a capture even for a frame.
			ScreenPlacement.ExcludeFromCapture(new WindowInteropHelper(this).Handle);
		};

		// Once the window closes, the model is told, with whether the app is shutting down.
		Closed += (_, _) => _model.Ended(_appShuttingDown());
	}

	private void Window_Loaded(object sender, RoutedEventArgs e)
	{
		MarkShown();
		// Focus starts on the checkbox, not Start, so a stray Enter cannot begin sharing.
		AutoUploadCheck.Focus();
	}

	internal void MarkShown() => _shownAt = Clock();

	/// <summary>
	/// This uses the same 400 ms delay as the consent dialog. _shownAt stays at MaxValue until
	/// MarkShown runs.
	/// </summary>
	private bool InputReady => SydalorConsentWindow.AcceptsInput(_shownAt, Clock());

	private void Start_Click(object sender, RoutedEventArgs e)
	{
		// A click right after the window appears is ignored, as in the consent dialog.
		if (!InputReady) return;
		_model.StartSharing(AutoUploadCheck.IsChecked == true);
		Close();
	}

	private void NotNow_Click(object sender, RoutedEventArgs e)
	{
		// This is not delayed, since it can only decline.
		_model.NotNow();
		Close();
	}

	private void Close_Click(object sender, RoutedEventArgs e)
	{
		// The close button is an answer like the other two - so "not now", for now.
		_model.NotNow();
		Close();
	}

	private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
	{
		// No framework title bar, so the header is what lets the user move the window.
		if (e.ButtonState == MouseButtonState.Pressed) DragMove();
	}

	private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
	{
		// A held Enter or Space repeats; the repeats are swallowed, so a held key cannot press a button or toggle the checkbox again.
		if (e.IsRepeat && e.Key is Key.Enter or Key.Space)
		{
			e.Handled = true;
			return;
		}
		if (e.Key == Key.Escape)
		{
			// Never opts a user in. Only the explicit start button does.
			_model.NotNow();
			e.Handled = true;
			Close();
		}
	}
}
