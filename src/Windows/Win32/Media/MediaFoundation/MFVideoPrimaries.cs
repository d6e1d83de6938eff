/*
 * Each number equals the UINT32 stored in MF_MT_VIDEO_PRIMARIES, so it must match mfobjects.h
 * exactly.
 */
namespace Windows.Win32.Media.MediaFoundation;

/// <summary>The color primaries of a video (mfobjects.h), the value of MF_MT_VIDEO_PRIMARIES.</summary>
internal enum MFVideoPrimaries : int
{
    /// <summary>
    /// 0 means the primaries are not known.
    /// </summary>
    MFVideoPrimaries_Unknown = 0,
    MFVideoPrimaries_reserved = 1,
    MFVideoPrimaries_BT709 = 2,
    MFVideoPrimaries_BT470_2_SysM = 3,
    MFVideoPrimaries_BT470_2_SysBG = 4,
    MFVideoPrimaries_SMPTE170M = 5,
    MFVideoPrimaries_SMPTE240M = 6,
    MFVideoPrimaries_EBU3213 = 7,
    MFVideoPrimaries_SMPTE_C = 8,
    MFVideoPrimaries_BT2020 = 9,
    MFVideoPrimaries_XYZ = 10,
    MFVideoPrimaries_DCI_P3 = 11,
    MFVideoPrimaries_ACES = 12,
}
