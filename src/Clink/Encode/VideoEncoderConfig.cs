namespace Clink.Encode;

/// <summary>Output video parameters and the codec to produce. `Codec` is `"h264"`, `"hevc"` or `"av1"`.</summary>
/// <param name="Width">Output width.</param>
/// <param name="Height">Output height.</param>
/// <param name="Fps">Frames per second.</param>
/// <param name="BitrateBps">Target bits per second.</param>
/// <param name="Codec">The codec to produce.</param>
/// <param name="GopSeconds">The keyframe interval.</param>
internal sealed record VideoEncoderConfig(uint Width, uint Height, uint Fps, uint BitrateBps, string Codec = "h264", float GopSeconds = 1)
{
    /// <summary>Creates a configuration for H.264 or HEVC.</summary>
    /// <param name="width">Frame width.</param>
    /// <param name="height">Frame height.</param>
    /// <param name="fps">Frames per second.</param>
    /// <param name="bitrateBps">Target bits per second.</param>
    /// <param name="hevc">HEVC rather than H.264.</param>
    /// <param name="gopSeconds">The keyframe interval.</param>
    public VideoEncoderConfig(uint width, uint height, uint fps, uint bitrateBps, bool hevc, float gopSeconds)
        : this(width, height, fps, bitrateBps, hevc ? "hevc" : "h264", gopSeconds) { }

    /// <summary>
    /// Codec is compared exactly, so any differently cased value counts as neither HEVC nor AV1.
    /// </summary>
    public bool Hevc => Codec == "hevc";
    public bool Av1 => Codec == "av1";

    /// <summary>
    /// Any codec string other than "hevc" or "av1", including unknown ones, is named H.264.
    /// </summary>
    public string CodecName => Codec switch { "hevc" => "HEVC", "av1" => "AV1", _ => "H.264" };
}
