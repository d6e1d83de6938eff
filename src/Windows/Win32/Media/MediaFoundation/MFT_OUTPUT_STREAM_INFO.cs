namespace Windows.Win32.Media.MediaFoundation;

/// <summary>What a transform needs of the buffers on one output stream (mftransform.h); dwFlags holds MFT_OUTPUT_STREAM_INFO_FLAGS.</summary>
internal partial struct MFT_OUTPUT_STREAM_INFO
{
    internal uint dwFlags;
    internal uint cbSize;
    internal uint cbAlignment;
}
