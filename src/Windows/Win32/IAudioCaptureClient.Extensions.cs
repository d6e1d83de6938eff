using System.CodeDom.Compiler;
using Windows.Win32.Media.Audio;

namespace Windows.Win32;

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
internal static unsafe partial class Media_Audio_IAudioCaptureClient_Extensions
{
    internal static global::Windows.Win32.Foundation.HRESULT GetBuffer(this IAudioCaptureClient.Interface @this, out byte* ppData, out uint pNumFramesToRead, out uint pdwFlags, out ulong pu64DevicePosition, out ulong pu64QPCPosition)
    {
        fixed (ulong* pu64QPCPosition_local = &pu64QPCPosition)
        fixed (ulong* pu64DevicePosition_local = &pu64DevicePosition)
        fixed (uint* pdwFlags_local = &pdwFlags)
        fixed (uint* pNumFramesToRead_local = &pNumFramesToRead)
        fixed (byte** ppData_local = &ppData)
        {
            return @this.GetBuffer(ppData_local, pNumFramesToRead_local, pdwFlags_local, pu64DevicePosition_local, pu64QPCPosition_local);
        }
    }

    internal static global::Windows.Win32.Foundation.HRESULT GetBuffer(this IAudioCaptureClient.Interface @this, out byte* ppData, out uint pNumFramesToRead, out uint pdwFlags)
    {
        fixed (uint* pdwFlags_local = &pdwFlags)
        fixed (uint* pNumFramesToRead_local = &pNumFramesToRead)
        fixed (byte** ppData_local = &ppData)
        {
            return @this.GetBuffer(ppData_local, pNumFramesToRead_local, pdwFlags_local, null, null);
        }
    }

    internal static global::Windows.Win32.Foundation.HRESULT GetNextPacketSize(this IAudioCaptureClient.Interface @this, out uint pNumFramesInNextPacket)
    {
        fixed (uint* pNumFramesInNextPacket_local = &pNumFramesInNextPacket)
        {
            return @this.GetNextPacketSize(pNumFramesInNextPacket_local);
        }
    }
}
