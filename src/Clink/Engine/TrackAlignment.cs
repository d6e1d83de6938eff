using System;
using System.Collections.Generic;
using System.Linq;

namespace Clink.Engine;

/// <summary>How far one clip track is from another, measured by cross-correlation of the two signals. Reliable says
/// whether that place stands out against the rest of the curve — a repeated loop correlates with itself one cycle
/// along, so on its own the peak says nothing about whether the offset is real.</summary>
internal readonly record struct LagEstimate(bool Reliable, long Lag, double Peak, double Ratio, string Why);

/// <summary>
/// Cross-correlation between two audio tracks of one clip: how far the source track is shifted against the mix.
/// </summary>
internal static class TrackAlignment
{
    /// <summary>The rate the tracks are compared at; the search lines up 300 ms either way.</summary>
    public const int Rate = 48000, MaxLag = 14400, Guard = 64;

    const int Block = 1024, WindowBlocks = 117, MinWindowFrames = 24_000, MaxWindows = 6;
    const int MaxScanBlocks = 56250;
    const double SilentRms = 0.003, MinPeak = 0.08, MinRatio = 1.5;

    public static LagEstimate Measure(string path, uint mixStream, long mixOffset, uint sourceStream, long sourceOffset)
    {
        // Scan reads at most MaxScanBlocks blocks of 1024 frames, which at 48 kHz is the first
        // 1,200 s of the source track.
        var energy = Scan(path, sourceStream, sourceOffset);
        int blocks = energy.Length;
        // The window comes first, because its length decides how much of the mix has to be read and the size of
        // every buffer.
        int wb = Math.Min(WindowBlocks, blocks);
        var starts = blocks == 0 ? new List<int>() : LoudestWindows(energy, wb);
        // A track with no block louder than SilentRms counts as aligned at lag 0, because there is
        // nothing to measure.
        if (starts.Count == 0)
            return new LagEstimate(true, 0, 0, 0, "silent");
        // 24,000 frames is half a second at 48 kHz; less than that is rejected rather than
        // guessed.
        if (wb * Block < MinWindowFrames)
            return new LagEstimate(false, 0, 0, 0, "the track is too short to compare");

        int frames = wb * Block;
        // For a full window that is 119,808 + 28,800 = 148,608 frames, which pads to m = 262,144.
        int need = frames + MaxLag * 2; // the mix, enough to line the source up at any lag
        // The transform length: the mix window padded to a power of two.
        int m = 1;
        while (m < need) m *= 2;
        var xl = new float[frames]; var xr = new float[frames]; var yl = new float[need]; var yr = new float[need];
        // The curve holds one value per lag from -MaxLag to +MaxLag, 28,801 in all. Curve, ey and
        // ex are never cleared between windows, so every window tried adds onto the sums of the
        // louder ones before it.
        var curve = new double[MaxLag * 2 + 1]; var ey = new double[curve.Length];
        double ex = 0;
        // Transform scratch, reused for every window: the summed cross-spectrum, source and mix, each as re/im.
        var scratch = new double[6][];
        for (int k = 0; k < scratch.Length; k++) scratch[k] = new double[m];
        LagEstimate estimate = default;
        foreach (int block in starts)
        {
            long first = sourceOffset + (long)block * Block;
            ReadWindow(path, sourceStream, sourceOffset, first, frames, xl, xr);
            // The mix is read from MaxLag frames before the source window, so a negative lag can
            // reach audio earlier in the mix. Frames before the track starts stay zero.
            ReadWindow(path, mixStream, mixOffset, first - MaxLag, need, yl, yr);
            Correlate(xl, xr, frames, yl, yr, need, scratch, curve, ey, ref ex);
            estimate = Decide(curve, ex, ey);
            // Windows are tried loudest first, and the first reliable verdict is returned at once.
            if (estimate.Reliable) return estimate;
        }
        // No window gave a reliable lag: the last verdict says why.
        return estimate;
    }

    static float[] Scan(string path, uint stream, long offset)
    {
        var energy = new List<float>();
        // The buffer holds one block of interleaved stereo frames, left and right.
        var buf = new float[Block * 2];
        using var reader = new Trimmer.PcmTrackReader(path, stream, offset, offset, long.MaxValue / 4);
        while (energy.Count < MaxScanBlocks)
        {
            int frames = reader.ReadBlock(buf);
            if (frames <= 0) break;
            double sum = 0;
            for (int i = 0; i < frames * 2; i++) sum += (double)buf[i] * buf[i];
            // The mean square is kept rather than RMS. For that reason LoudestWindows compares
            // against SilentRms squared.
            energy.Add((float)(sum / (frames * 2)));
        }
        return energy.ToArray();
    }

