using System.CodeDom.Compiler;
using System.Runtime.CompilerServices;
using Windows.Win32.Foundation;
using Windows.Win32.Graphics.Gdi;

namespace Windows.Win32.UI.Shell;

/// <remarks>
/// <para><see href="https://learn.microsoft.com/windows/win32/api/shobjidl_core/nn-shobjidl_core-ishellitemimagefactory">Learn more about this API from learn.microsoft.com</see>.</para>
/// </remarks>
[global::System.Runtime.InteropServices.Guid("BCC18B79-BA16-442F-80C4-8A59C30C463B")]
[global::System.Runtime.Versioning.SupportedOSPlatform("windows6.0.6000")]
[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
internal unsafe partial struct IShellItemImageFactory : IVTable<IShellItemImageFactory, IShellItemImageFactory.Vtbl>, IVTable, IComIID
{
    private void** lpVtbl;

    internal HRESULT QueryInterface<T>(out T* ppvObject)
        where T : unmanaged
    {
        global::System.Guid guid = typeof(T).GUID;
        void* pv;
        HRESULT hr = QueryInterface(&guid, &pv);
        ppvObject = (T*)pv;
        return hr;
    }

    [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
    internal HRESULT GetImage(SIZE size, SIIGBF flags, out HBITMAP phbm)
    {
        fixed (HBITMAP* pphbm = &phbm)
        {
            return this.GetImage(size, flags, pphbm);
        }
    }

    [global::System.Runtime.InteropServices.UnmanagedCallersOnly(CallConvs = new global::System.Type[] { typeof(global::System.Runtime.CompilerServices.CallConvStdcall) })]
    private static HRESULT GetImage(IShellItemImageFactory* pThis, SIZE size, SIIGBF flags, HBITMAP* phbm)
    {
        try
        {
            HRESULT __result = ComHelpers.UnwrapCCW<IShellItemImageFactory, IShellItemImageFactory.Interface>(pThis, out IShellItemImageFactory.Interface @interface);
            if (__result.Failed)
            {
                return __result;
            }

            return @interface.GetImage(size, flags, phbm);
        }
        catch (global::System.Exception __exception)
        {
            return (HRESULT)__exception.HResult;
        }
    }

    internal static readonly global::System.Guid IID_Guid = new global::System.Guid(0xBCC18B79, 0xBA16, 0x442F, 0x80, 0xC4, 0x8A, 0x59, 0xC3, 0x0C, 0x46, 0x3B);

    [global::System.Runtime.InteropServices.ComImport]
    [global::System.Runtime.InteropServices.Guid("BCC18B79-BA16-442F-80C4-8A59C30C463B")]
    [global::System.Runtime.InteropServices.InterfaceType(global::System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
    [global::System.Runtime.Versioning.SupportedOSPlatform("windows6.0.6000")]
    internal interface Interface
    {
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
        unsafe HRESULT GetImage(SIZE size, SIIGBF flags, HBITMAP* phbm);
    }

    // Calls on a native object, through its vtable.
    internal HRESULT QueryInterface(Guid* riid, void** ppvObject)
        => ((Vtbl*)lpVtbl)->QueryInterface_1((IShellItemImageFactory*)Unsafe.AsPointer(ref this), riid, ppvObject);

    internal uint AddRef() => ((Vtbl*)lpVtbl)->AddRef_2((IShellItemImageFactory*)Unsafe.AsPointer(ref this));

    internal uint Release() => ((Vtbl*)lpVtbl)->Release_3((IShellItemImageFactory*)Unsafe.AsPointer(ref this));

    internal HRESULT GetImage(SIZE size, SIIGBF flags, HBITMAP* phbm)
        => ((Vtbl*)lpVtbl)->GetImage_4((IShellItemImageFactory*)Unsafe.AsPointer(ref this), size, flags, phbm);

    public static void PopulateVTable(Vtbl* vtable)
    {
        vtable->GetImage_4 = &GetImage;
    }

    internal struct Vtbl
    {
        internal delegate* unmanaged[Stdcall]<IShellItemImageFactory*, global::System.Guid*, void**, HRESULT> QueryInterface_1;

        internal delegate* unmanaged[Stdcall]<IShellItemImageFactory*, uint> AddRef_2;

        internal delegate* unmanaged[Stdcall]<IShellItemImageFactory*, uint> Release_3;

        internal delegate* unmanaged[Stdcall]<IShellItemImageFactory*, SIZE, SIIGBF, HBITMAP*, HRESULT> GetImage_4;
    }
}
