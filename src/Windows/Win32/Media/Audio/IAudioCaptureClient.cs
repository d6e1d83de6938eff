namespace Windows.Win32.Media.Audio;

using global::System;
using global::System.CodeDom.Compiler;
using global::System.Runtime.CompilerServices;
using global::System.Runtime.InteropServices;
using global::System.Text;

using Windows.Win32.Foundation;

/// <summary>
/// Provides the <see cref="IAudioCaptureClient"/> interface to access capture audio buffers.
/// </summary>
[GeneratedCode ("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
[global::System.Runtime.Versioning.SupportedOSPlatform ("windows6.0.6000")]
[Guid ("C8ADBD64-E71E-48A0-A4DE-185C395CD317")]
internal unsafe partial struct IAudioCaptureClient : IVTable<IAudioCaptureClient, IAudioCaptureClient.Vtbl>, IVTable, IComIID
{
    /// <summary>
    /// Pointer to the interface VTable.
    /// </summary>
    private void** lpVtbl;

    /// <summary>
    /// Provides the <see cref="IAudioCaptureClient"/> COM interface GUID.
    /// </summary>
    internal static readonly Guid IID_Guid = new (0xC8ADBD64U, 0xE71E, 0x48A0, 0xA4, 0xDE, 0x18, 0x5C, 0x39, 0x5C, 0xD3, 0x17);

    /// <summary>
    /// Provides the interface definition for the interface <see cref="IAudioCaptureClient.Interface"/>.
    /// </summary>
    [ComImport]
    [Guid("C8ADBD64-E71E-48A0-A4DE-185C395CD317")]
    [global::System.Runtime.InteropServices.InterfaceType(global::System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
    [global::System.Runtime.Versioning.SupportedOSPlatform("windows6.0.6000")]
    internal interface Interface
    {
        /// <inheritdoc cref="global::Windows.Win32.Media.Audio.IAudioCaptureClient.GetBuffer(byte**, uint*, uint*, ulong*, ulong*)"/>
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
        unsafe HRESULT GetBuffer(byte** ppData, uint* pNumFramesToRead, uint* pdwFlags, [global::System.Runtime.InteropServices.OptionalAttribute]ulong* pu64DevicePosition, [global::System.Runtime.InteropServices.OptionalAttribute]ulong* pu64QPCPosition);

        /// <inheritdoc cref="global::Windows.Win32.Media.Audio.IAudioCaptureClient.ReleaseBuffer(uint)"/>
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
        HRESULT ReleaseBuffer(uint NumFramesRead);

        /// <inheritdoc cref="global::Windows.Win32.Media.Audio.IAudioCaptureClient.GetNextPacketSize(uint*)"/>
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
        unsafe HRESULT GetNextPacketSize(uint* pNumFramesInNextPacket);
    }

    /// <inheritdoc cref="IUnknown.QueryInterface(Guid*, void**)"/>
    internal HRESULT QueryInterface<T>(out T* ppvObject)
        where T : unmanaged
    {
        Guid guid = typeof(T).GUID;
        void* local_ppvObject;
        HRESULT __result = this.QueryInterface(&guid, &local_ppvObject);
        ppvObject = (T*)local_ppvObject;
        return __result;
    }


    internal unsafe HRESULT QueryInterface(Guid* riid, void** ppvObject)
        => ((Vtbl*)lpVtbl)->QueryInterface_1((IAudioCaptureClient*)Unsafe.AsPointer(ref this), riid, ppvObject);

    internal unsafe uint AddRef()
        => ((Vtbl*)lpVtbl)->AddRef_2((IAudioCaptureClient*)Unsafe.AsPointer(ref this));

    internal unsafe uint Release()
        => ((Vtbl*)lpVtbl)->Release_3((IAudioCaptureClient*)Unsafe.AsPointer(ref this));

    internal unsafe HRESULT GetBuffer(byte** ppData, uint* pNumFramesToRead, uint* pdwFlags, [Optional] ulong* pu64DevicePosition, [Optional] ulong* pu64QPCPosition)
        => ((Vtbl*)lpVtbl)->GetBuffer_4((IAudioCaptureClient*)Unsafe.AsPointer(ref this), ppData, pNumFramesToRead, pdwFlags, pu64DevicePosition, pu64QPCPosition);

    internal unsafe HRESULT ReleaseBuffer(uint NumFramesRead)
        => ((Vtbl*)lpVtbl)->ReleaseBuffer_5((IAudioCaptureClient*)Unsafe.AsPointer(ref this), NumFramesRead);

    internal unsafe HRESULT GetNextPacketSize(uint* pNumFramesInNextPacket)
        => ((Vtbl*)lpVtbl)->GetNextPacketSize_6((IAudioCaptureClient*)Unsafe.AsPointer(ref this), pNumFramesInNextPacket);

    public static unsafe void PopulateVTable(Vtbl* vtable)
    {
        vtable->GetBuffer_4 = &GetBuffer;
        vtable->ReleaseBuffer_5 = &ReleaseBuffer;
        vtable->GetNextPacketSize_6 = &GetNextPacketSize;
    }

    // VTable layout for the interface.
    internal struct Vtbl
    {
        /// <summary>
        /// Pointer to the method definition <c>IUnknown.QueryInterface</c> in the VTable.
        /// </summary>
        internal unsafe delegate* unmanaged[Stdcall]<IAudioCaptureClient*, Guid*, void**, HRESULT> QueryInterface_1;

        /// <summary>
        /// Pointer to the method definition <c>IUnknown.AddRef</c> in the VTable.
        /// </summary>
        internal unsafe delegate* unmanaged[Stdcall]<IAudioCaptureClient*, uint> AddRef_2;

        /// <summary>
        /// Pointer to the method definition <c>IUnknown.Release</c> in the VTable.
        /// </summary>
        internal unsafe delegate* unmanaged[Stdcall]<IAudioCaptureClient*, uint> Release_3;

        /// <summary>
        /// Pointer to the method definition <c>IAudioCaptureClient.GetBuffer</c> in the VTable.
        /// </summary>
        internal unsafe delegate* unmanaged[Stdcall]<IAudioCaptureClient*, byte**, uint*, uint*, ulong*, ulong*, HRESULT> GetBuffer_4;

        /// <summary>
        /// Pointer to the method definition <c>IAudioCaptureClient.ReleaseBuffer</c> in the VTable.
        /// </summary>
        internal unsafe delegate* unmanaged[Stdcall]<IAudioCaptureClient*, uint, HRESULT> ReleaseBuffer_5;

        /// <summary>
        /// Pointer to the method definition <c>IAudioCaptureClient.GetNextPacketSize</c> in the VTable.
        /// </summary>
        internal unsafe delegate* unmanaged[Stdcall]<IAudioCaptureClient*, uint*, HRESULT> GetNextPacketSize_6;
    }

    /// <summary>
    /// Static method definition for <see cref="global::Windows.Win32.Media.Audio.IAudioCaptureClient.GetBuffer(byte**, uint*, uint*, ulong*, ulong*)"/>.
    /// </summary>
    /// <inheritdoc cref="global::Windows.Win32.Media.Audio.IAudioCaptureClient.GetBuffer(byte**, uint*, uint*, ulong*, ulong*)"/>
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvStdcall) })]
    private static unsafe HRESULT GetBuffer(IAudioCaptureClient* pThis, byte** ppData, uint* pNumFramesToRead, uint* pdwFlags, [Optional] ulong* pu64DevicePosition, [Optional] ulong* pu64QPCPosition)
    {
        try
        {
            HRESULT unwrapResult = ComHelpers.UnwrapCCW<IAudioCaptureClient, Interface>(pThis, out Interface thisValue);
            if (unwrapResult.Failed)
            {
                return unwrapResult;
            }

            return thisValue.GetBuffer(ppData, pNumFramesToRead, pdwFlags, pu64DevicePosition, pu64QPCPosition);
        }
        catch (Exception ex)
        {
            return (HRESULT)ex.HResult;
        }
    }

    /// <summary>
    /// Static method definition for <see cref="global::Windows.Win32.Media.Audio.IAudioCaptureClient.ReleaseBuffer(uint)"/>.
    /// </summary>
    /// <inheritdoc cref="global::Windows.Win32.Media.Audio.IAudioCaptureClient.ReleaseBuffer(uint)"/>
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvStdcall) })]
    private static unsafe HRESULT ReleaseBuffer(IAudioCaptureClient* pThis, uint NumFramesRead)
    {
        try
        {
            HRESULT unwrapResult = ComHelpers.UnwrapCCW<IAudioCaptureClient, Interface>(pThis, out Interface thisValue);
            if (unwrapResult.Failed)
            {
                return unwrapResult;
            }

            return thisValue.ReleaseBuffer(NumFramesRead);
        }
        catch (Exception ex)
        {
            return (HRESULT)ex.HResult;
        }
    }

    /// <summary>
    /// Static method definition for <see cref="global::Windows.Win32.Media.Audio.IAudioCaptureClient.GetNextPacketSize(uint*)"/>.
    /// </summary>
    /// <inheritdoc cref="global::Windows.Win32.Media.Audio.IAudioCaptureClient.GetNextPacketSize(uint*)"/>
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvStdcall) })]
    private static unsafe HRESULT GetNextPacketSize(IAudioCaptureClient* pThis, uint* pNumFramesInNextPacket)
    {
        try
        {
            HRESULT unwrapResult = ComHelpers.UnwrapCCW<IAudioCaptureClient, Interface>(pThis, out Interface thisValue);
            if (unwrapResult.Failed)
            {
                return unwrapResult;
            }

            return thisValue.GetNextPacketSize(pNumFramesInNextPacket);
        }
        catch (Exception ex)
        {
            return (HRESULT)ex.HResult;
        }
    }

    /// <inheritdoc cref="global::Windows.Win32.Media.Audio.IAudioCaptureClient.GetBuffer(byte**, uint*, uint*, ulong*, ulong*)"/>
    [OverloadResolutionPriority(1)]
    internal unsafe HRESULT GetBuffer(out byte* ppData, out uint pNumFramesToRead, out uint pdwFlags, out ulong pu64DevicePosition, out ulong pu64QPCPosition)
    {
        fixed (ulong* pu64QPCPositionLocal = &pu64QPCPosition)
        {
            fixed (ulong* pu64DevicePositionLocal = &pu64DevicePosition)
            {
                fixed (uint* pdwFlagsLocal = &pdwFlags)
                {
                    fixed (uint* pNumFramesToReadLocal = &pNumFramesToRead)
                    {
                        fixed (byte** ppDataLocal = &ppData)
                        {
                            HRESULT __result = this.GetBuffer(ppDataLocal, pNumFramesToReadLocal, pdwFlagsLocal, pu64DevicePositionLocal, pu64QPCPositionLocal);
                            return __result;
                        }
                    }
                }
            }
        }
    }

    /// <inheritdoc cref="global::Windows.Win32.Media.Audio.IAudioCaptureClient.GetBuffer(byte**, uint*, uint*, ulong*, ulong*)"/>
    internal unsafe HRESULT GetBuffer(out byte* ppData, out uint pNumFramesToRead, out uint pdwFlags)
    {
        fixed (uint* pdwFlagsLocal = &pdwFlags)
        {
            fixed (uint* pNumFramesToReadLocal = &pNumFramesToRead)
            {
                fixed (byte** ppDataLocal = &ppData)
                {
                    HRESULT __result = this.GetBuffer(ppDataLocal, pNumFramesToReadLocal, pdwFlagsLocal, null, null);
                    return __result;
                }
            }
        }
    }

    /// <inheritdoc cref="global::Windows.Win32.Media.Audio.IAudioCaptureClient.GetNextPacketSize(uint*)"/>
    [OverloadResolutionPriority(1)]
    internal unsafe HRESULT GetNextPacketSize(out uint pNumFramesInNextPacket)
    {
        fixed (uint* pNumFramesInNextPacketLocal = &pNumFramesInNextPacket)
        {
            HRESULT __result = this.GetNextPacketSize(pNumFramesInNextPacketLocal);
            return __result;
        }
    }

}
