using System.Text.Json;
using System.Text.Json.Serialization;

namespace Clink.Services;

/// <summary>One kind of toast in the settings file: whether it shows, and for how many seconds.</summary>
internal sealed class ToastSetting
{
    public bool Enabled { get; set; } = true;
    public int Seconds { get; set; } = 7;

    /// <summary>Keys a newer version wrote here, kept so that saving does not drop them.</summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Unknown { get; set; }
}
