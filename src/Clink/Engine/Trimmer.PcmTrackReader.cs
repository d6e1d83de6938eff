using Clink.Native;
using Windows.Win32;
using Windows.Win32.Media.MediaFoundation;
using Windows.Win32.System.Com.StructuredStorage;
using Windows.Win32.System.Variant;

namespace Clink.Engine;

internal static partial class Trimmer
{
    internal sealed partial class PcmTrackReader
    {
        /// <summary>
        /// Reads one audio stream of <paramref name="path"/> as 48 kHz stereo float, placed on the clip's timeline:
        /// the stream's samples sit <paramref name="offset"/> frames late, reading starts at frame
        /// <paramref name="start"/> and stops a second past frame <paramref name="end"/>.
        /// </summary>
        public unsafe PcmTrackReader(string path, uint stream, long offset, long start, long end)
        {
            Mf.EnsureStarted();
            _stream = stream;
            _offset = offset;
            _end = end;
            _next = start;
            _reader = ClipSource.Open(path, null, out _owner);
            try
            {
                _reader->SetStreamSelection(AllStreams, false);
                Check(_reader->SetStreamSelection(stream, true), "SetStreamSelection(audio)");
                var mt = Mf.CreateMediaType();
                try
                {
                    var a = (IMFAttributes*)mt;
                    Mf.SetGuid(a, PInvoke.MF_MT_MAJOR_TYPE, PInvoke.MFMediaType_Audio);
                    Mf.SetGuid(a, PInvoke.MF_MT_SUBTYPE, PInvoke.MFAudioFormat_Float);
                    Mf.SetU32(a, PInvoke.MF_MT_AUDIO_SAMPLES_PER_SECOND, Rate);
                    Mf.SetU32(a, PInvoke.MF_MT_AUDIO_NUM_CHANNELS, 2);
                    Mf.SetU32(a, PInvoke.MF_MT_AUDIO_BITS_PER_SAMPLE, 32);
                    Mf.SetU32(a, PInvoke.MF_MT_AUDIO_BLOCK_ALIGNMENT, 8);
                    Mf.SetU32(a, PInvoke.MF_MT_AUDIO_AVG_BYTES_PER_SECOND, Rate * 8);
                    Check(_reader->SetCurrentMediaType(stream, null, mt), "SetCurrentMediaType(float)");
                }
                finally { mt->Release(); }
                // A start inside the stream seeks there, a little early so the first frames wanted are decoded.
                long from = start - offset - Rate / 10;
                if (from > 0)
                {
                    var at = new PROPVARIANT();
                    at.Anonymous.Anonymous.vt = VARENUM.VT_I8;
                    at.Anonymous.Anonymous.Anonymous.hVal = from * 10_000_000 / Rate;
                    var format = Guid.Empty;
                    Check(_reader->SetCurrentPosition(&format, &at), "SetCurrentPosition");
                }
            }
            catch { Dispose(); throw; }
        }
    }
}
