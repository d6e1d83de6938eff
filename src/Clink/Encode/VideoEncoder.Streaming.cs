using System.Runtime.InteropServices;
using Clink.Native;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.Graphics.Direct3D11;
using Windows.Win32.Media.MediaFoundation;
using Windows.Win32.System.Com;

namespace Clink.Encode;

/// <summary>
/// Hardware Media Foundation video encoder fed with D3D11 NV12 frames. Two modes share the MFT/allocator setup:
///
/// Live (<see cref="VideoEncoderOptions.Blocking"/>=false): `MF_LOW_LATENCY` on unless the live tuning turns it
/// off, frames dropped when the encoder falls behind, and the optional encoder experiments.
///
/// Offline (<see cref="VideoEncoderOptions.Blocking"/>=true): CodecAPI rate control with mean/max bitrate,
/// GOP size, B-pictures, `AVLowLatencyMode` and QualityVsSpeed from the offline settings; inputs wait
/// instead of being dropped.
/// </summary>
internal sealed partial class VideoEncoder : IDisposable
{
    private readonly D3DDevice _d3d;
    private readonly VideoEncoderConfig _cfg;
    private unsafe IMFTransform* _mft;
    private unsafe IMFMediaEventGenerator* _gen;
    private unsafe IMFVideoSampleAllocatorEx* _alloc;
    private unsafe IMFMediaType* _inputType;
    private Thread? _thread;
    private volatile bool _stop;
    private int _credits;
    private bool _providesSamples;
    private uint _outputSize;
    private readonly long _frameDuration;
    private readonly VideoEncoderOptions _options;

    /// <summary>0 while the event loop is healthy; otherwise the first encoder failure as an HRESULT
    /// (VideoEncoder.Drain/SubmitBlocking/AcquireInputBlocking throw it, so a writer stops instead of
    /// blocking on a drain that can never come).</summary>
    private volatile int _errorStatus;

    private const int MaxPending = 4;

    private OfflineEncoderSettings OfflineSettings => _options.OfflineSettings ?? OfflineEncoderSettings.Default;

    public long FramesIn;
    public long FramesOut;
    public long Dropped;
    /// <summary>ProcessInput calls that failed (offline).</summary>
    public long InputFailures;
    public long OutputFailures;
    public long OutputsWithDts;

    public long FramesInFlight => Interlocked.Read(ref FramesIn) - Interlocked.Read(ref FramesOut);

    /// <summary>What the live experiments actually got applied, null otherwise.</summary>
    public AppliedTuning? Applied { get; private set; }

    /// <summary>The codec sequence header from MF_MT_MPEG_SEQUENCE_HEADER or, for AV1, the Sequence Header OBU.</summary>
    public byte[]? SequenceHeader { get; private set; }

    // ---- offline writer surface (VideoEncoderOptions.Offline) ----

    /// <summary>HEVC at the stream's full resolution (the H.264 ceiling is 4096x4096).</summary>
    public bool Hevc => _cfg.Hevc;

    /// <summary>Experimental AV1.</summary>
    public bool IsAv1 => _cfg.Av1;

    public string Codec => _cfg.Codec;
    public string EncoderName { get; private set; } = "";

    public static Guid SubtypeFor(string codec) => codec switch
    {
        "hevc" => PInvoke.MFVideoFormat_HEVC,
        "av1" => PInvoke.MFVideoFormat_AV1,
        _ => PInvoke.MFVideoFormat_H264
    };

    /// <summary>H.264 encoders stop at 4096x4096.</summary>
    public const uint MaxH264Side = 4096;

    public static bool H264Fits(uint width, uint height) =>
        width <= MaxH264Side && height <= MaxH264Side;

