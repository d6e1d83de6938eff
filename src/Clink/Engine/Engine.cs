using System;
using System.Collections.Generic;
using System.IO;
using Clink.Audio;
using Clink.Encode;
using Clink.Capture;
using Clink.Native;
using Clink.Services;
using Clink.Services.Localization;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.Graphics.Direct3D11;
using Windows.Win32.System.Threading;

namespace Clink.Engine;

/// <summary>Everything the engine needs to start.</summary>
sealed class EngineConfig
{
    // Video

    public Clink.Native.MonitorInfo Monitor;
    public uint OutWidth;
    public uint OutHeight;
    public uint Fps = 60;
    public double BitrateMbps = 25;
    /// <summary>Normalized codec id; use <see cref="NormalizeCodec"/> for legacy h264/hevc bool strings.</summary>
    public string Codec = "h264";
    public bool Hevc
    {
        // Compares the exact string, so Codec must already be normalized or "H265" reads as false.
        get => Codec == "hevc";
        // Setting false only demotes hevc to h264; an av1 choice survives a false write.
        set
        {
            if (value)
                Codec = "hevc";
            else if (Codec == "hevc")
                Codec = "h264";
        }
    }

    /// <summary>Maps any spelling of a codec name to "hevc", "av1" or "h264".</summary>
    public static string NormalizeCodec(string codec)
    {
        // Null becomes empty, then case, dots and spaces are stripped, so "H.265", "h 265" and
        // "HEVC" all reach the "hevc" arm.
        string n = (codec ?? "").Trim().ToLowerInvariant().Replace(".", "").Replace(" ", "");
        // Anything unrecognised, including empty, falls back to "h264", so the result is always
        // one of three ids.
        return n switch
        {
            "hevc" or "h265" or "x265" => "hevc",
            "av1" or "av01" => "av1",
            _ => "h264",
        };
    }
    public float GopSeconds = 1.0f;
    /// <summary>
    /// Length of the rolling buffer; 120 keeps the last two minutes.
    /// </summary>
    public int BufferSeconds = 120;
    public bool CaptureCursor = true;
    public bool TrackGame = true;
    public bool TrackMic = true;
    public bool TrackVoice;
    public string GameProcess = "auto";
    public string VoiceApp = "auto";
    /// <summary>System-audio capture endpoint id.</summary>
    public string AllDeviceId;
    public string MicDeviceId;

    // HDR
    public float HdrKnee = 0.75f, HdrPeak = 4.0f;
    public LiveEncoderTuning EncoderTuning;

    public string ClipsFolder = "";
    public bool TrackDesktop;
}

/// <summary>The destination disk has too little free space — recording is refused up front.</summary>
sealed class NotEnoughFreeSpaceException(string message, long freeBytes, long neededBytes)
    : IOException(message)
{
    /// <summary>
    /// Both sizes are in bytes, so callers can show how short the disk is, e.g. 8 GB free against
    /// 12 GB needed.
    /// </summary>
    public long FreeBytes { get; } = freeBytes;
    public long NeededBytes { get; } = neededBytes;
}

/// <summary>A second Start without a Stop.</summary>
sealed class AlreadyRecordingException() : InvalidOperationException("Already recording");

/// <summary>An operation that needs a running engine was attempted while it is stopped.</summary>
sealed class EngineNotRunningException() : InvalidOperationException("Not recording: the engine is not running");

/// <summary>Engine error — machine-readable; <see cref="English"/> gives English text.</summary>
sealed record EngineError(EngineErrorKind Kind, string? Arg = null)
{
    /// <summary>
    /// DeviceRemoved has fixed text; every other kind shows Arg, or an empty string when Arg is
    /// null.
    /// </summary>
    public string English => EngineText.Error(Kind, Arg);
}

static class EngineText
{
    /// <summary>
    /// Any kind without its own arm, Stopped included, reads as "Stopped".
    /// </summary>
    public static string Status(EngineStatusKind kind) => kind switch
    {
        EngineStatusKind.Starting => "Starting…",
        EngineStatusKind.Recording => "Recording",
        EngineStatusKind.Error => "Error",
        _ => "Stopped",
    };

    /// <summary>English text for an engine error.</summary>
    public static string Error(EngineErrorKind kind, string? arg) => kind switch
    {
        EngineErrorKind.GpuReset => "The GPU was reset (graphics driver crash or TDR)",
        _ => arg ?? "",
    };
}

/// <summary>One audio row: <see cref="Running"/> tells whether it records; <see cref="Info"/> gives details.</summary>
sealed record AudioTrackStatus(TrackKind Kind, bool Running, AudioDetail? Info = null, bool MixOnly = false)
{
    public string Name => AudioText.TrackName(Kind);
    /// <summary>
    /// MixOnly is passed through so the detail text can mark a track that only feeds the mix.
    /// </summary>
    public string? Detail => AudioText.Detail(Info, MixOnly);
    public AudioDetailKind? DetailKind => Info?.Kind;
    public string? DetailArg => Info?.Arg;
}

/// <summary>One live stats snapshot of the running engine.</summary>
sealed record EngineStats(string Encoder, long FramesIn, long FramesOut, long Dropped,
                          long CaptureFrames, double BufferedSeconds, long RingBytes,
                          IReadOnlyList<AudioTrackStatus> Audio,
                          string? Game, bool Hdr, int RingSeconds, string Codec);

/// <summary>
/// Watch mode: capture to a RAM ring all the time, save the last N seconds on demand.
/// A recording to disk can run alongside it.
/// </summary>
sealed class Engine : IDisposable
{
    EngineConfig _cfg = new();
    public string Status => EngineText.Status(_statusKind);
    public EngineStatusKind StatusKind => _statusKind;
    public string? Error => _error?.English;
    public EngineError? ErrorInfo => _error;
    public bool IsRunning { get; private set; }
    /// <summary>The graphics device this engine captures on was removed: it has to be rebuilt.</summary>
    public bool DeviceLost { get; private set; }
    public string? GameName => _gameName;
    public event Action? StateChanged;
    /// <summary>The outline the capture placed around the frame, sent once as the session starts.</summary>
    public event Action<CaptureBorderState, string?>? CaptureBorderDetermined;

    public EngineConfig? Config => _cfg;

