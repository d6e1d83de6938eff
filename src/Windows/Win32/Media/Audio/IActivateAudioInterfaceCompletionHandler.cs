namespace Windows.Win32.Media.Audio;

using global::System;
using global::System.CodeDom.Compiler;
using global::System.Runtime.CompilerServices;
using global::System.Runtime.InteropServices;
using global::System.Text;

using Windows.Win32.Foundation;

/// <summary>
/// Provides methods that the system will call to complete an asynchronous call.
/// </summary>
[GeneratedCode ("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
[global::System.Runtime.Versioning.SupportedOSPlatform ("windows8.0")]
[Guid ("41D949AB-9862-444A-80F6-C261334DA5EB")]
internal unsafe partial struct IActivateAudioInterfaceCompletionHandler : IVTable<IActivateAudioInterfaceCompletionHandler, IActivateAudioInterfaceCompletionHandler.Vtbl>, IVTable, IComIID
{
    /// <summary>
    /// Pointer to the interface VTable.
    /// </summary>
    private void** lpVtbl;

    /// <summary>
    /// Provides the <see cref="IActivateAudioInterfaceCompletionHandler"/> COM interface GUID.
    /// </summary>
    internal static readonly Guid IID_Guid = new (0x41D949ABU, 0x9862, 0x444A, 0x80, 0xF6, 0xC2, 0x61, 0x33, 0x4D, 0xA5, 0xEB);

    /// <summary>
    /// Provides the interface definition for the interface <see cref="IActivateAudioInterfaceCompletionHandler.Interface"/>.
    /// </summary>
    [ComImport]
    [Guid("41D949AB-9862-444A-80F6-C261334DA5EB")]
    [global::System.Runtime.InteropServices.InterfaceType(global::System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
    [global::System.Runtime.Versioning.SupportedOSPlatform("windows8.0")]
    internal interface Interface
    {
        /// <inheritdoc cref="global::Windows.Win32.Media.Audio.IActivateAudioInterfaceCompletionHandler.ActivateCompleted(global::Windows.Win32.Media.Audio.IActivateAudioInterfaceAsyncOperation*)"/>
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
        unsafe HRESULT ActivateCompleted(global::Windows.Win32.Media.Audio.IActivateAudioInterfaceAsyncOperation* activateOperation);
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
        => ((Vtbl*)lpVtbl)->QueryInterface_1((IActivateAudioInterfaceCompletionHandler*)Unsafe.AsPointer(ref this), riid, ppvObject);

    internal unsafe uint AddRef()
        => ((Vtbl*)lpVtbl)->AddRef_2((IActivateAudioInterfaceCompletionHandler*)Unsafe.AsPointer(ref this));

    internal unsafe uint Release()
        => ((Vtbl*)lpVtbl)->Release_3((IActivateAudioInterfaceCompletionHandler*)Unsafe.AsPointer(ref this));

    internal unsafe HRESULT ActivateCompleted(global::Windows.Win32.Media.Audio.IActivateAudioInterfaceAsyncOperation* activateOperation)
        => ((Vtbl*)lpVtbl)->ActivateCompleted_4((IActivateAudioInterfaceCompletionHandler*)Unsafe.AsPointer(ref this), activateOperation);

    public static unsafe void PopulateVTable(Vtbl* vtable)
    {
        vtable->ActivateCompleted_4 = &ActivateCompleted;
    }

    // VTable layout for the interface.
    internal struct Vtbl
    {
        /// <summary>
        /// Pointer to the method definition <c>IUnknown.QueryInterface</c> in the VTable.
        /// </summary>
        internal unsafe delegate* unmanaged[Stdcall]<IActivateAudioInterfaceCompletionHandler*, Guid*, void**, HRESULT> QueryInterface_1;

        /// <summary>
        /// Pointer to the method definition <c>IUnknown.AddRef</c> in the VTable.
        /// </summary>
        internal unsafe delegate* unmanaged[Stdcall]<IActivateAudioInterfaceCompletionHandler*, uint> AddRef_2;

        /// <summary>
        /// Pointer to the method definition <c>IUnknown.Release</c> in the VTable.
        /// </summary>
        internal unsafe delegate* unmanaged[Stdcall]<IActivateAudioInterfaceCompletionHandler*, uint> Release_3;

        /// <summary>
        /// Pointer to the method definition <c>IActivateAudioInterfaceCompletionHandler.ActivateCompleted</c> in the VTable.
        /// </summary>
        internal unsafe delegate* unmanaged[Stdcall]<IActivateAudioInterfaceCompletionHandler*, global::Windows.Win32.Media.Audio.IActivateAudioInterfaceAsyncOperation*, HRESULT> ActivateCompleted_4;
    }

    /// <summary>
    /// Static method definition for <see cref="global::Windows.Win32.Media.Audio.IActivateAudioInterfaceCompletionHandler.ActivateCompleted(global::Windows.Win32.Media.Audio.IActivateAudioInterfaceAsyncOperation*)"/>.
    /// </summary>
    /// <inheritdoc cref="global::Windows.Win32.Media.Audio.IActivateAudioInterfaceCompletionHandler.ActivateCompleted(global::Windows.Win32.Media.Audio.IActivateAudioInterfaceAsyncOperation*)"/>
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvStdcall) })]
    private static unsafe HRESULT ActivateCompleted(IActivateAudioInterfaceCompletionHandler* pThis, global::Windows.Win32.Media.Audio.IActivateAudioInterfaceAsyncOperation* activateOperation)
    {
        try
        {
            HRESULT unwrapResult = ComHelpers.UnwrapCCW<IActivateAudioInterfaceCompletionHandler, Interface>(pThis, out Interface thisValue);
            if (unwrapResult.Failed)
            {
                return unwrapResult;
            }

            return thisValue.ActivateCompleted(activateOperation);
        }
        catch (Exception ex)
        {
            return (HRESULT)ex.HResult;
        }
    }
}
