using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using Clink.Capture;
using Clink.Engine;
using Clink.Native;
using Clink.Services;
using Clink.Services.Localization;
using Clink.UI;

namespace Clink.Tests;

/// <summary>
/// The main window and its parts in the pseudo-locale, against the English
/// catalog: the gate behind translating. Everything the user reads goes
/// through <c>L.T</c> and the tree walk framed every catalog entry, so what is
/// left unstarred is either ASCII (names, keys, device ids) or hardcoded text
/// the catalog does not know.
/// </summary>
internal static class L10nTreeMainTests
{
    /// <summary>
    /// Reflection here reaches private and static members as well as public ones, because Populate,
    /// RenderSydalorCard, OnCaptureBorder, UpdateEstimates, MergeClipIndex and s_labels are looked
    /// up by name.
    /// </summary>
    private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

    private static object? Call(object target, string name, params object?[] args)
    {
        // The lookup is by name only, so a second overload with the same name makes GetMethod
        // throw AmbiguousMatchException instead of picking one.
        var method = target.GetType().GetMethod(name, Any) ?? throw new TestFailure($"no method {name} on {target.GetType().Name}");
        try
        {
            // The args must match the parameter list exactly; reflection does not fill in optional
            // parameters.
            return method.Invoke(target, args);
        }
        catch (TargetInvocationException ex) when (ex.InnerException != null)
        {
            // Invoke wraps whatever the method threw, so this unwraps it and names the real
            // exception and message in the failure.
            throw new TestFailure($"{name} threw {ex.InnerException.GetType().Name}: {ex.InnerException.Message}");
        }
    }

    /// <summary>
    /// What this test treats as untranslatable rather than missing from the
    /// catalog: resolution labels, the AV1 codec name, the PrintScreen key
    /// name, and the pieces of the archive rule.
    /// </summary>
    private static bool Untranslatable(string text)
    {
        // The text is trimmed and the pattern is anchored, so only a whole label such as "1080p",
        // "AV1" or "PrintScreen" passes; a sentence that merely contains one of them is still
        // reported.
        if (Regex.IsMatch(text.Trim(), @"^(\d{3,4}p|AV1|PrintScreen)$")) return true;
        return ArchiveRulePiece(text);
    }

    /// <summary>
    /// The archive rule's sentence is split around its {days} and {size}
    /// inputs; a text that equals one of those pieces is part of a translated
    /// sentence, not a text the catalog is missing.
    /// </summary>
    private static bool ArchiveRulePiece(string text)
    {
        // Each placeholder is passed back as its own name, so the rendered rule keeps the literal
        // {days} and {size} for SplitArchiveRule to cut around. It is asked in the current locale,
        // so the pieces match the rendering the window shows.
        var rule = MainWindow.SplitArchiveRule(L.T("Move clips older than {days} days, or when the local folder exceeds {size} GB · whichever comes first", ("days", "{days}"), ("size", "{size}")));
        // The length test stops a blank text from counting as a piece when one of the split pieces
        // is empty.
        return rule != null && (text.Trim() == rule.Value.Before || text.Trim() == rule.Value.Between || text.Trim() == rule.Value.After) && text.Trim().Length > 0;
    }

    /// <summary>
    /// The harness decides what counts as unlocalized; this only adds the exceptions above.
    /// </summary>
    private static List<string> Unlocalized(DependencyObject root) => L10nTreeHarness.Unlocalized(root, Untranslatable).ToList();

    private static IEnumerable<ItemsControl> ItemsControls(DependencyObject root)
    {
        // This walks the logical tree, so it finds controls that are not rendered, such as those
        // on unselected tabs.
        var stack = new Stack<DependencyObject>();
        var seen = new HashSet<DependencyObject>();
        stack.Push(root);
        while (stack.Count > 0)
        {
            var node = stack.Pop();
            // The seen set means a node reachable twice is visited once, and a cycle cannot loop
            // forever.
            if (!seen.Add(node)) continue;
            if (node is ItemsControl items) yield return items;
            foreach (var child in LogicalTreeHelper.GetChildren(node).OfType<DependencyObject>()) stack.Push(child);
        }
    }

    /// <summary>
    /// Rebuilds the item labels of the window's lists as text blocks, so the
    /// sweep reads them too. Plain string items and elements already ride in
    /// the window's own walk. In the device and running-app combos, items
    /// that name a real device or app are left out, since those names do not
    /// come from the catalog; their header rows and the default and automatic
    /// entries are kept.
    /// </summary>
    private static StackPanel ChoiceLabels(DependencyObject root)
    {
        // This panel is built only for the sweep and is never attached to the window.
        var panel = new StackPanel();
        var choiceNames = new[] { "GameCombo", "MicCombo", "VoiceCombo", "AllDeviceCombo", "RunningAppsCombo" };
        foreach (var items in ItemsControls(root))
        {
            // The property pattern needs a non-null Name, so an unnamed ItemsControl is never
            // treated as one of the device or app combos.
            var forChoices = items is { Name: { } name } && choiceNames.Contains(name);
            foreach (var item in items.Items)
                if (item is not string and not DependencyObject and not null)
                    if (!(forChoices && item is Choice choice && !choice.Header && choice.Value is not ("" or "auto")))
                        panel.Children.Add(new TextBlock { Text = item.ToString() ?? "" });
        }
        return panel;
    }

    /// <summary>Texts a locale walk framed: the catalog's own strings in the window.</summary>
    private static int FramedTexts(DependencyObject root)
    {
        // Only TextBlocks are counted, so catalog text held in other controls adds nothing here.
        var frames = 0;
        var stack = new Stack<DependencyObject>();
        var seen = new HashSet<DependencyObject>();
        stack.Push(root);
        while (stack.Count > 0)
        {
            var node = stack.Pop();
            if (!seen.Add(node)) continue;
            if (node is TextBlock text && PseudoLocale.IsPseudo(text.Text)) frames++;
            foreach (var child in LogicalTreeHelper.GetChildren(node).OfType<DependencyObject>()) stack.Push(child);
        }
        return frames;
    }

    private static void None(IReadOnlyCollection<string> found, string what)
        => Check.Equal(0, found.Count, $"{what}: {string.Join(" | ", found.Take(12))}");

    private static AppController NewApp()
    {
        // Settings.Load reads the real stored settings, and the flag below is changed only on this
        // loaded copy.
        var settings = Settings.Load();
        // The flag is set before AppController receives the settings, so the controller starts
        // with it already dismissed.
        settings.CaptureBorderNoticeDismissed = true;
        return new AppController(settings, new Updater(settings));
    }

