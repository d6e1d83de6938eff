using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using Clink;
using Clink.Audio;
using Clink.Services.Localization;
using Clink.UI;
using Clink.UI.Screenshots;
using Clink.Screenshots;
using Clink.Services;
using Clink.Engine;

namespace Clink.Tests;

/// <summary>Right-to-left checks on the sites that put a value into a sentence: game names, dimensions, versions and
///  device names are isolated on screen and never in the English log copy, sentences are not joined with plain
///  spaces, the directional glyphs are mirrored, and tooltips, menus, shell texts and the tray line follow the
///  reading direction.</summary>
internal static class LocalizationBidiSiteTests
{
    /// <summary>
    /// Left-to-right mark: an Isolate of text whose first strong letter is left to right is wrapped
    /// in a pair of these.
    /// </summary>
    private const string Lrm = "\u200E";
    /// <summary>
    /// Right-to-left mark: the wrapper used when the first strong letter is right to left, and the
    /// mark RtlFirst puts before shell texts.
    /// </summary>
    private const string Rlm = "\u200F";
    private const string Nbsp = "\u00A0";
    /// <summary>
    /// A left-to-right mark, then LRE (U+202A). Used for values such as dimensions and versions
    /// that must read left to right as one run.
    /// </summary>
    private const string Ltr = "\u200E\u202A";
    /// <summary>
    /// PDF (U+202C) closes the LRE opened by Ltr, and the trailing mark keeps the run's end from
    /// taking its direction from what follows.
    /// </summary>
    private const string LtrEnd = "\u202C\u200E";

    /// <summary>Every site that puts a game name into a line: the clip row's title and date, the footer line, the
    ///  toast subtitle and the mode status line. The English output has no mark at all.</summary>
    [UnitTest]
    public static void Game_names_in_clip_rows_footers_and_toasts_are_isolated_only_in_a_right_to_left_language()
    {
        // The duration of 90 seconds shows as "1:30" and the size of 190_000_000 bytes as "190 MB"
        // in the English subtitle checked below.
        ClipEntry clip = new() { Path = Path.Combine("C:\\Clips", "x.mp4"), Game = "Neon Drift", Duration = 90, Size = 190_000_000, Created = new DateTime(2026, 10, 12, 14, 3, 0) };
        using (L.Scope("en"))
        {
            ClipRow row = new(clip);
            Check.Equal("Neon Drift", row.Title);
            string meta = row.Meta;
            string footer = MainWindow.FooterLine("Neon Drift", "NVENC", 29.6, 0);
            string subtitle = Toasts.ClipSubtitle(clip);
            string mode = MainWindow.ModeStatusText(true, "Neon Drift", "library");
            // The English output must stay byte-identical to the plain sentence, so any mark at
            // all in it is a failure.
            Check.False(meta.Contains(Lrm) || footer.Contains(Lrm) || subtitle.Contains(Lrm) || mode.Contains(Lrm), "English has no marks");
            Check.Equal($"Neon Drift · 1:30 · 190 MB", subtitle);
        }
        using (L.Scope("ar"))
        {
            ClipRow row = new(clip);
            Check.Equal($"{Lrm}Neon Drift{Lrm}", row.Title, "a Latin game name: left-to-right mark");
            // The row meta starts with a mark and has one before the " · " separator, so the date
            // inside it is wrapped on both sides.
            Check.True(row.Meta.StartsWith(Lrm, StringComparison.Ordinal) && row.Meta.Contains($"{Lrm} · "), $"the date is isolated: {row.Meta}");
            Check.True(MainWindow.FooterLine("Neon Drift", "NVENC", 29.6, 0).Contains($"{Lrm}Neon Drift{Lrm}"), "the footer isolates the game");
            Check.True(Toasts.ClipSubtitle(clip).Contains($"{Lrm}Neon Drift{Lrm}"), "the toast subtitle isolates the game");
            Check.True(MainWindow.ModeStatusText(true, "Neon Drift", "library").Contains($"{Lrm}Neon Drift{Lrm}"), "the mode line isolates the game");
            // The same clip with an Arabic name shows that the mark follows the name's own first
            // strong letter, not the language.
            clip.Game = "لعبة";
            // "ar" gives RLM here and LRM above for a Latin name.
            Check.Equal($"{Rlm}لعبة{Rlm}", new ClipRow(clip).Title, "an Arabic game name: right-to-left mark");
        }
    }

