using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Clink.Audio;
using Clink.Engine;
using Microsoft.Win32;
using MessageBox = System.Windows.MessageBox;
using ComboBox = System.Windows.Controls.ComboBox;
using TextBox = System.Windows.Controls.TextBox;
using Clink.Native;
using Clink.Screenshots;
using Clink.Services;
using Clink.Services.Localization;
using Clink.UI;
using MediaBrush = System.Windows.Media.Brush;
using MediaBrushes = System.Windows.Media.Brushes;

namespace Clink;

/// <summary>
/// The main control window. Point it at the monitor you play on, hit the record button, press the hotkey
/// when something good happens. The options on each tab do what they say.
/// </summary>
public partial class MainWindow : Window
{
    private void Populate()
    {
        var s = _app.Settings;
        _shownMonitors = _app.Monitors;
        MonitorMap.SetMonitors(_app.Monitors, _app.SelectedMonitor?.DeviceName);
        // Picking a monitor changes the codec fallback and estimates, so both are recomputed
        // before the restart is scheduled.
        MonitorMap.Selected += m =>
        {
            s.MonitorDevice = m.DeviceName;
            s.Save();
            UpdateMonitorLabel();
            FillCodecs();
            UpdateEstimates();
            _app.ApplyStatusDot();
            ScheduleRestart();
        };
        UpdateMonitorLabel();
        Fill(ResolutionCombo, new Choice[]
        {
            new(L.T("resolution|Native"), "native"), new("1440p", "1440p"), new("1080p", "1080p"), new("720p", "720p"),
        }, s.Resolution);
        Fill(FpsCombo, new[] { new Choice("30", 30), new Choice("60", 60), new Choice("120", 120) }, s.Fps);
        FillBitrate(s);
        FillCodecs();
        Fill(SizeTargetCombo, Capabilities.SizeTargets.Select(t => new Choice(t.Name, t.Id)).ToArray(), s.SizeTarget);
        FillSharingCard(s);
        FillLanguageCard(s);
        Fill(ModeCombo, new Choice[]
        {
            new(L.T("Only while a game or custom app is running"), "game"),
            new(L.T("Always (whenever Clink runs)"), "always"),
        }, s.RecordingMode);
        // The list is cleared first so a repeated Populate does not append the same apps again.
        _customApps.Clear();
        // The list can be hand-edited in settings.json, so names are normalized and automatic ones left out.
        foreach (var n in (s.CustomApps ?? new List<string>()).Select(GameProcessTracker.NormalizeName)
                     .Where(a => a.Length > 0 && !IsAuto(a)).Distinct(StringComparer.OrdinalIgnoreCase))
            _customApps.Add(n);
        FillRunningApps();
        HotkeyEditor.Load(s.Hotkeys, s.BufferSeconds);
        // The slider is clamped to 5–3600 so an out-of-range stored length still shows a valid
        // position.
        ReplaySlider.Value = Math.Clamp(s.BufferSeconds, 5, 3600);
        ClickSoundCheck.IsChecked = s.ClickSound;
        CursorCheck.IsChecked = s.CaptureCursor;
        StartupCheck.IsChecked = s.RunAtStartup;
        TrackDesktopCheck.IsChecked = s.TrackDesktop;
        TrackGameCheck.IsChecked = s.TrackGame;
        TrackMicCheck.IsChecked = s.TrackMic;
        TrackVoiceCheck.IsChecked = s.TrackVoice;
        FillDesktopCombo(s.AllDeviceId);
        FillGameCombo(s.GameProcess);
        FillDeviceCombo(MicCombo, capture: true, s.MicDeviceId);
        FillVoiceCombo(s.VoiceApp);
        UpdateAudioEnabled();
        // The setup banner is shown until AudioSetupSeen is set.
        AudioSetupBanner.Visibility = s.AudioSetupSeen ? Visibility.Collapsed : Visibility.Visible;
        SydalorPlusCheck.IsChecked = s.SydalorPlus;
        _sydalorReady = true;
        RenderSydalorCard(_app.SignIn.Current);
        TokenSaveButton.IsEnabled = false;
        // The shown path is passed through QuietMode with a placeholder form for the DocShots
        // mode.
        ClipsFolderBox.Text = QuietMode.Shown(AppController.DocShots, s.ClipsFolder, @"%USERPROFILE%\Videos\Clink");
        ArchiveCheck.IsChecked = s.ArchiveEnabled;
        ArchivePathBox.Text = s.ArchivePath ?? "";
        // The invariant culture keeps the digits free of locale-specific formatting.
        ArchiveDaysBox.Text = s.ArchiveAfterDays.ToString(CultureInfo.InvariantCulture);
        // The invariant culture with "0.##" writes 10 as "10" and 12.5 as "12.5", with at most two
        // decimals and a dot on every locale.
        ArchiveGbBox.Text = s.ArchiveWhenLocalExceedsGB.ToString("0.##", CultureInfo.InvariantCulture);
        UpdateArchiveEnabled();
        RefreshArchiveStatus();
        ScreenshotFolderBox.Text = QuietMode.Shown(AppController.DocShots,
            ScreenshotService.FolderFor(s), @"%USERPROFILE%\Videos\Clink\Screenshots");
        ScreenshotCopyCheck.IsChecked = s.ScreenshotCopyImage;
        ScreenshotLoupeCheck.IsChecked = s.ScreenshotLoupe;
        var (upload, copy) = ScreenshotChecksFor(s);
        ScreenshotUploadCheck.IsChecked = upload;
        ScreenshotCopyLinkCheck.IsChecked = copy;
        // The items are added only on the first Populate. Later calls only reselect, so the modes
        // are not listed twice.
        if (ScreenshotModeCombo.Items.Count == 0)
            foreach (var (id, label, tip) in ScreenshotModes.Choices)
                ScreenshotModeCombo.Items.Add(new ComboBoxItem { Content = L.T(label), Tag = id, ToolTip = L.T(tip) });
        ScreenshotModeCombo.SelectedItem = ScreenshotModeCombo.Items.OfType<ComboBoxItem>()
            .FirstOrDefault(i => (string)i.Tag == s.ScreenshotMode) ?? ScreenshotModeCombo.Items[0];
        UpdateScreenshotTab();
        SyncFeatureUi();
        UpdateCloudUi();
        Fill(ToastPositionCombo, new Choice[]
        {
            new(L.T("position|Top left"), "top-left"), new(L.T("position|Top"), "top"), new(L.T("position|Top right"), "top-right"),
            new(L.T("position|Left"), "left"), new(L.T("position|Right"), "right"),
            new(L.T("position|Bottom left"), "bottom-left"), new(L.T("position|Bottom"), "bottom"), new(L.T("position|Bottom right"), "bottom-right"),
        }, s.ToastPosition);
        ToastClipCheck.IsChecked = s.ToastClip.Enabled;
        // Toast durations are shown within 1–30 seconds whatever the file holds.
        ToastClipSlider.Value = Math.Clamp(s.ToastClip.Seconds, 1, 30);
        ToastSharedCheck.IsChecked = s.ToastShared.Enabled;
        ToastSharedSlider.Value = Math.Clamp(s.ToastShared.Seconds, 1, 30);
        ToastRecordingCheck.IsChecked = s.ToastRecording.Enabled;
        ToastRecordingSlider.Value = Math.Clamp(s.ToastRecording.Seconds, 1, 30);
        ToastScreenshotCheck.IsChecked = s.ToastScreenshot.Enabled;
        ToastScreenshotSlider.Value = Math.Clamp(s.ToastScreenshot.Seconds, 1, 30);
        UpdateToastLabels();
        DotCheck.IsChecked = s.StatusDot;
        Fill(DotPositionCombo, new Choice[]
        {
            new(L.T("position|Top left"), "top-left"), new(L.T("position|Top right"), "top-right"),
            new(L.T("position|Bottom left"), "bottom-left"), new(L.T("position|Bottom right"), "bottom-right"),
        }, s.StatusDotPosition);
        // The dot position can be edited only while the status dot is on.
        DotPositionCombo.IsEnabled = s.StatusDot;
        AutoUpdateCheck.IsChecked = s.AutoUpdate;
        VersionText.Text = FooterVersion;
        UpdateVersionText.Text = L.T("Clink v{version}", ("version", L.Ltr(_app.Updater.VersionDisplay)));
        VersionText.ToolTip = _app.Updater.UpdatesEnabled
            ? L.T("Updates come from the Euphoric Software update server · click for update options") : NoUpdatesText;
        RefreshUpdateState();
        SettingsDirText.Text = L.T("Saved in {folder}",
            ("folder", L.Ltr(QuietMode.Shown(AppController.DocShots, Clink.Services.Settings.Dir, @"%APPDATA%\Clink"))));
        RefreshSettingsBanners();
        // Removing the handler before adding it keeps exactly one subscription even when Populate
        // runs more than once.
        SettingsImport.PendingChanged -= OnImportPendingChanged;
        SettingsImport.PendingChanged += OnImportPendingChanged;
        BuildAppearanceChoices();
        UpdateEstimates();
        Clips.Refresh();
        RefreshStatus();
        // This is cleared last. Every Fill and IsChecked assignment above raises change events,
        // and the handlers return early while _loading is set instead of saving half-loaded
        // settings.
        _loading = false;
    }