    /// <summary>
    /// Every tab of the main window after Populate, every state of the Sydalor
    /// card, the Capture tab's border states and estimates, and the import and
    /// redirect banners, in the pseudo-locale: no text outside the catalog.
    /// </summary>
    [UnitTest]
    public static void The_main_window_has_no_text_outside_the_catalog_in_any_tab_or_state()
    {
        // The using declarations end in reverse order, so the locale scope closes before the app
        // is disposed.
        using var app = NewApp();
        using var scope = L.Scope("qps-ploc");
        // L.Missing collects every key asked for since the last clear. Clearing after entering the
        // scope means the final check sees only this test's lookups.
        L.ClearMissing();
        var win = new MainWindow();
        Call(win, "Populate");
        // At least six tabs must exist, or the per-tab sweep below would prove little.
        Check.True(win.Tabs.Items.OfType<TabItem>().Count() >= 6, "the settings tabs are there");

        // The walk finds the texts at all: a locale walk over the window reaches
        // the catalog strings.
        Check.True(FramedTexts(win) > 60, $"the walk reaches the catalog texts of the window: {FramedTexts(win)}");

        // Every tab, and the item labels of the window's lists.
        var found = new List<string>();
        foreach (var tab in win.Tabs.Items.OfType<TabItem>())
        {
            // Each tab is selected before its sweep, so any text that changes with the selection
            // is read in that tab's state.
            win.Tabs.SelectedItem = tab;
            found.AddRange(Unlocalized(win));
        }
        found.AddRange(Unlocalized(ChoiceLabels(win)));
        // The same stray text seen on several tabs is reported once.
        None(found.Distinct().ToList(), "the main window after Populate");

        // The Sydalor card's states: signed out, starting, waiting, signed in
        // (plus, aspect fix, custom address, host name), and each failure.
        win.Tabs.SelectedItem = win.AppTab;
        var states = new List<SignInState>
        {
            State(SignInStatus.SignedOut),
            State(SignInStatus.SignedOut, targetSignedIn: true),
            State(SignInStatus.Starting),
            State(SignInStatus.Starting, targetSignedIn: true, targetSignLive: true),
            State(SignInStatus.Waiting, userCode: "ABCD-1234"),
            State(SignInStatus.Waiting, userCode: "ABCD-1234", loginAttention: true),
            State(SignInStatus.SignedIn, targetSignedIn: true, targetSignLive: true, account: "Robin", aspectFixNeeded: true, plus: true),
            State(SignInStatus.SignedIn, targetSignedIn: true, targetSignLive: true, customAddress: true),
            State(SignInStatus.SignedIn, targetSignedIn: true, targetSignLive: true, account: "Robin", plus: true, hostName: "Clink-PC", hostNameSend: true),
            State(SignInStatus.SignedIn, targetSignedIn: true, targetSignLive: true, account: "Robin", plus: true, hostName: "Clink-PC"),
        };
        // Every SignInFailure value is enumerated, so a failure added later is covered without
        // editing this list.
        foreach (var failure in Enum.GetValues<SignInFailure>())
            states.Add(State(SignInStatus.Failed, failed: failure));
        var cardFound = new List<string>();
        foreach (var state in states)
        {
            // Each state overwrites the card in place, and the sweep reads the card right after
            // each render.
            Call(win, "RenderSydalorCard", state);
            cardFound.AddRange(Unlocalized(win));
        }
        None(cardFound.Distinct().ToList(), "the Sydalor card states");

        // The Capture tab's border states and estimate lines, over every target
        // and a range of replay lengths.
        win.Tabs.SelectedItem = win.CaptureTab;
        var capture = new List<string>();
        foreach (var border in Enum.GetValues<CaptureBorderState>())
        {
            // Every CaptureBorderState value is raised through the controller with the same detail
            // text, so only the state's own wording varies.
            Call(app, "OnCaptureBorder", border, "detail");
            capture.AddRange(Unlocalized(win));
        }
        foreach (var target in Capabilities.SizeTargets.Select(t => t.Id))
        {
            // The lengths are 45 s, 10 min, 30 min and 1 h. 600 and 3600 are exactly the Sydalor
            // limits pinned in the length-limit test, so both boundaries are rendered.
            foreach (var hoverSeconds in new[] { 45, 600, 1800, 3600 })
            {
                // The target is written before UpdateEstimates runs, because the estimate reads it
                // from app.Settings.
                app.Settings.SizeTarget = target;
                Call(win, "UpdateEstimates", hoverSeconds);
                capture.AddRange(Unlocalized(win));
            }
        }
        None(capture.Distinct().ToList(), "the Capture tab states");

        // The import banner and the redirect banner.
        var foreignSettings = new ForeignSettings("Contoso.Notes_pzs8sxrjxfjjc", @"C:\x",
            new DateTime(2026, 10, 21, 18, 32, 5, DateTimeKind.Utc), ["video quality", "hotkeys"]);
        win.ImportText.Text = MainWindow.ImportBannerText(foreignSettings);
        // The banner texts are set directly, so they are swept without driving a real import or
        // redirect.
        win.RedirectText.Text = AppDataRedirect.NoticeFor("Notes");
        None(Unlocalized(win), "the import and redirect banners");

        // This also catches a key that was asked for but rendered nowhere the sweep looked.
        None(L.Missing.ToList(), "keys asked for and not in the English catalog");
        // The explicit return ends the test before the local State helper that follows.
        return;

        // Each argument is named so every card state above sets only what it needs. The rest
        // default to signed-out values.
        SignInState State(SignInStatus status, long expiresAt = 0L, string? userCode = null, Uri? signInUrl = null,
            bool loginAttention = false, bool targetSignedIn = false, bool targetSignLive = false, string? account = null,
            bool aspectFixNeeded = false, bool plus = false, SignInFailure? failed = null, string? cleanup = null,
            string? hostName = null, bool hostNameSend = false, long cleanupPendingSince = 0, bool customAddress = false)
            => new(status, expiresAt, userCode, signInUrl, loginAttention, targetSignedIn, targetSignLive, account,
                aspectFixNeeded, plus, failed, cleanup, hostName, hostNameSend, cleanupPendingSince, customAddress);
    }

