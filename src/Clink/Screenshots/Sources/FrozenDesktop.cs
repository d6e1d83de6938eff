using System.Diagnostics;
using System.Runtime.InteropServices;
using Clink.Native;
using Clink.Screenshots.Geometry;
using Clink.Screenshots.Imaging;
using Clink.Services;
using Clink.Services.Localization;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.Graphics.Gdi;

namespace Clink.Screenshots.Sources;

/// <summary>
/// One monitor's pixels: the physical-pixel image of its whole screen with its top-left at
/// <c>monitor.Left, monitor.Top</c> of the virtual desktop, plus the name of the source that
/// captured it.
/// </summary>
internal sealed record FrozenMonitor(MonitorInfo Monitor, BgraImage Image, string SourceName)
{
    /// <summary>This monitor's rectangle in virtual-desktop coordinates.</summary>
    /// <remarks>
    /// Recomputed from <see cref="Monitor"/> on every use rather than cached.
    /// </remarks>
    public RectI Bounds => new(Monitor.Left, Monitor.Top, Monitor.Width, Monitor.Height);

    /// <summary>Does this monitor's slice of <paramref name="localRect"/> look black?</summary>
    /// <param name="localRect">A rectangle in <em>this monitor's own</em> pixel grid.</param>
    public bool LooksBlack(RectI localRect) => Image.LooksBlack(localRect, 2);
}

/// <summary>
/// The screenshot of a whole virtual desktop: every monitor's pixels, captured together and
/// frozen. The selection and saving work off this — never off the live screen — so what you
/// crop is exactly what you saw.
/// </summary>
internal sealed class FrozenDesktop
{
    public IReadOnlyList<FrozenMonitor> Monitors { get; }

    public DateTime CapturedAt { get; }

    /// <summary>The bounding box of <see cref="Monitors"/> — where the overlay has to be.</summary>
    public RectI VirtualBounds { get; }

    public FrozenDesktop(IReadOnlyList<FrozenMonitor> monitors, DateTime capturedAt)
    {
        Monitors = monitors;
        CapturedAt = capturedAt;

        // Starting from Empty lets the first monitor's bounds become the box; monitors at negative
        // coordinates, left of or above the primary, are included as they are.
        var bounds = RectI.Empty;
        foreach (var m in monitors)
        {
            bounds = bounds.Union(m.Bounds);
        }

        VirtualBounds = bounds;
    }

    /// <summary>
    /// Capture every monitor of the given monitor layout, in one pass.
    /// </summary>
    /// <remarks>
    /// Each monitor is captured by the first source that handles it. Throws
    /// <see cref="ScreenshotCaptureException"/> when there is no monitor, when no source handles
    /// a monitor, or when a source fails to capture one.
    /// </remarks>
    /// <seealso cref="GdiScreenshotSource"/>
    public static FrozenDesktop CaptureAll(
        IReadOnlyList<MonitorInfo> monitors, IReadOnlyList<IScreenshotSource> sources)
    {
        if (monitors.Count == 0)
        {
            throw new ScreenshotCaptureException("No monitor was found",
                Note.Of("No monitor was found"));
        }

        var frozen = new List<FrozenMonitor>(monitors.Count);
        foreach (var monitor in monitors)
        {
            // Order of sources matters: the first one that handles the monitor wins, so more
            // specific sources belong earlier in the list.
            var source = sources.FirstOrDefault(s => s.Handles(monitor))
                ?? throw new ScreenshotCaptureException("No screenshot source handles " + monitor.ShortName,
                    Note.Of("No screenshot source handles {monitor}", ("monitor", Note.Ltr(monitor.ShortName))));

            frozen.Add(source.Capture(monitor));
        }

        // The timestamp is taken after every monitor is captured, so it marks the end of the pass.
        return new FrozenDesktop(frozen, DateTime.Now);
    }

    /// <summary>The monitor whose screen the point is on, or <c>null</c> when it is off every monitor.</summary>
    public FrozenMonitor? MonitorAt(int x, int y)
        => Monitors.FirstOrDefault(m => m.Bounds.Contains(x, y));

    /// <summary>
    /// The screenshot of a virtual-desktop area, composed from the monitors it covers.
    /// </summary>
    public BgraImage Compose(RectI virtualRect)
        => BgraImage.Compose(virtualRect,
            Monitors.Select(m => (m.Bounds, m.Image)));

