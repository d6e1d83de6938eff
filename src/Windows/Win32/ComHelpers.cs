using System.Runtime.InteropServices;
using Windows.Win32.Foundation;
using Windows.Win32.System.Com;

namespace Windows.Win32;

/// <summary>
/// Glue between the COM structs and <see cref="ComWrappers"/>: the structs' native entry points find
/// their managed object here, and the vtables built for managed objects get their IUnknown slots here.
/// </summary>
internal static unsafe class ComHelpers
{
    // What a call on a wrapper whose managed object is gone returns (COR_E_OBJECTDISPOSED).
    private static readonly HRESULT COR_E_OBJECTDISPOSED = (HRESULT)unchecked((int)0x80131622);

    /// <summary>
    /// Finds the managed object behind a COM callable wrapper that <see cref="ComWrappers"/> handed
    /// out; <paramref name="this"/> is the interface pointer native code called through.
    /// </summary>
    internal static HRESULT UnwrapCCW<TThis, TInterface>(TThis* @this, out TInterface @object)
        where TThis : unmanaged
        where TInterface : class
    {
        @object = ComWrappers.ComInterfaceDispatch.GetInstance<TInterface>((ComWrappers.ComInterfaceDispatch*)@this);
        return @object is null ? COR_E_OBJECTDISPOSED : (HRESULT)0;
    }

    /// <summary>
    /// Fills the three IUnknown slots at the head of any vtable with the runtime's own
    /// implementation, which counts references on the wrapper ComWrappers made.
    /// </summary>
    internal static void PopulateIUnknown<TComInterface>(IUnknown.Vtbl* vtable)
        where TComInterface : unmanaged
    {
        ComWrappers.GetIUnknownImpl(out nint queryInterface, out nint addRef, out nint release);
        vtable->QueryInterface_1 = (delegate* unmanaged[Stdcall]<IUnknown*, Guid*, void**, HRESULT>)queryInterface;
        vtable->AddRef_2 = (delegate* unmanaged[Stdcall]<IUnknown*, uint>)addRef;
        vtable->Release_3 = (delegate* unmanaged[Stdcall]<IUnknown*, uint>)release;
    }
}