    /// <summary>The hotkey list editor's rows and their list labels, in the pseudo-locale.</summary>
    [UnitTest]
    public static void The_hotkey_list_editor_has_no_text_outside_the_catalog()
    {
        using var scope = L.Scope("qps-ploc");
        L.ClearMissing();
        var editor = new HotkeyListEditor();
        editor.Load(new List<HotkeyAction>
        {
            new() { Keys = new HotkeyBinding { Vk = 120 }, Action = "clip", Seconds = 0 },              // F9
            new() { Keys = new HotkeyBinding { Vk = 121, Ctrl = true }, Action = "clip", Seconds = 15 }, // Ctrl+F10
            new() { Keys = new HotkeyBinding { Vk = 122, Shift = true }, Action = "clip", Seconds = 0 }, // Shift+F11
            new() { Keys = new HotkeyBinding { Vk = 123 }, Action = "clip", Seconds = 900 },            // F12
            new() { Keys = new HotkeyBinding { Vk = 0 }, Action = "pause" },
            new() { Keys = new HotkeyBinding { Vk = 44 }, Action = "screenshot" },                      // PrintScreen
        }, 120);
        var found = new List<string>();
        found.AddRange(Unlocalized(editor));
        found.AddRange(Unlocalized(ChoiceLabels(editor)));
        None(found.Distinct().ToList(), "the hotkey editor");
        None(L.Missing.ToList(), "keys asked for and not in the English catalog");
    }

    /// <summary>A text carries the pseudo marker and nothing outside the catalog frames.</summary>
    private static void Marked(string text, string what)
    {
        Check.True(PseudoLocale.IsPseudo(text), what + " carries the pseudo marker: " + text);
        Check.True(L10nTreeHarness.IsAllowed(L10nTreeHarness.StripFrames(text)), what + " has text outside the catalog frames: " + text);
    }

    /// <summary>
    /// Every entry the Sydalor card's texts can ask for - signed-in (plus or
    /// not), waiting, the cleanup line, each failure, each sign out outcome,
    /// the share hints - is in the catalog's own pseudo rendering, and reads
    /// as the English sentences read before.
    /// </summary>
    [UnitTest]
    public static void The_Sydalor_card_texts_come_from_the_catalog_and_read_as_before_in_English()
    {
        L.ClearMissing();
        Check.Equal("Sign in with Sydalor", SydalorCardModel.SignInLabel);
        Check.Equal("Signed in as \u2068Robin\u2069 · Sydalor+",
            SydalorCardModel.From(new SignInState(SignInStatus.SignedIn, 0, null, null, false, true, true,
                "Robin", true, true, null, null, null, false, 0, false)).SignedInText);
        Check.Equal("Signed in", SydalorCardModel.From(new SignInState(SignInStatus.SignedIn, 0, null, null, false,
            true, true, null, false, true, null, null, null, false, 0, false)).SignedInText);
        // The host name is wrapped in the same isolate marks inside the curly quotes.
        Check.Equal("Clink couldn't remove its connection from Sydalor. Remove “\u2068PC\u2069” on sydalor.pics under ShareX & API.",
            SydalorCardModel.From(new SignInState(SignInStatus.SignedIn, 0, null, null, false, true, true,
                null, false, true, null, null, "PC", false, 0, false)).CleanupText);
        // Everything before this line runs in English. From here on, every lookup renders in the
        // pseudo-locale.
        using var scope = L.Scope("qps-ploc");
        Marked(SydalorCardModel.SignInLabel, nameof(SydalorCardModel.SignInLabel));
        Marked(SydalorCardModel.NoTokenShareHint, nameof(SydalorCardModel.NoTokenShareHint));
        Marked(SydalorCardModel.DevNeedsTokenReason, nameof(SydalorCardModel.DevNeedsTokenReason));
        var signedIn = SydalorCardModel.From(new SignInState(SignInStatus.SignedIn, 0, null, null, false, true, true, "Robin", true, true, null, null, null, false, 0, false));
        Marked(signedIn.SignedInText, nameof(signedIn.SignedInText));
        // The account name is input, not catalog text, so it must come through unchanged inside
        // the pseudo sentence.
        Check.Contains(signedIn.SignedInText, "Robin");
        Marked(signedIn.PlusNote, nameof(signedIn.PlusNote));
        Marked(SydalorCardModel.From(new SignInState(SignInStatus.Waiting, 0, "X", null, false, false, false, null, false, false, null, null, null, false, 0, false)).StatusText, "waiting status");
        Marked(SydalorCardModel.From(new SignInState(SignInStatus.SignedIn, 0, null, null, false, true, true,
            null, false, false, null, null, "PC", true, 0, false)).CleanupText, "cleanup text");
        foreach (var failure in Enum.GetValues<SignInFailure>())
            Marked(SydalorCardModel.FailureLine(failure, null), "failure " + failure);
        // Only these four sign-out outcomes are checked; this list is not taken from the enum.
        foreach (var outcome in new[] { SignOutResult.Revoked, SignOutResult.NotSupportedDisconnectOnWebsite, SignOutResult.FailedButSignedOutLocally, SignOutResult.Manual })
            Marked(SydalorCardModel.SignOutText(outcome), "sign out " + outcome);
        None(L.Missing.ToList(), "keys asked for and not in the English catalog");
    }