    public unsafe VideoEncoder(D3DDevice d3d, VideoEncoderConfig cfg, VideoEncoderOptions? options = null)
    {
        // Live tuning and a pre-type QualityVsSpeed are applied only when the encoder is not
        // blocking (see NeedsCodecApiBeforeTypes), so an offline encoder rejects them instead of
        // ignoring them.
        if (options is { Blocking: true, LiveTuning: not null })
            throw new ArgumentException("An offline (blocking) encoder cannot take a live encoder tuning", nameof(options));
        if (options is { Blocking: true, QualityVsSpeedBeforeTypes: not null })
            throw new ArgumentException("An offline (blocking) encoder cannot take a QualityVsSpeed before the media types", nameof(options));

        Mf.EnsureStarted();
        _d3d = d3d;
        _cfg = cfg;
        _options = options ?? VideoEncoderOptions.Live;
        // The frame duration is in 100 ns units; for example, 60 fps gives 166,666 per frame.
        // Integer division drops the remainder.
        _frameDuration = 10_000_000L / cfg.Fps;

        if (!cfg.Hevc && !cfg.Av1 && !H264Fits(cfg.Width, cfg.Height))
            throw new InvalidOperationException(
                $"H.264 encoders stop at {MaxH264Side} px per side and the output is {cfg.Width}x{cfg.Height}; pick HEVC or a lower resolution.");
        var outSub = SubtypeFor(cfg.Codec);
        // On the adapter of the device, the capture's GPU: an encoder on another GPU can't take its frames.
        IMFTransform* mft = null;
        var name = FindHardwareEncoder(outSub, _d3d.AdapterLuid, &mft)
            ?? throw new InvalidOperationException("No hardware video encoder for this codec was found.");
        _mft = mft;
        EncoderName = name;
        Log.Info($"Video encoder: {name} ({cfg.CodecName}{(cfg.Av1 ? ", experimental" : "")}) {cfg.Width}x{cfg.Height}@{cfg.Fps} {cfg.BitrateBps / 1e6:0.#} Mbps");

        try
        {
            Open(cfg, outSub);
        }
        catch (Exception e)
        {
            // Dispose releases whatever Open got as far as creating before the exception.
            Dispose();
            throw new InvalidOperationException($"Could not open {name} for {cfg.CodecName} {cfg.Width}x{cfg.Height}@{cfg.Fps}: {e.Message}", e);
        }
    }

