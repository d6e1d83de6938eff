using System.IO;
using System.Linq;
using System.Threading;
using Clink.Native;
using Windows.Win32;
using Windows.Win32.Media.MediaFoundation;

namespace Clink.Engine;

/// <summary>
/// The outcome of the timeline self-check: whether it passed (null when it could not run), how Media Foundation
/// treats MP4 audio edit lists, and what the probe clip read back as.
/// </summary>
internal sealed record TimelineCheck(bool? Passed, EditListHandling MediaFoundation, string Detail,
    string OwnReading = "")
{
    /// <summary>
    /// False only when the check ran and failed.
    /// </summary>
    public bool Trusted => Passed is not false;
}

/// <summary>
/// Opens clips for reading, with their audio edit lists hidden where that is wanted, and checks once per
/// session how this machine's Media Foundation reads a probe clip's timeline.
/// </summary>
internal static partial class ClipSource
{
    // 0xFFFFFFFE selects every stream.
    private const uint AllStreams = 0xFFFFFFFE;

    /// <summary>
    /// How many samples are taken from the start of a track.
    /// </summary>
    private const int Samples = 3;

    /// <summary>
    /// The point the check asks the reader to seek to.
    /// </summary>
    private const long SeekTo = 380000L;

    /// <summary>
    /// Where each track's clock is expected to be found after the seek.
    /// </summary>
    private const long SeekFinds = 213333L;

    /// <summary>
    /// The outcome of the self-check, kept once it reached a verdict.
    /// </summary>
    private static TimelineCheck? s_check;

    /// <summary>
    /// How many probe files this process has written, so two checks do not share a name.
    /// </summary>
    private static int s_probes;

    /// <summary>
    /// The reason of the most recent inconclusive <see cref="RunTimelineCheck"/>, so the same reason is
    /// logged once.
    /// </summary>
    private static string? s_lastCouldNotRun;

    /// <summary>
    /// Set while the probe runs on this thread, so it does not ask for its own answer.
    /// </summary>
    [ThreadStatic]
    private static bool t_checking;

    internal static IClipSourceHook? Hook { get; set; }

    /// <summary>
    /// Callers that give no choice get the edit lists hidden; the overload below lets a caller read
    /// the file exactly as stored.
    /// </summary>
    public static unsafe IMFSourceReader* Open(string path, IMFAttributes* attrs, out IDisposable? owner)
        => Open(path, attrs, out owner, hideEditLists: true);

    internal static unsafe IMFSourceReader* Open(string path, IMFAttributes* attrs, out IDisposable? owner,
        bool hideEditLists)
    {
        Mf.EnsureStarted();
        var hook = Hook;
        owner = null;
        IMFSourceReader* reader = null;
        // With no hook installed every file is hidden; a hook can decline per path, and the file
        // is then read as stored.
        if (hideEditLists && (hook?.HideEditLists(path) ?? true))
        {
            reader = OpenHidden(path, attrs, out owner);
        }

        // Recorded before the fallback, so the hook learns whether the reader it wraps sees the
        // file without its edit lists.
        var retimed = reader != null;
        if (reader == null) reader = openAsStored(path, attrs);

        // The hook may replace the reader and the owner; without a hook the caller gets the reader
        // and the stream that must outlive it.
        return hook is null ? reader : hook.Wrap(path, reader, retimed, ref owner);

        static IMFSourceReader* openAsStored(string p, IMFAttributes* a)
        {
            IMFSourceReader* r = null;
            ComUtil.Check(PInvoke.MFCreateSourceReaderFromURL(p, a, &r),
                "MFCreateSourceReaderFromURL");
            return r;
        }
    }

