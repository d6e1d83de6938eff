namespace Windows.Win32.Media.MediaFoundation;

/// <summary>The RGB to YUV matrix of a video (mfobjects.h), the value of MF_MT_YUV_MATRIX.</summary>
internal enum MFVideoTransferMatrix : int
{
    MFVideoTransferMatrix_Unknown = 0,
    MFVideoTransferMatrix_BT709 = 1,
    MFVideoTransferMatrix_BT601 = 2,
    MFVideoTransferMatrix_SMPTE240M = 3,
    MFVideoTransferMatrix_BT2020_10 = 4,
    MFVideoTransferMatrix_BT2020_12 = 5,
}
