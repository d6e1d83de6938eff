using Clink.Audio;
using Clink.Native;
using Windows.Win32;
using Windows.Win32.Media.Audio;

namespace Clink.Playback;

/// <summary>Why the preview plays without sound.</summary>
internal enum PlayerAudioIssue { NoDevice, Stopped, StartFailed }

/// <summary>
/// The preview's sound: 48 kHz stereo float to the default render device, in shared mode. The device
/// pulls at its own rate, so what it has played is the preview's clock; any failed call marks the
/// output <see cref="Failed"/> and the player goes on silently.
/// </summary>
internal sealed unsafe class AudioOutput : IDisposable
{
    IAudioClient* _client;
    IAudioRenderClient* _render;
    readonly uint _bufferFrames;
    long _written;

    /// <summary>Opens the default output device; throws when there is none.</summary>
    public AudioOutput()
    {
        var device = WasapiSource.Endpoint(null, capture: false);
        try { _client = WasapiSource.ClientOn(device); }
        finally { ComUtil.Release(ref device); }
        try
        {
            var format = WasapiSource.Float48kStereo();
            // 200 ms of buffer, converted by Windows to the device's own format.
            ComUtil.Check(_client->Initialize(AUDCLNT_SHAREMODE.AUDCLNT_SHAREMODE_SHARED, PInvoke.AUDCLNT_STREAMFLAGS_AUTOCONVERTPCM | PInvoke.AUDCLNT_STREAMFLAGS_SRC_DEFAULT_QUALITY, 2_000_000, 0, &format, null),
                "IAudioClient.Initialize(render)");
            ComUtil.Check(_client->GetBufferSize(out _bufferFrames), "GetBufferSize");
            ComUtil.Check(_client->GetService(out IAudioRenderClient* render), "GetService(render)");
            _render = render;
        }
        catch { Dispose(); throw; }
    }

    public bool Failed { get; private set; }
    public bool IsStarted { get; private set; }

    /// <summary>How many frames are kept queued ahead of the device: three quarters of its buffer.</summary>
    public int TargetFrames => (int)(_bufferFrames * 3 / 4);

    /// <summary>Frames written and not yet played.</summary>
    public int PendingFrames
    {
        get
        {
            if (Failed || _client == null) return 0;
            if (_client->GetCurrentPadding(out uint padding).Failed) { Failed = true; return 0; }
            return (int)padding;
        }
    }

    /// <summary>Seconds played since the output was opened or <see cref="Reset"/>.</summary>
    public double PlayedSeconds => Math.Max(0, _written - PendingFrames) / (double)WasapiSource.Rate;

    /// <summary>Queues the stereo frames, first waiting until no more than <paramref name="target"/> frames would be queued.</summary>
    public void Write(ReadOnlySpan<float> stereo, int target)
    {
        int frames = stereo.Length / 2;
        if (Failed || frames == 0) return;
        for (int waited = 0; PendingFrames + frames > Math.Max(target, frames) && !Failed; waited++)
        {
            // A device that stops pulling for a second has stopped responding.
            if (waited > 500 || !IsStarted && waited > 0) { if (IsStarted) Failed = true; return; }
            Thread.Sleep(2);
        }
        if (Failed) return;
        if (_render->GetBuffer((uint)frames, out byte* data).Failed) { Failed = true; return; }
        stereo[..(frames * 2)].CopyTo(new Span<float>(data, frames * 2));
        if (_render->ReleaseBuffer((uint)frames, 0).Failed) { Failed = true; return; }
        _written += frames;
    }

    public void Start()
    {
        if (Failed || IsStarted) return;
        if (_client->Start().Failed) { Failed = true; return; }
        IsStarted = true;
    }

    public void Stop()
    {
        if (!IsStarted) return;
        IsStarted = false;
        if (_client->Stop().Failed) Failed = true;
    }

    /// <summary>Drops what is queued (a seek); the clock starts again at zero.</summary>
    public void Reset()
    {
        Stop();
        if (_client != null && _client->Reset().Failed) Failed = true;
        _written = 0;
    }

    public void Dispose()
    {
        if (_client != null && IsStarted) _client->Stop();
        IsStarted = false;
        ComUtil.Release(ref _render);
        ComUtil.Release(ref _client);
    }
}
