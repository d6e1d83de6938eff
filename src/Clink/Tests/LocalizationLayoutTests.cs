using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Clink.Native;
using Clink.Screenshots;
using Clink.Screenshots.Editing;
using Clink.Services;
using Clink.UI;
using Clink.UI.Screenshots;
using Clink.Services.Localization;

namespace Clink.Tests;

/// <summary>
/// Every window stays inside its own right edge, and nothing is clipped under a translated language that is not
/// clipped in English as well: checked under every translated language, under the pseudo-language <c>qps-ploc</c>
/// and under the right-to-left pseudo-language <c>qps-plocm</c>.
/// </summary>
internal static class LocalizationLayoutTests
{
    // ---- fixtures ------------------------------------------------------------------------------------------

    private static AppController NewApp()
    {
        Settings settings = Settings.Load();
        settings.CaptureBorderNoticeDismissed = true;            // no notice toast
        return new AppController(settings, new Updater(settings));
    }

    private static ClipEntry SampleClip(bool shared = false) => new()
    {
        Path = Path.Combine(Path.GetTempPath(), "clink-l10n-nonexistent", "Neon Drift 2026-10-20 21-04-11.mp4"),
        Game = "Neon Drift",
        Duration = 90,
        Size = 190_000_000L,
        Created = DateTime.Now,
        SydalorLink = shared ? "https://sydalor.pics/v/abc" : null,
    };

    private static ScreenshotEntry SampleShot(string? link = null) => new()
    {
        Path = @"C:\Shots\Screenshot 2026-10-20 21-04-11.png",
        Width = 2560, Height = 1440,
        Size = 1_200_000L,
        Created = DateTime.Now,
        SydalorLink = link,
        SydalorPageUrl = link,
    };

    private static ToastWindow Toast(string kind, string title, string subtitle, ClipEntry? entry = null, string? link = null,
        ScreenshotEntry? shot = null, bool canUpload = false)
        => new((Toasts?)null, kind, entry, link, title, subtitle, TimeSpan.FromSeconds(7), false, shot, canUpload);

    // ---- the check ------------------------------------------------------------------------------------------

    /// <summary>
    /// Lays a window out at the given width and returns every element that is clipped by its slot or sticks out
    /// of the window, and every text that neither wraps nor trims and needs more width than it was laid out in.
    /// </summary>
    internal static List<string> Clipped(string name, FrameworkElement root, double width, double height)
    {
        var found = new List<string>();
        // A height of zero means the window sizes itself: it is measured with unbounded height and
        // then arranged at the height it asked for.
        root.Measure(new Size(width, height > 0 ? height : double.PositiveInfinity));
        root.Arrange(new Rect(0, 0, width, height > 0 ? height : root.DesiredSize.Height));
        root.UpdateLayout();

        // Texts that neither wrap nor trim are only collected during the walk. Re-measuring one
        // unconstrained changes its DesiredSize, which the slot check in Walk reads, so that step
        // has to wait until the walk is done.
        var wider = new List<(string Path, TextBlock Block, double Room)>();
        Walk(root, root, name, width, found, new HashSet<DependencyObject>(), wider, false, 0);

        // A text that neither wraps nor trims must fit the width it was laid out in.
        foreach ((string path, TextBlock block, double room) in wider)
        {
            // Measuring with unbounded width gives the text's natural single-line width. The room
            // it had was recorded earlier from ActualWidth, which this Measure does not change.
            block.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            double needs = block.DesiredSize.Width;
            // A text with no recorded room is skipped. The extra 1 DIP absorbs rounding, so a text
            // that needs 101 in 100 passes and one that needs 102 is reported.
            if (room > 0 && needs > room + 1)
                found.Add($"{path} <text wider than its room> | needs {needs:0} of {room:0} = {needs / room:0.00} \"{Cut(block.Text)}\"");
        }
        // Each finding reads "path <kind> | numbers caption". Key cuts at " | ", so the comparison
        // with English ignores the numbers and the caption.
        return found;
    }

    private static void Walk(DependencyObject node, FrameworkElement root, string path, double rootWidth,
                             List<string> found, HashSet<DependencyObject> seen, List<(string Path, TextBlock Block, double Room)> texts,
                             bool clippedAbove, int index)
    {
        // A node that is reached a second time is not walked again, so each element is reported at
        // most once.
        if (!seen.Add(node))
            return;
        if (node is FrameworkElement fe)
        {
            // The walk returns here before the path is extended, so the whole subtree of a hidden
            // or collapsed element is left out.
            if (fe.Visibility != Visibility.Visible)
                return;
            // Applying the template makes the parts a control builds from its template appear in
            // the visual tree, so their clipping can be checked. An element whose template throws
            // is still checked with whatever children it already has.
            try { fe.ApplyTemplate(); } catch { }
            // Path segments look like "/Type[index]#Name", where index is the child's position
            // under its visual parent. The keys in IsKnownTightSpot match this exact format, so
            // changing it means changing those keys.
            path += "/" + node.GetType().Name + $"[{index}]" + (fe.Name.Length > 0 ? $"#{fe.Name}" : "");
            // For a message only: the text of a TextBlock, or of a ContentControl whose content is
            // a string, cut to 50 characters.
            string caption = fe is TextBlock tb0 ? $" \"{Cut(tb0.Text)}\""
                : fe is ContentControl cc && cc.Content is string cs ? $" \"{Cut(cs)}\"" : "";

            // The slot is the rectangle the parent offered. DesiredSize includes the margins, so
            // both widths drop them to compare content with content.
            Rect slot = LayoutInformation.GetLayoutSlot(fe);
            double needs = fe.DesiredSize.Width - fe.Margin.Left - fe.Margin.Right;
            double have = slot.Width - fe.Margin.Left - fe.Margin.Right;
            // A layout clip is only set when an element was arranged smaller than it wanted. The
            // 0.5 DIP tolerance and the have > 0 guard keep rounding and zero-width slots from
            // being reported.
            if (LayoutInformation.GetLayoutClip(fe) is not null && have > 0 && needs > have + 0.5 && Reportable(fe))
                found.Add($"{path} <clipped by its slot> | needs {needs:0} of {have:0} = {needs / have:0.00}{caption}");
            else if (!clippedAbove && fe != root && fe.ActualWidth > 0 && fe.IsDescendantOf(root)
                     && Reportable(fe)
                     && (fe is TextBlock or System.Windows.Controls.Primitives.ButtonBase or TextBox or ComboBox))
            {
                // The laid-out bounding box, in the window's coordinates.
                Rect box = fe.TransformToAncestor(root).TransformBounds(new Rect(fe.RenderSize));
                // The tolerance is 1 DIP on each side. The left test catches a mirrored
                // right-to-left layout that runs past the start edge. In the message, a box
                // spanning 0..520 in a 470-wide window reads 1.11.
                if (box.Right > rootWidth + 1 || box.Left < -1)
                    found.Add($"{path} <sticks out of the window> | spans {box.Left:0}..{box.Right:0} of {rootWidth:0} = {Math.Max(box.Right, rootWidth) / rootWidth:0.00}{caption}");
            }
            // A text that neither wraps nor trims is measured later against the width it was laid out in; texts
            // that carry glyphs from the private use area (icons) are left out.
            if (node is TextBlock tb && tb.TextWrapping == TextWrapping.NoWrap
                && tb.TextTrimming == TextTrimming.None && tb.Text.Length > 0 && tb.ActualWidth > 0
                && !tb.Text.Any(c => c >= 0xE000 && c <= 0xF8FF))
                texts.Add((path, tb, tb.ActualWidth));
            // Below an element that clips to its bounds, nothing can draw outside it, so
            // descendants are no longer checked for sticking out of the window. The slot check
            // still applies to them.
            clippedAbove |= fe.ClipToBounds;
        }
        // Children are visited in visual order. The i passed down becomes the [index] in their
        // path.
        int count = VisualTreeHelper.GetChildrenCount(node);
        for (int i = 0; i < count; i++)
            Walk(VisualTreeHelper.GetChild(node, i), root, path, rootWidth, found, seen, texts, clippedAbove, i);
    }

