namespace Windows.Win32.Media.MediaFoundation;

/// <summary>One output stream's slot for IMFTransform.ProcessOutput (mftransform.h): the sample to fill or the one handed back, and its status.</summary>
internal unsafe partial struct MFT_OUTPUT_DATA_BUFFER
{
    internal uint dwStreamID;
    internal IMFSample* pSample;
    internal uint dwStatus;
    internal IMFCollection* pEvents;
}