    // --- small helpers used by all the tabs ---

    /// <summary>Fills a combo box from Choice entries and picks the one matching the current settings value.</summary>
    private static void Fill(ComboBox combo, Choice[] choices, object? current)
    {
        combo.ItemsSource = choices;
        // This is the fallback order. First comes the choice matching the saved value, then the
        // first pickable one, then whatever is first. Header rows never match a value. An empty
        // array fails on choices[0].
        combo.SelectedItem = choices.FirstOrDefault(c => !c.Header && Same(c.Value, current))
                             ?? choices.FirstOrDefault(c => !c.Header && !c.Disabled) ?? choices[0];
    }

    /// <summary>
    /// Fills the bitrate dropdown with the entries from <see cref="SetupPresets.BitrateItems"/>.
    /// </summary>
    private void FillBitrate(Settings s)
    {
        // The previous value is restored, not forced to false. This way a fill nested inside
        // another guarded fill does not drop the outer guard early and let change handlers run.
        var was = _filling;
        _filling = true;
        try
        {
            Fill(BitrateCombo, SetupPresets.BitrateItems(s.BitrateMbps)
                .Select(b => new Choice(L.T("unit|{n} Mbps", ("n", b)), b)).ToArray(), s.BitrateMbps);
        }
        finally
        {
            _filling = was;
        }
    }

