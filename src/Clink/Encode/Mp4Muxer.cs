/*
 * Builds MP4 files from encoded video and AAC samples. Each Write call appends the sample bytes to
 * a data file and records the sample's timing, size and payload offset in per-track lists. Finish
 * turns those lists into a moov whose edit lists place every track against a shared origin. In
 * plain mode, Finish writes ftyp, moov and an mdat header into a .part file, copies the payload
 * after them and renames it. In progressive mode, the data file already starts with ftyp and a
 * 64-bit mdat header, and each sample is also journalled as a checked 32-byte record in a .idx
 * sidecar; Finish patches the mdat size, appends the moov and moves the file into place under a
 * unique name. A sample write that throws marks the muxer faulted, after which writing and
 * finishing refuse to run.
 */
using System.Buffers.Binary;
using System.IO;
using System.Text;

using Clink.Engine;
using Clink.Services;

namespace Clink.Encode;

/// <summary>Writes MP4 files: samples go to the payload and sample tables to memory as they arrive.</summary>
/// <remarks>
/// The plain case writes a normal file at Finish, with the moov in front of the payload. The progressive case
/// writes ftyp and a 64-bit mdat header first, journals every sample into a sidecar, and at Finish fixes mdat's
/// header up and appends the moov.
/// </remarks>
internal sealed partial class Mp4Muxer : IDisposable
{
    /// <summary>
    /// Thrown by CheckLimit before any table entry or byte for the sample is recorded, so the muxer
    /// is not marked faulted and the recording can still be finished.
    /// </summary>
    internal sealed class DurationLimitException(string message) : InvalidOperationException(message);

    /// <summary>
    /// Plain muxer: the payload goes to path + ".tmp" and the finished file is written at path. The
    /// last flag is passed into the aligned slot, which adds AlignedBrand to ftyp and turns on the
    /// mix-relative start placement in PlaceAudioTracks.
    /// </summary>
    public Mp4Muxer(
        string path, VideoTrackDesc video, IEnumerable<AudioTrackDesc> audio, long origin100ns, bool enableEditLists = true) :
        this(path, path + ".tmp", video, audio, origin100ns, enableEditLists, false, false)
    { }

    /// <summary>Brand marking files whose video timestamps are already on the recording clock.</summary>
    public const string AlignedBrand = "clk1";

    /// <summary>
    /// In plain mode _tempPath holds only the payload; in progressive mode it is the whole growing
    /// MP4, and _finalPath is only the name it is moved to.
    /// </summary>
    readonly string _finalPath;
    readonly string _tempPath;
    /// <summary>
    /// Every sample's bytes go here in arrival order, so a sample's payload offset is simply
    /// _payload at the moment it is appended.
    /// </summary>
    readonly FileStream _temp;
    readonly List<Track> _audio = new();
    /// <summary>
    /// Start of each audio track, in that track's own ticks from _origin100ns, filled by
    /// PlaceAudioTracks. MovieTimescale and BuildTrak read it, so PlaceAudioTracks must run before
    /// either of them.
    /// </summary>
    readonly Dictionary<Track, long> _starts = new();
    readonly Track _video;
    /// <summary>
    /// Shared zero point of the movie timeline in 100 ns units; edit lists and durations are
    /// measured from it, not from each track's first sample.
    /// </summary>
    readonly long _origin100ns;
    readonly bool _aligned;
    /// <summary>
    /// Bytes of sample data written so far, which is also the payload-relative offset the next
    /// sample will get.
    /// </summary>
    long _payload;
    /// <summary>
    /// Set once the file is finished or discarded; after that, Finish, Flush and Discard return
    /// without doing anything.
    /// </summary>
    bool _finished;
    /// <summary>Streaming variant writes the moov at the end and fixes mdat's header up, no copy.</summary>
    readonly bool _progressive;
    /// <summary>Where mdat's payload begins in a progressive file.</summary>
    readonly long _dataStart;
    /// <summary>Sidecar journal of every sample written, for recovery.</summary>
    FileStream? _idx;
    /// <summary>
    /// Kept after _idx is closed, so FinishProgressive and Discard can still delete the journal.
    /// </summary>
    string? _idxPath;
    /// <summary>Where the finished file actually ended up - the final path unless the rename had to pick another name.</summary>
    string _actualFinalPath;
    /// <summary>Encoded journal bytes not yet written - batched so a 70-byte sample is not itself an I/O call.</summary>
    byte[] _journal = Array.Empty<byte>();
    /// <summary>
    /// Count of valid bytes at the front of _journal; it only ever grows by 32 and drops to 0, so
    /// it is always a whole number of records.
    /// </summary>
    int _journalLength;
    /// <summary>
    /// Set when a sample write throws partway, because the track lists may then hold an entry whose
    /// bytes never reached the file.
    /// </summary>
    bool _faulted;
    /// <summary>
    /// Invoked after the sample's offset and size are recorded but before its bytes are written.
    /// </summary>
    internal Action? BeforeSampleWrite;

    const int LimitMarginSeconds = 1;

    /// <summary>
    /// MoveAttempts and MovePauseMs set MoveUnique's retry count and pause. They are static and
    /// writable, so a change applies to every muxer in the process.
    /// </summary>
    internal static int MoveAttempts = 10;
    internal static int MovePauseMs = 300;
    /// <summary>
    /// In-memory journal buffer: 65,536 / 32 = 2048 records before a forced drain.
    /// </summary>
    const int JournalBuffer = 65_536;
    const int RecordSize = 32;
    const uint JournalVersion = 1u;
    /// <summary>
    /// Sample rate at which audio starts are kept exact; 48 of its ticks make one millisecond.
    /// </summary>
    const int FineTimescale = 48_000;
    /// <summary>
    /// First eight bytes of a journal file, checked by HasJournalMagic.
    /// </summary>
    static readonly byte[] JournalMagic = Encoding.ASCII.GetBytes("CLINKIDX");

    void ThrowIfFaulted()
    {
        if (_faulted) throw new InvalidOperationException("Mp4Muxer is faulted after a failed write; Dispose it and use Mp4Muxer.Recover");
    }

    /// <summary>Per-track account the moov is built from, whether it goes at Finish or at the end of the file.</summary>
    sealed class Track
    {
        /// <summary>
        /// The constructor sets either IsVideo with V or A for audio, never both.
        /// </summary>
        public bool IsVideo;
        public VideoTrackDesc? V;
        public AudioTrackDesc? A;
        /// <summary>
        /// Ticks per second for Dts and Pts: the video's declared timescale, or the audio sample
        /// rate.
        /// </summary>
        public int Timescale;
        /// <summary>
        /// Start time (DTS for video, PTS for audio) of the last sample, not its end; TrackEnd100ns
        /// adds one sample duration to it.
        /// </summary>
        public long LastEnd100ns;
        /// <summary>
        /// Dts and Pts hold one entry per sample in track ticks relative to FirstPts100ns, parallel
        /// to Sizes and Offsets.
        /// </summary>
        public readonly List<long> Dts = new();
        public readonly List<long> Pts = new();
        public readonly List<uint> Sizes = new();
        /// <summary>
        /// Offset of each sample from the start of the payload; the payload's position in the file
        /// is added only when the moov is built.
        /// </summary>
        public readonly List<long> Offsets = new();
        /// <summary>
        /// Zero-based sample indices of keyframes; stss writes them one-based.
        /// </summary>
        public readonly List<int> KeyIndices = new();
        /// <summary>
        /// Stays long.MinValue until the first sample arrives; video then stores its first DTS
        /// here, audio its first PTS.
        /// </summary>
        public long FirstPts100ns = long.MinValue;
    }