    /// <summary>Does every part of this area that is on a monitor look black?</summary>
    /// <remarks>
    /// Judged per monitor, in each monitor's own pixels, and true only when there <em>is</em> such
    /// a part and it is all black: an area on no monitor at all does not "look black".
    /// </remarks>
    public bool LooksBlack(RectI virtualRect)
    {
        var onAMonitor = false;
        foreach (var m in Monitors)
        {
            var part = m.Bounds.Intersect(virtualRect);
            if (part.IsEmpty)
            {
                continue;
            }

            onAMonitor = true;
            // The intersection is shifted into the monitor's own pixel grid because each image
            // starts at 0,0, e.g. a monitor at -1920,0 maps virtual x -1900 to local x 20.
            if (!m.LooksBlack(part.Offset(-m.Bounds.X, -m.Bounds.Y)))
            {
                return false;
            }
        }

        // False when nothing was on a monitor, so an area entirely in a gap between monitors is
        // never reported black.
        return onAMonitor;
    }

    /// <summary>Does every <em>whole</em> monitor this area touches look black?</summary>
    /// <remarks>
    /// True only when the area touches at least one monitor and each touched monitor's whole
    /// image looks black.
    /// </remarks>
    public bool WholeMonitorsLookBlack(RectI virtualRect)
    {
        var any = false;
        foreach (var m in Monitors)
        {
            if (!m.Bounds.Intersects(virtualRect))
            {
                continue;
            }

            any = true;
            // Checks the whole image regardless of how little of the monitor the area touches.
            if (!m.Image.LooksBlack(m.Image.Bounds, 2))
            {
                return false;
            }
        }

        return any;
    }
}

/// <summary>
/// GDI <c>BitBlt</c> — copies one monitor straight off the screen.
/// </summary>
internal sealed class GdiScreenshotSource : IScreenshotSource
{
    public string Name => "gdi";

    /// <summary>Any monitor with a usable size.</summary>
    public bool Handles(MonitorInfo monitor) => monitor.Width > 0 && monitor.Height > 0;

