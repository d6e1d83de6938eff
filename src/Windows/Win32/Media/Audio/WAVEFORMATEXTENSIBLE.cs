using System.Runtime.InteropServices;

namespace Windows.Win32.Media.Audio;

/// <summary>
/// A WAVEFORMATEX whose wFormatTag is WAVE_FORMAT_EXTENSIBLE (mmreg.h): the sample kind is then SubFormat
/// (KSDATAFORMAT_SUBTYPE_PCM or _IEEE_FLOAT). Packed to 40 bytes.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal partial struct WAVEFORMATEXTENSIBLE
{
    internal WAVEFORMATEX Format;
    internal _Samples_e__Union Samples;
    internal uint dwChannelMask;
    internal Guid SubFormat;

    [StructLayout(LayoutKind.Explicit, Pack = 1)]
    internal partial struct _Samples_e__Union
    {
        [FieldOffset(0)]
        internal ushort wValidBitsPerSample;
        [FieldOffset(0)]
        internal ushort wSamplesPerBlock;
        [FieldOffset(0)]
        internal ushort wReserved;
    }
}
