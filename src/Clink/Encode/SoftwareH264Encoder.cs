/*
 * Encodes raw NV12 frames to H.264 through a Media Foundation transform held in _mft. Open sets
 * the output type, then the input type, then optional codec settings, reads the stream info and
 * sends the streaming-start messages. Each Encode call feeds one frame and then calls Drain.
 * Finish ends the stream, drains again and returns the _samples list. SequenceHeader is read at
 * Open and again in Finish if still unset, and Dispose ends streaming and releases the transform.
 */
using System;

using Clink.Native;

using Windows.Win32.Foundation;
using Windows.Win32.Media.MediaFoundation;
using static Windows.Win32.PInvoke;

namespace Clink.Encode;

/// <summary>
/// In-process software H.264 for the replay/clip path, and the fallback whenever the GPU encoder fails.
/// </summary>
internal sealed partial class SoftwareH264Encoder : IDisposable
{
    /// <summary>
    /// Every method dereferences this without a null check except Dispose, which does nothing when
    /// it is null.
    /// </summary>
    private unsafe IMFTransform* _mft;
    private readonly long _frameDuration;
    /// <summary>
    /// Encode rejects any frame whose length differs; for NV12 this is width*height*3/2, so
    /// 1920x1080 gives 3,110,400 bytes.
    /// </summary>
    private readonly int _frameBytes;
    private uint _outputSize;
    private bool _providesSamples;

    private readonly System.Collections.Generic.List<Clink.Engine.VideoSample> _samples = new();

    public byte[] SequenceHeader { get; private set; }
    public string EncoderName { get; private set; }

    private const int MaxFormatChanges = 3;

    /// <summary>
    /// The output type is set before the input type because the H.264 encoder transform accepts an
    /// input type only after its output type is set.
    /// </summary>
    private unsafe void Open(int width, int height, uint fps, uint bitrateBps, double gopSeconds)
    {
        IMFMediaType* output = Mf.CreateMediaType();
        try
        {
            IMFAttributes* a = (IMFAttributes*)output;
            Mf.SetGuid(a, MF_MT_MAJOR_TYPE, MFMediaType_Video);
            Mf.SetGuid(a, MF_MT_SUBTYPE, MFVideoFormat_H264);
            Mf.SetU32(a, MF_MT_AVG_BITRATE, bitrateBps);
            Mf.SetSize(a, MF_MT_FRAME_SIZE, (uint)width, (uint)height);
            Mf.SetRatio(a, MF_MT_FRAME_RATE, fps, 1);
            // Progressive, square pixels, Main profile.
            Mf.SetU32(a, MF_MT_INTERLACE_MODE, (uint)MFVideoInterlaceMode.MFVideoInterlace_Progressive);
            Mf.SetRatio(a, MF_MT_PIXEL_ASPECT_RATIO, 1, 1);
            Mf.SetU32(a, MF_MT_MPEG2_PROFILE, (uint)eAVEncH264VProfile.eAVEncH264VProfile_Main);
            ComUtil.Check(_mft->SetOutputType(0, output, 0), "SetOutputType");
        }
        finally { output->Release(); }

        IMFMediaType* input = Mf.CreateMediaType();
        try
        {
            IMFAttributes* a = (IMFAttributes*)input;
            Mf.SetGuid(a, MF_MT_MAJOR_TYPE, MFMediaType_Video);
            Mf.SetGuid(a, MF_MT_SUBTYPE, MFVideoFormat_NV12);
            Mf.SetSize(a, MF_MT_FRAME_SIZE, (uint)width, (uint)height);
            Mf.SetRatio(a, MF_MT_FRAME_RATE, fps, 1);
            // Must match the capturer.
            Mf.SetU32(a, MF_MT_INTERLACE_MODE, (uint)MFVideoInterlaceMode.MFVideoInterlace_Progressive);
            Mf.SetRatio(a, MF_MT_PIXEL_ASPECT_RATIO, 1, 1);
            Mf.SetU32(a, MF_MT_VIDEO_NOMINAL_RANGE, (uint)MFNominalRange.MFNominalRange_16_235);
            Mf.SetU32(a, MF_MT_YUV_MATRIX, (uint)MFVideoTransferMatrix.MFVideoTransferMatrix_BT709);
            Mf.SetU32(a, MF_MT_VIDEO_PRIMARIES, (uint)MFVideoPrimaries.MFVideoPrimaries_BT709);
            Mf.SetU32(a, MF_MT_TRANSFER_FUNCTION, (uint)MFVideoTransferFunction.MFVideoTransFunc_709);
            ComUtil.Check(_mft->SetInputType(0, input, 0), "SetInputType(NV12)");
        }
        finally { input->Release(); }

        // The codec settings are optional: a transform without ICodecAPI keeps its defaults and
        // Open carries on.
        ICodecAPI* api = ComUtil.TryQuery<ICodecAPI>(_mft);
        if (api != null)
        {
            // The GOP size is fps*gopSeconds rounded, so 30 fps and 2 s give 60 frames, while 30
            // fps and 0.01 s round to 0 and are raised to 1.
            try
            {
                // GOP length in frames, at least one.
                SetU32(api, KnownGuids.CODECAPI_AVEncMPVGOPSize, (uint)Math.Max(1, Math.Round(fps * gopSeconds)));
                SetU32(api, KnownGuids.CODECAPI_AVEncMPVDefaultBPictureCount, 0); // no B frames, which also removes the reorder buffer.
                // Speed over quality.
                SetU32(api, KnownGuids.CODECAPI_AVEncCommonQualityVsSpeed, 100);
                SetBool(api, KnownGuids.CODECAPI_AVLowLatencyMode, true);
            }
            finally { api->Release(); }
        }

        MFT_OUTPUT_STREAM_INFO info;
        ComUtil.Check(_mft->GetOutputStreamInfo(0, &info), "GetOutputStreamInfo");
        // Either flag means the transform can allocate its own output samples.
        _providesSamples = (info.dwFlags & (uint)(MFT_OUTPUT_STREAM_INFO_FLAGS.MFT_OUTPUT_STREAM_PROVIDES_SAMPLES | MFT_OUTPUT_STREAM_INFO_FLAGS.MFT_OUTPUT_STREAM_CAN_PROVIDE_SAMPLES)) != 0;
        // A cbSize of 0 means no size is reported, so a 4,194,304-byte buffer size is used
        // instead.
        _outputSize = info.cbSize > 0 ? info.cbSize : 4 * 1024 * 1024;

        // Both messages are sent before any ProcessInput call.
        ComUtil.Check(_mft->ProcessMessage(MFT_MESSAGE_TYPE.MFT_MESSAGE_NOTIFY_BEGIN_STREAMING, 0), "NOTIFY_BEGIN_STREAMING");
        ComUtil.Check(_mft->ProcessMessage(MFT_MESSAGE_TYPE.MFT_MESSAGE_NOTIFY_START_OF_STREAM, 0), "NOTIFY_START_OF_STREAM");

        // The header may not exist yet at this point, which is why Finish tries again.
        RefreshSequenceHeader();
    }

