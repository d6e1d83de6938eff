using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Clink.Services.Localization;

namespace Clink.UI;

/// <summary>A selectable color variant: a theme (dark/light) or an accent.</summary>
internal sealed record ThemeChoice(string Id, string LabelKey)
{
    /// <summary>
    /// The label is looked up on every read, not stored.
    /// </summary>
    public string Label => L.T(LabelKey);
}

/// <summary>
/// Owns the app's color system: two tokenized palettes — a neutral theme
/// (<c>dark</c>/<c>light</c>) and a swappable <b>accent</b> color. Everything
/// the UI draws pulls from the <see cref="TokenNames"/> brushes in its resource
/// dictionary, and <see cref="Apply"/> repaints it all live.
/// </summary>
internal static class ThemeManager
{
    /// <summary>The theme variants. <c>dark</c> first: it is the default.</summary>
    public static IReadOnlyList<ThemeChoice> Themes { get; } =
        [new ThemeChoice("dark", "theme|Dark"), new ThemeChoice("light", "theme|Light")];

    /// <summary>The accent variants, in the order shown. The first is the default.</summary>
    public static IReadOnlyList<ThemeChoice> Accents { get; } =
    [
        new ThemeChoice("spark", "accent|Spark Blue"),
        new ThemeChoice("blue", "accent|Blue"),
        new ThemeChoice("violet", "accent|Violet"),
        new ThemeChoice("pink", "accent|Pink"),
        new ThemeChoice("orange", "accent|Orange"),
        new ThemeChoice("green", "accent|Green"),
    ];