    /// <summary>
    /// Describes a recovered recording by path, duration in 100 ns units, size in bytes, audio
    /// track names and video sample count.
    /// </summary>
    internal sealed record RecoveryResult(string Path, long Duration100ns, long SizeBytes, string[] AudioTracks, int VideoSamples);

    /// <summary>
    /// What InspectJournal found: no readable header, a header whose first record is missing or
    /// fails its check, or at least one valid record.
    /// </summary>
    internal enum JournalState
    {
        NotAJournal,
        Empty,
        HasSamples,
    }

    /// <summary>
    /// Shared by the public constructor and CreateProgressive; resume opens an existing data file
    /// instead of creating one. A progressive file is created with CreateNew so it cannot overwrite
    /// an existing recording, and is shared for reading while it grows; a plain payload file is
    /// created or truncated and locked.
    /// </summary>
    Mp4Muxer(string finalPath, string dataPath, VideoTrackDesc video, IEnumerable<AudioTrackDesc> audio,
        long origin100ns, bool aligned, bool progressive, bool resume)
    {
        TestGuard.Check(finalPath);
        TestGuard.Check(dataPath);
        _finalPath = finalPath;
        _actualFinalPath = finalPath;
        _tempPath = dataPath;
        _progressive = progressive;
        _temp = new FileStream(_tempPath,
            resume ? FileMode.Open : progressive ? FileMode.CreateNew : FileMode.Create,
            FileAccess.ReadWrite, progressive ? FileShare.Read : FileShare.None, 1 << 20);
        _video = new Track { IsVideo = true, V = video, Timescale = video.Timescale };
        foreach (var a in audio) _audio.Add(new Track { A = a, Timescale = a.SampleRate });
        _origin100ns = origin100ns;
        _aligned = aligned;
        // Payload start in a progressive file is the ftyp length plus the 16-byte mdat header: 32
        // + 16 = 48 bytes without the aligned brand, 52 with it.
        if (progressive) _dataStart = BuildFtyp(video, aligned).Length + 16;
    }

    public int AudioTrackCount => _audio.Count;
    /// <summary>Names of the audio tracks that actually got a sample.</summary>
    public string[] WrittenAudioTracks => _audio.Where(a => a.Sizes.Count > 0).Select(a => a.A!.Name).ToArray();

    /// <summary>Where the file is: the final path, or the name the rename settled on once finished.</summary>
    public string FinalPath => _actualFinalPath;

    /// <summary>
    /// Longest span whose tick count stays one second's worth of ticks below the 32-bit maximum. At
    /// 48,000 Hz: (4,294,967,295 − 48,000) / 48,000 ≈ 89,477 s, about 24.85 h, returned multiplied
    /// by 10,000,000.
    /// </summary>
    public static long DurationLimit100ns(int timescale) => ((4294967295L - timescale) * 10_000_000L) / timescale;

    /// <summary>
    /// Tightest ceiling over all tracks, video included, since each timescale has its own.
    /// </summary>
    public long DurationLimit() => _audio.Aggregate(DurationLimit100ns(_video.Timescale), (m, a) => Math.Min(m, DurationLimit100ns(a.Timescale)));

    /// <summary>How long the video track has been recording so far.</summary>
    public long VideoElapsed100ns => _video.FirstPts100ns == long.MinValue ? 0 : _video.LastEnd100ns - _video.FirstPts100ns;

    /// <summary>
    /// Progressive mode checks the ceiling against the later of DTS and PTS, measured from the
    /// track's first DTS. The check runs outside the try, so a refusal leaves the muxer unfaulted.
    /// </summary>
    public void WriteVideo(long pts100ns, long dts100ns, bool keyframe, ReadOnlySpan<byte> lengthPrefixed)
    {
        ThrowIfFaulted();
        var t = _video;
        // Before the first sample, this sample's own DTS is the start, so the span checked is just
        // its PTS−DTS gap.
        var first = t.FirstPts100ns == long.MinValue ? dts100ns : t.FirstPts100ns;
        if (_progressive) CheckLimit(t, Math.Max(dts100ns, pts100ns) - first);
        try
        {
            // Tables are updated before the bytes are written; if either step throws, the catch
            // marks the muxer faulted and rethrows.
            NoteVideo(pts100ns, dts100ns, keyframe);
            Append(t, lengthPrefixed, (byte)(keyframe ? 1 : 0), pts100ns, dts100ns);
        }
        catch { _faulted = true; throw; }
    }

    /// <summary>
    /// Converts to ticks relative to the first DTS. At 90,000 ticks/s with a first DTS of
    /// 1,000,000, a DTS of 1,166,667 gives 166,667 × 90,000 / 10,000,000 = 1500.003, rounded to
    /// 1500.
    /// </summary>
    void NoteVideo(long pts100ns, long dts100ns, bool keyframe)
    {
        var t = _video;
        if (t.FirstPts100ns == long.MinValue) t.FirstPts100ns = dts100ns;
        var dtsRel = dts100ns - t.FirstPts100ns;
        t.Dts.Add(ToScale(dtsRel, t.Timescale));
        t.Pts.Add(ToScale(pts100ns - t.FirstPts100ns, t.Timescale));
        // Sizes has not yet grown for this sample, so its count is this sample's zero-based index.
        if (keyframe) t.KeyIndices.Add(t.Sizes.Count);
        t.LastEnd100ns = dts100ns;
    }

    /// <summary>
    /// Audio has no reordering, so its PTS serves as DTS in the tables and the journal, and its
    /// journal flag byte is 0.
    /// </summary>
    public void WriteAudio(int track, long pts100ns, ReadOnlySpan<byte> aacFrame)
    {
        ThrowIfFaulted();
        var t = _audio[track];
        if (_progressive) CheckLimit(t, pts100ns - (t.FirstPts100ns == long.MinValue ? pts100ns : t.FirstPts100ns));
        try { NoteAudio(t, pts100ns); Append(t, aacFrame, 0, pts100ns, pts100ns); }
        catch { _faulted = true; throw; }
    }

