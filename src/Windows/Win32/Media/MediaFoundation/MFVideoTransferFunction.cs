/*
 * Each number equals the UINT32 stored in MF_MT_TRANSFER_FUNCTION and follows mfobjects.h, not the
 * digits in the names, so MFVideoTransFunc_2084 is 15.
 */
namespace Windows.Win32.Media.MediaFoundation;

/// <summary>The transfer function of a video (mfobjects.h), the value of MF_MT_TRANSFER_FUNCTION.</summary>
internal enum MFVideoTransferFunction : int
{
    /// <summary>
    /// 0 means the transfer function is not known.
    /// </summary>
    MFVideoTransFunc_Unknown = 0,
    MFVideoTransFunc_10 = 1,
    MFVideoTransFunc_18 = 2,
    MFVideoTransFunc_20 = 3,
    MFVideoTransFunc_22 = 4,
    MFVideoTransFunc_709 = 5,
    MFVideoTransFunc_240M = 6,
    MFVideoTransFunc_sRGB = 7,
    MFVideoTransFunc_28 = 8,
    MFVideoTransFunc_Log_100 = 9,
    MFVideoTransFunc_Log_316 = 10,
    MFVideoTransFunc_709_sym = 11,
    MFVideoTransFunc_2020_const = 12,
    MFVideoTransFunc_2020 = 13,
    MFVideoTransFunc_26 = 14,
    MFVideoTransFunc_2084 = 15,
    MFVideoTransFunc_HLG = 16,
    MFVideoTransFunc_10_rel = 17,
}
