/*
 * Checks built WPF UI trees for strings that bypassed localization. Unlocalized first lays the
 * tree out off-screen so that templates and item containers exist. Walk then recurses through
 * logical children, visual children, tooltips and context menus, sharing one seen-set so that
 * overlapping trees are visited once. Each string goes through Check_, which removes bidi marks,
 * strips pseudo frames and asks IsAllowed (numbers, product words, hotkey combos, date tokens of
 * the format culture) and then the caller's predicate before recording "path: text". The
 * [UnitTest] methods build sample trees in pseudo mode with in-memory catalogs and assert exactly
 * which strings are reported.
 */
using System.Collections;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Clink.Services.Localization;
using ColumnDefinition = System.Windows.Controls.ColumnDefinition;
using ContextMenu = System.Windows.Controls.ContextMenu;
using RowDefinition = System.Windows.Controls.RowDefinition;
using ToolTip = System.Windows.Controls.ToolTip;
using Visual = System.Windows.Media.Visual;
using Visual3D = System.Windows.Media.Media3D.Visual3D;

namespace Clink.Tests;

/// <summary>
/// The test side of the localization check: <see cref="Unlocalized"/> walks a built WPF tree and
/// collects every string property that is neither produced by
/// <see cref="L"/> (pseudo-localization frame, catalog value, formatted size
/// or date) nor on the small hard-coded allow-list — brand names like
/// Sydalor+, keyboard hotkey combos (Alt+C), bare numbers, "-", "...".
/// </summary>
internal static class L10nTreeHarness
{
    /// <summary>Strips every (possibly nested) pseudo frame L10n may have added.</summary>
    internal static string StripFrames(string text)
    {
        // Non-breaking spaces become plain spaces so that they split tokens later. Each frame is
        // replaced by one space, so text on either side stays separated. Because _frame only
        // matches an innermost frame, nesting is peeled one level per pass until nothing changes:
        // "[!! [!! 5 kB !!] free !!] (approx)" becomes "[!!   free !!] (approx)", then "
        // (approx)".
        string stripped = text.Replace('\u00A0', ' '), before;
        do { before = stripped; stripped = _frame.Replace(stripped, " "); }
        while (stripped != before); // catalog entries can contain other entries verbatim (unit|{n} MB)
        return stripped;
    }

    /// <summary>
    /// Matched per token, ignoring case. "Sydalor+" survives as a single token because '+' is not
    /// one of IsAllowed's split characters.
    /// </summary>
    private static readonly HashSet<string> s_words = new (StringComparer.OrdinalIgnoreCase)
    {
        // Product / acronym / format words that intentionally stay verbatim.
        "Clink", "Sydalor", "Sydalor+", "Discord", "Windows", "Nitro", "HDR", "H.264", "HEVC", "H264", "MP4", "PNG", "GIF", "FPS"
    };

    /// <summary>Hotkey modifiers.</summary>
    private static readonly HashSet<string> s_modifiers = new (StringComparer.OrdinalIgnoreCase)
        { "Ctrl", "Control", "Alt", "Shift", "Win" };

    /// <summary>
    /// Key names count only inside a combo that also has a modifier. The token rule in IsAllowed
    /// never consults this set, so a bare "Delete" is flagged.
    /// </summary>
    private static readonly HashSet<string> s_keys = new (StringComparer.OrdinalIgnoreCase)
        { "Esc", "Escape", "Tab", "Enter", "Space", "Del", "Delete", "Ins", "Insert", "Home",
          "End", "PgUp", "PgDn", "PageUp", "PageDown", "Up", "Down", "Left", "Right", "PrtSc",
          "PrintScreen", "Pause", "ScrollLock", "NumLock", "Caps", "CapsLock", "Backspace", "Menu" };

    /// <summary>
    /// The tempered token (?:(?!\[!! ).)*? forbids another opening marker inside a match, so only
    /// innermost frames match. Singleline lets a frame span newlines.
    /// </summary>
    private static readonly Regex _frame = new(@"\[!! (?:(?!\[!! ).)*? !!\]", RegexOptions.Compiled | RegexOptions.Singleline);

    /// <summary>Date tokens per culture name, built on first use under the current format culture.</summary>
    private static readonly Dictionary<string, HashSet<string>> s_dateCache = [];