    static void NoteAudio(Track t, long pts100ns)
    {
        if (t.FirstPts100ns == long.MinValue) t.FirstPts100ns = pts100ns;
        // PTS and DTS entries get the same value.
        var v = ToScale(pts100ns - t.FirstPts100ns, t.Timescale);
        t.Dts.Add(v); t.Pts.Add(v);
        t.LastEnd100ns = pts100ns;
    }

    /// <summary>Refuses a sample that would take its track past the longest duration its timescale can hold.</summary>
    static void CheckLimit(Track t, long rel100ns)
    {
        // The message gives the ceiling in hours, e.g. 24.85 h for a 48,000 Hz track.
        if (rel100ns > DurationLimit100ns(t.Timescale))
            throw new DurationLimitException(
                $"The {(t.IsVideo ? "video" : t.A!.Name)} track would pass the longest duration the file format holds here ({DurationLimit100ns(t.Timescale) / 10_000_000L / 3_600.0:0.00} h)");
    }

    /// <summary>
    /// Order matters. Offset and size are recorded first, then the hook runs, then the bytes are
    /// written, then the journal record takes the pre-advance offset, and only then does _payload
    /// grow. Journal only fills the memory buffer; DrainJournal writes the record later, after the
    /// data is flushed.
    /// </summary>
    void Append(Track t, ReadOnlySpan<byte> data, byte flags, long pts100ns, long dts100ns)
    {
        t.Offsets.Add(_payload);
        t.Sizes.Add((uint)data.Length);
        BeforeSampleWrite?.Invoke();
        _temp.Write(data);
        if (_idx is not null) Journal(t, flags, pts100ns, dts100ns, (uint)data.Length, _payload);
        _payload += data.Length;
    }

    /// <summary>
    /// Extends a track's tables and _payload for a sample whose bytes are not written by this call,
    /// keeping offsets in step with data already in the file.
    /// </summary>
    void AppendIndexOnly(Track t, uint size)
    {
        t.Offsets.Add(_payload);
        t.Sizes.Add(size);
        _payload += size;
    }

