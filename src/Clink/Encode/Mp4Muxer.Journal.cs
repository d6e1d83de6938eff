using System.Buffers.Binary;
using System.Text;

namespace Clink.Encode;

// The journal's header and recovery from it. The header is the magic, the version, the length of
// its body, the body and an FNV-1a check of the body; 32-byte sample records follow it.
internal sealed partial class Mp4Muxer
{
    void WriteJournalHeader(VideoTrackDesc video, List<AudioTrackDesc> audio, long origin100ns, bool aligned)
    {
        var body = new MemoryStream();
        using (var w = new BinaryWriter(body, Encoding.UTF8, leaveOpen: true))
        {
            w.Write(aligned);
            // Where the payload starts follows from the layout below; recovery checks the two agree.
            w.Write(_dataStart);
            w.Write(origin100ns);
            w.Write(video.Codec);
            w.Write(video.Timescale);
            w.Write(video.Width);
            w.Write(video.Height);
            WriteBlock(w, video.CodecConfig);
            w.Write(audio.Count);
            foreach (var a in audio)
            {
                w.Write(a.Name);
                WriteBlock(w, a.AudioSpecificConfig);
                w.Write(a.SampleRate);
                w.Write(a.Channels);
                w.Write(a.Bitrate);
                w.Write(a.SamplesPerFrame);
            }
        }
        var b = body.ToArray();
        var head = new byte[16 + b.Length + 4];
        JournalMagic.CopyTo(head, 0);
        BinaryPrimitives.WriteUInt32LittleEndian(head.AsSpan(8), JournalVersion);
        BinaryPrimitives.WriteUInt32LittleEndian(head.AsSpan(12), (uint)b.Length);
        b.CopyTo(head, 16);
        BinaryPrimitives.WriteUInt32LittleEndian(head.AsSpan(16 + b.Length), Fnv(b));
        _idx!.Write(head);
    }

    static void WriteBlock(BinaryWriter w, byte[] block)
    {
        w.Write(block.Length);
        w.Write(block);
    }

    static (VideoTrackDesc video, List<AudioTrackDesc> audio, long origin100ns, bool aligned, long dataStart) ReadJournalHeaderCore(Stream s)
    {
        Span<byte> fixedPart = stackalloc byte[16];
        s.ReadExactly(fixedPart);
        if (!fixedPart[..8].SequenceEqual(JournalMagic)) throw new InvalidDataException("not a journal");
        if (BinaryPrimitives.ReadUInt32LittleEndian(fixedPart[8..]) != JournalVersion) throw new InvalidDataException("journal version");
        var length = BinaryPrimitives.ReadUInt32LittleEndian(fixedPart[12..]);
        if (length > 1 << 20 || length > s.Length - s.Position - 4) throw new InvalidDataException("journal header length");
        var body = new byte[length];
        s.ReadExactly(body);
        Span<byte> check = stackalloc byte[4];
        s.ReadExactly(check);
        if (BinaryPrimitives.ReadUInt32LittleEndian(check) != Fnv(body)) throw new InvalidDataException("journal header check");

        using var r = new BinaryReader(new MemoryStream(body), Encoding.UTF8);
        bool aligned = r.ReadBoolean();
        long dataStart = r.ReadInt64();
        long origin = r.ReadInt64();
        var video = new VideoTrackDesc { Codec = r.ReadString(), Timescale = r.ReadInt32(), Width = r.ReadInt32(), Height = r.ReadInt32() };
        video.CodecConfig = ReadBlock(r);
        int count = r.ReadInt32();
        if (count < 0 || count > 254) throw new InvalidDataException("journal track count");
        var audio = new List<AudioTrackDesc>();
        for (int i = 0; i < count; i++)
        {
            var a = new AudioTrackDesc { Name = r.ReadString(), AudioSpecificConfig = ReadBlock(r) };
            a.SampleRate = r.ReadInt32(); a.Channels = r.ReadInt32(); a.Bitrate = r.ReadInt32(); a.SamplesPerFrame = r.ReadInt32();
            if (a.SampleRate <= 0) throw new InvalidDataException("journal sample rate");
            audio.Add(a);
        }
        if (video.Timescale <= 0 || r.BaseStream.Position != body.Length) throw new InvalidDataException("journal header layout");
        // A header whose payload start is not where this layout puts it describes another file.
        if (dataStart != BuildFtyp(video, aligned).Length + 16) throw new InvalidDataException("journal data start");
        return (video, audio, origin, aligned, dataStart);
    }