    readonly ManualResetEventSlim _ready = new();
    Thread? _videoThread;
    Thread? _audioThread;
    volatile bool _stop;
    D3DDevice? _d3d;
    MonitorCapture? _capture;
    FrameConverter? _converter;
    VideoEncoder? _encoder;
    RingStore? _ring;
    // Kept so the encoder can be reopened with the same settings; the generation lets a
    // clip notice that the encoder was replaced while the ring was being read.
    VideoEncoderConfig _encCfg = null!;
    int _encoderGen;
    // Set once the tuning experiment put output out of order; later sessions start without it.
    bool _tuningLatchedOff;
    OutputOrderGuard? _orderGuard;
    // Frames the pacer skipped: no encoder input was free, or ticks were lost while running behind.
    long _pacerDropped, _ticks;
    uint _gamePid; string? _gameName;
    uint _voicePid; string? _voiceName;
    AudioTrack? _gameTrack, _voiceTrack;
    int _ringSeconds;
    readonly List<AudioTrack> _tracks = new();
    readonly object _audioGate = new();
    volatile GameHint? _gameHint;
    uint _gameHintSeen;
    volatile EngineStatusKind _statusKind = EngineStatusKind.Stopped;
    volatile EngineError? _error;
    int _voiceScan;
    bool _gameIsDevice, _voiceIsDevice, _warnedTrackName;
    bool _firstTick = true;
    readonly VideoFanOut _fan = new();
    // Audio taps of the recording sinks, detached under _audioGate. Each entry remembers the
    // track and the handler it was given, so only that handler is ever removed again.
    readonly object _recLock = new();
    readonly List<(RecordingSink sink, AudioTrack src, Action<AacFrame> handler)> _taps = new();
    RecordingSink? _sink;
    Task<RecordingResult>? _lastRecording;
    const long MinFreeBytes = 1L << 30;
    // A recording lost before its journal was written holds at most an ftyp: this many bytes or shorter.
    const int HeaderOnlyBytes = 512;
    // An empty recording's file may run this far beyond the end its journal names.
    const long EmptyRecordingSlackBytes = 4096;
    const uint TimerAllAccess = 0x1F0003;

    /// <summary>Start capturing to the ring buffer. Returns when the pipeline is running.</summary>
    public void Start(EngineConfig cfg)
    {
        // A running session is stopped first, so its recording ends and both threads are joined
        // before any field is reset for the new one.
        Stop();
        cfg.Codec = EngineConfig.NormalizeCodec(cfg.Codec);
        _cfg = cfg;
        _ringSeconds = cfg.BufferSeconds;
        _stop = false;
        _error = null;
        _gamePid = _voicePid = 0; _gameName = _voiceName = null;
        _gameHintSeen = 0;
        Interlocked.Exchange(ref _pacerDropped, 0);
        _ticks = 0;
        _firstTick = true;
        _ready.Reset();
        SetStatus(EngineStatusKind.Starting);
        _videoThread = new Thread(VideoLoop) { IsBackground = true, Name = "Clink.Video", Priority = ThreadPriority.AboveNormal };
        _videoThread.SetApartmentState(ApartmentState.MTA);
        _videoThread.Start();
        // Returns after 15 s even if the video thread never signals; callers check IsRunning or
        // Error rather than assume success.
        _ready.Wait(15000);
    }

    public void Stop()
    {
        _stop = true;
        DetachRecorder();
        if (_videoThread == null) return;
        // Joins are bounded, so a hung thread cannot block Stop forever; the fields are cleared
        // either way.
        _videoThread.Join(5000);
        _audioThread?.Join(3000);
        _videoThread = _audioThread = null;
        IsRunning = false;
        SetStatus(EngineStatusKind.Stopped);
    }

    /// <summary>A full-screen application found by the game watcher, used to name the game
    /// when the foreground check finds none.</summary>
    public void SetDetectedGame(uint pid, string? name)
        => _gameHint = pid != 0 && !string.IsNullOrEmpty(name) ? new GameHint(pid, name!) : null;

    /// <summary>Sets what is running now; the text is looked up when the status is read.</summary>
    void SetStatus(EngineStatusKind kind)
    {
        _statusKind = kind;
        StateChanged?.Invoke();
    }

