using System.Runtime.InteropServices;
using Clink.Native;
using Windows.Win32;
using Windows.Win32.Media.MediaFoundation;
using Windows.Win32.System.Com;
using Windows.Win32.System.Com.StructuredStorage;
using Windows.Win32.System.Variant;

namespace Clink.Engine;

// The readers behind ClipSource: one over the edit-list-free stream, and the probe clip's readings.
internal static partial class ClipSource
{
    /// <summary>A source reader over <paramref name="stream"/>, handed to Media Foundation as an IStream.</summary>
    private static unsafe IMFSourceReader* ReaderOn(EditListFreeStream stream, IMFAttributes* attrs)
    {
        var unknown = ClinkComWrappers.Instance.GetOrCreateComInterfaceForObject(stream, CreateComInterfaceFlags.None);
        IStream* com = null;
        IMFByteStream* bytes = null;
        try
        {
            com = ComUtil.Query<IStream>((void*)unknown, "QI IStream");
            ComUtil.Check(PInvoke.MFCreateMFByteStreamOnStream(com, &bytes), "MFCreateMFByteStreamOnStream");
            IMFSourceReader* reader;
            ComUtil.Check(PInvoke.MFCreateSourceReaderFromByteStream(bytes, attrs, &reader), "MFCreateSourceReaderFromByteStream");
            return reader;
        }
        finally
        {
            ComUtil.Release(ref bytes);
            ComUtil.Release(ref com);
            Marshal.Release(unknown);
        }
    }

    /// <summary>
    /// The first three sample times of each audio stream of the probe clip, read as stored or through
    /// <see cref="Open(string, IMFAttributes*, out IDisposable?, bool)"/> with the edit lists hidden, and, when
    /// asked, where each stream is found after a seek to <see cref="SeekTo"/>.
    /// </summary>
    private static unsafe ProbeReading ReadProbe(string probe, bool hidden, bool seek)
    {
        IDisposable? owner = null;
        IMFSourceReader* reader = null;
        try
        {
            if (hidden) reader = Open(probe, null, out owner, hideEditLists: true);
            else ComUtil.Check(PInvoke.MFCreateSourceReaderFromURL(probe, null, &reader), "MFCreateSourceReaderFromURL");
            var streams = Trimmer.AudioStreamsOf(reader);
            // Only the audio streams are read, so no other stream's queue fills up.
            reader->SetStreamSelection(AllStreams, false);
            foreach (var s in streams) reader->SetStreamSelection(s, true);
            var first = new long[streams.Count][];
            for (int i = 0; i < first.Length; i++)
                first[i] = [NextTimestamp(reader, streams[i]), NextTimestamp(reader, streams[i]), NextTimestamp(reader, streams[i])];
            if (!seek) return new ProbeReading(first, []);
            var at = new PROPVARIANT();
            at.Anonymous.Anonymous.vt = VARENUM.VT_I8;
            at.Anonymous.Anonymous.Anonymous.hVal = SeekTo;
            var format = Guid.Empty;
            ComUtil.Check(reader->SetCurrentPosition(&format, &at), "SetCurrentPosition");
            var seeked = new long[streams.Count];
            for (int i = 0; i < seeked.Length; i++) seeked[i] = NextTimestamp(reader, streams[i]);
            return new ProbeReading(first, seeked);
        }
        finally
        {
            if (reader != null) reader->Release();
            owner?.Dispose();
        }
    }
}