    /// <summary>Encodes one NV12 frame.</summary>
    /// <param name="nv12">The raw NV12 frame.</param>
    /// <param name="pts100ns">Presentation time in 100 ns units.</param>
    public unsafe void Encode(ReadOnlySpan<byte> nv12, long pts100ns)
    {
        if (nv12.Length != _frameBytes)
            throw new ArgumentException($"an NV12 frame is {_frameBytes} bytes, got {nv12.Length}");

        IMFSample* sample = Mf.CreateMemorySample(nv12, pts100ns, _frameDuration);
        try
        {
            // A second MF_E_NOTACCEPTING after the drain is not retried; it goes to ComUtil.Check
            // with any other failure.
            HRESULT hr = _mft->ProcessInput(0, sample, 0);
            // Backpressure: drain and retry once if the encoder has filled its queue.
            if (hr == HRESULT.MF_E_NOTACCEPTING)
            {
                Drain();
                hr = _mft->ProcessInput(0, sample, 0);
            }
            ComUtil.Check(hr, "ProcessInput");
        }
        finally { sample->Release(); }

        // Draining after every frame keeps output from piling up inside the transform between
        // calls.
        Drain();
    }

    /// <summary>Ends the stream and drains every remaining output sample.</summary>
    /// <returns>The output samples, ready to write out in order.</returns>
    public unsafe System.Collections.Generic.List<Clink.Engine.VideoSample> Finish()
    {
        // These HRESULTs are ignored, so the final Drain still runs if either message fails.
        _mft->ProcessMessage(MFT_MESSAGE_TYPE.MFT_MESSAGE_NOTIFY_END_OF_STREAM, 0);
        _mft->ProcessMessage(MFT_MESSAGE_TYPE.MFT_MESSAGE_COMMAND_DRAIN, 0);
        Drain();
        // Read the sequence header from the output type if it was not available earlier.
        if (SequenceHeader is null) RefreshSequenceHeader();
        // This returns the field itself, not a copy.
        return _samples;
    }

    private unsafe void RefreshSequenceHeader()
    {
        IMFMediaType* type;
        // Without a current output type the method returns and leaves SequenceHeader as it was.
        if (_mft->GetOutputCurrentType(0, &type).Failed) return;
        try
        {
            byte[] header = Mf.GetBlob((IMFAttributes*)type, MF_MT_MPEG_SEQUENCE_HEADER);
            // An empty or missing blob never replaces a header found earlier.
            if (header is { Length: > 0 }) SequenceHeader = header;
        }
        finally { type->Release(); }
    }

    public unsafe void Dispose()
    {
        if (_mft == null) return;
        // Any exception here is swallowed so that the release below still runs.
        try { _mft->ProcessMessage(MFT_MESSAGE_TYPE.MFT_MESSAGE_NOTIFY_END_STREAMING, 0); }
        catch { }
        ComUtil.Release(ref _mft);
    }
}