    void VideoLoop()
    {
        HANDLE timer = default;
        try
        {
        var mon = _cfg.Monitor;
        _d3d = D3DDevice.CreateForMonitor(mon.Handle);
        Log.Info($"D3D device on {_d3d.AdapterName}; monitor {mon.Label} HDR={mon.IsHdr} sdrWhite={mon.SdrWhiteNits}nits");

        _capture = new MonitorCapture(_d3d, mon.Handle, mon.IsHdr, _cfg.CaptureCursor, _cfg.Fps);
        try { CaptureBorderDetermined?.Invoke(_capture.BorderState, _capture.BorderDetail); }
        catch (Exception ex) { Log.Warn($"capture border: {ex.Message}"); }
        _converter = new FrameConverter(_d3d, _cfg.OutWidth, _cfg.OutHeight)
        {
            IsHdr = mon.IsHdr, SdrWhiteNits = mon.SdrWhiteNits, Knee = _cfg.HdrKnee, Peak = _cfg.HdrPeak,
        };
        // Bitrate is held to 0.1–500 Mbps before the uint conversion; 8.5 Mbps gives 8,500,000
        // bps.
        double mbps = Math.Clamp(_cfg.BitrateMbps, 0.1, 500);
        uint bps = (uint)Math.Round(mbps * 1e6);
        _encCfg = new VideoEncoderConfig(_cfg.OutWidth, _cfg.OutHeight, _cfg.Fps, bps, _cfg.Codec, _cfg.GopSeconds);
        var tuning = _tuningLatchedOff ? null : _cfg.EncoderTuning;
        _encoder = new VideoEncoder(_d3d, _encCfg, tuning != null ? VideoEncoderOptions.Live with { LiveTuning = tuning } : null);
        // The order guard exists only while the tuning experiment is on; without tuning every
        // output goes straight to the ring.
        _orderGuard = tuning == null ? null : new OutputOrderGuard();
        double appliedMbps = mbps;
        // The ring is sized from the bitrate the encoder actually applied, which can be a VBR peak
        // above the asked mean, so the buffer holds the full replay at that peak.
        mbps = EncoderExperiments.RingMbps(mbps, _encoder.Applied);
        if (mbps != appliedMbps) Log.Info($"Ring sized for the VBR peak {mbps:0.#} Mbps (mean {appliedMbps:0.#} Mbps)");
        long want = RingStore.BytesFor(mbps, _cfg.BufferSeconds);
        long cap = RingStore.MaxBytes();
        // The ring never exceeds RingStore.MaxBytes, whatever the requested length and bitrate.
        long bytes = Math.Min(want, cap);
        if (bytes < want)
            Log.Warn($"Ring buffer clamped to {bytes >> 20} MB (half of {RingStore.PhysicalRamBytes() >> 20} MB physical RAM); {_cfg.BufferSeconds}s at {mbps:0.#} Mbps would need {want >> 20} MB");
        _ring = new RingStore(bytes);
        if (_ring.Capacity < bytes)
            Log.Warn($"Ring buffer allocation fell back to {_ring.Capacity >> 20} MB of the {bytes >> 20} MB wanted");
        // When the ring got less than it wanted, the replay length shrinks to what the real
        // capacity holds at this bitrate, never above the asked length.
        _ringSeconds = _ring.Capacity < want ? Math.Min(_cfg.BufferSeconds, RingStore.SecondsFor(mbps, _ring.Capacity)) : _cfg.BufferSeconds;
        if (_ringSeconds < _cfg.BufferSeconds) Log.Warn($"Replay length limited to {_ringSeconds}s (asked for {_cfg.BufferSeconds}s)");
        else Log.Info($"Ring buffer {_ring.Capacity >> 20} MB for {_cfg.BufferSeconds}s at {mbps:0.#} Mbps ({_cfg.Codec}{(_cfg.Codec == "av1" ? ", experimental" : "")})");
        // Locals are captured so the output callback keeps using this ring, fan and guard even
        // after the fields are replaced or cleared.
        var ring = _ring;
        var fan = _fan;
        var guard = _orderGuard;
        _encoder.OnOutput = guard == null
            ? (pts, key, data) => fan.Push(ring, pts, key, data)
            : (pts, key, data) => { if (guard.Accept(pts)) fan.Push(ring, pts, key, data); };

        StartAudio();
        IsRunning = true;
        DeviceLost = false;
        SetStatus(EngineStatusKind.Recording);
        // Signalled only after audio is started and IsRunning is set, so Start returns to a
        // running pipeline.
        _ready.Set();

        // Falls back to a plain waitable timer when the high-resolution flag is refused.
        unsafe { timer = PInvoke.CreateWaitableTimerEx(null, null, PInvoke.CREATE_WAITABLE_TIMER_HIGH_RESOLUTION, TimerAllAccess); }
        if (timer.IsNull)
            unsafe { timer = PInvoke.CreateWaitableTimerEx(null, null, 0, TimerAllAccess); }

        // Interval in 100 ns units: at 60 fps it is 166,666, about 16.7 ms.
        long interval = 10_000_000 / _cfg.Fps;
        long next = ComUtil.QpcNow100ns() + interval;
        while (!_stop)
        {
            long now = ComUtil.QpcNow100ns();
            long wait = next - now;
            if (wait > 0)
            {
                // A negative due time is relative; the 200 ms wait bound keeps the loop checking
                // _stop when the timer misfires.
                long due = -wait;
                unsafe { PInvoke.SetWaitableTimer(timer, &due, 0, null, null, false); }
                PInvoke.WaitForSingleObject(timer, 200);
            }
            else if (-wait > 50_000_000)              // far behind (resume): resync to now
            {
                Log.Info("Pacer stalled; resyncing");
                _ring!.Clear();
                next = ComUtil.QpcNow100ns();
            }

            Tick();
            var tripped = _orderGuard;
            if (tripped != null && tripped.Tripped) ReopenWithoutTuning(tripped);

            next += interval;
            long lateBy = ComUtil.QpcNow100ns() - next;
            // More than four frames late, the pacer jumps to now instead of firing a burst of
            // catch-up ticks; a gap under 5 s counts as dropped frames, e.g. 100 ms late at 60 fps
            // adds 6.
            if (lateBy > interval * 4)                 // badly behind: stop trying to catch up frame by frame
            {
                if (lateBy < 50_000_000) Interlocked.Add(ref _pacerDropped, lateBy / interval);
                next = ComUtil.QpcNow100ns() + interval;
            }

            // At 60 fps this fires every 600 ticks; the device-lost check here catches removals
            // the tick path did not notice.
            if (++_ticks % (_cfg.Fps * 10) == 0)      // ~every 10 s
            {
                ThrowIfDeviceLost();
                var enc = _encoder; var cap2 = _capture;
                if (enc != null && cap2 != null)
                    Log.Info($"stats: capture {cap2.FramesReceived} (copied {cap2.FramesCopied}), " +
                             $"encoded in={enc.FramesIn} out={enc.FramesOut} inflight={enc.FramesInFlight}, " +
                             $"dropped pacer={Interlocked.Read(ref _pacerDropped)} queue-full={enc.Dropped}, " +
                             $"ring holds {RingRangeSeconds:0.0}s");
            }
        }
        }
        catch (Exception ex)
        {
            // A removed device is reported as a GPU reset and sets DeviceLost, so the owner knows
            // to rebuild rather than retry.
            var removed = _d3d?.RemovedReason ?? default;
            if (removed.Failed) DeviceLost = true;
            _error = removed.Failed ? new EngineError(EngineErrorKind.GpuReset) : new EngineError(EngineErrorKind.Other, ex.Message);
            Log.Error(removed.Failed ? $"Engine stopped: GPU device removed (0x{(uint)removed.Value:X8})" : "Engine failed", ex);
            SetStatus(EngineStatusKind.Error);
            // Set on failure too, so Start never waits out its full timeout when setup throws.
            _ready.Set();
        }
        finally
        {
            // Set first so the audio thread leaves its loop before the join below.
            _stop = true;
            // A trip seen at shutdown still latches tuning off for later sessions.
            if (_orderGuard?.Tripped == true) _tuningLatchedOff = true;
            DetachRecorder();
            if (!timer.IsNull) PInvoke.CloseHandle(timer);
            try { _audioThread?.Join(3000); } catch { }      // the audio thread must be done before the tracks go
            // TearDown disposes the tracks, so it must follow the audio thread's exit.
            TearDown();
            IsRunning = false;
        }
    }

    unsafe void Tick()
    {
        var cap = _capture!;
        var enc = _encoder!;
        var conv = _converter!;
        // No capture frame yet means nothing to convert; this tick is not counted as dropped.
        if (!cap.HasFrame) return;                  // nothing captured yet
        long now = ComUtil.QpcNow100ns();
        bool first = _firstTick; _firstTick = false;
        if (first) Log.Info("Pacer: first tick, acquiring encoder input");
        // Every encoder input is busy: this frame is dropped and counted.
        if (!enc.TryAcquireInput(out var sample, out var tex, out uint sub))
        {
            Interlocked.Increment(ref _pacerDropped);
            return;
        }
        if (first) Log.Info($"Pacer: got input texture (subresource {sub}), converting");
        bool ok;
        try
        {
            ok = cap.WithLatest((src, _w, _h) => conv.Convert((ID3D11Texture2D*)src, tex, sub));
            if (first) Log.Info($"Pacer: converted={ok}, submitting");
        }
        catch (Exception ex)
        {
            Log.Warn("Convert failed: " + ex.Message);
            ok = false;
        }
        // The texture reference is released on both paths; the sample is either handed to the
        // encoder or released, never both.
        tex->Release();                             // drop the TryAcquireInput reference to the texture
        if (ok) enc.Submit(sample, now);            // the sample goes to the encoder
        else sample->Release();
        if (!ok) ThrowIfDeviceLost();               // a lost device ends the loop
    }