    /// <summary>
    /// The estimate line, the codec notes, the length limit line, and the
    /// labels the view model carries without a context (the size-target names,
    /// the theme and accent names): asking them in English must equal the
    /// English the pages showed before.
    /// </summary>
    [UnitTest]
    public static void Size_and_length_texts_come_from_the_catalog_and_read_as_before_in_English()
    {
        L.ClearMissing();
        // 9_500_000 bytes reads "9.5 MB", a decimal megabyte of 1,000,000 bytes.
        Check.Equal("9.5 MB", Capabilities.FormatBytes(9_500_000L));
        // 90 seconds reads "1:30", while a full 3600 seconds switches to the "1 h" form.
        Check.Equal("1:30", Capabilities.FormatDuration(90));
        Check.Equal("1 h", Capabilities.FormatDuration(3600));
        Check.Equal("0:42", Capabilities.FormatClipLength(42.0));
        // The expected line is built from EstimateBytes and FormatBytes, so this pins only the
        // sentence around the numbers, not the size maths. The 3600-second length picks the "per
        // hour" wording.
        Check.Equal($"≈ {Capabilities.FormatBytes(Capabilities.EstimateBytes(10, 3, 60))} per minute · ≈ {Capabilities.FormatBytes(Capabilities.EstimateBytes(10, 3, 3600))} per hour",
            Capabilities.DescribeEstimate(10, 3, 3600));
        // A 120-second length picks the per-clip wording, with the length shown as 2:00.
        Check.Equal($"≈ {Capabilities.FormatBytes(Capabilities.EstimateBytes(10, 3, 60))} per minute · ≈ {Capabilities.FormatBytes(Capabilities.EstimateBytes(10, 3, 120))} per 2:00 clip",
            Capabilities.DescribeEstimate(10, 3, 120));
        Check.Equal("Sydalor's free limit (200 MB / 10 min)", Capabilities.SydalorLimits(false).Item3);
        var settings = new Settings { SizeTarget = "sydalor200", BitrateMbps = 16, KeyframeSeconds = 1 };
        // At 16 Mbps a 600 s clip would be far over 200 MB, so the note reports a lowered rate
        // plus the 10 min limit. The flag marks it as a length warning.
        var (bitrate, note, lengthLimited) = Capabilities.ResolveBitrateChecked(settings, 3, 600);
        Check.Equal("lowered to 1.9 Mbps so a 10:00 clip fits 200 MB - Sydalor free uploads are limited to 10 min: trim a full-length clip before sharing it, or shorten the replay length (a 10:00 replay saves a hair over 10 min)", note);
        Check.True(lengthLimited, "the length limit is a warning");
        (_, note, lengthLimited) = Capabilities.ResolveBitrateChecked(settings, 3, 45);
        Check.Equal("a 45 s clip at 16 Mbps fits 200 MB", note);
        Check.False(lengthLimited);
        (_, note, lengthLimited) = Capabilities.ResolveBitrateChecked(new Settings { SizeTarget = "discord10" }, 3, 3600);
        // An hour for the 20 MB target does not fit even at the floor rate, and that too counts as
        // a length warning.
        Check.Contains(note, "does not fit in 20 MB even at 0.5 Mbps; shorten the replay length");
        Check.True(lengthLimited);
        Check.Equal("H.264", Capabilities.Codecs[0].Name);
        Check.Equal("plays everywhere, incl. Discord inline and every browser; biggest files.", Capabilities.Codecs[0].Description);
        using var scope = L.Scope("qps-ploc");
        Marked(Capabilities.FormatBytes(9_500_000L), nameof(Capabilities.FormatBytes));
        Marked(Capabilities.FormatDuration(45), nameof(Capabilities.FormatDuration));
        Marked(Capabilities.DescribeEstimate(10, 3, 3600), "estimate per hour");
        Marked(Capabilities.DescribeEstimate(10, 3, 120), "estimate per clip");
        Marked(Capabilities.DescribeRing(10, 120).Item1, "RAM line");
        // This asks for 2000 over an hour so that the RAM line takes its other, larger-use
        // wording.
        Marked(Capabilities.DescribeRing(2000, 3600).Item1, "RAM line over half of the RAM");
        Marked(Capabilities.SydalorLimits(true).Item3, "Plus limit");
        foreach (var target in Capabilities.SizeTargets)
            Marked(target.Name, "size target " + target.Id);
        foreach (var codec in Capabilities.Codecs)
        {
            Marked(codec.Description, "codec " + codec.Id);
            // A reason is checked only for a codec marked unsupported; a supported codec has no
            // reason text to check.
            if (!codec.Supported) Marked(codec.Reason, "codec reason " + codec.Id);
        }
        foreach (var (target, seconds) in new[] { ("none", 45), ("sydalor200", 45), ("sydalor200", 600), ("sydalor200", 1800), ("copiumplus", 3600), ("copiumplus", 7200), ("discord10", 3600), ("discord50", 45) })
        {
            // The length is capped at 3600, so the 7200 entry is asked as an hour. It differs from
            // the 3600 case only in its label.
            var targetNote = Capabilities.ResolveBitrateChecked(new Settings { SizeTarget = target, BitrateMbps = 16, KeyframeSeconds = 1 }, 3, Math.Min(3600, seconds)).Item2;
            // The "none" target is skipped; its note is not checked for catalog text.
            if (target != "none") Marked(targetNote, "note " + target + " " + seconds);
        }
        foreach (var id in new[] { "dark", "light" })
            Marked(ThemeManager.Themes.First(t => t.Id == id).Label, "theme " + id);
        foreach (var accent in ThemeManager.Accents)
            Marked(accent.Label, "accent " + accent.Id);
        None(L.Missing.ToList(), "keys asked for and not in the English catalog");
    }

    /// <summary>
    /// Labels kept under a context key ("theme|Dark") read in English without
    /// the context, and are in the catalog.
    /// </summary>
    [UnitTest]
    public static void Context_labels_read_without_their_context_in_English_and_are_in_the_catalog()
    {
        L.ClearMissing();
        Check.Equal("None", Capabilities.SizeTargets[0].Name);
        Check.Equal(new[] { "Dark", "Light" }, ThemeManager.Themes.Select(t => t.Label).ToArray());
        Check.Equal(new[] { "Spark Blue", "Blue", "Violet", "Pink", "Orange", "Green" }, ThemeManager.Accents.Select(a => a.Label).ToArray());
        foreach (var key in new[] { "accent|Blue", "theme|Light", "position|Top left", "position|Bottom", "size-target|None", "resolution|Native",
            "hotkey-action|Clip", "verb|Preview", "verb|Test", "verb|Update", "replay-length|ideal", "tab|Capture", "track|Voice chat" })
            Check.Equal(key.Substring(key.IndexOf('|') + 1), L.T(key));
        // This scope is a block, not a declaration, so the final Missing check runs in English
        // again.
        using (L.Scope("qps-ploc"))
        {
            foreach (var target in Capabilities.SizeTargets.Take(1))
                Marked(target.Name, "size target none");
            Marked(L.T("verb|Update"), "verb|Update");
        }
        None(L.Missing.ToList(), "keys asked for and not in the English catalog");
    }

    /// <summary>Only the two Sydalor targets carry a length limit: ten minutes free, an hour with Plus.</summary>
    [UnitTest]
    public static void Only_the_Sydalor_targets_have_a_length_limit_and_the_catalog_keys_name_it()
    {
        var limited = Capabilities.SizeTargets.Where(t => t.MaxSeconds > 0).Select(t => t.Id)
            .OrderBy(x => x, StringComparer.Ordinal).ToArray();
        Check.Equal(new[] { "copiumplus", "sydalor200" }, limited);
        Check.Equal(600, Capabilities.SizeTargetFor("sydalor200").MaxSeconds);
        Check.Equal(3600, Capabilities.SizeTargetFor("copiumplus").MaxSeconds);
    }

