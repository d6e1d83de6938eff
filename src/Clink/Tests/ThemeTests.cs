using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Clink.UI;

namespace Clink.Tests;

static class ThemeTests
{
    // The WCAG formula, rather than a guess at where the palette lands: linearise each
    // channel and weight + 0.05. Ratios between 1:1 and 21:1.
    static double Linear(byte channel)
    {
        double v = channel / 255d;
        // 0.03928 is the sRGB cut-over point. Below it the channel is linear, so the divide by
        // 12.92 keeps the curve continuous.
        return v <= 0.03928 ? v / 12.92 : Math.Pow((v + 0.055) / 1.055, 2.4);
    }

    static double Luminance(Color c) => 0.2126 * Linear(c.R) + 0.7152 * Linear(c.G) + 0.0722 * Linear(c.B);

    static double Contrast(Color a, Color b)
    {
        double la = Luminance(a), lb = Luminance(b);
        // Max over min, so the order of the arguments doesn't matter. The +0.05 keeps the ratio
        // finite for pure black: black on white gives (1+0.05)/(0+0.05) = 21.
        return (Math.Max(la, lb) + 0.05) / (Math.Min(la, lb) + 0.05);
    }

    static string Hex(Color c) => $"#{c.R:X2}{c.G:X2}{c.B:X2}";

    // Every pairing is checked, not only the one currently chosen.
    static List<(string Theme, string Accent)> AllCombinations() =>
        ThemeManager.Themes.SelectMany(t => ThemeManager.Accents.Select(a => (t.Id, a.Id))).ToList();