    /// <summary>The current format culture's month/day names and AM/PM designators, cached per culture.</summary>
    private static HashSet<string> DateTokens()
    {
        // The culture is read on every call, so a change to L.FormatCulture selects or builds a
        // different cache entry.
        CultureInfo culture = L.FormatCulture;
        // The lock guards the shared Dictionary, which is not safe for concurrent writes.
        lock (s_dateCache)
        {
            if (!s_dateCache.TryGetValue(culture.Name, out HashSet<string>? cached))
                s_dateCache[culture.Name] = cached = BuildDateTokens(culture);
            return cached;
        }
    }

    /// <summary>
    /// Builds the tokens with the same separator pattern IsAllowed uses, so a multi-word month or
    /// day name yields exactly the tokens IsAllowed will look up. Unlike s_words, the comparison is
    /// ordinal and case-sensitive.
    /// </summary>
    private static HashSet<string> BuildDateTokens(CultureInfo culture)
    {
        DateTimeFormatInfo dtf = culture.DateTimeFormat;
        var names = new List<string>();
        foreach (string[] set in new[]
        {
            dtf.MonthNames, dtf.AbbreviatedMonthNames, dtf.MonthGenitiveNames,
            dtf.AbbreviatedMonthGenitiveNames, dtf.DayNames, dtf.AbbreviatedDayNames,
            dtf.ShortestDayNames
        })
            names.AddRange(set);
        // The designators and any empty name entries are dropped by the Length > 0 filter below
        // when empty.
        names.Add(dtf.AMDesignator);
        names.Add(dtf.PMDesignator);
        return names.SelectMany(s => Regex.Split(s, @"[\s/,\-]+")).Where(s => s.Length > 0)
            .ToHashSet(StringComparer.Ordinal);
    }

    /// <summary>Returns the strings in <paramref name="root"/>'s tree that slipped past <see cref="L"/>.</summary>
    public static IReadOnlyList<string> Unlocalized(DependencyObject root,
        Func<string, bool>? allow = null)
    {
        // The seen-set is shared by every recursive Walk call; a node reachable both logically and
        // visually is therefore checked once.
        List<string> found = [];
        var seen = new HashSet<DependencyObject>();
        // Layout must come first: template parts and generated item containers are only created by
        // measure and arrange, and Walk would miss them otherwise.
        Layout(root); // real geometry, off-screen
        Walk(root, "", found, seen, allow);
        return found;
    }

    /// <summary>Set by <see cref="Layout"/> whenever measure+arrange throws.</summary>
    public static string? LastLayoutError { get; private set; }

    /// <summary>
    /// Measures and arranges the tree off-screen, recording why if that throws; a window's
    /// content then gets one retry on its own.
    /// </summary>
    private static void Layout(DependencyObject root)
    {
        // Only a UIElement can be measured; any other root is walked without layout.
        if (root is not UIElement element)
            return;
        try
        {
            // A fixed 1200x900 box gives layout real, non-infinite bounds to work with.
            var available = new Size(1200, 900);
            element.Measure(available);
            element.Arrange(new Rect(new Point(), available));
            element.UpdateLayout();
        }
        catch (Exception ex)
        {
            // On failure the exception type and message are kept for tests to print. A Window root
            // then gets one more try through its content alone, in the same box.
            LastLayoutError = $"{ex.GetType().Name}: {ex.Message}";
            // Retry once with the window's content alone.
            if (root is Window window && window.Content is UIElement content)
            {
                try
                {
                    var available = new Size(1200, 900);
                    content.Measure(available);
                    content.Arrange(new Rect(0, 0, 1200, 900));
                    content.UpdateLayout();
                }
                catch { /* genuinely unrenderable off-screen */ }
            }
        }
    }

    #region Allow-list

