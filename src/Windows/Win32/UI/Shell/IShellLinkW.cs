using System;
using System.CodeDom.Compiler;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Windows.Win32.Foundation;
using Windows.Win32.Storage.FileSystem;
using Windows.Win32.System.Com;
using Windows.Win32.UI.Shell.Common;
using Windows.Win32.UI.WindowsAndMessaging;

namespace Windows.Win32.UI.Shell;

[Guid("000214F9-0000-0000-C000-000000000046")]
[SupportedOSPlatform("windows5.1.2600")]
[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
internal unsafe partial struct IShellLinkW : IVTable<IShellLinkW, IShellLinkW.Vtbl>, IVTable, IComIID
{
    private void** lpVtbl;

    internal HRESULT QueryInterface<T>(out T* ppvObject)
        where T : unmanaged
    {
        var guid = typeof(T).GUID;
        void* ppv;
        HRESULT hr = QueryInterface(&guid, &ppv);
        ppvObject = (T*)ppv;
        return hr;
    }

    /// <inheritdoc cref="IShellLinkW.GetPath" />
    internal HRESULT GetPath(Span<char> pszFile, ref WIN32_FIND_DATAW pfd, uint fFlags)
    {
        fixed (WIN32_FIND_DATAW* pfdLocal = &pfd)
        fixed (char* pszFileLocal = &pszFile.GetPinnableReference())
        {
            return GetPath((PWSTR)pszFileLocal, pszFile.Length, pfdLocal, fFlags);
        }
    }

    /// <inheritdoc cref="IShellLinkW.GetPath" />
    [UnmanagedCallersOnly(CallConvs = [typeof(global::System.Runtime.CompilerServices.CallConvStdcall)])]
    private static HRESULT GetPath(IShellLinkW* pThis, PWSTR pszFile, int cch, WIN32_FIND_DATAW* pfd, uint fFlags)
    {
        try
        {
            HRESULT hr = ComHelpers.UnwrapCCW(pThis, out Interface unwrapped);
            if (hr.Failed)
            {
                return hr;
            }

            return unwrapped.GetPath(pszFile, cch, pfd, fFlags);
        }
        catch (Exception ex)
        {
            return (HRESULT)ex.HResult;
        }
    }

    /// <inheritdoc cref="IShellLinkW.GetIDList" />
    [OverloadResolutionPriority(1)]
    internal HRESULT GetIDList(out ITEMIDLIST* ppidl)
    {
        fixed (ITEMIDLIST** ppidlLocal = &ppidl)
        {
            return GetIDList(ppidlLocal);
        }
    }

    /// <inheritdoc cref="IShellLinkW.GetIDList" />
    [UnmanagedCallersOnly(CallConvs = [typeof(global::System.Runtime.CompilerServices.CallConvStdcall)])]
    private static HRESULT GetIDList(IShellLinkW* pThis, ITEMIDLIST** ppidl)
    {
        try
        {
            HRESULT hr = ComHelpers.UnwrapCCW(pThis, out Interface unwrapped);
            if (hr.Failed)
            {
                return hr;
            }

            return unwrapped.GetIDList(ppidl);
        }
        catch (Exception ex)
        {
            return (HRESULT)ex.HResult;
        }
    }

    /// <inheritdoc cref="IShellLinkW.SetIDList" />
    [OverloadResolutionPriority(1)]
    internal HRESULT SetIDList(in ITEMIDLIST pidl)
    {
        fixed (ITEMIDLIST* pidlLocal = &pidl)
        {
            return SetIDList(pidlLocal);
        }
    }

    /// <inheritdoc cref="IShellLinkW.SetIDList" />
    [UnmanagedCallersOnly(CallConvs = [typeof(global::System.Runtime.CompilerServices.CallConvStdcall)])]
    private static HRESULT SetIDList(IShellLinkW* pThis, ITEMIDLIST* pidl)
    {
        try
        {
            HRESULT hr = ComHelpers.UnwrapCCW(pThis, out Interface unwrapped);
            if (hr.Failed)
            {
                return hr;
            }

            return unwrapped.SetIDList(pidl);
        }
        catch (Exception ex)
        {
            return (HRESULT)ex.HResult;
        }
    }

    /// <inheritdoc cref="IShellLinkW.GetDescription" />
    internal HRESULT GetDescription(Span<char> pszName)
    {
        fixed (char* pszNameLocal = &pszName.GetPinnableReference())
        {
            return GetDescription((PWSTR)pszNameLocal, pszName.Length);
        }
    }

    /// <inheritdoc cref="IShellLinkW.GetDescription" />
    [UnmanagedCallersOnly(CallConvs = [typeof(global::System.Runtime.CompilerServices.CallConvStdcall)])]
    private static HRESULT GetDescription(IShellLinkW* pThis, PWSTR pszName, int cch)
    {
        try
        {
            HRESULT hr = ComHelpers.UnwrapCCW(pThis, out Interface unwrapped);
            if (hr.Failed)
            {
                return hr;
            }

            return unwrapped.GetDescription(pszName, cch);
        }
        catch (Exception ex)
        {
            return (HRESULT)ex.HResult;
        }
    }

    /// <inheritdoc cref="IShellLinkW.SetDescription" />
    [OverloadResolutionPriority(1)]
    internal HRESULT SetDescription(string pszName)
    {
        fixed (char* pszNameLocal = pszName)
        {
            return SetDescription((PCWSTR)pszNameLocal);
        }
    }

    /// <inheritdoc cref="IShellLinkW.SetDescription" />
    [UnmanagedCallersOnly(CallConvs = [typeof(global::System.Runtime.CompilerServices.CallConvStdcall)])]
    private static HRESULT SetDescription(IShellLinkW* pThis, PCWSTR pszName)
    {
        try
        {
            HRESULT hr = ComHelpers.UnwrapCCW(pThis, out Interface unwrapped);
            if (hr.Failed)
            {
                return hr;
            }

            return unwrapped.SetDescription(pszName);
        }
        catch (Exception ex)
        {
            return (HRESULT)ex.HResult;
        }
    }

    /// <inheritdoc cref="IShellLinkW.GetWorkingDirectory" />
    internal HRESULT GetWorkingDirectory(Span<char> pszDir)
    {
        fixed (char* pszDirLocal = &pszDir.GetPinnableReference())
        {
            return GetWorkingDirectory((PWSTR)pszDirLocal, pszDir.Length);
        }
    }

    /// <inheritdoc cref="IShellLinkW.GetWorkingDirectory" />
    [UnmanagedCallersOnly(CallConvs = [typeof(global::System.Runtime.CompilerServices.CallConvStdcall)])]
    private static HRESULT GetWorkingDirectory(IShellLinkW* pThis, PWSTR pszDir, int cch)
    {
        try
        {
            HRESULT hr = ComHelpers.UnwrapCCW(pThis, out Interface unwrapped);
            if (hr.Failed)
            {
                return hr;
            }

            return unwrapped.GetWorkingDirectory(pszDir, cch);
        }
        catch (Exception ex)
        {
            return (HRESULT)ex.HResult;
        }
    }

    /// <inheritdoc cref="IShellLinkW.SetWorkingDirectory" />
    [OverloadResolutionPriority(1)]
    internal HRESULT SetWorkingDirectory(string pszDir)
    {
        fixed (char* pszDirLocal = pszDir)
        {
            return SetWorkingDirectory((PCWSTR)pszDirLocal);
        }
    }

    /// <inheritdoc cref="IShellLinkW.SetWorkingDirectory" />
    [UnmanagedCallersOnly(CallConvs = [typeof(global::System.Runtime.CompilerServices.CallConvStdcall)])]
    private static HRESULT SetWorkingDirectory(IShellLinkW* pThis, PCWSTR pszDir)
    {
        try
        {
            HRESULT hr = ComHelpers.UnwrapCCW(pThis, out Interface unwrapped);
            if (hr.Failed)
            {
                return hr;
            }

            return unwrapped.SetWorkingDirectory(pszDir);
        }
        catch (Exception ex)
        {
            return (HRESULT)ex.HResult;
        }
    }

    /// <inheritdoc cref="IShellLinkW.GetArguments" />
    internal HRESULT GetArguments(Span<char> pszArgs)
    {
        fixed (char* pszArgsLocal = &pszArgs.GetPinnableReference())
        {
            return GetArguments((PWSTR)pszArgsLocal, pszArgs.Length);
        }
    }

    /// <inheritdoc cref="IShellLinkW.GetArguments" />
    [UnmanagedCallersOnly(CallConvs = [typeof(global::System.Runtime.CompilerServices.CallConvStdcall)])]
    private static HRESULT GetArguments(IShellLinkW* pThis, PWSTR pszArgs, int cch)
    {
        try
        {
            HRESULT hr = ComHelpers.UnwrapCCW(pThis, out Interface unwrapped);
            if (hr.Failed)
            {
                return hr;
            }

            return unwrapped.GetArguments(pszArgs, cch);
        }
        catch (Exception ex)
        {
            return (HRESULT)ex.HResult;
        }
    }

    /// <inheritdoc cref="IShellLinkW.SetArguments" />
    [OverloadResolutionPriority(1)]
    internal HRESULT SetArguments(string pszArgs)
    {
        fixed (char* pszArgsLocal = pszArgs)
        {
            return SetArguments((PCWSTR)pszArgsLocal);
        }
    }

    /// <inheritdoc cref="IShellLinkW.SetArguments" />
    [UnmanagedCallersOnly(CallConvs = [typeof(global::System.Runtime.CompilerServices.CallConvStdcall)])]
    private static HRESULT SetArguments(IShellLinkW* pThis, PCWSTR pszArgs)
    {
        try
        {
            HRESULT hr = ComHelpers.UnwrapCCW(pThis, out Interface unwrapped);
            if (hr.Failed)
            {
                return hr;
            }

            return unwrapped.SetArguments(pszArgs);
        }
        catch (Exception ex)
        {
            return (HRESULT)ex.HResult;
        }
    }

    /// <inheritdoc cref="IShellLinkW.GetHotkey" />
    [OverloadResolutionPriority(1)]
    internal HRESULT GetHotkey(out ushort pwHotkey)
    {
        fixed (ushort* pwHotkeyLocal = &pwHotkey)
        {
            return GetHotkey(pwHotkeyLocal);
        }
    }

    /// <inheritdoc cref="IShellLinkW.GetHotkey" />
    [UnmanagedCallersOnly(CallConvs = [typeof(global::System.Runtime.CompilerServices.CallConvStdcall)])]
    private static HRESULT GetHotkey(IShellLinkW* pThis, ushort* pwHotkey)
    {
        try
        {
            HRESULT hr = ComHelpers.UnwrapCCW(pThis, out Interface unwrapped);
            if (hr.Failed)
            {
                return hr;
            }

            return unwrapped.GetHotkey(pwHotkey);
        }
        catch (Exception ex)
        {
            return (HRESULT)ex.HResult;
        }
    }

    /// <inheritdoc cref="IShellLinkW.SetHotkey" />
    [UnmanagedCallersOnly(CallConvs = [typeof(global::System.Runtime.CompilerServices.CallConvStdcall)])]
    private static HRESULT SetHotkey(IShellLinkW* pThis, ushort wHotkey)
    {
        try
        {
            HRESULT hr = ComHelpers.UnwrapCCW(pThis, out Interface unwrapped);
            if (hr.Failed)
            {
                return hr;
            }

            return unwrapped.SetHotkey(wHotkey);
        }
        catch (Exception ex)
        {
            return (HRESULT)ex.HResult;
        }
    }

    /// <inheritdoc cref="IShellLinkW.GetShowCmd" />
    [OverloadResolutionPriority(1)]
    internal HRESULT GetShowCmd(out SHOW_WINDOW_CMD piShowCmd)
    {
        fixed (SHOW_WINDOW_CMD* piShowCmdLocal = &piShowCmd)
        {
            return GetShowCmd(piShowCmdLocal);
        }
    }

    /// <inheritdoc cref="IShellLinkW.GetShowCmd" />
    [UnmanagedCallersOnly(CallConvs = [typeof(global::System.Runtime.CompilerServices.CallConvStdcall)])]
    private static HRESULT GetShowCmd(IShellLinkW* pThis, SHOW_WINDOW_CMD* piShowCmd)
    {
        try
        {
            HRESULT hr = ComHelpers.UnwrapCCW(pThis, out Interface unwrapped);
            if (hr.Failed)
            {
                return hr;
            }

            return unwrapped.GetShowCmd(piShowCmd);
        }
        catch (Exception ex)
        {
            return (HRESULT)ex.HResult;
        }
    }

    /// <inheritdoc cref="IShellLinkW.SetShowCmd" />
    [UnmanagedCallersOnly(CallConvs = [typeof(global::System.Runtime.CompilerServices.CallConvStdcall)])]
    private static HRESULT SetShowCmd(IShellLinkW* pThis, SHOW_WINDOW_CMD iShowCmd)
    {
        try
        {
            HRESULT hr = ComHelpers.UnwrapCCW(pThis, out Interface unwrapped);
            if (hr.Failed)
            {
                return hr;
            }

            return unwrapped.SetShowCmd(iShowCmd);
        }
        catch (Exception ex)
        {
            return (HRESULT)ex.HResult;
        }
    }

    /// <inheritdoc cref="IShellLinkW.GetIconLocation" />
    internal HRESULT GetIconLocation(Span<char> pszIconPath, out int piIcon)
    {
        fixed (int* piIconLocal = &piIcon)
        fixed (char* pszIconPathLocal = &pszIconPath.GetPinnableReference())
        {
            return GetIconLocation((PWSTR)pszIconPathLocal, pszIconPath.Length, piIconLocal);
        }
    }

    /// <inheritdoc cref="IShellLinkW.GetIconLocation" />
    [UnmanagedCallersOnly(CallConvs = [typeof(global::System.Runtime.CompilerServices.CallConvStdcall)])]
    private static HRESULT GetIconLocation(IShellLinkW* pThis, PWSTR pszIconPath, int cch, int* piIcon)
    {
        try
        {
            HRESULT hr = ComHelpers.UnwrapCCW(pThis, out Interface unwrapped);
            if (hr.Failed)
            {
                return hr;
            }

            return unwrapped.GetIconLocation(pszIconPath, cch, piIcon);
        }
        catch (Exception ex)
        {
            return (HRESULT)ex.HResult;
        }
    }

    /// <inheritdoc cref="IShellLinkW.SetIconLocation" />
    [OverloadResolutionPriority(1)]
    internal HRESULT SetIconLocation(string pszIconPath, int iIcon)
    {
        fixed (char* pszIconPathLocal = pszIconPath)
        {
            return SetIconLocation((PCWSTR)pszIconPathLocal, iIcon);
        }
    }

    /// <inheritdoc cref="IShellLinkW.SetIconLocation" />
    [UnmanagedCallersOnly(CallConvs = [typeof(global::System.Runtime.CompilerServices.CallConvStdcall)])]
    private static HRESULT SetIconLocation(IShellLinkW* pThis, PCWSTR pszIconPath, int iIcon)
    {
        try
        {
            HRESULT hr = ComHelpers.UnwrapCCW(pThis, out Interface unwrapped);
            if (hr.Failed)
            {
                return hr;
            }

            return unwrapped.SetIconLocation(pszIconPath, iIcon);
        }
        catch (Exception ex)
        {
            return (HRESULT)ex.HResult;
        }
    }

    /// <inheritdoc cref="IShellLinkW.SetRelativePath" />
    [OverloadResolutionPriority(1)]
    internal HRESULT SetRelativePath(string pszPathRel, uint dwReserved)
    {
        fixed (char* pszPathRelLocal = pszPathRel)
        {
            return SetRelativePath((PCWSTR)pszPathRelLocal, dwReserved);
        }
    }

    /// <inheritdoc cref="IShellLinkW.SetRelativePath" />
    [UnmanagedCallersOnly(CallConvs = [typeof(global::System.Runtime.CompilerServices.CallConvStdcall)])]
    private static HRESULT SetRelativePath(IShellLinkW* pThis, PCWSTR pszPathRel, uint dwReserved)
    {
        try
        {
            HRESULT hr = ComHelpers.UnwrapCCW(pThis, out Interface unwrapped);
            if (hr.Failed)
            {
                return hr;
            }

            return unwrapped.SetRelativePath(pszPathRel, dwReserved);
        }
        catch (Exception ex)
        {
            return (HRESULT)ex.HResult;
        }
    }

    /// <inheritdoc cref="IShellLinkW.Resolve" />
    [UnmanagedCallersOnly(CallConvs = [typeof(global::System.Runtime.CompilerServices.CallConvStdcall)])]
    private static HRESULT Resolve(IShellLinkW* pThis, HWND hwnd, uint fFlags)
    {
        try
        {
            HRESULT hr = ComHelpers.UnwrapCCW(pThis, out Interface unwrapped);
            if (hr.Failed)
            {
                return hr;
            }

            return unwrapped.Resolve(hwnd, fFlags);
        }
        catch (Exception ex)
        {
            return (HRESULT)ex.HResult;
        }
    }

    /// <inheritdoc cref="IShellLinkW.SetPath" />
    [OverloadResolutionPriority(1)]
    internal HRESULT SetPath(string pszFile)
    {
        fixed (char* pszFileLocal = pszFile)
        {
            return SetPath((PCWSTR)pszFileLocal);
        }
    }

    /// <inheritdoc cref="IShellLinkW.SetPath" />
    [UnmanagedCallersOnly(CallConvs = [typeof(global::System.Runtime.CompilerServices.CallConvStdcall)])]
    private static HRESULT SetPath(IShellLinkW* pThis, PCWSTR pszFile)
    {
        try
        {
            HRESULT hr = ComHelpers.UnwrapCCW(pThis, out Interface unwrapped);
            if (hr.Failed)
            {
                return hr;
            }

            return unwrapped.SetPath(pszFile);
        }
        catch (Exception ex)
        {
            return (HRESULT)ex.HResult;
        }
    }

    internal static readonly Guid IID_Guid = new(0x000214F9, 0x0000, 0x0000, 0xC0, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x46);

    [ComImport]
    [Guid("000214F9-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [SupportedOSPlatform("windows5.1.2600")]
    internal interface Interface
    {
        [PreserveSig]
        HRESULT GetPath(PWSTR pszFile, int cch, WIN32_FIND_DATAW* pfd, uint fFlags);

        [PreserveSig]
        HRESULT GetIDList(ITEMIDLIST** ppidl);

        [PreserveSig]
        HRESULT SetIDList(ITEMIDLIST* pidl);

        [PreserveSig]
        HRESULT GetDescription(PWSTR pszName, int cch);

        [PreserveSig]
        HRESULT SetDescription(PCWSTR pszName);

        [PreserveSig]
        HRESULT GetWorkingDirectory(PWSTR pszDir, int cch);

        [PreserveSig]
        HRESULT SetWorkingDirectory(PCWSTR pszDir);

        [PreserveSig]
        HRESULT GetArguments(PWSTR pszArgs, int cch);

        [PreserveSig]
        HRESULT SetArguments(PCWSTR pszArgs);

        [PreserveSig]
        HRESULT GetHotkey(ushort* pwHotkey);

        [PreserveSig]
        HRESULT SetHotkey(ushort wHotkey);

        [PreserveSig]
        HRESULT GetShowCmd(SHOW_WINDOW_CMD* piShowCmd);

        [PreserveSig]
        HRESULT SetShowCmd(SHOW_WINDOW_CMD iShowCmd);

        [PreserveSig]
        HRESULT GetIconLocation(PWSTR pszIconPath, int cch, int* piIcon);

        [PreserveSig]
        HRESULT SetIconLocation(PCWSTR pszIconPath, int iIcon);

        [PreserveSig]
        HRESULT SetRelativePath(PCWSTR pszPathRel, uint dwReserved);

        [PreserveSig]
        HRESULT Resolve(HWND hwnd, uint fFlags);

        [PreserveSig]
        HRESULT SetPath(PCWSTR pszFile);
    }

    // Calls on a native object, through its vtable.
    internal HRESULT QueryInterface(Guid* riid, void** ppvObject)
        => ((Vtbl*)lpVtbl)->QueryInterface_1((IShellLinkW*)Unsafe.AsPointer(ref this), riid, ppvObject);

    internal uint AddRef() => ((Vtbl*)lpVtbl)->AddRef_2((IShellLinkW*)Unsafe.AsPointer(ref this));

    internal uint Release() => ((Vtbl*)lpVtbl)->Release_3((IShellLinkW*)Unsafe.AsPointer(ref this));

    internal HRESULT GetPath(PWSTR pszFile, int cch, WIN32_FIND_DATAW* pfd, uint fFlags)
        => ((Vtbl*)lpVtbl)->GetPath_4((IShellLinkW*)Unsafe.AsPointer(ref this), pszFile, cch, pfd, fFlags);

    internal HRESULT GetIDList(ITEMIDLIST** ppidl)
        => ((Vtbl*)lpVtbl)->GetIDList_5((IShellLinkW*)Unsafe.AsPointer(ref this), ppidl);

    internal HRESULT SetIDList(ITEMIDLIST* pidl)
        => ((Vtbl*)lpVtbl)->SetIDList_6((IShellLinkW*)Unsafe.AsPointer(ref this), pidl);

    internal HRESULT GetDescription(PWSTR pszName, int cch)
        => ((Vtbl*)lpVtbl)->GetDescription_7((IShellLinkW*)Unsafe.AsPointer(ref this), pszName, cch);

    internal HRESULT SetDescription(PCWSTR pszName)
        => ((Vtbl*)lpVtbl)->SetDescription_8((IShellLinkW*)Unsafe.AsPointer(ref this), pszName);

    internal HRESULT GetWorkingDirectory(PWSTR pszDir, int cch)
        => ((Vtbl*)lpVtbl)->GetWorkingDirectory_9((IShellLinkW*)Unsafe.AsPointer(ref this), pszDir, cch);

    internal HRESULT SetWorkingDirectory(PCWSTR pszDir)
        => ((Vtbl*)lpVtbl)->SetWorkingDirectory_10((IShellLinkW*)Unsafe.AsPointer(ref this), pszDir);

    internal HRESULT GetArguments(PWSTR pszArgs, int cch)
        => ((Vtbl*)lpVtbl)->GetArguments_11((IShellLinkW*)Unsafe.AsPointer(ref this), pszArgs, cch);

    internal HRESULT SetArguments(PCWSTR pszArgs)
        => ((Vtbl*)lpVtbl)->SetArguments_12((IShellLinkW*)Unsafe.AsPointer(ref this), pszArgs);

    internal HRESULT GetHotkey(ushort* pwHotkey)
        => ((Vtbl*)lpVtbl)->GetHotkey_13((IShellLinkW*)Unsafe.AsPointer(ref this), pwHotkey);

    internal HRESULT SetHotkey(ushort wHotkey)
        => ((Vtbl*)lpVtbl)->SetHotkey_14((IShellLinkW*)Unsafe.AsPointer(ref this), wHotkey);

    internal HRESULT GetShowCmd(SHOW_WINDOW_CMD* piShowCmd)
        => ((Vtbl*)lpVtbl)->GetShowCmd_15((IShellLinkW*)Unsafe.AsPointer(ref this), piShowCmd);

    internal HRESULT SetShowCmd(SHOW_WINDOW_CMD iShowCmd)
        => ((Vtbl*)lpVtbl)->SetShowCmd_16((IShellLinkW*)Unsafe.AsPointer(ref this), iShowCmd);

    internal HRESULT GetIconLocation(PWSTR pszIconPath, int cch, int* piIcon)
        => ((Vtbl*)lpVtbl)->GetIconLocation_17((IShellLinkW*)Unsafe.AsPointer(ref this), pszIconPath, cch, piIcon);

    internal HRESULT SetIconLocation(PCWSTR pszIconPath, int iIcon)
        => ((Vtbl*)lpVtbl)->SetIconLocation_18((IShellLinkW*)Unsafe.AsPointer(ref this), pszIconPath, iIcon);

    internal HRESULT SetRelativePath(PCWSTR pszPathRel, uint dwReserved)
        => ((Vtbl*)lpVtbl)->SetRelativePath_19((IShellLinkW*)Unsafe.AsPointer(ref this), pszPathRel, dwReserved);

    internal HRESULT Resolve(HWND hwnd, uint fFlags)
        => ((Vtbl*)lpVtbl)->Resolve_20((IShellLinkW*)Unsafe.AsPointer(ref this), hwnd, fFlags);

    internal HRESULT SetPath(PCWSTR pszFile)
        => ((Vtbl*)lpVtbl)->SetPath_21((IShellLinkW*)Unsafe.AsPointer(ref this), pszFile);

    public static void PopulateVTable(Vtbl* vtable)
    {
        vtable->GetPath_4 = &GetPath;
        vtable->GetIDList_5 = &GetIDList;
        vtable->SetIDList_6 = &SetIDList;
        vtable->GetDescription_7 = &GetDescription;
        vtable->SetDescription_8 = &SetDescription;
        vtable->GetWorkingDirectory_9 = &GetWorkingDirectory;
        vtable->SetWorkingDirectory_10 = &SetWorkingDirectory;
        vtable->GetArguments_11 = &GetArguments;
        vtable->SetArguments_12 = &SetArguments;
        vtable->GetHotkey_13 = &GetHotkey;
        vtable->SetHotkey_14 = &SetHotkey;
        vtable->GetShowCmd_15 = &GetShowCmd;
        vtable->SetShowCmd_16 = &SetShowCmd;
        vtable->GetIconLocation_17 = &GetIconLocation;
        vtable->SetIconLocation_18 = &SetIconLocation;
        vtable->SetRelativePath_19 = &SetRelativePath;
        vtable->Resolve_20 = &Resolve;
        vtable->SetPath_21 = &SetPath;
    }

    internal struct Vtbl
    {
        internal delegate* unmanaged[Stdcall]<IShellLinkW*, Guid*, void**, HRESULT> QueryInterface_1;
        internal delegate* unmanaged[Stdcall]<IShellLinkW*, uint> AddRef_2;
        internal delegate* unmanaged[Stdcall]<IShellLinkW*, uint> Release_3;
        internal delegate* unmanaged[Stdcall]<IShellLinkW*, PWSTR, int, WIN32_FIND_DATAW*, uint, HRESULT> GetPath_4;
        internal delegate* unmanaged[Stdcall]<IShellLinkW*, ITEMIDLIST**, HRESULT> GetIDList_5;
        internal delegate* unmanaged[Stdcall]<IShellLinkW*, ITEMIDLIST*, HRESULT> SetIDList_6;
        internal delegate* unmanaged[Stdcall]<IShellLinkW*, PWSTR, int, HRESULT> GetDescription_7;
        internal delegate* unmanaged[Stdcall]<IShellLinkW*, PCWSTR, HRESULT> SetDescription_8;
        internal delegate* unmanaged[Stdcall]<IShellLinkW*, PWSTR, int, HRESULT> GetWorkingDirectory_9;
        internal delegate* unmanaged[Stdcall]<IShellLinkW*, PCWSTR, HRESULT> SetWorkingDirectory_10;
        internal delegate* unmanaged[Stdcall]<IShellLinkW*, PWSTR, int, HRESULT> GetArguments_11;
        internal delegate* unmanaged[Stdcall]<IShellLinkW*, PCWSTR, HRESULT> SetArguments_12;
        internal delegate* unmanaged[Stdcall]<IShellLinkW*, ushort*, HRESULT> GetHotkey_13;
        internal delegate* unmanaged[Stdcall]<IShellLinkW*, ushort, HRESULT> SetHotkey_14;
        internal delegate* unmanaged[Stdcall]<IShellLinkW*, SHOW_WINDOW_CMD*, HRESULT> GetShowCmd_15;
        internal delegate* unmanaged[Stdcall]<IShellLinkW*, SHOW_WINDOW_CMD, HRESULT> SetShowCmd_16;
        internal delegate* unmanaged[Stdcall]<IShellLinkW*, PWSTR, int, int*, HRESULT> GetIconLocation_17;
        internal delegate* unmanaged[Stdcall]<IShellLinkW*, PCWSTR, int, HRESULT> SetIconLocation_18;
        internal delegate* unmanaged[Stdcall]<IShellLinkW*, PCWSTR, uint, HRESULT> SetRelativePath_19;
        internal delegate* unmanaged[Stdcall]<IShellLinkW*, HWND, uint, HRESULT> Resolve_20;
        internal delegate* unmanaged[Stdcall]<IShellLinkW*, PCWSTR, HRESULT> SetPath_21;
    }
}
