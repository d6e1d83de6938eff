/*
 * Splits H.264 or HEVC Annex B byte streams into NAL units, reads each unit's type from its
 * header, and rewrites access units into 4-byte big-endian length-prefixed form. While doing so it
 * stores the parameter sets it finds into a ParameterSets object. Those stored arrays can then be
 * passed to BuildAvcC or BuildHvcC to build decoder configuration records. BitReader supplies the
 * MSB-first bit and Exp-Golomb reads that BuildHvcC uses to parse the HEVC SPS.
 */
namespace Clink.Encode;

internal static class Nal
{
    public const int H264_SPS = 7, H264_PPS = 8, H264_AUD = 9, H264_IDR = 5, H264_SEI = 6;
    public const int HEVC_VPS = 32, HEVC_SPS = 33, HEVC_PPS = 34, HEVC_AUD = 35;

    /// <summary>
    /// For H.264 the type is the low 5 bits of the first header byte. For HEVC it is bits 1–6, so
    /// 0x40 gives (0x40 &gt;&gt; 1) &amp; 0x3F = 32, a VPS. The span must be non-empty, and Split
    /// never returns empty units.
    /// </summary>
    public static int Type(ReadOnlySpan<byte> nal, bool hevc) => hevc ? (nal[0] >> 1) & 0x3F : nal[0] & 0x1F;
    public static bool IsParameterSet(int type, bool hevc) => hevc ? type is HEVC_VPS or HEVC_SPS or HEVC_PPS : type == H264_SPS || type == H264_PPS;
    /// <summary>
    /// HEVC types 16–21 form the IRAP range of keyframe types.
    /// </summary>
    public static bool IsKeyframeType(int type, bool hevc) => hevc ? type is >= 16 and <= 21 : type == H264_IDR;

    /// <summary>
    /// Returns the (offset, length) of each payload following a 00 00 01 start code. Bytes before
    /// the first start code are dropped, and input with no start code yields an empty list.
    /// </summary>
    public static List<(int Start, int Len)> Split(ReadOnlySpan<byte> data)
    {
        var res = new List<(int, int)>();
        int i = 0, start = -1, n = data.Length;
        while (i + 2 < n)
        {
            if (data[i] == 0 && data[i + 1] == 0 && data[i + 2] == 1)
            {
                if (start >= 0)
                {
                    // Trailing zeros are trimmed, so in a 00 00 00 01 start code the extra leading
                    // zero is not kept as part of the previous unit.
                    int len = i; while (len > start && data[len - 1] == 0) len--;
                    if (len > start) res.Add((start, len - start));
                }
                i += 3; start = i;
            }
            else i++;
        }
        // The final unit runs to the end of the data, with the same trailing-zero trim.
        if (start >= 0 && start < n)
        {
            int len = n; while (len > start && data[len - 1] == 0) len--;
            if (len > start) res.Add((start, len - start));
        }
        return res;
    }

    public static bool ContainsKeyframe(ReadOnlySpan<byte> annexB, bool hevc)
    {
        foreach (var (s, l) in Split(annexB))
            if (IsKeyframeType(Type(annexB.Slice(s, l), hevc), hevc)) return true;
        return false;
    }