    /// <summary>Equality that also treats two text settings with different case as the same selection.</summary>
    private static bool Same(object? a, object? b) =>
        a is string x && b is string y ? string.Equals(x, y, StringComparison.OrdinalIgnoreCase) : Equals(a, b);

    /// <summary>The Value of the combo's selected item, if it is the given type.</summary>
    private static T? Selected<T>(ComboBox combo)
    {
        var value = (combo.SelectedItem as Choice)?.Value;
        // A value of another type yields default. For example, Selected<string> on the FPS box
        // (int values) returns null, and callers fall back with ??.
        return value is T t ? t : default;
    }

    private void Refill(ComboBox combo, List<Choice> items, object? current)
    {
        var was = _filling;
        _filling = true;
        try
        {
            Fill(combo, items.ToArray(), current);
        }
        finally
        {
            _filling = was;
        }
    }

    /// <summary>The codec dropdown lists every codec; the ones this GPU does not support are disabled.</summary>
    private void FillCodecs()
    {
        var items = Capabilities.Codecs.Select(c => new Choice(
            c.Supported
                ? c.Experimental ? L.T("{name} (experimental)", ("name", c.Name)) : c.Name
                : L.T("{name} — not supported by this GPU", ("name", c.Name)),
            c.Id, Disabled: !c.Supported)).ToList();
        // The saved codec is normalized so that a value written in another form still selects its
        // list entry.
        Refill(CodecCombo, items, EngineConfig.NormalizeCodec(_app.Settings.Codec));
        UpdateCodecDescription();
    }