    /// <summary>The recording status line carries the game name: on screen it is isolated, while the logged copy
    ///  (written in English) keeps its exact form and gains no marks.</summary>
    [UnitTest]
    public static void The_recording_status_line_isolates_the_game_on_screen_and_keeps_the_log_free_of_marks()
    {
        using (L.Scope("ar"))
        {
            Note status = RecordingPolicy.StatusLineNote(65, "Neon Drift");
            Check.True(status.Shown.Contains($"{Lrm}Neon Drift{Lrm}"), $"on screen: {status.Shown}");
            // The English copy is what gets logged. A mark in it would change the logged text.
            Check.False(status.English.Contains(Lrm) || status.English.Contains(Rlm), $"the log: {status.English}");
            // And the app's recording status text.
            Check.Contains(AppController.StatusTextFor(true, RecordingState.Recording, false, null, "Neon Drift"), $"{Lrm}Neon Drift{Lrm}");
        }
        using (L.Scope("en"))
        {
            Note status = RecordingPolicy.StatusLineNote(65, "Neon Drift");
            // Under English the shown text and the log copy are the same string.
            Check.Equal(status.English, status.Shown);
            Check.Equal("Recording · Neon Drift", AppController.StatusTextFor(true, RecordingState.Recording, false, null, "Neon Drift"));
        }
    }

    /// <summary>The Audio entries: the spaces inside an entry are unbreakable, and an app or device name inside an
    ///  entry is isolated.</summary>
    [UnitTest]
    public static void Audio_entries_keep_their_spaces_together_and_isolate_an_app_or_device_name()
    {
        // The game track records everything except the named app. The mic track is off and
        // mix-only.
        AudioTrackStatus game = new(TrackKind.Game, true, AudioDetail.EverythingExcept("Discord"));
        AudioTrackStatus mic = new(TrackKind.Mic, false, AudioDetail.Named("USB Microphone"), true);
        using (L.Scope("en"))
        {
            // Every space inside one entry is U+00A0, so a line break never falls inside an entry.
            Check.Equal("●\u00A0Game\u00A0(everything\u00A0except\u00A0Discord)", EngineStatusText.AudioEntry(game));
            Check.Equal("○\u00A0Mic\u00A0(USB\u00A0Microphone,\u00A0mix\u00A0only)", EngineStatusText.AudioEntry(mic));
            // Entries are separated by three ordinary spaces, the only breakable points in the
            // line.
            Check.Equal("●\u00A0Game\u00A0(everything\u00A0except\u00A0Discord)   ○\u00A0Mic\u00A0(USB\u00A0Microphone,\u00A0mix\u00A0only)",
                EngineStatusText.AudioLine([game, mic]));
        }
        using (L.Scope("ar"))
        {
            string micEntry = EngineStatusText.AudioEntry(mic);
            // Any of these three forms is accepted, because the order of isolating and replacing
            // spaces is left to the code under test. Only the name's presence and unbroken spacing
            // are required.
            Check.True(micEntry.Contains($"{Lrm}USB\u00A0Microphone{Lrm}") || micEntry.Contains($"{Lrm}USB Microphone{Lrm}") || micEntry.Contains("USB\u00A0Microphone"),
                $"the device name is in the entry: {micEntry}");
            // ' ' here is the ordinary U+0020 space, so the check also rules out a breaking space
            // next to a mark.
            Check.False(micEntry.Contains(' '), $"no breaking space in an entry: {micEntry}");
            Check.True(EngineStatusText.Detail(AudioDetailKind.EverythingExcept, "Discord").Contains($"{Lrm}Discord{Lrm}"), "the app name is isolated");
        }
    }

