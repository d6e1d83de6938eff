namespace Windows.Win32.Media.MediaFoundation;

/// <summary>The type of an attribute value (mfobjects.h); each is the PROPVARIANT type that holds it.</summary>
internal enum MF_ATTRIBUTE_TYPE : int
{
    MF_ATTRIBUTE_UINT32 = 19,
    MF_ATTRIBUTE_UINT64 = 21,
    MF_ATTRIBUTE_DOUBLE = 5,
    MF_ATTRIBUTE_GUID = 72,
    MF_ATTRIBUTE_STRING = 31,
    MF_ATTRIBUTE_BLOB = 4113,
    MF_ATTRIBUTE_IUNKNOWN = 13,
}
