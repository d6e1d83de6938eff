namespace Windows.Win32.Media.MediaFoundation;

/// <summary>An H.264 profile (codecapi.h), the value of MF_MT_MPEG2_PROFILE for H.264.</summary>
internal enum eAVEncH264VProfile : int
{
    eAVEncH264VProfile_unknown = 0,
    eAVEncH264VProfile_Simple = 66,
    eAVEncH264VProfile_Base = 66,
    eAVEncH264VProfile_Main = 77,
    eAVEncH264VProfile_High = 100,
    eAVEncH264VProfile_422 = 122,
    eAVEncH264VProfile_High10 = 110,
    eAVEncH264VProfile_444 = 244,
    eAVEncH264VProfile_Extended = 88,
}
