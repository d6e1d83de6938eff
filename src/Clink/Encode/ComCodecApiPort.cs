/*
 * Wraps a raw ICodecAPI pointer so callers work with plain uint and bool values instead of
 * VARIANTs. The getters read a VARIANT through GetValue, turn any integer or boolean type into one
 * number with TryNumber, and clear the VARIANT afterwards. The setters build VT_UI4 or VT_BOOL
 * values and return the HRESULT as an int. Describe builds a one-line text report of a key from
 * support, modifiability, range and enumerated values.
 */
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.Media.MediaFoundation;
using Windows.Win32.System.Variant;

namespace Clink.Encode;

// ICodecApiPort over a raw ICodecAPI pointer obtained from the encoder transform.
sealed unsafe partial class ComCodecApiPort : ICodecApiPort
{
    readonly ICodecAPI* _c;

    [System.Runtime.InteropServices.DllImport("oleaut32.dll")]
    static extern int VariantClear(Windows.Win32.System.Variant.VARIANT* pvarg);

    /// <summary>
    /// The constructor only stores the pointer and does not AddRef it, so the caller must keep the
    /// encoder's interface alive while this port is used.
    /// </summary>
    public ComCodecApiPort(ICodecAPI* codec) => _c = codec;

    /// <summary>
    /// Only S_OK counts as supported; S_FALSE and failure codes do not.
    /// </summary>
    public bool IsSupported(Guid key) => _c->IsSupported(&key).Value == 0;

    // Reads a numeric value; a value of a non-numeric type fails with E_FAIL.
    public int GetU32(Guid key, out uint value)
    {
        VARIANT v = default;
        HRESULT hr = _c->GetValue(&key, &v);
        // Set before the failure check so the out value is defined on every return path.
        value = 0;
        if (hr.Failed) return hr.Value;
        try
        {
            if (!TryNumber(v, out ulong n)) return unchecked((int)0x80004005);
            // Truncates to the low 32 bits, so a VT_UI8 value of 0x1_0000_0005 comes back as 5.
            value = (uint)n;
            return hr.Value;
        }
        finally { Clear(&v); }
    }

    // Writes a VT_UI4 value; the HRESULT is returned as it is.
    public int SetU32(Guid key, uint value)
    {
        VARIANT v = default;
        v.Anonymous.Anonymous.vt = VARENUM.VT_UI4;
        v.Anonymous.Anonymous.Anonymous.ulVal = value;
        // A VT_UI4 VARIANT owns no memory, so unlike the getters nothing needs clearing here.
        return _c->SetValue(&key, &v).Value;
    }

    // Writes a VT_BOOL value (VARIANT_TRUE is -1).
    public int SetBool(Guid key, bool value)
    {
        VARIANT v = default;
        v.Anonymous.Anonymous.vt = VARENUM.VT_BOOL;
        v.Anonymous.Anonymous.Anonymous.boolVal = value ? VARIANT_BOOL.VARIANT_TRUE : VARIANT_BOOL.VARIANT_FALSE;
        return _c->SetValue(&key, &v).Value;
    }

    /// <summary>
    /// Swallowing exceptions keeps cleanup in a finally from replacing the result being returned.
    /// </summary>
    static unsafe void Clear(VARIANT* v) { try { VariantClear(v); } catch { } }

    // Reads a boolean value; numeric values count as true when non-zero.
    public int GetBool(Guid key, out bool value)
    {
        VARIANT v = default;
        HRESULT hr = _c->GetValue(&key, &v);
        value = false;
        if (hr.Failed) return hr.Value;
        try
        {
            if (v.vt == VARENUM.VT_BOOL) { value = v.boolVal.Value != 0; return hr.Value; }
            if (!TryNumber(v, out ulong n)) return unchecked((int)0x80004005);
            value = n != 0;
            return hr.Value;
        }
        finally { Clear(&v); }
    }

    static bool TryNumber(VARIANT v, out ulong n)
    {
        n = 0;
        switch (v.vt)
        {
            case VARENUM.VT_UI4: n = v.ulVal; return true;
            // A negative VT_I4 wraps through uint, so -1 becomes 4294967295 rather than a huge
            // 64-bit value.
            case VARENUM.VT_I4: n = (uint)v.lVal; return true;
            case VARENUM.VT_UI8: n = v.ullVal; return true;
            // VT_I8 -1 becomes ulong.MaxValue, which GetU32 then truncates to 0xFFFFFFFF.
            case VARENUM.VT_I8: n = unchecked((ulong)v.llVal); return true;
            case VARENUM.VT_BOOL: n = (ulong)(v.boolVal.Value != 0 ? 1 : 0); return true;
            default: return false;
        }
    }

    // Value formatting for the capability report.
    static string Show(VARIANT v) => v.vt switch
    {
        VARENUM.VT_UI4 => v.ulVal.ToString(),
        VARENUM.VT_I4 => v.lVal.ToString(),
        VARENUM.VT_UI8 => v.ullVal.ToString(),
        VARENUM.VT_I8 => v.llVal.ToString(),
        VARENUM.VT_BOOL => (v.boolVal.Value != 0).ToString(),
        VARENUM.VT_EMPTY => "-",
        _ => "vt" + (ushort)v.vt,
    };

    public string Describe(Guid key)
    {
        HRESULT sup = _c->IsSupported(&key), mod = _c->IsModifiable(&key);
        VARIANT minV = default, maxV = default, stepV = default;
        HRESULT rng = _c->GetParameterRange(&key, &minV, &maxV, &stepV);
        string range;
        // Range VARIANTs are cleared only when GetParameterRange succeeded and may have filled
        // them.
        try { range = rng.Failed ? $"unavailable (0x{(uint)rng.Value:X8})" : $"{Show(minV)}..{Show(maxV)} step {Show(stepV)}"; }
        finally { if (rng.Succeeded) { Clear(&minV); Clear(&maxV); Clear(&stepV); } }
        VARIANT* values = null;
        uint count = 0;
        HRESULT val = _c->GetParameterValues(&key, &values, &count);
        string vals;
        // A success with a null array is still reported as unavailable, showing its code, for
        // example 0x00000000.
        if (val.Failed || values == null) vals = $"unavailable (0x{(uint)val.Value:X8})";
        else
        {
            try
            {
                var sb = new System.Text.StringBuilder();
                for (uint i = 0; i < count && i < 8; i++) sb.Append(i > 0 ? "," : "").Append(Show(values[i]));
                // With 12 values the text is the first eight, then ",... (12)".
                if (count > 8) sb.Append(",... (").Append(count).Append(')');
                vals = sb.ToString();
            }
            finally
            {
                // Every element is cleared, not just the eight shown, before the array itself is
                // freed.
                for (uint i = 0; i < count; i++) Clear(&values[i]);
                Windows.Win32.PInvoke.CoTaskMemFree(values);
            }
        }
        // HRESULTs are printed raw, so S_FALSE appears as 0x00000001 and is not folded into a
        // yes/no answer.
        return $"IsSupported=0x{(uint)sup.Value:X8} IsModifiable=0x{(uint)mod.Value:X8} range={range} values={vals}";
    }
}
