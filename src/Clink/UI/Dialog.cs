using System.Windows;
using Clink.Services.Localization;

namespace Clink.UI;

/// <summary>The app's one point of truth for showing a question to the user.
/// Every dialog goes through this with its owner where there is one, so the box opens over its window rather than behind it.</summary>
internal static class Dialog
{
	/// <summary>Right-to-left alignment and reading order for a dialog's text when the chosen language is RTL; every other language stays left-to-right, matching the app.</summary>
	internal static MessageBoxOptions Options =>
		L.IsRtl ? MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading : MessageBoxOptions.None;

	/// <summary>Shows a modal dialog centred over <paramref name="owner"/>.
	/// Null owner means centre on the screen, which is the only correct answer for a window-less call.</summary>
	internal static MessageBoxResult Show(Window? owner, string text, MessageBoxButton buttons, MessageBoxImage icon, MessageBoxResult def = MessageBoxResult.None, string caption = "Clink") =>
		owner == null
			? MessageBox.Show(text, caption, buttons, icon, def, Options)
			: MessageBox.Show(owner, text, caption, buttons, icon, def, Options);
}