    /// <summary>
    /// Both paths must share a root because finishing moves the data file rather than copying it;
    /// roots are compared without regard to case.
    /// </summary>
    public static Mp4Muxer CreateProgressive(
        string inProgressPath, string finalPath, VideoTrackDesc video, IEnumerable<AudioTrackDesc> audio, long origin100ns, bool enableEditLists = true)
    {
        var d0 = Path.GetPathRoot(Path.GetFullPath(inProgressPath)) ?? "";
        var d1 = Path.GetPathRoot(Path.GetFullPath(finalPath)) ?? "";
        if (!string.Equals(d0, d1, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException($"The in-progress file ({d0}) and the final file ({d1}) must be on the same volume");
        var tracks = audio.ToList();

        // The constructor runs outside the try, so if it throws (for example because the data file
        // already exists), nothing is deleted.
        var m = new Mp4Muxer(finalPath, inProgressPath, video, tracks, origin100ns, enableEditLists, true, false);
        try
        {
            // mdat size is written as 0 for now; FinishProgressive patches it.
            m.WriteFileHead(0);
            m._journal = new byte[JournalBuffer];
            var idxPath = JournalPath(inProgressPath);
            // CreateNew refuses an existing journal, and a buffer size of 1 leaves buffering to
            // _journal rather than the stream.
            m._idx = new FileStream(idxPath, FileMode.CreateNew, FileAccess.Write, FileShare.Read, 1);
            m._idxPath = idxPath;
            m.WriteJournalHeader(video, tracks, origin100ns, enableEditLists);
            // Pushes the file head and journal header out of the stream buffers to the OS, without
            // forcing them to disk, so both files are readable as soon as recording starts.
            m.Flush(unconditional: false);
            return m;
        }
        catch
        {
            // Only a journal this call created is deleted, so a CreateNew failure on an existing
            // journal leaves that file alone. Setting _finished first keeps Dispose from flushing.
            var reserved = m._idx is not null;
            m._finished = true;
            m.Dispose();
            try { File.Delete(inProgressPath); } catch { }
            if (reserved) { try { File.Delete(JournalPath(inProgressPath)); } catch { } }
            throw;
        }
    }

    /// <summary>Writes the ftyp box and a 64-bit mdat header at the start of the file.</summary>
    void WriteFileHead(ulong mdatSize)
    {
        var ftyp = BuildFtyp(_video.V!, _aligned);
        Span<byte> mdatHeader = stackalloc byte[16];
        // A 32-bit size of 1 means the real size follows as a 64-bit field, giving the 16-byte
        // header counted in _dataStart.
        BinaryPrimitives.WriteUInt32BigEndian(mdatHeader, 1);
        Encoding.ASCII.GetBytes("mdat".AsSpan(), mdatHeader[4..]);
        BinaryPrimitives.WriteUInt64BigEndian(mdatHeader[8..], mdatSize);
        // Always rewrites from offset 0, so a caller that keeps writing afterwards must move
        // Position itself, as FinishProgressive does.
        _temp.Position = 0;
        _temp.Write(ftyp);
        _temp.Write(mdatHeader);
    }

    /// <summary>Tears a progressive recording down to nothing: disposes what Dispose would, then removes the
    /// data file and its journal.</summary>
    public void Discard()
    {
        // Plain muxers and finished recordings are left alone. Otherwise both streams are closed
        // and both files deleted, with every failure ignored.
        if (!_progressive || _finished) return;
        _finished = true;
        try { _temp.Dispose(); } catch { }
        try { _idx?.Dispose(); }
        catch { }
        _idx = null;
        try { File.Delete(_tempPath); } catch { }
        if (_idxPath is not null) { try { File.Delete(_idxPath); } catch { } }
    }

    /// <summary>
    /// The sidecar sits next to the data file, with .idx appended to its name.
    /// </summary>
    public static string JournalPath(string inProgressPath) => inProgressPath + ".idx";

    /// <summary>FNV-1a 32-bit.</summary>
    static uint Fnv(ReadOnlySpan<byte> bytes)
    {
        // Standard FNV-1a offset basis and prime.
        var h = 2166136261u;
        foreach (var b in bytes) h = (h ^ b) * 16777619u;
        return h;
    }

    /// <summary>Check value of one journal record, over everything but its own two check bytes.</summary>
    static ushort RecordCheck(ReadOnlySpan<byte> r)
    {
        // Hashes bytes 4 to 31 first, then folds in bytes 0 and 1, skipping the check bytes at 2
        // and 3. The 32-bit result is folded to 16 bits and mixed with a constant.
        var c = Fnv(r[4..]) ^ r[0];
        c *= 16777619u;
        c ^= r[1];
        c *= 16777619u;
        return (ushort)(c ^ (c >> 16) ^ 0x5a5au);
    }

    /// <summary>
    /// Record layout, little-endian: byte 0 track (0 for video, 1 + audio index), byte 1 flags (1 =
    /// keyframe), bytes 2–3 check, 4–11 PTS, 12–19 DTS, 20–23 size, 24–31 payload offset.
    /// </summary>
    void Journal(Track t, byte flags, long pts100ns, long dts100ns, uint size, long offset)
    {
        // A full buffer is drained with the data flushed to disk first, so records never get ahead
        // of the bytes they describe.
        if (_journalLength + 32 > _journal.Length) DrainJournal(true);
        var b = _journal.AsSpan(_journalLength, 32);
        b[0] = (byte)(t.IsVideo ? 0 : 1 + _audio.IndexOf(t));
        b[1] = flags;
        BinaryPrimitives.WriteInt64LittleEndian(b[4..], pts100ns);
        BinaryPrimitives.WriteInt64LittleEndian(b[12..], dts100ns);
        BinaryPrimitives.WriteUInt32LittleEndian(b[20..], size);
        BinaryPrimitives.WriteInt64LittleEndian(b[24..], offset);
        // Written last, because the check covers every other byte of the record.
        BinaryPrimitives.WriteUInt16LittleEndian(b[2..], RecordCheck(b));
        _journalLength += 32;
    }

    /// <summary>Writes the buffered journal records, after flushing the data they describe.</summary>
    void DrainJournal(bool dataDurable = false)
    {
        if (_idx is null) return;
        if (_journalLength == 0) return;
        // The data file is flushed before its records are written, so any record read back points
        // at bytes already handed to the OS, or already on disk when dataDurable is true.
        _temp.Flush(dataDurable);
        _idx.Write(_journal, 0, _journalLength);
        _journalLength = 0;
    }

    /// <summary>
    /// unconditional is passed as flushToDisk: true forces both files to storage, false only
    /// empties stream buffers. Plain and finished muxers ignore the call.
    /// </summary>
    public void Flush(bool unconditional)
    {
        if (!_progressive || _finished) return;
        _temp.Flush(unconditional);
        DrainJournal();
        _idx?.Flush(unconditional);
    }

    /// <summary>
    /// ToScale rounds to the nearest tick; ToMovie truncates by integer division, e.g. 1,666,667 ×
    /// 1000 / 10,000,000 = 166 ms.
    /// </summary>
    static long ToScale(long v100ns, int timescale) => (long)Math.Round(v100ns * (double)timescale / 10_000_000.0);
    static long ToMovie(long v100ns, int movieTimescale) => v100ns * movieTimescale / 10_000_000;

    /// <summary>
    /// Progressive muxers go to FinishProgressive, which refuses a faulted recording and points to
    /// Recover. The plain path needs at least one video sample.
    /// </summary>
    public void Finish()
    {
        if (_finished) { return; }
        if (_progressive) { if (_faulted) throw new InvalidOperationException("A sample could not be written: the recording is not whole and cannot be finished here. Recover it from its journal (Mp4Muxer.Recover)."); FinishProgressive(); return; }
        ThrowIfFaulted();
        if (_video.Sizes.Count == 0) throw new InvalidOperationException("Nothing recorded");
        _temp.Flush();

        // Video first, then only audio tracks that received samples; track IDs follow this order.
        var tracks = new List<Track> { _video }; tracks.AddRange(_audio.Where(a => a.Sizes.Count > 0));
        // Must run before MovieTimescale and BuildTrak, which read the starts it stores.
        PlaceAudioTracks(tracks);
        var movieTimescale = MovieTimescale();
        long movieDuration = MovieDuration(tracks, movieTimescale);
        var ftyp = BuildFtyp(_video.V!, _aligned);
        //When the whole file will overflow 4GB, the file gets a 64-bit mdat header and every track
        //gets co64 - and the size the header needs is known before the offsets it's in ever are.
        var moov32 = BuildMoov(tracks, movieTimescale, movieDuration, 0, use64: false);
        bool use64 = ftyp.Length + moov32.Length + 8 + _payload > 0xFFFFFFFFL;
        if (use64) moov32 = BuildMoov(tracks, movieTimescale, movieDuration, 0, use64: true);
        long headerSize = use64 ? 16 : 8;
        // Example: a 32-byte ftyp, a 5,000-byte moov and an 8-byte header put the first payload
        // byte at 5,040.
        long mdatStart = ftyp.Length + moov32.Length + headerSize;
        var moov = BuildMoov(tracks, movieTimescale, movieDuration, mdatStart, use64);
        // Guards the assumption that the real offsets left the moov the same size as the measuring
        // pass.
        if (ftyp.Length + moov.Length + headerSize != mdatStart) throw new InvalidOperationException("moov size changed");

        // Written to a .part file and moved into place only when complete. Move without overwrite
        // throws if the final file exists, and the .part file is deleted on any failure.
        var tmp = _finalPath + ".part";
        try
        {
            using (var o = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20))
            {
                o.Write(ftyp);
                o.Write(moov);
                Span<byte> mdatHeader = stackalloc byte[16];
                if (use64)
                {
                    BinaryPrimitives.WriteUInt32BigEndian(mdatHeader, 1);
                    Encoding.ASCII.GetBytes("mdat".AsSpan(), mdatHeader[4..]);
                    BinaryPrimitives.WriteUInt64BigEndian(mdatHeader[8..], (ulong)(_payload + 16));
                    o.Write(mdatHeader);
                }
                else
                {
                    BinaryPrimitives.WriteUInt32BigEndian(mdatHeader, (uint)(_payload + 8));
                    Encoding.ASCII.GetBytes("mdat".AsSpan(), mdatHeader[4..]);
                    o.Write(mdatHeader[..8]);
                }
                // The whole payload file is copied in after the header.
                _temp.Position = 0; _temp.CopyTo(o);
            }
            File.Move(tmp, _finalPath, overwrite: false);
        }
        catch
        {
            try { File.Delete(tmp); } catch { }
            throw;
        }
        // Reached only after a successful move; the payload file is then removed.
        _finished = true; _temp.Dispose(); try { File.Delete(_tempPath); } catch { }
    }

    /// <summary>
    /// 48 ticks at 48,000 Hz make one millisecond. A start of 960 ticks is 20 ms and keeps 1000; a
    /// start of 1000 ticks leaves a remainder of 40 and switches the movie timescale to 48,000.
    /// </summary>
    int MovieTimescale()
    {
        //An audio start that doesn't land on a 1000 Hz boundary needs the finer movie timescale.
        return _audio.Any(a => { _starts.TryGetValue(a, out var s); return s > 0 && a.Timescale == FineTimescale && s % 48 != 0; }) ? FineTimescale : 1_000;
    }

    /// <summary>
    /// Latest track end measured from the origin, in movie ticks. Appending 0 keeps the result from
    /// going negative and covers an empty list.
    /// </summary>
    long MovieDuration(List<Track> tracks, int movieTimescale) =>
        tracks.Select(t => ToMovie(TrackEnd100ns(t) - _origin100ns, movieTimescale)).Append(0L).Max();

    /// <summary>
    /// Offsets here are counted from the start of the data file, so dataStart is where the payload
    /// begins after the head written at creation.
    /// </summary>
    internal byte[] BuildProgressiveMoov(long dataStart, out bool use64, out long duration100ns)
    {
        var tracks = new List<Track> { _video }; tracks.AddRange(_audio.Where(a => a.Sizes.Count > 0));
        PlaceAudioTracks(tracks);
        int movieTimescale = MovieTimescale();
        long movieDuration = MovieDuration(tracks, movieTimescale);
        // Duration reported to callers in 100 ns, from the origin to the latest track end, floored
        // at 0.
        duration100ns = Math.Max(0, tracks.Max(t => TrackEnd100ns(t) - _origin100ns));
        //stco/co64 hold where each sample starts in the whole FILE - payload offset plus the head - and whether
        //they need to be 64-bit depends on where the last of them does.
        long lastOffset = tracks.Where(t => t.Offsets.Count > 0).Select(t => dataStart + t.Offsets[^1]).DefaultIfEmpty(dataStart).Max();
        // Only chunk offsets depend on this; the progressive mdat header is 64-bit either way.
        use64 = lastOffset > 0xFFFFFFFFL;
        return BuildMoov(tracks, movieTimescale, movieDuration, dataStart, use64);
    }

    /// <summary>
    /// The journal is made durable first. The moov is then built from the in-memory tables, the
    /// file is cut at the end of the payload, the mdat size is patched and the moov appended. The
    /// journal is deleted only after the file has been moved into place.
    /// </summary>
    long FinishProgressive()
    {
        if (_video.Sizes.Count == 0) throw new InvalidOperationException("Nothing recorded");

        DrainJournal();
        _idx?.Flush(true);
        var moov = BuildProgressiveMoov(_dataStart, out var use64, out var dur100);
        long movieEnd = _dataStart + _payload;

        _temp.Flush();
        // Drops anything past the last payload byte, so the moov starts exactly at movieEnd.
        _temp.SetLength(movieEnd);
        // Size covers the 16-byte header plus the payload; WriteFileHead also rewrites the
        // unchanged ftyp.
        WriteFileHead((ulong)(_payload + 16));
        _temp.Position = movieEnd;
        _temp.Write(moov);
        _temp.Flush(true);
        _temp.Dispose();
        _idx?.Dispose(); _idx = null;

        // The file may land under a different name; FinalPath reports it.
        _actualFinalPath = MoveUnique(_tempPath, _finalPath);
        _finished = true;
        try { if (_idxPath is not null) File.Delete(_idxPath); } catch { }
        return dur100;
    }

    /// <summary>Moves the file to <paramref name="to"/>, retrying while the name is busy and falling back to a
    /// name with a counter in it when the name is already taken.</summary>
    /// <returns>Where the recording ended up.</returns>
    static string MoveUnique(string from, string to)
    {
        var dir = Path.GetDirectoryName(to) ?? "";
        var name = Path.GetFileNameWithoutExtension(to);
        var ext = Path.GetExtension(to);
        var at = to;
        // attempt numbers the fallback names from 2, and busy counts sharing failures across every
        // name tried.
        for (int attempt = 2, busy = 0; ; )
        {
            try { File.Move(from, at); return at; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // 0x80070020 is the Windows sharing-violation HRESULT; access-denied errors are
                // treated the same way.
                var sharing = ex is UnauthorizedAccessException || ex.HResult == unchecked((int)0x80070020);
                //Busy, not taken: the same name, again.
                if (sharing && ++busy < MoveAttempts) { Thread.Sleep(MovePauseMs); continue; }
                // An IOException with the target present means the name is taken: "name (2).ext",
                // "name (3).ext" and so on are tried, up to "(999)". With the defaults, a busy
                // target gets 9 pauses of 300 ms before the error is rethrown.
                if (!sharing && ex is IOException && File.Exists(at) && attempt < 1000)
                { at = Path.Combine(dir, $"{name} ({attempt++}){ext}"); continue; }
                throw;
            }
        }
    }

    /// <summary>Whether the journal has a readable header and at least one whole sample record.</summary>
    public static JournalState InspectJournal(string idxPath, out long dataStart)
    {
        // Only the first record is checked; a short or mismatched first record reads as Empty even
        // if more bytes follow.
        dataStart = 0;
        // ReadWrite sharing lets a journal still open for writing be inspected.
        using var i = new FileStream(idxPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 4096);
        var head = ReadJournalHeader(i);
        if (head is null) return JournalState.NotAJournal;
        dataStart = head.Value.dataStart;
        Span<byte> record = stackalloc byte[32];
        if (i.ReadAtLeast(record, 32, false) < 32 || BinaryPrimitives.ReadUInt16LittleEndian(record[2..]) != RecordCheck(record)) return JournalState.Empty;
        return JournalState.HasSamples;
    }

    /// <summary>Whether this file starts with the journal's eight magic bytes.</summary>
    public static bool HasJournalMagic(string idxPath)
    {
        // A file shorter than eight bytes returns false rather than throwing.
        using var i = new FileStream(idxPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 4096);
        Span<byte> magic = stackalloc byte[JournalMagic.Length];
        return i.ReadAtLeast(magic, JournalMagic.Length, false) == JournalMagic.Length && magic.SequenceEqual(JournalMagic);
    }

    /// <summary>
    /// A short, malformed or out-of-range header becomes null instead of an exception.
    /// </summary>
    static (VideoTrackDesc video, List<AudioTrackDesc> audio, long origin100ns, bool aligned, long dataStart)? ReadJournalHeader(Stream s)
    {
        try { return ReadJournalHeaderCore(s); }
        catch (Exception ex) when (ex is EndOfStreamException or InvalidDataException or ArgumentException) { return null; }
    }

    static byte[] ReadBlock(BinaryReader r)
    {
        // BinaryReader reads the length as a little-endian Int32. A negative length, or one past
        // the end of the stream, is rejected before any bytes are read.
        var length = r.ReadInt32();
        if (length < 0 || length > r.BaseStream.Length - r.BaseStream.Position) throw new InvalidDataException("journal block");
        return r.ReadBytes(length);
    }

    /// <summary>
    /// Start of each audio track in its own ticks from the origin, rounded half away from zero.
    /// </summary>
    void PlaceAudioTracks(List<Track> tracks)
    {
        var list = tracks.Where(t => !t.IsVideo).ToList();
        if (list.Count == 0) return;
        var rels = list.Select(t => (t.FirstPts100ns - _origin100ns) * (double)t.Timescale / 10_000_000.0).ToArray();
        var ours = rels.Select(r => (long)Math.Round(r, MidpointRounding.AwayFromZero)).ToArray();
        // In an aligned recording whose first audio track has the Mix role, tracks with roles from
        // Game to Other are placed by rounding their gap to the mix as one value. Example: a mix
        // at 10.5 ticks and a track at 3.4 would round separately to 11 and 3 (gap 8); here the
        // track gets 11 − round(7.1) = 4 (gap 7).
        if (_aligned)
        {
            var roles = MixPlan.Roles(list.Select(t => t.A!.Name).ToArray(), list.Count);
            if (roles[0] == TrackRole.Mix)
                for (int i = 1; i < roles.Length; i++)
                    if (roles[i] is >= TrackRole.Game and <= TrackRole.Other)
                        ours[i] = ours[0] - (long)Math.Round(rels[0] - rels[i], MidpointRounding.AwayFromZero);
        }
        for (int i = 0; i < list.Count; i++) _starts[list[i]] = ours[i];
    }

    /// <summary>
    /// mvhd version 0: zero creation and modification times, 32-bit duration, rate 1.0, volume 1.0,
    /// an identity matrix, and a next_track_ID one past the last ID used.
    /// </summary>
    byte[] BuildMoov(List<Track> tracks, int movieTimescale, long movieDuration, long mdatPayloadStart, bool use64)
    {
        var moov = new Box("moov");
        var mvhd = new Box("mvhd", 0, 0);
        mvhd.U32(0); mvhd.U32(0);
        mvhd.U32((uint)movieTimescale);
        mvhd.U32((uint)movieDuration);
        mvhd.U32(0x10000);
        mvhd.U16(0x0100);
        mvhd.U16(0);
        mvhd.U32(0); mvhd.U32(0);
        WriteMatrix(mvhd);
        for (int i = 0; i < 6; i++) mvhd.U32(0);
        mvhd.U32((uint)(tracks.Count + 1));
        moov.Child(mvhd);
        uint id = 1; bool enabledAudio = true;
        // Track IDs start at 1. Video and only the first audio track in the list are enabled;
        // later audio tracks are marked in-movie but disabled.
        foreach (var t in tracks) { bool enabled = t.IsVideo | enabledAudio; if (!t.IsVideo) enabledAudio = false; moov.Child(BuildTrak(t, id++, enabled, movieTimescale, mdatPayloadStart, use64)); }
        return moov.ToArray();
    }

    Box BuildTrak(Track t, uint trackId, bool enabled, int movieTimescale, long mdatPayloadStart, bool use64)
    {
        var trak = new Box("trak");
        long first = t.FirstPts100ns;
        long end = TrackEnd100ns(t);
        // Media duration runs from the track's first sample to its end, in track ticks.
        long durationInTimescale = ToScale(end - first, t.Timescale);

        // Flags 3 set enabled and in-movie; 2 sets only in-movie.
        var tkhd = new Box("tkhd", 0, (uint)(enabled ? 3 : 2));
        tkhd.U32(0); tkhd.U32(0);
        tkhd.U32(trackId);
        tkhd.U32(0);
        // tkhd duration is measured from the origin, so it includes any leading empty edit.
        tkhd.U32((uint)Math.Max(0, ToMovie(end - _origin100ns, movieTimescale)));
        tkhd.U32(0); tkhd.U32(0);
        tkhd.U16(0);
        // All audio tracks share alternate group 1 and full volume; video has neither.
        tkhd.U16((ushort)(t.IsVideo ? 0 : 1));
        tkhd.U16(t.IsVideo ? (ushort)0 : (ushort)0x0100);
        tkhd.U16(0);
        WriteMatrix(tkhd);
        tkhd.U32(t.IsVideo ? (uint)(t.V!.Width << 16) : 0);
        tkhd.U32(t.IsVideo ? (uint)(t.V!.Height << 16) : 0);
        trak.Child(tkhd);

        // Places the track on the movie timeline. Fine-timescale audio uses its tick start from
        // PlaceAudioTracks: a positive start becomes an empty edit (media time −1) followed by the
        // whole track, and a non-positive one skips that many media ticks. Other tracks do the
        // same with their first sample time against the origin.
        var elst = new Box("elst", 0, 0);
        long offRel = first - _origin100ns;
        if (!t.IsVideo && t.Timescale == FineTimescale && _starts.TryGetValue(t, out var s0))
        {
            if (s0 > 0)
            {
                // Example: a start of 1000 ticks gives an empty edit of 1000 at movie timescale
                // 48,000. At timescale 1000 the start must be a multiple of 48, so 960 converts
                // exactly to 20.
                elst.U32(2); elst.U32((uint)(s0 * movieTimescale / FineTimescale)); elst.U32(0xFFFFFFFF); elst.U16(1); elst.U16(0);
                elst.U32((uint)Math.Max(0, ToMovie(end - first, movieTimescale))); elst.U32(0);
                elst.U16(1); elst.U16(0);
            }
            else { elst.U32(1); elst.U32((uint)Math.Max(0, ToMovie(end - _origin100ns, movieTimescale))); elst.U32((uint)-s0); elst.U16(1); elst.U16(0); }
        }
        else if (offRel > 0)
        {
            elst.U32(2);
            elst.U32((uint)ToMovie(offRel, movieTimescale));
            elst.U32(0xFFFFFFFF);
            elst.U16(1); elst.U16(0);
            elst.U32((uint)Math.Max(0, ToMovie(end - first, movieTimescale)));
            elst.U32(0);
            elst.U16(1); elst.U16(0);
        }
        else
        {
            // The track starts at or before the origin: one edit from origin to end, beginning
            // −offRel into the media, converted to track ticks.
            long offTimescale = ToScale(-offRel, t.Timescale);
            elst.U32(1);
            elst.U32((uint)Math.Max(0, ToMovie(end - _origin100ns, movieTimescale)));
            elst.U32((uint)offTimescale);
            elst.U16(1); elst.U16(0);
        }
        var edts = new Box("edts"); edts.Child(elst); trak.Child(edts);

        var mdia = new Box("mdia");
        var mdhd = new Box("mdhd", 0, 0);
        mdhd.U32(0); mdhd.U32(0);
        mdhd.U32((uint)t.Timescale);
        mdhd.U32((uint)durationInTimescale);
        mdhd.U16(0x55C4); mdhd.U16(0);
        mdia.Child(mdhd);
        var hdlr = new Box("hdlr", 0, 0);
        hdlr.U32(0);
        hdlr.Fourcc(t.IsVideo ? "vide" : "soun");
        hdlr.U32(0); hdlr.U32(0); hdlr.U32(0);
        // Handler name is null-terminated UTF-8; audio tracks carry their Name.
        hdlr.Utf8Z(t.IsVideo ? "Video" : t.A!.Name);
        mdia.Child(hdlr);
        var minf = new Box("minf");
        if (t.IsVideo) { var vmhd = new Box("vmhd", 0, 1); vmhd.U16(0); vmhd.U16(0); vmhd.U16(0); vmhd.U16(0); minf.Child(vmhd); }
        else { var smhd = new Box("smhd", 0, 0); smhd.U16(0); smhd.U16(0); minf.Child(smhd); }
        // A single self-contained url entry (flag 1): the samples are in this same file.
        var dinf = new Box("dinf"); var dref = new Box("dref", 0, 0); dref.U32(1); var url = new Box("url ", 0, 1); dref.Child(url); dinf.Child(dref); minf.Child(dinf);
        minf.Child(BuildStbl(t, mdatPayloadStart, use64));
        mdia.Child(minf);
        trak.Child(mdia);
        return trak;
    }

    Box BuildStbl(Track t, long mdatPayloadStart, bool use64)
    {
        var stbl = new Box("stbl");
        var stsd = new Box("stsd", 0, 0); stsd.U32(1);
        if (t.IsVideo)
        {
            var v = t.V!;
            // Visual sample entry: the box type and codec configuration box come from the
            // descriptor, 0x480000 is 72 dpi in 16.16, and the frame count is 1.
            var entry = new Box(v.SampleEntry);
            entry.Zero(6); entry.U16(1);
            entry.U16(0); entry.U16(0); entry.Zero(12);
            entry.U16((ushort)v.Width); entry.U16((ushort)v.Height);
            entry.U32(0x480000); entry.U32(0x480000);
            entry.U32(0); entry.U16(1);
            //Compressor name: 32 bytes, a length byte then the name.
            var compressorName = new byte[32];
            var compressor = Encoding.ASCII.GetBytes("Clink");
            compressorName[0] = (byte)compressor.Length;
            compressor.CopyTo(compressorName, 1);
            entry.Bytes(compressorName);
            entry.U16(24); entry.I16(-1); //depth 24, color table none
            var config = new Box(v.ConfigBox); config.Bytes(v.CodecConfig); entry.Child(config);
            // nclx colour with primaries, transfer and matrix all 1 and limited range, then square
            // pixels in pasp.
            var color = new Box("colr"); color.Fourcc("nclx"); color.U16(1); color.U16(1); color.U16(1); color.U8(0); entry.Child(color);
            var pasp = new Box("pasp"); pasp.U32(1); pasp.U32(1); entry.Child(pasp);
            stsd.Child(entry);
        }
        else
        {
            var a = t.A!;
            // Audio entry: channel count, 16-bit sample size, and the sample rate in the upper
            // half of a 16.16 value.
            var entry = new Box("mp4a");
            entry.Zero(6); entry.U16(1);
            entry.U32(0); entry.U32(0);
            entry.U16((ushort)a.Channels); entry.U16(16); entry.U16(0); entry.U16(0);
            entry.U32((uint)a.SampleRate << 16);
            entry.Child(BuildEsds(a));
            stsd.Child(entry);
        }
        stbl.Child(stsd);
        int n = t.Sizes.Count;
        var stts = new Box("stts", 0, 0);
        //Runs of equal per-sample duration.
        var runs = new List<(long count, long delta)>();
        // Each delta is the DTS step to the next sample. The last sample, having no successor,
        // uses one frame duration for video or SamplesPerFrame ticks for audio, and non-positive
        // steps become 1. Example: DTS 0, 1500, 3000, 4501 with a last delta of 1500 gives runs 2
        // × 1500, 1 × 1501, 1 × 1500.
        if (n > 0)
        {
            long lastDelta = t.IsVideo ? ToScale(LastFrameDuration100ns(t), t.Timescale) : t.A!.SamplesPerFrame;
            for (int i = 0; i < n; i++)
            {
                long delta = i + 1 < n ? t.Dts[i + 1] - t.Dts[i] : lastDelta;
                if (delta <= 0) delta = 1;
                if (runs.Count > 0 && runs[^1].delta == delta) runs[^1] = (runs[^1].count + 1, delta);
                else runs.Add((1, delta));
            }
        }
        stts.U32((uint)runs.Count);
        foreach (var (count, delta) in runs) { stts.U32((uint)count); stts.U32((uint)delta); }
        stbl.Child(stts);
        // Only video gets stss and ctts; for audio, a missing stss marks every sample as a sync
        // sample, and PTS always equals DTS.
        if (t.IsVideo)
        {
            var stss = new Box("stss", 0, 0);
            stss.U32((uint)t.KeyIndices.Count);
            foreach (var ix in t.KeyIndices) stss.U32((uint)(ix + 1));
            stbl.Child(stss);
            //ctts version 1, so a negative composition offset can be written.
            bool anyCto = false;
            for (int i = 0; i < n; i++) if (t.Pts[i] != t.Dts[i]) { anyCto = true; break; }
            // ctts is omitted when every PTS equals its DTS; otherwise runs of equal PTS−DTS are
            // written.
            if (anyCto)
            {
                var ctts = new Box("ctts", 1, 0);
                var ctoRuns = new List<(long cto, uint count)>();
                for (int i = 0; i < n; i++)
                {
                    long cto = t.Pts[i] - t.Dts[i];
                    if (ctoRuns.Count > 0 && ctoRuns[^1].cto == cto) ctoRuns[^1] = (cto, ctoRuns[^1].count + 1);
                    else ctoRuns.Add((cto, 1));
                }
                ctts.U32((uint)ctoRuns.Count);
                foreach (var (cto, count) in ctoRuns) { ctts.U32(count); ctts.I32((int)cto); }
                stbl.Child(ctts);
            }
        }
        // One stsc entry saying every chunk holds one sample, so each sample is its own chunk and
        // stco/co64 lists one offset per sample.
        var stsc = new Box("stsc", 0, 0); stsc.U32(1);
        stsc.U32(1); stsc.U32(1); stsc.U32(1);
        stbl.Child(stsc);
        var stsz = new Box("stsz", 0, 0);
        // A default size of 0 means each sample's size is listed.
        stsz.U32(0); stsz.U32((uint)n);
        foreach (var s in t.Sizes) stsz.U32(s);
        stbl.Child(stsz);
        if (use64)
        {
            var co64 = new Box("co64", 0, 0); co64.U32((uint)n);
            // File offset = payload start + payload-relative offset; Finish and
            // BuildProgressiveMoov supply the payload start.
            foreach (var o in t.Offsets) co64.U64((ulong)(mdatPayloadStart + o));
            stbl.Child(co64);
        }
        else
        {
            var stco = new Box("stco", 0, 0); stco.U32((uint)n);
            foreach (var o in t.Offsets) stco.U32((uint)(mdatPayloadStart + o));
            stbl.Child(stco);
        }
        return stbl;
    }

    /// <summary>
    /// Builds the MPEG-4 descriptor chain: an ES_Descriptor (tag 3) holds a DecoderConfigDescriptor
    /// (tag 4) with DecoderSpecificInfo (tag 5) carrying the AudioSpecificConfig, followed by an
    /// SLConfigDescriptor (tag 6).
    /// </summary>
    static Box BuildEsds(AudioTrackDesc a)
    {
        //Descriptor lengths are 4 bytes MSB-first, 7 bits each - lengths here all fit in 7, but not assuming it.
        static IEnumerable<byte> DescLen(int len) => new[]
        {
            (byte)(0x80 | ((len >> 21) & 0x7f)), (byte)(0x80 | ((len >> 14) & 0x7f)), (byte)(0x80 | ((len >> 7) & 0x7f)), (byte)(len & 0x7f)
        };
        static IEnumerable<byte> BE32(uint v) => new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v };

        var esds = new Box("esds", 0, 0);
        var asc = a.AudioSpecificConfig;
        var decSpecific = new List<byte> { 0x05 }; decSpecific.AddRange(DescLen(asc.Length)); decSpecific.AddRange(asc);
        var decConfig = new List<byte> { 0x04 };
        // Object type 0x40 (MPEG-4 Audio), stream type byte 0x15 (audio stream, reserved bit set),
        // then a 24-bit buffer size of 0x000600.
        var decConfigBody = new List<byte>
        {
            0x40, 0x15, 0x00, 0x06, 0x00
        };
        // maxBitrate is never written below 128,000.
        decConfigBody.AddRange(BE32((uint)Math.Max(a.Bitrate, 128_000)));  //maxBitrate
        decConfigBody.AddRange(BE32((uint)a.Bitrate));                      //avgBitrate
        decConfigBody.AddRange(decSpecific);
        decConfig.AddRange(DescLen(decConfigBody.Count)); decConfig.AddRange(decConfigBody);
        // SL config uses predefined value 2.
        var slConfig = new byte[] { 0x06, 0x01, 0x02 };
        // ES_ID 1 followed by a zero flags byte.
        var es = new List<byte> { 0x00, 0x01, 0x00 }; es.AddRange(decConfig); es.AddRange(slConfig);
        var esDesc = new List<byte> { 0x03 }; esDesc.AddRange(DescLen(es.Count)); esDesc.AddRange(es);
        esds.Bytes(esDesc.ToArray());
        return esds;
    }

