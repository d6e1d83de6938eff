using System.Runtime.InteropServices;
using Windows.Win32.Foundation;

namespace Windows.Win32.Media.MediaFoundation;

/// <summary>The result of an asynchronous Media Foundation call (mfobjects.h), handed to the callback and to the End method.</summary>
[Guid("AC6B7889-0740-4D51-8619-905994A55CC6")]
internal unsafe partial struct IMFAsyncResult : IComIID
{
    private void** lpVtbl;

    internal static readonly Guid IID_Guid = new Guid(0xAC6B7889, 0x0740, 0x4D51, 0x86, 0x19, 0x90, 0x59, 0x94, 0xA5, 0x5C, 0xC6);
}
