using System.Diagnostics;
using System.Threading.Tasks;
using Clink.Screenshots.Geometry;
using Clink.Services;

namespace Clink.Screenshots.Imaging;

/// <summary>
/// An alpha mask in image coordinates: 0 off, 255 on; points outside <see cref="Bounds"/> read as 0.
/// Backed by a row-major array covering <see cref="Bounds"/>.
/// </summary>
internal sealed record AlphaMask(RectI Bounds, byte[] Coverage)
{
    public static readonly AlphaMask None = new(RectI.Empty, []);

    public byte Get(int x, int y)
        => Bounds.Contains(x, y)
            ? Coverage[(y - Bounds.Y) * Bounds.Width + (x - Bounds.X)]
            : (byte)0;

    public static AlphaMask Filled(RectI bounds, byte value = 255)
    {
        if (bounds.IsEmpty)
        {
            return None;
        }

        var coverage = new byte[bounds.Width * bounds.Height];
        if (value != 0)
        {
            Array.Fill(coverage, value);
        }

        return new AlphaMask(bounds, coverage);
    }
}

/// <summary>
/// The shared machinery under the pixel operations: the parallel-rows policy, the threshold log,
/// the log throttle, the byte rounding, and the argument checks the operations hang their guards on.
/// </summary>
internal static class ImagingUtil
{
    /// <summary>Pixels at or above this get their rows processed in parallel.</summary>
    public const long ParallelPixels = 1_000_000;

    /// <summary>
    /// Operations at least this slow get a log line.
    /// </summary>
    public const double LogThresholdMs = 300;

    /// <summary>Shortest allowed gap between two log lines of the same operation.</summary>
    public static readonly TimeSpan LogInterval = TimeSpan.FromSeconds(10);

    private static readonly Dictionary<string, (long LastLogged, int Suppressed)> logState =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Runs <paramref name="body"/> for rows <c>[y0, y1)</c>, in parallel when the region is large
    /// enough to be worth it. <paramref name="pixels"/> is the output area, which is what the cost
    /// of these operations tracks.
    /// </summary>
    public static void ForRows(int y0, int y1, long pixels, Action<int> body)
    {
        // A single row gains nothing from parallelism, so it always runs sequentially.
        if (pixels >= ParallelPixels && y1 - y0 > 1)
        {
            Parallel.For(y0, y1, body);
        }
        else
        {
            for (var y = y0; y < y1; y++)
            {
                body(y);
            }
        }
    }

    /// <summary>Has this operation run long enough to be worth telling the log about?</summary>
    /// <param name="startTimestamp">
    /// A <see cref="Stopwatch.GetTimestamp()"/> captured when the operation began.
    /// </param>
    /// <param name="ms">
    /// The elapsed time since <paramref name="startTimestamp"/>, for the caller to pass to
    /// <see cref="Report"/> without converting a second time.
    /// </param>
    public static bool ShouldReport(long startTimestamp, out double ms)
    {
        ms = Stopwatch.GetElapsedTime(startTimestamp).TotalMilliseconds;
        return ms >= LogThresholdMs;
    }

    /// <summary>Writes one "imaging:" line, throttled per operation.</summary>
    /// <remarks>
    /// The first line of each <see cref="LogInterval"/> says what ran and how long it took; the
    /// rest are counted and named once the gate reopens.
    /// </remarks>
    public static void Report(string op, string detail, double ms)
    {
        var fact = $"imaging: {op} {detail} {ms:0.0} ms";

        // Everything below the threshold is silent on the log — and `TakeLogSlot` must never see
        // it: that method reopens the gate and counts.
        if (ms < LogThresholdMs)
        {
            return;
        }

        if (!TakeLogSlot(op, Stopwatch.GetTimestamp(), out var suppressed))
        {
            return;
        }

        Log.Info(suppressed > 0
            ? $"{fact} ({suppressed} more over {LogThresholdMs:0} ms suppressed)"
            : fact);
    }

