namespace Windows.Win32.Media.MediaFoundation;

/// <summary>How a video's fields are laid out (mfobjects.h), the value of MF_MT_INTERLACE_MODE.</summary>
internal enum MFVideoInterlaceMode : int
{
    MFVideoInterlace_Unknown = 0,
    MFVideoInterlace_Progressive = 2,
    MFVideoInterlace_FieldInterleavedUpperFirst = 3,
    MFVideoInterlace_FieldInterleavedLowerFirst = 4,
    MFVideoInterlace_FieldSingleUpper = 5,
    MFVideoInterlace_FieldSingleLower = 6,
    MFVideoInterlace_MixedInterlaceOrProgressive = 7,
}