    /// <summary>
    /// A reader of <paramref name="path"/> with its audio edit boxes overwritten as free space, or null when
    /// the file has none or is not there.
    /// </summary>
    private static unsafe IMFSourceReader* OpenHidden(string path, IMFAttributes* attrs, out IDisposable? owner)
    {
        owner = null;
        EditListFreeStream? stream = null;
        try
        {
            stream = new EditListFreeStream(path);
            var boxes = stream.ReadTracks()?.AudioEditBoxes;
            if (boxes is null || boxes.Length == 0)
            {
                // With no audio edit boxes there is nothing to hide, so the plain reader opened by
                // the caller serves and the stream is not kept.
                stream.Dispose();
                return null;
            }

            stream.Hide(boxes);
            var reader = ReaderOn(stream, attrs);
            // Set only after the reader exists, so a failure in ReaderOn leaves the caller holding
            // no owner of a disposed stream.
            owner = stream;
            return reader;
        }
        catch (Exception error) when (error is FileNotFoundException or DirectoryNotFoundException)
        {
            stream?.Dispose();
            return null;
        }
        catch (Exception error)
        {
            stream?.Dispose();
            owner = null;

            var name = Path.GetFileName(path);
            // Falling back is allowed only when Media Foundation is known to ignore edit lists,
            // since its own reader then gives the same timeline; otherwise the error is rethrown
            // rather than letting audio drift from video.
            if (MediaFoundationIgnoresEditLists())
            {
                Log.Warn($"media: {name} could not be read with its audio edit lists hidden ({error.Message}); Media Foundation's own reader is used, which ignores them on this Windows");
                return null;
            }

            Log.Warn($"media: {name} could not be read with its audio edit lists hidden ({error.Message}), and Media Foundation's own reader is not known to ignore them on this Windows: the clip is not read");
            throw;
        }
    }

    /// <summary>
    /// An answer set from outside this process's own check, which takes precedence over it.
    /// </summary>
    internal static bool? TrustOverride { get; set; }

    /// <summary>
    /// An override answers without running the probe; with none, a check that could not run still
    /// counts as trusted.
    /// </summary>
    internal static bool TimelineTrusted => TrustOverride ?? Timeline.Trusted;

    internal static TimelineCheck Timeline
    {
        get
        {
            lock (s_gate)
            {
                // Only a verdict is cached; an inconclusive run is returned but not kept, so the
                // next caller runs the probe again.
                if (s_check is not null) return s_check;
                var check = RunTimelineCheck();
                if (check.Passed is not null) s_check = check;
                return check;
            }
        }
    }

    /// <summary>
    /// Forget the answer, so the question is asked again.
    /// </summary>
    internal static void ResetTimelineCheck()
    {
        // Both the verdict and the handling are cleared, so MediaFoundationIgnoresEditLists cannot
        // keep answering from the old probe.
        lock (s_gate) { s_check = null; Volatile.Write(ref s_handling, -1); }
    }

    private static bool MediaFoundationIgnoresEditLists()
    {
        var applies = Volatile.Read(ref s_handling);
        // The probe thread itself reaches OpenHidden; asking Timeline there would start a second
        // probe while the first is still running, so it takes the value already published.
        if (applies < 0 && !t_checking) applies = (int)Timeline.MediaFoundation;

        return applies == (int)EditListHandling.Ignores;
    }

    private static readonly object s_gate = new();

    /// <summary>
    /// How the probe classified Media Foundation's handling of edit lists; -1 until it has.
    /// </summary>
    private static int s_handling = -1;

