using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Windows.Win32.Foundation;

namespace Windows.Win32.System.Com;

/// <summary>
/// A seekable byte stream (objidl.h). Managed streams are handed to native code through the
/// vtable below: each slot finds the managed <see cref="Interface"/> behind the wrapper and calls it.
/// </summary>
[Guid("0000000C-0000-0000-C000-000000000046")]
internal unsafe partial struct IStream : IVTable<IStream, IStream.Vtbl>, IVTable, IComIID
{
    private void** lpVtbl;

    internal static readonly Guid IID_Guid = new Guid(0x0000000C, 0x0000, 0x0000, 0xC0, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x46);

    /// <summary>
    /// No exception may cross into native code, so each slot turns one into its HRESULT.
    /// UnmanagedCallersOnly methods are reachable only through a function pointer, as
    /// PopulateVTable sets them.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static HRESULT Read(IStream* pThis, void* pv, uint cb, uint* pcbRead)
    {
        try
        {
            // A failed unwrap is handed back unchanged, and the managed object is not called.
            HRESULT hr = ComHelpers.UnwrapCCW<IStream, Interface>(pThis, out var @object);
            if (hr.Failed)
            {
                return hr;
            }

            // pcbRead may be null, as IStream allows; the implementation must check it before
            // writing to it.
            return @object.Read(pv, cb, pcbRead);
        }
        catch (Exception ex)
        {
            // The exception's own HResult becomes the return value, so the native caller sees a
            // failed call.
            return (HRESULT)ex.HResult;
        }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static HRESULT Write(IStream* pThis, void* pv, uint cb, uint* pcbWritten)
    {
        try
        {
            HRESULT hr = ComHelpers.UnwrapCCW<IStream, Interface>(pThis, out var @object);
            if (hr.Failed)
            {
                return hr;
            }

            return @object.Write(pv, cb, pcbWritten);
        }
        catch (Exception ex)
        {
            return (HRESULT)ex.HResult;
        }
    }

    /// <summary>
    /// dlibMove is signed, so a negative move goes backwards from Current or End. SeekOrigin has
    /// the same numbers as STREAM_SEEK (0, 1, 2). plibNewPosition may be null.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static HRESULT Seek(IStream* pThis, long dlibMove, SeekOrigin dwOrigin, ulong* plibNewPosition)
    {
        try
        {
            HRESULT hr = ComHelpers.UnwrapCCW<IStream, Interface>(pThis, out var @object);
            if (hr.Failed)
            {
                return hr;
            }

            return @object.Seek(dlibMove, dwOrigin, plibNewPosition);
        }
        catch (Exception ex)
        {
            return (HRESULT)ex.HResult;
        }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static HRESULT SetSize(IStream* pThis, ulong libNewSize)
    {
        try
        {
            HRESULT hr = ComHelpers.UnwrapCCW<IStream, Interface>(pThis, out var @object);
            if (hr.Failed)
            {
                return hr;
            }

            return @object.SetSize(libNewSize);
        }
        catch (Exception ex)
        {
            return (HRESULT)ex.HResult;
        }
    }

    /// <summary>
    /// pstm is a native stream pointer passed on unchanged; no reference is taken or released here.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static HRESULT CopyTo(IStream* pThis, IStream* pstm, ulong cb, ulong* pcbRead, ulong* pcbWritten)
    {
        try
        {
            HRESULT hr = ComHelpers.UnwrapCCW<IStream, Interface>(pThis, out var @object);
            if (hr.Failed)
            {
                return hr;
            }

            return @object.CopyTo(pstm, cb, pcbRead, pcbWritten);
        }
        catch (Exception ex)
        {
            return (HRESULT)ex.HResult;
        }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static HRESULT Commit(IStream* pThis, uint grfCommitFlags)
    {
        try
        {
            HRESULT hr = ComHelpers.UnwrapCCW<IStream, Interface>(pThis, out var @object);
            if (hr.Failed)
            {
                return hr;
            }

            return @object.Commit(grfCommitFlags);
        }
        catch (Exception ex)
        {
            return (HRESULT)ex.HResult;
        }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static HRESULT Revert(IStream* pThis)
    {
        try
        {
            HRESULT hr = ComHelpers.UnwrapCCW<IStream, Interface>(pThis, out var @object);
            if (hr.Failed)
            {
                return hr;
            }

            return @object.Revert();
        }
        catch (Exception ex)
        {
            return (HRESULT)ex.HResult;
        }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static HRESULT LockRegion(IStream* pThis, ulong libOffset, ulong cb, uint dwLockType)
    {
        try
        {
            HRESULT hr = ComHelpers.UnwrapCCW<IStream, Interface>(pThis, out var @object);
            if (hr.Failed)
            {
                return hr;
            }

            return @object.LockRegion(libOffset, cb, dwLockType);
        }
        catch (Exception ex)
        {
            return (HRESULT)ex.HResult;
        }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static HRESULT UnlockRegion(IStream* pThis, ulong libOffset, ulong cb, uint dwLockType)
    {
        try
        {
            HRESULT hr = ComHelpers.UnwrapCCW<IStream, Interface>(pThis, out var @object);
            if (hr.Failed)
            {
                return hr;
            }

            return @object.UnlockRegion(libOffset, cb, dwLockType);
        }
        catch (Exception ex)
        {
            return (HRESULT)ex.HResult;
        }
    }

    /// <summary>
    /// If grfStatFlag asks for the name, the caller frees pwcsName with CoTaskMemFree.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static HRESULT Stat(IStream* pThis, STATSTG* pstatstg, STATFLAG grfStatFlag)
    {
        try
        {
            HRESULT hr = ComHelpers.UnwrapCCW<IStream, Interface>(pThis, out var @object);
            if (hr.Failed)
            {
                return hr;
            }

            return @object.Stat(pstatstg, grfStatFlag);
        }
        catch (Exception ex)
        {
            return (HRESULT)ex.HResult;
        }
    }

    /// <summary>
    /// On success *ppstm holds a new reference, which the native caller releases.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static HRESULT Clone(IStream* pThis, IStream** ppstm)
    {
        try
        {
            HRESULT hr = ComHelpers.UnwrapCCW<IStream, Interface>(pThis, out var @object);
            if (hr.Failed)
            {
                return hr;
            }

            return @object.Clone(ppstm);
        }
        catch (Exception ex)
        {
            return (HRESULT)ex.HResult;
        }
    }

    /// <summary>
    /// Sets slots 4 to 14 only; QueryInterface, AddRef and Release must be filled apart from this
    /// method before native code uses the table.
    /// </summary>
    public static void PopulateVTable(Vtbl* vtable)
    {
        vtable->Read_4 = &Read;
        vtable->Write_5 = &Write;
        vtable->Seek_6 = &Seek;
        vtable->SetSize_7 = &SetSize;
        vtable->CopyTo_8 = &CopyTo;
        vtable->Commit_9 = &Commit;
        vtable->Revert_10 = &Revert;
        vtable->LockRegion_11 = &LockRegion;
        vtable->UnlockRegion_12 = &UnlockRegion;
        vtable->Stat_13 = &Stat;
        vtable->Clone_14 = &Clone;
    }

    /// <summary>
    /// Field order is the native slot order, and each suffix is the slot's 1-based position; moving
    /// a field breaks every call through the table.
    /// </summary>
    internal struct Vtbl
    {
        internal delegate* unmanaged[Stdcall]<IStream*, Guid*, void**, HRESULT> QueryInterface_1;
        internal delegate* unmanaged[Stdcall]<IStream*, uint> AddRef_2;
        internal delegate* unmanaged[Stdcall]<IStream*, uint> Release_3;
        internal delegate* unmanaged[Stdcall]<IStream*, void*, uint, uint*, HRESULT> Read_4;
        internal delegate* unmanaged[Stdcall]<IStream*, void*, uint, uint*, HRESULT> Write_5;
        internal delegate* unmanaged[Stdcall]<IStream*, long, SeekOrigin, ulong*, HRESULT> Seek_6;
        internal delegate* unmanaged[Stdcall]<IStream*, ulong, HRESULT> SetSize_7;
        internal delegate* unmanaged[Stdcall]<IStream*, IStream*, ulong, ulong*, ulong*, HRESULT> CopyTo_8;
        internal delegate* unmanaged[Stdcall]<IStream*, uint, HRESULT> Commit_9;
        internal delegate* unmanaged[Stdcall]<IStream*, HRESULT> Revert_10;
        internal delegate* unmanaged[Stdcall]<IStream*, ulong, ulong, uint, HRESULT> LockRegion_11;
        internal delegate* unmanaged[Stdcall]<IStream*, ulong, ulong, uint, HRESULT> UnlockRegion_12;
        internal delegate* unmanaged[Stdcall]<IStream*, STATSTG*, STATFLAG, HRESULT> Stat_13;
        internal delegate* unmanaged[Stdcall]<IStream*, IStream**, HRESULT> Clone_14;
    }

    /// <summary>
    /// COM interop ignores inherited members when laying out a vtable, so Read and Write are
    /// redeclared with 'new' to keep them in slots 4 and 5.
    /// </summary>
    [ComImport]
    [Guid("0000000C-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface Interface : ISequentialStream.Interface
    {
        [PreserveSig]
        new HRESULT Read(void* pv, uint cb, uint* pcbRead);

        [PreserveSig]
        new HRESULT Write(void* pv, uint cb, uint* pcbWritten);

        [PreserveSig]
        HRESULT Seek(long dlibMove, SeekOrigin dwOrigin, ulong* plibNewPosition);

        [PreserveSig]
        HRESULT SetSize(ulong libNewSize);

        /// <summary>
        /// This is the same raw pointer the CopyTo slot receives; the implementation must not
        /// release it.
        /// </summary>
        [PreserveSig]
        HRESULT CopyTo(IStream* pstm, ulong cb, ulong* pcbRead, ulong* pcbWritten);

        [PreserveSig]
        HRESULT Commit(uint grfCommitFlags);

        [PreserveSig]
        HRESULT Revert();

        [PreserveSig]
        HRESULT LockRegion(ulong libOffset, ulong cb, uint dwLockType);

        [PreserveSig]
        HRESULT UnlockRegion(ulong libOffset, ulong cb, uint dwLockType);

        [PreserveSig]
        HRESULT Stat(STATSTG* pstatstg, STATFLAG grfStatFlag);

        [PreserveSig]
        HRESULT Clone(IStream** ppstm);
    }
}
