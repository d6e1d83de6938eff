namespace Windows.Win32.Media.Audio;

using global::System;
using global::System.CodeDom.Compiler;
using global::System.Runtime.CompilerServices;
using global::System.Runtime.InteropServices;
using global::System.Text;

using Windows.Win32.Foundation;
using Windows.Win32.System.Com;

/// <summary>
/// Provides access to the results of an asynchronous activation of an audio interface.
/// </summary>
[GeneratedCode ("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
[global::System.Runtime.Versioning.SupportedOSPlatform ("windows8.0")]
[Guid ("72A22D78-CDE4-431D-B8CC-843A71199B6D")]
internal unsafe partial struct IActivateAudioInterfaceAsyncOperation : IVTable<IActivateAudioInterfaceAsyncOperation, IActivateAudioInterfaceAsyncOperation.Vtbl>, IVTable, IComIID
{
    /// <summary>
    /// Pointer to the interface VTable.
    /// </summary>
    private void** lpVtbl;

    /// <summary>
    /// Provides the <see cref="IActivateAudioInterfaceAsyncOperation"/> COM interface GUID.
    /// </summary>
    internal static readonly Guid IID_Guid = new (0x72A22D78U, 0xCDE4, 0x431D, 0xB8, 0xCC, 0x84, 0x3A, 0x71, 0x19, 0x9B, 0x6D);

    /// <summary>
    /// Provides the interface definition for the interface <see cref="IActivateAudioInterfaceAsyncOperation.Interface"/>.
    /// </summary>
    [ComImport]
    [Guid("72A22D78-CDE4-431D-B8CC-843A71199B6D")]
    [global::System.Runtime.InteropServices.InterfaceType(global::System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
    [global::System.Runtime.Versioning.SupportedOSPlatform("windows8.0")]
    internal interface Interface
    {
        /// <inheritdoc cref="global::Windows.Win32.Media.Audio.IActivateAudioInterfaceAsyncOperation.GetActivateResult(HRESULT*, global::Windows.Win32.System.Com.IUnknown**)"/>
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
        unsafe HRESULT GetActivateResult(HRESULT* activateResult, global::Windows.Win32.System.Com.IUnknown** activatedInterface);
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
        => ((Vtbl*)lpVtbl)->QueryInterface_1((IActivateAudioInterfaceAsyncOperation*)Unsafe.AsPointer(ref this), riid, ppvObject);

    internal unsafe uint AddRef()
        => ((Vtbl*)lpVtbl)->AddRef_2((IActivateAudioInterfaceAsyncOperation*)Unsafe.AsPointer(ref this));

    internal unsafe uint Release()
        => ((Vtbl*)lpVtbl)->Release_3((IActivateAudioInterfaceAsyncOperation*)Unsafe.AsPointer(ref this));

    internal unsafe HRESULT GetActivateResult(HRESULT* activateResult, global::Windows.Win32.System.Com.IUnknown** activatedInterface)
        => ((Vtbl*)lpVtbl)->GetActivateResult_4((IActivateAudioInterfaceAsyncOperation*)Unsafe.AsPointer(ref this), activateResult, activatedInterface);

    public static unsafe void PopulateVTable(Vtbl* vtable)
    {
        vtable->GetActivateResult_4 = &GetActivateResult;
    }

    // VTable layout for the interface.
    internal struct Vtbl
    {
        /// <summary>
        /// Pointer to the method definition <c>IUnknown.QueryInterface</c> in the VTable.
        /// </summary>
        internal unsafe delegate* unmanaged[Stdcall]<IActivateAudioInterfaceAsyncOperation*, Guid*, void**, HRESULT> QueryInterface_1;

        /// <summary>
        /// Pointer to the method definition <c>IUnknown.AddRef</c> in the VTable.
        /// </summary>
        internal unsafe delegate* unmanaged[Stdcall]<IActivateAudioInterfaceAsyncOperation*, uint> AddRef_2;

        /// <summary>
        /// Pointer to the method definition <c>IUnknown.Release</c> in the VTable.
        /// </summary>
        internal unsafe delegate* unmanaged[Stdcall]<IActivateAudioInterfaceAsyncOperation*, uint> Release_3;

        /// <summary>
        /// Pointer to the method definition <c>IActivateAudioInterfaceAsyncOperation.GetActivateResult</c> in the VTable.
        /// </summary>
        internal unsafe delegate* unmanaged[Stdcall]<IActivateAudioInterfaceAsyncOperation*, HRESULT*, global::Windows.Win32.System.Com.IUnknown**, HRESULT> GetActivateResult_4;
    }

    /// <summary>
    /// Static method definition for <see cref="global::Windows.Win32.Media.Audio.IActivateAudioInterfaceAsyncOperation.GetActivateResult(HRESULT*, global::Windows.Win32.System.Com.IUnknown**)"/>.
    /// </summary>
    /// <inheritdoc cref="global::Windows.Win32.Media.Audio.IActivateAudioInterfaceAsyncOperation.GetActivateResult(HRESULT*, global::Windows.Win32.System.Com.IUnknown**)"/>
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvStdcall) })]
    private static unsafe HRESULT GetActivateResult(IActivateAudioInterfaceAsyncOperation* pThis, HRESULT* activateResult, global::Windows.Win32.System.Com.IUnknown** activatedInterface)
    {
        try
        {
            HRESULT unwrapResult = ComHelpers.UnwrapCCW<IActivateAudioInterfaceAsyncOperation, Interface>(pThis, out Interface thisValue);
            if (unwrapResult.Failed)
            {
                return unwrapResult;
            }

            return thisValue.GetActivateResult(activateResult, activatedInterface);
        }
        catch (Exception ex)
        {
            return (HRESULT)ex.HResult;
        }
    }

    /// <inheritdoc cref="global::Windows.Win32.Media.Audio.IActivateAudioInterfaceAsyncOperation.GetActivateResult(HRESULT*, global::Windows.Win32.System.Com.IUnknown**)"/>
    [OverloadResolutionPriority(1)]
    internal HRESULT GetActivateResult(out HRESULT activateResult, global::Windows.Win32.System.Com.IUnknown** activatedInterface)
    {
        fixed (HRESULT* pActivateResult = &activateResult)
        {
            HRESULT __result = this.GetActivateResult(pActivateResult, activatedInterface);
            return __result;
        }
    }

}