    /// <summary>The loudest non-overlapping windows of a track, as window-start blocks, loudest first; windows
    /// quieter than silence are not taken.</summary>
    static List<int> LoudestWindows(float[] energy, int wb)
    {
        var prefix = new double[energy.Length + 1];
        for (int i = 0; i < energy.Length; i++) prefix[i + 1] = prefix[i] + energy[i];
        // Window sums come from prefix sums, so each start costs one subtraction. Since wb is at
        // most the block count, count is always at least 1.
        int count = energy.Length - wb + 1;
        var sums = new double[count];
        for (int i = 0; i < count; i++) sums[i] = prefix[i + wb] - prefix[i];
        var taken = new bool[count];
        var starts = new List<int>();
        while (starts.Count < MaxWindows)
        {
            int best = -1;
            for (int i = 0; i < count; i++)
                if (!taken[i] && (best < 0 || sums[i] > sums[best])) best = i;
            // This compares the mean energy per block with SilentRms² = 9e-6. A window below that
            // ends the search, because the ones after it are quieter still.
            if (best < 0 || sums[best] / wb < SilentRms * SilentRms) break;
            starts.Add(best);
            // Every start whose window would overlap the chosen one is marked taken, so the
            // windows returned never share a block.
            for (int i = Math.Max(0, best - wb + 1); i <= Math.Min(count - 1, best + wb - 1); i++) taken[i] = true;
        }
        return starts;
    }

    /// <summary>Reads <paramref name="frames"/> stereo frames of a track from frame <paramref name="first"/> on into
    /// the two channel arrays; what the track does not cover stays zero.</summary>
    static void ReadWindow(string path, uint stream, long offset, long first, int frames, float[] left, float[] right)
    {
        Array.Clear(left); Array.Clear(right);
        using var reader = new Trimmer.PcmTrackReader(path, stream, offset, first, long.MaxValue / 4);
        var buf = new float[Block * 2];
        int done = 0;
        while (done < frames)
        {
            int got = reader.ReadBlock(buf);
            if (got <= 0) break;
            // A block running past the requested frames is cut off here. Done still advances by
            // the whole block, which ends the loop.
            int count = Math.Min(got, frames - done);
            for (int i = 0; i < count; i++) { left[done + i] = buf[2 * i]; right[done + i] = buf[2 * i + 1]; }
            done += got;
        }
    }

    /// <summary>Adds, for every shift of <paramref name="yl"/>/<paramref name="yr"/> by up to MaxLag either way, the
    /// cross-correlation with the window x into <paramref name="num"/> and the energy of the mix under the window into
    /// <paramref name="ey"/>; the window's own energy goes into <paramref name="ex"/>. Both channels sum into the
    /// same curve.</summary>
    static void Correlate(float[] xl, float[] xr, int w, float[] yl, float[] yr, int ylen,
        double[][] s, double[] num, double[] ey, ref double ex)
    {
        // s[0], s[1] = the summed cross-spectrum; s[2], s[3] = the source channel's spectrum; s[4], s[5] = the mix
        // channel's spectrum.
        int points = s[0].Length;
        var sre = s[0]; var sim = s[1];
        var bre = s[2]; var bim = s[3]; var yre = s[4]; var yim = s[5];
        Array.Clear(sre); Array.Clear(sim);
        // This holds the running energy of the mix over both channels. Index i + 1 holds sample i,
        // so any span of w frames sums by one subtraction.
        var prefix = new double[ylen + 1];
        for (int ch = 0; ch < 2; ch++)
        {
            var x = ch == 0 ? xl : xr; var y = ch == 0 ? yl : yr;
            Array.Clear(bre); Array.Clear(bim); Array.Clear(yre); Array.Clear(yim);
            // Zero-padding turns the transform's circular convolution into the linear one wanted here: sum over one
            // track's frames, whatever part of the other's overlaps them.
            for (int i = 0; i < w; i++) { bre[i] = x[i]; ex += (double)x[i] * x[i]; }
            // Each sample's square goes in for both channels. The running sum is taken once after
            // the loop, in the later pass.
            for (int i = 0; i < ylen; i++) { yre[i] = y[i]; prefix[i + 1] += (double)y[i] * y[i]; }
            Fft.Transform(bre, bim, false);
            Fft.Transform(yre, yim, false);
            for (int i = 0; i < points; i++)
            {
                // Conjugated product: sre[j] = Sum x[t] y[t + lag].
                sre[i] += bre[i] * yre[i] + bim[i] * yim[i];
                sim[i] += bre[i] * yim[i] - bim[i] * yre[i];
            }
        }
        // After the inverse transform, index j holds the sum of x[t]·y[t + j]. Only the first
        // 2·MaxLag + 1 indices are read, and those never wrap because m ≥ ylen.
        Fft.Transform(sre, sim, true);
        for (int i = 0; i < ylen; i++) prefix[i + 1] += prefix[i];
        // The mix was read from MaxLag frames before the window, so lag L sits at index L + MaxLag.
        for (int lag = -MaxLag; lag <= MaxLag; lag++)
        {
            int at = lag + MaxLag;
            num[at] += sre[at];
            // This is the mix energy under the w frames that line up with the window at this lag,
            // the denominator of the normalised score.
            ey[at] += prefix[at + w] - prefix[at];
        }
    }

