namespace Windows.Win32.Media.MediaFoundation;

/// <summary>An H.265 profile (codecapi.h), the value of MF_MT_MPEG2_PROFILE for HEVC.</summary>
internal enum eAVEncH265VProfile : int
{
    eAVEncH265VProfile_unknown = 0,
    eAVEncH265VProfile_Main_420_8 = 1,
    eAVEncH265VProfile_Main_420_10 = 2,
    eAVEncH265VProfile_Main_420_12 = 3,
    eAVEncH265VProfile_Main_422_10 = 4,
    eAVEncH265VProfile_Main_422_12 = 5,
    eAVEncH265VProfile_Main_444_8 = 6,
}