    private void UpdateCodecDescription()
    {
        var id = Selected<string>(CodecCombo) ?? _app.Settings.Codec;
        var codec = Capabilities.Codec(id);
        if (codec is null)
        {
            CodecDescription.Text = "";
            return;
        }

        // None of these GPUs can encode anything, and no codec choice survives that.
        if (!Capabilities.Codecs.Any(c => c.Supported))
        {
            CodecDescription.Text = L.T("No hardware video encoder found on this GPU – update the GPU driver; recording is not possible.");
            return;
        }

        // The picture size is the resolution setting, exactly what recording encodes: there is no fixed bitmap to measure.
        var monitor = _app.SelectedMonitor;
        // With no monitor the size is 0×0, and the fallback is decided without a picture size.
        var (w, h) = monitor is null ? (0u, 0u) : AppController.OutputSize(monitor, _app.Settings.Resolution);
        var effective = Capabilities.Codec(Capabilities.EffectiveCodec(id, w, h));

        // Picking a codec that cannot encode this sized picture just runs with another one (the messages
        // tell the same story, since they come out of the same fallback as the log line). Saying that an AV1
        // encoder "is not supported by this GPU" under a screen size it plainly is would be wrong.
        if (codec.Supported && effective is not null && effective.Id != codec.Id)
            CodecDescription.Text = L.T("{codec} cannot encode {size}; recording uses {fallback} instead. {codec} – {description}",
                ("codec", codec.Name), ("size", L.Ltr($"{w}×{h}")), ("fallback", effective.Name), ("description", codec.Description));
        else if (codec.Supported)
            CodecDescription.Text = codec.EncoderName is null
                ? L.T("{codec} – {description}", ("codec", codec.Name), ("description", codec.Description))
                : L.T("{codec} – {description}  ·  {encoder}",
                    ("codec", codec.Name), ("description", codec.Description), ("encoder", codec.EncoderName.Replace(" Encoder MFT", "")));
        else
            CodecDescription.Text = L.T("{codec} is not supported by this GPU; recording uses {fallback} instead. {codec} – {description}",
                ("codec", codec.Name), ("fallback", effective?.Name ?? "H.264"), ("description", codec.Description));
    }

    private int AudioTrackCount() => _app.AudioTrackCount;

    private void UpdateEstimates(int? previewSeconds = null)
    {
        var s = _app.Settings;
        // A dragged slider passes its length before it is saved, so the estimate follows the drag.
        var seconds = Math.Clamp(previewSeconds ?? s.BufferSeconds, 1, 3600);
        var tracks = AudioTrackCount();
        // Clamped with the same cap the engine clamps to, else the size target promises what was readjusted away;
        // the flag says the window could not reach the target, so the text can be written red.
        var (mbps, sizeNote, unreachable) = Capabilities.ResolveBitrateChecked(s, tracks, seconds);
        // A target counts as active only when it resolves to more than zero bytes.
        var targeting = Capabilities.SizeTargetBytes(s.SizeTarget) > 0;
        var was = _filling;
        _filling = true;
        try
        {
            // Always enabled: the bitrate is first the newcomer's choice, and only then does a picked size target
            // reshape it for this many seconds on this PC, with the size note saying what fit it instead.
            BitrateCombo.IsEnabled = true;
            // The tooltip appears only while a target pulls the rate below the chosen bitrate.
            // Otherwise it is cleared.
            BitrateCombo.ToolTip = targeting && mbps < s.BitrateMbps ? L.T(
                "Encoding at {mbps} Mbps so a {length} clip fits the size target; set the target to None to use the full {bitrate} Mbps",
                ("mbps", mbps.ToString("0.#", L.FormatCulture)),
                ("length", Capabilities.FormatDuration(Capabilities.FitSeconds(s.SizeTarget, seconds))),
                ("bitrate", s.BitrateMbps)) : null;
        }
        finally
        {
            _filling = was;
        }
        SizeNote.Text = sizeNote ?? "";
        SizeNote.Visibility = sizeNote is null ? Visibility.Collapsed : Visibility.Visible;
        // The ladder says the window could not reach the target even at its bottom rung;
        // the text colour is the only place that "could not" looks different from "did".
        SizeNote.SetResourceReference(TextBlock.ForegroundProperty, unreachable ? "Warn" : "Muted");
        EstimateText.Text = Capabilities.DescribeEstimate(mbps, tracks, seconds);
        var (ramText, ramHigh) = Capabilities.DescribeRing(mbps, seconds);
        RamText.Text = ramText;
        RamText.SetResourceReference(TextBlock.ForegroundProperty, ramHigh ? "Danger" : "Muted");
        var ram = Capabilities.PhysicalRamBytes();
        // The slider cap is never under 5 seconds. When the RAM size reads as 0, it falls back to
        // the full 3600 seconds.
        ReplaySlider.Limit = ram > 0 ? Math.Max(5, Capabilities.RingSecondsFor(mbps, ram)) : 3600;
    }

