/*
 * Times the raster composer on a synthetic 4K picture and holds the fake ops, clipboards and
 * random helpers for the raster tests. The perf test builds a document with blur, highlight, erase
 * and gradient spotlight items and composes it once. It then moves the spotlight, composes
 * brightness/contrast with and without sharpening on fresh composers, and moves a highlight with
 * and without `Interactive`. It logs the timings and memory use, checks them against budgets, then
 * clears both composers and the static `PlanePool`. The fake ops implement `IRasterOp` as plain
 * box averaging, a gate-held fill and a fill that can throw on demand.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Clink.Screenshots;
using Clink.Screenshots.Editing;
using Clink.Screenshots.Imaging;
using Point = System.Windows.Point;
using Color = System.Windows.Media.Color;

namespace Clink.Tests;

// The raster composite, the brightness/contrast/sharpen and the spotlight.

internal static partial class ScreenshotRasterTests
{
    [UnitTest]
    public static void Perf_4K_the_composer_opens_re_blends_a_moving_spotlight_and_applies_the_lut_within_budget()
    {
        // Integer division by 2^20 truncates, so 5,000,000 bytes reports as 4 MB.
        static long Mb(long bw) => bw / 1048576;

        const int w = 3840, h = 2160;
        // Random(5) is seeded, so every run times the same pixels.
        var img = new BgraImage(w, h);
        var rnd = new Random(5);

        for (int y = 0; y < h; y++)
        for (int x = 0; x < w; x++)
        {
            // Each pixel takes four bytes, so pixel (x, y) starts at (y * w + x) * 4. The first
            // byte is a horizontal ramp (x = 3839 gives 254) and the second a vertical ramp. The
            // third is a 40-pixel checkerboard of 0 or 120 plus 0..29 noise, and the fourth is
            // opaque.
            int i = (y * w + x) * 4;
            img.Pixels[i]     = (byte)(x * 255 / w);
            img.Pixels[i + 1] = (byte)(y * 255 / h);
            img.Pixels[i + 2] = (byte)(((x / 40 + y / 40) & 1) * 120 + rnd.Next(30));
            img.Pixels[i + 3] = 255;
        }

        var d = DocumentState.Create(img);
        d = d.Add(new BlurRegion(0, new RectI(200, 200, 800, 500), 8, false, 12), out _);
        d = d.Add(new HighlightRect(0, new RectI(1200, 300, 900, 200), Colors.Yellow), out _);
        d = d.Add(new SmartEraseRect(0, new RectI(2400, 800, 500, 300)), out _);
        d = d.Add(new SpotlightBox(0, new RectI(1000, 600, 1200, 800), 0.55, 12, true, 756), out var sbm);
        // The concrete record is kept so `with` can build moved copies of the spotlight for
        // `Replace`.
        var sb = (SpotlightBox)sbm;

        // This one composer serves every spotlight and highlight compose, so later timings run on
        // whatever it cached during the first, full compose.
        var composer = RasterOps.NewComposer();
        var sw = System.Diagnostics.Stopwatch.StartNew();
        composer.Compose(d);
        double first = sw.Elapsed.TotalMilliseconds;

        // The spotlight moves along — the hole now covers other pixels, so the levels behind it re-blend
        // (a gradient spotlight — the hard case).
        var moves = new List<double>();

        for (int i = 1; i <= 8; i++)
        {
            // Each step shifts the box 25 px right and 10 px down at the same size, ending at
            // (1200, 680) when i is 8.
            d = d.Replace(sb with { Box = new RectI(1000 + i * 25, 600 + i * 10, 1200, 800) });
            sw = System.Diagnostics.Stopwatch.StartNew();
            composer.Compose(d);
            moves.Add(sw.Elapsed.TotalMilliseconds);
        }

        // The brightness/contrast lookup on its own, then with the unsharp pass.
        var bright = DocumentState.Create(img)
            with { Adjust = new AdjustmentValues(20, 10, 0) };

        // A fresh composer, so the LUT timing starts without the spotlight composer's caches.
        var plainLut = new RasterComposer();
        sw = System.Diagnostics.Stopwatch.StartNew();
        plainLut.Compose(bright);
        double lutFirst = sw.Elapsed.TotalMilliseconds;

        var light = bright with { Adjust = new AdjustmentValues(20, 10, 100) };
        // Another fresh composer; the only change from `bright` is the third adjustment value, 0
        // to 100, so `lutSharp` less `lutFirst` roughly prices the sharpen pass.
        var composer2 = new RasterComposer();
        sw = System.Diagnostics.Stopwatch.StartNew();
        composer2.Compose(light);
        double lutSharp = sw.Elapsed.TotalMilliseconds;

        // The composer keeps the sharpened base: each new brightness re-derives only the lookup table.
        var lutMoves = new List<double>();

        // Five composes at brightness 22, 24, 26, 28 and 30, with contrast 10 and the third value
        // 100 held fixed.
        for (int brightness = 22; brightness <= 30; brightness += 2)
        {
            sw = System.Diagnostics.Stopwatch.StartNew();
            composer2.Compose(bright with { Adjust = new AdjustmentValues(brightness, 10, 100) });
            lutMoves.Add(sw.Elapsed.TotalMilliseconds);
        }

        // A highlight moved across the soft spotlight's hole: the levels under it are rebuilt
        // and the surface underneath is re-blended.
        var hl = (HighlightRect)d.Raster[1];
        sw = System.Diagnostics.Stopwatch.StartNew();
        // `d` itself is never reassigned here, so every offset is measured from the original
        // highlight position.
        composer.Compose(d.Replace(hl with { R = hl.R.Offset(30, 0) }));
        double re = sw.Elapsed.TotalMilliseconds;

        // While it is being dragged the surface is the same — only the highlight's lines are drawn per move.
        composer.Interactive = true;
        var drags = new List<double>();

        // Offsets run 60, 90, 120, 150 and 180 px.
        for (int i = 2; i <= 6; i++)
        {
            sw = System.Diagnostics.Stopwatch.StartNew();
            composer.Compose(d.Replace(hl with { R = hl.R.Offset(30 * i, 0) }));
            drags.Add(sw.Elapsed.TotalMilliseconds);
        }

        composer.Interactive = false;

        sw = System.Diagnostics.Stopwatch.StartNew();
        // The same 180 px offset as the last drag, so this compose changes only `Interactive`, not
        // the geometry.
        composer.Compose(d.Replace(hl with { R = hl.R.Offset(180, 0) }));
        double quick = sw.Elapsed.TotalMilliseconds;

        var mem = composer.Memory;
        string line =
            $"perf 4K composer: first compose (blur, highlight, erase, gradient spotlight) {first:0} ms; " +
            $"spotlight move re-blend {moves.Average():0} ms avg (best {moves.Min():0}, worst {moves.Max():0}); " +
            $"highlight moved under the spotlight (levels rebuilt) {re:0} ms; the same during a drag " +
            $"{drags.Average():0} ms avg (worst {drags.Max():0}), at the release {quick:0} ms; " +
            $"brightness/contrast LUT {lutFirst:0} ms; LUT + unsharp {lutSharp:0} ms; LUT over the cached " +
            $"sharpened base {lutMoves.Average():0} ms avg (worst {lutMoves.Max():0}); " +
            $"held {mem.PictureCount} pictures {Mb(mem.Pictures)} MB + levels/masks {Mb(mem.Caches)} MB " +
            $"(peak {Mb(mem.PeakCaches)} MB) + inserted {Mb(mem.Inserted)} MB = {Mb(mem.Total)} MB, " +
            $"blur planes kept {Mb(PlanePool.KeptBytes)} MB; " +
            $"the sharpened-picture composer {Mb(composer2.HeldBytes)} MB; cores {Environment.ProcessorCount}";
        Log.Info(line);

        // A missing or empty variable skips the file; AppendAllText creates the file when it does
        // not exist.
        string log = Environment.GetEnvironmentVariable("CLINK_PERF_LOG");

        if (log is { Length: > 0 })
        {
            File.AppendAllText(log, line + "\n");
        }

        // Budgets: 5 s for the first compose, 2 s for the worst spotlight move, 1 s for the LUT
        // and for the worst LUT over the cached base.
        Check.True(first < 5000, $"first compose {first:0} ms");
        Check.True(moves.Max() < 2000, $"spotlight move {moves.Max():0} ms");
        Check.True(lutFirst < 1000, $"LUT {lutFirst:0} ms");
        Check.True(lutMoves.Max() < 1000, $"LUT over the sharpened base {lutMoves.Max():0} ms");
        Check.True(composer.HeldBuffers <= 5, null);
        // The memory report has to agree with `HeldBytes`, and the levels and masks must show up
        // as nonzero cache bytes.
        Check.True(mem.Total == composer.HeldBytes && mem.Caches > 0, "the levels are counted");
        composer.Clear();
        composer2.Clear();
        // `PlanePool` is static, so clearing it keeps kept blur planes from outliving this test.
        PlanePool.Clear();
    }

    /// <summary>
    /// A plain box blur, each output pixel being the mean of a (2 * Radius + 1)-square window with
    /// coordinates clamped to the image edge. `ReadMargin` equals `Radius` because the window
    /// reaches that far past `area`. Radius 0 copies the pixel.
    /// </summary>
    private sealed class AverageOp : IRasterOp
    {
        private readonly BlurRegion _b;
        public AverageOp(BlurRegion b) => _b = b;
        public RectI Affects => _b.R;
        public int ReadMargin => _b.Radius;

        public void Apply(BgraImage src, BgraImage dst, RectI area)
        {
            int rad = _b.Radius;

            for (int y = area.Y; y < area.Bottom; y++)
            for (int x = area.X; x < area.Right; x++)
            {
                int r = 0, g = 0, bl = 0, n = 0;

                for (int dy = -rad; dy <= rad; dy++)
                for (int dx = -rad; dx <= rad; dx++)
                {
                    int sx = Math.Clamp(x + dx, 0, src.Width - 1);
                    int sy = Math.Clamp(y + dy, 0, src.Height - 1);
                    var p = src.GetPixel(sx, sy);
                    r += p.Item1; g += p.Item2; bl += p.Item3; n++;
                }

                // `Block` is added to the third mean and capped at 255; a mean of 200 with `Block`
                // 80 gives 255.
                dst.SetPixel(x, y, (byte)(r / n), (byte)(g / n), (byte)Math.Min(255, bl / n + _b.Block), 255);
            }
        }
    }

    // Fills like a highlight, but waits at the gate first so the tests can hold a compose in flight.
    private sealed class SlowOp : IRasterOp
    {
        private readonly HighlightRect _h;
        private readonly ManualResetEventSlim _gate;
        private readonly ManualResetEventSlim _started;

        public SlowOp(HighlightRect h, ManualResetEventSlim gate, ManualResetEventSlim started)
        {
            _h = h;
            _gate = gate;
            _started = started;
        }

        public RectI Affects => _h.R;
        public int ReadMargin => 0;

        public void Apply(BgraImage src, BgraImage dst, RectI area)
        {
            // Started is signalled before waiting, so a test can learn the op is running while the
            // gate still holds it. The 10 s cap ends the wait even if the gate is never set, and
            // null events skip either step.
            _started?.Set();
            _gate?.Wait(10000);

            for (int y = area.Y; y < area.Bottom; y++)
            for (int x = area.X; x < area.Right; x++)
            {
                // The first two values are zeroed and the highlight colour's R goes in the third.
                dst.SetPixel(x, y, 0, 0, _h.Color.R, 255);
            }
        }
    }

    private sealed class FlakyOp : IRasterOp
    {
        private readonly HighlightRect _h;
        private readonly Func<bool> _fail;
        public FlakyOp(HighlightRect h, Func<bool> fail) { _h = h; _fail = fail; }

        public RectI Affects => _h.R;
        public int ReadMargin => 0;

        public void Apply(BgraImage src, BgraImage dst, RectI area)
        {
            // `_fail` is asked on every `Apply`, so a test can switch failure on or off between
            // composes; otherwise the op fills exactly like a highlight.
            if (_fail())
            {
                throw new InvalidOperationException("flaky op");
            }

            Highlight.Rect(src, dst, area, _h.R, _h.Color);
        }
    }

    private sealed class BitmapClipboard : IImageClipboard
    {
        public BitmapSource Bitmap;

        /// <summary>
        /// Throwing here makes any caller that uses `GetImage` instead of `Read` fail loudly.
        /// </summary>
        public BgraImage GetImage(out string error) => throw new InvalidOperationException("the session must use Read");

        public (BgraImage Image, BitmapSource Bitmap) Read(out string error)
        {
            error = null;
            // Only the bitmap is returned, with a null image and no error.
            return (null, Bitmap);
        }
    }

    private sealed class FakeClipboard : IImageClipboard
    {
        public BgraImage Image;
        public string Error;
        public int Reads;

        public BgraImage GetImage(out string error)
        {
            // `Reads` counts every call, including failed ones, and the error is reported only
            // when no image is set.
            Reads++;
            error = Image is null ? Error : null;
            return Image;
        }
    }

    private static readonly Color[] s_colors =
    {
        Colors.Yellow, Colors.Cyan, Color.FromRgb(255, 64, 129), Colors.LimeGreen
    };

    private struct RandomState
    {
        public Random rnd;
    }

    /// <summary>
    /// `Next` has an exclusive upper bound: X 0..39, Y 0..23, width 3..15, height 3..11, radius
    /// 0..2 and last value 0..39. The call order is fixed, so one seed always yields the same
    /// squares.
    /// </summary>
    private static BlurRegion RndSquare(ref RandomState a)
        => new(0, new RectI(a.rnd.Next(0, 40), a.rnd.Next(0, 24), a.rnd.Next(3, 16), a.rnd.Next(3, 12)),
            a.rnd.Next(0, 3), false, a.rnd.Next(0, 40));

    internal static byte[] EncodeBytes(BitmapEncoder enc, BgraImage img)
    {
        // The frame is added to the caller's encoder at 96 DPI, so each call needs a fresh
        // encoder. ToArray copies the bytes before the stream is disposed.
        enc.Frames.Add(BitmapFrame.Create(img.ToBitmapSource(96)));
        using var ms = new MemoryStream();
        enc.Save(ms);
        return ms.ToArray();
    }

    /// <summary>
    /// Same truncating conversion as the perf test's local `Mb`, which takes precedence inside that
    /// method.
    /// </summary>
    internal static long Mb(long b) => b / 1048576;
}