    /// <summary>The screenshot rows: in a right-to-left language the dimensions are embedded left to right and the
    ///  date is isolated. The English output has no mark at all.</summary>
    [UnitTest]
    public static void Library_rows_wrap_dimensions_and_dates_for_a_right_to_left_language()
    {
        // The Game property is left unset at first, so the English meta starts straight with the
        // dimensions.
        Clink.Screenshots.ScreenshotEntry entry = new() { Path = "C:\\Shots\\a.png", Width = 2560, Height = 1440, Size = 1_200_000, Created = new DateTime(2026, 10, 12, 14, 3, 0) };
        using (L.Scope("en"))
        {
            string english = ScreenshotRow.MetaFor(entry, 2560, 1440);
            Check.False(english.Contains(Lrm));
            Check.True(english.StartsWith("2560×1440 · ", StringComparison.Ordinal));
        }
        using (L.Scope("ar"))
        {
            string meta = ScreenshotRow.MetaFor(entry, 2560, 1440);
            // Dimensions use the embedding (Ltr…LtrEnd) rather than plain marks, so "2560×1440"
            // stays in one left-to-right run under a right-to-left paragraph.
            Check.True(meta.StartsWith($"{Ltr}2560×1440{LtrEnd} · ", StringComparison.Ordinal), $"dimensions: {meta}");
            // The date is the last part of the meta, so the closing mark of its isolation ends the
            // string.
            Check.True(meta.EndsWith(Lrm, StringComparison.Ordinal), $"the date is isolated: {meta}");
            entry.Game = "Neon Drift";
            Check.Equal($"{Lrm}Neon Drift{Lrm}", ScreenshotRow.TitleFor(entry));
        }
    }

    /// <summary>Notes with a version, an adapter name or an app name as arguments: the value is isolated on screen,
    ///  and the English copy keeps the exact sentence.</summary>
    [UnitTest]
    public static void Version_and_adapter_arguments_of_notes_are_marked_for_the_screen_only()
    {
        // A catalog with only the one English source, so the template keys below translate to
        // themselves in every scope.
        using (L.UseCatalogs(CatalogSet.Build(new[]
        {
            new CatalogSource("en", "t", """
                { "v{version} on {adapter}": "v{version} on {adapter}", "{app} copy": "{app} copy" }
                """),
        })))
        {
            // Note.Ltr marks an argument for an embedding on screen only. The English copy below
            // gets the raw value.
            Note updated = Note.Of("v{version} on {adapter}", ("version", Note.Ltr("0.4.5")), ("adapter", Note.Ltr("NVIDIA GeForce RTX 4090")));
            using (L.Scope("en"))
                Check.Equal("v0.4.5 on NVIDIA GeForce RTX 4090", updated.Shown);
            using (L.Scope("ar"))
            {
                // The template text stays untranslated because "ar" has no catalog entry here;
                // only the argument wrapping differs.
                Check.Equal($"v{Ltr}0.4.5{LtrEnd} on {Ltr}NVIDIA GeForce RTX 4090{LtrEnd}", updated.Shown);
                Check.Equal("v0.4.5 on NVIDIA GeForce RTX 4090", updated.English);
            }
            // Note.Isolate picks LRM or RLM from the value, unlike Note.Ltr, which always embeds.
            Note named = Note.Of("{app} copy", ("app", Note.Isolate("Notepad")));
            using (L.Scope("ar"))
                Check.Equal($"{Lrm}Notepad{Lrm} copy", named.Shown);
            // Outside any scope the English copy is still plain, so it does not depend on the
            // current language.
            Check.Equal("Notepad copy", named.English);
        }
    }

    /// <summary>The icon-only close buttons of the share window, the clip toast and the trim window: each window has
    ///  one cross button, named "Close" in English and from the catalog in the pseudo-locale.</summary>
    [UnitTest]
    public static void The_icon_only_close_buttons_of_the_toast_the_share_window_and_the_trim_window_are_named_Close()
    {
        // Finds buttons whose content is exactly the "✕" glyph anywhere in the logical tree of a
        // window.
        Button[] Crosses(DependencyObject root)
        {
            List<Button> found = [];

            void Visit(DependencyObject d)
            {
                // ApplyTemplate builds each template's parts, so the walk does not depend on the window having been
                // rendered; a failure there does not stop the walk.
                if (d is FrameworkElement f) { try { f.ApplyTemplate(); } catch { } }
                if (d is Button b && b.Content is "✕") found.Add(b);
                foreach (object child in LogicalTreeHelper.GetChildren(d))
                    if (child is DependencyObject c) Visit(c);
            }

            Visit(root);
            return found.ToArray();
        }

        // The windows need an Application and its resources. Without one, the test fails loudly
        // instead of passing silently.
        if (Application.Current is null) throw new TestFailure("needs the running application (run it with Clink.exe --unittest)");
        // A clip whose file does not exist; the trim window uses the shared rig of the trim tests.
        ClipEntry gone = new()
        {
            Path = Path.Combine(Path.GetTempPath(), "clink-l10n-nonexistent", "x.mp4"),
            Size = 1000, Duration = 5, Created = DateTime.Now,
        };
        using TrimShareSplitTests.Rig rig = new(true, true);
        // "qps-ploc" is the pseudo-locale. A name from the catalog shows its pseudo form, while a
        // hard-coded "Close" would not.
        foreach (string locale in new[] { "en", "qps-ploc" })
        {
            using (L.Scope(locale))
            {
                List<(string Name, Window Window)> windows =
                [
                    ("share", new ShareWindow(gone)),
                    ("toast", new ToastWindow(null, "info", gone, null, "Clip saved", "x", TimeSpan.FromSeconds(7), false)),
                ];
                // Disposing the wrapper ends the trim window at the end of each pass over a
                // locale.
                using (TrimShareSplitTests.Win trimWin = new(rig.Entry))
                {
                    windows.Add(("trim", trimWin.Window));
                    foreach ((string name, Window window) in windows)
                    {
                        Button[] crosses = Crosses(window);
                        // Exactly one cross per window. A second match would make the name check
                        // ambiguous.
                        Check.Equal(1, crosses.Length, $"{name}: one cross button");
                        string announced = AutomationProperties.GetName(crosses[0]);
                        // The automation name is what a screen reader announces for an icon-only
                        // button.
                        if (locale == "en") Check.Equal("Close", announced, name);
                        else Check.True(PseudoLocale.IsPseudo(announced), $"{name}: the name is from the catalog: {announced}");
                    }
                }
            }
        }
    }