    private void SizeTargetChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || _filling) return;
        var s = _app.Settings;
        // No selection is saved as "none".
        s.SizeTarget = Selected<string>(SizeTargetCombo) ?? "none";
        // Arriving only through the pick: a focus change, or a background change being applied underneath an unmoved
        // cursor, each also reach a dropped-down box the way a selection does and must not spend the offer.
        if (_sydalorPlusTick.Selected(s.SizeTarget, _pickingSizeTarget, s.SydalorPlus || PlusIsTheAccounts())) TickSydalorPlus();
        // The save comes after a possible tick, so the tick is persisted with the new target.
        s.Save();
        UpdateEstimates();
        // The encoder is configured once, at the next recording, so a new limit waits for it, as with a codec change.
        ScheduleRestart();
    }

    /// <summary>
    /// Fills the Discord section with the plan choices from <see cref="ShareFitModel"/> and the copy option.
    /// </summary>
    internal void FillSharingCard(Settings s)
    {
        var was = _filling;
        _filling = true;
        try
        {
            var plan = Settings.NormalizeDiscordPlan(s.DiscordPlan, s.SizeTarget);
            Fill(DiscordPlanCombo, ShareFitModel.DiscordPlanChoices()
                .Select(p => new Choice(p.Label, p.Id)).ToArray(), plan);
            ShareCopiesDuringGamesCheck.IsChecked = s.ShareCopiesDuringGames;
        }
        finally
        {
            _filling = was;
        }
    }

    private void DiscordPlanChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || _filling) return;
        var s = _app.Settings;
        // Without a selection, the plan is derived from the size target as if none had been
        // stored.
        s.DiscordPlan = Selected<string>(DiscordPlanCombo) ?? Settings.NormalizeDiscordPlan(null, s.SizeTarget);
        s.Save();
    }

    private void ShareCopiesDuringGamesChanged(object sender, RoutedEventArgs e)
    {
        if (_loading || _filling) return;
        _app.Settings.ShareCopiesDuringGames = ShareCopiesDuringGamesCheck.IsChecked == true;
        _app.Settings.Save();
    }

    /// <summary>The drop-down opening is the start of a pick; its focus could not otherwise be told from the mouse arriving at an unmoved cursor.</summary>
    private void SizeTargetCombo_DropDownOpened(object sender, EventArgs e) => _pickingSizeTarget = true;
    /// <summary>
    /// The flag is cleared on a later dispatcher turn, not here. The SelectionChanged caused by the
    /// pick is still queued when the drop-down closes, so it must find the flag still set.
    /// </summary>
    private void SizeTargetCombo_DropDownClosed(object sender, EventArgs e) =>
        Dispatcher.BeginInvoke(new Func<bool>(() => _pickingSizeTarget = false));

    /// <summary>
    /// When focus leaves the size target box, a target that calls for Sydalor Plus may tick it once;
    /// the tick is saved with the settings.
    /// </summary>
    private void SizeTargetCombo_FocusWithinChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // The handler only acts when focus leaves the box (NewValue false). Gaining focus, or a
        // non-bool value, does nothing.
        if (e.NewValue is not false || _loading) return;
        var s = _app.Settings;
        // If the tick model declines, nothing is saved.
        if (!_sydalorPlusTick.FocusLeft(s.SizeTarget, s.SydalorPlus || PlusIsTheAccounts())) return;
        TickSydalorPlus();
        s.Save();
    }

    /// <summary>Whether the linked account is known to own Sydalor Plus.</summary>
    private bool PlusIsTheAccounts() =>
        SydalorPlusTick.AccountOwnsPlus(_app.Settings.SydalorLinkedViaConnect, !string.IsNullOrEmpty(_app.Settings.SydalorToken));

    /// <summary>The tick, with no save left behind: the caller saves the settings afterwards.</summary>
    private void TickSydalorPlus()
    {
        // The setting is written before the checkbox. The checkbox is set under the guard so its
        // own change handler does not run a second time.
        _app.Settings.SydalorPlus = true;
        var was = _filling;
        _filling = true;
        try { SydalorPlusCheck.IsChecked = true; } finally { _filling = was; }
        _app.SayT("Sydalor Plus size target: ticked {label}", ("label", L.T("I have Sydalor+")));
    }

    private void ModeChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || _filling) return;
        _app.Settings.RecordingMode = Selected<string>(ModeCombo) ?? "game";
        _app.Settings.Save();
        RefreshStatus();
        // A running engine is not restarted for a mode change; otherwise a restart is queued.
        if (!_app.Engine.IsRunning) ScheduleRestart();
    }

    /// <summary>
    /// Lists the running windowed apps that are not already in the custom list, for the add-app dropdown.
    /// </summary>
    private void FillRunningApps()
    {
        // The header row has an empty value, so picking it is ignored by the Length > 0 check.
        var items = new List<Choice> { new(L.T("Add running app…"), "", Header: true) };
        var candidates = RunningApps()
            .Where(c => !_customApps.Contains(c.Name, StringComparer.OrdinalIgnoreCase)).ToList();
        items.AddRange(candidates.Select(c => new Choice(AppLabel(c), c.Name)));
        // With no candidates, a second header row explains the empty list. It can't be picked
        // either.
        if (candidates.Count == 0)
            items.Add(new Choice(L.T("No other windowed apps running"), "", Header: true));
        bool was = _filling;
        _filling = true;
        try
        {
            RunningAppsCombo.ItemsSource = items;
            // The combo always rests on the header, so the next pick of any app raises a change.
            RunningAppsCombo.SelectedIndex = 0;
        }
        finally
        {
            _filling = was;
        }
    }

    /// <summary>Refresh on opening, so the list never opens already stale.</summary>
    private void RunningAppsCombo_DropDownOpened(object sender, EventArgs e)
    {
        _pickingRunningApp = true;
        FillRunningApps();
    }

    /// <summary>
    /// The pick mark is taken at close, once the selection-changed event the pick caused has been routed
    /// (a mouse pick and a keyboard pick both land here); clearing it right away meant the event found it gone.
    /// </summary>
    private void RunningAppsCombo_DropDownClosed(object sender, EventArgs e) =>
        Dispatcher.BeginInvoke(new Func<bool>(() => _pickingRunningApp = false));

    /// <summary>Adding an app is this list's button; arrow keys over a dropped-down list are not.</summary>
    private void RunningAppsCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || _filling) return;
        // A real pick only, so a mouse-wheel scroll over the closed list adds nothing.
        if (_pickingRunningApp && Selected<string>(RunningAppsCombo) is { Length: > 0 } picked)
            AddCustomApp(picked);
        // Refilled after this event has finished, not inside it.
        Dispatcher.BeginInvoke(new Action(FillRunningApps));
    }

    private void CustomAppBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        AddApp_Click(sender, e);
        // Marking Enter handled stops it from routing further after the app was added.
        e.Handled = true;
    }

    private void AddApp_Click(object sender, RoutedEventArgs e)
    {
        var typed = CustomAppBox.Text;
        // Blank or whitespace-only text leaves the box unchanged.
        if (string.IsNullOrWhiteSpace(typed)) return;
        AddCustomApp(typed);
        CustomAppBox.Text = "";
    }

    /// <summary>File name in, process name out: dropped files, typed paths and picked rows all arrive here.</summary>
    private void AddCustomApp(string raw)
    {
        // For example, "  \"C:\\Games\\foo.exe\" " is trimmed of spaces, then quotes, then reduced
        // to "foo.exe" before normalizing.
        var name = GameProcessTracker.NormalizeName(Path.GetFileName(raw.Trim().Trim('"')));
        // Empty names and apps already tracked automatically are never stored.
        if (name.Length == 0 || IsAuto(name)) return;
        // Duplicates are skipped case-insensitively, but the list is saved either way.
        if (!_customApps.Contains(name, StringComparer.OrdinalIgnoreCase))
            _customApps.Add(name);
        SaveCustomApps();
    }
}
