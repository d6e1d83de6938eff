namespace Windows.Win32.Media.MediaFoundation;

/// <summary>How an encoder spends its bits (codecapi.h), the value of CODECAPI_AVEncCommonRateControlMode.</summary>
internal enum eAVEncCommonRateControlMode : int
{
    eAVEncCommonRateControlMode_CBR = 0,
    eAVEncCommonRateControlMode_PeakConstrainedVBR = 1,
    eAVEncCommonRateControlMode_UnconstrainedVBR = 2,
    eAVEncCommonRateControlMode_Quality = 3,
    eAVEncCommonRateControlMode_LowDelayVBR = 4,
    eAVEncCommonRateControlMode_GlobalVBR = 5,
    eAVEncCommonRateControlMode_GlobalLowDelayVBR = 6,
}
