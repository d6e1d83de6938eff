using System;
using System.IO;
using System.Media;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.Media.Audio;

namespace Clink.Services;

/// <summary>
/// Synthesizes a short, soft software "click". The sound is built once per
/// volume, cached as an in-memory WAV and played asynchronously with
/// PlaySound (SND_MEMORY).
/// </summary>
static class ClickSound
{
    static byte[]? s_wav;
    static double s_volume = -1;

    /// <summary>Unmistakable error tone (click sounds are subtle). Suppressed in quiet mode.</summary>
    public static void PlayError()
    {
        // Quiet mode returns before any synthesis or playback.
        if (QuietMode.Active)
            return;
        try
        {
            SystemSounds.Exclamation.Play();
        }
        catch (Exception ex)
        {
            Log.Warn("Error sound: " + ex.Message);
        }
    }

    public static void Play(double volume)
    {
        if (QuietMode.Active)
            return;
        try
        {
            byte[]? wav = s_wav;
            // Rebuild only when the volume moves by more than 0.001, so repeated clicks reuse the
            // cached WAV.
            if (s_wav == null || Math.Abs(s_volume - volume) > 0.001)
            {
                s_wav = Build(volume);
                s_volume = volume;
            }

            unsafe
            {
                fixed (byte* p = s_wav)
                {
                    // SND_ASYNC keeps a pointer to our pinned WAV: the
                    // cached array is a GC root and never disposed.
                    PInvoke.PlaySound(new PCWSTR((char*)p),
                        HMODULE.Null, SND_FLAGS.SND_ASYNC | SND_FLAGS.SND_NODEFAULT | SND_FLAGS.SND_MEMORY);
                }
            }
            GC.KeepAlive(wav);
        }
        catch (Exception ex)
        {
            Log.Warn("Click sound: " + ex.Message);
        }
    }

    static byte[] Build(double volume)
    {
        const int rate = 48000;
        // 3360 samples / 48000 Hz = 0.07 s.
        const int n = 3360; // 70 ms
        var s = new short[n];
        var r = new Random(7);
        var v = Math.Clamp(volume, 0d, 1d) * 0.9;
        for (int i = 0; i < n; i++)
        {
            double t = i / (double)rate;
            // Noise burst covers only the first 3 ms (144 samples at 48 kHz); the fixed seed on
            // the Random makes every build produce the same burst.
            double click = t < 0.003 ? (r.NextDouble() * 2 - 1) * Math.Exp(-t * 900) * 0.6 : 0;
            double body = Math.Sin(2 * Math.PI * 2600 * t) * Math.Exp(-t * 180) * 0.7;
            double body2 = Math.Sin(2 * Math.PI * 1300 * t) * Math.Exp(-t * 90) * 0.35;
            double val = (click + body + body2) * v;
            // The three parts can sum to 1.65 × 0.9 ≈ 1.49 of full scale, so samples are clamped
            // to the 16-bit range rather than allowed to wrap.
            s[i] = (short)Math.Clamp(val * 32767, short.MinValue, short.MaxValue);
        }
        using var ms = new MemoryStream();
        using (var bw = new BinaryWriter(ms))
        {
            int dataBytes = n * 2;
            // RIFF size counts everything after this field: 36 header bytes plus 6720 data bytes
            // gives 6756.
            bw.Write("RIFF"u8); bw.Write(36 + dataBytes); bw.Write("WAVE"u8);
            bw.Write("fmt "u8); bw.Write(16); bw.Write((short)1); bw.Write((short)1);
            // Mono 16-bit: byte rate is 48000 × 2 = 96000 and block align is 2.
            bw.Write(rate); bw.Write(rate * 2); bw.Write((short)2); bw.Write((short)16);
            bw.Write("data"u8); bw.Write(dataBytes);
            foreach (var x in s) bw.Write(x);
            bw.Flush();
            // Exact-size, pinned copy of the WAV bytes.
            var exact = GC.AllocateUninitializedArray<byte>((int)ms.Length, pinned: true);
            ms.GetBuffer().AsSpan(0, exact.Length).CopyTo(exact);
            return exact;
        }
    }
}
