namespace Windows.Win32.Media.MediaFoundation;

/// <summary>A major type and subtype pair that MFTEnumEx matches transforms against (mfobjects.h).</summary>
internal partial struct MFT_REGISTER_TYPE_INFO
{
    internal Guid guidMajorType;
    internal Guid guidSubtype;
}
