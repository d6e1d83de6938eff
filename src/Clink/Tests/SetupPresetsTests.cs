/*
 * Unit tests pin down SetupPresets: the preset resolution/fps/bitrate triples, the codec-dependent
 * default bitrates, the sorted bitrate list with a stored off-list value merged in, and the replay
 * lengths. The codec-switch tests build a MainWindow with combo items like the setup's, select the
 * stored values, clear its private _loading field by reflection, then change selections and
 * compare both the live Settings and what Settings.Load reads back from a temp directory.
 * QualityHarness tears each window down: timer first, then the window, then the controller. The
 * PickBitrate tests rely on its return value and on BitrateChosen being set for user picks but not
 * for stored ones.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using Clink.Services;

namespace Clink.Tests;

/// <summary>
/// The quality presets, the bitrate list and the replay lengths.
/// </summary>
internal static class SetupPresetsTests
{
    [UnitTest]
    public static void The_presets_have_the_agreed_values()
    {
        // Each tuple is (resolution, fps, bitrate in Mbps); ValuesOf returns a nullable tuple, so
        // the concrete presets are unwrapped with !.Value.
        Check.Equal(("720p", 30, 8), SetupPresets.ValuesOf(QualityPreset.Light)!.Value);
        Check.Equal(("1080p", 60, 20), SetupPresets.ValuesOf(QualityPreset.Balanced)!.Value);
        Check.Equal(("1440p", 60, 40), SetupPresets.ValuesOf(QualityPreset.High)!.Value);
        // Custom has no fixed values, so ValuesOf gives null rather than a tuple.
        Check.Null(SetupPresets.ValuesOf(QualityPreset.Custom));
    }

    [UnitTest]
    public static void Presets_round_trip_through_the_settings()
    {
        // Custom is left out because it has no values and would just read back whatever the
        // settings already hold.
        foreach (var preset in new[] { QualityPreset.Light, QualityPreset.Balanced, QualityPreset.High })
        {
            var s = new Settings();
            SetupPresets.Apply(s, preset);
            // The preset name is passed as the failure message, so a failing round trip says which
            // preset broke.
            Check.Equal(preset, SetupPresets.PresetOf(s), preset.ToString());
        }
    }

    [UnitTest]
    public static void Anything_else_is_custom_and_custom_changes_nothing()
    {
        // Each case differs from Balanced ("1080p", 60, 20) in one field: fps 30, bitrate 21,
        // resolution "native" or a null resolution. A single mismatch is enough to read as Custom.
        Check.Equal(QualityPreset.Custom, SetupPresets.PresetOf("1080p", 30, 20));
        Check.Equal(QualityPreset.Custom, SetupPresets.PresetOf("1080p", 60, 21));
        Check.Equal(QualityPreset.Custom, SetupPresets.PresetOf("native", 60, 20));
        Check.Equal(QualityPreset.Custom, SetupPresets.PresetOf(null, 60, 20));

        // Values that match no preset; applying Custom must leave all three as they are and still
        // read as Custom.
        var s = new Settings { Resolution = "native", Fps = 144, BitrateMbps = 55 };
        SetupPresets.Apply(s, QualityPreset.Custom);
        Check.Equal(("native", 144, 55),
            (s.Resolution, s.Fps, s.BitrateMbps));
        Check.Equal(QualityPreset.Custom, SetupPresets.PresetOf(s));
    }

    [UnitTest]
    public static void Applying_a_preset_leaves_the_other_settings_alone()
    {
        // Codec and buffer length are outside the preset triple, so applying High must not
        // overwrite them.
        var s = new Settings { Codec = "hevc", BufferSeconds = 120 };
        SetupPresets.Apply(s, QualityPreset.High);
        Check.Equal("hevc", s.Codec);
        Check.Equal(120, s.BufferSeconds);
    }

    [UnitTest]
    public static void The_defaults_equal_a_fresh_settings()
    {
        // A fresh Settings reads as Balanced with a 45 s buffer, and Settings.DefaultBufferSeconds
        // must agree with that 45.
        var defaults = new Settings();
        Check.Equal(QualityPreset.Balanced, SetupPresets.PresetOf(defaults));
        Check.Equal(45, defaults.BufferSeconds);
        Check.Equal(45, Settings.DefaultBufferSeconds);

        var reset = new Settings();
        // ApplyDefaults on a new instance must land on the constructor's four values, so the reset
        // path and the defaults cannot drift apart.
        SetupPresets.ApplyDefaults(reset);
        Check.Equal((defaults.Resolution, defaults.Fps, defaults.BitrateMbps, defaults.BufferSeconds),
            (reset.Resolution, reset.Fps, reset.BitrateMbps, reset.BufferSeconds));
        Check.False(defaults.RunAtStartup, "Start with Windows is off by default");
    }

    [UnitTest]
    public static void Default_bitrates_follow_the_codec_per_preset()
    {
        // Rows are (resolution, fps, codec, expected Mbps). For example, Balanced is 20 on H.264,
        // 14 on HEVC and 10 on AV1, and every expected value must also be an entry in
        // BitrateChoices.
        var expected = new[]
        {
            ("720p", 30, "h264", 8), ("720p", 30, "hevc", 6), ("720p", 30, "av1", 4),
            ("1080p", 60, "h264", 20), ("1080p", 60, "hevc", 14), ("1080p", 60, "av1", 10),
            ("1440p", 60, "h264", 40), ("1440p", 60, "hevc", 25), ("1440p", 60, "av1", 20),
        };
        foreach (var (res, fps, codec, mbps) in expected)
        {
            Check.Equal(mbps, SetupPresets.DefaultBitrateMbps(res, fps, codec)!.Value, $"{res} {fps} {codec}");
            Check.True(SetupPresets.BitrateChoices.Contains(mbps), $"{mbps} is on the list");
        }

        // Upper-case "1080P" and the alias "H.265" must resolve to HEVC's 14. An unknown or null
        // codec falls back to the H.264 value 20.
        Check.Equal(14, SetupPresets.DefaultBitrateMbps("1080P", 60, "H.265")!.Value,
            "case and codec aliases as the engine reads them");
        Check.Equal(20, SetupPresets.DefaultBitrateMbps("1080p", 60, "nonsense")!.Value,
            "an unknown codec is H.264");
        Check.Equal(20, SetupPresets.DefaultBitrateMbps("1080p", 60, null)!.Value);
    }

    [UnitTest]
    public static void The_bitrate_list_has_10_and_14_and_is_sorted()
    {
        // Materialised once, so the membership, order and exact-list checks all see the same
        // items.
        int[] items = SetupPresets.BitrateChoices.ToArray();
        Check.True(items.Contains(10) && items.Contains(14));
        // Sorting and removing duplicates must give back an identical array, so the list is
        // strictly ascending.
        Check.Equal(items.OrderBy(x => x).Distinct().ToArray(), items);
        Check.Equal(new[] { 4, 6, 8, 10, 12, 14, 16, 20, 25, 30, 40, 50, 60, 80, 100 }, items);
    }

    /// <summary>
    /// A resolution/fps/bitrate/codec harness wired like the setup's, with the codec items
    /// and a codec pre-selection, so the codec-switch rule is tested on what it does.
    /// </summary>
    private static MainWindow NewQualityWindow(TempDir dir, Settings s, out AppController app)
    {
        // Set before the controller and window exist, so saves made through the window go to the
        // temp directory and Settings.Load in the tests reads them back.
        Settings.DirOverride = dir.Path;
        s.ClipsFolder = dir.File("clips");
        Directory.CreateDirectory(s.ClipsFolder);
        // The controller gets the very Settings the tests inspect. The tests read s after each
        // pick, so the window's handlers must write into this instance.
        app = new AppController(s, new Updater(s));
        var w = new MainWindow();
        w.ResolutionCombo.ItemsSource = Choices(("720p", "720p"), ("1080p", "1080p"), ("1440p", "1440p"), ("Native", "native"));
        w.FpsCombo.ItemsSource = Choices(("30", 30), ("60", 60), ("120", 120));
        // BitrateItems(s.BitrateMbps) lists the stored bitrate even when it is off the standard
        // list, so the bitrate index lookup below can find it.
        w.BitrateCombo.ItemsSource = SetupPresets.BitrateItems(s.BitrateMbps)
            .Select(b => new Choice($"{b} Mbps", b)).ToArray();
        w.CodecCombo.ItemsSource = Choices(("H.264", "h264"), ("HEVC", "hevc"), ("AV1", "av1"));
        // Each index is the item whose Value equals the setting; Equals on the boxed values
        // matches string to string and int to int. With no match, FindIndex returns -1, which
        // leaves the combo without a selection.
        w.ResolutionCombo.SelectedIndex = Array.FindIndex(w.ResolutionCombo.ItemsSource as Choice[],
            c => Equals(c.Value, s.Resolution));
        w.FpsCombo.SelectedIndex = Array.FindIndex(w.FpsCombo.ItemsSource as Choice[],
            c => Equals(c.Value, s.Fps));
        w.BitrateCombo.SelectedIndex = Array.FindIndex(w.BitrateCombo.ItemsSource as Choice[],
            c => Equals(c.Value, s.BitrateMbps));
        w.CodecCombo.SelectedIndex = Array.FindIndex(w.CodecCombo.ItemsSource as Choice[],
            c => Equals(c.Value, s.Codec));
        // Cleared only after the initial selections, which therefore ran with the flag as the
        // window set it. Later PickCodec and bitrate selections run with it false. The field is
        // found by name, so renaming it makes the ! throw at runtime.
        typeof(MainWindow).GetField("_loading", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(w, false);
        return w;
    }

    /// <summary>
    /// Changing SelectedIndex raises the combo's SelectionChanged, which is how these tests drive
    /// the window's codec handling.
    /// </summary>
    private static void PickCodec(MainWindow w, string codec)
        => w.CodecCombo.SelectedIndex = Array.FindIndex(w.CodecCombo.ItemsSource as Choice[],
            c => Equals(c.Value, codec));

    /// <summary>
    /// A window that disposes with its timers and its controller, so a situation can call
    /// PickCodec after setting up.
    /// </summary>
    private static IDisposable NewQualityWindowApp(TempDir dir, Settings s, out MainWindow w)
    {
        // The harness owns both the window and the controller; callers hold it in a using so
        // teardown runs even when a check fails.
        w = NewQualityWindow(dir, s, out var app);
        return new QualityHarness(w, app);
    }

    /// <summary>A window and its controller, disposed together.</summary>
    private sealed class QualityHarness : IDisposable
    {
        private MainWindow _window;
        private AppController _app;

        public QualityHarness(MainWindow window, AppController app)
        {
            _window = window;
            _app = app;
        }

        /// <summary>
        /// The private _restartTimer is fetched by reflection and stopped before Close and the
        /// controller's disposal, so no pending tick runs during teardown.
        /// </summary>
        public void Dispose()
        {
            ((System.Windows.Threading.DispatcherTimer)typeof(MainWindow)
                .GetField("_restartTimer", BindingFlags.Instance | BindingFlags.NonPublic)!
                .GetValue(_window)!).Stop();
            // An InvalidOperationException from Close is swallowed, so the controller is still
            // disposed afterwards.
            try { _window.Close(); } catch (InvalidOperationException) { }
            _app.Dispose();
        }
    }

    [UnitTest]
    public static void A_codec_switch_never_changes_the_bitrate_and_saves_the_codec()
    {
        // A file without BitrateChosen counts as untouched; every codec switch keeps
        // the 20 and still saves the codec.
        using var dir = new TempDir();
        // The JSON has no BitrateChosen key, and the next line checks that FromJson leaves the
        // flag false.
        var s = Settings.FromJson("{ \"Resolution\": \"1080p\", \"Fps\": 60, \"BitrateMbps\": 20, \"Codec\": \"h264\" }");
        Check.False(s.BitrateChosen);
        using var _ = NewQualityWindowApp(dir, s, out var w);

        // The picks go hevc, av1, then back to h264; each one may change only the codec.
        foreach (var codec in new[] { "hevc", "av1", "h264" })
        {
            PickCodec(w, codec);
            Check.Equal(codec, s.Codec, codec + " is set");
            Check.Equal(20, s.BitrateMbps, "still 20 on " + codec);
            Check.False(s.BitrateChosen, "a codec switch is no bitrate pick (" + codec + ")");
            // Reading back through Load checks that the pick was saved to disk, not just set in
            // memory.
            var loaded = Settings.Load();
            Check.Equal(codec, loaded.Codec, codec + " is saved");
            Check.Equal(20, loaded.BitrateMbps, "20 is saved on " + codec);
        }
    }

    [UnitTest]
    public static void A_chosen_bitrate_stays_through_codec_switches()
    {
        // The same when the user chose 25.
        using var dir = new TempDir();
        // The same switches with BitrateChosen true and 25, a bitrate that no H.264 preset default
        // uses.
        var s = Settings.FromJson(
            "{ \"Resolution\": \"1080p\", \"Fps\": 60, \"BitrateMbps\": 25, \"BitrateChosen\": true, \"Codec\": \"h264\" }");
        using var _ = NewQualityWindowApp(dir, s, out var w);

        foreach (var codec in new[] { "hevc", "av1", "h264" })
        {
            PickCodec(w, codec);
            Check.Equal(25, s.BitrateMbps, "25 on " + codec);
            Check.True(s.BitrateChosen);
            Check.Equal(codec, Settings.Load().Codec, codec + " is saved");
            Check.Equal(25, Settings.Load().BitrateMbps);
        }
    }

    [UnitTest]
    public static void A_codec_switch_keeps_the_bitrate_off_the_presets_too_and_the_bitrate_box_still_marks_a_pick()
    {
        using var dir = new TempDir();
        // "native" has no default bitrate (see the off-preset test below), so this covers codec
        // switches outside the presets.
        var s = Settings.FromJson(
            "{ \"Resolution\": \"native\", \"Fps\": 60, \"BitrateMbps\": 20, \"Codec\": \"h264\" }");
        using var _ = NewQualityWindowApp(dir, s, out var w);

        PickCodec(w, "hevc");
        Check.Equal(20, s.BitrateMbps);

        // The bitrate box still marks a pick — and the next codec switch keeps that
        // value too.
        w.BitrateCombo.SelectedIndex = Array.FindIndex(w.BitrateCombo.ItemsSource as Choice[],
            c => Equals(c.Value, 14));
        // With _loading cleared, a selection in the bitrate combo counts as a pick: the setting
        // becomes 14 and BitrateChosen turns on.
        Check.Equal(14, s.BitrateMbps);
        Check.True(s.BitrateChosen, "the bitrate box itself is a pick");
        PickCodec(w, "av1");
        Check.Equal(14, s.BitrateMbps);
    }

    [UnitTest]
    public static void Only_a_user_change_of_the_bitrate_box_marks_the_bitrate_chosen()
    {
        // Programmatic selections keep the flag as it is; a value the user picked from the
        // list marks the bitrate a pick. 20 stands in for Balanced h264.
        var s = new Settings();
        // PickBitrate returns whether it stored a new value. A fresh Settings already holds 20,
        // and 0 stands for no selection, so neither changes anything or sets the flag.
        Check.False(SetupPresets.PickBitrate(s, 20, userChanged: true),
            "the same value is no change");
        Check.False(s.BitrateChosen);
        Check.False(SetupPresets.PickBitrate(s, 0, userChanged: true), "nothing selected");
        Check.False(s.BitrateChosen);

        // 14 differs and comes from the user, so it is stored and marked chosen; repeating 14 then
        // returns false.
        Check.True(SetupPresets.PickBitrate(s, 14, userChanged: true), "a different value from the user");
        Check.Equal(14, s.BitrateMbps);
        Check.True(s.BitrateChosen);
        Check.False(SetupPresets.PickBitrate(s, 14, userChanged: true), "the same value again");
    }

    [UnitTest]
    public static void A_bitrate_stored_by_another_box_or_a_refill_is_not_a_user_pick()
    {
        // The numeric box (or a refill) stores 25 with userChanged:false: the setting
        // follows, the bitrate stays unchosen.
        var s = new Settings();
        // With userChanged false, 25 is still stored and reported as a change, but the flag stays
        // off until the user-flagged 30.
        Check.True(SetupPresets.PickBitrate(s, 25, userChanged: false));
        Check.Equal(25, s.BitrateMbps);
        Check.False(s.BitrateChosen, "stored, not chosen");
        Check.True(SetupPresets.PickBitrate(s, 30, userChanged: true));
        Check.True(s.BitrateChosen);
    }

    [UnitTest]
    public static void Applying_a_preset_resets_the_chosen_flag()
    {
        // Applying a real preset clears the flag and sets the preset bitrate, 20 for Balanced on a
        // fresh Settings' codec. Applying Custom leaves the re-set flag alone.
        var s = new Settings { BitrateMbps = 14, BitrateChosen = true };
        SetupPresets.Apply(s, QualityPreset.Balanced);
        Check.False(s.BitrateChosen);
        Check.Equal(20, s.BitrateMbps);
        s.BitrateChosen = true;
        SetupPresets.Apply(s, QualityPreset.Custom);
        Check.True(s.BitrateChosen, "Custom changes nothing");
    }

    [UnitTest]
    public static void A_stored_bitrate_that_is_not_on_the_list_is_kept_and_listed()
    {
        // A bitrate the user set by hand through the box stays selectable: it appears in
        // the combo's list.
        IReadOnlyList<int> items = SetupPresets.BitrateItems(13);
        // 13 is inserted in order between 12 and 14. 20 is already listed, so that list is
        // unchanged. 3 goes to the front, giving 16 entries, and 0 means nothing is stored,
        // leaving the 15 standard entries.
        Check.Equal(new[] { 4, 6, 8, 10, 12, 13, 14, 16, 20, 25, 30, 40, 50, 60, 80, 100 }, items.ToArray());
        Check.Equal(new[] { 4, 6, 8, 10, 12, 14, 16, 20, 25, 30, 40, 50, 60, 80, 100 },
            SetupPresets.BitrateItems(20).ToArray());
        Check.Equal(16, SetupPresets.BitrateItems(3).Count, "below the list too");
        Check.Equal(3, SetupPresets.BitrateItems(3)[0]);
        Check.Equal(15, SetupPresets.BitrateItems(0).Count, "nothing stored: the list as is");

        // The combo selects 13 without the user having picked it — it marks nothing.
        var s = new Settings { BitrateMbps = 13 };
        // The combo selecting its own 13 entry with userChanged false neither stores anything nor
        // marks the bitrate chosen.
        Check.False(SetupPresets.PickBitrate(s, 13, userChanged: false),
            "the combo selecting its own 13 entry changes nothing");
        Check.Equal(13, s.BitrateMbps);
        Check.False(s.BitrateChosen);
    }

    [UnitTest]
    public static void Off_preset_resolution_or_fps_has_no_default_bitrate()
    {
        // native, 1080p at 30 fps and 120 fps are outside Light/Balanced/High:
        // DefaultBitrateMbps is null there.
        foreach (var (res, fps) in new[] { ("native", 60), ("1080p", 30), ("1440p", 120) })
            Check.Null(SetupPresets.DefaultBitrateMbps(res, fps, "h264"), $"{res} {fps}");
    }

    [UnitTest]
    public static void Applying_a_preset_uses_the_codec_default_and_still_reads_as_that_preset()
    {
        // Balanced on HEVC stores 14 and still reads as Balanced, because PresetOf compares
        // against the codec's own default.
        var s = new Settings { Codec = "hevc" };
        SetupPresets.Apply(s, QualityPreset.Balanced);
        Check.Equal(14, s.BitrateMbps);
        Check.Equal(QualityPreset.Balanced, SetupPresets.PresetOf(s));

        // A codec whose default differs from this bitrate reads as Custom — and the
        // next preset pick restores that codec's default.
        s.Codec = "av1";
        // AV1's Balanced default is 10, so 14 no longer matches any preset. Applying Light then
        // stores AV1's 4, which reads back as Light.
        Check.Equal(QualityPreset.Custom, SetupPresets.PresetOf(s), "14 is not AV1's default");
        SetupPresets.Apply(s, QualityPreset.Light);
        Check.Equal(4, s.BitrateMbps);
        Check.Equal(QualityPreset.Light, SetupPresets.PresetOf(s));
    }

    [UnitTest]
    public static void Replay_lengths_are_the_five_choices()
    {
        // ApplyReplay sets BufferSeconds only to one of these five values.
        Check.Equal(new[] { 30, 45, 60, 120, 300 }, SetupPresets.ReplayChoices.ToArray());

        foreach (var seconds in SetupPresets.ReplayChoices)
        {
            var s = new Settings();
            SetupPresets.ApplyReplay(s, seconds);
            Check.Equal(seconds, s.BufferSeconds);
        }
        // 90 is held, but 91 is not a choice, so the buffer stays 90; IsReplayChoice(90) is false
        // even though 90 is the stored value.
        var unchanged = new Settings { BufferSeconds = 90 };
        SetupPresets.ApplyReplay(unchanged, 91);
        Check.Equal(90, unchanged.BufferSeconds, "a length that is not a choice is ignored");
        Check.False(SetupPresets.IsReplayChoice(90));

        // 30 and 45 read in seconds, while 60 and 300 read as whole minutes: "1 min" and "5 min".
        Check.Equal("30 s", SetupPresets.ReplayLabel(30));
        Check.Equal("45 s", SetupPresets.ReplayLabel(45));
        Check.Equal("1 min", SetupPresets.ReplayLabel(60));
        Check.Equal("5 min", SetupPresets.ReplayLabel(300));
    }

    /// <summary>Items of a combo: (label, value) pairs, as the setup sets them.</summary>
    internal static Choice[] Choices<T>(params (string Label, T Value)[] xs)
        => xs.Select(x => new Choice(x.Label, x.Value)).ToArray();
}
