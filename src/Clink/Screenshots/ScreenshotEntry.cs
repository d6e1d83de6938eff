using System.Text.Json;
using System.Text.Json.Serialization;

namespace Clink.Screenshots;

/// <summary>
/// One screenshot as stored in its sidecar. Fields this shape does not know
/// are kept and written back.
/// </summary>
internal sealed class ScreenshotEntry
{
    /// <summary>
    /// Defaults to empty rather than null when the sidecar has no path.
    /// </summary>
    public string Path { get; set; } = "";
    public DateTime Created { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public long Size { get; set; }
    public string? Game { get; set; }
    public string? SydalorLink { get; set; }
    /// <summary>The page address of the same share.</summary>
    public string? SydalorPageUrl { get; set; }
    public string? SydalorId { get; set; }
    /// <summary>The identity an editor save replaced.</summary>
    public string? EditedFrom { get; set; }

    /// <summary>When the file was last written, in UTC; not serialized.</summary>
    [JsonIgnore] public DateTime? WrittenUtc { get; set; }

    /// <summary>
    /// Fields a newer build wrote that this one keeps and puts back when
    /// serializing, so an older save of the same sidecar cannot erase a
    /// field this shape does not know.
    /// </summary>
    [JsonExtensionData] public Dictionary<string, JsonElement>? Unknown { get; set; }
}