    /// <summary>
    /// For example, a 60-character text becomes its first 50 characters followed by "…".
    /// </summary>
    private static string Cut(string s) => s.Length > 50 ? s[..50] + "…" : s;

    /// <summary>
    /// A scroll area, a text that trims and a text that wraps are within their contract when their content does
    /// not fit: that is scrolling, trimming and wrapping, not a mis-laid-out window. Everything else, including a
    /// button that has to clip its own caption, is a finding.
    /// </summary>
    private static bool Reportable(FrameworkElement fe)
        => fe is not (ScrollViewer or ScrollContentPresenter or TextBlock { TextTrimming: not TextTrimming.None } or
           TextBlock { TextWrapping: TextWrapping.Wrap });

    /// <summary>
    /// Mirrors a window the way it would open under a right-to-left language, without showing it. Skipped left
    /// to right.
    /// </summary>
    private static void Mirror(Window w)
    {
        // Left to right this does nothing, so the same cases serve both directions.
        if (L.IsRtl)
            RtlWindows.ApplyTo(w);
    }

    private static List<Case> Windows(AppController app, Func<Window, Window> prepare)
    {
        var list = new List<Case>();

        var main = new MainWindow();
        // Populate is private and is reached by name. If it is renamed, GetMethod returns null and
        // Invoke throws.
        typeof(MainWindow).GetMethod("Populate", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(main, null);
        // Shown at 470 DIPs unless the window has a width of its own.
        list.Add(new("MainWindow", prepare(main), 470, 780));

        list.Add(new("ArchiveWindow", prepare(new ArchiveWindow(app)), 500, 0));

        // The confirmation a clip deletion puts up, for one clip with its trims and for several clips.
        list.Add(new("ClipDeleteConfirmWindow", prepare(new ClipDeleteConfirmWindow(
            ClipDeleter.ConfirmBodyWithTrims("Neon Drift", 2, true, false), null, 2)), 400, 0));
        // The bulk confirmation also carries an explicit caption for its primary button.
        list.Add(new("ClipDeleteConfirmWindow (bulk)", prepare(new ClipDeleteConfirmWindow(ClipDeleter.BulkConfirmTitle(3, false), ClipDeleter.BulkConfirmBody(3, 1, 2, 1, false, 0),
            L.T("Delete"))), 400, 0));

        var consent = new SydalorConsentWindow(SydalorConsentWindow.Mode.Consent, true, false);
        list.Add(new("SydalorConsentWindow", prepare(consent), 460, 0));
        list.Add(new("SydalorConsentWindow (cloud)", prepare(new SydalorConsentWindow(SydalorConsentWindow.Mode.ConfirmCloudSharing, true, false)), 460, 0));
        list.Add(new("SydalorWelcomeWindow", prepare(new SydalorWelcomeWindow(new SydalorWelcomeModel(true, (_, _) => { }), "Robin", () => false)), 480, 0));
        list.Add(new("ShareWindow", prepare(new ShareWindow(SampleClip())), 480, 0));
        list.Add(new("ShareFilesWindow", prepare(new ShareFilesWindow(new[] { new ShareFileItem(@"C:\Clips\x.mp4", false, 1000, 1), new ShareFileItem(@"C:\Clips\y.mp4", false, 1000, 1) }, false)), 480, 0));
        list.Add(new("ThirdPartyNoticesWindow", prepare(new ThirdPartyNoticesWindow()), 780, 580));

        // The picker for inserting a screenshot.
        list.Add(new("InsertImagePicker", prepare(new InsertImagePicker(new InsertPickerModel(null, null, null), true)), 640, 480));

        // The Screenshots editor's toolbar, laid out at 1100 DIPs.
        list.Add(new("EditorToolbar", prepare(new Window { Content = new EditorToolbar() }), 1100, 0));
        // The title is translated once under the current scope and shared by every clip toast
        // below.
        string clipSaved = L.T("Clip saved");
        list.Add(new("Toast (clip)", prepare(Toast("clip", clipSaved, Toasts.ClipSubtitle(SampleClip()),
            SampleClip(), canUpload: false)), 330, 0));
        list.Add(new("Toast (clip, linked)", prepare(Toast("clip", clipSaved, Toasts.ClipSubtitle(SampleClip(shared: true)),
            SampleClip(shared: true), canUpload: false)), 330, 0));
        list.Add(new("Toast (shared)", prepare(Toast("shared", L.T("Shared · link copied"), "https://sydalor.pics/v/abc",
            SampleClip(shared: true), link: "https://sydalor.pics/v/abc", canUpload: false)), 330, 0));
        list.Add(new("Toast (screenshot)", prepare(Toast("screenshot", L.T("Screenshot saved"),
            "2560×1440 · copied to clipboard", null, null, SampleShot(), canUpload: true)), 330, 0));
        list.Add(new("Toast (screenshot, linked)", prepare(Toast("screenshot", L.T("Screenshot saved"),
            "2560×1440 · copied to clipboard", null, "https://sydalor.pics/s/abc", SampleShot("https://sydalor.pics/s/abc"), canUpload: true)), 330, 0));
        list.Add(new("Toast (problem)", prepare(Toast("problem", L.T("Clip not saved"),
            L.T("Not recording: waiting for a game. If your game is not detected, add it under Capture → Recording → Custom apps."))), 330, 0));
        // The texts for the Denied border state come from the app itself, so the toast shows
        // exactly what the app would show.
        var (borderTitle, borderBody) = AppController.BorderNoticeTexts(Capture.CaptureBorderState.Denied);
        list.Add(new("Toast (border notice)", prepare(Toast("border", borderTitle, borderBody)), 330, 0));
        list.Add(new("Toast (record)", prepare(Toast("record", L.T("Recording started"),
            L.T("Press {keys} to stop", ("keys", L.Ltr("Ctrl+F9"))))), 330, 0));
        return list;
    }

    /// <summary>
    /// Every finding under a language: every window, every tab of the main window, and the trim window at two
    /// widths. A finding is identified by the window, the element it points at and what it points at, so the
    /// same tight spot found in two places is one finding.
    /// </summary>
    private static List<string> Everything(string language)
    {
        var found = new List<string>();
        using (var rig = new TrimShareSplitTests.Rig(true, true))
        using (L.Scope(language))
        {
            // The callback mirrors each window as it is built and hands it back unchanged.
            foreach (Case c in Windows(rig.App, w => { Mirror(w); return w; }))
            {
                var root = (FrameworkElement)c.Window.Content!;
                // The pattern's "or"s bind inside "is", so this reads: one of these window types
                // and its own Width is set. In that case the window's Width wins. Otherwise the
                // width from the case is used; the EditorToolbar host is not in the list, so it
                // always gets 1100.
                double width = c.Window is MainWindow or ToastWindow or ArchiveWindow or ClipDeleteConfirmWindow or SydalorConsentWindow or SydalorWelcomeWindow
                    or ShareWindow or ShareFilesWindow or InsertImagePicker or ThirdPartyNoticesWindow
                    && !double.IsNaN(c.Window.Width) ? c.Window.Width : c.Width;
                // Every tab of the main window, one after the other.
                if (c.Window is MainWindow main)
                {
                    int tabIndex = 0;
                    foreach (TabItem tab in main.Tabs.Items.OfType<TabItem>())
                    {
                        // Selecting a tab swaps the content that is laid out. Clipped measures
                        // again for each tab, so each tab is checked on its own.
                        main.Tabs.SelectedItem = tab;
                        found.AddRange(Clipped($"{c.Name} [tab {tabIndex++}]", root, width, c.Height));
                    }
                    // Every tab has already been checked, so the main window is not checked once
                    // more under a name without a tab.
                    continue;
                }
                found.AddRange(Clipped(c.Name, root, width, c.Height));
            }

            // The trim window at two widths.
            using var win = new TrimShareSplitTests.Win(rig.Entry);
            Mirror(win.Window);
            // Both widths are laid out at a height of 720. A spot that is tight only at the
            // narrower width is still a finding.
            foreach (double taskbarRun in new[] { 720.0, 940.0 })
                found.AddRange(Clipped($"TrimWindow @{taskbarRun}", (FrameworkElement)win.Window.Content!, taskbarRun, 720));
        }
        // This removes only findings that are identical as whole strings. Findings that share a
        // key but differ in numbers stay apart until the Key comparison.
        return found.Distinct().ToList();
    }

    private static string Key(string finding)
    {
        // No " | " means the whole finding is its key. For example, "X <clipped by its slot> |
        // needs 120 of 100 = 1.20" gives "X <clipped by its slot>".
        int end = finding.IndexOf(" | ", StringComparison.Ordinal);
        return end >= 0 ? finding[..end] : finding;
    }

    private static List<string> OnlyIn(string language)
    {
        // Findings that English has as well are inherent to the layout, so only findings new under
        // the language count.
        HashSet<string> english = Everything("en").Select(Key).ToHashSet();
        return Everything(language).Where(f => !english.Contains(Key(f))).ToList();
    }

    // ---- the tests ------------------------------------------------------------------------------------------

    /// <summary>
    /// Under the pseudo-language qps-ploc, English grown and padded with accents, no window clips anything that
    /// it does not clip in English.
    /// </summary>
    [UnitTest]
    public static void Under_the_pseudo_language_no_window_clips_its_text()
    {
        // The windows need the running application's resources and dispatcher, so without it the
        // test fails outright instead of laying out unstyled windows.
        if (Application.Current is null)
            throw new TestFailure("needs the running application (run it with Clink.exe --unittest)");
        var clipped = OnlyIn("qps-ploc");
        Check.Equal(Array.Empty<string>(), clipped.ToArray(),
            $"clipped under qps-ploc and not in English ({clipped.Count})");
    }

    /// <summary>
    /// Every toast title under a language: the title laid out in the toast's width is as wide as it needs.
    /// Checks first that a translated language really is translated.
    /// </summary>
    private static List<string> ToastTitleFindings(string language)
    {
        var found = new List<string>();
        using (new TrimShareSplitTests.Rig(true, true))
        using (L.Scope(language))
        {
            // If the translation did not load, L.T returns the English text, and every comparison
            // with English would pass with nothing checked.
            if (language != "en")
                Check.True(L.T("Clip saved") != "Clip saved" && L.T("Screenshot saved · uploaded") != "Screenshot saved · uploaded",
                    $"{language} is really translated");
            foreach ((string kind, string title) in new[] { ("clip", L.T("Clip saved")), ("clip", L.T("Clip not saved")),
                                                            ("shared", L.T("Shared · link copied")), ("screenshot", L.T("Screenshot saved")),
                                                            ("screenshot", L.T("Screenshot saved · link copied")), ("screenshot", L.T("Screenshot saved · uploaded")),
                                                            ("record", L.T("Recording started")) })
            {
                // Screenshot toasts carry a screenshot and the upload option. Every other kind
                // carries a clip.
                var toast = Toast(kind, title, "x", kind == "screenshot" ? null : SampleClip(),
                    shot: kind == "screenshot" ? SampleShot() : null, canUpload: kind == "screenshot");
                Mirror(toast);
                var root = (FrameworkElement)toast.Content!;
                root.Measure(new Size(330, double.PositiveInfinity));
                root.Arrange(new Rect(0, 0, 330, root.DesiredSize.Height));
                root.UpdateLayout();
                var ttl = Descendants(root).OfType<TextBlock>().First(t => t.Name == "TitleText");
                // The room is read before the unconstrained Measure. That Measure changes
                // DesiredSize, not ActualWidth.
                double room = ttl.ActualWidth;
                ttl.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                double needs = ttl.DesiredSize.Width;
                if (needs > room + 1)
                    found.Add($"Toast title | needs {needs:0} of {room:0} \"{title}\" ({language})");
            }
        }
        return found;
    }

    /// <summary>
    /// Every translated language, one after the other: no window, no App tab with the restart panel and no toast
    /// title clips anything that it does not clip in English, and in English every toast title fits.
    /// </summary>
    [UnitTest]
    public static void Under_every_translated_language_no_window_and_no_toast_title_clips_its_text()
    {
        if (Application.Current is null)
            throw new TestFailure("needs the running application (run it with Clink.exe --unittest)");
        var englishKeys = Everything("en").Select(Key).ToHashSet();
        var englishApp = AppTabWithRestartPanel("en").Select(Key).ToHashSet();
        var englishTitles = ToastTitleFindings("en").Select(Key).ToHashSet();
        // The English baseline for titles must be empty. Otherwise a translated title that
        // overflowed in the same place as an English one would be excused.
        Check.Equal(0, englishTitles.Count, "English toast titles all fit");
        var clipped = new List<string>();
        foreach (string language in s_translated)
        {
            // Each finding is prefixed with its language, so the one combined failure message
            // tells the languages apart.
            clipped.AddRange(Everything(language).Where(f => !englishKeys.Contains(Key(f))).Select(f => $"{language}: {f}"));
            clipped.AddRange(AppTabWithRestartPanel(language).Where(f => !englishApp.Contains(Key(f))).Select(f => $"{language}: {f}"));
            clipped.AddRange(ToastTitleFindings(language).Where(f => !englishTitles.Contains(Key(f))).Select(f => $"{language}: {f}"));
        }
        Check.Equal(Array.Empty<string>(), clipped.ToArray(),
            $"clipped under a translated language and not in English ({clipped.Count})");
    }

    /// <summary>
    /// Every window mirrored, under the right-to-left pseudo-language qps-plocm: no window clips anything that it
    /// does not clip in English.
    /// </summary>
    [UnitTest]
    public static void Under_the_pseudo_right_to_left_language_no_window_clips_its_text()
    {
        if (Application.Current is null)
            throw new TestFailure("needs the running application (run it with Clink.exe --unittest)");
        var clipped = OnlyIn("qps-plocm");
        Check.Equal(Array.Empty<string>(), clipped.ToArray(),
            $"clipped under qps-plocm and not in English ({clipped.Count})");
    }

    private static List<string> AppTabWithRestartPanel(string language)
    {
        using (new TrimShareSplitTests.Rig(true, true))
        using (L.Scope(language))
        {
            var main = new MainWindow();
            typeof(MainWindow).GetMethod("Populate", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(main, null);
            Mirror(main);
            main.Tabs.SelectedItem = main.AppTab;
            // The restart panel is normally shown only after a language change. It is forced
            // visible here, with its hint filled in, so its text is laid out under each language.
            main.LanguageRestartPanel.Visibility = Visibility.Visible;
            main.LanguageRestartHint.Text = L.T("Restart Clink to use the new language.");
            // The App tab with the language-restart panel showing, at the main window's 470 DIPs.
            double width = double.IsNaN(main.Width) ? 470 : main.Width;
            // If the window ever gets a width of its own other than 470, this fails, instead of
            // quietly checking a different width.
            Check.Equal(470.0, width, "the main window is 470 px wide");
            Check.True(main.LanguageRestartNote.Text.Length > 0, "the replay-buffer sentence is in the panel");
            return Clipped($"MainWindow [App tab, restart panel]", (FrameworkElement)main.Content!, width, 780);
        }
    }

    /// <summary>
    /// The App tab with the restart panel showing clips nothing under either pseudo-language that it does not
    /// clip in English.
    /// </summary>
    [UnitTest]
    public static void Under_the_pseudo_languages_the_App_tab_with_the_restart_panel_showing_clips_nothing_at_470_px()
    {
        if (Application.Current is null)
            throw new TestFailure("needs the running application (run it with Clink.exe --unittest)");
        var english = AppTabWithRestartPanel("en").Select(Key).ToHashSet();
        foreach (string language in new[] { "qps-ploc", "qps-plocm" })
        {
            var clipped = AppTabWithRestartPanel(language).Where(f => !english.Contains(Key(f))).ToList();
            Check.Equal(Array.Empty<string>(), clipped.ToArray(), $"clipped under {language} and not in English ({clipped.Count})");
        }
    }

    /// <summary>
    /// The slider's English label width stays 50 pixels, and a language whose units run longer gets more room.
    /// English draws every tick caption; under the pseudo-languages the captions that are drawn do not overlap.
    /// </summary>
    [UnitTest]
    public static void The_replay_length_slider_keeps_its_English_geometry_and_makes_room_for_a_longer_language()
    {
        if (Application.Current is null)
            throw new TestFailure("needs the running application (run it with Clink.exe --unittest)");
        double english, grown;
        // Each slider is built inside its own scope, so its label width follows that scope's unit
        // texts.
        using (L.Scope("en")) english = new ReplayLengthSlider().LabelWidthPx;
        using (L.Scope("qps-ploc")) grown = new ReplayLengthSlider().LabelWidthPx;
        Check.Equal(50.0, english, "English: the label keeps its 50 pixels");
        Check.True(grown > 50, $"a language with longer units gets more room: {grown}");

        var drawnEnglish = DrawnCaptions("en");
        // With this many captions, any caption dropped in English means the English geometry
        // changed.
        Check.Equal(8, drawnEnglish.Count, "English draws every tick caption (15 s, 30 s, 1 m, 2 m, 5 m, 10 m, 30 m, 1 h)");
        foreach (string language in new[] { "qps-ploc", "qps-plocm" })
        {
            var drawn = DrawnCaptions(language);
            // The first and the last caption must survive however long the units are.
            Check.True(drawn.Count >= 2, $"{language}: at least the first and the last caption stay: {drawn.Count}");
            // The captions are sorted by X, so each one must start at or after the previous one's
            // right end. Touching edges are allowed.
            for (int i = 1; i < drawn.Count; i++)
                Check.True(drawn[i].X >= drawn[i - 1].X + drawn[i - 1].Width,
                    $"{language}: caption {i} starts at {drawn[i].X:0.0}, the one before ends at {drawn[i - 1].X + drawn[i - 1].Width:0.0}");
        }
    }

    /// <summary>
    /// The captions the replay-length slider draws in the main window, ordered left to right: the first tab that
    /// shows the slider is laid out and rendered, so the captions are measured as they are drawn.
    /// </summary>
    private static List<(double X, double Width)> DrawnCaptions(string language)
    {
        using (new TrimShareSplitTests.Rig(true, true))
        using (L.Scope(language))
        {
            var main = new MainWindow();
            typeof(MainWindow).GetMethod("Populate", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(main, null);
            Mirror(main);
            var root = (FrameworkElement)main.Content!;
            // 470 applies unless the window sets its own Width, the same as in
            // AppTabWithRestartPanel.
            double width = double.IsNaN(main.Width) ? 470 : main.Width;                // the steady width
            double height = 780;
            foreach (TabItem tab in main.Tabs.Items.OfType<TabItem>())
            {
                main.Tabs.SelectedItem = tab;
                root.Measure(new Size(width, height));
                root.Arrange(new Rect(0, 0, width, height));
                root.UpdateLayout();
                // The first tab that lays out a slider with nonzero width is used. Tabs without
                // one are skipped.
                var slider = Descendants(root).OfType<ReplayLengthSlider>().FirstOrDefault(s => s.ActualWidth > 0);
                if (slider is null)
                    continue;
                // Drawn like the window, so the captions are measured as they are drawn.
                new RenderTargetBitmap((int)width, (int)height, 96, 96, System.Windows.Media.PixelFormats.Pbgra32).Render(root);
                return slider.DrawnCaptions.OrderBy(c => c.X).ToList();
            }
            throw new TestFailure("no replay-length slider in the main window");
        }
    }

    /// <summary>
    /// In English, the only findings are the known tight spots.
    /// </summary>
    [UnitTest]
    public static void English_findings_are_the_known_tight_spots_only()
    {
        if (Application.Current is null)
            throw new TestFailure("needs the running application (run it with Clink.exe --unittest)");
        var entries = Everything("en");
        // Only keys are compared, so a tight spot may change its numbers without failing this
        // test.
        var unexpected = entries.Select(Key).Distinct().Where(k => !IsKnownTightSpot(k)).ToArray();
        Check.Equal(Array.Empty<string>(), unexpected, "English findings beyond the known tight spots");
    }

    /// <summary>
    /// Each key is tied to an exact element path. Renaming or moving the VersionText, StatusLead or
    /// PosText elements means updating the path here.
    /// </summary>
    internal static bool IsKnownTightSpot(string key)
        // The version text and the status line on the main window's tabs.
        => key.StartsWith("MainWindow [tab ", StringComparison.Ordinal)
               && (key.EndsWith("/StackPanel[1]/InvokableTextBlock[1]#VersionText <text wider than its room>", StringComparison.Ordinal)
                   || key.EndsWith("/Grid[2]#StatusHost/StackPanel[0]#StatusLead/TextBlock[1] <text wider than its room>", StringComparison.Ordinal))
           // The trim window's position readout.
           || (key.StartsWith("TrimWindow @", StringComparison.Ordinal)
               && key.EndsWith("/Grid[4]/TextBlock[2]#PosText <text wider than its room>", StringComparison.Ordinal));

    /// <summary>
    /// A small window that really clips what it does not have room for, and fits a text that can wrap or trim:
    /// if this machinery cannot tell those apart, "no findings" means nothing.
    /// </summary>
    [UnitTest]
    public static void The_layout_check_finds_a_text_that_has_less_room_than_it_needs_and_passes_one_that_wraps_or_trims()
    {
        // Two buttons in a row need more than 120 DIPs.
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(new Button { Content = "A long caption that cannot fit", Name = "Long" });
        row.Children.Add(new Button { Content = "Second" });
        // The probe has no parent window, which exercises Clipped on a bare element tree as well.
        var clipped = Clipped("probe", new Border { Child = row }, 120, 0);
        Check.True(clipped.Count > 0, "a row of buttons wider than its window is found");
        Check.True(clipped.Any(f => f.Contains("StackPanel")) || clipped.Any(f => f.Contains("Button")), string.Join(" | ", clipped));

        // Text that can wrap, or that is meant to trim, is not a finding.
        var fits = new StackPanel
        {
            Children =
            {
                new TextBlock { Text = "A long caption that cannot fit in this width", TextWrapping = TextWrapping.Wrap },
                new TextBlock { Text = "A long caption that cannot fit in this width", TextTrimming = TextTrimming.CharacterEllipsis },
            },
        };
        // Both texts are wider than 120 DIPs, yet neither may be reported, because Reportable
        // excludes texts that wrap or trim.
        Check.Equal(Array.Empty<string>(), Clipped("probe", new Border { Child = fits }, 120, 0).ToArray(),
            "wrapping and trimming text is fine");
    }

    /// <summary>
    /// Lays a toast out at its 330 DIPs and returns the visible buttons of its action row: each with its caption
    /// or name, its left edge and width, its top and its height.
    /// </summary>
    private static List<(string Name, double Top, double Height)> RowButtons(ToastWindow toast)
    {
        var root = (FrameworkElement)toast.Content!;
        // Layout is cached. After a caption or visibility change, every element is invalidated so
        // that the next pass measures the new content.
        foreach (var v in Descendants(root).OfType<UIElement>())
            v.InvalidateMeasure();
        root.Measure(new Size(330, double.PositiveInfinity));
        root.Arrange(new Rect(0, 0, 330, root.DesiredSize.Height));
        root.UpdateLayout();

        // The one visible button row, and the buttons in it that are not hidden.
        var row = Descendants(root).OfType<WrapPanel>().Single(p => p.Visibility == Visibility.Visible && p.Name.EndsWith("Buttons", StringComparison.Ordinal));
        return Descendants(row).OfType<Button>().Where(b =>
        {
            // A button whose own Visibility is Visible can still sit inside a hidden container
            // between it and the row. Such a button is not counted.
            for (DependencyObject? p = b; p is not null && p != row; p = VisualTreeHelper.GetParent(p))
                if (p is UIElement { Visibility: not Visibility.Visible })
                    return false;
            return true;
        }).Select(b =>
        {
            var at = b.TranslatePoint(new Point(0, 0), root);
            // Top and height are rounded to 0.1, so sub-pixel differences do not split one row
            // into two. The name carries its left edge and width for the failure message.
            return ((b.Content as string ?? b.Name) + " @" + Math.Round(at.X) + "+" + Math.Round(b.ActualWidth),
                Math.Round(at.Y, 1), Math.Round(b.ActualHeight, 1));
        }).ToList();
    }

    private static string Rows(List<(string Name, double Top, double Height)> buttons)
        => string.Join(", ", buttons.Select(b => $"{b.Name} top {b.Top} h {b.Height}"));

    private static ToastWindow Split(ToastWindow toast)
    {
        // The caption is fixed to "Share" before switching to the split layout, so the forced
        // split is checked with a known caption.
        toast.ShareButton.Content = "Share";
        toast.ApplySplitLayout();
        return toast;
    }

    /// <summary>
    /// In English every kind of toast keeps its buttons in one row of equally high buttons inside the toast,
    /// also with the split layout forced on a clip toast.
    /// </summary>
    [UnitTest]
    public static void In_English_the_toast_buttons_stay_in_one_row()
    {
        if (Application.Current is null)
            throw new TestFailure("needs the running application (run it with Clink.exe --unittest)");
        using (L.Scope("en"))
            foreach ((bool sydalorLink, bool canUpload) in new[] { (false, false), (true, true) })
            using (new TrimShareSplitTests.Rig(sydalorLink, canUpload))
            {
                // With a link the clip toasts take the split shape. Without one they are plain,
                // which is why only the plain pass adds a forced split.
                string shapes = sydalorLink ? "split" : "plain";
                foreach ((string label, ToastWindow toast) in new List<(string, ToastWindow)>
                {
                    ($"clip, {shapes}", Toast("clip", L.T("Clip saved"), Toasts.ClipSubtitle(SampleClip()), SampleClip())),
                    ($"clip, linked, {shapes}", Toast("clip", L.T("Clip saved"), Toasts.ClipSubtitle(SampleClip(true)), SampleClip(true))),
                    ("shared", Toast("shared", L.T("Shared · link copied"), "https://sydalor.pics/v/abc",
                        SampleClip(true), link: "https://sydalor.pics/v/abc")),
                    ("screenshot, Upload", Toast("screenshot", L.T("Screenshot saved"), "2560×1440", null, null,
                        SampleShot(), true)),
                    ("screenshot, Copy link", Toast("screenshot", L.T("Screenshot saved"), "2560×1440", null, null,
                        SampleShot("https://sydalor.pics/s/abc"), true)),
                }.Concat(sydalorLink ? Array.Empty<(string, ToastWindow)>() : new[] { ("clip, forced split", Split(Toast("clip", L.T("Clip saved"), Toasts.ClipSubtitle(SampleClip()), SampleClip()))) }))
                {
                    var buttons = RowButtons(toast);
                    Check.True(buttons.Count >= 2, $"{label}: the row has its buttons: {Rows(buttons)}");
                    Check.Equal(1, buttons.Select(b => b.Top).Distinct().Count(), $"{label}: one row in English: {Rows(buttons)}");
                    Check.Equal(1, buttons.Select(b => b.Height).Distinct().Count(), $"{label}: the buttons are equally high: {Rows(buttons)}");
                    // 330.5 is the toast's 330 DIPs plus a half-DIP allowance for rounding.
                    Check.True(Descendants((FrameworkElement)toast.Content!).OfType<WrapPanel>()
                            .Where(p => p.Visibility == Visibility.Visible).All(p => p.ActualWidth <= 330.5),
                        $"{label}: the row fits the toast");
                }
            }
    }

    /// <summary>
    /// The archive window's destination path reads left to right in every language and sits on the start side;
    /// the sentence shown when there is no destination stretches and follows the window's direction.
    /// </summary>
    [UnitTest]
    public static void The_archive_destination_path_is_pinned_left_to_right_and_sits_on_the_start_side()
    {
        if (Application.Current is null)
            throw new TestFailure("needs the running application (run it with Clink.exe --unittest)");
        using (var rig = new TrimShareSplitTests.Rig(false, true))
        using (var archive = new TempDir())
        {
            // With a destination set, the text shows a path.
            rig.App.Settings.ArchivePath = archive.Path;
            var window = new ArchiveWindow(rig.App);
            Check.Equal(FlowDirection.LeftToRight, window.DestinationText.FlowDirection,
                "a path reads left to right in any language");
            Check.Equal(HorizontalAlignment.Left, window.DestinationText.HorizontalAlignment,
                "and sits on the start side of the window, so it lines up under right-to-left");

            rig.App.Settings.ArchivePath = null;
            var empty = new ArchiveWindow(rig.App);
            Check.Equal(HorizontalAlignment.Stretch, empty.DestinationText.HorizontalAlignment,
                "the sentence about no location is laid out as the window is");
            // The sentence must not have left-to-right set locally. It may still be left to right
            // when inherited from the window.
            Check.False(empty.DestinationText.FlowDirection == FlowDirection.LeftToRight
                    && DependencyPropertyHelper.GetValueSource(empty.DestinationText, FrameworkElement.FlowDirectionProperty).BaseValueSource == BaseValueSource.Local,
                "the sentence follows the window's direction");
        }
    }

    /// <summary>
    /// The editor's minimum width is the toolbar's own width plus the page padding's: in English it stays 860
    /// DIPs, and a wider toolbar raises the minimum to its width, though never past 90% of a small work area.
    /// </summary>
    [UnitTest]
    public static void The_editor_window_minimum_width_grows_to_the_toolbar_in_long_languages_and_stays_860_in_English()
    {
        if (Application.Current is null)
            throw new TestFailure("needs the running application (run it with Clink.exe --unittest)");
        // These are the editor page's margins. Only the left and right values (14 + 14) add to the
        // toolbar's width.
        var pageMargin = new Thickness(14, 4, 14, 10);
        double english, grown;
        using (L.Scope("en")) english = ScreenshotEditorWindow.ToolbarNeededWidth(new EditorToolbar(), pageMargin);
        using (L.Scope("qps-ploc")) grown = ScreenshotEditorWindow.ToolbarNeededWidth(new EditorToolbar(), pageMargin);
        Check.True(english > 0 && english <= 860,
            $"English fits the XAML minimum, so the minimum stays 860: {english}");
        Check.True(grown > 860, $"a long language needs more than the XAML minimum: {grown}");

        // The same decision the window makes before it is shown, against a 1920×1080 work area and a narrow one.
        double raised = ScreenshotEditorWindow.MinSizeFor(Math.Max(860, grown), 520, 1, 1920, 1080).Item1;
        Check.Equal(grown, raised, "raised to the toolbar's width");
        Check.Equal(860.0,
            ScreenshotEditorWindow.MinSizeFor(Math.Max(860, english), 520, 1, 1920, 1080).Item1,
            "English unchanged");
        // On a work area 1000 DIPs wide, the cap is 90%, so 900, even though the grown toolbar
        // asks for more.
        Check.Equal(900.0,
            ScreenshotEditorWindow.MinSizeFor(Math.Max(860, grown), 520, 1, 1000, 1080).Item1,
            "and never more than 90% of a small work area");
    }

    /// <summary>
    /// In English, the border notice's row and the screenshot toast's row under every upload state stay one row
    /// of equally high buttons inside the toast. While uploading, the second line shows the percent until it
    /// would round to 100%, and from there the plain "Uploading…".
    /// </summary>
    [UnitTest]
    public static void In_English_the_border_notice_row_and_the_screenshot_upload_states_stay_in_one_row()
    {
        if (Application.Current is null)
            throw new TestFailure("needs the running application (run it with Clink.exe --unittest)");
        using (new TrimShareSplitTests.Rig(true, true))
        using (L.Scope("en"))
        {
            var notice = Toast("border", L.T("Clink is not recording"),
                "Windows shows a yellow border around the screen while Clink captures it.");
            var notices = new List<(string, ToastWindow)> { ("border notice", notice) };
            foreach (string state in new[] { L.T("Upload"), L.T("Cancelling…"), L.T("Copied ✓"), L.T("Retry") })
            {
                var toast = Toast("screenshot", L.T("Screenshot saved"), "2560×1440", null, null, SampleShot(), true);
                toast.ShotUploadButton.Content = state;
                toast.ShotUploadButton.Visibility = Visibility.Visible;
                notices.Add(($"screenshot, {state}", toast));
            }

            // An upload under way and its progress line.
            var progress = Toast("screenshot", L.T("Screenshot saved"), "2560×1440", null, null, SampleShot(), true);
            // A cancel handler is set before BeginUpload, as a toast under way has one.
            progress.CancelHandler = () => { };
            progress.BeginUpload();
            progress.SetUploadProgress(0.4);
            // P0 rounds to a whole percent in the format culture, so 0.4 shows as 40% written the
            // way that culture writes it.
            Check.Equal("Uploading… " + 0.4.ToString("P0", L.FormatCulture), progress.Subtitle.Text,
                "under way: with the percent");
            progress.SetUploadProgress(1.0);
            Check.Equal("Uploading…", progress.Subtitle.Text, "at 100% the second line is the plain Uploading…");
            // 0.994 rounds to 99%, which is still below 100%, so the percent shows.
            progress.SetUploadProgress(0.994);
            Check.Equal("Uploading… " + 0.994.ToString("P0", L.FormatCulture), progress.Subtitle.Text,
                "0.994 still reads 99%: with the percent");
            progress.SetUploadProgress(0.997);
            Check.Equal("Uploading…", progress.Subtitle.Text, "0.997 would round to 100%: the plain Uploading… (the widest line never shows)");
            // 0.9951 rounds up to 100%, which must never be shown, so the line falls back to the
            // plain text.
            progress.SetUploadProgress(0.9951);
            Check.Equal("Uploading…", progress.Subtitle.Text, "0.9951 rounds up to 100%");
            notices.Add(("screenshot, uploading at 100%", progress));

            foreach ((string label, ToastWindow toast) in notices)
            {
                var buttons = RowButtons(toast);
                Check.True(buttons.Count >= 2, $"{label}: the row has its buttons: {Rows(buttons)}");
                Check.Equal(1, buttons.Select(b => b.Top).Distinct().Count(), $"{label}: one row in English: {Rows(buttons)}");
                Check.Equal(1, buttons.Select(b => b.Height).Distinct().Count(), $"{label}: the buttons are equally high: {Rows(buttons)}");
                Check.True(Descendants((FrameworkElement)toast.Content!).OfType<WrapPanel>()
                        .Where(p => p.Visibility == Visibility.Visible).All(p => p.ActualWidth <= 330.5),
                    $"{label}: the row fits the toast");
            }
        }
    }

    /// <summary>
    /// The toast's source wires SizeChanged to the re-stack, and ShowSubtitle asks for no relayout of its own.
    /// </summary>
    [UnitTest]
    public static void A_toast_asks_its_owner_to_restack_from_its_SizeChanged_and_from_nowhere_else()
    {
        // This reads the source file itself. The test checks wiring that the running app cannot
        // show.
        string source = File.ReadAllText(Path.Combine(L10nSourceScan.Root() ?? throw new TestFailure($"Clink.csproj was not found above {AppContext.BaseDirectory}"),
            "UI", "ToastWindow.xaml.cs"));
        Check.Contains(source, "SizeChanged += (_, e) => NoteSizeChanged(e.HeightChanged);",
            "the toast's SizeChanged is wired to the re-stack");
        int showSubtitle = source.IndexOf("private void ShowSubtitle(", StringComparison.Ordinal);
        Check.True(showSubtitle > 0, "ShowSubtitle is still there");
        // The body of ShowSubtitle is taken to run up to the next doc comment, which is where the
        // next method starts.
        int nextMethod = source.IndexOf("/// <summary>", showSubtitle, StringComparison.Ordinal);
        int body = showSubtitle;
        Check.False(source[body..nextMethod].Contains("Relayout", StringComparison.Ordinal),
            "ShowSubtitle lays out and lets SizeChanged re-stack: a second request would queue the stack twice");
    }

    /// <summary>
    /// The busy state "Making a smaller copy for Sydalor... 40%" on the Share button: the clip toast's buttons
    /// start as one row and then wrap into two rows of equally high buttons, Share and its arrow on the first,
    /// Trim and Folder on the second, with nothing running past the card.
    /// </summary>
    [UnitTest]
    public static void In_English_the_busy_smaller_copy_state_wraps_the_toast_buttons_cleanly_into_a_second_row()
    {
        if (Application.Current is null)
            throw new TestFailure("needs the running application (run it with Clink.exe --unittest)");
        using (new TrimShareSplitTests.Rig(true, true))
        using (L.Scope("en"))
        {
            var toast = Toast("clip", L.T("Clip saved"), Toasts.ClipSubtitle(SampleClip()), SampleClip());
            // Before the status: one row.
            string before = Rows(RowButtons(toast));
            Check.Equal(1, RowButtons(toast).Select(b => b.Top).Distinct().Count(), $"before the status: one row: {before}");
            toast.ShareButton.Content = "Making a smaller copy for Sydalor... 40%";
            var laid = RowButtons(toast);
            var tops = laid.Select(b => b.Top).Distinct().OrderBy(x => x).ToArray();
            Check.Equal(2, tops.Length, $"two rows: {Rows(laid)}");
            Check.Equal(1, laid.Select(b => b.Height).Distinct().Count(), $"equally high: {Rows(laid)}");
            Check.True(laid.Where(b => !b.Name.StartsWith("Trim", StringComparison.Ordinal) && !b.Name.StartsWith("Folder", StringComparison.Ordinal))
                .All(b => b.Top == tops[0]), $"Share and its arrow stay on the first row: {Rows(laid)}");
            Check.True(laid.Where(b => b.Name.StartsWith("Trim", StringComparison.Ordinal) || b.Name.StartsWith("Folder", StringComparison.Ordinal))
                .All(b => b.Top == tops[1]), $"Trim and Folder share the second row: {Rows(laid)}");
            // Nothing runs past the card.
            Check.True(Descendants((FrameworkElement)toast.Content!).OfType<WrapPanel>()
                .Where(p => p.Visibility == Visibility.Visible).All(p => p.ActualWidth <= 330.5),
                "nothing runs off the card");
        }
    }

    /// <summary>
    /// A toast whose height changes asks its stack for a relayout once; a change of width alone asks nothing, and
    /// a toast without a stack has no one to ask.
    /// </summary>
    [UnitTest]
    public static void A_toast_that_grows_asks_its_owner_to_restack_and_one_that_only_widens_does_not()
    {
        if (Application.Current is null)
            throw new TestFailure("needs the running application (run it with Clink.exe --unittest)");
        var stack = new Toasts(Settings.FromJson("{}"), () => null);
        var toast = new ToastWindow(stack, "clip", SampleClip(), null, "Clip saved", "", TimeSpan.FromSeconds(7), false);
        int before = stack.RelayoutRequests;
        // false means only the width changed.
        toast.NoteSizeChanged(false);
        Check.Equal(before, stack.RelayoutRequests, "a width change alone: nothing");
        toast.NoteSizeChanged(true);
        Check.Equal(before + 1, stack.RelayoutRequests, "a height change: the stack is laid out again");
        // A toast with no stack must accept a height change without throwing.
        new ToastWindow().NoteSizeChanged(true);                 // never shown: nothing, no owner to ask
    }

    private static (double BarWidth, double RowWidth, double Width, List<(string Name, double Left, double Top, double Width)> Buttons) DeleteRow(int trims)
    {
        var window = new ClipDeleteConfirmWindow(
            ClipDeleter.ConfirmBodyWithTrims("Neon Drift", trims, true, false), null, trims);
        var root = (FrameworkElement)window.Content!;
        double w = window.Width;
        root.Measure(new Size(w, double.PositiveInfinity));
        root.Arrange(new Rect(0, 0, w, root.DesiredSize.Height));
        root.UpdateLayout();
        // The button bar is the panel that directly holds CancelButton. Single throws if there is
        // more than one.
        var bar = Descendants(root).OfType<Panel>().Single(p => p.Children.OfType<Button>().Any(b => b.Name == "CancelButton"));
        var buttons = bar.Children.OfType<Button>().Where(b => b.Visibility == Visibility.Visible).ToList();
        // This is the width the visible buttons ask for together, margins included. The test
        // compares it with the window.
        double needed = buttons.Sum(b => b.DesiredSize.Width);
        var laid = buttons.Select(b => { var at = b.TranslatePoint(new Point(0, 0), root); return (b.Name, Math.Round(at.X, 1), Math.Round(at.Y, 1), Math.Round(b.ActualWidth, 1)); }).ToList();
        return (bar.ActualWidth, needed, w, laid);
    }

    /// <summary>
    /// The clip-deletion confirmation in English, with 2 and with 12 trims: its three buttons are one row, fit
    /// the window, keep their reading order and end with the primary action at the right edge.
    /// </summary>
    [UnitTest]
    public static void In_English_the_delete_confirm_trims_row_is_one_row_and_right_aligned()
    {
        if (Application.Current is null)
            throw new TestFailure("needs the running application (run it with Clink.exe --unittest)");
        using (L.Scope("en"))
            foreach (int trims in new[] { 2, 12 })
            {
                var (barWidth, needed, windowWidth, laid) = DeleteRow(trims);
                string detail = $"{trims} trims: window {windowWidth:0}, row {barWidth:0.0}, buttons want {needed:0.0} ("
                    + string.Join("; ", laid.Select(b => $"{b.Name} {b.Left}+{b.Width} top {b.Top}")) + ")";
                // The third button's caption carries the trim count, so it is checked with 2 and
                // with 12 trims.
                Check.Equal(3, laid.Count, $"Cancel, Delete full clip only, Delete clip and N trims: {detail}");
                Check.Equal(1, laid.Select(b => b.Top).Distinct().Count(), $"one row, as before the row could wrap: {detail}");
                // The buttons must fit the window width less 34 DIPs.
                Check.True(needed <= windowWidth - 2 - 32, $"the buttons fit the window's content width: {detail}");
                // The last button must end 17 DIPs from the window's right edge, within 1 DIP.
                Check.Near(windowWidth - 17, laid[^1].Left + laid[^1].Width, 1, $"the primary action stays at the right edge: {detail}");
                Check.Equal(new[] { "CancelButton", "ClipOnlyButton", "WithTrimsButton" }, laid.Select(b => b.Name).ToArray(),
                    $"reading order: {detail}");
            }
    }

    /// <summary>
    /// Depth first, the root first. This is lazy, so a tree that is changed while it is being
    /// walked is read in its current state.
    /// </summary>
    private static IEnumerable<DependencyObject> Descendants(DependencyObject root)
    {
        yield return root;
        for (int i = 0, n = VisualTreeHelper.GetChildrenCount(root); i < n; i++)
            foreach (DependencyObject d in Descendants(VisualTreeHelper.GetChild(root, i)))
                yield return d;
    }

    /// <summary>
    /// Every known language except English. English is the baseline the others are compared with.
    /// </summary>
    private static readonly string[] s_translated = L.Known.Select(k => k.Code).Where(c => c != "en").ToArray();

    private sealed record Case(string Name, Window Window, double Width, double Height);
}
