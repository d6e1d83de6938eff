using Clink.Encode;

namespace Clink.Engine;

/// <summary>Everything a <see cref="RecordingSink"/> needs: its files, streams, limits and hooks.</summary>
internal sealed class RecordingSinkConfig
{
    public string InProgressPath = "";
    public string FinalPath = "";
    public ClipVideoConfig Video = null!;
    public IReadOnlyList<AudioTrackDesc> Audio = Array.Empty<AudioTrackDesc>();
    public double BitrateMbps = 20;
    public string? Game;
    /// <summary>Queue budget in bytes; 0 sizes it from the bitrate.</summary>
    public long BudgetBytes;
    public TimeSpan MaxDuration = TimeSpan.FromHours(4);
    public long? MaxBytes;
    /// <summary>How far short of the muxer's own duration limit a recording ends.</summary>
    public TimeSpan LimitMargin = TimeSpan.FromSeconds(1);
    /// <summary>A jump forward in video time larger than this ends the recording.</summary>
    public TimeSpan GapLimit = TimeSpan.FromSeconds(2);
    /// <summary>Dropping frames for longer than this ends the recording.</summary>
    public TimeSpan OverflowLimit = TimeSpan.FromSeconds(10);
    /// <summary>How long a stop waits for audio up to the stop point.</summary>
    public TimeSpan AudioCatchUp = TimeSpan.FromSeconds(1);
    public TimeSpan SpaceCheckInterval = TimeSpan.FromSeconds(5);
    public long MinFreeBytes = 512L << 20;
    /// <summary>Free bytes on the recording's volume; null skips the check.</summary>
    public Func<long>? FreeSpace;
    /// <summary>Now, in the 100 ns timeline the samples are stamped in.</summary>
    public Func<long> Clock = Clink.Native.ComUtil.QpcNow100ns;
    public Func<byte[]?>? SequenceHeaderProvider;
    public Action<RecordingSink>? Detach;
    public Action<RecordingSink, RecordingResult>? Completed;
    /// <summary>Runs before every write (tests slow or fail the writer through it).</summary>
    public Action? BeforeWrite;
    /// <summary>After every write: track (-1 video), timestamp, keyframe.</summary>
    public Action<int, long, bool>? Written;
}
