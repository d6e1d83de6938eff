using Clink.Native;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.Media.MediaFoundation;

namespace Clink.Encode;

sealed class VideoTrackDesc
{
    // H.264 stays "avc1"; an HEVC encoder gets "hvc1" rather than "hev1": the parameter sets arrive
    // out of band in hvcC, which is exactly the configuration the hvc1 sample entry requires.
    public bool Hevc { get => Codec == "hevc"; set => Codec = value ? "hevc" : Codec == "hevc" ? "h264" : Codec; }
    // AV1 gets an av01 sample entry with an av1C box.
    public bool Av1 => Codec == "av1";
    public string SampleEntry => Av1 ? "av01" : Hevc ? "hvc1" : "avc1";
    public string ConfigBox => Av1 ? "av1C" : Hevc ? "hvcC" : "avcC";
    public string Codec = "h264";
    public byte[] CodecConfig = Array.Empty<byte>();
    /// <summary>
    /// 90000 ticks per second, so timestamps on this track are in 90 kHz units.
    /// </summary>
    public int Timescale = 90000;
    public int Width, Height;
}

sealed class AudioTrackDesc
{
    public string Name = "Audio";
    public byte[] AudioSpecificConfig = Array.Empty<byte>();
    public int SampleRate = 48000;
    public int Channels = 2;
    public int Bitrate = 192000;
    /// <summary>
    /// 1024 samples per frame at 48000 Hz is about 21.3 ms per frame.
    /// </summary>
    public int SamplesPerFrame = AacEncoder.FrameSamples;
}

// The encoder's search, its output and its teardown (the rest is in VideoEncoder.Streaming.cs).
internal sealed partial class VideoEncoder
{
    /// <summary>
    /// The friendly name of the first hardware encoder Media Foundation lists for the subtype on the
    /// adapter with <paramref name="adapter"/> (any adapter when null; MFTEnum2 with
    /// MFT_ENUM_ADAPTER_LUID), or null when there is none. With <paramref name="mft"/>, the first of
    /// them that activates is handed out there, named: the encoder must belong to the GPU of the
    /// device it is given (MFT_MESSAGE_SET_D3D_MANAGER). The codec probe (Capabilities) only names it.
    /// </summary>
    internal static unsafe string? FindHardwareEncoder(Guid subtype, LUID? adapter, IMFTransform** mft = null)
    {
        var output = new MFT_REGISTER_TYPE_INFO { guidMajorType = PInvoke.MFMediaType_Video, guidSubtype = subtype };
        IMFAttributes* attributes = null;
        IMFActivate** list = null;
        uint count = 0;
        try
        {
            if (adapter is { } luid)
            {
                ComUtil.Check(PInvoke.MFCreateAttributes(&attributes, 1), "MFCreateAttributes");
                var key = PInvoke.MFT_ENUM_ADAPTER_LUID;
                ComUtil.Check(attributes->SetBlob(&key, (byte*)&luid, (uint)sizeof(LUID)), "SetBlob(MFT_ENUM_ADAPTER_LUID)");
            }
            ComUtil.Check(PInvoke.MFTEnum2Native(PInvoke.MFT_CATEGORY_VIDEO_ENCODER,
                (uint)(MFT_ENUM_FLAG.MFT_ENUM_FLAG_HARDWARE | MFT_ENUM_FLAG.MFT_ENUM_FLAG_SORTANDFILTER),
                null, &output, attributes, &list, &count), "MFTEnum2");
            for (uint i = 0; i < count; i++)
            {
                var found = GetString((IMFAttributes*)list[i], PInvoke.MFT_FRIENDLY_NAME_Attribute) ?? "hardware encoder";
                if (mft == null) return found;
                var iid = typeof(IMFTransform).GUID;
                void* activated;
                var hr = list[i]->ActivateObject(&iid, &activated);
                if (hr.Succeeded) { *mft = (IMFTransform*)activated; return found; }
                Log.Warn($"Video encoder {found} could not be activated: 0x{(uint)hr.Value:X8}");
            }
            return null;
        }
        finally
        {
            for (uint i = 0; i < count; i++) list[i]->Release();
            if (list != null) PInvoke.CoTaskMemFree(list);
            if (attributes != null) attributes->Release();
        }
    }

    /// <summary>One METransformHaveOutput: the frame goes to <see cref="OnOutput"/>.</summary>
    private unsafe void DrainOutput()
    {
        var hr = Mf.ProcessOutput(_mft, _providesSamples, _outputSize, out var sample);
        if (hr == HRESULT.MF_E_TRANSFORM_STREAM_CHANGE)
        {
            // The encoder renegotiated its output: take its new type and the parameter sets in it.
            IMFMediaType* type;
            if (_mft->GetOutputAvailableType(0, 0, &type).Succeeded)
            {
                _mft->SetOutputType(0, type, 0);
                type->Release();
            }
            RefreshSequenceHeader();
            return;
        }
        if (hr.Failed)
        {
            if (hr != HRESULT.MF_E_TRANSFORM_NEED_MORE_INPUT)
            {
                Log.Warn($"ProcessOutput failed 0x{(uint)hr.Value:X8}");
                if (_options.Blocking) Interlocked.Increment(ref OutputFailures);
            }
            return;
        }
        try
        {
            long pts = 0;
            sample->GetSampleTime(&pts);
            var attrs = (IMFAttributes*)sample;
            bool key = Mf.GetU32(attrs, PInvoke.MFSampleExtension_CleanPoint, 0) != 0;
            if (Mf.GetU64(attrs, PInvoke.MFSampleExtension_DecodeTimestamp, ulong.MaxValue) != ulong.MaxValue)
                Interlocked.Increment(ref OutputsWithDts);
            var data = Mf.ReadSampleBytes(sample);
            if (SequenceHeader == null) RefreshSequenceHeader();
            if (_cfg.Av1) key = InspectAv1(data, key);
            Interlocked.Increment(ref FramesOut);
            OnOutput?.Invoke(pts, key, data);
        }
        finally { sample->Release(); }
    }

    private static unsafe void SetCodecApiU32(ICodecAPI* api, Guid key, uint value)
    {
        int hr = new ComCodecApiPort(api).SetU32(key, value);
        if (hr < 0) Log.Warn($"ICodecAPI {key} = {value} refused: 0x{(uint)hr:X8}");
    }

    private static unsafe void SetCodecApiBool(ICodecAPI* api, Guid key, bool value)
    {
        int hr = new ComCodecApiPort(api).SetBool(key, value);
        if (hr < 0) Log.Warn($"ICodecAPI {key} = {value} refused: 0x{(uint)hr:X8}");
    }

    /// <summary>Stops the event loop and releases the transform, the allocator and what is still queued.</summary>
    public unsafe void Dispose()
    {
        _stop = true;
        if (_mft != null)
        {
            try { _mft->ProcessMessage(MFT_MESSAGE_TYPE.MFT_MESSAGE_NOTIFY_END_STREAMING, 0); } catch { }
            // Shutting the transform down ends a GetEvent that is waiting in the event loop.
            var shutdown = ComUtil.TryQuery<IMFShutdown>(_mft);
            if (shutdown != null) { shutdown->Shutdown(); ComUtil.Release(ref shutdown); }
        }
        _thread?.Join(2000);
        _thread = null;
        lock (_lock)
            while (_pending.Count > 0) ((IMFSample*)_pending.Dequeue())->Release();
        ComUtil.Release(ref _alloc);
        ComUtil.Release(ref _inputType);
        ComUtil.Release(ref _gen);
        ComUtil.Release(ref _mft);
        _drained.Dispose();
    }
}
