namespace Clink.Audio;

/// <summary>One encoded AAC frame and its presentation timestamp.</summary>
internal readonly record struct AacFrame(long Pts, byte[] Data);
