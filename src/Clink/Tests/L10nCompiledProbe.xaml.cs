namespace Clink.Tests;

/// <summary>A compiled control with the real localizer, so its design-time switch is built in a test.</summary>
public partial class L10nCompiledProbe : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Building the control runs the generated InitializeComponent, so the localizer's design-time
    /// switch is compiled and executed in a test.
    /// </summary>
    public L10nCompiledProbe() => InitializeComponent();
}