    /// <summary>The only strings apps may show unlocalized (besides the pseudo frame and formatted sizes/dates).</summary>
    public static bool IsAllowed(string text)
    {
        // Rules run in order and the first match allows the text. For example, "1:30" has no
        // letter and passes at once.
        string t = text.Trim();
        if (t.Length == 0 || !t.Any(char.IsLetter))
            return true; // empty / numbers / punctuation ("-", "...")
        // A language's own name stays as it is.
        if (Enumerable.Any(L.Known, k => k.NativeName == t))
            return true;
        // Tried only when a '+' is present. "Ctrl + Shift + F9" passes here, while "Sydalor+"
        // fails IsCombo and falls through to the token rule.
        if (t.Contains('+') && IsCombo(t))
            return true;
        // Every token must pass on its own. "45 s" gives ["45", "s"]: "45" has no letter, but
        // lowercase "s" is neither a word, a capital letter nor an F-key, so the text is flagged.
        // "820 kB" fails on "kB" the same way.
        List<string> tokens = Regex.Split(t, @"[\s/,\-]+").Where(s => s.Length > 0).ToList();
        HashSet<string> dates = DateTokens();
        // Count > 0 cannot fail once the text has a letter, because a lettered token always
        // survives the split.
        return tokens.Count > 0 && tokens.All(tok
                   => s_words.Contains(tok) || dates.Contains(tok)
                      || !tok.Any(char.IsLetter)
                      || tok.Length == 1 && char.IsUpper(tok[0]) // single capital letters stay allowed
                      || Regex.IsMatch(tok, @"^F\d{1,2}$"));
    }

    /// <summary>
    /// Splits on '+' with any surrounding spaces, so "Ctrl + Menu" gives ["Ctrl", "Menu"]. A
    /// trailing '+' as in "Ctrl+" leaves an empty part and is rejected.
    /// </summary>
    private static bool IsCombo(string t)
    {
        string[] parts = Regex.Split(t, @"\s*\+\s*");
        if (parts.Length < 2 || parts.Any(p => p.Length == 0))
            return false;
        // At least one part must be a modifier, and every part must be a modifier or a key.
        // "Delete+Home" has no modifier, and "Alt+Save" has a part that is no key, so both fail.
        return parts.Any(p => s_modifiers.Contains(p))
               ? parts.All(p => s_modifiers.Contains(p) || IsKey(p))
               : false; // bare key names ("Delete", "Pause") are words, not hotkeys
    }

    /// <summary>
    /// Any single character counts as a key. F1 to F99 and numpad keys such as "Num5" match the
    /// pattern, ignoring case.
    /// </summary>
    private static bool IsKey(string p)
        => s_keys.Contains(p) || p.Length == 1
           || Regex.IsMatch(p, @"^(F\d{1,2}|Num[0-9*+./\-])$", RegexOptions.IgnoreCase);

    #endregion

    #region Walker

    /// <summary>
    /// The report keeps the frame-bearing text but judges the stripped one. The caller's predicate
    /// sees both forms, so it may match either the literal or the stripped string.
    /// </summary>
    private static void Check_(string where, string text, List<string> found, Func<string, bool>? allow)
    {
        // The parameter is declared non-nullable, but this guard handles a null passed in
        // regardless.
        if (text is null)
            return;
        text = _bidiMarks.Replace(text, ""); // strip bidi marks and isolates
        string stripped = StripFrames(text);
        // The built-in rules run before the caller's predicate, so the predicate is reached only
        // for text those rules reject.
        if (IsAllowed(stripped) || allow is not null && (allow(text) || allow(stripped)))
            return;
        // Entries read "path: text". The tests slice at the first ": " to recover the text.
        found.Add($"{where}: {text}");
    }

    /// <summary>
    /// LRM, RLM, the embedding and override controls, and the isolate controls. They carry no
    /// letters but would break exact comparisons such as the native-name check.
    /// </summary>
    private static readonly Regex _bidiMarks = new(@"[\u200E\u200F\u202A-\u202E\u2066-\u2069]", RegexOptions.Compiled);

