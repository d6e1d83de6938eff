using System.Text.Json;
using System.Text.Json.Serialization;

namespace Clink.Services;

/// <summary>
/// One key combination: the modifiers and a virtual-key code. Vk 0 means "not set". Keys a newer
/// version writes beside these are kept in <see cref="Unknown"/> and written back.
/// </summary>
internal sealed class HotkeyBinding
{
    public bool Ctrl { get; set; }
    public bool Alt { get; set; }
    public bool Shift { get; set; }
    public bool Win { get; set; }

    /// <summary>F9 unless set: the key the first versions shipped with.</summary>
    public int Vk { get; set; } = 0x78;

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Unknown { get; set; }

    /// <summary>A copy with its own Unknown dictionary, so editing one never moves the other.</summary>
    public HotkeyBinding Clone() => new()
    {
        Ctrl = Ctrl, Alt = Alt, Shift = Shift, Win = Win, Vk = Vk,
        Unknown = Unknown is null ? null : new Dictionary<string, JsonElement>(Unknown),
    };

    /// <summary>True when both name the same keys; the extras do not count.</summary>
    public bool SameKeys(HotkeyBinding? other)
        => other is not null && other.Vk == Vk && other.Ctrl == Ctrl && other.Alt == Alt
           && other.Shift == Shift && other.Win == Win;

    public override string ToString()
    {
        var parts = new List<string>(5);
        if (Ctrl) parts.Add("Ctrl");
        if (Alt) parts.Add("Alt");
        if (Shift) parts.Add("Shift");
        if (Win) parts.Add("Win");
        parts.Add(Hotkeys.KeyName(Vk));
        return string.Join("+", parts);
    }

}

/// <summary>
/// One row of the hotkey list: its keys, what it does ("clip", "pause", "record", "share-last",
/// "screenshot", ...) and, for a clip, how many seconds (0 = the whole replay).
/// </summary>
internal sealed class HotkeyAction
{
    public HotkeyBinding Keys { get; set; } = new();
    public string Action { get; set; } = "clip";
    public int Seconds { get; set; }

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Unknown { get; set; }

    /// <summary>A clip of the whole replay: the kind of row the main hotkey is.</summary>
    [JsonIgnore]
    internal bool IsFullReplay => string.Equals(Action, "clip", StringComparison.OrdinalIgnoreCase) && Seconds == 0;
}
