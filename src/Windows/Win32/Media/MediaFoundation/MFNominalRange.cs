namespace Windows.Win32.Media.MediaFoundation;

/// <summary>The range of a video's sample values (mfobjects.h), the value of MF_MT_VIDEO_NOMINAL_RANGE.</summary>
internal enum MFNominalRange : int
{
    MFNominalRange_Unknown = 0,
    MFNominalRange_Normal = 1,
    MFNominalRange_Wide = 2,
    MFNominalRange_0_255 = 1,
    MFNominalRange_16_235 = 2,
    MFNominalRange_48_208 = 3,
    MFNominalRange_64_127 = 4,
}