    private static void Walk(DependencyObject node, string path, List<string> found,
        HashSet<DependencyObject> seen, Func<string, bool>? allow)
    {
        // Guards against revisiting, since logical and visual children overlap and tooltip trees
        // may be reached twice.
        if (!seen.Add(node))
            return;
        // Builds paths such as "Window/StackPanel/Border#name". Only a FrameworkElement with a
        // non-empty Name gets the "#" suffix.
        string here = path + (path.Length == 0 ? "" : "/") + node.GetType().Name
                       + (node is FrameworkElement { Name.Length: > 0 } named ? "#" + named.Name : "");

        // Materialise the template so templated content is walked too.
        if (node is FrameworkElement applied)
            try { applied.ApplyTemplate(); } catch { /* a template that cannot apply off-screen is walked as is */ }

        // TextBlock and Window are matched separately from the property checks below, which may
        // all apply to one node.
        switch (node)
        {
            // Runs are checked instead of the Text property, so text split across Bold or other
            // spans is caught. A plain Text assignment appears as a Run too, as the first test's
            // "TextBlock.Text: Save clip" expectation relies on.
            case TextBlock tb:
                foreach (Run run in Runs(tb.Inlines))
                    Check_(here + ".Text", run.Text, found, allow);
                break;
            case Window w:
                Check_(here + ".Title", w.Title, found, allow);
                break;
        }

        // Only string content is checked here; element content is reached through the child walks
        // below. A ToolTip control's string content is caught by this rule.
        if (node is ContentControl { Content: string s })
            Check_(here + ".Content", s, found, allow);
        // Covers Expander and other HeaderedContentControl types; MenuItem headers fall under the
        // next rule.
        if (node is HeaderedContentControl { Header: string h })
            Check_(here + ".Header", h, found, allow);
        if (node is HeaderedItemsControl { Header: string hi })
            Check_(here + ".Header", hi, found, allow);
        // A gesture such as "Ctrl+S" passes through the combo rule.
        if (node is MenuItem mi)
            Check_(here + ".InputGestureText", mi.InputGestureText, found, allow);

        // String items are checked directly because a closed ComboBox creates no containers for
        // them. Other item objects are reached only through their generated containers.
        if (node is ItemsControl ic)
            foreach (object item in ic.Items)
                if (item is string s2)
                    Check_(here + ".Item", s2, found, allow);

        // ToolTip and ContextMenu objects are not children of their owner in either tree, so they
        // are walked explicitly under their own path segment.
        if (node is FrameworkElement fe)
        {
            if (fe.ToolTip is string tip)
                Check_(here + ".ToolTip", tip, found, allow);
            else if (fe.ToolTip is DependencyObject tipNode)
                Walk(tipNode, here + "/ToolTip", found, seen, allow);
            if (fe.ContextMenu is { } menu)
                Walk(menu, here + "/ContextMenu", found, seen, allow);
        }
        else if (node is FrameworkContentElement fce)
        {
            // Content elements such as Runs and Spans can carry their own tooltips and menus; they
            // get the same treatment.
            if (fce.ToolTip is string tip)
                Check_(here + ".ToolTip", tip, found, allow);
            else if (fce.ToolTip is DependencyObject { } tipNode)
                Walk(tipNode, here + "/ToolTip", found, seen, allow);
            if (fce.ContextMenu is { } menu)
                Walk(menu, here + "/ContextMenu", found, seen, allow);
        }

        // An unset automation name or help text reads as empty and is allowed as such.
        Check_(here + ".AutomationName", AutomationProperties.GetName(node), found, allow);
        Check_(here + ".AutomationHelp", AutomationProperties.GetHelpText(node), found, allow);

        // Logical children cover content and items set in code. The visual walk that follows
        // reaches template parts; the seen-set removes duplicates.
        foreach (object? child in LogicalTreeHelper.GetChildren(node))
            if (child is DependencyObject dep)
                Walk(dep, here, found, seen, allow);

        // Visual-tree-only parts (template content) are walked too.
        if (node is Visual or Visual3D)
            for (int i = 0, n = VisualTreeHelper.GetChildrenCount(node); i < n; i++)
                Walk(VisualTreeHelper.GetChild(node, i), here, found, seen, allow);
    }

    /// <summary>A TextBlock's Inlines may nest runs (bold spans, links, existing frames).</summary>
    private static IEnumerable<Run> Runs(InlineCollection inlines)
    {
        // Bold, Italic and Hyperlink are Spans and are flattened recursively. Inlines that are
        // neither Run nor Span yield no text.
        foreach (Inline inline in inlines)
        {
            if (inline is Run r)
                yield return r;
            else if (inline is Span span)
                foreach (Run nested in Runs(span.Inlines))
                    yield return nested;
        }
    }

    #endregion

    /// <summary>Activates an in-memory catalog set (so the harness can build pseudo text) for the caller.</summary>
    private static IDisposable SampleCatalog()
        => L.UseCatalogs(CatalogSet.Build([new CatalogSource("en", "sample", """{ "Save clip": "Save clip", "Cancel": "Cancel", "Don't save": "Don't save" }""")]));

    #region Self-tests — the harness must actually catch the bug class

