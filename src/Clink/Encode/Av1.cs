namespace Clink.Encode;

/// <summary>
/// AV1 in MP4 (the experimental codec): OBUs of the low-overhead bitstream format, the sequence header,
/// samples as ISO/IEC 14496-12 wants them (every OBU with its size, no temporal delimiters) and the av1C box.
/// </summary>
internal static class Av1
{
    const int SequenceHeaderType = 1, TemporalDelimiterType = 2, FrameHeaderType = 3, FrameType = 6;

    /// <summary>One OBU: its type, where its header and payload are, and whether it carried obu_size.</summary>
    internal readonly record struct Obu(int Type, int Offset, int HeaderLength, int PayloadOffset, int PayloadLength, bool HasSize)
    {
        public int End => PayloadOffset + PayloadLength;
    }

    /// <summary>What the sequence header says about the stream, as far as av1C and the log need it.</summary>
    internal sealed record SequenceHeaderInfo(int Profile, int Level, int Tier, int BitDepth, bool Monochrome,
        bool SubsamplingX, bool SubsamplingY, int ChromaSamplePosition, int MaxWidth, int MaxHeight);

    /// <summary>Splits a temporal unit into its OBUs; an OBU without obu_size runs to the end.</summary>
    public static bool TryParse(ReadOnlySpan<byte> data, List<Obu> obus, out string error)
    {
        int at = 0;
        while (at < data.Length)
        {
            byte h = data[at];
            if ((h & 0x80) != 0) { error = $"forbidden bit set at {at}"; return false; }
            int type = (h >> 3) & 0xF;
            bool ext = (h & 0x4) != 0, hasSize = (h & 0x2) != 0;
            int header = ext ? 2 : 1;
            if (at + header > data.Length) { error = $"OBU header cut at {at}"; return false; }
            int payloadAt = at + header;
            long size;
            if (hasSize)
            {
                if (!TryLeb128(data[payloadAt..], out size, out int n)) { error = $"bad obu_size at {at}"; return false; }
                header += n;
                payloadAt += n;
            }
            else size = data.Length - payloadAt;
            if (size < 0 || payloadAt + size > data.Length) { error = $"OBU at {at} runs past the end"; return false; }
            obus.Add(new Obu(type, at, header, payloadAt, (int)size, hasSize));
            at = payloadAt + (int)size;
        }
        error = "";
        return true;
    }

    static bool TryLeb128(ReadOnlySpan<byte> d, out long value, out int length)
    {
        value = 0;
        for (length = 0; length < 8 && length < d.Length; length++)
        {
            value |= (long)(d[length] & 0x7F) << (7 * length);
            if ((d[length] & 0x80) == 0) { length++; return true; }
        }
        return false;
    }

    static void WriteLeb128(List<byte> o, int value)
    {
        do
        {
            byte b = (byte)(value & 0x7F);
            value >>= 7;
            o.Add(value != 0 ? (byte)(b | 0x80) : b);
        } while (value != 0);
    }

    /// <summary>One OBU written again with its size field set.</summary>
    static void Sized(List<byte> o, ReadOnlySpan<byte> data, Obu obu)
    {
        o.Add((byte)(data[obu.Offset] | 0x2));
        if (data[obu.Offset] is var h && (h & 0x4) != 0) o.Add(data[obu.Offset + 1]);
        WriteLeb128(o, obu.PayloadLength);
        o.AddRange(data.Slice(obu.PayloadOffset, obu.PayloadLength).ToArray());
    }

    /// <summary>Whether the unit holds a key frame (a shown frame header of frame_type KEY_FRAME).</summary>
    public static bool ContainsKeyframe(ReadOnlySpan<byte> tu)
    {
        var obus = new List<Obu>();
        if (!TryParse(tu, obus, out _)) return false;
        foreach (var o in obus)
            // show_existing_frame is the first bit and frame_type the next two; KEY_FRAME is 0.
            if (o.Type is FrameHeaderType or FrameType && o.PayloadLength > 0 && (tu[o.PayloadOffset] & 0xE0) == 0)
                return true;
        return false;
    }

    /// <summary>The sequence header OBU in <paramref name="data"/>, with its size field; null if there is none.</summary>
    public static byte[]? FindSequenceHeader(ReadOnlySpan<byte> data)
    {
        var obus = new List<Obu>();
        if (!TryParse(data, obus, out _)) return null;
        foreach (var o in obus)
            if (o.Type == SequenceHeaderType)
            {
                var b = new List<byte>();
                Sized(b, data, o);
                return b.ToArray();
            }
        return null;
    }

    /// <summary>The unit as an MP4 sample: every OBU with its size, temporal delimiters left out. Output that does not
    /// parse is stored as it is.</summary>
    public static byte[] ToSample(ReadOnlySpan<byte> tu)
    {
        var obus = new List<Obu>();
        if (!TryParse(tu, obus, out _)) return tu.ToArray();
        var o = new List<byte>(tu.Length + 8);
        foreach (var obu in obus)
            if (obu.Type != TemporalDelimiterType) Sized(o, tu, obu);
        return o.ToArray();
    }

