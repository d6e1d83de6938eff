/*
 * Captures one monitor through Windows Graphics Capture and keeps a private GPU copy of the latest
 * frame for other code to read. The constructor builds the capture item, a free-threaded pool of
 * two buffers and a session, then tries to hide the capture border and sets cursor capture and a
 * minimum update interval before starting. Frames arrive on a pool worker thread, which copies at
 * most one per copy interval into _latest under the device's context lock. WithLatest reads that
 * texture under the same lock, so a copy and a read never overlap, and Dispose releases the
 * texture under the lock as well.
 */
using Windows.Win32;
using Windows.Win32.Graphics.Direct3D11;
using Windows.Win32.Graphics.Dxgi.Common;
using Windows.Win32.System.WinRT.Direct3D11;
namespace Clink.Capture;

using System.Runtime.InteropServices;
using Clink.Native;
using Windows.Foundation;
using Windows.Foundation.Metadata;
using Windows.Graphics;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX;
using Windows.Graphics.DirectX.Direct3D11;

/// <summary>
/// Wraps WGC + a D3D11 frame-pool, keeping a GPU copy of the latest frame. On HDR monitors the
/// pool uses a 16-bit float format.
/// </summary>
unsafe internal sealed partial class MonitorCapture : IDisposable
{
    readonly D3DDevice _d3d;
    readonly bool _hdr;
    GraphicsCaptureItem _item;
    Direct3D11CaptureFramePool _pool;
    GraphicsCaptureSession _session;
    SizeInt32 _size;

    // latest frame, owned by us: a single default-usage texture we CopyResource into
    ID3D11Texture2D* _latest;
    /// <summary>
    /// Size of _latest, compared in EnsureLatest so the texture is rebuilt only when the incoming
    /// frame size changes.
    /// </summary>
    uint _latestW, _latestH;
    bool _hasFrame;
    long _latestTime;
    long _frameCount;
    long _copyCount;
    long _lastCopyTicks;
    /// <summary>
    /// Minimum gap in 100 ns ticks between copies; 0 turns throttling off and copies every frame.
    /// </summary>
    readonly long _minCopyInterval;
    /// <summary>
    /// Static, so the duplicate-log check spans every capture instance in the process.
    /// </summary>
    static string? s_borderLogged;
    public DirectXPixelFormat PixelFormat { get; }
    public bool IsHdr => _hdr;
    /// <summary>
    /// The counters are updated on the frame pool's thread, so they are read with Interlocked to
    /// get whole 64-bit values.
    /// </summary>
    public long FramesReceived => Interlocked.Read(ref _frameCount);
    public long FramesCopied => Interlocked.Read(ref _copyCount);
    public bool HasFrame => Volatile.Read(ref _hasFrame);
    public string BorderDetail { get; private set; } = "";
    // IID of IGraphicsCaptureItem
    static readonly Guid IID_GraphicsCaptureItem = new("79C3F95B-31F7-4EC2-A464-632EF5D30760");

    public MonitorCapture(D3DDevice d3d, nint hmonitor, bool hdr, bool captureCursor, uint targetFps)
    {
        _d3d = d3d;
        _hdr = hdr;
        PixelFormat = hdr ? DirectXPixelFormat.R16G16B16A16Float : DirectXPixelFormat.B8G8R8A8UIntNormalized;
        // 3/4 of the minimum source interval for rate targetFps so jitter never skips a needed frame
        long interval = targetFps > 0 ? 10_000_000L / (targetFps * 5) : 0;
        // Example: targetFps 60 gives 10,000,000 / 300 = 33,333 ticks, and the copy gap becomes
        // 24,999 ticks; targetFps 0 leaves both at 0.
        _minCopyInterval = interval * 3 / 4;
        _item = CreateItemForMonitor(hmonitor);
        _size = _item.Size;
        // The free-threaded pool raises FrameArrived on a worker thread rather than a UI
        // dispatcher; two buffers let one frame be processed while the next is captured.
        _pool = Direct3D11CaptureFramePool.CreateFreeThreaded(d3d.WinRTDevice, PixelFormat, 2, _size);
        _pool.FrameArrived += OnFrameArrived;
        _session = _pool.CreateCaptureSession(_item);
        TrySetBorderless(_session);
        // A failure to set cursor capture is ignored and capture starts anyway.
        try { _session.IsCursorCaptureEnabled = captureCursor; } catch { }
        TrySetMinUpdateInterval(_session, interval);
        _session.StartCapture();
    }

    // only where the OS exposes MinUpdateInterval
    static void TrySetMinUpdateInterval(GraphicsCaptureSession session, long interval)
    {
        try
        {
            // Skipped when the interval is 0 or the property is absent; any failure is only
            // logged.
            if (interval > 0 && ApiInformation.IsPropertyPresent("Windows.Graphics.Capture.GraphicsCaptureSession", "MinUpdateInterval"))
                session.MinUpdateInterval = TimeSpan.FromTicks(interval);
        }
        catch (Exception ex) { Log.Warn("MinUpdateInterval: " + ex.Message); }
    }

