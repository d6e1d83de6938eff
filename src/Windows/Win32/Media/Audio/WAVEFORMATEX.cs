using System.Runtime.InteropServices;

namespace Windows.Win32.Media.Audio;

/// <summary>A PCM or float audio format (mmeapi.h), as IAudioClient.GetMixFormat reports it; packed to 18 bytes.</summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal partial struct WAVEFORMATEX
{
    internal ushort wFormatTag;
    internal ushort nChannels;
    internal uint nSamplesPerSec;
    internal uint nAvgBytesPerSec;
    internal ushort nBlockAlign;
    internal ushort wBitsPerSample;
    internal ushort cbSize;
}