    /// <summary>Pseudo mode plus a hard-coded literal MUST be reported.</summary>
    [UnitTest]
    public static void The_harness_flags_a_hard_coded_literal_and_passes_a_localized_one()
    {
        // The catalogs are installed before the scope opens; both are disposed in reverse order
        // when the method ends.
        using var catalogs = SampleCatalog();
        using var scope = L.Scope("qps-ploc");
        var good = (StackPanel)System.Windows.Markup.XamlReader.Parse("""
            <StackPanel xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation"
                        xmlns:l="http://schemas.lorlavia.com/clink">
              <TextBlock Text="{l:T 'Save clip'}" /><Button Content="{l:T 'Cancel'}" ToolTip="{l:T 'Don\'t save'}" />
              <TextBlock Text="12" /><TextBlock Text="Alt+C" />
            </StackPanel>
            """);
        // "12" has no letter and "Alt+C" is a combo, so the localized tree should yield no
        // findings.
        Check.Equal([], Unlocalized(good).ToArray(), "every string went through L");

        var bad = new StackPanel();
        bad.Children.Add(new TextBlock { Text = "Save clip" }); // the old hard-coded pattern
        // The literal content must be flagged while the localized tooltip on the same Button
        // passes.
        bad.Children.Add(new Button { Content = "Cancel", ToolTip = L.T("Cancel") }); // mixed: literal content, localized tip
        IReadOnlyList<string> left = Unlocalized(bad);
        Check.True(left.Any(s => s.EndsWith("TextBlock.Text: Save clip", StringComparison.Ordinal)),
            $"the literal TextBlock: {string.Join(" | ", left)}");
        Check.True(left.Any(s => s.EndsWith("Button.Content: Cancel", StringComparison.Ordinal)),
            $"the literal Button content: {string.Join(" | ", left)}");
        Check.False(left.Any(s => s.Contains("ToolTip")),
            $"the localized tooltip passes: {string.Join(" | ", left)}");
        // With a predicate accepting both literals, the same tree reports nothing.
        Check.Equal(0, Unlocalized(bad, t => t is "Save clip" or "Cancel").Count,
            "the caller's allow-list is honoured");
    }

    [UnitTest]
    public static void The_harness_checks_titles_headers_inlines_and_automation_text()
    {
        // No catalog or pseudo scope here, so every literal below must be reported.
        var window = new Window { Title = "Hard title" };
        var panel = new StackPanel();
        var tb = new TextBlock();
        tb.Inlines.Add(new Run("First run"));
        tb.Inlines.Add(new Bold(new Run("bold run")));
        panel.Children.Add(tb);
        panel.Children.Add(new Expander { Header = "Hard header" });
        var bare = new Border();
        AutomationProperties.SetName(bare, "Hard name");
        AutomationProperties.SetHelpText(bare, "Hard help");
        panel.Children.Add(bare);
        window.Content = panel;

        // Distinct collapses a string reported from more than one path. Ordinal order puts "bold
        // run" after the capitalised entries.
        string[] strings = Unlocalized(window).Select(s => s[(s.IndexOf(": ", StringComparison.Ordinal) + 2)..]).Distinct().OrderBy(s => s, StringComparer.Ordinal).ToArray();
        Check.Equal(["First run", "Hard header", "Hard help", "Hard name", "Hard title", "bold run"], strings);
    }

    [UnitTest]
    public static void The_allow_rules_pass_numbers_product_names_and_hotkey_combos_only()
    {
        // Each passes through one rule: no letters, a product word, or a modifier-plus-key combo.
        foreach (string text in new[] { "", "  ", "12", "1:30", "...", "Clink", "Sydalor+", "Alt+C", "Ctrl + Shift + F9", "F12", "-",
                     "Ctrl+Delete", "Alt+Shift+Home", "Win+Up", "Ctrl + Menu", "Shift+Tab", "Ctrl+Num5" })
            Check.True(IsAllowed(text), $"\"{text}\"");
        // Plain words, combos lacking a modifier or a key, a dangling '+', raw sizes and
        // durations, and a single lowercase letter must all be flagged.
        foreach (string text in new[] { "Save", "Clip saved", "Alt+Save", "Open Clink", "Delete+Home", "Ctrl+", "45 s", "820 kB",
                     "9.5 MB", "1.2 GB", "5 Mbps", "1 h", "45s", "a" })
            Check.False(IsAllowed(text), $"\"{text}\"");
    }