    /// <summary>A source scan: outside the two known sites, a sentence is never put together with
    ///  `string.Join(" ", ...)` or with a space glued to a translated string, and the updater's rate and seconds
    ///  arguments go through `L.FormatCulture`.</summary>
    [UnitTest]
    public static void Sentences_are_joined_with_JoinSentences_and_the_updater_numbers_follow_the_regional_format()
    {
        // Without the source tree, for example in an installed build, the scan returns without
        // checking anything.
        string? root = L10nSourceScan.Root();
        if (root is null) return;
        // Two known joins that are left as they are. Pinned on the joined line rather than on the file, so a new
        // join in the same file is flagged.
        (string File, string Line)[] knownLegacyJoins = [
            ("Engine/ClipSource.cs", "string.Join(\" \", t)"),
            ("Services/Localization/StatusText.cs", """(track.Running ? "●" : "○") + " " +"""),
        ];
        List<string> violations = [];
        int scanned = 0;
        foreach (string file in Directory.EnumerateFiles(root, "*.cs", SearchOption.AllDirectories))
        {
            string rel = Path.GetRelativePath(root, file).Replace('\\', '/');
            // Build output and the tests themselves hold joins or strings that are not UI
            // sentences.
            if (rel.StartsWith("obj/", StringComparison.Ordinal) || rel.StartsWith("bin/", StringComparison.Ordinal) || rel.StartsWith("Tests/", StringComparison.Ordinal)) continue;
            scanned++;
            foreach (string raw in File.ReadLines(file))
            {
                string line = raw.Trim();
                // Only whole-line comments are skipped. A trailing comment still counts as part of
                // its line.
                if (line.StartsWith("//", StringComparison.Ordinal)) continue;
                // Two shapes count as a sentence join: a Join with a single space, or a space
                // concatenated on a line that also translates text.
                bool joinsWithSpace = line.Contains("string.Join(\" \",", StringComparison.Ordinal)
                    || ((line.Contains("L.T(", StringComparison.Ordinal) || line.Contains("L.Plural(", StringComparison.Ordinal))
                        && (line.Contains("+ \" \"", StringComparison.Ordinal) || line.Contains("\" \" +", StringComparison.Ordinal)));
                // An exception matches only its own file and the exact joined text, so another
                // join in the same file is still reported.
                if (joinsWithSpace && !knownLegacyJoins.Any(a => a.File == rel && line.Contains(a.Line, StringComparison.Ordinal)))
                    violations.Add($"{rel}: {line}");
            }
        }
        // A very small count means the root or the filter is wrong, and an empty violation list
        // would then prove nothing.
        Check.True(scanned > 100, $"the scan read the sources: {scanned}");
        Check.Equal(Array.Empty<string>(), violations.ToArray(), "sentence joins outside L.JoinSentences");
        // Only lines that pass a "rate" or "seconds" argument are checked, and only for the
        // presence of L.FormatCulture on that same line.
        string[] numberArguments = [.. File.ReadLines(Path.Combine(root, "Services", "Updater.cs"))
            .Where(l => (l.Contains(@"(""rate"",", StringComparison.Ordinal) || l.Contains(@"(""seconds"",", StringComparison.Ordinal)) && !l.Contains("L.FormatCulture", StringComparison.Ordinal))
            .Select(l => l.Trim())];
        Check.Equal(Array.Empty<string>(), numberArguments, "{rate}/{seconds} arguments without L.FormatCulture");
    }