    /// <summary>
    /// Works in two passes over the same split. The first pass sizes the output and copies out
    /// parameter sets, so the last unit of each kind wins. The second pass writes a length plus
    /// payload for every unit that is neither a parameter set nor an AUD.
    /// </summary>
    public static byte[] ToLengthPrefixed(ReadOnlySpan<byte> annexB, bool hevc, ParameterSets ps)
    {
        var units = Split(annexB);
        int outSize = 0;
        foreach (var (s, l) in units)
        {
            int t = Type(annexB.Slice(s, l), hevc);
            if (IsParameterSet(t, hevc))
            {
                var d = annexB.Slice(s, l).ToArray();
                // IsParameterSet has already limited t to three types, so any other HEVC parameter
                // set falls through to Pps.
                if (hevc) { if (t == HEVC_VPS) ps.Vps = d; else if (t == HEVC_SPS) ps.Sps = d; else ps.Pps = d; }
                else { if (t == H264_SPS) ps.Sps = d; else ps.Pps = d; }
                continue;
            }
            else if (hevc && t == HEVC_AUD) continue;
            else if (!hevc && t == H264_AUD) continue;
            outSize += 4 + l;
        }
        var outb = new byte[outSize];
        int p = 0;
        foreach (var (s, l) in units)
        {
            int t = Type(annexB.Slice(s, l), hevc);
            if (IsParameterSet(t, hevc)) continue;
            if (hevc && t == HEVC_AUD) continue;
            if (!hevc && t == H264_AUD) continue;
            outb[p++] = (byte)(l >> 24); outb[p++] = (byte)(l >> 16); outb[p++] = (byte)(l >> 8); outb[p++] = (byte)l;
            annexB.Slice(s, l).CopyTo(outb.AsSpan(p)); p += l;
        }
        return outb;
    }

    public static byte[] RemoveEmulationPrevention(ReadOnlySpan<byte> nal)
    {
        var list = new List<byte>(nal.Length);
        int z = 0;
        for (int i = 0; i < nal.Length; i++)
        {
            byte b = nal[i];
            // A 0x03 that follows two zeros and precedes a byte of 3 or less is dropped, and the
            // zero count restarts. A 0x03 as the last byte is kept.
            if (z >= 2 && b == 3 && i + 1 < nal.Length && nal[i + 1] <= 3) { z = 0; continue; }
            list.Add(b);
            z = b == 0 ? z + 1 : 0;
        }
        return list.ToArray();
    }

    /// <summary>
    /// Profile, compatibility and level are copied from SPS bytes 1–3, so the SPS needs at least 4
    /// bytes. 0xFF sets a 4-byte length size and 0xE1 declares one SPS. Lengths are 16-bit
    /// big-endian.
    /// </summary>
    public static byte[] BuildAvcC(byte[] sps, byte[] pps)
    {
        using var m = new MemoryStream();
        m.WriteByte(1);
        m.WriteByte(sps[1]); m.WriteByte(sps[2]); m.WriteByte(sps[3]);
        m.WriteByte(0xFF); m.WriteByte(0xE1);
        m.WriteByte((byte)(sps.Length >> 8)); m.WriteByte((byte)sps.Length); m.Write(sps);
        m.WriteByte(1);
        m.WriteByte((byte)(pps.Length >> 8)); m.WriteByte((byte)pps.Length); m.Write(pps);
        return m.ToArray();
    }