    /// <summary>
    /// End = last sample start + one sample duration; an empty track ends at the origin. Example:
    /// AAC with 1024 samples per frame at 48,000 Hz adds 1024 × 10,000,000 / 48,000 = 213,333.
    /// </summary>
    long TrackEnd100ns(Track t)
    {
        if (t.Sizes.Count == 0) return _origin100ns;
        long dur = t.IsVideo ? LastFrameDuration100ns(t) : t.A!.SamplesPerFrame * 10_000_000L / t.A.SampleRate;
        return t.LastEnd100ns + dur;
    }

    long LastFrameDuration100ns(Track t)
    {
        long fd = FrameDuration100ns(t);
        // In progressive mode the last frame's duration is capped at one second (10,000,000).
        if (!_progressive) return fd;
        return Math.Min(fd, 10_000_000L);
    }

    static long FrameDuration100ns(Track t)
    {
        if (t.Dts.Count < 2) return 166_667; //60 fps guess
        // Median of the DTS steps among the first 200 samples, converted from track ticks to 100
        // ns; steps of 1500 at 90,000 give 166,666.
        var deltas = new List<long>();
        for (int i = 1; i < Math.Min(t.Dts.Count, 200); i++) deltas.Add(t.Dts[i] - t.Dts[i - 1]);
        deltas.Sort();
        return deltas[deltas.Count / 2] * 10_000_000L / t.Timescale;
    }

