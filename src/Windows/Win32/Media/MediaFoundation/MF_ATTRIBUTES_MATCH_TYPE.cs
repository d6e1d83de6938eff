/*
 * The numbers follow mfobjects.h and pass straight to the native Compare, so they must not change.
 */
namespace Windows.Win32.Media.MediaFoundation;

/// <summary>Which items IMFAttributes.Compare compares (mfobjects.h).</summary>
internal enum MF_ATTRIBUTES_MATCH_TYPE : int
{
    MF_ATTRIBUTES_MATCH_OUR_ITEMS = 0,
    MF_ATTRIBUTES_MATCH_THEIR_ITEMS = 1,
    MF_ATTRIBUTES_MATCH_ALL_ITEMS = 2,
    MF_ATTRIBUTES_MATCH_INTERSECTION = 3,
    MF_ATTRIBUTES_MATCH_SMALLER = 4,
}