    private unsafe void Open(VideoEncoderConfig cfg, Guid outSub)
    {
        IMFAttributes* mftAttr;
        ComUtil.Check(_mft->GetAttributes(&mftAttr), "IMFTransform.GetAttributes");
        try
        {
            // The event loop and credit scheme rely on async MFT events, and input arrives as
            // D3D11 textures, so a sync or non-D3D11 encoder is rejected outright.
            if (Mf.GetU32(mftAttr, PInvoke.MF_TRANSFORM_ASYNC, 0) == 0)
                throw new InvalidOperationException("Encoder is not an async MFT");
            if (Mf.GetU32(mftAttr, PInvoke.MF_SA_D3D11_AWARE, 0) == 0)
                throw new InvalidOperationException("Encoder is not D3D11-aware");
            // An async MFT refuses other calls until it is unlocked.
            Mf.SetU32(mftAttr, PInvoke.MF_TRANSFORM_ASYNC_UNLOCK, 1);
            // Low latency is on by default in live mode unless the tuning says otherwise. Offline,
            // it follows the settings. An encoder that rejects the attribute is tolerated.
            if (_options.Blocking ? OfflineSettings.LowLatency : _options.LiveTuning?.LowLatency ?? true) try { Mf.SetU32(mftAttr, PInvoke.MF_LOW_LATENCY, 1); } catch { }
        }
        finally { mftAttr->Release(); }

        // ---- media types ----
        ComUtil.Check(_mft->ProcessMessage(MFT_MESSAGE_TYPE.MFT_MESSAGE_SET_D3D_MANAGER, (nuint)_d3d.DeviceManager), "MFT_MESSAGE_SET_D3D_MANAGER");

        // Experiments that need CODECAPI_* applied before the types need ICodecAPI on the open-but-untyped MFT.
        if (NeedsCodecApiBeforeTypes(_options))
            ConfigureCodecApiBeforeTypes(_options.LiveTuning);

        var outMt = Mf.CreateMediaType();
        try
        {
            var o = (IMFAttributes*)outMt;
            Mf.SetGuid(o, PInvoke.MF_MT_MAJOR_TYPE, PInvoke.MFMediaType_Video);
            Mf.SetGuid(o, PInvoke.MF_MT_SUBTYPE, outSub);
            Mf.SetU32(o, PInvoke.MF_MT_AVG_BITRATE, cfg.BitrateBps);
            Mf.SetSize(o, PInvoke.MF_MT_FRAME_SIZE, cfg.Width, cfg.Height);
            Mf.SetRatio(o, PInvoke.MF_MT_FRAME_RATE, cfg.Fps, 1);
            Mf.SetU32(o, PInvoke.MF_MT_INTERLACE_MODE, (uint)MFVideoInterlaceMode.MFVideoInterlace_Progressive);
            Mf.SetRatio(o, PInvoke.MF_MT_PIXEL_ASPECT_RATIO, 1, 1);
            var profileKey = PInvoke.MF_MT_MPEG2_PROFILE;
            const uint av1MainProfile = 1; // eAVEncAV1VProfile_Main_420_8
            Mf.SetU32(o, profileKey, cfg.Av1 ? av1MainProfile
                : cfg.Hevc ? (uint)eAVEncH265VProfile.eAVEncH265VProfile_Main_420_8
                : (uint)eAVEncH264VProfile.eAVEncH264VProfile_High);
            var hr = _mft->SetOutputType(0, outMt, 0);
            // Only AV1 gets a retry without the profile key. Other codecs fail on the first
            // SetOutputType.
            if (hr.Failed && cfg.Av1)
            {
                Log.Warn($"AV1 (experimental): SetOutputType with profile Main failed 0x{(uint)hr.Value:X8}, retrying without a profile");
                o->DeleteItem(&profileKey);
                hr = _mft->SetOutputType(0, outMt, 0);
            }
            ComUtil.Check(hr, "SetOutputType");
        }
        finally { outMt->Release(); }

        // Input must be NV12; pick the NV12 available type (some encoders expose a few variants).
        IMFMediaType* inMt = null;
        uint typeIndex = 0;
        // Output must be typed before input, as the order here shows. Non-matching types are
        // released, and the matching one is kept as _inputType.
        while (_mft->GetInputAvailableType(0, typeIndex, out var available).Succeeded)
        {
            if (Mf.GetGuid((IMFAttributes*)available, PInvoke.MF_MT_SUBTYPE) == PInvoke.MFVideoFormat_NV12)
            {
                inMt = available;
                break;
            }
            available->Release();
            typeIndex++;
        }
        // This is used when the encoder lists no NV12 input type. Size, rate and colour are then
        // filled in below, the same as for a listed type.
        if (inMt == null)
        {
            // fall back to constructed NV12
            inMt = Mf.CreateMediaType();
            Mf.SetGuid((IMFAttributes*)inMt, PInvoke.MF_MT_MAJOR_TYPE, PInvoke.MFMediaType_Video);
            Mf.SetGuid((IMFAttributes*)inMt, PInvoke.MF_MT_SUBTYPE, PInvoke.MFVideoFormat_NV12);
        }
        _inputType = inMt;

        var im = (IMFAttributes*)inMt;
        Mf.SetSize(im, PInvoke.MF_MT_FRAME_SIZE, cfg.Width, cfg.Height);
        Mf.SetRatio(im, PInvoke.MF_MT_FRAME_RATE, cfg.Fps, 1);
        Mf.SetU32(im, PInvoke.MF_MT_INTERLACE_MODE, (uint)MFVideoInterlaceMode.MFVideoInterlace_Progressive);
        Mf.SetRatio(im, PInvoke.MF_MT_PIXEL_ASPECT_RATIO, 1, 1);
        // BT.709 limited range.
        Mf.SetU32(im, PInvoke.MF_MT_VIDEO_NOMINAL_RANGE, (uint)MFNominalRange.MFNominalRange_16_235);
        Mf.SetU32(im, PInvoke.MF_MT_YUV_MATRIX, (uint)MFVideoTransferMatrix.MFVideoTransferMatrix_BT709);
        Mf.SetU32(im, PInvoke.MF_MT_VIDEO_PRIMARIES, (uint)MFVideoPrimaries.MFVideoPrimaries_BT709);
        Mf.SetU32(im, PInvoke.MF_MT_TRANSFER_FUNCTION, (uint)MFVideoTransferFunction.MFVideoTransFunc_709);
        ComUtil.Check(_mft->SetInputType(0, inMt, 0), "SetInputType(NV12)");

        // Offline mode: CodecAPI rate control + bitrate caps, GOP size, B-pictures, low-latency mode and
        // quality/speed from the offline settings. Live mode: the encoder experiments.
        if (_options.Blocking)
            ConfigureOfflineCodecApi(OfflineSettings);
        else
            ConfigureCodecApi();

        ComUtil.Check(_mft->GetOutputStreamInfo(0, out var outInfo), "GetOutputStreamInfo");
        // This only records whether the MFT supplies its own output samples. It does not decide
        // how they are allocated here.
        _providesSamples = (outInfo.dwFlags & (uint)(MFT_OUTPUT_STREAM_INFO_FLAGS.MFT_OUTPUT_STREAM_PROVIDES_SAMPLES | MFT_OUTPUT_STREAM_INFO_FLAGS.MFT_OUTPUT_STREAM_CAN_PROVIDE_SAMPLES)) != 0;
        // If the encoder reports no size, a 4 MiB output buffer is assumed.
        _outputSize = outInfo.cbSize > 0 ? outInfo.cbSize : 4 * 1024 * 1024;

        // Client-owned D3D11 allocator for the input side (frames converted on our device).
        var iid = IMFVideoSampleAllocatorEx.IID_Guid;
        ComUtil.Check(PInvoke.MFCreateVideoSampleAllocatorEx(&iid, out var allocObj), "MFCreateVideoSampleAllocatorEx");
        _alloc = (IMFVideoSampleAllocatorEx*)allocObj;
        ComUtil.Check(_alloc->SetDirectXManager((IUnknown*)_d3d.DeviceManager), "SetDirectXManager");

        var allocAttr = Mf.CreateAttributes(4);
        // The pool starts with 6 samples and may grow to maxSamples.
        const uint poolSize = 6;
        // Up to 24 samples may be outstanding; the offline path waits on the pool when it runs dry.
        const uint maxSamples = 24;
        try
        {
            // The shader-resource and unordered-access bind flags let the input textures be
            // written on this device before they are encoded.
            Mf.SetU32(allocAttr, PInvoke.MF_SA_D3D11_BINDFLAGS, (uint)(D3D11_BIND_FLAG.D3D11_BIND_SHADER_RESOURCE | D3D11_BIND_FLAG.D3D11_BIND_UNORDERED_ACCESS));
            Mf.SetU32(allocAttr, PInvoke.MF_SA_D3D11_USAGE, (uint)D3D11_USAGE.D3D11_USAGE_DEFAULT);
            Mf.SetU32(allocAttr, PInvoke.MF_SA_BUFFERS_PER_SAMPLE, 1);
            ComUtil.Check(_alloc->InitializeSampleAllocatorEx(poolSize, maxSamples, allocAttr, inMt), "InitializeSampleAllocatorEx");
        }
        finally { allocAttr->Release(); }

        // ---- events + start streaming ----
        _gen = ComUtil.Query<IMFMediaEventGenerator>((void*)_mft, "QI IMFMediaEventGenerator");
        // BEGIN_STREAMING and START_OF_STREAM start the stream. They are sent after the types and
        // allocator are set up and before any event is read.
        ComUtil.Check(_mft->ProcessMessage(MFT_MESSAGE_TYPE.MFT_MESSAGE_NOTIFY_BEGIN_STREAMING, 0), "NOTIFY_BEGIN_STREAMING");
        ComUtil.Check(_mft->ProcessMessage(MFT_MESSAGE_TYPE.MFT_MESSAGE_NOTIFY_START_OF_STREAM, 0), "NOTIFY_START_OF_STREAM");

        _thread = new Thread(EventLoop) { IsBackground = true, Name = "Clink.Encoder", Priority = _options.EventThreadPriority };
        // The event loop runs on an MTA background thread, so it never keeps the process alive.
        _thread.SetApartmentState(ApartmentState.MTA);
        _thread.Start();
    }

