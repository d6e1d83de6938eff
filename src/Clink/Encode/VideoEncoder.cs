namespace Clink.Encode;

sealed class VideoTrackDesc
{
    // H.264 stays "avc1"; an HEVC encoder gets "hvc1" rather than "hev1": the parameter sets arrive
    // out of band in hvcC, which is exactly the configuration the hvc1 sample entry requires.
    public bool Hevc { get => Codec == "hevc"; set => Codec = value ? "hevc" : Codec == "hevc" ? "h264" : Codec; }
    // AV1 gets an av01 sample entry with an av1C box.
    public bool Av1 => Codec == "av1";
    public string SampleEntry => Av1 ? "av01" : Hevc ? "hvc1" : "avc1";
    public string ConfigBox => Av1 ? "av1C" : Hevc ? "hvcC" : "avcC";
    public string Codec = "h264";
    public byte[] CodecConfig = Array.Empty<byte>();
    /// <summary>
    /// 90000 ticks per second, so timestamps on this track are in 90 kHz units.
    /// </summary>
    public int Timescale = 90000;
    public int Width, Height;
}

sealed class AudioTrackDesc
{
    public string Name = "Audio";
    public byte[] AudioSpecificConfig = Array.Empty<byte>();
    public int SampleRate = 48000;
    public int Channels = 2;
    public int Bitrate = 192000;
    /// <summary>
    /// 1024 samples per frame at 48000 Hz is about 21.3 ms per frame.
    /// </summary>
    public int SamplesPerFrame = 1024;
}