    /// <summary>
    /// The footer, the mode status, the monitor label and the update lines read
    /// as before in English and come from the catalog.
    /// </summary>
    [UnitTest]
    public static void Footer_status_monitor_and_update_lines_come_from_the_catalog_and_read_as_before_in_English()
    {
        L.ClearMissing();
        var primary = new MonitorInfo(0, @"\\.\DISPLAY1", "AW2726DM", 0, 0, 2560, 1440, true, false, 80f, 0f, "NVIDIA");
        // A secondary monitor with no friendly name falls back to the device name without its \\.\
        // prefix, and loses the primary tag.
        var secondary = primary with { IsPrimary = false, FriendlyName = "" };
        // The encoder name is shortened, and the buffer of 119.4 s reads as 119s.
        Check.Equal("Overwatch · NVIDIA H.264 · buffer 119s · 3 dropped", MainWindow.FooterLine("Overwatch", "NVIDIA H.264 Encoder MFT", 119.4, 3L));
        Check.Equal("NVIDIA H.264 · buffer 0s · 0 dropped", MainWindow.FooterLine(null, "NVIDIA H.264", 0, 0L));
        Check.Equal("Recording paused", MainWindow.IdleFooterLine(RecordingState.Paused, null, "x", null, null));
        // An error with a message shows the message alone; with no message it reads "Error".
        Check.Equal("boom", MainWindow.IdleFooterLine(RecordingState.Error, "boom", "x", null, null));
        Check.Equal("Error", MainWindow.IdleFooterLine(RecordingState.Error, null, "x", null, null));
        Check.Equal("Detected: Overwatch (fullscreen window)", MainWindow.ModeStatusText(true, "Overwatch", "fullscreen"));
        Check.Equal("Detected: Overwatch", MainWindow.ModeStatusText(true, "Overwatch", null));
        Check.Equal("Recording whenever Clink runs.", MainWindow.ModeStatusText(false, null, null));
        Check.Equal("Recording whenever Clink runs · game: Overwatch", MainWindow.ModeStatusText(false, "Overwatch", "library"));
        Check.Equal("AW2726DM  ·  2560×1440  ·  primary", MainWindow.MonitorLabelText(primary));
        Check.Equal("DISPLAY1  ·  2560×1440", MainWindow.MonitorLabelText(secondary));
        Check.Equal("No monitor", MainWindow.MonitorLabelText(null));
        Check.Equal("Update to v1.2.3", MainWindow.UpdateButtonText("1.2.3", true));
        Check.Equal("Update", MainWindow.UpdateButtonText("", false));
        Check.Equal("disk full", MainWindow.UpdateProblemLine("disk full", "other", true, false, false));
        Check.Equal("Last check failed: offline", MainWindow.UpdateProblemLine(null, "offline", true, false, false));
        Check.Equal("Update problem: bad signature", MainWindow.UpdateProblemLine(null, "bad signature", false, false, false));
        Check.Null(MainWindow.UpdateProblemLine(null, null, false, false, false));
        // Lines 412 to 414 use the same dev-mode reason under different flag sets, and only the
        // set at 412 hides it. They also show that an update problem comes first and otherwise the
        // failure is prefixed by the check flag.
        Check.Null(MainWindow.UpdateProblemLine(null, "Updates are off in dev mode".ToUpperInvariant(), true, true, true));
        Check.NotNull(MainWindow.UpdateProblemLine(null, "Updates are off in dev mode", true, true, false));
        Check.Equal("Last check failed: Updates are off in dev mode", MainWindow.UpdateProblemLine(null, "Updates are off in dev mode", true, false, false));
        None(L.Missing.ToList(), "keys asked for and not in the English catalog (English)");
        using var scope = L.Scope("qps-ploc");
        // The English lookups above are cleared, so the pseudo pass reports its own misses
        // separately.
        L.ClearMissing();
        Marked(MainWindow.FooterLine("Overwatch", "NVIDIA H.264 Encoder MFT", 119.4, 3L), "footer with a game");
        Marked(MainWindow.FooterLine(null, "NVIDIA H.264", 5, 0L), "footer without a game");
        foreach (var state in Enum.GetValues<RecordingState>())
            if (state is RecordingState.Paused or RecordingState.Idle or RecordingState.WaitingForGame)
                Marked(MainWindow.IdleFooterLine(state, null, "x", null, null), "idle footer " + state);
        Marked(MainWindow.IdleFooterLine(RecordingState.Error, null, "x", null, null), "idle footer error");
        // Every detection source, including none, is crossed with and without a game, in both
        // modes.
        foreach (var source in new string?[] { "fullscreen", "library", "custom", null })
        {
            foreach (var game in new string?[] { "Overwatch", null })
            {
                Marked(MainWindow.ModeStatusText(true, game, source), "mode game-only " + game + "/" + source);
                Marked(MainWindow.ModeStatusText(false, game, source), "mode always " + game + "/" + source);
            }
        }
        Marked(MainWindow.MonitorLabelText(primary), "monitor primary");
        Marked(MainWindow.MonitorLabelText(secondary), "monitor secondary");
        Marked(MainWindow.MonitorLabelText(null), "no monitor");
        Marked(MainWindow.UpdateButtonText("1.2.3", true), "update to version");
        Marked(MainWindow.UpdateButtonText("", false), "update");
        Marked(MainWindow.UpdateProblemLine(null, "offline", true, false, false), "check failed");
        Marked(MainWindow.UpdateProblemLine(null, "bad signature", false, false, false), "update problem");
        None(L.Missing.ToList(), "keys asked for and not in the English catalog (pseudo)");
    }

    /// <summary>The hotkey capture's duplicate and bare-key hints read as before in English and come from the catalog.</summary>
    [UnitTest]
    public static void The_hotkey_capture_hints_come_from_the_catalog_and_read_as_before_in_English()
    {
        L.ClearMissing();
        var keys = new HotkeyBinding { Vk = 121, Ctrl = true };
        Check.Equal("Ctrl+F10 is already used by another hotkey. Press other keys, or Esc.",
            HotkeyListEditor.DuplicateKeysHint(keys).Replace("\u2066", "").Replace("\u2069", "").Replace("\u2068", ""));
        Check.Equal("Letters, digits and editing keys need Ctrl or Alt; F-keys, PrintScreen, ScrollLock and Pause work alone.",
            HotkeyListEditor.BareKeyHint());
        using var scope = L.Scope("qps-ploc");
        Marked(HotkeyListEditor.DuplicateKeysHint(keys), "duplicate keys hint");
        Marked(HotkeyListEditor.BareKeyHint(), "bare key hint");
        None(L.Missing.ToList(), "keys asked for and not in the English catalog");
    }