    /// <summary>The av1C box body (AV1 codec configuration record) for a sequence header OBU.</summary>
    public static byte[] BuildAv1C(byte[]? sequenceHeaderObu)
    {
        if (sequenceHeaderObu is null) throw new InvalidOperationException("AV1 encoder did not provide a Sequence Header OBU");
        var obus = new List<Obu>();
        if (!TryParse(sequenceHeaderObu, obus, out var error) || obus.Count == 0) throw new InvalidDataException("AV1 sequence header: " + error);
        var s = ParseSequenceHeader(sequenceHeaderObu.AsSpan(obus[0].PayloadOffset, obus[0].PayloadLength));
        var b = new List<byte>
        {
            0x81,                                               // marker, version 1
            (byte)(s.Profile << 5 | s.Level),
            (byte)(s.Tier << 7 | (s.BitDepth > 8 ? 0x40 : 0) | (s.BitDepth == 12 ? 0x20 : 0) | (s.Monochrome ? 0x10 : 0)
                   | (s.SubsamplingX ? 0x08 : 0) | (s.SubsamplingY ? 0x04 : 0) | s.ChromaSamplePosition),
            0,                                                  // no initial presentation delay
        };
        b.AddRange(sequenceHeaderObu);
        return b.ToArray();
    }

    /// <summary>Reads the fields of a sequence header OBU's payload (AV1 specification 5.5).</summary>
    public static SequenceHeaderInfo ParseSequenceHeader(ReadOnlySpan<byte> payload)
    {
        var r = new Bits(payload.ToArray());
        int profile = r.F(3);
        r.F(1);                                             // still_picture
        bool reduced = r.F(1) == 1;
        int level, tier = 0;
        if (reduced) level = r.F(5);
        else
        {
            bool decoderModel = false, initialDelay;
            int bufferDelayLength = 0;
            if (r.F(1) == 1)                                // timing_info_present_flag
            {
                r.F(32); r.F(32);
                if (r.F(1) == 1) r.Uvlc();                  // equal_picture_interval
                decoderModel = r.F(1) == 1;
                if (decoderModel) { bufferDelayLength = r.F(5) + 1; r.F(32); r.F(5); r.F(5); }
            }
            initialDelay = r.F(1) == 1;
            int points = r.F(5) + 1;
            level = 0;
            for (int i = 0; i < points; i++)
            {
                r.F(12);                                    // operating_point_idc
                int l = r.F(5), t = l > 7 ? r.F(1) : 0;
                if (i == 0) { level = l; tier = t; }
                if (decoderModel && r.F(1) == 1) { r.F(bufferDelayLength); r.F(bufferDelayLength); r.F(1); }
                if (initialDelay && r.F(1) == 1) r.F(4);
            }
        }
        int widthBits = r.F(4) + 1, heightBits = r.F(4) + 1;
        int maxWidth = r.F(widthBits) + 1, maxHeight = r.F(heightBits) + 1;
        if (!reduced && r.F(1) == 1) { r.F(4); r.F(3); }    // frame_id_numbers_present_flag
        r.F(3);                                             // 128x128 superblock, filter intra, intra edge filter
        if (!reduced)
        {
            r.F(4);                                         // interintra, masked, warped motion, dual filter
            bool orderHint = r.F(1) == 1;
            if (orderHint) r.F(2);                          // jnt_comp, ref_frame_mvs
            int screenContent = r.F(1) == 1 ? 2 : r.F(1);
            if (screenContent > 0 && r.F(1) == 0) r.F(1);   // seq_choose_integer_mv, seq_force_integer_mv
            if (orderHint) r.F(3);
        }
        r.F(3);                                             // superres, cdef, restoration
        // color_config
        bool high = r.F(1) == 1;
        int bitDepth = profile == 2 && high ? (r.F(1) == 1 ? 12 : 10) : high ? 10 : 8;
        bool mono = profile != 1 && r.F(1) == 1;
        int cp = 2, tc = 2, mc = 2;
        if (r.F(1) == 1) { cp = r.F(8); tc = r.F(8); mc = r.F(8); }
        bool sx = true, sy = true;
        int position = 0;
        if (mono) r.F(1);
        else if (cp == 1 && tc == 13 && mc == 0) sx = sy = false;
        else
        {
            r.F(1);                                         // color_range
            if (profile == 1) sx = sy = false;
            else if (profile == 2)
            {
                if (bitDepth == 12) { sx = r.F(1) == 1; sy = sx && r.F(1) == 1; }
                else { sx = true; sy = false; }
            }
            if (sx && sy) position = r.F(2);
        }
        return new SequenceHeaderInfo(profile, level, tier, bitDepth, mono, sx, sy, position, maxWidth, maxHeight);
    }

    public static string Describe(SequenceHeaderInfo s) =>
        $"profile {s.Profile} level {s.Level} tier {s.Tier}, {s.BitDepth}-bit " +
        $"{(s.Monochrome ? "mono" : s.SubsamplingX ? s.SubsamplingY ? "4:2:0" : "4:2:2" : "4:4:4")}, up to {s.MaxWidth}x{s.MaxHeight}";

    /// <summary>Reads bits most significant first; reading past the end throws.</summary>
    sealed class Bits(byte[] data)
    {
        int _bit;

        public int F(int n)
        {
            long v = 0;
            for (int i = 0; i < n; i++, _bit++)
            {
                if (_bit >> 3 >= data.Length) throw new InvalidDataException("sequence header cut short");
                v = v << 1 | (uint)(data[_bit >> 3] >> (7 - (_bit & 7)) & 1);
            }
            return (int)v;
        }

        public long Uvlc()
        {
            int zeros = 0;
            while (F(1) == 0) zeros++;
            return zeros >= 32 ? uint.MaxValue : F(zeros) + (1L << zeros) - 1;
        }
    }
}
