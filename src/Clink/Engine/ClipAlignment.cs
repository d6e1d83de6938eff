namespace Clink.Engine;

using System.Collections.Concurrent;
using System.Linq;

using Clink.Audio;

// How a clip's audio tracks sit on one timeline. A file knows this when Clink wrote the audio
// first and every other track after it, at the very frame the preview mixed. A file whose tracks
// were not written in that order is still worth using: its source tracks are measured against
// the Mix, and the lags found move them back to where they were cut from.
//
// One routine reads it everywhere, so the viewer, the CLI, the UI and convert cannot disagree.
internal sealed class ClipAlignment
{
    /// <summary>
    /// Every offset is counted in frames at this rate; To100ns turns them into 100 ns ticks, so
    /// 48000 frames is 10_000_000 ticks.
    /// </summary>
    public const int Rate = 48000;                          // exactly where every track may stand
    public const string OlderClinkNote = "Recorded or trimmed by an older Clink: sources cannot be changed inside All audio";
    public const string UntrustedNote = "This Windows reads clips differently: sources cannot be changed inside All audio";

    /// <summary>
    /// Keyed on the path, ignoring case; an entry counts only while the file's size and last write
    /// time both still match.
    /// </summary>
    private static readonly ConcurrentDictionary<string, (long Size, long Ticks, ClipAlignment Value)> s_cache = new(StringComparer.OrdinalIgnoreCase);

    // The names and offsets ride along, so a caller deciding to re-place a clip too reads the
    // file once rather than a second time.
    public string[] Names { get; init; } = [];
    public long[] OffsetFrames { get; init; } = [];
    public bool Marked { get; init; }
    public bool Calibrated { get; init; }
    public int[] Unlined { get; init; } = [];       // tracks the measurement did not settle (empty when nothing is missing); their lags stand
    public bool Untrusted { get; init; }             // timeline unreadable on this Windows; none of the ways of moving the audio applies

    // The viewer makes every active audio source from one track's time. Sources read further
    // before their offset zeroes, so the offsets' own spacing survives; one reference would cut
    // each audible source ahead of the mix.
    public bool Aligned => Marked || Calibrated && Unlined.Length == 0;

    /// <summary>
    /// The product is rounded, not truncated: 1 frame gives 208.33 and becomes 208, and 3 frames
    /// give 625 exactly.
    /// </summary>
    public static long To100ns(long frames) => (long)Math.Round(frames * (10_000_000.0 / Rate));

    public static ClipAlignment Read(string path)
    {
        long size;
        long ticks;

        // A file that cannot be read gives an empty alignment, with no names, offsets or marks.
        try { var info = new FileInfo(path); size = info.Length; ticks = info.LastWriteTimeUtc.Ticks; }
        catch (Exception) { return new(); }

        // This check comes before the cache, so an answer kept from a trusted run is never
        // returned while the timeline is untrusted.
        if (!ClipSource.TimelineTrusted)
        {
            return Distrust(path);
        }

        if (s_cache.TryGetValue(path, out var hit) && hit.Size == size && hit.Ticks == ticks)
        {
            return hit.Value;
        }

        var read = Compute(path);

        // An unfinished pass is not remembered as the file's answer, so the next reader tries
        // again at the frames instead of believing the one that ran out of time.
        if (read.Calibrated || read.Unlined.Length == 0)
        {
            s_cache[path] = (size, ticks, read);
        }

        return read;
    }


    private static ClipAlignment Distrust(string path)
    {
        var clip = Trimmer.ReadClipTracks(path);
        if (clip is null)
        {
            return new();
        }

        string[] names = [.. clip.Audio.Select(t => t.Name)];
        var roles = MixPlan.Roles(names, names.Length);

        // The same source roles as Calibrate are listed from track 1 onwards; Max keeps the range
        // empty when there are no roles.
        int[] unlined = [.. Enumerable.Range(1, Math.Max(0, roles.Length - 1)).Where(i => roles[i] is TrackRole.Game or TrackRole.Mic or TrackRole.Voice)];

        return new()
        {
            Names = names,
            OffsetFrames = [.. clip.Audio.Select(t => t.StartFrames)],   // what the filer wrote
            Untrusted = true,
            Unlined = unlined,
        };
    }