    /// <summary>
    /// Takes 0xRRGGBB. The byte casts keep the low eight bits of each shift, and any high byte is
    /// ignored.
    /// </summary>
    static Color RgbColor(int rgb) => Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);

    [UnitTest]
    public static void IdsAreTheOnesSettingsDocuments()
    {
        Check.Equal(new[] { "dark", "light" }, ThemeManager.Themes.Select(t => t.Id).ToArray());
        Check.Equal(new[] { "spark", "blue", "violet", "pink", "orange", "green" },
            ThemeManager.Accents.Select(a => a.Id).ToArray());
        Check.Equal("dark", ThemeManager.DefaultTheme, "a fresh install is Dark");
        Check.Equal("spark", ThemeManager.DefaultAccent, "a fresh install is Spark Blue");
        Check.True(ThemeManager.Themes.Concat(ThemeManager.Accents).All(c => c.Label.Length > 0 && c.Id == c.Id.ToLowerInvariant()),
            "labels to show, lower-case ids to store");
        Check.Equal("Light", ThemeManager.Themes[1].Label);
        Check.Equal("Violet", ThemeManager.AccentLabel("violet"));
        Check.Equal("Spark Blue", ThemeManager.AccentLabel("no such accent"));
    }

    // The sixteen token names, in both themes and all six accents, as a frozen solid brush.
    [UnitTest]
    public static void EveryThemeAndAccentHasEveryToken()
    {
        Check.Equal(16, ThemeManager.TokenNames.Count);
        foreach (var (theme, accent) in AllCombinations())
        {
            string label = theme + "/" + accent;
            var tokens = ThemeManager.Tokens(theme, accent);
            Check.Equal(ThemeManager.TokenNames.Count, tokens.Count, label + ": token count");

            var resources = ThemeManager.Build(theme, accent);
            // BgColor is the one non-brush entry. It must stay a Color equal to Bg's, and
            // PaletteXamlIsDarkSpark counts on it being the single extra key.
            Check.True(resources["BgColor"] is Color bg && bg == tokens["Bg"], label + ": BgColor is the colour of Bg");

            foreach (string name in ThemeManager.TokenNames)
            {
                Check.True(tokens.ContainsKey(name), label + ": " + name + " in Tokens");
                Check.True(resources[name] is SolidColorBrush, label + ": " + name + " is a brush");
                var brush = (SolidColorBrush)resources[name];
                Check.True(brush.IsFrozen, label + ": " + name + " is frozen");
                Check.Equal(tokens[name], brush.Color, label + ": " + name + " colour");
                // Only the two tints carry opacity: WarnTint at 0.12 and DangerTint at 0.44,
                // matching TintAlpha and HoverAlpha below. Every other token must stay fully
                // opaque, so a contrast ratio computed from its colour alone is the colour
                // actually drawn.
                Check.Near(name == "WarnTint" ? 0.12 : name == "DangerTint" ? 0.44 : 1.0, brush.Opacity,
                    1e-9, label + ": " + name + " opacity");
            }
            // The tints are the same colour as their warning, faded.
            Check.Equal(tokens["Warn"], tokens["WarnTint"], label + ": WarnTint is Warn");
            Check.Equal(tokens["Danger"], tokens["DangerTint"], label + ": DangerTint is Danger");
            Check.Near(0.12, ThemeManager.TintAlpha, 1e-9);
            Check.Near(0.44, ThemeManager.HoverAlpha, 1e-9);
        }
    }

    // Settings.xml is a text file the user edits. Whatever unknown id it holds, nothing
    // looks different.
    [UnitTest]
    public static void UnknownIdsFallBackToDarkSpark()
    {
        var darkSpark = ThemeManager.Tokens("dark", "spark");
        // "spark!" checks that a known id with extra characters is rejected, not matched by
        // prefix. "darkest" checks the same for themes.
        foreach (string bad in new string?[] { null, "", "  ", "neon", "darkest", "cyan!", "spark!" })
        {
            Check.Equal("dark", ThemeManager.NormalizeTheme(bad), "theme '" + bad + "'");
            Check.Equal("spark", ThemeManager.NormalizeAccent(bad), "accent '" + bad + "'");
            // Tokens normalises both arguments itself, so callers can pass raw settings text.
            // Null, blank and near-miss ids such as "spark!" must never throw and must paint
            // exactly as Dark/Spark.
            Check.Equal(darkSpark, ThemeManager.Tokens(bad, bad), "both '" + bad + "'");
        }
        // And each of them independently: a known value in one slot, garbage in the other.
        Check.Equal(ThemeManager.Tokens("light", "spark"), ThemeManager.Tokens("light", "neon"));
        Check.Equal(ThemeManager.Tokens("dark", "violet"), ThemeManager.Tokens("neon", "violet"));
        // Normalising trims and ignores case before the lookup, so hand-edited values like " LIGHT
        // " still match.
        Check.Equal("light", ThemeManager.NormalizeTheme(" LIGHT "));
        Check.Equal("blue", ThemeManager.NormalizeAccent("Blue"));
        Check.Equal(ThemeManager.Tokens("light", "pink"), ThemeManager.Tokens("Light", " PINK "));
    }

    // The brand palette, Dark with Spark Blue.
    [UnitTest]
    public static void DarkSparkIsTheBrandPalette()
    {
        var t = ThemeManager.Tokens("dark", "spark");
        Check.Equal(RgbColor(0x1B1D24), t["Bg"], "Deep");
        Check.Equal(RgbColor(0x272932), t["Panel"], "Charcoal");
        Check.Equal(RgbColor(0x363946), t["Border"], "Border");
        Check.Equal(RgbColor(0x6F9CC4), t["Accent"], "Spark Blue");
        Check.Equal(RgbColor(0x8EB1D2), t["Accent2"], "pale Spark Blue");
        Check.Equal(RgbColor(0xE9EBF2), t["Fg"], "Light");
        Check.Equal(RgbColor(0x9EA4B3), t["Muted"], "Muted");
        Check.Equal(RgbColor(0x1B1D24), t["OnAccent"], "dark text on the accent fill");
        Check.Equal(RgbColor(0x3B82F6), ThemeManager.Tokens("dark", "blue")["Accent"], "the Blue accent is unchanged");
        // Spark Blue on Light.
        Check.Equal(RgbColor(0x44739C), ThemeManager.Tokens("light", "spark")["Accent"], "Spark Blue on Light");
        Check.Equal(RgbColor(0x365F85), ThemeManager.Tokens("light", "spark")["Accent2"]);
        Check.Equal(RgbColor(0xF4F5F8), ThemeManager.Tokens("light", "spark")["Bg"]);
        Check.Equal(RgbColor(0x272932), ThemeManager.Tokens("light", "spark")["Fg"]);
    }

    // A Settings.xml that says "cyan" has to keep working after the rename: the old word
    // loads as Spark Blue.
    [UnitTest]
    public static void LegacyCyanIsSparkBlue()
    {
        Check.Equal("spark", ThemeManager.NormalizeAccent("cyan"));
        Check.Equal("spark", ThemeManager.NormalizeAccent(" CYAN "));
        // "cyan" is accepted on load but never listed, so the picker can't store it again.
        Check.False(ThemeManager.Accents.Any(a => a.Id == "cyan"), "cyan is not offered any more");
        Check.Equal("Spark Blue", ThemeManager.AccentLabel("cyan"));
        foreach (var t in ThemeManager.Themes)
            Check.Equal(ThemeManager.Tokens(t.Id, "spark"), ThemeManager.Tokens(t.Id, "cyan"),
                t.Id + ": cyan paints as spark");
        // UpgradeAccent only rewrites the legacy word, in any case. Other ids, unknown ones and
        // null pass through untouched, so it can't be used in place of NormalizeAccent for
        // validation.
        Check.Equal("spark", ThemeManager.UpgradeAccent("Cyan"));
        Check.Equal("violet", ThemeManager.UpgradeAccent("violet"));
        Check.Equal("neon", ThemeManager.UpgradeAccent("neon"));
        Check.Equal(null, ThemeManager.UpgradeAccent(null));
    }

    // The swatches exist to show what each accent looks like, so no two of them may come
    // out the same colour in the same theme: not Accent, and not the tile fill under it.
    [UnitTest]
    public static void EachAccentLooksDifferent()
    {
        foreach (var theme in ThemeManager.Themes)
        {
            // AccentColor is looked up per theme, because one accent id has a different colour in
            // Light than in Dark (compare 0x6F9CC4 and 0x44739C for spark).
            var accents = ThemeManager.Accents.Select(a => ThemeManager.AccentColor(a.Id, theme.Id)).ToList();
            Check.Equal(accents.Count, accents.Distinct().Count(), theme.Id + ": six different accents");
            var fills = ThemeManager.Accents.Select(a => ThemeManager.Tokens(theme.Id, a.Id)["AccentDim"]).ToList();
            // AccentDim fills a swatch tile, so two accents sharing a fill would make their tiles
            // look identical even when the Accent colours differ.
            Check.Equal(fills.Count, fills.Distinct().Count(), theme.Id + ": six different quiet variants");
            foreach (var a in ThemeManager.Accents)
                Check.NotEqual(ThemeManager.Tokens(theme.Id, a.Id)["Accent"],
                    ThemeManager.Tokens(theme.Id, a.Id)["AccentDim"],
                    theme.Id + "/" + a.Id + ": AccentDim differs from Accent");
        }
        // The same swatch is a different colour in the other theme; the picker reads it
        // there, so it must not be hard-coded against Dark.
        Check.NotEqual(ThemeManager.AccentColor("spark", "dark"), ThemeManager.AccentColor("spark", "light"),
            "a swatch shows its colour in the theme it is on");
    }

    // The accent fill with OnAccent drawn over it. Every pairing, because the theme is
    // the thing being chosen.
    [UnitTest]
    public static void TextOnTheAccentFillIsReadable()
    {
        foreach (var (theme, accent) in AllCombinations())
        {
            var t = ThemeManager.Tokens(theme, accent);
            double ratio = Contrast(t["OnAccent"], t["Accent"]);
            Check.True(ratio >= 4.5, $"{theme}/{accent}: OnAccent {Hex(t["OnAccent"])} on Accent {Hex(t["Accent"])} is "
                + $"{ratio.ToString("0.00", CultureInfo.InvariantCulture)}:1, needs 4.5:1");
        }
    }

    // Body text on every surface someone reads it on.
    [UnitTest]
    public static void TextOnThePanelsIsReadable()
    {
        foreach (var (theme, accent) in AllCombinations())
        {
            var t = ThemeManager.Tokens(theme, accent);
            foreach (string surface in new[] { "Bg", "Panel", "Panel2", "Panel3" })
            {
                double r = Contrast(t["Fg"], t[surface]);
                Check.True(r >= 4.5, $"{theme}/{accent}: Fg on {surface} is {r.ToString("0.00", CultureInfo.InvariantCulture)}:1, needs 4.5:1");
            }
            // Muted isn't checked on Panel3. Only Fg is drawn there (see the chip and switch
            // tests).
            foreach (string surface in new[] { "Bg", "Panel", "Panel2" })
            {
                double r = Contrast(t["Muted"], t[surface]);
                Check.True(r >= 4.5, $"{theme}/{accent}: Muted on {surface} is {r.ToString("0.00", CultureInfo.InvariantCulture)}:1, needs 4.5:1");
            }
            // Good, Warn and Danger paint words and status text, on the page and on a card.
            foreach (string status in new[] { "Good", "Warn", "Danger" })
                foreach (string surface in new[] { "Bg", "Panel" })
                {
                    double r = Contrast(t[status], t[surface]);
                    Check.True(r >= 4.5, $"{theme}/{accent}: {status} on {surface} is {r.ToString("0.00", CultureInfo.InvariantCulture)}:1, needs 4.5:1");
                }
            // The accent as ink, on a card.
            foreach (string ink in new[] { "Accent", "Accent2" })
            {
                double r = Contrast(t[ink], t["Panel"]);
                // 3:1 is the large-text and graphics threshold. Accent as ink only has to clear
                // this bar, while Accent2 must also reach 4.5:1 just below because it is used for
                // body-sized text.
                Check.True(r >= 3.0, $"{theme}/{accent}: {ink} on Panel is {r.ToString("0.00", CultureInfo.InvariantCulture)}:1, needs 3:1");
            }
            foreach (string surface in new[] { "Bg", "Panel" })
            {
                double r = Contrast(t["Accent2"], t[surface]);
                Check.True(r >= 4.5, $"{theme}/{accent}: Accent2 on {surface} is {r.ToString("0.00", CultureInfo.InvariantCulture)}:1, needs 4.5:1 (Accent2 is link and status text)");
            }
        }
    }

    // The Library's star filter: a track on Panel, the chosen segment on Panel3. Muted
    // names the segments on the track, Fg names the chosen one.
    [UnitTest]
    public static void TheLibrarySecondarySwitchIsReadableInEveryTheme()
    {
        foreach (var (theme, accent) in AllCombinations())
        {
            var t = ThemeManager.Tokens(theme, accent);
            double off = Contrast(t["Muted"], t["Panel"]);
            double chosen = Contrast(t["Fg"], t["Panel3"]);
            Check.True(off >= 4.5, $"{theme}/{accent}: Muted on the Panel track is {off.ToString("0.00", CultureInfo.InvariantCulture)}:1");
            Check.True(chosen >= 4.5, $"{theme}/{accent}: Fg on the chosen segment is {chosen.ToString("0.00", CultureInfo.InvariantCulture)}:1");
        }
    }

    // A selected row's edge is drawn in Accent2; it needs 3:1 on Panel2 and on Bg.
    [UnitTest]
    public static void TheSelectedRowBorderIsVisibleInEveryTheme()
    {
        foreach (var (theme, accent) in AllCombinations())
        {
            var t = ThemeManager.Tokens(theme, accent);
            foreach (string surface in new[] { "Panel2", "Bg" })
            {
                double r = Contrast(t["Accent2"], t[surface]);
                Check.True(r >= 3.0, $"{theme}/{accent}: selected-row border Accent2 on {surface} is "
                    + $"{r.ToString("0.00", CultureInfo.InvariantCulture)}:1, needs 3:1");
            }
        }
    }

    // The Library's filter chip, off and under the pointer. Its hover trigger sets the
    // Foreground to Fg, which has to clear Panel3 in every theme and with every accent.
    [UnitTest]
    public static void TheFilterChipIsReadableOffHoveredAndOn()
    {
        var template = (ControlTemplate)((Style)RunningApp().Resources["FilterChip"]).Setters
            .OfType<Setter>().Single(s => s.Property == Control.TemplateProperty).Value;
        var trigger = template.Triggers
            .OfType<Trigger>().Single(t => t.Property == UIElement.IsMouseOverProperty);
        // TargetName must be null: a setter aimed at a named part inside the template wouldn't
        // change the chip's own Foreground, which the content inherits.
        var setter = trigger.Setters.OfType<Setter>().SingleOrDefault(s => s.TargetName == null && s.Property == Control.ForegroundProperty);
        Check.NotNull(setter, "the hover trigger sets the chip's Foreground (Muted on Panel3 is not readable in every theme)");
        // It has to be a DynamicResource so the chip follows Apply. A static Fg would keep the
        // colour of the theme that was active when it loaded.
        Check.True(setter!.Value is DynamicResourceExtension d && d.ResourceKey as string == "Fg", "and it is Fg");
        foreach (var (theme, accent) in AllCombinations())
        {
            var t = ThemeManager.Tokens(theme, accent);
            double off = Contrast(t["Muted"], t["Panel"]);
            double hover = Contrast(t["Fg"], t["Panel3"]);
            Check.True(off >= 4.5, $"{theme}/{accent}: chip Muted on Panel is {off.ToString("0.00", CultureInfo.InvariantCulture)}:1");
            Check.True(hover >= 4.5, $"{theme}/{accent}: hovered chip Fg on Panel3 is {hover.ToString("0.00", CultureInfo.InvariantCulture)}:1");
        }
    }

    // Theme.xaml's two halves of the accent split button. The two round their outer
    // corners and square the inner ones, and the divider down the join is drawn by the
    // arrow half.
    [UnitTest]
    public static void The_split_button_styles_have_square_inner_corners_and_a_divider()
    {
        var resources = RunningApp().Resources;

        var mainButton = new Button { Style = (Style)resources["AccentSplitMain"] };
        var arrowButton = new Button { Style = (Style)resources["AccentSplitArrow"] };
        // The template's named parts, such as "B" and "Divider", only exist after ApplyTemplate.
        // Without it FindName returns null.
        mainButton.ApplyTemplate();
        arrowButton.ApplyTemplate();

        var main = (Border)mainButton.Template.FindName("B", mainButton);
        var arrow = (Border)arrowButton.Template.FindName("B", arrowButton);
        Check.Equal(new CornerRadius(6, 0, 0, 6), main.CornerRadius, "Share half: round outside, square inside");
        Check.Equal(new CornerRadius(0, 6, 6, 0), arrow.CornerRadius, "arrow half: round outside, square inside");

        var rule = arrowButton.Template.FindName("Divider", arrowButton) as System.Windows.Shapes.Rectangle;
        Check.NotNull(rule, "the arrow half draws the divider");
        Check.Equal(1d, rule!.Width, "a 1 px divider");

        foreach (string styleName in new[] { "AccentSplitMain", "AccentSplitArrow" })
        {
            var triggers = ((ControlTemplate)((Style)resources[styleName]).Setters
                    .OfType<Setter>().Single(s => s.Property == Control.TemplateProperty).Value)
                .Triggers.OfType<Trigger>().Select(t => t.Property).ToList();
            Check.True(triggers.Contains(UIElement.IsMouseOverProperty)
                && triggers.Contains(System.Windows.Controls.Primitives.ButtonBase.IsPressedProperty)
                && triggers.Contains(UIElement.IsEnabledProperty),
                styleName + " has hover, pressed and disabled looks");
            Check.True(((Style)resources[styleName]).Setters.OfType<Setter>()
                    .Any(s => s.Property == FrameworkElement.FocusVisualStyleProperty),
                styleName + " has its own keyboard focus ring");
        }
    }

    // The divider blends OnAccent into the Accent fill; it has to stay visible against
    // the fill.
    [UnitTest]
    public static void The_split_divider_is_visible_on_every_accent()
    {
        foreach (var (theme, accent) in AllCombinations())
        {
            var t = ThemeManager.Tokens(theme, accent);
            var fill = t["Accent"];
            var blend = t["OnAccent"];
            // A 60/40 mix of the fill and OnAccent, truncated to a byte per channel. For
            // Dark/Spark, red is 0x6F*0.6 + 0x1B*0.4 = 66.6 + 10.8 = 77.4, giving 77. The 1.3:1
            // bar is far below the text thresholds because the divider is a thin rule on the fill,
            // not something to read.
            var divider = Color.FromRgb(
                (byte)(fill.R * 0.6 + blend.R * 0.4),
                (byte)(fill.G * 0.6 + blend.G * 0.4),
                (byte)(fill.B * 0.6 + blend.B * 0.4));
            double ratio = Contrast(divider, fill);
            Check.True(ratio >= 1.3, $"{theme}/{accent}: the divider is {ratio.ToString("0.00", CultureInfo.InvariantCulture)}:1 against the fill, needs 1.3:1");
        }
    }

    // The accent styles have to say the text on the fill is OnAccent. Lay one of each
    // out and read back the brush on the TextBlock it generates.
    [UnitTest]
    public static void The_text_of_every_accent_button_is_OnAccent_not_the_app_wide_Fg()
    {
        var app = RunningApp();
        var onAccent = ((SolidColorBrush)app.Resources["OnAccent"]).Color;
        var fg = ((SolidColorBrush)app.Resources["Fg"]).Color;
        // If the two colours were equal, a button wrongly inheriting Fg would still pass the
        // colour comparison below.
        Check.True(onAccent != fg, "the check needs OnAccent and Fg to differ");

        foreach (string styleName in new[] { "AccentButton", "AccentSplitMain", "AccentSplitArrow" })
        {
            var button = new Button
            {
                Style = (Style)app.Resources[styleName],
                Content = styleName == "AccentSplitArrow" ? "▾" : "Share",
            };
            // The content presenter only creates its TextBlock during layout, so the button is
            // measured and arranged without being placed in a window.
            button.Measure(new Size(400, 100));
            button.Arrange(new Rect(0, 0, button.DesiredSize.Width, button.DesiredSize.Height));
            button.UpdateLayout();

            TextBlock? text = null;
            var found = new Queue<DependencyObject>();
            found.Enqueue(button);
            // Breadth-first search, so the first TextBlock found is the shallowest one, which
            // should be the content's text rather than anything nested deeper.
            while (found.Count > 0 && text is null)
            {
                var item = found.Dequeue();
                if (item is TextBlock tb) { text = tb; break; }
                for (int i = 0; i < VisualTreeHelper.GetChildrenCount(item); i++)
                    found.Enqueue(VisualTreeHelper.GetChild(item, i));
            }
            Check.NotNull(text, styleName + ": the button generates a TextBlock for string content");
            var colour = text!.Foreground as SolidColorBrush;
            Check.NotNull(colour, styleName + ": the text has a solid foreground");
            Check.Equal(onAccent, colour!.Color, styleName + ": the text is OnAccent");
        }
    }

    // Palette.xaml is the committed copy of the Dark/Spark palette that Build produces.
    // It is loaded here as XAML and has to match it token for token.
    [UnitTest]
    public static void PaletteXamlIsDarkSpark()
    {
        var xaml = (ResourceDictionary)Application.LoadComponent(
            new Uri("/Clink;component/ui/palette.xaml", UriKind.Relative));
        var built = ThemeManager.Build("dark", "spark");
        Check.Equal(built["BgColor"], xaml["BgColor"], "BgColor");
        foreach (string name in ThemeManager.TokenNames)
        {
            Check.True(xaml[name] is SolidColorBrush, "Palette.xaml has " + name);
            var committed = (SolidColorBrush)xaml[name];
            var inMemory = (SolidColorBrush)built[name];
            Check.Equal(inMemory.Color, committed.Color, name + " colour");
            Check.Near(inMemory.Opacity, committed.Opacity, 1e-9, name + " opacity");
        }
        // The +1 is BgColor. Any extra key in Palette.xaml, such as a stale token, fails this
        // count even when every expected token matches.
        Check.Equal(ThemeManager.TokenNames.Count + 1, xaml.Count, "Palette.xaml holds the tokens and BgColor, nothing else");
    }

    /// <summary>
    /// Throws rather than returning null: the resource, template and layout checks that call this
    /// can't run without a live WPF application, and a null here would fail later with a less
    /// useful error.
    /// </summary>
    static Application RunningApp() => Application.Current
        ?? throw new TestFailure("needs the running application (run it with Clink.exe --unittest)");

    // The two font stacks: the brand font first, then the Windows 11 face, then Segoe UI.
    [UnitTest]
    public static void FontsAreTheBrandFonts()
    {
        var app = RunningApp();
        Check.Equal("Inter, Segoe UI Variable Text, Segoe UI",
            ((FontFamily)app.Resources["UiFont"]).Source);
        Check.Equal("Sora, Segoe UI Variable Display, Segoe UI",
            ((FontFamily)app.Resources["DisplayFont"]).Source);
    }

    // ThemeManager.Apply run against the application: every key present as a brush, the
    // palette replaced in place not re-added, and ThemeChanged raised once per Apply.
    [UnitTest]
    public static void ApplyPutsThePaletteInPlace()
    {
        var app = RunningApp();
        string was = ThemeManager.Theme, wasAccent = ThemeManager.Accent;
        // Recorded up front so the test can tell Apply swapping the palette dictionary from Apply
        // adding another one each time.
        int merged = app.Resources.MergedDictionaries.Count;
        int raised = 0;
        void Count() => raised++;
        ThemeManager.ThemeChanged += Count;
        try
        {
            ThemeManager.Apply("light", "violet");
            Check.Equal("light", ThemeManager.Theme);
            Check.Equal("violet", ThemeManager.Accent);
            Check.False(ThemeManager.IsDark);
            Check.Equal(1, raised, "ThemeChanged once per Apply");
            Check.Equal(merged, app.Resources.MergedDictionaries.Count, "the palette is replaced, not added to");
            var accent = (SolidColorBrush)app.Resources["Accent"];
            Check.Equal(ThemeManager.Tokens("light", "violet")["Accent"], accent.Color, "Accent in the application's resources");
            Check.Equal(ThemeManager.Tokens("light", "violet")["Bg"],
                ((SolidColorBrush)app.Resources["Bg"]).Color, "Bg in the application's resources");

            // A null accent takes the same fallback as an unknown id.
            ThemeManager.Apply("nonsense", null);
            Check.Equal("dark", ThemeManager.Theme, "an unknown theme is Dark");
            Check.Equal("spark", ThemeManager.Accent, "no accent is Spark Blue");
            Check.True(ThemeManager.IsDark);
            Check.Equal(2, raised);
            Check.Equal(ThemeManager.Tokens("dark", "spark")["Panel"],
                ((SolidColorBrush)app.Resources["Panel"]).Color, "Panel back to Charcoal");
            // Checks that replacing the palette didn't remove the neighbouring merged dictionary
            // that holds the styles.
            Check.NotNull(app.Resources["Card"], "Theme.xaml's styles are still there");
        }
        finally
        {
            ThemeManager.ThemeChanged -= Count;
            // Restores the theme that was active before, so later tests that read the
            // application's resources see it again. Unsubscribing first keeps this Apply out of
            // the count.
            ThemeManager.Apply(was, wasAccent);
        }
    }
}
