using System;
using System.Collections.Generic;
using System.IO;
using Clink.Audio;
using Clink.Encode;

namespace Clink.Engine;

/// <summary>Everything the engine needs to start.</summary>
sealed class EngineConfig
{
    // Video

    public Clink.Native.MonitorInfo Monitor;
    public uint OutWidth;
    public uint OutHeight;
    public uint Fps = 60;
    public double BitrateMbps = 25;
    /// <summary>Normalized codec id; use <see cref="NormalizeCodec"/> for legacy h264/hevc bool strings.</summary>
    public string Codec = "h264";
    public bool Hevc
    {
        // Compares the exact string, so Codec must already be normalized or "H265" reads as false.
        get => Codec == "hevc";
        // Setting false only demotes hevc to h264; an av1 choice survives a false write.
        set
        {
            if (value)
                Codec = "hevc";
            else if (Codec == "hevc")
                Codec = "h264";
        }
    }

    /// <summary>Maps any spelling of a codec name to "hevc", "av1" or "h264".</summary>
    public static string NormalizeCodec(string codec)
    {
        // Null becomes empty, then case, dots and spaces are stripped, so "H.265", "h 265" and
        // "HEVC" all reach the "hevc" arm.
        string n = (codec ?? "").Trim().ToLowerInvariant().Replace(".", "").Replace(" ", "");
        // Anything unrecognised, including empty, falls back to "h264", so the result is always
        // one of three ids.
        return n switch
        {
            "hevc" or "h265" or "x265" => "hevc",
            "av1" or "av01" => "av1",
            _ => "h264",
        };
    }
    public float GopSeconds = 1.0f;
    /// <summary>
    /// Length of the rolling buffer; 120 keeps the last two minutes.
    /// </summary>
    public int BufferSeconds = 120;
    public bool CaptureCursor = true;
    public bool TrackGame = true;
    public bool TrackMic = true;
    public bool TrackVoice;
    public string GameProcess = "auto";
    public string VoiceApp = "auto";
    /// <summary>System-audio capture endpoint id.</summary>
    public string AllDeviceId;
    public string MicDeviceId;

    // HDR
    public float HdrKnee = 0.75f, HdrPeak = 4.0f;
    public LiveEncoderTuning EncoderTuning;

    public string ClipsFolder = "";
    public bool TrackDesktop;
}

/// <summary>The destination disk has too little free space — recording is refused up front.</summary>
sealed class NotEnoughFreeSpaceException(string message, long freeBytes, long neededBytes)
    : IOException(message)
{
    /// <summary>
    /// Both sizes are in bytes, so callers can show how short the disk is, e.g. 8 GB free against
    /// 12 GB needed.
    /// </summary>
    public long FreeBytes { get; } = freeBytes;
    public long NeededBytes { get; } = neededBytes;
}

/// <summary>A second Start without a Stop.</summary>
sealed class AlreadyRecordingException() : InvalidOperationException("Already recording");

/// <summary>An operation that needs a running engine was attempted while it is stopped.</summary>
sealed class EngineNotRunningException() : InvalidOperationException("Not recording: the engine is not running");

/// <summary>Engine error — machine-readable; <see cref="English"/> gives English text.</summary>
sealed record EngineError(EngineErrorKind Kind, string? Arg = null)
{
    /// <summary>
    /// DeviceRemoved has fixed text; every other kind shows Arg, or an empty string when Arg is
    /// null.
    /// </summary>
    public string English => EngineText.Error(Kind, Arg);
}

static class EngineText
{
    /// <summary>
    /// Any kind without its own arm, Stopped included, reads as "Stopped".
    /// </summary>
    public static string Status(EngineStatusKind kind) => kind switch
    {
        EngineStatusKind.Starting => "Starting…",
        EngineStatusKind.Recording => "Recording",
        EngineStatusKind.Error => "Error",
        _ => "Stopped",
    };

    /// <summary>English text for an engine error.</summary>
    public static string Error(EngineErrorKind kind, string? arg) => kind switch
    {
        EngineErrorKind.GpuReset => "The GPU was reset (graphics driver crash or TDR)",
        _ => arg ?? "",
    };
}

/// <summary>One audio row: <see cref="Running"/> tells whether it records; <see cref="Info"/> gives details.</summary>
sealed record AudioTrackStatus(TrackKind Kind, bool Running, AudioDetail? Info = null, bool MixOnly = false)
{
    public string Name => AudioText.TrackName(Kind);
    /// <summary>
    /// MixOnly is passed through so the detail text can mark a track that only feeds the mix.
    /// </summary>
    public string? Detail => AudioText.Detail(Info, MixOnly);
    public AudioDetailKind? DetailKind => Info?.Kind;
    public string? DetailArg => Info?.Arg;
}

/// <summary>One live stats snapshot of the running engine.</summary>
sealed record EngineStats(string Encoder, long FramesIn, long FramesOut, long Dropped,
                          long CaptureFrames, double BufferedSeconds, long RingBytes,
                          IReadOnlyList<AudioTrackStatus> Audio,
                          string? Game, bool Hdr, int RingSeconds, string Codec);