    /// <summary>The tuning experiment put the encoder's output out of order: end the recording
    /// in progress, clear the ring, reopen the encoder without the experiment, and latch it
    /// off for the rest of the session.</summary>
    void ReopenWithoutTuning(OutputOrderGuard guard)
    {
        // Latched first so a later session on this engine starts without the experiment too.
        _tuningLatchedOff = true;
        _orderGuard = null;
        Log.Warn($"Encoder experiment '{_cfg.EncoderTuning}' put output out of order ({guard.Detail}); " +
                 "reopening the encoder without it for the rest of this session");
        var old = _encoder;
        _encoder = null;
        // Bumped before the old encoder goes, so a clip reading the ring meanwhile sees the change
        // and refuses to mix streams.
        Interlocked.Increment(ref _encoderGen);
        if (old != null)
        {
            // The old encoder's late outputs must not reach the ring or the recording.
            old.OnOutput = null;
            try { old.Dispose(); } catch (Exception ex) { Log.Warn("encoder dispose: " + ex.Message); }
        }
        if (IsRecording)
            Log.Warn("Encoder experiment: finishing this recording part; the next part starts on the plain encoder");
        // The new encoder's stream cannot continue the old one's file.
        DetachRecorder(RecordingEndReason.Discontinuity);
        var ring = _ring!;
        // Frames from the old stream cannot precede the new encoder's keyframe in a clip.
        ring.Clear();
        var fan = _fan;
        var enc = new VideoEncoder(_d3d!, _encCfg, null);
        enc.OnOutput = (pts, key, data) => fan.Push(ring, pts, key, data);
        _encoder = enc;
    }

    void ThrowIfDeviceLost()
    {
        var removed = _d3d?.RemovedReason ?? default;
        if (removed.Failed)
            throw new InvalidOperationException($"GPU device removed (0x{(uint)removed.Value:X8})");
    }

    void TearDown()
    {
        try { _capture?.Dispose(); } catch (Exception ex) { Log.Warn("capture dispose: " + ex.Message); }
        _capture = null;
        try { _encoder?.Dispose(); } catch (Exception ex) { Log.Warn("encoder dispose: " + ex.Message); }
        _encoder = null;
        try { _converter?.Dispose(); } catch { }
        _converter = null;
        // Tracks and taps are cleared under the audio lock so GetStats and the clip path never see
        // disposed tracks.
        lock (_audioGate)
        {
            foreach (var trk in _tracks) { try { trk.Dispose(); } catch { } }
            _tracks.Clear(); _taps.Clear();
            _gameTrack = _voiceTrack = null;
            _gameIsDevice = _voiceIsDevice = false;
        }
        // The ring and device go last: capture and encoder use them until disposed.
        try { _ring?.Dispose(); } catch { }
        _ring = null;
        try { _d3d?.Dispose(); } catch { }
        _d3d = null;
    }

    // ---------- audio ----------

    /// <summary>
    /// Tracks, in order: (0) a mix of the three below, (1) game — a selected device, or
    /// per process, (2) microphone, (3) voice app — a selected device, or per process,
    /// then optionally (4) a desktop device or the system loopback.
    /// </summary>
    void StartAudio()
    {
        lock (_audioGate)
        {
            _gameTrack = new AudioTrack(AudioText.TrackName(TrackKind.Game));
            _gameTrack.Enabled = _cfg.TrackGame;
            _tracks.Add(_gameTrack);
            var mic = new AudioTrack(AudioText.TrackName(TrackKind.Mic))
            {
                Source = new EndpointSource(false, _cfg.MicDeviceId, "Microphone"),
                Enabled = _cfg.TrackMic,
            };
            _tracks.Add(mic);
            _voiceTrack = new AudioTrack(AudioText.TrackName(TrackKind.Voice)) { Enabled = _cfg.TrackVoice };
            _tracks.Add(_voiceTrack);
            // A selected device stays the source: it is never replaced by a process.
            if (TryDeviceSource(_cfg.GameProcess, "Game device", out var gameDev))
            {
                _gameTrack.Source = gameDev;
                _gameIsDevice = true;
            }
            if (TryDeviceSource(_cfg.VoiceApp, "Voice device", out var voiceDev))
            {
                _voiceTrack.Source = voiceDev;
                _voiceIsDevice = true;
            }
            // The mix is built after sources are set and inserted at index 0, so it is always
            // track 0 and the three it mixes follow.
            var mix = new AudioTrack(AudioText.TrackName(TrackKind.Mix), new[] { _gameTrack, mic, _voiceTrack });
            mix.Enabled = true;
            _tracks.Insert(0, mix);
            if (_cfg.TrackDesktop)
            {
                if (!TryDeviceSource(_cfg.AllDeviceId, "Desktop device", out var dev))
                    dev = new EndpointSource(true, _cfg.AllDeviceId, "System loopback");
                _tracks.Add(new AudioTrack(AudioText.TrackName(TrackKind.Desktop)) { Source = dev });
            }
        }
        // Never true here, as the game, mic, voice and mix tracks are always added.
        if (_tracks.Count == 0) return;

        _audioThread = new Thread(AudioLoop) { IsBackground = true, Name = "Clink.Audio", Priority = ThreadPriority.Highest };
        _audioThread.SetApartmentState(ApartmentState.MTA);
        _audioThread.Start();
    }

    unsafe void AudioLoop()
    {
        // "Pro Audio" is the MMCSS class for exactly this: audio-engine priority, with
        // its own CPU-time budget so it can't starve the GPU thread's class.
        uint mmcssTask = 0;
        var mmcss = PInvoke.AvSetMmThreadCharacteristics("Pro Audio", ref mmcssTask);
        var resolveTimer = System.Diagnostics.Stopwatch.StartNew();
        var scanTimer = System.Diagnostics.Stopwatch.StartNew();
        // Run before the loop so the game and voice sources exist before the first pump.
        UpdateProcessSources(initial: true);   // so the process tracks live from the first sample
        try
        {
        while (!_stop)
        {
            lock (_audioGate)
            {
                foreach (var trk in _tracks)
                {
                    if (trk.Source is not { } s) continue;
                    // A source that fails to start is tried again on the next pass.
                    if (!s.EnsureStarted()) continue;
                    s.Pump(trk.OnPacket);
                }
                // Every 100 ms tracks are padded, mixed and trimmed together; resolving 300 ms
                // behind now leaves room for late packets.
                if (resolveTimer.ElapsedMilliseconds >= 100)   // hug the tail so "last X seconds" is current
                {
                    resolveTimer.Restart();
                    long now = ComUtil.QpcNow100ns();
                    // Keeps the buffer length plus 6 s; 30 s buffer trims anything older than 36
                    // s.
                    long oldest = now - (_cfg.BufferSeconds + 6) * 10_000_000L;       // keep a short pre-buffer window
                    long resolveTo = now - 3_000_000;                                  // 300 ms: latency in the ring
                    // A track whose source stopped answering must not drag the rest down.
                    foreach (var trk in _tracks) trk.PadSilenceTo(resolveTo);
                    foreach (var trk in _tracks) trk.MixUpTo(resolveTo);
                    foreach (var trk in _tracks) trk.Trim(oldest);
                }
            }
            if (scanTimer.ElapsedMilliseconds >= 1000)
            {
                scanTimer.Restart();
                UpdateProcessSources(initial: false);
            }
            // The audio lock is released during the sleep so the clip, recording and stats paths
            // can take it.
            Thread.Sleep(8);                       // ~8 ms pump; sources are event-driven internally
        }
        }
        catch (Exception ex) { Log.Error("Audio loop", ex); }
        finally { if (!mmcss.IsNull) PInvoke.AvRevertMmThreadCharacteristics(mmcss); }
    }

