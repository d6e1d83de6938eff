using System;
using System.CodeDom.Compiler;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Windows.Win32.Foundation;
using Windows.Win32.Media.Audio;

namespace Windows.Win32;

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
internal static unsafe partial class Media_Audio_IAudioClient_Extensions
{
    internal static global::Windows.Win32.Foundation.HRESULT GetBufferSize(this IAudioClient.Interface @this, out uint pNumBufferFrames)
    {
        fixed (uint* pNumBufferFrames_local = &pNumBufferFrames)
        {
            return @this.GetBufferSize(pNumBufferFrames_local);
        }
    }

    internal static global::Windows.Win32.Foundation.HRESULT GetStreamLatency(this IAudioClient.Interface @this, out long phnsLatency)
    {
        fixed (long* phnsLatency_local = &phnsLatency)
        {
            return @this.GetStreamLatency(phnsLatency_local);
        }
    }

    internal static global::Windows.Win32.Foundation.HRESULT GetCurrentPadding(this IAudioClient.Interface @this, out uint pNumPaddingFrames)
    {
        fixed (uint* pNumPaddingFrames_local = &pNumPaddingFrames)
        {
            return @this.GetCurrentPadding(pNumPaddingFrames_local);
        }
    }

    internal static global::Windows.Win32.Foundation.HRESULT IsFormatSupported(this IAudioClient.Interface @this, AUDCLNT_SHAREMODE ShareMode, in WAVEFORMATEX pFormat, out WAVEFORMATEX* ppClosestMatch)
    {
        fixed (WAVEFORMATEX** ppClosestMatch_local = &ppClosestMatch)
        fixed (WAVEFORMATEX* pFormat_local = &pFormat)
        {
            return @this.IsFormatSupported(ShareMode, pFormat_local, ppClosestMatch_local);
        }
    }

    [OverloadResolutionPriority(1)]
    internal static global::Windows.Win32.Foundation.HRESULT IsFormatSupported(this IAudioClient.Interface @this, AUDCLNT_SHAREMODE ShareMode, in WAVEFORMATEX pFormat)
    {
        fixed (WAVEFORMATEX* pFormat_local = &pFormat)
        {
            return @this.IsFormatSupported(ShareMode, pFormat_local, null);
        }
    }

    internal static global::Windows.Win32.Foundation.HRESULT GetMixFormat(this IAudioClient.Interface @this, out WAVEFORMATEX* ppDeviceFormat)
    {
        fixed (WAVEFORMATEX** ppDeviceFormat_local = &ppDeviceFormat)
        {
            return @this.GetMixFormat(ppDeviceFormat_local);
        }
    }

    internal static global::Windows.Win32.Foundation.HRESULT GetDevicePeriod(this IAudioClient.Interface @this, out long phnsDefaultDevicePeriod, out long phnsMinimumDevicePeriod)
    {
        fixed (long* phnsMinimumDevicePeriod_local = &phnsMinimumDevicePeriod)
        fixed (long* phnsDefaultDevicePeriod_local = &phnsDefaultDevicePeriod)
        {
            return @this.GetDevicePeriod(phnsDefaultDevicePeriod_local, phnsMinimumDevicePeriod_local);
        }
    }

    internal static global::Windows.Win32.Foundation.HRESULT GetDevicePeriod(this IAudioClient.Interface @this)
    {
        return @this.GetDevicePeriod(null, null);
    }

    [OverloadResolutionPriority(1)]
    internal static global::Windows.Win32.Foundation.HRESULT GetService<T>(this IAudioClient.Interface @this, out T* ppv)
        where T : unmanaged
    {
        Guid __iid = typeof(T).GUID;
        void* ppv_local;
        var __result = @this.GetService(&__iid, &ppv_local);
        ppv = (T*)ppv_local;
        return __result;
    }
}