    /// <summary>Runs the probe on its own MTA thread, waiting up to 30 s for it.</summary>
    private static TimelineCheck RunTimelineCheck()
    {
        TimelineCheck? probed = null;
        // The lambda's assignment is seen here only after Join returns true; on a timeout the
        // thread is left running in the background and its result is dropped.
        var thread = new Thread(() => probed = CheckProbe()) { IsBackground = true, Name = "Clink.TimelineCheck" };
        thread.SetApartmentState(ApartmentState.MTA);
        thread.Start();
        var check = thread.Join(TimeSpan.FromSeconds(30))
            ? probed ?? new TimelineCheck(null, EditListHandling.Unknown, "the check gave no result", "")
            : new TimelineCheck(null, EditListHandling.Unknown, "the check did not finish in 30 s", "");

        var build = WindowsBuild();
        var windows = check.MediaFoundation switch
        {
            EditListHandling.Applies => "Media Foundation applies MP4 audio edit lists on this PC",
            EditListHandling.Ignores => "Media Foundation ignores MP4 audio edit lists on this PC",
            EditListHandling.Other => $"Media Foundation reads the probe clip in a way Clink does not know ({check.OwnReading})",
            _ => "Media Foundation's treatment of MP4 audio edit lists is not known",
        };

        if (check.Passed is null)
        {
            // Each new reason is logged once; repeated runs failing for the same reason stay quiet
            // until the reason changes or a verdict comes in.
            if (check.Detail != s_lastCouldNotRun)
                Log.Warn($"media: the timeline self-check could not run ({check.Detail}); clips are taken as they are, and it is made again when it is next asked for [{build}]");

            s_lastCouldNotRun = check.Detail;
            return check;
        }

        // Cleared so that a later inconclusive run is logged again even when its reason matches an
        // earlier one.
        s_lastCouldNotRun = null;

        if (check.Passed == false)
        {
            Log.Warn($"media: {windows}; Clink reads its clips without them, but the timeline self-check FAILED ({check.Detail}): sources are kept out of All audio and no trim is marked as aligned [{build}]");
        }
        else
        {
            Log.Info($"media: {windows}; Clink reads its clips without them [{build}]");
        }

        return check;
    }

    /// <summary>
    /// Writes the probe clip, reads it as it stands to classify Media Foundation's handling, then reads it
    /// with a seek and checks every track's clock. The probe file is removed afterwards.
    /// </summary>
    private static TimelineCheck CheckProbe()
    {
        t_checking = true;
        // The process id and the counter keep concurrent processes and repeated checks in one
        // process from writing to the same file.
        var probe = Path.Combine(Path.GetTempPath(),
            $"clink-timeline-probe-{Environment.ProcessId}-{Interlocked.Increment(ref s_probes)}.mp4");
        var own = EditListHandling.Unknown;
        var ownReading = "";
        try
        {
            Mf.EnsureStarted();

            // Clears leftovers from an earlier run under the same name before writing.
            DeleteProbe(probe);

            TimelineProbe.Write(probe);

            try
            {
                // The first read opens the file as stored, without hiding, so it shows how Media
                // Foundation itself treats the edit lists; a failure here is only logged, because
                // the verdict comes from the hidden read below.
                var streams = ReadProbe(probe, false, false).First;
                own = Classify(streams);
                ownReading = Show(streams);
                // Published as soon as it is known, so an OpenHidden failure during the second
                // read can already fall back on it.
                if (own != EditListHandling.Unknown) Volatile.Write(ref s_handling, (int)own);
            }
            catch (Exception read) { Log.Warn("media: the probe clip could not be read by Media Foundation itself: " + read.Message); }

            // This read goes through Open with hiding, which is how clips are read, so the verdict
            // covers that path.
            var after = ReadProbe(probe, true, true);
            // Both tracks must start at 0 with the same spacing and both must land on SeekFinds
            // after the seek; a tolerance of 1 unit allows for rounding.
            var passed = after.First.Length == 2
                && Is(after.First[0], 0, SeekFinds, 426667)
                && Is(after.First[1], 0, SeekFinds, 426667)
                && Math.Abs(after.Seeked[0] - SeekFinds) <= 1
                && Math.Abs(after.Seeked[1] - SeekFinds) <= 1;
            return new TimelineCheck(passed, own, $"{Show(after.First)}; after a seek to {SeekTo}: {Show(after.Seeked)}"
                + (passed ? "" : $" (expected 0 213333 426667 for both, and {SeekFinds} after the seek)"),
                OwnReading: ownReading);
        }
        catch (Exception e) { return new TimelineCheck(null, own, e.Message, OwnReading: ownReading); }
        finally { t_checking = false; DeleteProbe(probe); }
    }