    /// <summary>Accent ids of the previous palette and their successors. Settings may still
    /// hold these.</summary>
    static readonly IReadOnlyDictionary<string, string> LegacyAccents =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["cyan"] = "spark" };

    /// <summary>The successor id of a legacy accent, <paramref name="id"/> unchanged otherwise.</summary>
    public static string? UpgradeAccent(string? id)
        => id is not null && LegacyAccents.TryGetValue(id.Trim(), out string? successor) ? successor : id;

    /// <summary>The resource keys every theme defines — the ones <see cref="Build"/> fills.</summary>
    public static IReadOnlyList<string> TokenNames { get; } =
        ["Bg", "Panel", "Panel2", "Panel3", "Border", "Fg", "Muted", "Accent", "AccentDim",
         "Accent2", "OnAccent", "Good", "Warn", "WarnTint", "Danger", "DangerTint"];

    /// <summary>A color from its 0xRRGGBB value.</summary>
    static Color C(int rgb) => Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);

    // ─────────────────────────────────────────────────────────────────────────
    // Implementation
    // ─────────────────────────────────────────────────────────────────────────

    /// <summary>What a fresh install gets: the first theme and the first accent.</summary>
    public static string DefaultTheme => Themes[0].Id;
    /// <summary>
    /// The literals "dark" and "spark" used for Theme, Accent and the normalize fallbacks must stay
    /// equal to these first entries.
    /// </summary>
    public static string DefaultAccent => Accents[0].Id;

    /// <summary>The current theme — one of <see cref="Themes"/>.</summary>
    public static string Theme { get; private set; } = "dark";

    /// <summary>The current accent — one of <see cref="Accents"/>.</summary>
    public static string Accent { get; private set; } = "spark";

    /// <summary>Fires after brushes swap.</summary>
    public static event Action? ThemeChanged;

    /// <summary>Normalize a stored theme id; unknown values mean the default.</summary>
    public static string NormalizeTheme(string? id) => Match(Themes, id) ?? "dark";

    /// <summary>Normalize a stored accent id; unknown values mean the default.</summary>
    public static string NormalizeAccent(string? id) => Match(Accents, UpgradeAccent(id)) ?? "spark";

    /// <summary>The display label of an accent id ("Spark Blue" by default).</summary>
    public static string AccentLabel(string? id)
        => Accents.First(a => a.Id == NormalizeAccent(id)).Label;

    /// <summary>The accent's primary color under a theme, so UI code can show an accent
    /// as a color before it is applied.</summary>
    public static Color AccentColor(string accent, string? theme = null)
        => Tokens(theme ?? Theme, accent)["Accent"];

    /// <summary>The parsed token colors for a theme/accent pair. Pure: the exact colors
    /// <see cref="Apply"/> uses.</summary>
    public static IReadOnlyDictionary<string, Color> Tokens(string theme, string accent)
    {
        // Normalizing maps unknown ids to dark, so only a recognized "light" picks the light base.
        bool dark = NormalizeTheme(theme) == "dark";
        BaseColors b = dark ? DarkBase : LightBase;
        // Every id in Accents must be a key in both accent tables, or this lookup throws.
        AccentColors a = (dark ? DarkAccents : LightAccents)[NormalizeAccent(accent)];
        // This must hold a key for every entry in TokenNames, because Build indexes each one. The
        // two tints reuse the Warn and Danger colors; Build makes them translucent.
        return new Dictionary<string, Color>
        {
            ["Bg"] = b.Bg, ["Panel"] = b.Panel, ["Panel2"] = b.Panel2, ["Panel3"] = b.Panel3,
            ["Border"] = b.Border, ["Fg"] = b.Fg, ["Muted"] = b.Muted,
            ["Accent"] = a.Accent, ["AccentDim"] = a.AccentDim, ["Accent2"] = b.Accent2,
            ["OnAccent"] = a.OnAccent,
            ["Good"] = b.Good, ["Warn"] = b.Warn, ["WarnTint"] = b.Warn, ["Danger"] = b.Danger, ["DangerTint"] = b.Danger,
        };
    }

    /// <summary>Build the merged resource dictionary for a theme/accent pair.</summary>
    public static ResourceDictionary Build(string theme, string accent)
    {
        IReadOnlyDictionary<string, Color> t = Tokens(theme, accent);
        // BgColor is a plain Color, not a brush, and sits outside TokenNames.
        var dict = new ResourceDictionary { ["BgColor"] = t["Bg"] };
        foreach (string name in TokenNames)
        {
            var brush = new SolidColorBrush(t[name]);
            // Only the brush's opacity changes, so a tint keeps its status hue. WarnTint is drawn
            // at 0.12 and DangerTint at 0.44.
            if (name == "WarnTint") brush.Opacity = TintAlpha;
            if (name == "DangerTint") brush.Opacity = HoverAlpha;
            // A frozen brush can't change afterwards and can be read from any thread.
            brush.Freeze();
            dict[name] = brush;
        }
        return dict;
    }

    /// <summary>The opacities of the tint brushes.</summary>
    public const double TintAlpha = 0.12;
    public const double HoverAlpha = 0.44;


    /// <summary>Switch the current palette; legacy accent ids forward to their successors.
    /// Failures are logged and leave the current theme in place.</summary>
    public static void Apply(string theme, string accent)
    {
        string t = NormalizeTheme(theme);
        string a = NormalizeAccent(accent);

        var app = Application.Current;
        // With no Application, the palette is built but not installed, and the current theme still
        // changes.
        if (app != null && !app.Dispatcher.CheckAccess())
        {
            // An off-thread caller must still leave the theme applied when it returns.
            app.Dispatcher.Invoke(new Action<string, string>(Apply), t, a);
            return;
        }

        try
        {
            ResourceDictionary built = Build(t, a);
            if (app is not null)
            {
                var merged = app.Resources.MergedDictionaries;
                // Slot 0 is assumed to be the palette. Replacing it keeps exactly one palette
                // merged, and anything bound by resource reference, such as the status dot,
                // repaints.
                if (merged.Count > 0) merged[0] = built;   // replace our palette in place
                else merged.Add(built);                    // first apply during startup
            }
        }
        catch (Exception ex)
        {
            // Log, don't throw.
            Log.Error($"theme: could not apply {t}/{a}", ex);
            return;   // keep the current theme; do not claim the new one
        }

        // These are set before the handlers run, so a handler reading Theme or Accent sees the new
        // pair.
        Theme = t;
        Accent = a;
        Log.Info($"theme: {t}, {a} accent");
        // The delegate is copied to a local first, so a handler that subscribes or unsubscribes
        // doesn't change this round.
        if (ThemeChanged is { } handlers)
        {
            foreach (Action handler in handlers.GetInvocationList())
            {
                try { handler(); }
                catch (Exception ex)
                {
                    // Caught per handler on purpose: one failing handler
                    // must not starve the others.
                    Log.Error("theme: a ThemeChanged handler failed", ex);
                }
            }
        }
    }

    /// <summary>
    /// This returns the list's own id, so " DARK " becomes "dark". Null or blank input matches
    /// nothing and returns null.
    /// </summary>
    static string? Match(IReadOnlyList<ThemeChoice> choices, string? id)
    {
        string wanted = id?.Trim() ?? "";
        return choices.FirstOrDefault(c => string.Equals(c.Id, wanted, StringComparison.OrdinalIgnoreCase))?.Id;
    }

    public static bool IsDark => Theme == "dark";

    /// <summary>The neutral and status colors of one theme family.</summary>
    sealed record BaseColors(Color Bg, Color Panel, Color Panel2, Color Panel3, Color Border,
                             Color Fg, Color Muted, Color Accent2, Color Good, Color Warn, Color Danger);

    /// <summary>The light theme's base colors.</summary>
    static readonly BaseColors LightBase = new(
        Bg: C(0xF4F5F8), Panel: C(0xFFFFFF),
        Panel2: C(0xEEF0F4), Panel3: C(0xE2E5EC),
        Border: C(0xD6DBE4), Fg: C(0x272932),
        Muted: C(0x5B6373), Accent2: C(0x365F85),
        Good: C(0x15803D), Warn: C(0xA16207),
        Danger: C(0xC73A3A));

    // ─────────────────────────────────────────────────────────────────────────
    // Token colors.
    // ─────────────────────────────────────────────────────────────────────────



    static readonly BaseColors DarkBase = new(
        Bg: C(0x1B1D24), Panel: C(0x272932),
        Panel2: C(0x30333E), Panel3: C(0x3B3E4B),
        Border: C(0x363946), Fg: C(0xE9EBF2),
        Muted: C(0x9EA4B3), Accent2: C(0x8EB1D2),
        Good: C(0x5EDB8A), Warn: C(0xF2C94C),
        Danger: C(0xF26B6B));

    /// <summary>
    /// These keys are compared case-sensitively, which works only because NormalizeAccent always
    /// returns an id exactly as written in Accents.
    /// </summary>
    static readonly IReadOnlyDictionary<string, AccentColors> LightAccents = new Dictionary<string, AccentColors>
    {
        ["spark"] = new(Accent: C(0x44739C), AccentDim: C(0xC5D7E7), OnAccent: C(0xFFFFFF)),
        ["blue"]  = new(Accent: C(0x2563EB), AccentDim: C(0xC9DAFB), OnAccent: C(0xFFFFFF)),
        ["violet"]= new(Accent: C(0x7C3AED), AccentDim: C(0xDDD1FB), OnAccent: C(0xFFFFFF)),
        ["pink"]  = new(Accent: C(0xDB2777), AccentDim: C(0xF8CFE3), OnAccent: C(0xFFFFFF)),
        ["orange"]= new(Accent: C(0xD97706), AccentDim: C(0xF8DDBA), OnAccent: C(0x1B1D24)),
        ["green"] = new(Accent: C(0x15803D), AccentDim: C(0xC6EBD3), OnAccent: C(0xFFFFFF)),
    };

    static readonly IReadOnlyDictionary<string, AccentColors> DarkAccents = new Dictionary<string, AccentColors>
    {
        ["spark"] = new(Accent: C(0x6F9CC4), AccentDim: C(0x3D5A78), OnAccent: C(0x1B1D24)),
        ["blue"]  = new(Accent: C(0x3B82F6), AccentDim: C(0x2F5D9E), OnAccent: C(0x1B1D24)),
        ["violet"]= new(Accent: C(0xB49CFF), AccentDim: C(0x5E4B9E), OnAccent: C(0x1B1D24)),
        ["pink"]  = new(Accent: C(0xF78FC6), AccentDim: C(0x9E4A78), OnAccent: C(0x1B1D24)),
        ["orange"]= new(Accent: C(0xFFB15E), AccentDim: C(0x9E6A2F), OnAccent: C(0x1B1D24)),
        ["green"] = new(Accent: C(0x6EE7A0), AccentDim: C(0x2F8F5B), OnAccent: C(0x1B1D24)),
    };

    /// <summary>The accent and its tints for one family of themes.</summary>
    sealed record AccentColors(Color Accent, Color AccentDim, Color OnAccent);
}
