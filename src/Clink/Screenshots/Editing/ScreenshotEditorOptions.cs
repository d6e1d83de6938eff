using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Media;

namespace Clink.Screenshots.Editing;

/// <summary>
/// The editor's tool options, kept in the settings file as one JSON object. Colours are stored as
/// "#RRGGBB" (or "#AARRGGBB" with alpha); <see cref="Normalize"/> puts a value that makes no sense
/// back to its default, so a file edited by hand cannot break the editor.
/// </summary>
internal sealed class ScreenshotEditorOptions
{
    internal const string DefaultColor = "#E53935", DefaultTextColor = "#FFFFFF", DefaultBackdropColor = "#000000";
    internal const string DefaultHighlightColor = "#FFEB3B", DefaultMagnifyOutlineColor = "#FFFFFF";
    private const double DefaultWidth = 4, DefaultFontSize = 28, DefaultHighlightWidth = 18;
    private const double DefaultSpotDim = 0.55, DefaultMagnifyZoom = 2.0, DefaultMagnifyOutlineWidth = 3, DefaultImageOpacity = 1.0;

    public string? Color { get; set; } = DefaultColor;
    public double Width { get; set; } = DefaultWidth;
    public string? TextColor { get; set; } = DefaultTextColor;
    public double FontSize { get; set; } = DefaultFontSize;
    public bool Bold { get; set; }
    /// <summary>"none", "box" or "outline".</summary>
    public string? TextBackdrop { get; set; } = "outline";
    public string? BackdropColor { get; set; } = DefaultBackdropColor;
    public int BlurRadius { get; set; } = 8;
    public int PixelateBlock { get; set; } = 12;
    public string? HighlightColor { get; set; } = DefaultHighlightColor;
    public double HighlightWidth { get; set; } = DefaultHighlightWidth;
    public bool HighlightFreehand { get; set; }
    public double SpotDim { get; set; } = DefaultSpotDim;
    public int SpotRadius { get; set; } = 12;
    public bool SpotGradient { get; set; }
    /// <summary>The spotlight's falloff as a percentage of the picture's shorter side.</summary>
    public int SpotFalloffPercent { get; set; } = 35;
    public double MagnifyZoom { get; set; } = DefaultMagnifyZoom;
    public bool MagnifyOutline { get; set; } = true;
    public string? MagnifyOutlineColor { get; set; } = DefaultMagnifyOutlineColor;
    public double MagnifyOutlineWidth { get; set; } = DefaultMagnifyOutlineWidth;
    public bool MagnifySmooth { get; set; }
    public double ImageOpacity { get; set; } = DefaultImageOpacity;

    /// <summary>Keys a newer version wrote; kept and written back.</summary>
    [JsonExtensionData] public Dictionary<string, JsonElement>? Unknown { get; set; }

    public ScreenshotEditorOptions Clone()
    {
        var copy = (ScreenshotEditorOptions)MemberwiseClone();
        copy.Unknown = Unknown is null ? null : new Dictionary<string, JsonElement>(Unknown);
        return copy;
    }

    /// <summary>Clamps every number into its range and puts unreadable values back to their defaults.</summary>
    public void Normalize()
    {
        Color = Tidy(Color, DefaultColor);
        TextColor = Tidy(TextColor, DefaultTextColor);
        BackdropColor = Tidy(BackdropColor, DefaultBackdropColor);
        HighlightColor = Tidy(HighlightColor, DefaultHighlightColor);
        MagnifyOutlineColor = Tidy(MagnifyOutlineColor, DefaultMagnifyOutlineColor);
        Width = Clamp(Width, 1, 40, DefaultWidth);
        FontSize = Clamp(FontSize, 8, 200, DefaultFontSize);
        var backdrop = TextBackdrop?.Trim().ToLowerInvariant();
        TextBackdrop = backdrop is "none" or "box" or "outline" ? backdrop : "outline";
        BlurRadius = Math.Clamp(BlurRadius, 1, 40);
        PixelateBlock = Math.Clamp(PixelateBlock, 2, 64);
        HighlightWidth = Clamp(HighlightWidth, 2, 100, DefaultHighlightWidth);
        SpotDim = Clamp(SpotDim, 0, 0.95, DefaultSpotDim);
        SpotRadius = Math.Clamp(SpotRadius, 0, 40);
        SpotFalloffPercent = Math.Clamp(SpotFalloffPercent, 5, 100);
        MagnifyZoom = Clamp(MagnifyZoom, 1.25, 8, DefaultMagnifyZoom);
        MagnifyOutlineWidth = Clamp(MagnifyOutlineWidth, 1, 12, DefaultMagnifyOutlineWidth);
        ImageOpacity = Clamp(ImageOpacity, 0.1, 1, DefaultImageOpacity);
    }

    /// <summary>"#RRGGBB" for an opaque colour, "#AARRGGBB" otherwise.</summary>
    public static string ToHex(Color c) =>
        c.A == 255 ? $"#{c.R:X2}{c.G:X2}{c.B:X2}" : $"#{c.A:X2}{c.R:X2}{c.G:X2}{c.B:X2}";

    /// <summary>Reads "#RRGGBB" or "#AARRGGBB"; anything else is not a colour.</summary>
    public static bool TryParseColor(string? hex, out Color color)
    {
        var ok = TryParseArgb(hex, out var v);
        color = ok ? System.Windows.Media.Color.FromArgb((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v) : Colors.Black;
        return ok;
    }

    /// <summary>The same reading as one ARGB number, so that tidying the settings needs no WPF.</summary>
    private static bool TryParseArgb(string? hex, out uint argb)
    {
        argb = 0;
        var s = hex?.Trim();
        if (s is null || s.Length is not (7 or 9) || s[0] != '#'
            || !uint.TryParse(s.AsSpan(1), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var v))
            return false;
        argb = s.Length == 9 ? v : 0xFF000000 | v;
        return true;
    }

    internal static Color Parse(string? hex, string fallback) =>
        TryParseColor(hex, out var c) ? c : TryParseColor(fallback, out var f) ? f : Colors.Black;

    private static string Tidy(string? hex, string fallback) =>
        TryParseArgb(hex, out var v) ? v >> 24 == 255 ? $"#{v & 0xFFFFFF:X6}" : $"#{v:X8}" : fallback;

    private static double Clamp(double v, double min, double max, double fallback) =>
        double.IsFinite(v) ? Math.Clamp(v, min, max) : fallback;
}

/// <summary>
/// The options' colours as WPF colours. They stand outside the class so that reading and writing the
/// settings file, which walks the class's properties, never loads WPF.
/// </summary>
internal static class ScreenshotEditorColors
{
    extension(ScreenshotEditorOptions o)
    {
        public Color ColorValue => ScreenshotEditorOptions.Parse(o.Color, ScreenshotEditorOptions.DefaultColor);
        public Color TextColorValue => ScreenshotEditorOptions.Parse(o.TextColor, ScreenshotEditorOptions.DefaultTextColor);
        public Color BackdropColorValue => ScreenshotEditorOptions.Parse(o.BackdropColor, ScreenshotEditorOptions.DefaultBackdropColor);
        public Color HighlightColorValue => ScreenshotEditorOptions.Parse(o.HighlightColor, ScreenshotEditorOptions.DefaultHighlightColor);
        public Color MagnifyOutlineColorValue => ScreenshotEditorOptions.Parse(o.MagnifyOutlineColor, ScreenshotEditorOptions.DefaultMagnifyOutlineColor);
    }
}
