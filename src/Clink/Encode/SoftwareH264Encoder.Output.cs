/*
 * Creates Microsoft's software H.264 encoder in process, opens it with the clip's size, rate,
 * bitrate and keyframe spacing, and collects its encoded frames. After each call into the encoder,
 * Drain pulls out every ready frame into the sample list. When the encoder reports an output
 * format change, Drain re-reads the output type and the sequence header. The ICodecAPI setters log
 * a refused setting instead of throwing.
 */
using Clink.Engine;
using Clink.Native;

using Windows.Win32.Foundation;
using Windows.Win32.Media.MediaFoundation;
using static Windows.Win32.PInvoke;

namespace Clink.Encode;

// The software encoder's creation and its output (the setup is in SoftwareH264Encoder.cs).
internal sealed partial class SoftwareH264Encoder
{
    private static readonly Guid CLSID_MSH264EncoderMFT = new("6CA50344-051A-4DED-9779-A43305165E35");

    /// <summary>Microsoft's software H.264 encoder, for frames made on the CPU (sample clips).</summary>
    public unsafe SoftwareH264Encoder(int width, int height, uint fps, uint bitrateBps, double gopSeconds)
    {
        Mf.EnsureStarted();
        // Frame length in 100 ns units, by integer division: 30 fps gives 10,000,000 / 30 =
        // 333,333.
        _frameDuration = 10_000_000L / fps;
        // One frame with a full-size plane plus half as many bytes again: 1920×1080 gives
        // 3,110,400.
        _frameBytes = width * height * 3 / 2;
        SequenceHeader = [];
        EncoderName = "Microsoft H.264 encoder (software)";
        var clsid = CLSID_MSH264EncoderMFT;
        var iid = typeof(IMFTransform).GUID;
        void* ptr;
        ComUtil.Check(CoCreateInstance(&clsid, null, Windows.Win32.System.Com.CLSCTX.CLSCTX_INPROC_SERVER, &iid, &ptr),
            "CoCreateInstance(H.264 encoder)");
        _mft = (IMFTransform*)ptr;
        // If Open throws, Dispose releases the encoder created above before the exception goes on.
        try { Open(width, height, fps, bitrateBps, gopSeconds); }
        catch { Dispose(); throw; }
    }

    /// <summary>Takes every frame the encoder has ready, following a format change a few times at most.</summary>
    private unsafe void Drain()
    {
        // Runs until the encoder asks for more input; every other failure throws.
        for (int changes = 0; ;)
        {
            var hr = Mf.ProcessOutput(_mft, _providesSamples, _outputSize, out var sample);
            if (hr == HRESULT.MF_E_TRANSFORM_NEED_MORE_INPUT) return;
            if (hr == HRESULT.MF_E_TRANSFORM_STREAM_CHANGE)
            {
                // The cap stops an encoder that keeps reporting a change from looping forever.
                if (++changes > MaxFormatChanges) throw new InvalidOperationException("The H.264 encoder kept changing its output format");
                IMFMediaType* type;
                ComUtil.Check(_mft->GetOutputAvailableType(0, 0, &type), "GetOutputAvailableType");
                // The type is released whether or not SetOutputType succeeds.
                try { ComUtil.Check(_mft->SetOutputType(0, type, 0), "SetOutputType"); }
                finally { type->Release(); }
                // A new output format may carry a new sequence header.
                RefreshSequenceHeader();
                continue;
            }
            ComUtil.Check(hr, "ProcessOutput");
            try
            {
                long pts;
                sample->GetSampleTime(&pts);
                // A sample without the clean-point attribute reads as 0, so it is not marked a
                // keyframe.
                bool key = Mf.GetU32((IMFAttributes*)sample, MFSampleExtension_CleanPoint, 0) != 0;
                _samples.Add(new VideoSample { Pts = pts, Keyframe = key, Data = Mf.ReadSampleBytes(sample) });
            }
            finally { sample->Release(); }
        }
    }

    private static unsafe void SetU32(ICodecAPI* api, Guid key, uint value)
    {
        int hr = new ComCodecApiPort(api).SetU32(key, value);
        // A negative HRESULT is a refusal; it is logged and the encoder goes on without the
        // setting.
        if (hr < 0) Log.Warn($"H.264 encoder: ICodecAPI {key} = {value} refused: 0x{(uint)hr:X8}");
    }

    private static unsafe void SetBool(ICodecAPI* api, Guid key, bool value)
    {
        int hr = new ComCodecApiPort(api).SetBool(key, value);
        if (hr < 0) Log.Warn($"H.264 encoder: ICodecAPI {key} = {value} refused: 0x{(uint)hr:X8}");
    }
}