    public static byte[] BuildHvcC(byte[] vps, byte[] sps, byte[] pps)
    {
        // Skips the 2-byte NAL header, then reads a 4-bit id, a 3-bit max-sublayers-minus-1 value
        // and a temporal nesting flag.
        var br = new BitReader(RemoveEmulationPrevention(sps.AsSpan(2)));
        br.Read(4);
        int max = (int)br.Read(3), temp = (int)br.Read(1);
        uint pspace = br.Read(2);
        bool tier = br.Read(1) == 1;
        uint prof = br.Read(5);
        uint compat = br.Read(32);
        ulong consFlags = ((ulong)br.Read(32) << 16) | br.Read(16);
        int level = (int)br.Read(8);
        var gpi = new bool[max]; var gli = new bool[max];
        for (int i = 0; i < max; i++) { gpi[i] = br.Read(1) == 1; gli[i] = br.Read(1) == 1; }
        // When max > 0, 2 bits of padding are skipped for each slot up to 8.
        if (max > 0) for (int i = max; i < 8; i++) br.Read(2);
        // Skips the 88 bits of sublayer profile data and the 8-bit level for each flagged
        // sublayer.
        for (int i = 0; i < max; i++) { if (gpi[i]) { br.Read(32); br.Read(32); br.Read(24); } if (gli[i]) br.Read(8); }
        // The ids, the optional separate-colour flag, the dimensions and the optional conformance
        // window are read only to reach the bit depths.
        br.ReadUE();
        int chr = (int)br.ReadUE(); if (chr == 3) br.Read(1);
        br.ReadUE(); br.ReadUE();
        if (br.Read(1) == 1) { br.ReadUE(); br.ReadUE(); br.ReadUE(); br.ReadUE(); }
        int bitLuma = (int)br.ReadUE(), bitChroma = (int)br.ReadUE();

        using var ms = new MemoryStream();
        ms.WriteByte(1);
        ms.WriteByte((byte)((pspace << 6) | (tier ? 0x20u : 0u) | prof));
        ms.WriteByte((byte)(compat >> 24)); ms.WriteByte((byte)(compat >> 16)); ms.WriteByte((byte)(compat >> 8)); ms.WriteByte((byte)compat);
        for (int s = 40; s >= 0; s -= 8) ms.WriteByte((byte)(consFlags >> s));
        ms.WriteByte((byte)level);
        // Writes reserved bits around zero segmentation and parallelism, followed by the chroma
        // format and the bit depths taken from the SPS.
        ms.WriteByte(0xF0); ms.WriteByte(0x00); ms.WriteByte(0xFC); ms.WriteByte((byte)(0xFC | chr)); ms.WriteByte((byte)(0xF8 | bitLuma)); ms.WriteByte((byte)(0xF8 | bitChroma));
        ms.WriteByte(0); ms.WriteByte(0);
        // numTemporalLayers is max + 1, followed by the nesting flag and lengthSizeMinusOne = 3.
        ms.WriteByte((byte)(0x00 | ((max + 1) << 3) | (temp << 2) | 0x03));
        ms.WriteByte(3);
        WriteNalArray(ms, HEVC_VPS, vps);
        WriteNalArray(ms, HEVC_SPS, sps);
        WriteNalArray(ms, HEVC_PPS, pps);
        return ms.ToArray();
    }

    internal static void WriteNalArray(MemoryStream ms, int type, byte[] nal)
    {
        // Sets the array-completeness bit, declares one NAL, and writes its 16-bit length.
        ms.WriteByte((byte)(0x80 | type));
        ms.WriteByte(0); ms.WriteByte(1);
        ms.WriteByte((byte)(nal.Length >> 8)); ms.WriteByte((byte)nal.Length);
        ms.Write(nal);
    }
}

/// <summary>
/// Reads bits MSB-first, and any read past the end returns zero bits.
/// </summary>
internal sealed class BitReader(byte[] d)
{
    private int _pos;
    public int Position => _pos;

    public uint Read(int bits)
    {
        uint r = 0;
        for (int i = 0; i < bits; i++)
        {
            int byteIx = _pos >> 3;
            int bit = byteIx < d.Length ? (d[byteIx] >> (7 - (_pos & 7))) & 1 : 0;
            r = (r << 1) | (uint)bit; _pos++;
        }
        return r;
    }

    /// <summary>
    /// Exp-Golomb decoding: leading zeros are counted, capped at 32, and then read as a suffix. For
    /// example, 00101 gives z=2, so (1&lt;&lt;2)-1+1 = 4.
    /// </summary>
    public uint ReadUE()
    {
        int z = 0;
        while (Read(1) == 0 && z < 32) z++;
        return z == 0 ? 0u : (1u << z) - 1u + Read(z);
    }

    public uint ReadUvlc()
    {
        int z = 0;
        while (Read(1) == 0 && z < 32) z++;
        // Returns uint.MaxValue when 32 or more leading zeros are seen.
        return z >= 32 ? uint.MaxValue : Read(z) + (1u << z) - 1u;
    }
}