    static byte[] BuildFtyp(VideoTrackDesc v, bool aligned)
    {
        // Major brand isom, minor version 0x200, then compatible brands including the video sample
        // entry type, plus AlignedBrand when aligned. Without that brand the box is 32 bytes.
        var b = new Box("ftyp");
        b.Fourcc("isom"); b.U32(0x200); b.Fourcc("isom"); b.Fourcc("iso2");
        b.Fourcc(v.SampleEntry); b.Fourcc("mp41");
        if (aligned) b.Fourcc(AlignedBrand);
        return b.ToArray();
    }

    static void WriteMatrix(Box b)
    {
        // Identity matrix: 1.0 in 16.16 on the first two diagonal entries and 1.0 in 2.30 on the
        // last.
        b.U32(0x10000); b.U32(0); b.U32(0);
        b.U32(0); b.U32(0x10000); b.U32(0);
        b.U32(0); b.U32(0); b.U32(0x40000000);
    }

    /// <summary>
    /// An unfinished progressive recording is flushed and left on disk with its journal, so it can
    /// be recovered. A plain muxer always deletes its payload file, whether or not Finish ran.
    /// </summary>
    public void Dispose()
    {
        if (_progressive)
        {
            if (!_finished) { try { Flush(false); } catch { } }
            try { _temp.Dispose(); } catch { }
            try { _idx?.Dispose(); } catch { }
            return;
        }
        try { _temp.Dispose(); } catch { }
        try { File.Delete(_tempPath); } catch { }
    }