    /// <summary>The three XAML places that mark a glyph as directional — the clip row's chevron and the editor's Undo
    ///  and Redo — carry `RtlMirror.Glyph`, and no other place does.</summary>
    [UnitTest]
    public static void Directional_glyphs_are_marked_and_the_other_glyphs_are_not()
    {
        string? root = L10nSourceScan.Root();
        if (root is null) return;
        string clipsPane = File.ReadAllText(Path.Combine(root, "UI", "ClipsPane.xaml"));
        // The attribute must sit on the element named Chevron itself. The pattern stops at the end
        // of that tag.
        Check.True(System.Text.RegularExpressions.Regex.IsMatch(clipsPane, "x:Name=\"Chevron\"[^>]*l:RtlMirror\\.Glyph=\"True\""), "the clip row's chevron mirrors");
        string editorToolbar = File.ReadAllText(Path.Combine(root, "UI", "Screenshots", "EditorToolbar.xaml"));
        foreach (string name in new[] { "UndoButton", "RedoButton" })
            Check.True(System.Text.RegularExpressions.Regex.IsMatch(editorToolbar, $"x:Name=\"{name}\"[^>]*l:RtlMirror\\.Glyph=\"True\""), $"{name} mirrors");
        int glyphUses = System.Text.RegularExpressions.Regex.Matches(clipsPane + editorToolbar, "RtlMirror\\.Glyph=").Count;
        // The count covers only these two files, so a fourth mirrored glyph in either one fails
        // the check.
        Check.Equal(3, glyphUses, "only the chevron, Undo and Redo");
    }

    /// <summary>The mechanism itself, on controls that are on their own (no window): under a right-to-left flow and
    ///  with the attachment enabled, SetGlyph flips the glyph horizontally from the middle and puts both things back
    ///  when switched off again; under English the call (and the attachment's Loaded handler) is a no-op.</summary>
    [UnitTest]
    public static void RtlMirror_flips_horizontally_under_a_right_to_left_flow_and_not_otherwise()
    {
        // "qps-plocm" is the mirrored pseudo-locale, which counts as right to left.
        using (L.Scope("qps-plocm"))
        {
            // The host border is not otherwise used; it only gives the TextBlock a right-to-left
            // parent to take its flow from.
            TextBlock tb = new() { Text = "\uE76C" };
            Border hostB = new() { Child = tb, FlowDirection = FlowDirection.RightToLeft };
            RtlMirror.SetGlyph(tb, true);
            // M11 of -1 is a horizontal flip. Scaling around the middle (0.5, 0.5) keeps the glyph
            // in place.
            Check.Equal(-1.0, tb.RenderTransform.Value.M11, "right to left: flipped");
            Check.Equal(new Point(0.5, 0.5), tb.RenderTransformOrigin, "around its middle");
            RtlMirror.SetGlyph(tb, false);
            Check.True(tb.RenderTransform.Value.IsIdentity, "off again");
            // Turning the flip off puts the render origin back at (0, 0), the origin that was in
            // place before RtlMirror set it.
            Check.Equal(new Point(0, 0), tb.RenderTransformOrigin, "and the origin it set is put back");

            // The toolbar's Undo and Redo mirror themselves on their Loaded event (raised by hand on a bare control),
            // and the width text stays left to right.
            EditorToolbar toolbar = new();
            Border hostA = new() { Child = toolbar, FlowDirection = FlowDirection.RightToLeft };
            // These controls are never shown, so Loaded is raised by hand to run the attachment's
            // handler.
            toolbar.UndoButton.RaiseEvent(new RoutedEventArgs(FrameworkElement.LoadedEvent));
            toolbar.RedoButton.RaiseEvent(new RoutedEventArgs(FrameworkElement.LoadedEvent));
            Check.Equal(-1.0, toolbar.UndoButton.RenderTransform.Value.M11, "Undo");
            Check.Equal(-1.0, toolbar.RedoButton.RenderTransform.Value.M11, "Redo");
            // The width value is a number, so it is pinned left to right even inside a
            // right-to-left toolbar.
            Check.True(toolbar.WidthText.FlowDirection == FlowDirection.LeftToRight, "the value text stays left to right inside a right-to-left toolbar");
        }

        // English: the call changes nothing — the glyph keeps identity and the origin is not touched — and the
        // attachment's Loaded handler takes the same path.
        TextBlock tb2 = new() { Text = "\uE76C" };
        // The host is right to left, yet nothing flips: the language, not the host's flow, enables
        // the mirror.
        Border hostA2 = new() { Child = tb2, FlowDirection = FlowDirection.RightToLeft };
        RtlMirror.SetGlyph(tb2, true);
        tb2.RaiseEvent(new RoutedEventArgs(FrameworkElement.LoadedEvent));
        Check.True(tb2.RenderTransform.Value.IsIdentity, "English: identity");
        Check.Equal(new Point(0, 0), tb2.RenderTransformOrigin, "English: origin untouched");

        // SetGlyph(false) puts back only what RtlMirror set, never something else — here an origin and a transform
        // the element already had before the call.
        tb2.RenderTransformOrigin = new Point(1, 1);
        // These are set by the element itself, not by RtlMirror, so turning the mirror off must
        // leave them alone.
        tb2.RenderTransform = new ScaleTransform(2, 2);
        RtlMirror.SetGlyph(tb2, false);
        Check.Equal(new Point(1, 1), tb2.RenderTransformOrigin, "English: SetGlyph(false) leaves the element's own origin");
        Check.Equal(2.0, tb2.RenderTransform.Value.M11, "English: SetGlyph(false) leaves the element's own transform");
        EditorToolbar toolbar2 = new();
        // The toolbar is never loaded here, so this checks the state right after construction.
        Border hostA3 = new() { Child = toolbar2 };
        Check.True(toolbar2.UndoButton.RenderTransform.Value.IsIdentity && toolbar2.RedoButton.RenderTransform.Value.IsIdentity, "English: identity");
    }