    static LagEstimate Decide(double[] num, double ex, double[] ey)
    {
        int n = num.Length;
        var score = new double[n];
        int best = 0;
        for (int i = 0; i < n; i++)
        {
            // Num / sqrt(ex·ey) is a normalised correlation, between -1 and 1. A lag where either
            // side has no energy scores 0.
            score[i] = ex > 0 && ey[i] > 0 ? num[i] / Math.Sqrt(ex * ey[i]) : 0;
            if (score[i] > score[best]) best = i;
        }
        double peak = score[best];
        // The runner-up is the best PLACE: a local maximum more than Guard frames from the winner. A lag
        // window wider than its repetition has one place per copy, and its lead over the runner-up is its ratio.
        double second = 0;
        for (int i = 0; i < n; i++)
            if (Math.Abs(i - best) > Guard && i > 0 && i < n - 1 && score[i] >= score[i - 1] && score[i] >= score[i + 1])
                second = Math.Max(second, score[i]);
        // When no other local maximum exists, the ratio is capped at 999 so it stays finite.
        double ratio = second > 1e-9 ? Math.Min(peak / second, 999) : 999;
        long lag = best - MaxLag;
        string why = peak < MinPeak ? "the source hardly shows in the mix"
                   : best < 3 || best > n - 4 ? $"the lag is beyond the {(MaxLag * 1000 / Rate)} ms searched"
                   : ratio < MinRatio ? "the sound repeats itself, or has nothing in common with the mix, so the lag is not clear"
                   : "";
        // An unreliable estimate always reports lag 0, yet keeps peak and ratio for the message.
        return why.Length is 0 ? new LagEstimate(true, lag, peak, ratio, "") : new LagEstimate(false, 0, peak, ratio, why);
    }

    /// <summary>In-place radix-2 transform for power-of-two lengths, with twiddle tables cached per length.</summary>
    private static class Fft
    {
        static System.ValueTuple<double[], double[]> Table(int n)
        {
            // The lock makes the cache safe to fill from several threads. Each table is built once
            // per length and then only read.
            lock (s_tables)
            {
                if (s_tables.TryGetValue(n, out var t)) return t;
                var c = new double[n / 2]; var s = new double[n / 2];
                for (int k = 0; k < n / 2; k++)
                {
                    c[k] = Math.Cos(2 * Math.PI * k / n);
                    s[k] = Math.Sin(2 * Math.PI * k / n);
                }
                return s_tables[n] = new(c, s);
            }
        }

        public static void Transform(double[] re, double[] im, bool inverse)
        {
            int n = re.Length;
            // Bit-reversal shuffle. It permutes re and im in exact lockstep, so the two arrays still hold the
            // complex samples paired up.
            for (int i = 1, j = 0; i < n; i++)
            {
                int bit = n >> 1;
                // This increments j as a bit-reversed counter, clearing high set bits and then
                // setting the first clear one.
                for (; (j & bit) != 0; j ^= bit, bit >>= 1) { }
                j ^= bit;
                // Only i < j swaps, so each pair is exchanged once and not swapped back.
                if (i < j) { (re[i], re[j]) = (re[j], re[i]); (im[i], im[j]) = (im[j], im[i]); }
            }
            var (twc, tws) = Table(n);
            // Butterflies, one pass per doubling of the length.
            for (int len = 2; len <= n; len <<= 1)
            {
                int half = len >> 1, step = n / len;
                for (int start = 0; start < n; start += len)
                    for (int k = 0; k < half; k++)
                    {
                        // The forward transform uses e^(-2πik/len) and the inverse uses the
                        // positive sign. Index k·step picks that root out of the full-length
                        // table.
                        double wc = twc[k * step], ws = inverse ? tws[k * step] : -tws[k * step];
                        int a = start + k, b = a + half;
                        double xr = re[b] * wc - im[b] * ws, xi = re[b] * ws + im[b] * wc;
                        re[b] = re[a] - xr; im[b] = im[a] - xi;
                        re[a] += xr; im[a] += xi;
                    }
            }
            if (inverse)
            {
                // Only the inverse is scaled by 1/n, so forward then inverse gives back the input.
                double scale = 1.0 / n;
                for (int i = 0; i < n; i++) { re[i] *= scale; im[i] *= scale; }
            }
        }

