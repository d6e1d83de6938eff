namespace Windows.Win32.Media.MediaFoundation;

/// <summary>What a transform needs of the buffers on one input stream (mftransform.h).</summary>
internal partial struct MFT_INPUT_STREAM_INFO
{
    internal long hnsMaxLatency;
    internal uint dwFlags;
    internal uint cbSize;
    internal uint cbMaxLookahead;
    internal uint cbAlignment;
}