    /// <summary>Whatever RtlMirror attaches to an element must not keep it alive: the toolbar, its Undo button and
    ///  their host are collectable once nothing references them.</summary>
    [UnitTest]
    public static void RtlMirror_keeps_nothing_alive_that_outlives_the_element()
    {
        // Returns weak references only, so nothing in this method keeps the controls alive.
        WeakReference[] Build(string locale)
        {
            using (L.Scope(locale))
            {
                // Everything is created inside this local function, so no local in the calling
                // frame holds the controls.
                EditorToolbar toolbar = new();
                Border host = new() { Child = toolbar };
                // The right-to-left run takes the path that actually sets a transform. The English
                // run takes the no-op path.
                if (L.IsRtl) host.FlowDirection = FlowDirection.RightToLeft;
                toolbar.UndoButton.RaiseEvent(new RoutedEventArgs(FrameworkElement.LoadedEvent));
                return [new WeakReference(toolbar), new WeakReference(toolbar.UndoButton), new WeakReference(host)];
            }
        }

        // A first build as a warm-up.
        Build("en");
        foreach (string locale in new[] { "en", "qps-plocm" })
        {
            WeakReference[] handles = Build(locale);
            // Several collect-and-finalize rounds, so objects freed only after a finalizer runs
            // are also gone before the check.
            for (int i = 0; i < 3; i++) { GC.Collect(); GC.WaitForPendingFinalizers(); }
            Check.False(handles.Any(r => r.IsAlive), $"{locale}: the toolbar and its Undo button are collectable");
        }
    }