    private static unsafe string? GetString(IMFAttributes* a, Guid key)
    {
        if (a->GetAllocatedString(&key, out var psz, out _).Failed) return null;
        var s = psz.ToString();
        // The string from GetAllocatedString is freed with CoTaskMemFree after it has been copied
        // into a managed string.
        PInvoke.CoTaskMemFree(psz.Value);
        return s;
    }

    internal static bool NeedsCodecApiBeforeTypes(VideoEncoderOptions o) =>
        !o.Blocking && (o.LiveTuning != null || o.QualityVsSpeedBeforeTypes.HasValue);

    private unsafe void ConfigureCodecApiBeforeTypes(LiveEncoderTuning? tuning)
    {
        try
        {
            // Any failure here is only logged. The same settings are tried again after the types
            // are set.
            var api = ComUtil.TryQuery<ICodecAPI>((void*)_mft);
            if (api == null)
            {
                Log.Info("Encoder experiment: no ICodecAPI before the media types; setting it after them only");
                return;
            }
            try
            {
                var port = new ComCodecApiPort(api);
                if (tuning != null)
                    EncoderExperiments.ApplyBeforeTypes(port, _cfg, tuning);
                if (_options.QualityVsSpeedBeforeTypes is { } qualityVsSpeed)
                    QvsBeforeTypes = EncoderExperiments.ApplyQualityVsSpeedBeforeTypes(port, qualityVsSpeed);
            }
            finally { api->Release(); }
        }
        catch (Exception e)
        {
            Log.Warn("Encoder experiment: ICodecAPI before the media types: " + e.Message);
        }
    }

    public QvsBeforeTypesResult QvsBeforeTypes { get; private set; }

    internal uint? ReadQualityVsSpeed()
    {
        uint? result = null;
        WithCodecApi(port =>
        {
            if (port.GetU32(KnownGuids.CODECAPI_AVEncCommonQualityVsSpeed, out var value) >= 0)
                result = value;
        });
        return result;
    }

    internal unsafe void WithCodecApi(Action<ICodecApiPort> use)
    {
        var api = ComUtil.TryQuery<ICodecAPI>((void*)_mft);
        if (api == null) return;
        try
        {
            use(new ComCodecApiPort(api));
        }
        finally { api->Release(); }
    }