    public CaptureBorderState BorderState { get; private set; }
    static readonly object s_borderLogLock = new();

    /// <summary>
    /// Returns null only when the access API type is missing; otherwise it returns the status name,
    /// "Timeout" or an "Error: " message, and never throws.
    /// </summary>
    static string? RequestBorderAccess()
    {
        try
        {
            if (!ApiInformation.IsTypePresent("Windows.Graphics.Capture.GraphicsCaptureAccess")) return null;
            // bounded so a slow consent UI cannot stall start:
            //  the GraphicsCaptureSession itself still starts regardless of the result.
            var task = GraphicsCaptureAccess.RequestAccessAsync(GraphicsCaptureAccessKind.Borderless).AsTask();
            // Waits at most 2000 ms.
            if (!task.Wait(2000)) return "Timeout";
            return task.Result.ToString();
        }
        catch (AggregateException agg) when (agg.InnerException != null) { return "Error: " + agg.InnerException.Message; }
        catch (Exception ex) { return "Error: " + ex.Message; }
    }

    /// <summary>
    /// A pure mapping from probe results to a state, so it can be tested without a session. Checks
    /// go in order: no property means UnsupportedOs; a denial status wins over a setter exception;
    /// then a setter exception, a missing access API, "Allowed" for Hidden, and finally
    /// Unconfirmed.
    /// </summary>
    internal static (CaptureBorderState State, string Detail) DecideBorder(
        bool propertyPresent, bool accessTypePresent, string? accessStatus, Exception? setException)
    {
        if (!propertyPresent) return (CaptureBorderState.UnsupportedOs, "");
        var status = accessTypePresent ? accessStatus ?? "" : "";
        if (status is "DeniedBySystem" or "DeniedByUser" or "UserPromptRequired" or "NotDeclaredByApp")
            return (CaptureBorderState.Denied, status);
        if (setException != null) return (CaptureBorderState.SetFailed, setException.Message);
        if (!accessTypePresent) return (CaptureBorderState.Unconfirmed, "GraphicsCaptureAccess unavailable");
        if (status == "Allowed") return (CaptureBorderState.Hidden, status);
        // The 7-character "Error: " prefix is stripped, so "Error: x" is reported as Unconfirmed
        // with detail "x".
        if (status.StartsWith("Error: ", StringComparison.Ordinal)) return (CaptureBorderState.Unconfirmed, status[7..]);
        return (CaptureBorderState.Unconfirmed, status.Length > 0 ? status : "Unknown");
    }

    void TrySetBorderless(GraphicsCaptureSession session)
    {
        bool propertyPresent = false, accessTypePresent = false;
        string? accessStatus = null;
        Exception? setException = null;
        try
        {
            propertyPresent = ApiInformation.IsPropertyPresent(
                "Windows.Graphics.Capture.GraphicsCaptureSession", "IsBorderRequired");
            if (propertyPresent)
            {
                accessStatus = RequestBorderAccess();
                // A null status can only mean the access type is missing, so it doubles as the
                // presence flag passed to DecideBorder.
                accessTypePresent = accessStatus != null;
                // Set even when access was denied or timed out; an exception here becomes
                // SetFailed unless a denial status takes precedence.
                session.IsBorderRequired = false;
            }
        }
        catch (Exception ex) { setException = ex; }
        var (state, detail) = DecideBorder(propertyPresent, accessTypePresent, accessStatus, setException);
        BorderState = state;
        BorderDetail = detail;
        // log once per state+detail so a restarted capture does not repeat the same line
        var key = state + ": " + detail;
        // Only the check-and-store of the key is locked; logging happens outside the lock.
        lock (s_borderLogLock)
        {
            if (s_borderLogged == key) return;
            s_borderLogged = key;
        }
        if (state == CaptureBorderState.Hidden)
            Log.Info("Capture border: hidden (access " + detail + ")");
        else
        {
            var tail = state switch
            {
                CaptureBorderState.Denied => " - Settings > Privacy & security > Screenshot borders: turn on 'Screenshot border settings access', 'Let apps turn off the screenshot border' and 'Let desktop apps turn off the screenshot border'",
                CaptureBorderState.UnsupportedOs => " - needs Windows 11",
                CaptureBorderState.Unconfirmed => " - set succeeded, access unknown",
                _ => "",
            };
            Log.Warn($"Capture border: {state}{(detail.Length > 0 ? " (" + detail + ")" : "")}{tail}");
        }
    }

