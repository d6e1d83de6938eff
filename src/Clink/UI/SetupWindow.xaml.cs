using System.Windows;
using Clink.Services;
using Clink.Services.Localization;

namespace Clink.UI;

/// <summary>
/// The first run's Options step (FirstRunMode.Full and OptionsOnly): the recording quality and the
/// replay length, applied and saved by Done. Closed any other way it changes nothing.
/// </summary>
public partial class SetupWindow : Window
{
    private readonly Settings _settings;

    internal SetupWindow(Settings settings)
    {
        InitializeComponent();
        _settings = settings;
        Title = L.T("Set up Clink");
        QualityText.Text = L.T("Recording quality");
        ReplayText.Text = L.T("Replay length");
        DoneButton.Content = L.T("Done");

        // Only the named presets are offered; settings that match none (Custom) start with nothing
        // selected, and Done then leaves them as they are.
        var presets = Enum.GetValues<QualityPreset>()
            .Where(p => SetupPresets.ValuesOf(p) is not null)
            .Select(p => new Choice(PresetLabel(p), p)).ToArray();
        QualityCombo.ItemsSource = presets;
        QualityCombo.SelectedItem = presets.FirstOrDefault(c => (QualityPreset)c.Value == SetupPresets.PresetOf(settings));

        // The lengths of SetupPresets.ReplayChoices, labelled by SetupPresets.ReplayLabel; a length that
        // is not one of them is kept unless another is picked.
        var lengths = SetupPresets.ReplayChoices.Select(s => new Choice(SetupPresets.ReplayLabel(s), s)).ToArray();
        ReplayCombo.ItemsSource = lengths;
        ReplayCombo.SelectedItem = lengths.FirstOrDefault(c => (int)c.Value == settings.BufferSeconds);
    }

    private static string PresetLabel(QualityPreset preset)
    {
        var (resolution, fps, _) = SetupPresets.ValuesOf(preset)!.Value;
        string name = preset switch
        {
            QualityPreset.Light => L.T("quality|Light"),
            QualityPreset.Balanced => L.T("quality|Balanced"),
            _ => L.T("quality|High"),
        };
        return L.T("{preset} ({resolution}, {fps} fps)", ("preset", name), ("resolution", resolution), ("fps", fps));
    }

    private void Done_Click(object sender, RoutedEventArgs e)
    {
        if (QualityCombo.SelectedItem is Choice { Value: QualityPreset preset }) SetupPresets.Apply(_settings, preset);
        if (ReplayCombo.SelectedItem is Choice { Value: int seconds }) SetupPresets.ApplyReplay(_settings, seconds);
        _settings.Save();
        DialogResult = true;
    }
}
