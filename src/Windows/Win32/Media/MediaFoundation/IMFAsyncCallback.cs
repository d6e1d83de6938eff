using System.Runtime.InteropServices;
using Windows.Win32.Foundation;

namespace Windows.Win32.Media.MediaFoundation;

/// <summary>The callback of an asynchronous Media Foundation call (mfobjects.h), as a byte stream's BeginRead takes it.</summary>
[Guid("A27003CF-2354-4F2A-8D6A-AB7CFF15437E")]
internal unsafe partial struct IMFAsyncCallback : IComIID
{
    private void** lpVtbl;

    internal static readonly Guid IID_Guid = new Guid(0xA27003CF, 0x2354, 0x4F2A, 0x8D, 0x6A, 0xAB, 0x7C, 0xFF, 0x15, 0x43, 0x7E);

    [ComImport]
    [Guid("A27003CF-2354-4F2A-8D6A-AB7CFF15437E")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface Interface
    {
        [PreserveSig]
        HRESULT GetParameters(uint* pdwFlags, uint* pdwQueue);

        [PreserveSig]
        HRESULT Invoke(IMFAsyncResult* pAsyncResult);
    }
}
