/*
 * Bit flags for PlaySound, combined with bitwise OR.
 */
namespace Windows.Win32.Media.Audio;

/// <summary>How PlaySound finds and plays a sound (playsoundapi.h).</summary>
[Flags]
internal enum SND_FLAGS : uint
{
    SND_SYNC = 0x00000000,
    SND_ASYNC = 0x00000001,
    SND_NODEFAULT = 0x00000002,
    SND_MEMORY = 0x00000004,
    SND_LOOP = 0x00000008,
    SND_NOSTOP = 0x00000010,
    SND_PURGE = 0x00000040,
    SND_APPLICATION = 0x00000080,
    SND_NOWAIT = 0x00002000,
    SND_ALIAS = 0x00010000,
    SND_FILENAME = 0x00020000,
    /// <summary>
    /// Includes the SND_MEMORY bit: 0x00040004 is 0x00040000 | 0x00000004.
    /// </summary>
    SND_RESOURCE = 0x00040004,
    /// <summary>
    /// 0x00110000 carries the SND_ALIAS bit 0x00010000 plus 0x00100000.
    /// </summary>
    SND_ALIAS_ID = 0x00110000,
    SND_SENTRY = 0x00080000,
    SND_SYSTEM = 0x00200000,
}
