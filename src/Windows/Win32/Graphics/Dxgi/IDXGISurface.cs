using System;
using System.CodeDom.Compiler;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Windows.Win32.Foundation;
using Windows.Win32.System.Com;

namespace Windows.Win32.Graphics.Dxgi;
[Guid("CAFCB56C-6AC3-4889-BF47-9E23BBD260EC")]
[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
internal unsafe partial struct IDXGISurface : IVTable<IDXGISurface, IDXGISurface.Vtbl>
{
    private void** lpVtbl;

    internal HRESULT QueryInterface<T>(out T* ppvObject)
        where T : unmanaged
    {
        Guid iid = typeof(T).GUID;
        void* ppvObject_;
        HRESULT __result = QueryInterface(&iid, &ppvObject_);
        ppvObject = (T*)ppvObject_;
        return __result;
    }

    /// <include file='Windows.Win32.Graphics.Dxgi.xml' path='doc/member[@name="IDXGISurface.SetPrivateData"]/*' />
    internal HRESULT SetPrivateData(in Guid Name, ReadOnlySpan<byte> pData)
    {
        fixed (byte* _pData_ = &pData.GetPinnableReference())
        fixed (Guid* _Name_ = &Name)
        {
            return SetPrivateData(_Name_, (uint)pData.Length, _pData_);
        }
    }

    [UnmanagedCallersOnly(CallConvs = new Type[] { typeof(CallConvStdcall) })]
    private static HRESULT SetPrivateData(IDXGISurface* pThis, Guid* Name, uint DataSize, void* pData)
    {
        try
        {
            var hr = ComHelpers.UnwrapCCW<IDXGISurface, Interface>(pThis, out var value);
            if (hr.Failed)
            {
                return hr;
            }

            return value.SetPrivateData(Name, DataSize, pData);
        }
        catch (Exception e)
        {
            return (HRESULT)e.HResult;
        }
    }

    /// <include file='Windows.Win32.Graphics.Dxgi.xml' path='doc/member[@name="IDXGISurface.SetPrivateDataInterface"]/*' />
    [OverloadResolutionPriority(1)]
    internal HRESULT SetPrivateDataInterface(in Guid Name, [Optional] IUnknown* pUnknown)
    {
        fixed (Guid* _Name_ = &Name)
        {
            return SetPrivateDataInterface(_Name_, pUnknown);
        }
    }

    [UnmanagedCallersOnly(CallConvs = new Type[] { typeof(CallConvStdcall) })]
    private static HRESULT SetPrivateDataInterface(IDXGISurface* pThis, Guid* Name, [Optional] IUnknown* pUnknown)
    {
        try
        {
            var hr = ComHelpers.UnwrapCCW<IDXGISurface, Interface>(pThis, out var value);
            if (hr.Failed)
            {
                return hr;
            }

            return value.SetPrivateDataInterface(Name, pUnknown);
        }
        catch (Exception e)
        {
            return (HRESULT)e.HResult;
        }
    }

    [OverloadResolutionPriority(1)]
    internal HRESULT GetPrivateData(in Guid Name, ref uint pDataSize, Span<byte> pData)
    {
        fixed (byte* _pData_ = &pData.GetPinnableReference())
        fixed (uint* _pDataSize_ = &pDataSize)
        fixed (Guid* _Name_ = &Name)
        {
            return GetPrivateData(_Name_, _pDataSize_, _pData_);
        }
    }

    [UnmanagedCallersOnly(CallConvs = new Type[] { typeof(CallConvStdcall) })]
    private static HRESULT GetPrivateData(IDXGISurface* pThis, Guid* Name, uint* pDataSize, void* pData)
    {
        try
        {
            var hr = ComHelpers.UnwrapCCW<IDXGISurface, Interface>(pThis, out var value);
            if (hr.Failed)
            {
                return hr;
            }

            return value.GetPrivateData(Name, pDataSize, pData);
        }
        catch (Exception e)
        {
            return (HRESULT)e.HResult;
        }
    }

    /// <include file='Windows.Win32.Graphics.Dxgi.xml' path='doc/member[@name="IDXGISurface.GetParent"]/*' />
    internal HRESULT GetParent<T>(out T* ppParent)
        where T : unmanaged
    {
        Guid iid = typeof(T).GUID;
        HRESULT __result;
        void* ppParent_;
        __result = GetParent(&iid, &ppParent_);
        ppParent = (T*)ppParent_;
        return __result;
    }

    [UnmanagedCallersOnly(CallConvs = new Type[] { typeof(CallConvStdcall) })]
    private static HRESULT GetParent(IDXGISurface* pThis, Guid* riid, void** ppParent)
    {
        try
        {
            var hr = ComHelpers.UnwrapCCW<IDXGISurface, Interface>(pThis, out var value);
            if (hr.Failed)
            {
                return hr;
            }

            return value.GetParent(riid, ppParent);
        }
        catch (Exception e)
        {
            return (HRESULT)e.HResult;
        }
    }

    /// <include file='Windows.Win32.Graphics.Dxgi.xml' path='doc/member[@name="IDXGISurface.GetDevice"]/*' />
    internal HRESULT GetDevice<T>(out T* ppDevice)
        where T : unmanaged
    {
        Guid iid = typeof(T).GUID;
        HRESULT __result;
        void* ppDevice_;
        __result = GetDevice(&iid, &ppDevice_);
        ppDevice = (T*)ppDevice_;
        return __result;
    }

    [UnmanagedCallersOnly(CallConvs = new Type[] { typeof(CallConvStdcall) })]
    private static HRESULT GetDevice(IDXGISurface* pThis, Guid* riid, void** ppDevice)
    {
        try
        {
            var hr = ComHelpers.UnwrapCCW<IDXGISurface, Interface>(pThis, out var value);
            if (hr.Failed)
            {
                return hr;
            }

            return value.GetDevice(riid, ppDevice);
        }
        catch (Exception e)
        {
            return (HRESULT)e.HResult;
        }
    }

    [OverloadResolutionPriority(1)]
    internal HRESULT GetDesc(out DXGI_SURFACE_DESC pDesc)
    {
        fixed (DXGI_SURFACE_DESC* _pDesc_ = &pDesc)
        {
            return GetDesc(_pDesc_);
        }
    }

    [UnmanagedCallersOnly(CallConvs = new Type[] { typeof(CallConvStdcall) })]
    private static HRESULT GetDesc(IDXGISurface* pThis, DXGI_SURFACE_DESC* pDesc)
    {
        try
        {
            var hr = ComHelpers.UnwrapCCW<IDXGISurface, Interface>(pThis, out var value);
            if (hr.Failed)
            {
                return hr;
            }

            return value.GetDesc(pDesc);
        }
        catch (Exception e)
        {
            return (HRESULT)e.HResult;
        }
    }

    /// <include file='Windows.Win32.Graphics.Dxgi.xml' path='doc/member[@name="IDXGISurface.Map"]/*' />
    [OverloadResolutionPriority(1)]
    internal HRESULT Map(out DXGI_MAPPED_RECT pLockedRect, DXGI_MAP_FLAGS MapFlags)
    {
        fixed (DXGI_MAPPED_RECT* _pLockedRect_ = &pLockedRect)
        {
            return Map(_pLockedRect_, MapFlags);
        }
    }

    [UnmanagedCallersOnly(CallConvs = new Type[] { typeof(CallConvStdcall) })]
    private static HRESULT Map(IDXGISurface* pThis, DXGI_MAPPED_RECT* pLockedRect, DXGI_MAP_FLAGS MapFlags)
    {
        try
        {
            var hr = ComHelpers.UnwrapCCW<IDXGISurface, Interface>(pThis, out var value);
            if (hr.Failed)
            {
                return hr;
            }

            return value.Map(pLockedRect, MapFlags);
        }
        catch (Exception e)
        {
            return (HRESULT)e.HResult;
        }
    }

    [UnmanagedCallersOnly(CallConvs = new Type[] { typeof(CallConvStdcall) })]
    private static HRESULT Unmap(IDXGISurface* pThis)
    {
        try
        {
            var hr = ComHelpers.UnwrapCCW<IDXGISurface, Interface>(pThis, out var value);
            if (hr.Failed)
            {
                return hr;
            }

            return value.Unmap();
        }
        catch (Exception e)
        {
            return (HRESULT)e.HResult;
        }
    }

    /// <summary>The IID of this interface from the Windows SDK.</summary>
    /// <remarks>Differs from <see cref="Guid"/>, which is the CLR-friendly representation of the same value.</remarks>
    internal static readonly Guid IID_Guid = new Guid(0xCAFCB56Cu, 0x6AC3, 0x4889, 0xBF, 0x47, 0x9E, 0x23, 0xBB, 0xD2, 0x60, 0xEC);

    /// <include file='Windows.Win32.Graphics.Dxgi.xml' path='doc/member[@name="IDXGISurface"]/*' />
    [ComImport]
    [Guid("CAFCB56C-6AC3-4889-BF47-9E23BBD260EC")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface Interface : IDXGIDeviceSubObject.Interface
    {
        /// <include file='Windows.Win32.Graphics.Dxgi.xml' path='doc/member[@name="IDXGISurface.SetPrivateData"]/*' />
        [PreserveSig]
        unsafe HRESULT SetPrivateData(Guid* Name, uint DataSize, void* pData);

        /// <include file='Windows.Win32.Graphics.Dxgi.xml' path='doc/member[@name="IDXGISurface.SetPrivateDataInterface"]/*' />
        [PreserveSig]
        unsafe HRESULT SetPrivateDataInterface(Guid* Name, [Optional] IUnknown* pUnknown);

        /// <include file='Windows.Win32.Graphics.Dxgi.xml' path='doc/member[@name="IDXGISurface.GetPrivateData"]/*' />
        [PreserveSig]
        unsafe HRESULT GetPrivateData(Guid* Name, uint* pDataSize, void* pData);

        /// <include file='Windows.Win32.Graphics.Dxgi.xml' path='doc/member[@name="IDXGISurface.GetParent"]/*' />
        [PreserveSig]
        unsafe HRESULT GetParent(Guid* riid, void** ppParent);

        /// <include file='Windows.Win32.Graphics.Dxgi.xml' path='doc/member[@name="IDXGISurface.GetDevice"]/*' />
        [PreserveSig]
        unsafe HRESULT GetDevice(Guid* riid, void** ppDevice);

        /// <include file='Windows.Win32.Graphics.Dxgi.xml' path='doc/member[@name="IDXGISurface.GetDesc"]/*' />
        [PreserveSig]
        unsafe HRESULT GetDesc(DXGI_SURFACE_DESC* pDesc);

        /// <include file='Windows.Win32.Graphics.Dxgi.xml' path='doc/member[@name="IDXGISurface.Map"]/*' />
        [PreserveSig]
        unsafe HRESULT Map(DXGI_MAPPED_RECT* pLockedRect, DXGI_MAP_FLAGS MapFlags);

        /// <include file='Windows.Win32.Graphics.Dxgi.xml' path='doc/member[@name="IDXGISurface.Unmap"]/*' />
        [PreserveSig]
        HRESULT Unmap();
    }

    internal struct Vtbl
    {
        internal unsafe delegate* unmanaged[Stdcall]<IDXGISurface*, Guid*, void**, HRESULT> QueryInterface_1;
        internal unsafe delegate* unmanaged[Stdcall]<IDXGISurface*, uint> AddRef_2;
        internal unsafe delegate* unmanaged[Stdcall]<IDXGISurface*, uint> Release_3;
        internal unsafe delegate* unmanaged[Stdcall]<IDXGISurface*, Guid*, uint, void*, HRESULT> SetPrivateData_4;
        internal unsafe delegate* unmanaged[Stdcall]<IDXGISurface*, Guid*, IUnknown*, HRESULT> SetPrivateDataInterface_5;
        internal unsafe delegate* unmanaged[Stdcall]<IDXGISurface*, Guid*, uint*, void*, HRESULT> GetPrivateData_6;
        internal unsafe delegate* unmanaged[Stdcall]<IDXGISurface*, Guid*, void**, HRESULT> GetParent_7;
        internal unsafe delegate* unmanaged[Stdcall]<IDXGISurface*, Guid*, void**, HRESULT> GetDevice_8;
        internal unsafe delegate* unmanaged[Stdcall]<IDXGISurface*, DXGI_SURFACE_DESC*, HRESULT> GetDesc_9;
        internal unsafe delegate* unmanaged[Stdcall]<IDXGISurface*, DXGI_MAPPED_RECT*, DXGI_MAP_FLAGS, HRESULT> Map_10;
        internal unsafe delegate* unmanaged[Stdcall]<IDXGISurface*, HRESULT> Unmap_11;
    }
}