    [UnitTest]
    public static void Nested_pseudo_frames_are_stripped_and_a_hard_coded_tail_is_still_flagged()
    {
        // "{size} free" receives a formatted size from L.Bytes, so the result holds one framed
        // value inside another.
        using var catalogs = L.UseCatalogs(CatalogSet.Build([new CatalogSource("en", "sample",
            """{ "{size} free": "{size} free", "unit|{n} kB": "{n} kB", "Save clip": "Save clip" }""") ]));
        using var scope = L.Scope("qps-ploc");

        // A value already containing a catalog value is framed twice: [!! [!! X !!] !!]
        string nested = L.T("{size} free", ("size", L.Bytes(5000)));
        // Confirms that L really produced nested frames; otherwise the stripping checks below
        // would prove nothing.
        Check.True(nested.StartsWith("[!! [!! ", StringComparison.Ordinal), $"the text really is nested: {nested}");
        Check.True(IsAllowed(L10nTreeHarness.StripFrames(nested)),
            $"a nested text strips to nothing: {L10nTreeHarness.StripFrames(nested)}");

        // A hard-coded tail after nested frames must still be flagged.
        string mixed = nested + " (approx)";
        // After stripping, "(approx)" remains a lettered token matching no rule.
        Check.False(IsAllowed(L10nTreeHarness.StripFrames(mixed)),
            $"a hard-coded tail after nested frames is flagged: {L10nTreeHarness.StripFrames(mixed)}");
        IReadOnlyList<string> left = L10nTreeHarness.Unlocalized(
            new StackPanel { Children = { new TextBlock { Text = nested }, new TextBlock { Text = mixed } } });
        // Only the mixed TextBlock may be reported.
        Check.Equal(1, left.Count, string.Join(" | ", left));
        Check.Contains(left[0], "(approx)");
    }

    [UnitTest]
    public static void Raw_sizes_are_flagged_but_L_output_and_L_dates_are_not()
    {
        // Size and duration catalog entries let L.Bytes and L.Duration produce catalog-backed
        // text.
        using var catalogs = L.UseCatalogs(CatalogSet.Build([new CatalogSource("en", "sample",
            """{ "unit|{n} kB": "{n} kB", "unit|{n} MB": "{n} MB", "unit|{n} s": "{n} s" }""") ]));
        using var scope = L.Scope("qps-ploc");

        // "820 kB" as literal text is a raw size; L's sizes, durations and dates pass.
        IReadOnlyList<string> left = L10nTreeHarness.Unlocalized(new StackPanel { Children =
        {
            new TextBlock { Text = "820 kB" },
            new TextBlock { Text = L.Bytes(820_000) },
            new TextBlock { Text = L.Duration(45) },
            new TextBlock { Text = L.Date(new DateTime(2026, 3, 5, 13, 30, 0), L.DateKind.LongDate) },
            new TextBlock { Text = L.Date(new DateTime(2026, 3, 5, 13, 30, 0), L.DateKind.ShortDateTime) }
        }});
        // Only the literal "820 kB" may remain; the L-produced size, duration and both date forms
        // must pass.
        Check.Equal(1, left.Count, string.Join(" | ", left));
        Check.Contains(left[0], "820 kB");
        // Shows that L's size output carries the pseudo marking that the literal lacks.
        Check.True(PseudoLocale.IsPseudo(L.Bytes(820_000)));
    }

    /// <summary>
    /// Each name is in s_keys or s_modifiers. Without a '+', IsCombo is never tried, and the token
    /// rule does not consult those sets.
    /// </summary>
    [UnitTest]
    public static void A_bare_key_name_is_not_a_hotkey()
    {
        // A key name by itself is a word, not a hotkey.
        foreach (string key in new[] { "Delete", "Pause", "Home", "End", "Up", "Menu", "Tab", "Enter", "Space", "Insert", "Control", "Escape" })
            Check.False(IsAllowed(key), $"\"{key}\" alone is a word");
    }

