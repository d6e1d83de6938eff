using System;
using System.CodeDom.Compiler;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Windows.Win32.Foundation;

namespace Windows.Win32.Media.MediaFoundation;

[Guid("901DB4C7-31CE-41A2-85DC-8FA0BF41B8DA")]
[SupportedOSPlatform("windows5.1.2600")]
[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
internal unsafe partial struct ICodecAPI : IVTable<ICodecAPI, ICodecAPI.Vtbl>, IVTable, IComIID
{
    private void** lpVtbl;

    internal static readonly Guid IID_Guid = new(0x901DB4C7, 0x31CE, 0x41A2, 0x85, 0xDC, 0x8F, 0xA0, 0xBF, 0x41, 0xB8, 0xDA);

    internal HRESULT QueryInterface<T>(out T* ppvObject)
        where T : unmanaged
    {
        Guid guid = typeof(T).GUID;
        void* pv;
        HRESULT hr = QueryInterface(&guid, &pv);
        ppvObject = (T*)pv;
        return hr;
    }

    [ComImport]
    [Guid("901DB4C7-31CE-41A2-85DC-8FA0BF41B8DA")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [SupportedOSPlatform("windows5.1.2600")]
    internal interface Interface
    {
        [PreserveSig]
        HRESULT IsSupported(Guid* Api);

        [PreserveSig]
        HRESULT IsModifiable(Guid* Api);

        [PreserveSig]
        HRESULT GetParameterRange(Guid* Api, global::Windows.Win32.System.Variant.VARIANT* ValueMin, global::Windows.Win32.System.Variant.VARIANT* ValueMax, global::Windows.Win32.System.Variant.VARIANT* SteppingDelta);

        [PreserveSig]
        HRESULT GetParameterValues(Guid* Api, global::Windows.Win32.System.Variant.VARIANT** Values, uint* ValuesCount);

        [PreserveSig]
        HRESULT GetDefaultValue(Guid* Api, global::Windows.Win32.System.Variant.VARIANT* Value);

        [PreserveSig]
        HRESULT GetValue(Guid* Api, global::Windows.Win32.System.Variant.VARIANT* Value);

        [PreserveSig]
        HRESULT SetValue(Guid* Api, global::Windows.Win32.System.Variant.VARIANT* Value);

        [PreserveSig]
        HRESULT RegisterForEvent(Guid* Api, nint userData);

        [PreserveSig]
        HRESULT UnregisterForEvent(Guid* Api);

        [PreserveSig]
        HRESULT SetAllDefaults();

        [PreserveSig]
        HRESULT SetValueWithNotify(Guid* Api, global::Windows.Win32.System.Variant.VARIANT* Value, Guid** ChangedParam, uint* ChangedParamCount);

        [PreserveSig]
        HRESULT SetAllDefaultsWithNotify(Guid** ChangedParam, uint* ChangedParamCount);

        [PreserveSig]
        HRESULT GetAllSettings(global::Windows.Win32.System.Com.IStream* __MIDL__ICodecAPI0000);

        [PreserveSig]
        HRESULT SetAllSettings(global::Windows.Win32.System.Com.IStream* __MIDL__ICodecAPI0001);

        [PreserveSig]
        HRESULT SetAllSettingsWithNotify(global::Windows.Win32.System.Com.IStream* __MIDL__ICodecAPI0002, Guid** ChangedParam, uint* ChangedParamCount);

    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static HRESULT IsSupported(ICodecAPI* pThis, Guid* Api)
    {
        try
        {
            HRESULT hr = ComHelpers.UnwrapCCW<ICodecAPI, Interface>(pThis, out Interface __this);

            if (hr.Failed)
            {
                return hr;
            }

            return __this.IsSupported(Api);
        }
        catch (global::System.Exception __ex)
        {
            return (HRESULT)__ex.HResult;
        }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static HRESULT IsModifiable(ICodecAPI* pThis, Guid* Api)
    {
        try
        {
            HRESULT hr = ComHelpers.UnwrapCCW<ICodecAPI, Interface>(pThis, out Interface __this);

            if (hr.Failed)
            {
                return hr;
            }

            return __this.IsModifiable(Api);
        }
        catch (global::System.Exception __ex)
        {
            return (HRESULT)__ex.HResult;
        }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static HRESULT GetParameterRange(ICodecAPI* pThis, Guid* Api, global::Windows.Win32.System.Variant.VARIANT* ValueMin, global::Windows.Win32.System.Variant.VARIANT* ValueMax, global::Windows.Win32.System.Variant.VARIANT* SteppingDelta)
    {
        try
        {
            HRESULT hr = ComHelpers.UnwrapCCW<ICodecAPI, Interface>(pThis, out Interface __this);

            if (hr.Failed)
            {
                return hr;
            }

            return __this.GetParameterRange(Api, ValueMin, ValueMax, SteppingDelta);
        }
        catch (global::System.Exception __ex)
        {
            return (HRESULT)__ex.HResult;
        }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static HRESULT GetParameterValues(ICodecAPI* pThis, Guid* Api, global::Windows.Win32.System.Variant.VARIANT** Values, uint* ValuesCount)
    {
        try
        {
            HRESULT hr = ComHelpers.UnwrapCCW<ICodecAPI, Interface>(pThis, out Interface __this);

            if (hr.Failed)
            {
                return hr;
            }

            return __this.GetParameterValues(Api, Values, ValuesCount);
        }
        catch (global::System.Exception __ex)
        {
            return (HRESULT)__ex.HResult;
        }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static HRESULT GetDefaultValue(ICodecAPI* pThis, Guid* Api, global::Windows.Win32.System.Variant.VARIANT* Value)
    {
        try
        {
            HRESULT hr = ComHelpers.UnwrapCCW<ICodecAPI, Interface>(pThis, out Interface __this);

            if (hr.Failed)
            {
                return hr;
            }

            return __this.GetDefaultValue(Api, Value);
        }
        catch (global::System.Exception __ex)
        {
            return (HRESULT)__ex.HResult;
        }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static HRESULT GetValue(ICodecAPI* pThis, Guid* Api, global::Windows.Win32.System.Variant.VARIANT* Value)
    {
        try
        {
            HRESULT hr = ComHelpers.UnwrapCCW<ICodecAPI, Interface>(pThis, out Interface __this);

            if (hr.Failed)
            {
                return hr;
            }

            return __this.GetValue(Api, Value);
        }
        catch (global::System.Exception __ex)
        {
            return (HRESULT)__ex.HResult;
        }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static HRESULT SetValue(ICodecAPI* pThis, Guid* Api, global::Windows.Win32.System.Variant.VARIANT* Value)
    {
        try
        {
            HRESULT hr = ComHelpers.UnwrapCCW<ICodecAPI, Interface>(pThis, out Interface __this);

            if (hr.Failed)
            {
                return hr;
            }

            return __this.SetValue(Api, Value);
        }
        catch (global::System.Exception __ex)
        {
            return (HRESULT)__ex.HResult;
        }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static HRESULT RegisterForEvent(ICodecAPI* pThis, Guid* Api, nint userData)
    {
        try
        {
            HRESULT hr = ComHelpers.UnwrapCCW<ICodecAPI, Interface>(pThis, out Interface __this);

            if (hr.Failed)
            {
                return hr;
            }

            return __this.RegisterForEvent(Api, userData);
        }
        catch (global::System.Exception __ex)
        {
            return (HRESULT)__ex.HResult;
        }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static HRESULT UnregisterForEvent(ICodecAPI* pThis, Guid* Api)
    {
        try
        {
            HRESULT hr = ComHelpers.UnwrapCCW<ICodecAPI, Interface>(pThis, out Interface __this);

            if (hr.Failed)
            {
                return hr;
            }

            return __this.UnregisterForEvent(Api);
        }
        catch (global::System.Exception __ex)
        {
            return (HRESULT)__ex.HResult;
        }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static HRESULT SetAllDefaults(ICodecAPI* pThis)
    {
        try
        {
            HRESULT hr = ComHelpers.UnwrapCCW<ICodecAPI, Interface>(pThis, out Interface __this);

            if (hr.Failed)
            {
                return hr;
            }

            return __this.SetAllDefaults();
        }
        catch (global::System.Exception __ex)
        {
            return (HRESULT)__ex.HResult;
        }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static HRESULT SetValueWithNotify(ICodecAPI* pThis, Guid* Api, global::Windows.Win32.System.Variant.VARIANT* Value, Guid** ChangedParam, uint* ChangedParamCount)
    {
        try
        {
            HRESULT hr = ComHelpers.UnwrapCCW<ICodecAPI, Interface>(pThis, out Interface __this);

            if (hr.Failed)
            {
                return hr;
            }

            return __this.SetValueWithNotify(Api, Value, ChangedParam, ChangedParamCount);
        }
        catch (global::System.Exception __ex)
        {
            return (HRESULT)__ex.HResult;
        }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static HRESULT SetAllDefaultsWithNotify(ICodecAPI* pThis, Guid** ChangedParam, uint* ChangedParamCount)
    {
        try
        {
            HRESULT hr = ComHelpers.UnwrapCCW<ICodecAPI, Interface>(pThis, out Interface __this);

            if (hr.Failed)
            {
                return hr;
            }

            return __this.SetAllDefaultsWithNotify(ChangedParam, ChangedParamCount);
        }
        catch (global::System.Exception __ex)
        {
            return (HRESULT)__ex.HResult;
        }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static HRESULT GetAllSettings(ICodecAPI* pThis, global::Windows.Win32.System.Com.IStream* __MIDL__ICodecAPI0000)
    {
        try
        {
            HRESULT hr = ComHelpers.UnwrapCCW<ICodecAPI, Interface>(pThis, out Interface __this);

            if (hr.Failed)
            {
                return hr;
            }

            return __this.GetAllSettings(__MIDL__ICodecAPI0000);
        }
        catch (global::System.Exception __ex)
        {
            return (HRESULT)__ex.HResult;
        }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static HRESULT SetAllSettings(ICodecAPI* pThis, global::Windows.Win32.System.Com.IStream* __MIDL__ICodecAPI0001)
    {
        try
        {
            HRESULT hr = ComHelpers.UnwrapCCW<ICodecAPI, Interface>(pThis, out Interface __this);

            if (hr.Failed)
            {
                return hr;
            }

            return __this.SetAllSettings(__MIDL__ICodecAPI0001);
        }
        catch (global::System.Exception __ex)
        {
            return (HRESULT)__ex.HResult;
        }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static HRESULT SetAllSettingsWithNotify(ICodecAPI* pThis, global::Windows.Win32.System.Com.IStream* __MIDL__ICodecAPI0002, Guid** ChangedParam, uint* ChangedParamCount)
    {
        try
        {
            HRESULT hr = ComHelpers.UnwrapCCW<ICodecAPI, Interface>(pThis, out Interface __this);

            if (hr.Failed)
            {
                return hr;
            }

            return __this.SetAllSettingsWithNotify(__MIDL__ICodecAPI0002, ChangedParam, ChangedParamCount);
        }
        catch (global::System.Exception __ex)
        {
            return (HRESULT)__ex.HResult;
        }
    }

    internal unsafe HRESULT QueryInterface(Guid* riid, void** ppvObject)
        => ((Vtbl*)lpVtbl)->QueryInterface_1((ICodecAPI*)Unsafe.AsPointer(ref this), riid, ppvObject);

    internal unsafe uint AddRef()
        => ((Vtbl*)lpVtbl)->AddRef_2((ICodecAPI*)Unsafe.AsPointer(ref this));

    internal unsafe uint Release()
        => ((Vtbl*)lpVtbl)->Release_3((ICodecAPI*)Unsafe.AsPointer(ref this));

    internal unsafe HRESULT IsSupported(Guid* Api)
        => ((Vtbl*)lpVtbl)->IsSupported_4((ICodecAPI*)Unsafe.AsPointer(ref this), Api);

    internal unsafe HRESULT IsModifiable(Guid* Api)
        => ((Vtbl*)lpVtbl)->IsModifiable_5((ICodecAPI*)Unsafe.AsPointer(ref this), Api);

    internal unsafe HRESULT GetParameterRange(Guid* Api, global::Windows.Win32.System.Variant.VARIANT* ValueMin, global::Windows.Win32.System.Variant.VARIANT* ValueMax, global::Windows.Win32.System.Variant.VARIANT* SteppingDelta)
        => ((Vtbl*)lpVtbl)->GetParameterRange_6((ICodecAPI*)Unsafe.AsPointer(ref this), Api, ValueMin, ValueMax, SteppingDelta);

    internal unsafe HRESULT GetParameterValues(Guid* Api, global::Windows.Win32.System.Variant.VARIANT** Values, uint* ValuesCount)
        => ((Vtbl*)lpVtbl)->GetParameterValues_7((ICodecAPI*)Unsafe.AsPointer(ref this), Api, Values, ValuesCount);

    internal unsafe HRESULT GetDefaultValue(Guid* Api, global::Windows.Win32.System.Variant.VARIANT* Value)
        => ((Vtbl*)lpVtbl)->GetDefaultValue_8((ICodecAPI*)Unsafe.AsPointer(ref this), Api, Value);

    internal unsafe HRESULT GetValue(Guid* Api, global::Windows.Win32.System.Variant.VARIANT* Value)
        => ((Vtbl*)lpVtbl)->GetValue_9((ICodecAPI*)Unsafe.AsPointer(ref this), Api, Value);

    internal unsafe HRESULT SetValue(Guid* Api, global::Windows.Win32.System.Variant.VARIANT* Value)
        => ((Vtbl*)lpVtbl)->SetValue_10((ICodecAPI*)Unsafe.AsPointer(ref this), Api, Value);

    internal unsafe HRESULT RegisterForEvent(Guid* Api, nint userData)
        => ((Vtbl*)lpVtbl)->RegisterForEvent_11((ICodecAPI*)Unsafe.AsPointer(ref this), Api, userData);

    internal unsafe HRESULT UnregisterForEvent(Guid* Api)
        => ((Vtbl*)lpVtbl)->UnregisterForEvent_12((ICodecAPI*)Unsafe.AsPointer(ref this), Api);

    internal unsafe HRESULT SetAllDefaults()
        => ((Vtbl*)lpVtbl)->SetAllDefaults_13((ICodecAPI*)Unsafe.AsPointer(ref this));

    internal unsafe HRESULT SetValueWithNotify(Guid* Api, global::Windows.Win32.System.Variant.VARIANT* Value, Guid** ChangedParam, uint* ChangedParamCount)
        => ((Vtbl*)lpVtbl)->SetValueWithNotify_14((ICodecAPI*)Unsafe.AsPointer(ref this), Api, Value, ChangedParam, ChangedParamCount);

    internal unsafe HRESULT SetAllDefaultsWithNotify(Guid** ChangedParam, uint* ChangedParamCount)
        => ((Vtbl*)lpVtbl)->SetAllDefaultsWithNotify_15((ICodecAPI*)Unsafe.AsPointer(ref this), ChangedParam, ChangedParamCount);

    internal unsafe HRESULT GetAllSettings(global::Windows.Win32.System.Com.IStream* __MIDL__ICodecAPI0000)
        => ((Vtbl*)lpVtbl)->GetAllSettings_16((ICodecAPI*)Unsafe.AsPointer(ref this), __MIDL__ICodecAPI0000);

    internal unsafe HRESULT SetAllSettings(global::Windows.Win32.System.Com.IStream* __MIDL__ICodecAPI0001)
        => ((Vtbl*)lpVtbl)->SetAllSettings_17((ICodecAPI*)Unsafe.AsPointer(ref this), __MIDL__ICodecAPI0001);

    internal unsafe HRESULT SetAllSettingsWithNotify(global::Windows.Win32.System.Com.IStream* __MIDL__ICodecAPI0002, Guid** ChangedParam, uint* ChangedParamCount)
        => ((Vtbl*)lpVtbl)->SetAllSettingsWithNotify_18((ICodecAPI*)Unsafe.AsPointer(ref this), __MIDL__ICodecAPI0002, ChangedParam, ChangedParamCount);

    public static unsafe void PopulateVTable(Vtbl* vtable)
    {
        vtable->IsSupported_4 = &IsSupported;
        vtable->IsModifiable_5 = &IsModifiable;
        vtable->GetParameterRange_6 = &GetParameterRange;
        vtable->GetParameterValues_7 = &GetParameterValues;
        vtable->GetDefaultValue_8 = &GetDefaultValue;
        vtable->GetValue_9 = &GetValue;
        vtable->SetValue_10 = &SetValue;
        vtable->RegisterForEvent_11 = &RegisterForEvent;
        vtable->UnregisterForEvent_12 = &UnregisterForEvent;
        vtable->SetAllDefaults_13 = &SetAllDefaults;
        vtable->SetValueWithNotify_14 = &SetValueWithNotify;
        vtable->SetAllDefaultsWithNotify_15 = &SetAllDefaultsWithNotify;
        vtable->GetAllSettings_16 = &GetAllSettings;
        vtable->SetAllSettings_17 = &SetAllSettings;
        vtable->SetAllSettingsWithNotify_18 = &SetAllSettingsWithNotify;
    }

    internal struct Vtbl
    {
        internal delegate* unmanaged[Stdcall]<ICodecAPI*, Guid*, void**, HRESULT> QueryInterface_1;
        internal delegate* unmanaged[Stdcall]<ICodecAPI*, uint> AddRef_2;
        internal delegate* unmanaged[Stdcall]<ICodecAPI*, uint> Release_3;
        internal delegate* unmanaged[Stdcall]<ICodecAPI*, Guid*, HRESULT> IsSupported_4;
        internal delegate* unmanaged[Stdcall]<ICodecAPI*, Guid*, HRESULT> IsModifiable_5;
        internal delegate* unmanaged[Stdcall]<ICodecAPI*, Guid*, global::Windows.Win32.System.Variant.VARIANT*, global::Windows.Win32.System.Variant.VARIANT*, global::Windows.Win32.System.Variant.VARIANT*, HRESULT> GetParameterRange_6;
        internal delegate* unmanaged[Stdcall]<ICodecAPI*, Guid*, global::Windows.Win32.System.Variant.VARIANT**, uint*, HRESULT> GetParameterValues_7;
        internal delegate* unmanaged[Stdcall]<ICodecAPI*, Guid*, global::Windows.Win32.System.Variant.VARIANT*, HRESULT> GetDefaultValue_8;
        internal delegate* unmanaged[Stdcall]<ICodecAPI*, Guid*, global::Windows.Win32.System.Variant.VARIANT*, HRESULT> GetValue_9;
        internal delegate* unmanaged[Stdcall]<ICodecAPI*, Guid*, global::Windows.Win32.System.Variant.VARIANT*, HRESULT> SetValue_10;
        internal delegate* unmanaged[Stdcall]<ICodecAPI*, Guid*, nint, HRESULT> RegisterForEvent_11;
        internal delegate* unmanaged[Stdcall]<ICodecAPI*, Guid*, HRESULT> UnregisterForEvent_12;
        internal delegate* unmanaged[Stdcall]<ICodecAPI*, HRESULT> SetAllDefaults_13;
        internal delegate* unmanaged[Stdcall]<ICodecAPI*, Guid*, global::Windows.Win32.System.Variant.VARIANT*, Guid**, uint*, HRESULT> SetValueWithNotify_14;
        internal delegate* unmanaged[Stdcall]<ICodecAPI*, Guid**, uint*, HRESULT> SetAllDefaultsWithNotify_15;
        internal delegate* unmanaged[Stdcall]<ICodecAPI*, global::Windows.Win32.System.Com.IStream*, HRESULT> GetAllSettings_16;
        internal delegate* unmanaged[Stdcall]<ICodecAPI*, global::Windows.Win32.System.Com.IStream*, HRESULT> SetAllSettings_17;
        internal delegate* unmanaged[Stdcall]<ICodecAPI*, global::Windows.Win32.System.Com.IStream*, Guid**, uint*, HRESULT> SetAllSettingsWithNotify_18;
    }

    [OverloadResolutionPriority(1)]
    internal HRESULT IsSupported(in Guid Api)
    {
        fixed (Guid* ApiLocal = &Api)
        {
            return IsSupported(ApiLocal);
        }
    }

    [OverloadResolutionPriority(1)]
    internal HRESULT IsModifiable(in Guid Api)
    {
        fixed (Guid* ApiLocal = &Api)
        {
            return IsModifiable(ApiLocal);
        }
    }

    [OverloadResolutionPriority(1)]
    internal HRESULT GetParameterRange(in Guid Api, out global::Windows.Win32.System.Variant.VARIANT ValueMin, out global::Windows.Win32.System.Variant.VARIANT ValueMax, out global::Windows.Win32.System.Variant.VARIANT SteppingDelta)
    {
        global::Windows.Win32.System.Variant.VARIANT ValueMinLocal;
        global::Windows.Win32.System.Variant.VARIANT ValueMaxLocal;
        global::Windows.Win32.System.Variant.VARIANT SteppingDeltaLocal;
        global::Windows.Win32.System.Variant.VARIANT* SteppingDeltaLocalLocal = &SteppingDeltaLocal;
        {
            global::Windows.Win32.System.Variant.VARIANT* ValueMaxLocalLocal = &ValueMaxLocal;
            {
                global::Windows.Win32.System.Variant.VARIANT* ValueMinLocalLocal = &ValueMinLocal;
                {
                    fixed (Guid* ApiLocal = &Api)
                    {
                        HRESULT __result = GetParameterRange(ApiLocal, ValueMinLocalLocal, ValueMaxLocalLocal, SteppingDeltaLocalLocal);
                        SteppingDelta = SteppingDeltaLocal;
                        ValueMax = ValueMaxLocal;
                        ValueMin = ValueMinLocal;
                        return __result;
                    }
                }
            }
        }
    }

    [OverloadResolutionPriority(1)]
    internal HRESULT GetParameterValues(in Guid Api, out global::Windows.Win32.System.Variant.VARIANT* Values, out uint ValuesCount)
    {
        global::Windows.Win32.System.Variant.VARIANT* ValuesLocal;
        uint ValuesCountLocal;
        uint* ValuesCountLocalLocal = &ValuesCountLocal;
        {
            global::Windows.Win32.System.Variant.VARIANT** ValuesLocalLocal = &ValuesLocal;
            {
                fixed (Guid* ApiLocal = &Api)
                {
                    HRESULT __result = GetParameterValues(ApiLocal, ValuesLocalLocal, ValuesCountLocalLocal);
                    ValuesCount = ValuesCountLocal;
                    Values = ValuesLocal;
                    return __result;
                }
            }
        }
    }

    [OverloadResolutionPriority(1)]
    internal HRESULT GetDefaultValue(in Guid Api, out global::Windows.Win32.System.Variant.VARIANT Value)
    {
        global::Windows.Win32.System.Variant.VARIANT ValueLocal;
        global::Windows.Win32.System.Variant.VARIANT* ValueLocalLocal = &ValueLocal;
        {
            fixed (Guid* ApiLocal = &Api)
            {
                HRESULT __result = GetDefaultValue(ApiLocal, ValueLocalLocal);
                Value = ValueLocal;
                return __result;
            }
        }
    }

    [OverloadResolutionPriority(1)]
    internal HRESULT GetValue(in Guid Api, out global::Windows.Win32.System.Variant.VARIANT Value)
    {
        global::Windows.Win32.System.Variant.VARIANT ValueLocal;
        global::Windows.Win32.System.Variant.VARIANT* ValueLocalLocal = &ValueLocal;
        {
            fixed (Guid* ApiLocal = &Api)
            {
                HRESULT __result = GetValue(ApiLocal, ValueLocalLocal);
                Value = ValueLocal;
                return __result;
            }
        }
    }

    [OverloadResolutionPriority(1)]
    internal HRESULT SetValue(in Guid Api, in global::Windows.Win32.System.Variant.VARIANT Value)
    {
        fixed (global::Windows.Win32.System.Variant.VARIANT* ValueLocal = &Value)
        {
            fixed (Guid* ApiLocal = &Api)
            {
                return SetValue(ApiLocal, ValueLocal);
            }
        }
    }

    [OverloadResolutionPriority(1)]
    internal HRESULT RegisterForEvent(in Guid Api, nint userData)
    {
        fixed (Guid* ApiLocal = &Api)
        {
            return RegisterForEvent(ApiLocal, userData);
        }
    }

    [OverloadResolutionPriority(1)]
    internal HRESULT UnregisterForEvent(in Guid Api)
    {
        fixed (Guid* ApiLocal = &Api)
        {
            return UnregisterForEvent(ApiLocal);
        }
    }

    [OverloadResolutionPriority(1)]
    internal HRESULT SetValueWithNotify(in Guid Api, in global::Windows.Win32.System.Variant.VARIANT Value, out Guid* ChangedParam, out uint ChangedParamCount)
    {
        Guid* ChangedParamLocal;
        uint ChangedParamCountLocal;
        uint* ChangedParamCountLocalLocal = &ChangedParamCountLocal;
        {
            Guid** ChangedParamLocalLocal = &ChangedParamLocal;
            {
                fixed (global::Windows.Win32.System.Variant.VARIANT* ValueLocal = &Value)
                {
                    fixed (Guid* ApiLocal = &Api)
                    {
                        HRESULT __result = SetValueWithNotify(ApiLocal, ValueLocal, ChangedParamLocalLocal, ChangedParamCountLocalLocal);
                        ChangedParamCount = ChangedParamCountLocal;
                        ChangedParam = ChangedParamLocal;
                        return __result;
                    }
                }
            }
        }
    }

    [OverloadResolutionPriority(1)]
    internal HRESULT SetAllDefaultsWithNotify(out Guid* ChangedParam, out uint ChangedParamCount)
    {
        Guid* ChangedParamLocal;
        uint ChangedParamCountLocal;
        uint* ChangedParamCountLocalLocal = &ChangedParamCountLocal;
        {
            Guid** ChangedParamLocalLocal = &ChangedParamLocal;
            {
                HRESULT __result = SetAllDefaultsWithNotify(ChangedParamLocalLocal, ChangedParamCountLocalLocal);
                ChangedParamCount = ChangedParamCountLocal;
                ChangedParam = ChangedParamLocal;
                return __result;
            }
        }
    }

    [OverloadResolutionPriority(1)]
    internal HRESULT SetAllSettingsWithNotify(global::Windows.Win32.System.Com.IStream* __MIDL__ICodecAPI0002, out Guid* ChangedParam, out uint ChangedParamCount)
    {
        Guid* ChangedParamLocal;
        uint ChangedParamCountLocal;
        uint* ChangedParamCountLocalLocal = &ChangedParamCountLocal;
        {
            Guid** ChangedParamLocalLocal = &ChangedParamLocal;
            {
                HRESULT __result = SetAllSettingsWithNotify(__MIDL__ICodecAPI0002, ChangedParamLocalLocal, ChangedParamCountLocalLocal);
                ChangedParamCount = ChangedParamCountLocal;
                ChangedParam = ChangedParamLocal;
                return __result;
            }
        }
    }
}
