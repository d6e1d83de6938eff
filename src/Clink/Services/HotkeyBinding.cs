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
        parts.Add(KeyName(Vk));
        return string.Join("+", parts);
    }

    /// <summary>The name a virtual-key code is shown under, the way the keyboard labels it.</summary>
    internal static string KeyName(int vk) => vk switch
    {
        >= 0x41 and <= 0x5A or >= 0x30 and <= 0x39 => ((char)vk).ToString(),
        >= 0x70 and <= 0x87 => "F" + (vk - 0x6F),
        >= 0x60 and <= 0x69 => "Num" + (vk - 0x60),
        0x03 => "Break",
        0x08 => "Backspace",
        0x09 => "Tab",
        0x0D => "Enter",
        0x13 => "Pause",
        0x1B => "Esc",
        0x20 => "Space",
        0x21 => "PageUp",
        0x22 => "PageDown",
        0x23 => "End",
        0x24 => "Home",
        0x25 => "Left",
        0x26 => "Up",
        0x27 => "Right",
        0x28 => "Down",
        0x2C => "PrintScreen",
        0x2D => "Insert",
        0x2E => "Delete",
        0x6A => "Num*",
        0x6B => "Num+",
        0x6D => "Num-",
        0x6E => "Num.",
        0x6F => "Num/",
        0x91 => "ScrollLock",
        0xBA => ";",
        0xBB => "=",
        0xBC => ",",
        0xBD => "-",
        0xBE => ".",
        0xBF => "/",
        0xC0 => "`",
        0xDB => "[",
        0xDC => "\\",
        0xDD => "]",
        0xDE => "'",
        _ => "Key" + vk.ToString("X2"),
    };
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