    /// <summary>The lines for a codec the GPU does not support are whole catalog sentences, not fragments.</summary>
    [UnitTest]
    public static void The_codec_lines_for_an_unsupported_codec_are_whole_sentences()
    {
        var english = L.Catalogs.English.Entries;
        Check.True(english.ContainsKey("{name} — not supported by this GPU"), "combo entry");
        Check.True(english.ContainsKey("{codec} is not supported by this GPU; recording uses {fallback} instead. {codec} – {description}"), "description line");
        // The old fragment keys must be absent. If they were present, a translator could still be
        // given half-sentences.
        Check.False(english.ContainsKey("{name} — {reason}"), "the fragment key is gone");
        Check.False(english.ContainsKey("{codec} is {reason}; recording uses {fallback} instead. {codec} – {description}"), "the fragment key is gone");
    }

    /// <summary>
    /// The size note's warning flag is about the length limit, not the words:
    /// in the pseudo-locale (every catalog line rewritten) a clip that fits,
    /// one that only just fits and one over the limit earn the same flags as
    /// in English.
    /// </summary>
    [UnitTest]
    public static void The_warning_flag_of_a_size_note_does_not_depend_on_its_words()
    {
        var settings = new Settings { SizeTarget = "sydalor200", BitrateMbps = 16, KeyframeSeconds = 1 };
        var english = new[]
        {
            Capabilities.ResolveBitrateChecked(settings, 3, 45).Item3,
            Capabilities.ResolveBitrateChecked(settings, 3, 600).Item3,
            Capabilities.ResolveBitrateChecked(settings, 3, 1800).Item3,
        };
        using var scope = L.Scope("qps-ploc");
        var flags = new[]
        {
            Capabilities.ResolveBitrateChecked(settings, 3, 45).Item3,
            Capabilities.ResolveBitrateChecked(settings, 3, 600).Item3,
            Capabilities.ResolveBitrateChecked(settings, 3, 1800).Item3,
        };
        Check.Equal(english, flags);
        // 600 s, exactly the free limit, already warns, as does 1800 s. Only 45 s is clear, in
        // both languages.
        Check.Equal(new[] { false, true, true }, english);
    }

    /// <summary>
    /// The code's labels of the settings import - the warning, the differences
    /// and their list, the network-folder notice, and the redirect notice - are
    /// in the catalog's own pseudo rendering, and read as the English
    /// sentences the code carried before.
    /// </summary>
    [UnitTest]
    public static void Import_notices_and_labels_come_from_the_catalog_and_read_as_before_in_English()
    {
        var different = new ForeignSettings("Contoso.Notes_pzs8sxrjxfjjc", @"C:\x",
            new DateTime(2026, 10, 21, 18, 32, 5, DateTimeKind.Utc),
            ["video quality", "replay length", "hotkeys"]);
        Check.Equal("video quality, replay length, hotkeys", SettingsImport.LabelList(different.Differences));
        Check.Equal("Settings imported; the clip list could not be merged: boom", SettingsImport.ClipsNoticeFor("boom"));
        // Folder setting names such as ScreenshotsFolder are worded as readable labels in the
        // sentence.
        Check.Equal("Settings imported; a network folder in the other copy is never taken over silently, so your own stayed: screenshots folder, archive location (set a network folder yourself under Settings if you want one)",
            SettingsImport.NetworkPathsNoticeFor(["ScreenshotsFolder", "ArchivePath"]));
        Check.Equal("Clink was started from inside Notes: Windows keeps a private copy of its settings for that app, so changes made now are not seen by Clink started from Explorer or the Start menu",
            AppDataRedirect.NoticeFor("Notes"));
        using var scope = L.Scope("qps-ploc");
        Marked(MainWindow.ImportBannerText(different), "import banner");
        // The banner is also checked with an empty difference list, which has its own wording.
        Marked(MainWindow.ImportBannerText(different with { Differences = [] }), "import banner without changes");
        Marked(SettingsImport.ClipsNoticeFor("boom"), "clips notice");
        Marked(SettingsImport.NetworkPathsNoticeFor(["ClipsFolder"]), "network folders notice");
        Marked(AppDataRedirect.NoticeFor("Notes"), "redirect notice");
        // Every difference label is a real catalog line and reads from there
        var labels = (typeof(SettingsImport).GetField("s_labels", Any)!.GetValue(null) as IEnumerable<(string, string[])>)!.Select(l => l.Item1)
            .Concat(["other settings", "screenshots folder", "archive location", "clips folder"]).Distinct().ToList();
        // A failed or empty read would make the loop below check nothing, so at least 20 labels
        // are required.
        Check.True(labels.Count >= 20, $"read the labels: {labels.Count}");
        foreach (var label in labels) Marked(SettingsImport.LabelText(label), "label " + label);
        // The pseudo scope is still open here. The clear restarts the Missing list, so only the
        // label lookups below are counted.
        L.ClearMissing();
        foreach (var label in labels) SettingsImport.LabelText(label);
        // LabelList is called so the separator lookup it makes is counted too.
        SettingsImport.LabelList(labels);
        None(L.Missing.ToList(), "labels without a catalog entry");
    }

    /// <summary>
    /// A clip list that cannot be merged gives its reason to the user in the
    /// language they have picked, and keeps the log line English - whichever
    /// locale merges it.
    /// </summary>
    [UnitTest]
    public static void A_clip_list_that_cannot_be_merged_gives_a_reason_in_the_user_language_and_an_English_log_line()
    {
        using var folder = new TempDir();
        // Text that is not JSON makes the merge fail, so the failure reason is produced.
        File.WriteAllText(folder.File("clips.json"), "{ this is not json");
        L.ClearMissing();
        var logged = new List<string>();
        // Appends are made under the lock, and line 562 reads under the same lock.
        void Capture(string line) { lock (logged) logged.Add(line); }
        Log.Line += Capture;
        string? en;
        string? pseudo;
        try
        {
            // The English pass, then the pass under the pseudo-locale: each
            // returns the reason the user reads
            en = SettingsImport.TryMergeClips(folder.Path);
            // This scope ends at the close of the try, before the handler is removed in finally.
            using var scope = L.Scope("qps-ploc");
            pseudo = SettingsImport.TryMergeClips(folder.Path);
        }
        finally { Log.Line -= Capture; }
        Check.NotNull(en);
        Check.True(en.StartsWith("the other copy's clip list cannot be read (", StringComparison.Ordinal), en);
        Marked(pseudo, "the reason under the pseudo-locale");
        // The log holds two English lines - one for each pass - and neither
        // is rewritten by the locale
        string[] lines;
        // Only the merge-failure lines are kept, so unrelated log output does not change the
        // count.
        lock (logged) lines = logged.Where(l => l.Contains("the clip list was not merged", StringComparison.Ordinal)).ToArray();
        // Two lines are expected, one for each pass, so a pass that logged nothing would fail
        // here.
        Check.Equal(2, lines.Length);
        Check.False(lines.Any(l => PseudoLocale.IsPseudo(l)), "the log stays English: " + string.Join(" | ", lines));
        None(L.Missing.ToList(), "keys asked for and not in the English catalog");
    }

