/*
 * Wraps a Media Foundation AAC encoder transform. The constructor creates the transform, sets
 * 16-bit PCM input and raw AAC output types, reads the AudioSpecificConfig from the negotiated
 * output type, sizes output buffers and signals the start of streaming. Encode wraps each PCM
 * chunk in a timed sample and feeds it to the transform, then Drain pulls every ready frame until
 * the transform asks for more input. The transform pointer and buffer size are set once in the
 * constructor and shared by both methods; Dispose releases the transform.
 */
using Clink.Native;
using Windows.Win32.Foundation;
using Media = Windows.Win32.Media.MediaFoundation;
using static Windows.Win32.PInvoke;

namespace Clink.Encode;

/// <summary>AAC-LC audio encoder (Microsoft AAC encoder MFT).</summary>
internal sealed unsafe partial class AacEncoder : IDisposable
{
    /// <summary>
    /// Owned COM pointer, created in the constructor and released by Dispose; Encode must not run
    /// after Dispose.
    /// </summary>
    private Media.IMFTransform* _mft;
    /// <summary>
    /// Buffer size in bytes passed to each ProcessOutput call.
    /// </summary>
    private uint _outSize;
    public const int FrameSamples = 1024;
    public int SampleRate { get; }
    public int Channels { get; }
    public int BytesPerSecond { get; }
    public byte[] AudioSpecificConfig { get; private set; } = [0x11, 0x90]; // fallback: AAC-LC, 48k, stereo

    private static readonly Guid CLSID_AACMFTEncoder = new("93AF0C51-2275-45D2-A35B-F2BA21CAED00");

    public AacEncoder(int sampleRate = 48000, int channels = 2, int bytesPerSecond = 24000)
    {
        // Media Foundation must be running before CoCreateInstance and media type creation.
        Mf.EnsureStarted();
        SampleRate = sampleRate;
        Channels = channels;
        BytesPerSecond = bytesPerSecond;

        var clsid = CLSID_AACMFTEncoder;
        var iid = Media.IMFTransform.IID_Guid;
        void* ptr;
        ComUtil.Check(CoCreateInstance(&clsid, null, Windows.Win32.System.Com.CLSCTX.CLSCTX_INPROC_SERVER, &iid, &ptr),
            "CoCreateInstance(AAC encoder)");
        _mft = (Media.IMFTransform*)ptr;

        Media.IMFMediaType* inType = Mf.CreateMediaType();
        Media.IMFMediaType* outType = Mf.CreateMediaType();
        try
        {
            Media.IMFAttributes* ia = (Media.IMFAttributes*)inType;
            Mf.SetGuid(ia, MF_MT_MAJOR_TYPE, MFMediaType_Audio);
            Mf.SetGuid(ia, MF_MT_SUBTYPE, MFAudioFormat_PCM);
            Mf.SetU32(ia, MF_MT_AUDIO_BITS_PER_SAMPLE, 16);
            Mf.SetU32(ia, MF_MT_AUDIO_SAMPLES_PER_SECOND, (uint)sampleRate);
            Mf.SetU32(ia, MF_MT_AUDIO_NUM_CHANNELS, (uint)channels);
            // One frame holds one 16-bit value per channel, so stereo at 48000 Hz gives 4 bytes
            // per frame and 192000 bytes per second.
            Mf.SetU32(ia, MF_MT_AUDIO_BLOCK_ALIGNMENT, (uint)(2 * channels));
            Mf.SetU32(ia, MF_MT_AUDIO_AVG_BYTES_PER_SECOND, (uint)(2 * channels * sampleRate));
            Mf.SetU32(ia, MF_MT_ALL_SAMPLES_INDEPENDENT, 1);

            Media.IMFAttributes* oa = (Media.IMFAttributes*)outType;
            Mf.SetGuid(oa, MF_MT_MAJOR_TYPE, MFMediaType_Audio);
            Mf.SetGuid(oa, MF_MT_SUBTYPE, MFAudioFormat_AAC);
            Mf.SetU32(oa, MF_MT_AUDIO_BITS_PER_SAMPLE, 16);
            Mf.SetU32(oa, MF_MT_AUDIO_SAMPLES_PER_SECOND, (uint)sampleRate);
            Mf.SetU32(oa, MF_MT_AUDIO_NUM_CHANNELS, (uint)channels);
            Mf.SetU32(oa, MF_MT_AUDIO_AVG_BYTES_PER_SECOND, (uint)bytesPerSecond);
            Mf.SetU32(oa, MF_MT_AAC_PAYLOAD_TYPE, 0); // raw AAC (no ADTS)
            Mf.SetU32(oa, MF_MT_AAC_AUDIO_PROFILE_LEVEL_INDICATION, 0x29);

            // The output type is set only if the input type succeeds. If either call fails, both
            // are retried in reverse order, and a second failure throws through ComUtil.Check.
            HRESULT hr = _mft->SetInputType(0, inType, 0);
            if (hr.Succeeded) hr = _mft->SetOutputType(0, outType, 0);
            if (hr.Failed)
            {
                // Some MS AAC MFTs want output set before input; retry reversed.
                ComUtil.Check(_mft->SetOutputType(0, outType, 0), "AAC SetOutputType");
                ComUtil.Check(_mft->SetInputType(0, inType, 0), "AAC SetInputType");
            }
        }
        finally
        {
            inType->Release();
            outType->Release();
        }

        // Pull the negotiated AudioSpecificConfig (AACInfo blob) from the output type.
        Media.IMFMediaType* cur;
        if (_mft->GetOutputCurrentType(0, &cur).Succeeded)
        {
            try
            {
                var blob = Mf.GetBlob((Media.IMFAttributes*)cur, MF_MT_USER_DATA);
                // The first 12 bytes of the user data are skipped and the rest is kept. A missing
                // blob, or one of 12 bytes or fewer, leaves the fallback config in place.
                if (blob != null && blob.Length > 12) AudioSpecificConfig = blob.AsSpan(12).ToArray();
            }
            finally
            {
                cur->Release();
            }
        }

        Media.MFT_OUTPUT_STREAM_INFO osi;
        ComUtil.Check(_mft->GetOutputStreamInfo(0, &osi), "AAC GetOutputStreamInfo");
        // A reported size of zero falls back to 8192 bytes.
        _outSize = osi.cbSize > 0 ? osi.cbSize : 8192;

        // The results of both messages are ignored.
        _mft->ProcessMessage(Media.MFT_MESSAGE_TYPE.MFT_MESSAGE_NOTIFY_BEGIN_STREAMING, 0);
        _mft->ProcessMessage(Media.MFT_MESSAGE_TYPE.MFT_MESSAGE_NOTIFY_START_OF_STREAM, 0);
    }