    [UnitTest]
    public static void A_hard_coded_fragment_next_to_a_catalog_text_is_flagged()
    {
        // Three texts each join a catalog value to a literal tail.
        using var catalogs = SampleCatalog();
        using var scope = L.Scope("qps-ploc");
        // A literal word joined to a catalog text is flagged; numbers, punctuation and a
        // trailing hotkey combo are not.
        IReadOnlyList<string> left = L10nTreeHarness.Unlocalized(new StackPanel { Children = {
            new TextBlock { Text = L.T("Save clip") + " to folder" },
            new TextBlock { Text = L.T("Save clip") + ": 5 / 10" },
            new TextBlock { Text = L.T("Cancel") + " Alt+C" }
        }});
        // " to folder" leaves "to" and "folder", which fail. ": 5 / 10" has no letters. " Alt+C"
        // trims to a combo, so one finding is expected.
        Check.Equal(1, left.Count, string.Join(" | ", left));
        Check.Contains(left[0], "to folder");
    }

    [UnitTest]
    public static void Context_menus_and_tooltip_trees_are_walked()
    {
        // The host has a context menu and a tooltip subtree, neither a child of the Border in any
        // tree.
        using var catalogs = SampleCatalog();
        using var scope = L.Scope("qps-ploc");
        var host = new Border();
        var menu = new ContextMenu();
        menu.Items.Add(new MenuItem { Header = "Hard menu item" });
        menu.Items.Add(new MenuItem { Header = L.T("Save clip"), InputGestureText = "Ctrl+S" });
        host.ContextMenu = menu;
        host.ToolTip = new StackPanel { Children = { new TextBlock { Text = "Hard tip body" } } }; // DependencyObject tip subtree

        string[] excess = Unlocalized(host)
            .Select(s => s[(s.IndexOf(": ", StringComparison.Ordinal) + 2)..]).Distinct().ToArray();
        // The catalog MenuItem and its "Ctrl+S" gesture pass; only the two literals remain.
        Check.Equal(["Hard menu item", "Hard tip body"], excess.OrderBy(s => s, StringComparer.Ordinal).ToArray());

        // A ToolTip control's string content is checked too.
        var tipHost = new Border();
        // The ToolTip control is walked as a node, and its string Content is checked by the
        // ContentControl rule.
        tipHost.ToolTip = new ToolTip { Content = "Hard tool tip" };
        Check.True(Unlocalized(tipHost).Any(b => b.EndsWith("Hard tool tip", StringComparison.Ordinal)),
            "a ToolTip control with string content");
    }

    [UnitTest]
    public static void Items_and_data_templates_are_materialised_before_walking()
    {
        using var catalogs = SampleCatalog();
        using var scope = L.Scope("qps-ploc");

        // A leak reachable only through Items + DataTemplate binding (no direct Text
        // attribute on any Visual) is still caught, because items are materialised
        // and templates walked.
        var list = (ItemsControl)System.Windows.Markup.XamlReader.Parse("""
            <ItemsControl xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation">
              <ItemsControl.Template><ControlTemplate TargetType="ItemsControl"><ItemsPresenter /></ControlTemplate></ItemsControl.Template>
              <ItemsControl.ItemTemplate><DataTemplate><TextBlock Text="{Binding Name}" /></DataTemplate></ItemsControl.ItemTemplate>
            </ItemsControl>
            """);
        // Rows become TextBlocks only when layout generates containers, so the assertion also
        // prints LastLayoutError to explain a miss.
        list.ItemsSource = new[] { new Row("Hard row") };
        IReadOnlyList<string> left = Unlocalized(list);
        Check.True(left.Any(b => b.EndsWith("TextBlock.Text: Hard row", StringComparison.Ordinal)),
            $"a templated item: {string.Join(" | ", left)} / layout error: {LastLayoutError}");

        // String items of a closed ComboBox are checked directly; the catalog one passes.
        var combo = new ComboBox();
        // The closed ComboBox generates no containers, so these strings are reached only through
        // the ItemsControl.Items check.
        combo.Items.Add("Hard choice");
        combo.Items.Add(L.T("Save clip"));
        var comboLeft = Unlocalized(combo);
        Check.True(comboLeft.Any(x => x.Contains(".Item: Hard choice")), string.Join(" | ", comboLeft));
        // No finding contains the frame marker, so the catalog item was not reported.
        Check.False(comboLeft.Any(x => x.Contains("[!!")),
            $"the catalog item passes: {string.Join(" | ", comboLeft)}");
    }
    #endregion

    /// <summary>
    /// Item data for the ItemsControl test; its Name property is what the DataTemplate binds to.
    /// </summary>
    private sealed record Row(string Name);
}