    /// <summary>
    /// Accumulates a box body in memory. A child is serialized at the moment Child is called, so it
    /// must be complete before being added.
    /// </summary>
    sealed class Box
    {
        readonly string _type;
        readonly MemoryStream _ms = new();
        public Box(string type) { _type = type; }
        /// <summary>
        /// Full-box header: one version byte followed by 24-bit big-endian flags.
        /// </summary>
        public Box(string type, byte version, uint flags) : this(type) { U8(version); U8((byte)(flags >> 16)); U8((byte)(flags >> 8)); U8((byte)flags); }
        public void U8(byte v) => _ms.WriteByte(v);
        public void U16(ushort v) { Span<byte> b = stackalloc byte[2]; BinaryPrimitives.WriteUInt16BigEndian(b, v); _ms.Write(b); }
        public void I16(short v) => U16((ushort)v);
        public void U32(uint v) { Span<byte> b = stackalloc byte[4]; BinaryPrimitives.WriteUInt32BigEndian(b, v); _ms.Write(b); }
        public void I32(int v) => U32((uint)v);
        public void U64(ulong v) { Span<byte> b = stackalloc byte[8]; BinaryPrimitives.WriteUInt64BigEndian(b, v); _ms.Write(b); }
        public void Fourcc(string s) => _ms.Write(Encoding.ASCII.GetBytes(s));
        public void Bytes(byte[] b) => _ms.Write(b);
        public void Zero(int n) { for (int i = 0; i < n; i++) _ms.WriteByte(0); }
        public void Utf8Z(string s) { _ms.Write(Encoding.UTF8.GetBytes(s)); _ms.WriteByte(0); }
        public void Child(Box b) => _ms.Write(b.ToArray());
        /// <summary>
        /// Prepends the 32-bit size, which counts the 8-byte header, and the four-character type.
        /// </summary>
        public byte[] ToArray()
        {
            var body = _ms.ToArray();
            var o = new byte[8 + body.Length];
            BinaryPrimitives.WriteUInt32BigEndian(o, (uint)o.Length);
            Encoding.ASCII.GetBytes(_type.AsSpan(), o.AsSpan(4, 4));
            body.CopyTo(o, 8);
            return o;
        }
    }
}