    /// <summary>
    /// The pending clip merge keeps the reason in English whatever the user's
    /// language: the marker is the file a later session reads, so the reason
    /// stored there must be the English sentence, not the rendering the user
    /// was shown.
    /// </summary>
    [UnitTest]
    public static void The_pending_clip_merge_keeps_its_reason_in_English_whatever_the_user_language()
    {
        using var folder = new TempDir();
        File.WriteAllText(folder.File("clips.json"), "{ this is not json");
        L.ClearMissing();
        try
        {
            // Any marker left by an earlier run is removed, so the attempt count below starts from
            // zero.
            SettingsImport.ForgetPendingClipMerge();
            var method = typeof(SettingsImport).GetMethod("MergeClipIndex", Any) ?? throw new TestFailure("no MergeClipIndex");
            string? notice;
            // The method returns a tuple. ITuple lets the test read its first item, the notice,
            // without naming the tuple type.
            using (L.Scope("qps-ploc")) notice = ((ITuple)method.Invoke(null, [folder.Path])!)[0] as string;
            // The notice the user reads is their language's words
            Marked(notice, "the notice the user reads");
            // The marker keeps the English sentence and counts one attempt
            var marker = SettingsImport.PendingClipMerge();
            Check.NotNull(marker);
            Check.True(marker.Value.Item2.StartsWith("the other copy's clip list cannot be read (", StringComparison.Ordinal), "stored in English: " + marker.Value.Item2);
            Check.False(PseudoLocale.IsPseudo(marker.Value.Item2), "no pseudo text in the marker file: " + marker.Value.Item2);
            // The first failed merge records one attempt.
            Check.Equal(1, marker.Value.Item3);
            // A retry under the pseudo-locale keeps it English too
            SettingsImport.TakeClipsNotice();
            using (L.Scope("qps-ploc")) SettingsImport.RetryPendingClipMerge();
            marker = SettingsImport.PendingClipMerge();
            // The retry raises the count to two and keeps the same English reason.
            Check.Equal(2, marker.Value.Item3);
            Check.False(PseudoLocale.IsPseudo(marker.Value.Item2), "the retry keeps it English: " + marker.Value.Item2);
            // The raw file is read directly, not only the parsed marker, to check that nothing of
            // the pseudo rendering reached the disk.
            Check.False(File.ReadAllText(SettingsImport.ClipsMarkerPath).Contains("[!!", StringComparison.Ordinal), "on disk");
        }
        finally { SettingsImport.ForgetPendingClipMerge(); SettingsImport.TakeClipsNotice(); }
        None(L.Missing.ToList(), "keys asked for and not in the English catalog");
    }

    /// <summary>
    /// The network-folder note is kept as the NAMES (one English line the next
    /// session takes), and the sentence is worded when it is shown.
    /// </summary>
    [UnitTest]
    public static void The_network_folder_note_is_kept_as_names_and_worded_when_shown()
    {
        var path = SettingsImport.NetworkPathsNoticePath;
        // The notice file's folder may not exist yet, so it is created before anything is written.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        try
        {
            // Names only: a later session words them in its own language
            File.WriteAllText(path, JsonSerializer.Serialize(new[] { "ScreenshotsFolder", "ArchivePath" }));
            string shown;
            using (L.Scope("qps-ploc")) shown = SettingsImport.TakeNetworkPathsNotice();
            Marked(shown, "the note shown under the pseudo-locale");
            // Taking the note deletes its file, so it is shown once.
            Check.False(File.Exists(path), "the note is said once");
            // The same note read under English is the same sentence
            File.WriteAllText(path, JsonSerializer.Serialize(new[] { "ScreenshotsFolder", "ArchivePath" }));
            // The same names read in English must give exactly the sentence NetworkPathsNoticeFor
            // builds.
            Check.Equal(SettingsImport.NetworkPathsNoticeFor(["ScreenshotsFolder", "ArchivePath"]), SettingsImport.TakeNetworkPathsNotice());
            // A note kept in the old form - one already-worded English line,
            // left by an older build - still shows
            File.WriteAllText(path, "Settings imported; the old sentence");
            // A file that is not a JSON list is shown as it stands.
            Check.Equal("Settings imported; the old sentence", SettingsImport.TakeNetworkPathsNotice());
            // A note that is not a usable name list shows nothing
            foreach (var junk in new[] { "[not json", "[\"Scr", "[1]", "[\"a\",null]", "[\"UnknownName\"]", "   \r\n ", "[]", "[null]" })
            {
                File.WriteAllText(path, junk);
                Check.Null(SettingsImport.TakeNetworkPathsNotice(), "nothing shown for: " + junk);
                Check.False(File.Exists(path), "taken: " + junk);
            }
            // An unknown name beside a known one is skipped in the wording, not
            // worded as a blank
            File.WriteAllText(path, "[\"ScreenshotsFolder\",\"UnknownName\"]");
            // The unknown name is dropped, and the sentence names only the known folder.
            Check.Equal(SettingsImport.NetworkPathsNoticeFor(["ScreenshotsFolder"]), SettingsImport.TakeNetworkPathsNotice());
            File.WriteAllText(path, "[\"ScreenshotsFolder\",null]");
            Check.Equal(SettingsImport.NetworkPathsNoticeFor(["ScreenshotsFolder"]), SettingsImport.TakeNetworkPathsNotice());
            // After the take, nothing is left to show.
            Check.Null(SettingsImport.TakeNetworkPathsNotice());
        }
        finally { try { File.Delete(path); } catch { } }
    }

