using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Windows.Win32.Foundation;

namespace Windows.Win32.Media.Audio;

/// <summary>Audio endpoint change notifications (mmdeviceapi.h). A managed object implements <see cref="Interface"/>; the vtable below hands its calls to it.</summary>
[Guid("7991EEC9-7E89-4D85-8390-6C703CEC60C0")]
internal unsafe partial struct IMMNotificationClient : IVTable<IMMNotificationClient, IMMNotificationClient.Vtbl>, IVTable, IComIID
{
    private void** lpVtbl;

    internal static readonly Guid IID_Guid = new Guid(0x7991EEC9, 0x7E89, 0x4D85, 0x83, 0x90, 0x6C, 0x70, 0x3C, 0xEC, 0x60, 0xC0);

    internal HRESULT OnDeviceStateChanged(PCWSTR pwstrDeviceId, DEVICE_STATE dwNewState)
        => ((Vtbl*)lpVtbl)->OnDeviceStateChanged_4((IMMNotificationClient*)Unsafe.AsPointer(ref this), pwstrDeviceId, dwNewState);

    internal HRESULT OnDeviceAdded(PCWSTR pwstrDeviceId)
        => ((Vtbl*)lpVtbl)->OnDeviceAdded_5((IMMNotificationClient*)Unsafe.AsPointer(ref this), pwstrDeviceId);

    internal HRESULT OnDeviceRemoved(PCWSTR pwstrDeviceId)
        => ((Vtbl*)lpVtbl)->OnDeviceRemoved_6((IMMNotificationClient*)Unsafe.AsPointer(ref this), pwstrDeviceId);

    internal HRESULT OnDefaultDeviceChanged(EDataFlow flow, ERole role, PCWSTR pwstrDefaultDeviceId)
        => ((Vtbl*)lpVtbl)->OnDefaultDeviceChanged_7((IMMNotificationClient*)Unsafe.AsPointer(ref this), flow, role, pwstrDefaultDeviceId);

    internal HRESULT OnPropertyValueChanged(PCWSTR pwstrDeviceId, PROPERTYKEY key)
        => ((Vtbl*)lpVtbl)->OnPropertyValueChanged_8((IMMNotificationClient*)Unsafe.AsPointer(ref this), pwstrDeviceId, key);

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static HRESULT OnDeviceStateChanged(IMMNotificationClient* pThis, PCWSTR pwstrDeviceId, DEVICE_STATE dwNewState)
    {
        try
        {
            HRESULT hr = ComHelpers.UnwrapCCW<IMMNotificationClient, Interface>(pThis, out var @object);
            if (hr.Failed)
            {
                return hr;
            }

            return @object.OnDeviceStateChanged(pwstrDeviceId, dwNewState);
        }
        catch (Exception ex)
        {
            return (HRESULT)ex.HResult;
        }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static HRESULT OnDeviceAdded(IMMNotificationClient* pThis, PCWSTR pwstrDeviceId)
    {
        try
        {
            HRESULT hr = ComHelpers.UnwrapCCW<IMMNotificationClient, Interface>(pThis, out var @object);
            if (hr.Failed)
            {
                return hr;
            }

            return @object.OnDeviceAdded(pwstrDeviceId);
        }
        catch (Exception ex)
        {
            return (HRESULT)ex.HResult;
        }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static HRESULT OnDeviceRemoved(IMMNotificationClient* pThis, PCWSTR pwstrDeviceId)
    {
        try
        {
            HRESULT hr = ComHelpers.UnwrapCCW<IMMNotificationClient, Interface>(pThis, out var @object);
            if (hr.Failed)
            {
                return hr;
            }

            return @object.OnDeviceRemoved(pwstrDeviceId);
        }
        catch (Exception ex)
        {
            return (HRESULT)ex.HResult;
        }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static HRESULT OnDefaultDeviceChanged(IMMNotificationClient* pThis, EDataFlow flow, ERole role, PCWSTR pwstrDefaultDeviceId)
    {
        try
        {
            HRESULT hr = ComHelpers.UnwrapCCW<IMMNotificationClient, Interface>(pThis, out var @object);
            if (hr.Failed)
            {
                return hr;
            }

            return @object.OnDefaultDeviceChanged(flow, role, pwstrDefaultDeviceId);
        }
        catch (Exception ex)
        {
            return (HRESULT)ex.HResult;
        }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static HRESULT OnPropertyValueChanged(IMMNotificationClient* pThis, PCWSTR pwstrDeviceId, PROPERTYKEY key)
    {
        try
        {
            HRESULT hr = ComHelpers.UnwrapCCW<IMMNotificationClient, Interface>(pThis, out var @object);
            if (hr.Failed)
            {
                return hr;
            }

            return @object.OnPropertyValueChanged(pwstrDeviceId, key);
        }
        catch (Exception ex)
        {
            return (HRESULT)ex.HResult;
        }
    }

    public static void PopulateVTable(Vtbl* vtable)
    {
        vtable->OnDeviceStateChanged_4 = &OnDeviceStateChanged;
        vtable->OnDeviceAdded_5 = &OnDeviceAdded;
        vtable->OnDeviceRemoved_6 = &OnDeviceRemoved;
        vtable->OnDefaultDeviceChanged_7 = &OnDefaultDeviceChanged;
        vtable->OnPropertyValueChanged_8 = &OnPropertyValueChanged;
    }

    internal struct Vtbl
    {
        internal delegate* unmanaged[Stdcall]<IMMNotificationClient*, Guid*, void**, HRESULT> QueryInterface_1;
        internal delegate* unmanaged[Stdcall]<IMMNotificationClient*, uint> AddRef_2;
        internal delegate* unmanaged[Stdcall]<IMMNotificationClient*, uint> Release_3;
        internal delegate* unmanaged[Stdcall]<IMMNotificationClient*, PCWSTR, DEVICE_STATE, HRESULT> OnDeviceStateChanged_4;
        internal delegate* unmanaged[Stdcall]<IMMNotificationClient*, PCWSTR, HRESULT> OnDeviceAdded_5;
        internal delegate* unmanaged[Stdcall]<IMMNotificationClient*, PCWSTR, HRESULT> OnDeviceRemoved_6;
        internal delegate* unmanaged[Stdcall]<IMMNotificationClient*, EDataFlow, ERole, PCWSTR, HRESULT> OnDefaultDeviceChanged_7;
        internal delegate* unmanaged[Stdcall]<IMMNotificationClient*, PCWSTR, PROPERTYKEY, HRESULT> OnPropertyValueChanged_8;
    }

    [ComImport]
    [Guid("7991EEC9-7E89-4D85-8390-6C703CEC60C0")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface Interface
    {
        [PreserveSig]
        HRESULT OnDeviceStateChanged(PCWSTR pwstrDeviceId, DEVICE_STATE dwNewState);

        [PreserveSig]
        HRESULT OnDeviceAdded(PCWSTR pwstrDeviceId);

        [PreserveSig]
        HRESULT OnDeviceRemoved(PCWSTR pwstrDeviceId);

        [PreserveSig]
        HRESULT OnDefaultDeviceChanged(EDataFlow flow, ERole role, PCWSTR pwstrDefaultDeviceId);

        [PreserveSig]
        HRESULT OnPropertyValueChanged(PCWSTR pwstrDeviceId, PROPERTYKEY key);
    }
}