    /// <summary>
    /// Removes the probe clip and its partial files, where that is possible.
    /// </summary>
    private static void DeleteProbe(string probe)
    {
        foreach (var leftover in new[] { probe, probe + ".tmp", probe + ".part" })
            try { File.Delete(leftover); } catch { }
    }

    /// <summary>The time of the next sample read from <paramref name="stream"/>.</summary>
    private static unsafe long NextTimestamp(IMFSourceReader* reader, uint stream)
    {
        for (var attempt = 0; attempt < 100; attempt++)
        {
            uint actual, flags;
            long ts;
            IMFSample* sample;
            ComUtil.Check(reader->ReadSample(stream, 0, &actual, &flags, &ts, &sample), "ReadSample");
            // The end of the stream and an error each stop the probe at once, since a stream that
            // ends early cannot be checked.
            if ((flags & (uint)(MF_SOURCE_READER_FLAG.MF_SOURCE_READERF_ERROR | MF_SOURCE_READER_FLAG.MF_SOURCE_READERF_ENDOFSTREAM)) != 0)
            {
                if (sample != null) sample->Release();
                throw new InvalidOperationException("the probe clip ended early or could not be read");
            }

            // A call may return no sample without ending the stream; it is read again, up to 100
            // times.
            if (sample != null) { sample->Release(); return ts; }
        }

        throw new InvalidOperationException("the probe clip handed out no sample");
    }

    private static string Show(long[][] timestamps)
        => string.Join(" / ", timestamps.Select((t, i) => (i == 0 ? "Mix" : "Game") + " " + string.Join(" ", t)));

    private static string Show(long[] timestamps)
        => string.Join(" / ", timestamps.Select((t, i) => $"{(i == 0 ? "Mix" : "Game")} {t}"));

    /// <summary>
    /// The probe's readings: each stream's first sample times, and where each stream was found after a seek.
    /// </summary>
    private readonly record struct ProbeReading(long[][] First, long[] Seeked);

    private static bool Is(long[] got, params long[] want)
    {
        // A shorter reading fails; extra samples beyond the expected ones are not checked.
        if (got.Length < want.Length)
        {
            return false;
        }

        for (var i = 0; i < want.Length; i++)
        {
            if (Math.Abs(got[i] - want[i]) > 1)
            {
                return false;
            }
        }

        return true;
    }

    private static EditListHandling Classify(long[][] own)
    {
        // The probe clip has two audio streams, Mix and Game; any other count cannot be matched to
        // either pattern.
        if (own.Length != 2) return EditListHandling.Other;
        // Identical times on both tracks mean the edit lists were not applied.
        if (Is(own[0], 0, SeekFinds, 426667) && Is(own[1], 0, SeekFinds, 426667))
        {
            return EditListHandling.Ignores;
        }

        // For example, Game starting at 250000 with Mix at 0 is the shifted timeline produced by
        // applying the edit lists.
        if (Is(own[0], 0, 113333, 326667) && Is(own[1], 250000, 463333, 676667))
        {
            return EditListHandling.Applies;
        }

        return EditListHandling.Other;
    }

    /// <summary>
    /// The Windows version, update build and display version this machine is running, for the log.
    /// </summary>
    internal static string WindowsBuild()
    {
        var kernel = Environment.OSVersion.Version;
        try
        {
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            var update = key?.GetValue("UBR");
            var display = key?.GetValue("DisplayVersion") as string;
            // UBR is appended only when present and DisplayVersion only when not empty; a registry
            // failure falls back to the kernel version alone.
            return $"Windows {kernel.Major}.{kernel.Minor}.{kernel.Build}{(update is null ? "" : "." + update)}{(string.IsNullOrEmpty(display) ? "" : " " + display)}";
        }
        catch
        {
            return $"Windows {kernel.Major}.{kernel.Minor}.{kernel.Build}";
        }
    }
}