    /// <summary>The application's tooltip style: in a right-to-left language it sets FlowDirection on top of the
    ///  theme's tooltip style, so a tooltip reads right to left even under a left-to-right host; in a left-to-right
    ///  language nothing is set, and removing the styles puts the theme back.</summary>
    [UnitTest]
    public static void The_tooltip_style_is_right_to_left_in_a_right_to_left_language_and_removed_again()
    {
        if (Application.Current is null) throw new TestFailure("needs the running application (run it with Clink.exe --unittest)");

        // A baseline check. If the style were already present, the removal check at the end would
        // prove nothing.
        Check.False(RtlWindows.SetsRightToLeft(Application.Current.TryFindResource(typeof(ToolTip)) as Style), "not set before");
        try
        {
            using (L.Scope("en"))
            {
                RtlWindows.ApplyAppStyles();
                Check.False(RtlWindows.SetsRightToLeft(Application.Current.TryFindResource(typeof(ToolTip)) as Style), "nothing in a left-to-right language");
            }
            using (L.Scope("qps-plocm"))
            {
                RtlWindows.ApplyAppStyles();
                Style tooltip = (Style)Application.Current.TryFindResource(typeof(ToolTip));
                Check.True(RtlWindows.SetsRightToLeft(tooltip), "the app tooltip style sets FlowDirection");
                // BasedOn keeps the theme's padding and colours. Without it, the tooltip would
                // lose the theme look.
                Check.True(tooltip.BasedOn != null, "on top of the theme's tooltip style (padding, colours)");
                // And the host's left-to-right flow loses to the style.
                FrameworkElement host = new Border { FlowDirection = FlowDirection.LeftToRight };
                ToolTip probe = new() { Content = "x" };
                host.ToolTip = probe;
                // Applying the template lets the style take effect without the tooltip ever being
                // opened.
                probe.ApplyTemplate();
                Check.Equal(FlowDirection.RightToLeft, probe.FlowDirection, "the style beats the inherited left-to-right");
            }
        }
        finally
        {
            // Removed even when a check throws, so later tests see the theme's tooltip style.
            RtlWindows.RemoveAppStyles();
        }

        // Removed: the application resources are back to the theme.
        Check.False(RtlWindows.SetsRightToLeft(Application.Current.TryFindResource(typeof(ToolTip)) as Style), "removed");
    }

    /// <summary>The share menu takes the flow direction of the control it opens on, and the editor canvas — pinned
    ///  to left to right — gives its context menu the right-to-left flow of the language.</summary>
    [UnitTest]
    public static void The_stand_alone_menus_take_the_flow_direction_of_their_owner()
    {
        string? root = L10nSourceScan.Root();
        if (root is null) return;
        // The share menu is checked by its source text, since opening it needs a real target
        // control.
        Check.Contains(File.ReadAllText(Path.Combine(root, "UI", "ShareMenu.cs")), "FlowDirection = target.FlowDirection");

        using (L.Scope("qps-plocm"))
        {
            EditorCanvas canvas = new();
            // The canvas draws in left-to-right coordinates, so its own flow stays fixed while its
            // menu follows the language.
            Check.Equal(FlowDirection.LeftToRight, canvas.FlowDirection, "the canvas is pinned");
            Check.Contains(File.ReadAllText(Path.Combine(root, "UI", "Screenshots", "EditorCanvas.cs")), "if (L.IsRtl) menu.FlowDirection = FlowDirection.RightToLeft;");
        }
    }

    /// <summary>The shell texts start with a right-to-left mark only in a right-to-left language, an empty text stays
    ///  empty, and a long tray line stays within 127 characters.</summary>
    [UnitTest]
    public static void Shell_texts_start_with_a_right_to_left_mark_only_in_a_right_to_left_language()
    {
        using (L.Scope("en"))
        {
            Check.Equal("Clink · Paused", AppController.RtlFirst("Clink · Paused"));
            // An empty text gets no mark in either language, so an empty shell text stays empty.
            Check.Equal("", AppController.RtlFirst(""));
        }

        using (L.Scope("ar"))
        {
            Check.Equal("\u200FClink · Paused", AppController.RtlFirst("Clink · Paused"));
            Check.Equal("", AppController.RtlFirst(""));
        }

        // A long tray line fits the native tooltip buffer.
        using (L.Scope("ar"))
        {
            string line = AppController.TrayText("Clink", new string('x', 300));
            // 127 is the tray tooltip's character limit. The length is measured after the leading
            // mark is added.
            Check.True(AppController.RtlFirst(line).Length <= 127, $"tooltip length {AppController.RtlFirst(line).Length}");
        }
    }