    private unsafe void ConfigureCodecApi()
    {
        var api = ComUtil.TryQuery<ICodecAPI>((void*)_mft);
        if (api == null) return;
        try
        {
            Applied = EncoderExperiments.Apply(new ComCodecApiPort(api), _cfg, _options.LiveTuning, _options.QualityVsSpeedBeforeTypes, QvsBeforeTypes);
        }
        finally { api->Release(); }
    }

    private unsafe void ConfigureOfflineCodecApi(OfflineEncoderSettings s)
    {
        var api = ComUtil.TryQuery<ICodecAPI>((void*)_mft);
        if (api == null) return;
        try
        {
            SetCodecApiU32(api, KnownGuids.CODECAPI_AVEncCommonRateControlMode, (uint)s.RateControl);
            SetCodecApiU32(api, KnownGuids.CODECAPI_AVEncCommonMeanBitRate, _cfg.BitrateBps);
            SetCodecApiU32(api, KnownGuids.CODECAPI_AVEncCommonMaxBitRate, _cfg.BitrateBps);
            // The GOP length is given in frames and is at least 1. For example, 30 fps with a 2 s
            // GOP gives 60.
            SetCodecApiU32(api, KnownGuids.CODECAPI_AVEncMPVGOPSize, (uint)Math.Max(1d, Math.Round(_cfg.Fps * _cfg.GopSeconds)));
            SetCodecApiU32(api, KnownGuids.CODECAPI_AVEncMPVDefaultBPictureCount, s.BFrames);
            SetCodecApiBool(api, KnownGuids.CODECAPI_AVLowLatencyMode, s.LowLatency);
            SetCodecApiU32(api, KnownGuids.CODECAPI_AVEncCommonQualityVsSpeed, s.QualityVsSpeed);
        }
        finally { api->Release(); }
    }

    // ---------------- input (render thread) ----------------

    /// <summary>
    /// Lease a GPU frame from the encoder's DXGI buffer pool: copy your NV12 texture into the
    /// returned texture/subresource, then <see cref="Submit"/> it. Returns false if no buffer is
    /// free yet (encoder behind) — caller should skip this frame.
    /// </summary>
    public unsafe bool TryAcquireInput(out IMFSample* sample, out ID3D11Texture2D* texture, out uint subresource)
    {
        sample = null; texture = null; subresource = 0;
        // Failure means the allocator has no free sample (the encoder is behind). The caller skips
        // the frame rather than waiting.
        if (_alloc->AllocateSample(out var s).Failed) return false;
        if (s->GetBufferByIndex(0, out var buf).Failed) { s->Release(); return false; }
        try
        {
            var dxgi = ComUtil.TryQuery<IMFDXGIBuffer>((void*)buf);
            // Without a DXGI buffer there is no texture to fill, so the sample goes back to the
            // pool.
            if (dxgi == null) { s->Release(); return false; }
            try
            {
                var riid = ID3D11Texture2D.IID_Guid;
                ComUtil.Check(dxgi->GetResource(&riid, out var resource), "IMFDXGIBuffer.GetResource");
                dxgi->GetSubresourceIndex(out var sub);
                texture = (ID3D11Texture2D*)resource;
                subresource = sub;
            }
            finally { dxgi->Release(); }
        }
        catch
        {
            // The sample is released only on a throw. On success its reference passes to the
            // caller, who must Submit it.
            s->Release();
            throw;
        }
        finally { buf->Release(); }
        sample = s;
        return true;
    }

    public unsafe void Submit(IMFSample* sample, long pts100ns)
    {
        sample->SetSampleTime(pts100ns);
        sample->SetSampleDuration(_frameDuration);

        lock (_lock)
        {
            // After stop, nothing may reach the MFT or the queue, so the caller's sample is
            // released here and counted as dropped.
            if (_stop) { sample->Release(); Interlocked.Increment(ref Dropped); return; }
            if (_credits > 0) { FeedLocked(sample); return; }
            // Live mode keeps at most MaxPending frames. Dropping the oldest one rather than the
            // new one keeps the frame shown closest to now.
            if (_pending.Count >= MaxPending)
            {
                // Encoder behind: drop oldest, keep latency flat.
                var old = (IMFSample*)_pending.Dequeue();
                old->Release();
                Interlocked.Increment(ref Dropped);
            }
            _pending.Enqueue((nint)sample);
        }
    }

    /// <summary>
    /// Whether <see cref="Submit"/> would currently accept a frame rather than drop it (the
    /// pending queue is below <see cref="MaxPending"/>, or the encoder is already asking for
    /// input). Live streaming only: an offline writer must not draw a frame it cannot keep.
    /// </summary>
    internal bool HasRoomForSubmit
    {
        get
        {
            // This is a snapshot only: the event loop can change the answer as soon as the lock is
            // released.
            lock (_lock) return !_stop && (_credits > 0 || _pending.Count < MaxPending);
        }
    }