    /// <remarks>The gate's half of <see cref="Report" />, split out so the throttle is testable.</remarks>
    internal static bool TakeLogSlot(string op, long now, out int suppressed)
    {
        // The lock guards the shared dictionary because operations can report from several threads
        // at once.
        lock (logState)
        {
            // A missing key leaves state at its default, so a first report passes with a
            // suppressed count of 0.
            if (logState.TryGetValue(op, out var state)
                && Stopwatch.GetElapsedTime(state.LastLogged, now) < LogInterval)
            {
                // Inside the interval the call is swallowed and only counted; the count is handed
                // out and reset on the next line that passes the gate.
                logState[op] = (state.LastLogged, state.Suppressed + 1);
                suppressed = 0;
                return false;
            }

            suppressed = state.Suppressed;
            logState[op] = (now, 0);
            return true;
        }
    }

    /// <summary>Rounds to nearest and clamps into 0-255.</summary>
    /// <remarks>
    /// Anything outside 0-255 is pinned to the ends.
    /// </remarks>
    public static byte ClampByte(double v)
        => v <= 0 ? (byte)0 : v >= 255 ? (byte)255 : (byte)(v + 0.5);

    /// <summary>Requires <paramref name="dst"/> to have the size of <paramref name="src"/>.</summary>
    public static void RequireSameSize(BgraImage src, BgraImage dst)
    {
        if (src.Width != dst.Width || src.Height != dst.Height)
        {
            throw new ArgumentException(
                $"dst ({dst.Width} x {dst.Height}) must have the size of src ({src.Width} x {src.Height})",
                nameof(dst));
        }
    }

    /// <summary>
    /// Requires an in-place call to cover the whole region in one call — never an in-place call
    /// over part of one.
    /// </summary>
    /// <remarks>
    /// Recompositing a dirty rectangle goes out-of-place with a separate destination.
    /// </remarks>
    public static void RequireSinglePass(BgraImage src, BgraImage dst, RectI clip, RectI whole, string op)
    {
        // In-place over part of the image would let later reads see already-written output; a
        // full-coverage in-place pass is allowed because the blur reads from its own scratch copy.
        if (!whole.IsEmpty && src.Pixels == dst.Pixels && !clip.Contains(whole))
        {
            throw new ArgumentException(
                $"{op}: an in-place call must cover the whole region in one call (clip {clip} does not contain {whole}); recompose dirty rectangles into a separate dst",
                nameof(dst));
        }
    }

    /// <summary>Requires <paramref name="dst"/> not to share its pixels with <paramref name="src"/>.</summary>
    public static void RequireNoAlias(BgraImage src, BgraImage dst)
    {
        if (src.Pixels == dst.Pixels)
        {
            throw new ArgumentException("dst must not alias src", nameof(dst));
        }
    }
}

/// <summary>
/// Colour adjustments and the unsharp mask — per-pixel work over a whole area.
/// </summary>
internal static class Adjustments
{
    /// <summary>
    /// Brightness (-100…100) and contrast (-100…100) as one 256-entry lookup table.
    /// </summary>
    public static byte[] BuildLut(int brightness, int contrast)
    {
        var con = Math.Clamp(contrast, -100, 100);
        var bri = Math.Clamp(brightness, -100, 100);

        // Classic contrast formula (GIMP/Photoshop style).
        var factor = con * 2.55;
        // Contrast -100 gives factor -255 and cf 0, a flat grey at 128 before brightness; contrast
        // 100 gives factor 255 and cf 259*510/(255*4) = 129.5, near a hard threshold. Clamping
        // keeps 259 - factor positive.
        var cf = 259.0 * (factor + 255.0) / (255.0 * (259.0 - factor));
        // Brightness is a plain offset in 0-255 units, e.g. 50 adds 127.5.
        var c = bri * 2.55;

        var lut = new byte[256];
        for (var v = 0; v < 256; v++)
        {
            lut[v] = ImagingUtil.ClampByte(cf * (v - 128) + 128 + c);
        }
        return lut;
    }