    /// <summary>A manual pick that is a device ("in:&lt;id&gt;"/"out:&lt;id&gt;") rather than a name.</summary>
    static bool TryDeviceSource(string? value, string name, out EndpointSource? source)
    {
        source = null;
        if (string.IsNullOrWhiteSpace(value)) return false;
        var v = value!.Trim();
        // The length check rejects a bare prefix with no device id; "in:" is a capture device,
        // "out:" a loopback.
        if (v.StartsWith("in:", StringComparison.OrdinalIgnoreCase) && v.Length > 3)
        { source = new EndpointSource(false, v[3..], name); return true; }
        if (v.StartsWith("out:", StringComparison.OrdinalIgnoreCase) && v.Length > 4)
        { source = new EndpointSource(true, v[4..], name); return true; }
        return false;
    }

    void UpdateProcessSources(bool initial)
    {
        if (_gameTrack == null && _voiceTrack == null) return;
        var mon = _cfg.Monitor;
        try
        {
            // The voice app is looked up on the first pass, every fifth pass, and
            // whenever the one in use has exited.
            if (initial || _voiceScan++ % 5 == 0 || (_voicePid != 0 && !GameProcessTracker.IsAlive(_voicePid)))
            {
                // When voice is a fixed device, the app is still searched for automatically, so
                // the game track can exclude it.
                var r = GameProcessTracker.FindVoiceApp(_voiceIsDevice ? "auto" : _cfg.VoiceApp);
                uint pid = r?.Pid ?? 0;
                if (pid != _voicePid)
                {
                    _voicePid = pid; _voiceName = r?.Name;
                    Log.Info($"Voice app: {_voiceName ?? "none"} pid={_voicePid}");
                }
            }

            var hint = _gameHint;
            if (_gameIsDevice)
            {
                // The selected device is the game's sound: the hint only names the game.
                uint pid = hint?.Pid ?? 0;
                if (pid != _gamePid) { _gamePid = pid; _gameName = hint?.Name; }
            }
            else if (!GameProcessTracker.IsAuto(_cfg.GameProcess))
            {
                // A manually named process is looked up by that name.
                var r = GameProcessTracker.FindProcessByName(_cfg.GameProcess);
                uint pid = r?.Pid ?? 0;
                if (pid != _gamePid)
                {
                    _gamePid = pid; _gameName = r?.Name;
                    Log.Info(pid != 0 ? $"Game (manual): {_gameName} pid={pid}" : $"Game (manual): {_cfg.GameProcess} not running");
                }
            }
            else
            {
                var fg = GameProcessTracker.Detect(mon.Left, mon.Top, mon.Left + mon.Width, mon.Top + mon.Height, mon.Handle);
                // The hint counts as fresh only on the pass where its pid first appears;
                // _gameHintSeen is updated either way.
                bool fresh = hint != null && hint.Pid != _gameHintSeen; _gameHintSeen = hint?.Pid ?? 0;
                // A full-screen foreground app wins over the hint and over the current game.
                if (fg is { Fullscreen: true } r2 && r2.Pid != _gamePid)
                {
                    _gamePid = r2.Pid; _gameName = r2.Name;
                    Log.Info($"Game detected: {r2.Name} pid={r2.Pid}");
                }
                else if (_gamePid != 0 && !GameProcessTracker.IsAlive(_gamePid))
                {
                    Log.Info($"Game exited: {_gameName}");
                    GameProcessTracker.Forget(_gamePid);
                    _gamePid = 0; _gameName = null;
                }
                else
                {
                    // The watcher's hint counts when no full-screen foreground app was found,
                    // and replaces the current game only when it is new.
                    if (hint != null && hint.Pid != _gamePid && hint.Pid != _voicePid
                        && !GameProcessTracker.IsIgnored(hint.Name) && (_gamePid == 0 || fresh)
                        && !(fg is { Fullscreen: true }) && GameProcessTracker.IsAlive(hint.Pid))
                    {
                        _gamePid = hint.Pid; _gameName = hint.Name;
                        Log.Info($"Game from detection: {hint.Name} pid={hint.Pid}");
                    }
                    else if (_gamePid == 0 && fg is { InLibrary: true } fl)
                    {
                        _gamePid = fl.Pid; _gameName = fl.Name;
                        Log.Info($"Foreground app used as game: {fl.Name} pid={fl.Pid} (game library)");
                    }
                }
            }

        }
        catch (Exception ex) { Log.Warn("process tracking: " + ex.Message); }

        lock (_audioGate)
        {
            if (_gameTrack != null && !_gameIsDevice)
            {
                // With a game, the track is that process alone; without one it is everything
                // except the voice app, or except this app when there is no voice app.
                var wantSrc = _gamePid != 0 ? _gamePid : (_voicePid != 0 ? _voicePid : (uint)Environment.ProcessId);
                bool wantInclude = _gamePid != 0;
                var ps = _gameTrack.Source as ProcessSource;
                // A source is rebuilt only when its pid or include mode changes, so capture is not
                // restarted every pass.
                if (ps == null || ps.ProcessId != wantSrc || ps.Include != wantInclude)
                {
                    ps?.Dispose();
                    var detail = _voicePid != 0
                        ? AudioDetail.EverythingExcept(_voiceName)
                        : AudioDetail.Everything;
                    _gameTrack.Source = wantInclude
                        ? new ProcessSource(wantSrc, true, $"Game ({_gameName})", AudioDetail.Named(_gameName))
                        : new ProcessSource(wantSrc, false, _voicePid != 0 ? $"Everything except {_voiceName}" : "Everything", detail);
                }
            }
            if (_voiceTrack != null && !_voiceIsDevice)
            {
                if (_voicePid == 0)
                {
                    // The voice app has gone: stop capturing it.
                    if (_voiceTrack.Source is ProcessSource ps)
                    { ps.Dispose(); _voiceTrack.Source = null; }
                }
                else if (_voiceTrack.Source is not ProcessSource ps1 || ps1.ProcessId != _voicePid)
                {
                    (_voiceTrack.Source as ProcessSource)?.Dispose();
                    _voiceTrack.Source = new ProcessSource(_voicePid, true, $"Voice ({_voiceName})", AudioDetail.Named(_voiceName));
                }
            }
        }
    }