    /// <summary>
    /// One monitor, straight off the screen, into a memory bitmap <em>we</em> own.
    /// </summary>
    /// <remarks>
    /// Every GDI handle, including the <c>GetDC(null)</c> one, is released in a <c>finally</c>,
    /// so a failed capture surfaces as an error rather than a leaked handle.
    /// </remarks>
    /// <seealso cref="FrozenDesktop.CaptureAll"/>
    /// <seealso cref="ScreenshotCaptureException"/>
    /// <seealso cref="SelectionMath.SizeLabel"/>
    public unsafe FrozenMonitor Capture(MonitorInfo monitor)
    {
        var w = monitor.Width;
        var h = monitor.Height;
        // The product is checked in long so a huge monitor cannot overflow int; at 4 bytes per
        // pixel the byte count must fit the int-sized array allocated below, e.g. 7680 x 4320
        // gives 33,177,600 pixels, well under the 536,870,911 limit.
        if (w <= 0 || h <= 0 || (long)w * h > int.MaxValue / 4)
        {
            throw new ScreenshotCaptureException($"{monitor.ShortName} has an unusable size ({w} x {h})",
                Note.Of("{monitor} has an unusable size ({size})",
                    ("monitor", Note.Ltr(monitor.ShortName)), ("size", Note.Ltr(SelectionMath.SizeLabel(w, h)))));
        }

        var sw = Stopwatch.StartNew();
        HDC screenDc = default, memDc = default;
        HBITMAP bitmap = default;
        HGDIOBJ previous = default;
        try
        {
            screenDc = PInvoke.GetDC(HWND.Null);
            if (screenDc.IsNull)
            {
                throw new ScreenshotCaptureException("The screen could not be read (GetDC failed)",
                    Note.Of("The screen could not be read ({detail})", ("detail", "GetDC failed")));
            }

            memDc = PInvoke.CreateCompatibleDC(screenDc);
            if (memDc.IsNull)
            {
                throw new ScreenshotCaptureException("The screen could not be read (CreateCompatibleDC failed)",
                    Note.Of("The screen could not be read ({detail})", ("detail", "CreateCompatibleDC failed")));
            }

            var bmi = new BITMAPINFO();
            bmi.bmiHeader.biSize = (uint)sizeof(BITMAPINFOHEADER);
            bmi.bmiHeader.biWidth = w;
            bmi.bmiHeader.biHeight = -h; // negative: top-down, so the copy is not flipped
            bmi.bmiHeader.biPlanes = 1;
            bmi.bmiHeader.biBitCount = 32;
            bmi.bmiHeader.biCompression = 0; // BI_RGB
            void* bits = null;
            bitmap = PInvoke.CreateDIBSection(memDc, &bmi, DIB_USAGE.DIB_RGB_COLORS,
                &bits, HANDLE.Null, 0);
            // CreateDIBSection can return a handle yet leave the bits pointer null; both are
            // checked because the copy below reads straight from that pointer.
            if (bitmap.IsNull || bits == null)
            {
                throw new ScreenshotCaptureException($"The screen copy could not be allocated ({w} x {h})",
                    Note.Of("The screen copy could not be allocated ({size})",
                        ("size", Note.Ltr(SelectionMath.SizeLabel(w, h)))));
            }

            // The bitmap must be selected into the memory DC before BitBlt writes into it; the
            // returned previous object is kept so the finally block can put it back before the
            // bitmap is deleted.
            previous = PInvoke.SelectObject(memDc, bitmap);
            if (previous.IsNull)
            {
                throw new ScreenshotCaptureException($"The screen copy of {monitor.ShortName} could not be prepared (SelectObject failed)",
                    Note.Of("The screen copy of {monitor} could not be prepared ({detail})",
                        ("monitor", Note.Ltr(monitor.ShortName)), ("detail", "SelectObject failed")));
            }

            // CAPTUREBLT so layered (translucent) windows land in the copy too; SRCCOPY alone
            // would leave them out.
            if (!PInvoke.BitBlt(memDc, 0, 0, w, h, screenDc, monitor.Left, monitor.Top,
                ROP_CODE.SRCCOPY | ROP_CODE.CAPTUREBLT))
            {
                // The error code is read immediately after the failed call, before any other call
                // can overwrite the last Win32 error.
                var err = Marshal.GetLastWin32Error();
                throw new ScreenshotCaptureException($"The screen of {monitor.ShortName} could not be copied (BitBlt failed, error {err})",
                    Note.Of("The screen of {monitor} could not be copied ({detail})",
                        ("monitor", Note.Ltr(monitor.ShortName)), ("detail", $"BitBlt failed, error {err}")));
            }

            // GDI may batch drawing calls; flushing makes sure BitBlt has finished writing the DIB
            // bits before they are copied out.
            PInvoke.GdiFlush();

            // The size cannot overflow here because of the limit checked on entry.
            var pixels = new byte[w * h * 4];
            Marshal.Copy((nint)bits, pixels, 0, pixels.Length);

            // Forced opaque, so a bitmap that comes back with alpha 0 still gives an opaque capture.
            var image = new BgraImage(w, h, pixels).ForceOpaque();

            // HDR monitors are captured as-is; the log line says when a monitor is HDR.
            Log.Info($"screenshot: {monitor.ShortName} {w}x{h} at {monitor.Left},{monitor.Top}" +
                     $"{(monitor.IsHdr ? " HDR" : "")} copied by {Name} in {sw.ElapsedMilliseconds} ms");

            return new FrozenMonitor(monitor, image, Name);
        }
        finally
        {
            // The original object goes back into the DC before the bitmap is deleted, since a
            // bitmap still selected into a DC is not freed; release runs in reverse order of
            // acquisition.
            if (!memDc.IsNull && !previous.IsNull)
            {
                PInvoke.SelectObject(memDc, previous);
            }

            if (!bitmap.IsNull)
            {
                PInvoke.DeleteObject(bitmap);
            }

            if (!memDc.IsNull)
            {
                PInvoke.DeleteDC(memDc);
            }

            if (!screenDc.IsNull)
            {
                PInvoke.ReleaseDC(HWND.Null, screenDc);
            }
        }
    }
}

/// <summary>A user-reported problem while capturing the screen — shown as a fact, not logged as a stack trace.</summary>
internal sealed class ScreenshotCaptureException : Exception
{
    public ScreenshotCaptureException(string message) : base(message)
    {
    }

    public ScreenshotCaptureException(string message, Exception inner) : base(message, inner)
    {
    }

    public ScreenshotCaptureException(string message, Note note) : base(message)
    {
        global::Clink.Services.Localization.UserText.Attach(this, note);
    }

    public string UserText => global::Clink.Services.Localization.UserText.Of(this);
}