    // ---------------- offline feed ----------------
    //
    // AcquireInputBlocking/SubmitBlocking wait (backpressure on `maxSamples` and the pending queue)
    // instead of dropping frames as the live path does.

    private void RequireOffline(string what)
    {
        if (!_options.Blocking) throw new InvalidOperationException($"VideoEncoder.{what} is for an offline encoder (VideoEncoderOptions.Offline)");
    }

    private void ThrowIfFailed()
    {
        if (_errorStatus != 0) throw new COMException($"The encoder reported an error 0x{(uint)_errorStatus:X8}", _errorStatus);
        if (_stop) throw new ObjectDisposedException(nameof(VideoEncoder));
    }

    /// <summary>
    /// Lease a GPU frame from the encoder's DXGI buffer pool like <see cref="TryAcquireInput"/>,
    /// but wait for one to come free. Throws on a reported encoder failure, cancellation, or when
    /// no buffer comes free for <see cref="StallTimeout"/>.
    /// </summary>
    public unsafe IMFSample* AcquireInputBlocking(out ID3D11Texture2D* texture, out uint subresource, CancellationToken ct)
    {
        RequireOffline(nameof(AcquireInputBlocking));
        var sw = System.Diagnostics.Stopwatch.StartNew();
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            ThrowIfFailed();
            if (TryAcquireInput(out var s, out texture, out subresource)) return s;
            // The pool runs dry when the encoder holds every sample up to the allocator's
            // maxSamples. Polling every 1 ms bounds the wait at StallTimeout.
            if (sw.Elapsed > StallTimeout) throw new TimeoutException($"The encoder kept every input frame for {StallTimeout.TotalSeconds:0} s");
            Thread.Sleep(1);
        }
    }

    /// <summary>
    /// Feed a filled sample, waiting (never dropping) until the encoder takes it: handed straight
    /// to the MFT when it is asking for input (event 601), else queued for the event loop to feed
    /// on the next request. Throws on cancellation, a reported failure or a stall; the sample is
    /// released either way.
    /// </summary>
    public unsafe void SubmitBlocking(IMFSample* sample, long pts100ns, CancellationToken ct)
    {
        RequireOffline(nameof(SubmitBlocking));
        sample->SetSampleTime(pts100ns);
        sample->SetSampleDuration(_frameDuration);
        var owned = false;
        try
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            lock (_lock)
            {
                while (true)
                {
                    ct.ThrowIfCancellationRequested();
                    ThrowIfFailed();
                    // The sample is marked owned before it is handed off, because FeedLocked and
                    // the event loop release it from then on. The finally below must then leave it
                    // alone.
                    if (_credits > 0) { owned = true; FeedLocked(sample); return; }
                    if (_pending.Count < MaxPending) { owned = true; _pending.Enqueue((nint)sample); return; }
                    if (sw.Elapsed > StallTimeout) throw new TimeoutException($"The encoder took no frame for {StallTimeout.TotalSeconds:0} s");
                    // Monitor.Wait releases _lock, letting the event loop grant credits and
                    // dequeue. The 20 ms cap rechecks cancellation, failure and the stall timeout
                    // even without a pulse.
                    Monitor.Wait(_lock, 20);
                }
            }
        }
        finally { if (!owned) sample->Release(); }
    }

    /// <summary>
    /// Wait for the pending frames to be fed, send end-of-stream and wait for the output to drain
    /// (event 603). Throws on a reported failure/cancellation or when the encoder produces no output
    /// for <see cref="StallTimeout"/>. Once every frame that went in has come out, a drain-complete
    /// event that never arrives is tolerated after <see cref="DrainGrace"/>. Callers must submit
    /// every frame first.
    /// </summary>
    public unsafe void Drain(CancellationToken ct)
    {
        RequireOffline(nameof(Drain));
        var sw = System.Diagnostics.Stopwatch.StartNew();
        lock (_lock)
        {
            // Wait until the event loop has fed every pending frame.
            while (_pending.Count > 0)
            {
                ct.ThrowIfCancellationRequested();
                ThrowIfFailed();
                if (sw.Elapsed > StallTimeout) throw new TimeoutException($"The encoder took no frame for {StallTimeout.TotalSeconds:0} s");
                Monitor.Wait(_lock, 20);
            }
            // Reset before END_OF_STREAM so a completion from an earlier drain cannot satisfy this
            // one. It runs under the lock so no new frame can be queued behind the drain messages.
            _drained.Reset();
            ComUtil.Check(_mft->ProcessMessage(MFT_MESSAGE_TYPE.MFT_MESSAGE_NOTIFY_END_OF_STREAM, 0), "NOTIFY_END_OF_STREAM");
            ComUtil.Check(_mft->ProcessMessage(MFT_MESSAGE_TYPE.MFT_MESSAGE_COMMAND_DRAIN, 0), "COMMAND_DRAIN");
        }
        var lastOut = Interlocked.Read(ref FramesOut);
        sw.Restart();
        // Once FramesOut has caught FramesIn - no more frames outstanding - give the drain-complete
        // event (603) DrainGrace to arrive, then treat the drain as done.
        var flushedSince = new System.Diagnostics.Stopwatch();
        // The drain-complete event ends the wait normally. Otherwise the stall clock restarts on
        // each new output, so a long but progressing drain never times out.
        while (!_drained.Wait(50, ct))
        {
            ThrowIfFailed();
            var outSoFar = Interlocked.Read(ref FramesOut);
            var inSoFar = Interlocked.Read(ref FramesIn);
            if (outSoFar != lastOut) { lastOut = outSoFar; sw.Restart(); }
            // FramesOut can only catch FramesIn once every accepted frame has come out. Only then
            // does a missing drain-complete event count as benign. For example, with 300 in and
            // 300 out, the drain is done 1.5 s later.
            if (outSoFar >= inSoFar)
            {
                if (!flushedSince.IsRunning) flushedSince.Restart();
                if (flushedSince.Elapsed >= DrainGrace)
                {
                    Log.Warn($"{EncoderName}: no drain-complete event {DrainGrace.TotalSeconds:0.#} s after the last of {inSoFar} frames came out; treating the drain as done");
                    return;
                }
            }
            else
            {
                // Outputs are still owed, so the grace clock stops and only StallTimeout, counted
                // since the last output, can end the wait.
                flushedSince.Reset();
                if (sw.Elapsed > StallTimeout)
                    throw new TimeoutException($"The encoder did not finish draining in {StallTimeout.TotalSeconds:0} s ({outSoFar} of {inSoFar} frames out)");
            }
        }
        ThrowIfFailed();
    }

    /// <summary>How long the offline paths wait on the encoder before declaring it stalled, and how
    /// long an encode may go without a single output frame.</summary>
    private static readonly TimeSpan StallTimeout = TimeSpan.FromSeconds(15);

    /// <summary>How long after the last output frame a drain-complete event may fail to arrive
    /// before the drain is treated as done.</summary>
    private static readonly TimeSpan DrainGrace = TimeSpan.FromSeconds(1.5);

    private unsafe void FeedLocked(IMFSample* sample)
    {
        // Must run under _lock: _credits and _pending are shared with the event loop, and the
        // credit taken here was granted by one METransformNeedInput event.
        var hr = _mft->ProcessInput(0, sample, 0);
        if (hr.Succeeded)
        {
            _credits--;
            Interlocked.Increment(ref FramesIn);
        }
        else
        {
            Log.Warn($"ProcessInput failed 0x{(uint)hr.Value:X8}");
            Interlocked.Increment(ref Dropped);
        }
        if (hr.Failed && _options.Blocking) Interlocked.Increment(ref InputFailures);
        sample->Release();
    }

    /// <summary>
    /// Set when event 603 arrives; <see cref="Drain"/> resets it before END_OF_STREAM and waits on it.
    /// </summary>
    private readonly ManualResetEventSlim _drained = new();
    private readonly object _lock = new();
    private readonly Queue<nint> _pending = new();
    public delegate void OutputHandler(long pts100ns, bool keyframe, ReadOnlySpan<byte> annexB);
    public OutputHandler? OnOutput;

    private unsafe void EventLoop()
    {
        while (!_stop)
        {
            // GetEvent blocks, so the _stop check only takes effect once an event or an error
            // returns.
            if (_gen->GetEvent(MEDIA_EVENT_GENERATOR_GET_EVENT_FLAGS.MF_EVENT_FLAG_NONE, out var ev).Failed)
            {
                // MFT_E_SHUTDOWN or interrupted wait → exit; transient errors → brief sleep.
                if (_stop) break;
                // The short sleep stops a GetEvent that fails repeatedly from spinning this loop.
                Thread.Sleep(5);
                continue;
            }
            try
            {
                ev->GetType(out var type);
                switch ((MediaEventType)type)
                {
                    case MediaEventType.METransformNeedInput:
                        lock (_lock)
                        {
                            // Each METransformNeedInput grants one input slot. If nothing is
                            // pending, the credit is banked so the next Submit feeds the MFT
                            // directly instead of queueing.
                            _credits++;
                            // Only one pending frame is fed per request, so the queue empties at
                            // the encoder's own pace and never outruns its credits.
                            if (_pending.Count > 0) FeedLocked((IMFSample*)_pending.Dequeue());
                            // SubmitBlocking and Drain wait on this monitor, and both are woken
                            // when a credit arrives or the queue shrinks.
                            if (_options.Blocking) Monitor.PulseAll(_lock); // wake a blocked SubmitBlocking
                        }
                        break;
                    case MediaEventType.METransformHaveOutput:
                        DrainOutput();
                        break;
                    case MediaEventType.METransformDrainComplete:
                        _drained.Set();
                        break;
                    case MediaEventType.MEError:
                        ev->GetStatus(out var eh);
                        Log.Error($"Encoder reported error 0x{(uint)eh.Value:X8}");
                        // Surface it to a blocked Drain/SubmitBlocking so an offline write
                        // fails instead of waiting forever on a drain that cannot complete.
                        if (_options.Blocking) _errorStatus = eh.Value == 0 ? unchecked((int)0x80004005) : eh.Value;
                        break;
                }
            }
            catch (Exception e)
            {
                // One bad event is logged and the loop goes on. The event is still released below.
                Log.Error("Encoder event loop", e);
            }
            finally
            {
                ev->Release();
            }
        }
    }

    /// <summary>
    /// AV1 check for one output temporal unit: verify it parses as an OBU sequence, warn once
    /// about OBUs without obu_size, and capture the sequence header on keyframes. Returns whether
    /// the unit is a clean point.
    /// </summary>
    private bool InspectAv1(ReadOnlySpan<byte> tu, bool cleanPoint)
    {
        var obus = new List<Av1.Obu>();
        if (!Av1.TryParse(tu, obus, out var parseError))
        {
            if (!_av1Warned)
            {
                _av1Warned = true;
                Log.Warn($"AV1 (experimental): encoder output is not a valid OBU sequence: {parseError}; storing it as-is");
            }
            // Unparseable output is stored as-is, and the encoder's own clean-point flag is kept.
            return cleanPoint;
        }
        if (!_av1Warned && obus.Any(o => !o.HasSize))
        {
            _av1Warned = true;
            Log.Warn("AV1 (experimental): encoder emits OBUs without obu_size (not low-overhead format); samples are rewritten with size fields");
        }

        // Capture the sequence header (refreshed at every keyframe).
        var keyframe = Av1.ContainsKeyframe(tu);
        // The header is looked for on every keyframe, and on every unit until one is found. It is
        // replaced only when its bytes change.
        if (keyframe || SequenceHeader == null)
        {
            var sh = Av1.FindSequenceHeader(tu);
            if (sh != null && (SequenceHeader == null || !sh.AsSpan().SequenceEqual(SequenceHeader)))
            {
                SequenceHeader = sh;
                try
                {
                    var shObus = new List<Av1.Obu>();
                    Av1.TryParse(sh, shObus, out _);
                    // The payload of the first OBU found in the header bytes is what gets decoded.
                    var d = Av1.ParseSequenceHeader(sh.AsSpan(shObus[0].PayloadOffset, shObus[0].PayloadLength));
                    Log.Info($"AV1 (experimental): sequence header {Av1.Describe(d)}, {obus.Count} OBUs in first temporal unit");
                }
                catch (Exception e)
                {
                    Log.Warn($"AV1 (experimental): sequence header parse: {e.Message}");
                }
            }
        }
        // An AV1 keyframe makes the unit a clean point even when the encoder did not flag one.
        return keyframe || cleanPoint;
    }

    private bool _av1Warned;

    private unsafe void RefreshSequenceHeader()
    {
        if (_mft->GetOutputCurrentType(0, out var outType).Failed) return;
        try
        {
            var blob = Mf.GetBlob((IMFAttributes*)outType, PInvoke.MF_MT_MPEG_SEQUENCE_HEADER);
            // An empty or missing blob leaves any earlier header in place.
            if (blob == null || blob.Length <= 0) return;
            if (_cfg.Av1)
            {
                // For AV1 keep only the Sequence Header OBU; when it is absent, the in-band one
                // from the output is used.
                var sh = Av1.FindSequenceHeader(blob);
                if (sh != null)
                {
                    SequenceHeader = sh;
                }
                else
                {
                    Log.Info($"AV1 (experimental): MF_MT_MPEG_SEQUENCE_HEADER ({blob.Length} bytes) is not a Sequence Header OBU; using the in-band one");
                }
                // For AV1, a blob that is not a Sequence Header OBU is never stored. The in-band
                // header taken in InspectAv1 is used instead.
                return;
            }
            SequenceHeader = blob;
        }
        finally { outType->Release(); }
    }
}
