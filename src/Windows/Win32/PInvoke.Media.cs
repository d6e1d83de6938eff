/*
 * Adds overloads that pin a caller's out variable and forward to the pointer-based Media
 * Foundation calls, plus the two version parts that MFStartup takes.
 */
namespace Windows.Win32;

internal static partial class PInvoke
{
    /// <summary>
    /// The two halves of MF_VERSION (mfapi.h): MFStartup takes MF_SDK_VERSION &lt;&lt; 16 | MF_API_VERSION,
    /// which is 0x20070.
    /// </summary>
    internal const uint MF_SDK_VERSION = 0x0002u;
    internal const uint MF_API_VERSION = 0x0070u;

    /// <inheritdoc cref="MFCreateSourceReaderFromURL(Windows.Win32.Foundation.PCWSTR, Windows.Win32.Media.MediaFoundation.IMFAttributes*, Windows.Win32.Media.MediaFoundation.IMFSourceReader**)"/>
    internal static unsafe global::Windows.Win32.Foundation.HRESULT MFCreateSourceReaderFromURL(
        string pwszURL,
        [global::System.Runtime.InteropServices.OptionalAttribute] global::Windows.Win32.Media.MediaFoundation.IMFAttributes* pAttributes,
        out global::Windows.Win32.Media.MediaFoundation.IMFSourceReader* ppSourceReader)
    {
        // The fixed statement pins the caller's variable so native code can write the new source
        // reader into it; on success the caller holds one reference and must release it.
        fixed (global::Windows.Win32.Media.MediaFoundation.IMFSourceReader** ppSourceReaderLocal = &ppSourceReader)
            return MFCreateSourceReaderFromURL(pwszURL, pAttributes, ppSourceReaderLocal);
    }

    /// <inheritdoc cref="MFCreateVideoSampleAllocatorEx(System.Guid*, void**)"/>
    internal static unsafe global::Windows.Win32.Foundation.HRESULT MFCreateVideoSampleAllocatorEx(global::System.Guid* riid, out void* ppSampleAllocator)
    {
        // The allocator arrives as an untyped pointer to whichever interface riid names; the
        // caller casts it to that interface and releases it when done.
        fixed (void** ppSampleAllocatorLocal = &ppSampleAllocator)
            return MFCreateVideoSampleAllocatorEx(riid, ppSampleAllocatorLocal);
    }
}