    /// <summary>pcm16 interleaved, Channels*2 bytes per frame; pts relative to session start (100 ns).</summary>
    public void Encode(ReadOnlySpan<byte> pcm16, long pts100ns, Action<long, byte[]?> onFrame)
    {
        // Division by the frame size comes first, so trailing partial-frame bytes are dropped. For
        // example, 4096 stereo bytes give 1024 frames, and 1024 × 10,000,000 / 48000 gives 213333
        // after integer division.
        long dur100 = (long)pcm16.Length / (2 * Channels) * 10_000_000L / SampleRate;
        Media.IMFSample* sample = Mf.CreateMemorySample(pcm16, pts100ns, dur100);
        try
        {
            HRESULT hr = _mft->ProcessInput(0, sample, 0);
            // A rejected chunk is logged and dropped, and no drain happens for it.
            if (hr.Failed) { Log.Warn($"AAC ProcessInput failed 0x{(uint)hr.Value:X8}"); return; }
        }
        finally
        {
            sample->Release();
        }
        // Drains after every input so frames do not pile up inside the transform.
        Drain(onFrame);
    }

    /// <summary>Hands every encoded frame the transform has ready to <paramref name="onFrame"/>, with its time.</summary>
    private void Drain(Action<long, byte[]?> onFrame)
    {
        while (true)
        {
            // The AAC encoder takes the caller's output samples.
            HRESULT hr = Mf.ProcessOutput(_mft, false, _outSize, out var sample);
            // Needing more input is the normal way the loop ends. Any other failure is logged and
            // also ends the loop.
            if (hr == HRESULT.MF_E_TRANSFORM_NEED_MORE_INPUT) return;
            if (hr.Failed) { Log.Warn($"AAC ProcessOutput failed 0x{(uint)hr.Value:X8}"); return; }
            try
            {
                long pts;
                sample->GetSampleTime(&pts);
                // The sample is released right after the callback, so the callback receives only
                // the time and the bytes.
                onFrame(pts, Mf.ReadSampleBytes(sample));
            }
            finally { sample->Release(); }
        }
    }

    public void Dispose() => ComUtil.Release(ref _mft);
}