    /// <summary>
    /// The journal, opened only if no writer holds it: a recording still being written is not recovered.
    /// A journal held open elsewhere throws as a sharing violation on every platform.
    /// </summary>
    static FileStream OpenAlone(string idxPath)
    {
        try { return new FileStream(idxPath, FileMode.Open, FileAccess.Read, FileShare.None, 1 << 16); }
        // Windows says ERROR_SHARING_VIOLATION; elsewhere the lock refusal is EWOULDBLOCK (11).
        catch (IOException e) when (e.HResult is 11 or unchecked((int)0x80070020))
        {
            throw new IOException($"{idxPath} is in use", unchecked((int)0x80070020));
        }
    }

    /// <summary>
    /// Rebuilds an unfinished progressive recording from its journal: every whole sample the journal lists and the
    /// data file holds, nothing after it. Null when the journal is not one, or lists no whole video sample; both
    /// files are then left as they are. On success the file is at <paramref name="finalPath"/> (or the next free
    /// name) and the journal is gone.
    /// </summary>
    public static RecoveryResult? Recover(string dataPath, string idxPath, string finalPath)
    {
        (VideoTrackDesc video, List<AudioTrackDesc> audio, long origin, bool aligned, long dataStart) head;
        var records = new List<byte[]>();
        using (var i = OpenAlone(idxPath))
        {
            if (ReadJournalHeader(i) is not { } h) return null;
            head = h;
            long dataLength = new FileInfo(dataPath).Length;
            long expected = 0;
            var record = new byte[RecordSize];
            // Records are taken while they are whole, sealed, in sequence and backed by data in the file.
            while (i.ReadAtLeast(record, RecordSize, false) == RecordSize)
            {
                if (BinaryPrimitives.ReadUInt16LittleEndian(record.AsSpan(2)) != RecordCheck(record)) break;
                int track = record[0];
                uint size = BinaryPrimitives.ReadUInt32LittleEndian(record.AsSpan(20));
                long offset = BinaryPrimitives.ReadInt64LittleEndian(record.AsSpan(24));
                if (track > head.audio.Count || offset != expected || head.dataStart + offset + size > dataLength) break;
                expected += size;
                records.Add((byte[])record.Clone());
            }
        }
        if (!records.Any(r => r[0] == 0)) return null;

        long originalLength = new FileInfo(dataPath).Length;
        var m = new Mp4Muxer(finalPath, dataPath, head.video, head.audio, head.origin, head.aligned, true, true);
        long duration100ns;
        try
        {
            foreach (var r in records)
            {
                long pts = BinaryPrimitives.ReadInt64LittleEndian(r.AsSpan(4));
                long dts = BinaryPrimitives.ReadInt64LittleEndian(r.AsSpan(12));
                uint size = BinaryPrimitives.ReadUInt32LittleEndian(r.AsSpan(20));
                if (r[0] == 0) { m.NoteVideo(pts, dts, (r[1] & 1) != 0); m.AppendIndexOnly(m._video, size); }
                else { var t = m._audio[r[0] - 1]; NoteAudio(t, pts); m.AppendIndexOnly(t, size); }
            }
            var moov = m.BuildProgressiveMoov(m._dataStart, out _, out duration100ns);
            long movieEnd = m._dataStart + m._payload;
            // Whatever lies past the last whole sample (a torn one, an earlier moov) is not data.
            m._temp.SetLength(movieEnd);
            m.WriteFileHead((ulong)(m._payload + 16));
            m._temp.Position = movieEnd;
            m._temp.Write(moov);
            m._temp.Flush(true);
        }
        finally { m._finished = true; m._temp.Dispose(); }

        string path;
        try { path = MoveUnique(dataPath, finalPath); }
        catch
        {
            // The data file goes back to its length, so the sample torn at its end stays torn for the next try.
            try { using var data = new FileStream(dataPath, FileMode.Open, FileAccess.Write, FileShare.None); data.SetLength(originalLength); } catch { }
            throw;
        }
        try { File.Delete(idxPath); } catch { }
        return new RecoveryResult(path, duration100ns, new FileInfo(path).Length, m.WrittenAudioTracks,
            records.Count(r => r[0] == 0));
    }
}
