using Windows.Win32.Media.MediaFoundation;

namespace Clink.Encode;

/// <summary>Encoder settings for the offline path.</summary>
/// <param name="LowLatency">`CODECAPI_AVLowLatencyMode`.</param>
/// <param name="QualityVsSpeed">`CODECAPI_AVEncCommonQualityVsSpeed`, 0-100.</param>
/// <param name="BFrames">`CODECAPI_AVEncMPVDefaultBPictureCount`.</param>
/// <param name="RateControl">The rate-control mode.</param>
internal sealed record OfflineEncoderSettings(
    bool LowLatency = true,
    uint QualityVsSpeed = 66,
    uint BFrames = 0,
    eAVEncCommonRateControlMode RateControl = eAVEncCommonRateControlMode.eAVEncCommonRateControlMode_CBR)
{
    /// <summary>
    /// Shared instance used by VideoEncoderOptions.Offline when no settings are given; being a
    /// record, changes are made with a copy, not in place.
    /// </summary>
    public static readonly OfflineEncoderSettings Default = new();
}
