/*
 * Fills the window's pickers for microphone, desktop output, game and voice app, rebuilding each
 * list when its dropdown opens and keeping a saved value that is no longer listed as an extra
 * labelled entry. Any failure to list devices or processes is treated as an empty list. It also
 * fills the status area from the app controller: monitor label, recording or idle footer, audio
 * line and mode text. RefreshStatus re-renders monitor-dependent controls when the monitor
 * collection object is replaced. Theme and accent radio buttons are built once and re-checked from
 * settings under the _filling flag, so their Checked handlers do not save during a refresh.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Clink.Audio;
using Clink.Engine;
using Clink.Models;
using Clink.Native;
using Clink.Services;
using Clink.Services.Localization;
using Clink.UI;

namespace Clink;

public partial class MainWindow : Window
{
    private void RemoveApp_Click(object sender, RoutedEventArgs e)
    {
        // Removal works only when the clicked element's DataContext is a string, the app name
        // itself. Any other DataContext does nothing, and every successful removal is saved at
        // once.
        if ((sender as FrameworkElement)?.DataContext is string p) { _customApps.Remove(p); SaveCustomApps(); }
    }

    private void SaveCustomApps()
    {
        // While _loading is set, changes to the list are not written back to settings.
        if (_loading) return;
        // ToList gives Settings its own copy of the collection rather than a reference to
        // _customApps.
        _app.Settings.CustomApps = _customApps.ToList();
        _app.Settings.Save();
    }

    private static bool IsAuto(string name) => GameProcessTracker.IsAuto(name);

    // Audio device combo: first entry is the system default; the rest are the
    // connected capture (microphone) or render (output) endpoints. Disconnected
    // saved devices are kept as an extra entry so the selection shows and remains
    // visible when the device is replugged.
    private void FillDeviceCombo(ComboBox combo, bool capture, string? current)
    {
        // The default entry carries the empty value "". A null current also maps to "", so an
        // unset setting selects this entry.
        var items = new List<Choice> { new(capture ? L.T("Default microphone") : L.T("Default output"), "", false) };
        List<AudioDeviceInfo> all;
        // Problematic endpoints are included only so a saved device can be labelled with its
        // problem below. A listing failure leaves just the default entry.
        try { all = WasapiSource.ListDevices(capture, includeProblematic: true); }
        catch { all = new List<AudioDeviceInfo>(); }
        // Disabled endpoints do not show in pickers – the user re-enables them in
        // Windows. Disconnected saved devices stay so selection does not silently switch.
        items.AddRange(all.Where(d => d.ProblemKind == AudioProblemKind.None)
                          .Select(d => new Choice(d.Name, d.Id)));
        var id = current ?? "";
        // This runs only for a non-empty saved id that is not among the working devices. For
        // example, an unplugged microphone still known to the system gets "{name} ({problem})". An
        // id not listed at all gets "Saved device (not connected)".
        if (id.Length > 0 && !items.Any(i => Same(i.Value, id)))
        {
            var info = all.FirstOrDefault(d => Same(d.Id, id));
            items.Add(new Choice(info is not null ? L.T("{name} ({problem})", ("name", L.Isolate(info.Name)), ("problem", EngineStatusText.DeviceProblem(info.ProblemKind))) : L.T("Saved device (not connected)"), id));
        }
        // Refill receives the full list together with the value to select.
        Refill(combo, items, id);
    }

    // Running candidate apps, in the order the tracker lists them. An unreadable
    // process list just means no entries.
    private static List<GameProcessTracker.Candidate> RunningApps()
    {
        // Any exception from the tracker yields an empty list, so the pickers just omit running
        // apps.
        try { return GameProcessTracker.ListCandidates(); }
        catch { return new(); }
    }

    // Name with its window title, so the entry that can actually be captured (a fullscreen app)
    // stands apart from helper processes that are merely running. Titles from
    // other apps are untrusted, shown isolated and truncated.
    private static string AppLabel(GameProcessTracker.Candidate c)
    {
        var title = c.Title.Trim();
        // A 60-character title becomes its first 47 characters plus "…", 48 characters in all.
        // Shorter titles pass unchanged.
        if (title.Length > 48) title = title[..47] + "…";
        // An empty or whitespace-only title falls back to the bare process name.
        return title.Length > 0
            ? L.T("{name} — {title}", ("name", L.Isolate(c.Name)), ("title", L.Isolate(title)))
            : c.Name;
    }

    private void FillGameCombo(string? current)
    {
        // The saved value is normalized first, so the IsAuto and Same comparisons below see the
        // same form as the listed entries.
        current = GameProcessTracker.NormalizeName(current);
        var items = new List<Choice>
        {
            new(L.T("Auto (fullscreen app)"), "auto")
        };
        var running = RunningApps();
        // The header has an empty value and the Header flag. It is added only when at least one
        // app is running.
        if (running.Count > 0) items.Add(new(L.T("Running apps"), "", Header: true));
        items.AddRange(running.Select(c => new Choice(AppLabel(c), c.Name)));
        // Audio devices are offered as game sources too. Their "in:" and "out:" prefixes keep them
        // apart from process names in the checks that follow.
        AddDeviceChoices(items, current);
        // A saved app that is not running keeps its own entry.
        if (!IsAuto(current) && !IsDeviceValue(current) && !items.Any(i => Same(i.Value, current)))
            items.Add(new(L.T("{name} (not running)", ("name", L.Isolate(current))), current));
        // The selection is the normalized value, so a saved name that differs only in form still
        // matches its entry.
        Refill(GameCombo, items, current);
    }

    private void FillVoiceCombo(string? current)
    {
        current = GameProcessTracker.NormalizeName(current);
        var items = new List<Choice>
        {
            new(L.T("Auto (Discord, TeamSpeak, …)"), "auto")
        };
        // The known voice apps are always listed, whether or not they are running.
        foreach (var name in GameProcessTracker.VoiceAppNames)
            items.Add(new(name, name));
        // Running apps already listed by name are filtered out, so each name appears once. Each
        // candidate is checked against the whole list built so far.
        var others = RunningApps().Where(c => !items.Any(i => Same(i.Value, c.Name))).ToList();
        if (others.Count > 0) items.Add(new(L.T("Other running apps"), "", Header: true));
        items.AddRange(others.Select(c => new Choice(AppLabel(c), c.Name)));
        AddDeviceChoices(items, current);
        // This follows the same rule as the game picker: a saved app that is not auto, not a
        // device and not listed gets a "(not running)" entry.
        if (!IsAuto(current) && !IsDeviceValue(current) && !items.Any(i => Same(i.Value, current)))
            items.Add(new(L.T("{name} (not running)", ("name", L.Isolate(current))), current));
        Refill(VoiceCombo, items, current);
    }

    private void AllDeviceCombo_DropDownOpened(object? sender, EventArgs e)
    {
        // The combo's current selection is preferred over the saved setting, so an unsaved choice
        // survives the rebuild.
        FillDesktopCombo(Selected<string>(AllDeviceCombo) ?? _app.Settings.AllDeviceId);
    }

    private void FillDesktopCombo(string? current)
    {
        // The empty id means the default output, which matches the first entry.
        var id = current ?? "";
        var items = new List<Choice>
        {
            new(L.T("Default output (what you hear)"), "")
        };
        AddDeviceChoices(items, id);
        // AddDeviceChoices only covers prefixed values. A plain endpoint id that is not listed is
        // handled here with one of three labels: not connected, a working output, or an output
        // with its problem.
        if (id.Length > 0 && !items.Any(i => Same(i.Value, id)))
        {
            List<AudioDeviceInfo> all;
            // Render endpoints are listed with problematic ones included, so a disabled or
            // unplugged saved output can still be named.
            try { all = WasapiSource.ListDevices(false, includeProblematic: true); } catch { all = new(); }
            var info = all.FirstOrDefault(d => Same(d.Id, id));
            items.Add(new Choice(
                info is null ? L.T("Saved device (not connected)")
                    : info.ProblemKind == AudioProblemKind.None ? L.T("Output: {name}", ("name", L.Isolate(info.Name)))
                    : L.T("Output: {name} ({problem})", ("name", L.Isolate(info.Name)), ("problem", EngineStatusText.DeviceProblem(info.ProblemKind))),
                id));
        }
        Refill(AllDeviceCombo, items, id);
    }

    private void GameCombo_DropDownOpened(object? sender, EventArgs e)
    {
        FillGameCombo(Selected<string>(GameCombo) ?? _app.Settings.GameProcess);
    }

    private void MicCombo_DropDownOpened(object? sender, EventArgs e)
    {
        FillDeviceCombo(MicCombo, capture: true, Selected<string>(MicCombo) ?? _app.Settings.MicDeviceId);
    }

    private void VoiceCombo_DropDownOpened(object? sender, EventArgs e)
    {
        FillVoiceCombo(Selected<string>(VoiceCombo) ?? _app.Settings.VoiceApp);
    }

    private void UpdateAudioEnabled()
    {
        if (AllDeviceCombo is null || TrackDesktopCheck is null) return;
        // The desktop device picker is enabled only while the checkbox is checked. An
        // indeterminate (null) state counts as unchecked.
        AllDeviceCombo.IsEnabled = TrackDesktopCheck.IsChecked == true;
    }

    private static bool IsDeviceValue(string? v) =>
        v is not null && (v.StartsWith("in:", StringComparison.OrdinalIgnoreCase) ||
                          v.StartsWith("out:", StringComparison.OrdinalIgnoreCase));

    // Appends audio inputs ("in:<id>") and outputs ("out:<id>").
    private void AddDeviceChoices(List<Choice> items, string? current)
    {
        List<AudioDeviceInfo> inputs;
        // Inputs and outputs are listed separately, so a failure in one still leaves the other's
        // entries.
        try { inputs = WasapiSource.ListDevices(true, false); } catch { inputs = new(); }
        List<AudioDeviceInfo> outputs;
        try { outputs = WasapiSource.ListDevices(false, false); } catch { outputs = new(); }
        if (inputs.Count > 0)
        {
            items.Add(new Choice(L.T("Audio inputs"), "", Header: true));
            items.AddRange(inputs.Select(d => new Choice(L.T("Input: {name}", ("name", d.Name)), "in:" + d.Id)));
        }
        if (outputs.Count > 0)
        {
            items.Add(new Choice(L.T("Outputs (whatever plays on them)"), "", Header: true));
            items.AddRange(outputs.Select(d => new Choice(L.T("Output: {name}", ("name", d.Name)), "out:" + d.Id)));
        }
        // A saved "in:" or "out:" value that is not currently listed gets a placeholder entry. The
        // null-forgiving operator holds because IsDeviceValue returned true only for non-null
        // values.
        if (IsDeviceValue(current) && !items.Any(i => Same(i.Value, current)))
            items.Add(new Choice(L.T("Saved device (not connected)"), current!));
    }

    private void UpdateMonitorLabel()
    {
        // With no selected monitor, only the label changes and MonitorDetail keeps its previous
        // text.
        var m = _app.SelectedMonitor;
        MonitorLabel.Text = MonitorLabelText(m);
        if (m is not null)
        {
            // The adapter name comes from the OS and is kept left-to-right.
            MonitorDetail.Text = m.IsHdr
                ? L.T("HDR on · tone-mapped to SDR (SDR white {nits} nits) · {adapter}",
                      ("nits", m.SdrWhiteNits.ToString("0", L.FormatCulture)), ("adapter", L.Ltr(m.AdapterName)))
                : L.T("SDR · {adapter}", ("adapter", L.Ltr(m.AdapterName)));
        }
    }

    /// <summary>"Display 1  ·  2560×1440  ·  primary"; "No monitor" when there is none.</summary>
    internal static string MonitorLabelText(MonitorInfo? m)
    {
        if (m is null) return L.T("No monitor");
        // The display's friendly name is OS text, shown in the app's own words –
        // isolated so a hostile name cannot reorder the sentence.
        var name = L.Isolate(string.IsNullOrEmpty(m.FriendlyName) ? m.ShortName : m.FriendlyName);
        // The size is wrapped left-to-right so "2560×1440" keeps its order in right-to-left
        // languages.
        var size = L.Ltr($"{m.Width}×{m.Height}");
        return m.IsPrimary
            ? L.T("{name}  ·  {size}  ·  primary", ("name", name), ("size", size))
            : L.T("{name}  ·  {size}", ("name", name), ("size", size));
    }

    /// <summary>Footer while recording: optional in-game name, encoder, buffer fill and drop count. English keys for this two-case switch are "{game} · {encoder} · buffer {seconds}s · {dropped} dropped" and "{encoder} · buffer {seconds}s · {dropped} dropped".</summary>
    internal static string FooterLine(string? game, string encoder, double bufferedSeconds, long dropped)
    {
        // The " Encoder MFT" suffix is stripped from the encoder name, so "H264 Encoder MFT" shows
        // as "H264".
        encoder = encoder.Replace(" Encoder MFT", "");
        // Buffered seconds are rounded with no decimals, so 29.6 shows as "30".
        var seconds = bufferedSeconds.ToString("0", L.FormatCulture);
        return game is null
            ? L.T("{encoder} · buffer {seconds}s · {dropped} dropped", ("encoder", encoder), ("seconds", seconds), ("dropped", dropped))
            : L.T("{game} · {encoder} · buffer {seconds}s · {dropped} dropped", ("game", L.Isolate(game)), ("encoder", encoder), ("seconds", seconds), ("dropped", dropped));
    }

    /// <summary>Footer on the main screen while the recorder idles: what it is waiting on, or why recording is not possible.</summary>
    internal static string IdleFooterLine(RecordingState state, string? engineError, string engineStatus, EngineError? errorInfo = null, EngineStatusKind? statusKind = null)
        => state switch
        {
            RecordingState.Error => errorInfo is not null ? EngineStatusText.Error(errorInfo) : engineError ?? L.T("Error"),
            RecordingState.WaitingForGame => L.T("Not recording until a game or custom app runs (Capture → Recording)"),
            RecordingState.Paused => L.T("Recording paused"),
            _ => statusKind is { } k ? EngineStatusText.Status(k) : engineStatus
        };

    /// <summary>
    /// In game-only mode with game "x" and source "library", the text is "Detected: x (game library
    /// folder)". An unknown source maps to "", which drops the bracket. Outside game-only mode, the
    /// text says recording runs whenever the app runs.
    /// </summary>
    internal static string ModeStatusText(bool gameOnly, string? game, string sourceId) => gameOnly
        ? game is null
            ? L.T("Waiting for a game… detected by a fullscreen window on the captured monitor, a known game-library folder (Steam, Epic, Riot, Battle.net, Ubisoft, EA, GOG, Xbox, Rockstar) or a custom app below.")
            : (sourceId switch { "fullscreen" => L.T("fullscreen window"), "library" => L.T("game library folder"), "custom" => L.T("custom app"), _ => "" }) is var how && how.Length > 0
                ? L.T("Detected: {game} ({source})", ("game", L.Isolate(game)), ("source", how))
                : L.T("Detected: {game}", ("game", L.Isolate(game)))
        : game is null ? L.T("Recording whenever Clink runs.") : L.T("Recording whenever Clink runs · game: {game}", ("game", L.Isolate(game)));

    private void RefreshStatus()
    {
        if (!IsLoaded) return;
        // A hotplug rebuild is detected by reference, not content. A null _shownMonitors skips the
        // rebuild entirely.
        if (_shownMonitors is not null && !ReferenceEquals(_shownMonitors, _app.Monitors))
        {
            _shownMonitors = _app.Monitors;                     // a hotplug rebuild landed
            MonitorMap.SetMonitors(_app.Monitors, _app.SelectedMonitor?.DeviceName);
            UpdateMonitorLabel();
            FillCodecs();
            UpdateEstimates();
        }
        var engine = _app.Engine;
        var state = _app.State;
        // With clips enabled and a demo text present, the display shows Recording, and the demo
        // texts replace the live status, footer, audio line and game.
        var demo = _app.Settings.ClipsEnabled ? AppController.DemoStatusText : null;
        if (demo is not null) state = RecordingState.Recording;
        StatusDot.SetResourceReference(System.Windows.Shapes.Shape.FillProperty,
            Clink.UI.StatusDotWindow.KeyFor(state, demo is null && _app.IsManualRecording));
        StatusDot.Visibility = _app.Settings.ClipsEnabled ? Visibility.Visible : Visibility.Collapsed;
        StatusText.Text = demo ?? _app.StatusText;
        // While a notice is active until _noticeUntil, the footer is left untouched so the notice
        // stays visible. The audio and mode lines still update.
        var noticeShown = DateTime.UtcNow < _noticeUntil;
        if (engine.IsRunning)
        {
            var stats = engine.GetStats();
            if (!noticeShown) FooterText.Text = FooterLine(stats.Game, stats.Encoder, stats.BufferedSeconds, stats.Dropped);
            AudioStatus.Text = stats.Audio.Count == 0 ? L.T("No audio tracks") : EngineStatusText.AudioLine(stats.Audio);
        }
        else
        {
            // The footer is blank when clips are disabled or a demo is shown. Otherwise it
            // explains the idle state.
            if (!noticeShown) FooterText.Text = !_app.Settings.ClipsEnabled || demo is not null ? "" : IdleFooterLine(state, engine.Error, engine.Status, engine.ErrorInfo, engine.StatusKind);
            AudioStatus.Text = demo is not null ? "" : state switch
            {                                             // status mirrors the state; never stale text
                RecordingState.Paused => L.T("Paused"),
                RecordingState.WaitingForGame => L.T("Starts with the game"),
                RecordingState.Error => L.T("Not recording"),
                _ => EngineStatusText.Status(engine.StatusKind)
            };
        }
        var gameName = demo is not null ? AppController.DemoGame : _app.CurrentGame;
        ModeStatus.Text = ModeStatusText(_app.GameOnly, gameName, _app.CurrentGameSource);
    }

    private void BuildAppearanceChoices()
    {
        // Buttons are built only while ThemeChoices is empty. Later calls just refresh the checked
        // state and swatch colours.
        if (ThemeChoices.Children.Count == 0)                  // build once
        {
            foreach (var t in ThemeManager.Themes)
            {
                var rb = new RadioButton
                {
                    Content = t.Label,
                    Tag = t.Id,                                // the known theme ids are the design language – not localized
                    GroupName = "AppTheme",
                    Style = (Style)FindResource("PillRadio"),
                    Padding = new Thickness(16, 5, 16, 5), FontSize = 12.5,
                    Margin = new Thickness(0, 0, 8, 0)
                };
                rb.Checked += ThemeChoice_Checked;
                ThemeChoices.Children.Add(rb);
            }
            foreach (var a in ThemeManager.Accents)
            {
                // Colour, not words: the swatch shows its colour and the name goes
                // to the tooltip and screen readers.
                var sw = new RadioButton
                {
                    Tag = a.Id, GroupName = "AppAccent",
                    Style = (Style)FindResource("SwatchRadio"),
                    Margin = new Thickness(0, 0, 8, 0),
                    ToolTip = a.Id == "spark" ? L.T("{name} (default)", ("name", a.Label)) : a.Label
                };
                System.Windows.Automation.AutomationProperties.SetName(sw, L.T("{name} accent", ("name", a.Label)));
                sw.Checked += AccentChoice_Checked;
                AccentChoices.Children.Add(sw);
            }
            // Removing the handler before adding it keeps exactly one subscription even if this
            // block runs again.
            ThemeManager.ThemeChanged -= RefreshAppearance;
            ThemeManager.ThemeChanged += RefreshAppearance;
        }
        RefreshAppearance();
    }

    private void RefreshAppearance()
    {
        // The previous flag is restored in finally, so a nested call does not clear an outer one.
        // Setting IsChecked raises Checked, and the handlers return early while _filling is set.
        var prev = _filling; _filling = true;
        try
        {
            var theme = ThemeManager.NormalizeTheme(_app.Settings.Theme);
            var accent = ThemeManager.NormalizeAccent(_app.Settings.Accent);
            foreach (var rb in ThemeChoices.Children.OfType<RadioButton>())
                rb.IsChecked = (string?)rb.Tag == theme;
            foreach (var rb in AccentChoices.Children.OfType<RadioButton>())
            {
                rb.IsChecked = (string?)rb.Tag == accent;
                // The swatch colour depends on both the accent and the current theme, so it is
                // recomputed on every refresh.
                var c = ThemeManager.AccentColor(rb.Tag as string, theme);
                var swatch = new SolidColorBrush(c);
                // Freezing makes the brush immutable, as WPF allows for brushes that never change.
                swatch.Freeze();
                rb.Background = swatch;
            }
        }
        finally { _filling = prev; }
    }

    private void ThemeChoice_Checked(object? sender, RoutedEventArgs e)
    {
        if (_loading || _filling || sender is not RadioButton rb || rb.Tag is not string id) return;
        var s = _app.Settings;
        // The comparison ignores case, so rechecking the current theme neither saves nor reapplies
        // anything.
        if (string.Equals(s.Theme, id, StringComparison.OrdinalIgnoreCase)) return;
        s.Theme = id; s.Save();
        ThemeManager.Apply(s.Theme, s.Accent);                 // live preview
    }

    private void AccentChoice_Checked(object? sender, RoutedEventArgs e)
    {
        if (_loading || _filling || sender is not RadioButton rb || rb.Tag is not string id) return;
        var s = _app.Settings;
        // As with themes, an unchanged accent is neither saved nor applied.
        if (string.Equals(s.Accent, id, StringComparison.OrdinalIgnoreCase)) return;
        s.Accent = id; s.Save();
        ThemeManager.Apply(s.Theme, s.Accent);
    }

    private void SettingsFolder_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Any exception from the guard, from creating the folder or from launching is caught
            // below and reported with its message.
            TestGuard.CheckLaunch("opening the settings folder");
            // The folder is created if missing, so the shell always has a path to open.
            Directory.CreateDirectory(Settings.Dir);
            // UseShellExecute lets the shell open the directory path itself.
            TestGuard.Start(new ProcessStartInfo(Settings.Dir) { UseShellExecute = true });
        }
        catch (Exception ex) { _app.SayT("Could not open the folder: {error}", ("error", ex.Message)); }
    }

    // The banners on the Settings page show a data-folder redirect and a pending settings import.
    private void RefreshSettingsBanners()
    {
        var redirect = AppDataRedirect.Notice;
        // A null notice hides the redirect banner and clears its text.
        RedirectBanner.Visibility = redirect is null ? Visibility.Collapsed : Visibility.Visible;
        RedirectText.Text = redirect ?? "";
        var pending = SettingsImport.Pending;
        ImportBanner.Visibility = pending is null ? Visibility.Collapsed : Visibility.Visible;
        // ImportText is set only while an import is pending. When hidden, it keeps its last text.
        if (pending is not null) ImportText.Text = ImportBannerText(pending);
    }

    private void OnImportPendingChanged()
    {
        // This can be called from other threads. In that case the refresh is queued on the
        // window's dispatcher without waiting.
        if (Dispatcher.CheckAccess()) RefreshSettingsBanners();
        else Dispatcher.BeginInvoke(RefreshSettingsBanners);
    }
}