    /// <summary>
    /// Writes the LUT-adjusted <paramref name="src"/> into <paramref name="dst"/> over
    /// <paramref name="clip"/> (intersected with the images). Pixels outside the clip are left
    /// untouched and the alpha channel is copied unchanged.
    /// </summary>
    /// <remarks>
    /// Large areas have their rows processed in parallel.
    /// </remarks>
    public static void Apply(BgraImage src, BgraImage dst, RectI clip, byte[] lut)
    {
        ImagingUtil.RequireSameSize(src, dst);
        if (lut.Length != 256)
        {
            throw new ArgumentException("a lookup table has 256 entries", nameof(lut));
        }

        var r = clip.Intersect(src.Bounds);
        if (r.IsEmpty)
        {
            return;
        }

        var sw = Stopwatch.GetTimestamp();
        var sp = src.Pixels;
        var dp = dst.Pixels;
        var stride = src.Stride;

        ImagingUtil.ForRows(r.Y, r.Bottom, r.Area, y =>
        {
            // Rows are independent and each writes only its own bytes, so the parallel row loop
            // needs no locking.
            var i = y * stride + r.X * 4;
            for (var x = 0; x < r.Width; x++)
            {
                dp[i] = lut[sp[i]];
                dp[i + 1] = lut[sp[i + 1]];
                dp[i + 2] = lut[sp[i + 2]];
                // Alpha is copied, never looked up, so the table affects only the three colour
                // channels.
                dp[i + 3] = sp[i + 3];
                i += 4;
            }
        });

        if (ImagingUtil.ShouldReport(sw, out var ms))
        {
            ImagingUtil.Report("lut", $"{r.Width}x{r.Height}", ms);
        }
    }

    /// <summary>
    /// Writes the unsharp-masked <paramref name="src"/> into <paramref name="dst"/> over
    /// <paramref name="clip"/> (intersected with the images): the channels move
    /// <paramref name="amount"/> × (source - blur), alpha is copied unchanged.
    /// </summary>
    /// <remarks>
    /// An in-place call must cover the whole image; a partial region goes into a separate
    /// destination.
    /// </remarks>
    public static void Unsharp(BgraImage src, BgraImage dst, RectI clip, double amount, double sigma = 1.5)
    {
        ImagingUtil.RequireSameSize(src, dst);

        var r = clip.Intersect(src.Bounds);
        if (r.IsEmpty)
        {
            return;
        }

        // The check comes after the empty-clip return, so an in-place call that misses the image
        // entirely is accepted as a no-op.
        ImagingUtil.RequireSinglePass(src, dst, clip, src.Bounds, nameof(Unsharp));
        // !(sigma > 0) also catches NaN. With nothing to sharpen, out-of-place calls still copy
        // the clipped area so dst matches what a real pass would write.
        if (amount == 0 || !(sigma > 0))
        {
            if (src.Pixels != dst.Pixels)
            {
                dst.Blit(src, r, r.X, r.Y);
            }
            return;
        }

        var sw = Stopwatch.GetTimestamp();

        // A tight scratch image just for the blur result.
        var blurred = new BgraImage(r.Width, r.Height);
        // The blur reads src around r, including pixels outside the clip, which is why an in-place
        // partial pass would read changed data.
        BoxBlur.BlurInto(src, r, sigma, blurred, 0, 0, BoxBlur.IsOpaque(src, src.Bounds));

        var sp = src.Pixels;
        var bp = blurred.Pixels;
        var dp = dst.Pixels;
        var stride = src.Stride;
        var bs = blurred.Stride;
        var a = (float)amount;

        ImagingUtil.ForRows(r.Y, r.Bottom, r.Area, y =>
        {
            var si = y * stride + r.X * 4;        // source
            var bi = (y - r.Y) * bs;              // blurred scratch starts at (0, 0)
            for (var x = 0; x < r.Width; x++)
            {
                for (var c = 0; c < 3; c++)
                {
                    // E.g. source 100, blur 80, amount 1 gives 100 + 20 = 120; the result is
                    // clamped and rounded the same way as ClampByte.
                    var v = sp[si + c] + a * (sp[si + c] - bp[bi + c]);
                    dp[si + c] = v <= 0 ? (byte)0 : v >= 255 ? (byte)255 : (byte)(v + 0.5f);
                }
                dp[si + 3] = sp[si + 3];
                si += 4;
                bi += 4;
            }
        });

        if (ImagingUtil.ShouldReport(sw, out var ms))
        {
            ImagingUtil.Report("unsharp", $"{r.Width}x{r.Height} amount {amount:0.##}", ms);
        }
    }
}