    void OnFrameArrived(Direct3D11CaptureFramePool sender, object args)
    {
        // Disposing the frame returns its buffer to the pool, so the texture copy has to finish
        // inside this scope.
        using var frame = sender.TryGetNextFrame();
        if (frame is null) return;
        try
        {
            var size = frame.ContentSize;
            // Read before the increment, so exactly one call sees a count of zero and treats its
            // frame as the first.
            var first = Interlocked.Read(ref _frameCount) == 0;
            Interlocked.Increment(ref _frameCount);

            // copy at most once per minimum copy interval; WGC delivers at the refresh rate
            long t = frame.SystemRelativeTime.Ticks;
            // The first frame is always copied; after that a frame is copied only once t has
            // advanced at least _minCopyInterval beyond the previous copy.
            bool copy = first || _minCopyInterval == 0 || t - _lastCopyTicks >= _minCopyInterval;
            if (first) Log.Info($"Capture: first frame {size.Width}x{size.Height}, getting texture");
            if (copy)
            {
                var srcTex = GetTexture(frame.Surface);
                try
                {
                    D3D11_TEXTURE2D_DESC d;
                    srcTex->GetDesc(&d);
                    if (first) Log.Info($"Capture: texture {d.Width}x{d.Height} format={d.Format} array={d.ArraySize}");
                    // The same lock guards WithLatest and the converter's use of the context, so
                    // _latest is never replaced or written while a consumer reads it.
                    lock (_d3d.ContextLock)
                    {
                        EnsureLatest(d.Width, d.Height, d.Format);
                        _d3d.Context->CopyResource((ID3D11Resource*)_latest, (ID3D11Resource*)srcTex);
                        _latestTime = frame.SystemRelativeTime.Ticks;
                        _hasFrame = true;
                    }
                    _lastCopyTicks = t;
                    Interlocked.Increment(ref _copyCount);
                }
                finally { srcTex->Release(); }
            }

            // recreate the pool if the window changed size, so delivered frames match
            if (size.Width != _size.Width || size.Height != _size.Height)
            {
                _size = size;
                // Later frames come at the new size; the current frame has already been copied at
                // its old size.
                sender.Recreate(_d3d.WinRTDevice, PixelFormat, 2, _size);
            }
        }
        catch (Exception ex) { Log.Warn("Capture frame error: " + ex.Message); }
    }

    void EnsureLatest(uint w, uint h, DXGI_FORMAT format)
    {
        // Reused when the width and height match; otherwise the old texture is released before a
        // new one is created.
        if (_latest != null && _latestW == w && _latestH == h) return;
        ComUtil.Release(ref _latest);
        // Shader-resource binding lets the converter sample this copy.
        _latest = _d3d.CreateTexture(w, h, format, D3D11_BIND_FLAG.D3D11_BIND_SHADER_RESOURCE, D3D11_USAGE.D3D11_USAGE_DEFAULT, 0);
        _latestW = w; _latestH = h;
    }

    // source frame texture; caller releases
    static ID3D11Texture2D* GetTexture(IDirect3DSurface surface)
    {
        // Gets a counted native pointer for the WinRT surface, released in the outer finally once
        // the texture has been extracted.
        var iface =
            WinRT.MarshalInterface<IDirect3DSurface>.FromManaged(surface);
        try
        {
            var access = ComUtil.Query<IDirect3DDxgiInterfaceAccess>((void*)iface, "QI IDirect3DDxgiInterfaceAccess");
            try
            {
                Guid iid = ID3D11Texture2D.IID_Guid;
                void* tex;
                // GetInterface adds a reference that the caller owns, so the returned texture must
                // be released after use.
                ComUtil.Check(access->GetInterface(&iid, &tex), "IDirect3DDxgiInterfaceAccess.GetInterface");
                return (ID3D11Texture2D*)tex;
            }
            finally { access->Release(); }
        }
        finally { Marshal.Release(iface); }
    }

    // run use with the latest frame texture and its size under the context lock (encoder/converter safe)
    public bool WithLatest(Action<nint /*tex*/, uint /*w*/, uint /*h*/> use)
    {
        // use runs while the lock is held, so it should be short; the pointer is valid only during
        // the call. Returns false before the first copy.
        lock (_d3d.ContextLock)
        {
            if (!_hasFrame || _latest == null) return false;
            use((nint)_latest, _latestW, _latestH);
            return true;
        }
    }

    public void Dispose()
    {
        // Errors while tearing down the session and pool are swallowed so the texture release
        // below still runs.
        try { _session?.Dispose(); } catch { }
        try { _pool.FrameArrived -= OnFrameArrived; _pool?.Dispose(); } catch { }
        _session = null; _pool = null; _item = null;
        // Taken under the context lock so no in-flight copy or WithLatest call still uses the
        // texture.
        lock (_d3d.ContextLock) ComUtil.Release(ref _latest);
    }
}