    /// <summary>
    /// Never more than the replay length, even if the ring holds a little extra.
    /// </summary>
    public double BufferedSeconds => Math.Min(RingRangeSeconds, RingSeconds);

    double RingRangeSeconds
    {
        get
        {
            var rng = _ring?.Range();
            return rng == null ? 0 : (rng.Value.last - rng.Value.first) / 1e7;
        }
    }

    /// <summary>Snapshot of the state for the settings window. Cheap.</summary>
    public EngineStats GetStats()
    {
        var tracks = new List<AudioTrackStatus>();
        lock (_audioGate)
        {
            foreach (var trk in _tracks)
            {
                // A track whose name maps to no kind is left out, with a single warning.
                if (!AudioText.TryKindOf(trk.Name, out var kind))
                {
                    // Warned once per engine, not on every poll.
                    if (!_warnedTrackName)
                    {
                        _warnedTrackName = true;
                        Log.Warn($"Audio track with an unknown name left out of the status: {trk.Name}");
                    }
                    continue;
                }
                if (trk.IsMix)
                {
                    tracks.Add(new AudioTrackStatus(kind, true, AudioDetail.MixParts, false));
                    continue;
                }
                // A running source reports its detail, a stopped one its last error.
                var detail = trk.Source is not { } s ? AudioDetail.WaitingForApp
                    : s.IsRunning ? s.DetailInfo : s.LastErrorInfo;
                tracks.Add(new AudioTrackStatus(
                    kind,
                    trk.Source?.IsRunning ?? false,
                    detail,
                    MixOnly: !trk.Enabled));
            }
        }
        return new EngineStats(
            _encoder?.EncoderName ?? "",
            _encoder?.FramesIn ?? 0,
            _encoder?.FramesOut ?? 0,
            (_encoder?.Dropped ?? 0) + Interlocked.Read(ref _pacerDropped),
            _capture?.FramesReceived ?? 0,
            BufferedSeconds,
            _ring?.Capacity ?? 0,
            tracks,
            _gameName,
            Hdr: _capture?.IsHdr ?? false,
            RingSeconds: _ring != null ? _ringSeconds : _cfg.BufferSeconds,
            Codec: _cfg.Codec);
    }

    /// <summary>How long a clip would be right now: the replay length the ring could be
    /// allocated for, not the one that was asked for, so at a high bitrate it can be shorter.</summary>
    public int RingSeconds => _ring == null ? _cfg.BufferSeconds : _ringSeconds;

    /// <summary>Saves a clip on a pool thread.</summary>
    public Task<ClipResult> SaveClipAsync(int? seconds = null, string? gameHint = null)
        => Task.Run(() => SaveClip(seconds, gameHint));

    public ClipResult SaveClip(int? seconds = null, string? gameHint = null)
    {
        // Read before the ring so any encoder swap during the read is caught below.
        int gen = Volatile.Read(ref _encoderGen);
        var ring = _ring;
        var encoder = _encoder;
        if (!IsRunning || ring == null || encoder == null)
            throw NotRecordingError();
        long end = ComUtil.QpcNow100ns();
        // Clip length is held between 1 s and RingSeconds; a 120 s request on a 60 s ring takes 60
        // s.
        long start = end - (long)Math.Clamp(seconds ?? _cfg.BufferSeconds, 1, Math.Max(1, RingSeconds)) * 10_000_000;

        // Let every track resolve up to "now" before reading, or the saved file loses
        // the most recent second to the resolver's internal latency.
        var settled = Stopwatch.StartNew();
        // Waits at most 400 ms; muted tracks are not waited for.
        while (settled.ElapsedMilliseconds < 400)
        {
            bool caughtUp;
            lock (_audioGate) caughtUp = _tracks.All(t => !t.Enabled || t.TimelineEnd >= end);
            if (caughtUp) break;
            Thread.Sleep(15);
        }

        var video = ring.Snapshot(start, end);       // keyframe before `start`, frames in (start, end]
        ThrowIfEncoderRestarted(gen, Volatile.Read(ref _encoderGen));   // a frame spanning the stream change must not reach the file
        // At least two frames are needed: the keyframe and one after it.
        if (video.Count < 2) throw NothingRecordedError();
        // Audio is snapshotted from the keyframe's time, not from start, so it lines up with the
        // video's first frame.
        long origin = video[0].Pts;                   // re-zero so the clip starts at 0

        List<(AudioTrackDesc desc, List<AacFrame> frames)> audio;
        lock (_audioGate)
        {
            audio = _tracks.Where(t => t.Enabled).Select(t => (
                new AudioTrackDesc
                {
                    Name = t.Name, AudioSpecificConfig = t.AudioSpecificConfig, Bitrate = t.Bitrate,
                    SampleRate = AudioTrack.Rate, Channels = 2,
                },
                t.Snapshot(origin, end))).ToList();
        }

        // The detected game wins over the caller's hint; empty gives the plain "Clip" stem.
        string baseName = _gameName ?? (string.IsNullOrEmpty(gameHint) ? "" : gameHint!);
        TestGuard.Check(_cfg.ClipsFolder);
        Directory.CreateDirectory(_cfg.ClipsFolder);
        string stem = string.IsNullOrEmpty(baseName) ? "Clip" : SanitizeName(baseName);
        string path = Path.Combine(_cfg.ClipsFolder, $"{stem} {DateTime.Now:yyyy-MM-dd HH-mm-ss}.mp4");
        // A clash within the same second gets " (1)", " (2)" and so on.
        for (int n = 1; File.Exists(path);)
            path = Path.Combine(_cfg.ClipsFolder, $"{stem} {DateTime.Now:yyyy-MM-dd HH-mm-ss} ({n++}).mp4");

        var muxTimer = Stopwatch.StartNew();
        int frames = video.Count;
        var audioTracks = ClipWriter.Write(path, video, encoder.Codec, (int)_cfg.OutWidth, (int)_cfg.OutHeight,
            encoder.SequenceHeader, audio, origin, _cfg.Fps, true);
        video.Clear();
        double dur = (end - origin) / 1e7;
        long size = new FileInfo(path).Length;
        Log.Info($"Clip saved: {path} ({dur:0.0}s, {size / 1048576.0:0.0} MB, {frames} frames, {audioTracks.Length} audio tracks, {encoder.Codec}{(encoder.IsAv1 ? " experimental" : "")}, mux {muxTimer.ElapsedMilliseconds} ms)");
        return new ClipResult(path, dur, size, string.IsNullOrEmpty(baseName) ? null : baseName, audioTracks);
    }

    /// <summary>The encoder was replaced while the ring was being read: the frames read may
    /// belong to both streams.</summary>
    internal static void ThrowIfEncoderRestarted(int genBefore, int genNow)
    {
        if (genBefore != genNow) throw new InvalidOperationException("The encoder restarted, try again")
            .Attach(Note.Of("The encoder restarted, try again"));
    }

