using Clink.Models;

namespace Clink.Services;

/// <summary>
/// Defaults from the spec. Centralized so the service and the settings UI
/// cannot drift apart.
/// </summary>
internal static class SettingsDefaults
{
    /// <summary>
    /// Kept as constants so the service and the settings UI read the same values;
    /// SettingsDefaultsTests checks them against new Settings().
    /// </summary>
    public const string Resolution = "1080p";
    public const int Fps = 60;
    public const int BitrateMbps = 20;
    public const string Codec = "h264";
    public const string SizeTarget = "none";
    public const bool CaptureCursor = true;
    public const string RecordingMode = "game";
    public const int BufferSeconds = 45;
    public const string Theme = "dark";
    public const string Accent = "spark";

    /// <summary>UI language; "auto" follows the system language.</summary>
    public const string Language = "auto";

    /// <summary>Default shortcut: <c>Alt+C</c> — save the last recorded seconds as a clip.</summary>
    public static HotkeyBinding MainHotkey() => new() { Alt = true, Vk = 0x43 }; // VK_C
}