    private static ClipAlignment Compute(string path)
    {
        var clip = Trimmer.ReadClipTracks(path);
        if (clip is null)
        {
            return new();
        }

        string[] names = [.. clip.Audio.Select(t => t.Name)];
        var offsets = clip.Audio.Select(t => t.StartFrames).ToArray();
        var roles = MixPlan.Roles(names, names.Length);

        var file = new ClipAlignment { Names = names, OffsetFrames = offsets, Marked = clip.Marked };

        // A marked file, one with nothing to remix and one that can be rebuilt need no readings.
        if (clip.Marked || !MixPlan.CanRemix(roles) || MixPlan.CanRebuild(roles))
        {
            return file;
        }

        return Calibrate(path, file, roles);
    }

    // Every source track (system sounds, microphone, camera) is measured against the Mix; a
    // reliable lag moves the track, an unclear one leaves it where it was made and lists it.
    private static ClipAlignment Calibrate(string path, ClipAlignment file, TrackRole[] roles)
    {
        // The cloned array takes the measured places, while file.OffsetFrames keeps the written
        // offsets that each lag is added to.
        var place = (long[])file.OffsetFrames.Clone();
        var unlined = new List<int>();

        string name = Path.GetFileName(path);

        try
        {
            var streams = Trimmer.AudioStreamsOf(path);
            // The stream list and the offsets must match one to one, since stream k is paired with
            // offset k below.
            if (streams.Count != place.Length)
            {
                throw new InvalidOperationException("the track count differs");
            }

            // Track 0 is the Mix reference, so the search starts at 1; only these three roles are
            // measured.
            int[] sources = [.. Enumerable.Range(1, roles.Length - 1).Where(i => roles[i] is TrackRole.Game or TrackRole.Mic or TrackRole.Voice)];
            var found = new LagEstimate[sources.Length];

            // Each comes out of its own store, so the pool decodes them side by side.
            Parallel.For(0, sources.Length, k =>
                found[k] = TrackAlignment.Measure(path, streams[0], file.OffsetFrames[0], streams[sources[k]], file.OffsetFrames[sources[k]]));

            for (int k = 0; k < sources.Length; k++)
            {
                int i = sources[k];
                var hit = found[k];

                string settled = hit.Reliable
                    ? hit.Why.Length > 0 ? hit.Why : $"lag {hit.Lag} frames"
                    : $"not clear ({hit.Why})";
                Log.Info($"alignment of {name}: {file.Names[i]} against the Mix: {settled}, peak {hit.Peak:0.000}, {hit.Ratio:0.0}x its rival");

                if (hit.Reliable)
                {
                    // The measured lag is added to the written offset, not put in its place.
                    place[i] = file.OffsetFrames[i] + hit.Lag;
                    continue;
                }

                unlined.Add(i);
            }
        }
        catch (Exception ex)
        {
            // Parallel.For wraps a failure in AggregateException, so its first inner message is
            // logged instead of the wrapper's.
            Log.Warn($"alignment of {name}: {(ex is AggregateException a ? a.Flatten().InnerException?.Message : null) ?? ex.Message}");

            // Nothing was settled: every source track is listed.
            unlined.Clear();

            for (int i = 1; i < roles.Length; i++)
            {
                if (roles[i] is TrackRole.Game or TrackRole.Mic or TrackRole.Voice)
                {
                    unlined.Add(i);
                }
            }

            // Calibrated stays false here, so Read does not cache this result and the next reader
            // measures again.
            return new()
            {
                Names = file.Names,
                OffsetFrames = file.OffsetFrames,
                Unlined = [.. unlined],
            };
        }

        return new()
        {
            Names = file.Names,
            OffsetFrames = place,
            Calibrated = true,
            Unlined = [.. unlined],
        };
    }
}