    internal static InvalidOperationException NotRecordingError()
        => new InvalidOperationException("Not recording").Attach(Note.Of("Not recording"));

    internal static InvalidOperationException NothingRecordedError()
        => new InvalidOperationException("Nothing recorded yet, wait a moment and try again.")
            .Attach(Note.Of("Nothing recorded yet, wait a moment and try again."));

    static string SanitizeName(string s)
    {
        foreach (char c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
        // Invalid file-name characters become "_" and names are cut to 40 characters.
        return s.Length > 40 ? s[..40] : s;
    }

    sealed record GameHint(uint Pid, string Name);

    /// <summary>A result for a recording that could not be recovered; its files are kept.</summary>
    internal static RecordingResult Unrecoverable(string why) => new(null, 0, 0, null, Array.Empty<string>(),
        RecordingEndReason.Unrecoverable, why, 0);

    public void Dispose()
    {
        Stop();
        var rec = _sink;
        // Waits up to 15 s for the recording Stop just ended to finish writing its file.
        if (rec != null) { try { rec.Completion.Wait(15000); } catch { } }
        _ready.Dispose();
    }

    // ---------- recording to disk ----------

    /// <summary>True while a recording is in progress.</summary>
    public bool IsRecording => Volatile.Read(ref _sink) != null;

    /// <summary>A snapshot of the recording in progress, or null. Cheap; for the UI to poll.</summary>
    public RecordingStatus? Recording => Volatile.Read(ref _sink)?.Status;

    /// <summary>The recording stopped: by the user, a cap, the disk filling up, or the writer failing.</summary>
    public event Action<RecordingResult>? RecordingStopped;

    /// <summary>
    /// Start recording every encoded frame and resolved audio packet to an MP4 file. The
    /// recording begins with a keyframe taken from the ring buffer, so it plays from frame one.
    /// Throws <see cref="AlreadyRecordingException"/> if one is running, or
    /// <see cref="NotEnoughFreeSpaceException"/> if the disk is already under the floor.
    /// </summary>
    /// <param name="options">Folder and limits the recording runs under.</param>
    /// <param name="gameHint">Used in the file name when the foreground game is not known yet.</param>
    public string StartRecording(RecordingOptions options, string? gameHint = null)
    {
        // Checked again under _recLock below; this early check avoids touching the disk when
        // nothing runs.
        if (_stop || !IsRunning || _ring == null || _encoder == null)
            throw new EngineNotRunningException();
        if (IsRecording) throw new AlreadyRecordingException();

        string folder = Path.GetFullPath(options.Folder);
        TestGuard.Check(folder);
        Directory.CreateDirectory(folder);
        long freeNow = FreeBytes(folder);
        // An unknown free space (-1) does not block; the floor is 1 GiB.
        if (freeNow >= 0 && freeNow < MinFreeBytes)
            throw new NotEnoughFreeSpaceException(
                $"Not enough free disk space to record ({freeNow >> 20} MB free, 1024 MB needed)",
                freeNow, MinFreeBytes);

        string? baseName = _gameName ?? (string.IsNullOrEmpty(gameHint) ? null : gameHint);
        string stem = string.IsNullOrEmpty(baseName) ? "Recording" : SanitizeName(baseName!);
        string name = $"{stem} {DateTime.Now:yyyy-MM-dd HH-mm-ss}";
        string path = Path.Combine(folder, $"{name}.mp4");
        // The name also has to be free as a .rec and as its journal, or recovery would confuse two
        // recordings.
        for (int n = 1; File.Exists(path) || File.Exists(path + ".rec") || File.Exists(Mp4Muxer.JournalPath(path + ".rec"));)
            path = Path.Combine(folder, $"{name} ({n++}).mp4");

        // The state is checked again under the lock, as Stop or another StartRecording may have
        // run since.
        lock (_recLock)
        {
            var ring = _ring;
            var enc = _encoder;
            if (_stop || !IsRunning || ring == null || enc == null)
                throw new EngineNotRunningException();
            if (IsRecording) throw new AlreadyRecordingException();

            // The enabled tracks and their descriptions are taken together under the audio lock.
            List<AudioTrack> enabled;
            List<AudioTrackDesc> descs;
            lock (_audioGate)
            {
                enabled = _tracks.Where(t => t.Enabled).ToList();
                descs = enabled.Select(t => new AudioTrackDesc
                {
                    Name = t.Name, AudioSpecificConfig = t.AudioSpecificConfig, Bitrate = t.Bitrate,
                    SampleRate = AudioTrack.Rate, Channels = 2,
                }).ToList();
            }

            var sinkCfg = new RecordingSinkConfig
            {
                InProgressPath = path + ".rec",
                FinalPath = path,
                Video = new ClipVideoConfig(enc.Codec, (int)_cfg.OutWidth, (int)_cfg.OutHeight, _cfg.Fps, enc.SequenceHeader),
                Audio = descs,
                BitrateMbps = _cfg.BitrateMbps,
                MaxDuration = options.MaxDuration ?? TimeSpan.FromHours(4),
                MaxBytes = options.MaxBytes,
                Game = string.IsNullOrEmpty(baseName) ? null : baseName,
                FreeSpace = () => { long f = FreeBytes(folder); return f < 0 ? long.MaxValue : f; },
                SequenceHeaderProvider = () => enc.SequenceHeader,
                Detach = DetachTaps,
                Completed = OnRecordingDone,
            };

            var sink = new RecordingSink(sinkCfg);
            // Set before taps attach so a concurrent DetachRecorder finds and stops this sink.
            _sink = sink;
            try
            {
                // The video backlog comes from the ring; each audio track then hands over
                // what it holds from that time on and feeds the sink live afterwards.
                long now = _fan.Attach(ring, sink) ?? ComUtil.QpcNow100ns();
                lock (_audioGate)
                    for (int i = 0; i < enabled.Count; i++)
                    {
                        // Copied so each handler keeps its own track index.
                        int idx = i;
                        Action<AacFrame> handler = f => sink.OnAudio(idx, f);
                        _taps.Add((sink, enabled[i], handler));
                        foreach (var held in enabled[i].AttachTap(now, handler))
                            sink.OnAudio(idx, held);
                    }
                sink.Start();
            }
            catch
            {
                // Cleared only if still ours, then detached and aborted, so a failed start leaves
                // no sink or tap behind.
                Interlocked.CompareExchange(ref _sink, null, sink);
                DetachTaps(sink);
                sink.Abort();
                throw;
            }

            Log.Info($"Recording started: {path} ({descs.Count} audio tracks, {enc.Codec})");
            return path;
        }
    }

    /// <summary>Stop the current recording, flushing it to disk. No-op if none.</summary>
    public Task<RecordingResult> StopRecordingAsync()
    {
        var rec = Volatile.Read(ref _sink);
        if (rec != null)
        {
            rec.Stop(RecordingEndReason.UserStopped, catchUp: true);
            return rec.Completion;
        }
        // With no recording running, the last one's result is returned; never having recorded
        // gives a not-recording failure.
        return _lastRecording ?? Task.FromException<RecordingResult>(NotRecordingError());
    }

    void OnRecordingDone(RecordingSink sink, RecordingResult result)
    {
        Log.Info($"Recording ended: {result.Reason}{(result.Error != null ? " (" + result.Error + ")" : "")}, " +
                 $"{result.Path ?? "no file"}, {result.DurationSeconds:0.0}s, {result.SizeBytes / 1048576.0:0.0} MB, " +
                 $"dropped video {result.DroppedVideoFrames}");
        // Only the sink that is still current clears _sink and raises the event.
        if (Interlocked.CompareExchange(ref _sink, null, sink) != sink) return;
        _lastRecording = sink.Completion;   // before the event, so a handler awaiting it at once gets the file
        try { RecordingStopped?.Invoke(result); }
        catch (Exception ex) { Log.Warn("RecordingStopped handler: " + ex.Message); }
    }

    void DetachTaps(RecordingSink sink)
    {
        _fan.Detach(sink);
        lock (_audioGate)
        {
            // Walked backwards so RemoveAt keeps the earlier indices valid.
            for (int i = _taps.Count - 1; i >= 0; i--)
            {
                var (s, src, handler) = _taps[i];
                if (s != sink) continue;
                if (src.FrameTap == handler) src.FrameTap = null;   // never clear a later sink's tap
                _taps.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// Stop and detach the recorder if there is one.
    /// </summary>
    /// <param name="reason">Why the recording ended.</param>
    void DetachRecorder(RecordingEndReason reason = RecordingEndReason.EngineStopped)
    {
        lock (_recLock)
        {
            var rec = Volatile.Read(ref _sink);
            if (rec == null) return;
            DetachTaps(rec);
            // Called under _recLock so a StartRecording cannot slip in between detaching and
            // stopping.
            rec.Stop(reason);                     // finalises and fires Completed soon after
        }
    }

    /// <summary>Free space on the folder's volume, or -1 if it's unknown.</summary>
    static long FreeBytes(string folder)
    {
        try { return new DriveInfo(Path.GetPathRoot(folder)!).AvailableFreeSpace; }
        catch { return -1; }
    }

    /// <summary>
    /// Rebuilds recordings that were never finished (a crash or power cut ends one without
    /// finalising it) from the <c>.rec</c> files and their journals in <paramref name="folder"/>.
    /// Leftovers holding nothing are removed; files still in use are left for a later start.
    /// </summary>
    public static IReadOnlyList<RecordingResult> RecoverRecordings(string? folder)
    {
        var results = new List<RecordingResult>();
        if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return results;
        string[] files;
        try { files = Directory.GetFiles(folder); }
        catch (Exception ex) { Log.Warn($"Recover recordings: {ex.Message}"); return results; }

        // Sorted for a fixed order of results.
        foreach (var rec in files.Where(f => f.EndsWith(".rec", StringComparison.OrdinalIgnoreCase)).OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
        {
            var idx = Mp4Muxer.JournalPath(rec);
            string path = rec[..^".rec".Length];
            try
            {
                if (!File.Exists(idx))
                {
                    // Lost before its journal was written: at most an ftyp is left.
                    var file = new FileInfo(rec);
                    // Deleted only when small, idle 10 s and starting with ftyp; anything else is
                    // left alone.
                    if (file.Length <= HeaderOnlyBytes && IsOld(file) && HasFtypHead(rec)) File.Delete(rec);
                    continue;
                }
                var state = Mp4Muxer.InspectJournal(idx, out long journalEnd);
                if (state == Mp4Muxer.JournalState.NotAJournal)
                {
                    results.Add(Unrecoverable($"Could not recover {rec}: the journal is not one of ours; the files are kept"));
                    continue;
                }

                if (state == Mp4Muxer.JournalState.Empty)
                {
                    var file = new FileInfo(rec);
                    // Either file written to within 10 s is skipped, as a writer may still hold
                    // it.
                    if (!IsOld(file) || !IsOld(new FileInfo(idx))) continue;    // its writer might still be closing it
                    // Only a file no longer than the journal's end plus 4096 bytes is taken as
                    // empty.
                    if (file.Length <= journalEnd + EmptyRecordingSlackBytes && HasFtypHead(rec))
                    {
                        File.Delete(rec);
                        File.Delete(idx);
                        Log.Info($"Removed an empty recording: {rec}");
                    }
                    else results.Add(Unrecoverable($"Could not recover {rec}: its journal is empty but the recording is not; the files are kept"));
                    continue;
                }

                var done = Mp4Muxer.Recover(rec, idx, path);
                if (done != null)
                    results.Add(new RecordingResult(done.Path, done.Duration100ns / 1e7, done.SizeBytes,
                        null, done.AudioTracks, RecordingEndReason.Recovered, null, 0));
                else results.Add(Unrecoverable($"Could not recover {rec}; the files are kept"));
            }
            catch (System.IO.IOException e) when (e.HResult is unchecked((int)0x80070020) or unchecked((int)0x80070021))
            {
                // The file is still held open: it is taken up on a later start.
            }
            catch (FileNotFoundException) { }
            catch (Exception ex)
            {
                Log.Warn($"Recover {rec}: {ex.Message}");
                results.Add(Unrecoverable($"Could not recover {rec}: {ex.Message}"));
            }
        }
        // Runs after the .rec pass, so journals whose .rec was just recovered or deleted are seen
        // alone.
        foreach (var idx in files.Where(f => f.EndsWith(".rec.idx", StringComparison.OrdinalIgnoreCase)))
        {
            // A journal without its .rec is what an interrupted attempt left behind.
            try { if (File.Exists(idx) && !File.Exists(idx[..^".idx".Length]) && Mp4Muxer.HasJournalMagic(idx)) File.Delete(idx); }
            catch (Exception ex) { Log.Warn($"Delete {idx}: {ex.Message}"); }
        }
        return results;
    }

    /// <summary>A file untouched for ten seconds is no longer being written.</summary>
    static bool IsOld(FileInfo info) => DateTime.UtcNow - info.LastWriteTimeUtc > TimeSpan.FromSeconds(10);

    /// <summary>The file starts with the header of an ftyp box.</summary>
    static bool HasFtypHead(string path)
    {
        using var f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        Span<byte> head = stackalloc byte[8];
        // An MP4 box starts with a 4-byte size; "ftyp" is bytes 4–7. A file under 8 bytes fails.
        return f.ReadAtLeast(head, 8, false) == 8 && head[4..].SequenceEqual("ftyp"u8);
    }
}