        /// <summary>Twiddle tables by point count: cos and sin of 2*pi*k/n for the first half of the circle.</summary>
        static readonly System.Collections.Generic.Dictionary<int, System.ValueTuple<double[], double[]>> s_tables = new();
    }
}

/// <summary>
/// <c>trim &lt;clip&gt; &lt;out&gt; &lt;from&gt; &lt;to&gt; [--gain Name=x] [--drop Name]</c>
///
/// Without options every audio track is copied. Given volumes and drops, the tracks are planned by MixPlan and what
/// becomes of each output track is printed before the trim.
/// </summary>
internal static class TrimCli
{
    public static void Run(string[] args)
    {
        var clip = args[1];
        var output = args[2];
        double from = double.Parse(args[3]), to = double.Parse(args[4]);
        var gains = new List<(string Track, float Gain)>();
        var drops = new List<string>();
        for (int i = 5; i < args.Length; i++)
        {
            if (args[i].Equals("--gain", System.StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
                gains.Add(ParseGain(args[++i]));
            else if (args[i].Equals("--drop", System.StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
                drops.Add(args[++i]);
            else throw new System.ArgumentException("Unknown option '" + args[i] + "' (expected --gain Name=volume or --drop Name)");
        }
        if (gains.Count is 0 && drops.Count is 0)
        {
            Trimmer.Trim(clip, output, from, to, null); // every track copied
            return;
        }
        var tracks = Trimmer.ReadAudioTracks(clip) ?? throw new System.InvalidOperationException(
            "--gain and --drop need a clip written by Clink (its audio tracks have names)");
        var names = tracks.Select(t => t.Name).ToArray();
        var volumes = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Repeat(1f, names.Length));
        var included = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Repeat(true, names.Length));
        foreach (var g in gains) volumes[IndexOf(names, g.Track)] = g.Gain;
        foreach (var d in drops) included[IndexOf(names, d)] = false;
        var roles = MixPlan.Roles(names, names.Length);
        ClipAlignment alignment = ClipAlignment.Read(clip);
        if (alignment.Unlined.Length != 0)
        {
            var unlined = string.Join(", ", alignment.Unlined.Select(i => names[i]));
            System.Console.WriteLine($"  {(alignment.Untrusted ? "This Windows reads clips differently: sources cannot be changed inside All audio" : "Recorded or trimmed by an older Clink: sources cannot be changed inside All audio")} ({unlined}: their volumes only change their own tracks)");
            roles = MixPlan.WithoutTracks(roles, alignment.Unlined);
        }
        var mix = MixPlan.Export(roles, included, volumes);
        for (int i = 0; i < mix.Length; i++) System.Console.WriteLine("  " + Describe(i, names, mix[i]));
        Trimmer.Trim(clip, output, from, to, names, mix);
    }

    internal static (string Track, float Gain) ParseGain(string text)
    {
        int split = text.IndexOf('=');
        if (split <= 0 || split == text.Length - 1)
            throw new System.ArgumentException("--gain expects Name=volume, not '" + text + "'");
        var value = text[(split + 1)..].Trim();
        bool percent = value.EndsWith('%');
        if (percent) value = value[..^1];
        if (!float.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float gain) || gain < 0 || float.IsInfinity(gain))
            throw new System.ArgumentException($"--gain {text}: the volume is a number from 0 up (0.5 or 50%)");
        return (text[..split].Trim(), percent ? gain / 100f : gain);
    }

    static int IndexOf(string[] names, string name)
    {
        var at = System.Array.FindIndex(names, n => n.Equals(name, System.StringComparison.OrdinalIgnoreCase));
        if (at < 0) throw new System.ArgumentException($"The clip has no track '{name}' (it has {string.Join(", ", names)})");
        return at;
    }

    static string Describe(int index, string[] names, TrackMix m)
    {
        var head = $"track {index + 1} {names[index]}:";
        if (!m.Include) return head + " dropped";
        if (m.Sum is null) return head + (System.Math.Abs(m.Gain - 1) < 0.001f ? " copied" : $" volume x{m.Gain:0.00}");
        var from = m.Sum.Length is 0 ? "silence" : string.Join(" + ", m.Sum.Select(s => $"{names[s.Track]} x{s.Gain:0.00}"));
        return $"{head} rendered from {from} (master x{m.Gain:0.00})";
    }
}