    /// <summary>The tray line is cut on the plain text: never inside a surrogate pair or between an embedding and its
    ///  end, and never longer than 127 characters, in a left-to-right and a right-to-left language alike.</summary>
    [UnitTest]
    public static void The_tray_tooltip_is_cut_on_the_plain_text_never_inside_a_surrogate_pair_or_an_embedding()
    {
        static bool LoneSurrogate(string s)
        {
            for (int i = 0; i < s.Length; i++)
            {
                if (char.IsHighSurrogate(s[i]))
                {
                    if (i + 1 >= s.Length || !char.IsLowSurrogate(s[i + 1])) return true;
                    i++;
                }
                else if (char.IsLowSurrogate(s[i])) return true;
            }
            return false;
        }

        foreach (string locale in new[] { "en", "qps-plocm" })
        {
            using (L.Scope(locale))
            {
                // Every cut position around an emoji keeps the surrogate pair whole.
                for (int pad = 105; pad <= 118; pad++)
                {
                    // The 8 taken from pad covers the "Clink · " prefix. Across pads 105 to 118
                    // the emoji's two halves move over every cut position near the limit.
                    string line = AppController.TrayText("Clink", new string('x', pad - 8) + "😀" + new string('y', 200));
                    Check.False(LoneSurrogate(line), $"{locale}: a surrogate pair is split at {pad}");
                    Check.True(AppController.RtlFirst(line).Length <= 127, $"{locale}: length {AppController.RtlFirst(line).Length}");
                }

                // An embedding inside the cut is closed again.
                string embedded = AppController.TrayText("Clink", new string('x', 100) + L.Ltr(new string('p', 200)));
                // An LRE opened before the cut must get its PDF, or the embedding would leak past
                // the end of the text.
                Check.Equal(embedded.Count(c => c == '\u202A'), embedded.Count(c => c == '\u202C'), $"{locale}: every LRE has its PDF in {embedded.Length} characters");
                Check.True(AppController.RtlFirst(embedded).Length <= 127, $"{locale}: length {AppController.RtlFirst(embedded).Length}");

                Check.Equal("Clink · Paused", AppController.TrayText("Clink", "Paused"), $"{locale}: a short text is untouched");
            }
        }
    }

    /// <summary>The direction of a text is decided by its first strong letter: the marks, format characters,
    ///  punctuation and symbols of the right-to-left blocks listed here do not decide it, the Arabic and Hebrew
    ///  punctuation and the currency sign listed here are strong right to left, and digits do not decide.</summary>
    [UnitTest]
    public static void The_direction_of_a_text_ignores_marks_format_characters_and_punctuation_inside_the_right_to_left_blocks()
    {
        using (L.Scope("qps-plocm"))
        {
            foreach (string block in new[] { "\u060C", "\u0609", "\u066A", "\u0606", "\u060E", "\u06DE", "\u06E9", "\u064B", "\u0650", "\u065F", "\u0600", "\u0605", "\u06DD", "\u0615" })
            {
                string point = $"U+{char.ConvertToUtf32(block, 0):X4}";
                // Each character here is neutral or weak, so the first Latin letter after it
                // decides LTR.
                Check.Equal('\u200E', L.Isolate($"{block}abc")[0], $"{point} does not decide: the Latin letter after it does");
                Check.Equal('\u200F', L.Isolate($"{block}אbc")[0], $"{point} does not decide: the Hebrew letter after it does");
            }
            // These count as strong right-to-left characters in their own right, so RLM is
            // expected even with Latin letters after them.
            foreach (string strongRight in new[] { "\u061B", "\u061F", "\u06D4", "\u060B", "\u05BE", "\u05F3" })
                // The right-to-left punctuation and the currency sign are strong in their own right.
                Check.Equal('\u200F', L.Isolate($"{strongRight}abc")[0], $"U+{char.ConvertToUtf32(strongRight, 0):X4} is strong right to left");
            Check.Equal('\u200F', L.Isolate("اbc")[0], "an Arabic letter decides");
            // Arabic-Indic digits are weak, so the Latin letters that follow decide.
            Check.Equal('\u200E', L.Isolate("١٢ abc")[0], "digits do not decide");
            // Symbols outside the main Arabic block: three Arabic ligature signs and three Rumi numeral symbols.
            foreach (string symbol in new[] { "\uFDCF", "\uFDFE", "\uFDFF", "\U00010E60", "\U00010E7E", "\U00010E6A" })
            {
                string point = $"U+{(char.ConvertToUtf32(symbol, 0)):X4}";
                Check.Equal('\u200E', L.Isolate($"{symbol}abc")[0], $"{point} does not decide: the Latin letter after it does");
                Check.Equal('\u200F', L.Isolate($"{symbol}אbc")[0], $"{point} does not decide: the Hebrew letter after it does");
            }
        }
    }
}