    /// <summary>
    /// The clips-merge notice is worded in the language active when it is
    /// taken, not the one active when it was made (the marker keeps the
    /// English reason), both the first time and after a retry.
    /// </summary>
    [UnitTest]
    public static void The_clip_merge_notice_is_worded_when_taken_not_when_made()
    {
        using var folder = new TempDir();
        File.WriteAllText(folder.File("clips.json"), "{ this is not json");
        L.ClearMissing();
        try
        {
            SettingsImport.ForgetPendingClipMerge();
            var method = typeof(SettingsImport).GetMethod("MergeClipIndex", Any) ?? throw new TestFailure("no MergeClipIndex");
            string? en;
            // The failure is made under English. The notice is then taken under the pseudo-locale
            // and must be worded in it.
            using (L.Scope("en")) method.Invoke(null, [folder.Path]);
            string? notice;
            using (L.Scope("qps-ploc")) notice = SettingsImport.TakeClipsNotice();
            Marked(notice, "the notice taken under the pseudo-locale");
            // A notice is handed out only once; a second take is null.
            Check.Null(SettingsImport.TakeClipsNotice(), "once");
            using (L.Scope("en"))
            {
                // The marker is cleared inside the English scope, so this failure is recorded
                // again from a fresh start.
                SettingsImport.ForgetPendingClipMerge();
                method.Invoke(null, [folder.Path]);
                en = SettingsImport.TakeClipsNotice();
                Check.True(en != null && en.StartsWith("Settings imported; the clip list could not be merged: the other copy's clip list cannot be read (", StringComparison.Ordinal), "English: " + en);
                Check.False(PseudoLocale.IsPseudo(en), "no pseudo text under en");
            }
            SettingsImport.ForgetPendingClipMerge();
            using (L.Scope("en")) method.Invoke(null, [folder.Path]);
            // The first notice is discarded, so the notice taken after the retry is the retry's
            // own.
            SettingsImport.TakeClipsNotice();
            using (L.Scope("en")) SettingsImport.RetryPendingClipMerge();
            string? retry;
            using (L.Scope("qps-ploc")) retry = SettingsImport.TakeClipsNotice();
            Marked(retry, "the retry's notice taken under the pseudo-locale");
        }
        finally { SettingsImport.ForgetPendingClipMerge(); SettingsImport.TakeClipsNotice(); }
        None(L.Missing.ToList(), "keys asked for and not in the English catalog");
    }

    /// <summary>
    /// Read from the source tree: the sliders' toast labels carry no raw
    /// number in the XAML, and <c>Populate</c> fills them right after the
    /// sliders are set. Without the source tree on disk the test passes
    /// without checking.
    /// </summary>
    [UnitTest]
    public static void The_toast_labels_have_no_raw_number_in_the_XAML_and_Populate_sets_them()
    {
        var clink = L10nSourceScan.Root();
        // Without the source tree the test returns early and checks nothing.
        if (clink == null) return;
        var xaml = File.ReadAllText(Path.Combine(clink, "MainWindow.xaml"));
        foreach (var key in new[] { "ToastClipLabel", "ToastSharedLabel", "ToastScreenshotLabel", "ToastRecordingLabel" })
            Check.True(Regex.IsMatch(xaml, "x:Name=\"" + key + "\"[^>]*Text=\"\""),
                $"{key} starts empty");
        var code = File.ReadAllText(Path.Combine(clink, "MainWindow.xaml.cs"));
        // The source text is searched for the line that clamps the screenshot slider.
        var at = code.IndexOf("ToastScreenshotSlider.Value = Math.Clamp", StringComparison.Ordinal);
        // IndexOf returns -1 when the clamp line is absent, so at > 0 guards the second search.
        var update = at > 0 ? code.IndexOf("UpdateToastLabels();", at, StringComparison.Ordinal) : -1;
        // The call must follow within 200 characters of the clamp, which keeps it in the same
        // block.
        Check.True(update > 0 && update - at < 200, "Populate fills the labels right after the sliders");
    }

    /// <summary>
    /// Every catalog key the main window's sources read is in main.json or
    /// core.json, and the English catalog has the labels the code asks for by
    /// key. Without the source tree on disk the test passes without checking.
    /// </summary>
    [UnitTest]
    public static void Every_key_in_the_slice_sources_is_in_main_or_core_json()
    {
        var clink = L10nSourceScan.Root();
        if (clink == null) return;
        var main = L10nSourceScan.AreaKeys(clink, "main");
        var core = L10nSourceScan.AreaKeys(clink, "core");
        var missing = new List<string>();
        // The listed prefixes are the calls whose first string argument is read as a catalog key
        // in these files.
        var hits = L10nSourceScan.CSharp(clink,
                ["MainWindow.xaml.cs", "MainWindow.Language.cs", @"UI\HotkeyListEditor.xaml.cs",
                "UI\\ReplayLengthSlider.cs", "Services\\Capabilities.cs", "Services\\SettingsImport.cs",
                "Services\\SydalorCardModel.cs"],
                ["L.T(", "L.TIn(\"en\",", "L.TIn(locale,", "Tr(locale,", "Skipped(", "SkippedBy(", "Note.Of(", "SayT("])
            .Concat(L10nSourceScan.Xaml(clink, ["MainWindow.xaml", @"UI\HotkeyListEditor.xaml"])).ToList();
        foreach (var hit in hits)
            if (hit.Key != "setting|" && !main.Contains(hit.Key) && !core.Contains(hit.Key))
                missing.Add(hit.File + ": " + hit.Key);
        var english = L.Catalogs.English.Entries;
        // Requiring more than 250 hits shows the scan really parsed the sources, so the
        // empty-missing check means something.
        Check.True(hits.Count > 250, $"found the keys of the slice's sources: {hits.Count}");
        None(missing, "keys missing from main.json / core.json");
        // These keys must exist in the English catalog even though the code asks for them by key.
        foreach (var key in new[] {
            "size-target|None", "Discord free (20 MB)", "Sydalor Plus (2 GB, 60 min)",
            "not supported by this GPU", "theme|Dark", "theme|Light", "accent|Spark Blue",
            "accent|Green", "hotkey-action|Clip", "Pause / resume", "FPS",
            "verb|Update", "verb|Test", "verb|Preview", "tab|Capture",
            "replay-length|ideal", "resolution|Native", "position|Top left", "position|Top",
            "position|Top right", "position|Left", "position|Right", "position|Bottom left",
            "position|Bottom", "position|Bottom right", "track|Mix", "track|Game",
            "track|Mic", "track|Voice chat", "track|Desktop", "Share last clip",
            "Start / stop recording", "Take screenshot", "Edit last screenshot",
            "Save only", "Open editor", "Edit on screen",
            "plays everywhere, incl. Discord inline and every browser; biggest files.",
            "Sydalor free uploads are limited to 10 min: trim a full-length clip before sharing it, or shorten the replay length",
            "Sydalor Plus uploads are limited to 60 min: trim a full-length clip before sharing it, or shorten the replay length",
            "list-separator|, ", "unit|{n} m", "unit|{n} Mbps"})
            Check.True(english.ContainsKey(key), $"the English catalog has \"{key}\"");
    }
}
