/*
 * Lets managed code use a Direct3D 11 device's COM interface in both directions: as a caller of a
 * native device, and as the implementer behind a native interface pointer. ID3D11Device holds
 * nothing but a vtable pointer, so a native device pointer can be viewed as this struct. Its
 * instance helpers pin spans, in-arguments and out-values and pass the resulting raw pointers and
 * element counts to pointer-taking overloads. The private static UnmanagedCallersOnly methods are
 * stdcall entry points whose signatures match the Vtbl slots; each recovers the managed Interface
 * object behind pThis through ComHelpers.UnwrapCCW and forwards the call to it. Interface and Vtbl
 * list the device methods in the same slot order, which native callers depend on.
 */
namespace Windows.Win32.Graphics.Direct3D11;

#pragma warning disable CS8981

[global::System.Runtime.Versioning.SupportedOSPlatform("windows6.1")]
[global::System.Runtime.InteropServices.Guid("DB6F6DDB-AC77-4E88-8253-819DF9BBF140")]
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
internal partial struct ID3D11Device : IVTable<ID3D11Device, ID3D11Device.Vtbl>, IVTable, IComIID
{
    /// <summary>
    /// The only instance field, so the struct's address is the interface pointer itself. Native
    /// code reads the first pointer-sized value of the object as the address of a function-pointer
    /// table laid out like Vtbl. Placing any field before this one would make native callers read
    /// the wrong value as the table address.
    /// </summary>
    private unsafe void** lpVtbl;

    /// <summary>
    /// Asks the object for the interface identified by T's type GUID, so T is expected to be an
    /// interface struct that carries a Guid attribute, as this struct does. The returned pointer is
    /// cast to T* whether or not the call succeeded, so callers must check the HRESULT before using
    /// ppvObject.
    /// </summary>
    internal unsafe Windows.Win32.Foundation.HRESULT QueryInterface<T>(out T* ppvObject)
        where T : unmanaged
    {
        // Type.GUID reads T's Guid attribute; for ID3D11Device itself this yields the same value
        // as IID_Guid.
        global::System.Guid iid = typeof(T).GUID;
        void* ppv;
        // Both arguments point at locals on the stack, which the runtime never moves, so they need
        // no pinning before being passed to the raw QueryInterface overload.
        Windows.Win32.Foundation.HRESULT __result = QueryInterface(&iid, &ppv);
        // The cast only reinterprets the address and changes no reference count. Under COM rules a
        // successful QueryInterface has already added a reference, which the caller now owns and
        // must release.
        ppvObject = (T*)ppv;
        return __result;
    }

    /// <summary>
    /// Native entry point for the CreateBuffer_4 slot: a native caller holding a pointer to a
    /// managed implementation arrives here with that pointer as pThis. Because of
    /// UnmanagedCallersOnly, managed code cannot call this method directly. The stdcall convention
    /// and the parameter list must match the slot's function-pointer type exactly, or every native
    /// call through the slot will pass corrupt arguments. pInitialData and ppBuffer are passed on
    /// unchanged, including when they are null.
    /// </summary>
    [global::System.Runtime.InteropServices.UnmanagedCallersOnly(CallConvs = new global::System.Type[] { typeof(global::System.Runtime.CompilerServices.CallConvStdcall) })]
    private static unsafe Windows.Win32.Foundation.HRESULT CreateBuffer(Windows.Win32.Graphics.Direct3D11.ID3D11Device* pThis, Windows.Win32.Graphics.Direct3D11.D3D11_BUFFER_DESC* pDesc, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Graphics.Direct3D11.D3D11_SUBRESOURCE_DATA* pInitialData, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Graphics.Direct3D11.ID3D11Buffer** ppBuffer)
    {
        // The whole body is guarded because an exception cannot propagate out of an
        // UnmanagedCallersOnly method into native code; the runtime would terminate the process.
        // The catch converts the exception into an HRESULT instead.
        try
        {
            Windows.Win32.Foundation.HRESULT __hr;
            Windows.Win32.Graphics.Direct3D11.ID3D11Device.Interface __ccw;
            // Recovers the managed Interface object that pThis stands for, reporting success or
            // failure as an HRESULT; __ccw is read only after that result has been checked.
            __hr = ComHelpers.UnwrapCCW<ID3D11Device, Interface>(pThis, out __ccw);
            // A failed lookup is returned as it is and the implementation is never called, so the
            // native caller sees the unwrap error itself rather than a result from the device
            // logic.
            if (__hr.Failed)
            {
                return __hr;
            }

            // The implementation's HRESULT goes back to native code untouched, and whatever it
            // wrote through ppBuffer is what the native caller receives.
            return __ccw.CreateBuffer(pDesc, pInitialData, ppBuffer);
        }
        catch (global::System.Exception __ex)
        {
            // Exception.HResult carries the code reported to native code. An exception type that
            // sets no specific code reports its default one, so the caller still receives a
            // failure code.
            return (Windows.Win32.Foundation.HRESULT)__ex.HResult;
        }
    }

    /// <summary>
    /// Stdcall entry for the CreateTexture1D_5 slot, following the same unwrap, check and forward
    /// path as the CreateBuffer entry. The descriptor, the optional initial data and the optional
    /// output are forwarded in native order. This method neither reads nor validates them, so any
    /// checking of pDesc belongs to the implementation.
    /// </summary>
    [global::System.Runtime.InteropServices.UnmanagedCallersOnly(CallConvs = new global::System.Type[] { typeof(global::System.Runtime.CompilerServices.CallConvStdcall) })]
    private static unsafe Windows.Win32.Foundation.HRESULT CreateTexture1D(Windows.Win32.Graphics.Direct3D11.ID3D11Device* pThis, Windows.Win32.Graphics.Direct3D11.D3D11_TEXTURE1D_DESC* pDesc, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Graphics.Direct3D11.D3D11_SUBRESOURCE_DATA* pInitialData, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Graphics.Direct3D11.ID3D11Texture1D** ppTexture1D)
    {
        try
        {
            Windows.Win32.Foundation.HRESULT __hr;
            Windows.Win32.Graphics.Direct3D11.ID3D11Device.Interface __ccw;
            __hr = ComHelpers.UnwrapCCW<ID3D11Device, Interface>(pThis, out __ccw);
            if (__hr.Failed)
            {
                return __hr;
            }

            // pDesc is not copied; the implementation reads the native caller's descriptor in
            // place.
            return __ccw.CreateTexture1D(pDesc, pInitialData, ppTexture1D);
        }
        catch (global::System.Exception __ex)
        {
            return (Windows.Win32.Foundation.HRESULT)__ex.HResult;
        }
    }

    /// <summary>
    /// Entry for the CreateTexture2D_6 slot. Apart from the descriptor and output types it matches
    /// the 1D and 3D entries, so a change to the shared error handling has to be repeated in each
    /// of them.
    /// </summary>
    [global::System.Runtime.InteropServices.UnmanagedCallersOnly(CallConvs = new global::System.Type[] { typeof(global::System.Runtime.CompilerServices.CallConvStdcall) })]
    private static unsafe Windows.Win32.Foundation.HRESULT CreateTexture2D(Windows.Win32.Graphics.Direct3D11.ID3D11Device* pThis, Windows.Win32.Graphics.Direct3D11.D3D11_TEXTURE2D_DESC* pDesc, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Graphics.Direct3D11.D3D11_SUBRESOURCE_DATA* pInitialData, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Graphics.Direct3D11.ID3D11Texture2D** ppTexture2D)
    {
        try
        {
            Windows.Win32.Foundation.HRESULT __hr;
            Windows.Win32.Graphics.Direct3D11.ID3D11Device.Interface __ccw;
            __hr = ComHelpers.UnwrapCCW<ID3D11Device, Interface>(pThis, out __ccw);
            if (__hr.Failed)
            {
                return __hr;
            }

            // The output pointer may be null when the native caller wants no texture back; it is
            // handed over as it is.
            return __ccw.CreateTexture2D(pDesc, pInitialData, ppTexture2D);
        }
        catch (global::System.Exception __ex)
        {
            return (Windows.Win32.Foundation.HRESULT)__ex.HResult;
        }
    }

    /// <summary>
    /// Entry for the CreateTexture3D_7 slot, with the same argument order as the 1D and 2D entries:
    /// descriptor, optional initial data, optional output.
    /// </summary>
    [global::System.Runtime.InteropServices.UnmanagedCallersOnly(CallConvs = new global::System.Type[] { typeof(global::System.Runtime.CompilerServices.CallConvStdcall) })]
    private static unsafe Windows.Win32.Foundation.HRESULT CreateTexture3D(Windows.Win32.Graphics.Direct3D11.ID3D11Device* pThis, Windows.Win32.Graphics.Direct3D11.D3D11_TEXTURE3D_DESC* pDesc, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Graphics.Direct3D11.D3D11_SUBRESOURCE_DATA* pInitialData, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Graphics.Direct3D11.ID3D11Texture3D** ppTexture3D)
    {
        try
        {
            Windows.Win32.Foundation.HRESULT __hr;
            Windows.Win32.Graphics.Direct3D11.ID3D11Device.Interface __ccw;
            __hr = ComHelpers.UnwrapCCW<ID3D11Device, Interface>(pThis, out __ccw);
            if (__hr.Failed)
            {
                return __hr;
            }

            // The HRESULT from the implementation is the only status the native caller gets; this
            // method adds no result of its own on the success path.
            return __ccw.CreateTexture3D(pDesc, pInitialData, ppTexture3D);
        }
        catch (global::System.Exception __ex)
        {
            return (Windows.Win32.Foundation.HRESULT)__ex.HResult;
        }
    }

    /// <summary>
    /// Entry for the CreateShaderResourceView_8 slot. pResource is the one required pointer; pDesc
    /// and ppSRView are optional. A null pDesc is forwarded unchanged, so the implementation
    /// decides what a missing view description means.
    /// </summary>
    [global::System.Runtime.InteropServices.UnmanagedCallersOnly(CallConvs = new global::System.Type[] { typeof(global::System.Runtime.CompilerServices.CallConvStdcall) })]
    private static unsafe Windows.Win32.Foundation.HRESULT CreateShaderResourceView(Windows.Win32.Graphics.Direct3D11.ID3D11Device* pThis, Windows.Win32.Graphics.Direct3D11.ID3D11Resource* pResource, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Graphics.Direct3D11.D3D11_SHADER_RESOURCE_VIEW_DESC* pDesc, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Graphics.Direct3D11.ID3D11ShaderResourceView** ppSRView)
    {
        try
        {
            Windows.Win32.Foundation.HRESULT __hr;
            Windows.Win32.Graphics.Direct3D11.ID3D11Device.Interface __ccw;
            __hr = ComHelpers.UnwrapCCW<ID3D11Device, Interface>(pThis, out __ccw);
            if (__hr.Failed)
            {
                return __hr;
            }

            // Argument order here, with the resource first, must match the Interface declaration;
            // swapping pResource and pDesc would still compile only if the types matched, so the
            // order is kept exactly.
            return __ccw.CreateShaderResourceView(pResource, pDesc, ppSRView);
        }
        catch (global::System.Exception __ex)
        {
            return (Windows.Win32.Foundation.HRESULT)__ex.HResult;
        }
    }

    /// <summary>
    /// Entry for the CreateUnorderedAccessView_9 slot. It has the same resource, optional
    /// description and optional output shape as the shader-resource-view entry, differing only in
    /// the description and view types.
    /// </summary>
    [global::System.Runtime.InteropServices.UnmanagedCallersOnly(CallConvs = new global::System.Type[] { typeof(global::System.Runtime.CompilerServices.CallConvStdcall) })]
    private static unsafe Windows.Win32.Foundation.HRESULT CreateUnorderedAccessView(Windows.Win32.Graphics.Direct3D11.ID3D11Device* pThis, Windows.Win32.Graphics.Direct3D11.ID3D11Resource* pResource, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Graphics.Direct3D11.D3D11_UNORDERED_ACCESS_VIEW_DESC* pDesc, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Graphics.Direct3D11.ID3D11UnorderedAccessView** ppUAView)
    {
        try
        {
            Windows.Win32.Foundation.HRESULT __hr;
            Windows.Win32.Graphics.Direct3D11.ID3D11Device.Interface __ccw;
            __hr = ComHelpers.UnwrapCCW<ID3D11Device, Interface>(pThis, out __ccw);
            if (__hr.Failed)
            {
                return __hr;
            }

            // The implementation receives the native resource pointer without any reference being
            // added here; the object's lifetime during the call rests with the native caller.
            return __ccw.CreateUnorderedAccessView(pResource, pDesc, ppUAView);
        }
        catch (global::System.Exception __ex)
        {
            return (Windows.Win32.Foundation.HRESULT)__ex.HResult;
        }
    }

    /// <summary>
    /// Entry for the CreateRenderTargetView_10 slot, one of four view-creating entries that share
    /// the resource, description, output parameter pattern.
    /// </summary>
    [global::System.Runtime.InteropServices.UnmanagedCallersOnly(CallConvs = new global::System.Type[] { typeof(global::System.Runtime.CompilerServices.CallConvStdcall) })]
    private static unsafe Windows.Win32.Foundation.HRESULT CreateRenderTargetView(Windows.Win32.Graphics.Direct3D11.ID3D11Device* pThis, Windows.Win32.Graphics.Direct3D11.ID3D11Resource* pResource, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Graphics.Direct3D11.D3D11_RENDER_TARGET_VIEW_DESC* pDesc, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Graphics.Direct3D11.ID3D11RenderTargetView** ppRTView)
    {
        try
        {
            Windows.Win32.Foundation.HRESULT __hr;
            Windows.Win32.Graphics.Direct3D11.ID3D11Device.Interface __ccw;
            __hr = ComHelpers.UnwrapCCW<ID3D11Device, Interface>(pThis, out __ccw);
            if (__hr.Failed)
            {
                return __hr;
            }

            // A failure from the implementation comes back as its HRESULT; this method does not
            // clear ppRTView on failure.
            return __ccw.CreateRenderTargetView(pResource, pDesc, ppRTView);
        }
        catch (global::System.Exception __ex)
        {
            return (Windows.Win32.Foundation.HRESULT)__ex.HResult;
        }
    }

    /// <summary>
    /// Entry for the CreateDepthStencilView_11 slot, the last of the view-creating slots; the next
    /// slot, CreateInputLayout_12, follows it in both Vtbl and Interface.
    /// </summary>
    [global::System.Runtime.InteropServices.UnmanagedCallersOnly(CallConvs = new global::System.Type[] { typeof(global::System.Runtime.CompilerServices.CallConvStdcall) })]
    private static unsafe Windows.Win32.Foundation.HRESULT CreateDepthStencilView(Windows.Win32.Graphics.Direct3D11.ID3D11Device* pThis, Windows.Win32.Graphics.Direct3D11.ID3D11Resource* pResource, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Graphics.Direct3D11.D3D11_DEPTH_STENCIL_VIEW_DESC* pDesc, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Graphics.Direct3D11.ID3D11DepthStencilView** ppDepthStencilView)
    {
        try
        {
            Windows.Win32.Foundation.HRESULT __hr;
            Windows.Win32.Graphics.Direct3D11.ID3D11Device.Interface __ccw;
            __hr = ComHelpers.UnwrapCCW<ID3D11Device, Interface>(pThis, out __ccw);
            if (__hr.Failed)
            {
                return __hr;
            }

            // As in the other view entries, pDesc may be null and is passed on as is.
            return __ccw.CreateDepthStencilView(pResource, pDesc, ppDepthStencilView);
        }
        catch (global::System.Exception __ex)
        {
            return (Windows.Win32.Foundation.HRESULT)__ex.HResult;
        }
    }

    /// <summary>
    /// Pins the element descriptions and passes their address with their count, so NumElements
    /// always equals pInputElementDescs.Length; for example, a span of 3 elements yields
    /// NumElements = 3. The bytecode is not pinned here because it already arrives as a raw pointer
    /// with BytecodeLength, so the caller must keep that memory fixed during the call.
    /// </summary>
    internal unsafe Windows.Win32.Foundation.HRESULT CreateInputLayout(global::System.ReadOnlySpan<Windows.Win32.Graphics.Direct3D11.D3D11_INPUT_ELEMENT_DESC> pInputElementDescs, void* pShaderBytecodeWithInputSignature, nuint BytecodeLength, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Graphics.Direct3D11.ID3D11InputLayout** ppInputLayout)
    {
        // GetPinnableReference returns a null reference for an empty span, so fixed yields a null
        // pointer rather than throwing, and that null goes out with a count of 0.
        fixed (Windows.Win32.Graphics.Direct3D11.D3D11_INPUT_ELEMENT_DESC* _pInputElementDescs_local = &pInputElementDescs.GetPinnableReference())
        {
            // A span's Length is never negative, so the cast to uint keeps its value.
            return CreateInputLayout(_pInputElementDescs_local, (uint)pInputElementDescs.Length, pShaderBytecodeWithInputSignature, BytecodeLength, ppInputLayout);
        }
    }

    /// <summary>
    /// Same as the overload above but passes null for the output pointer, so the call yields only
    /// an HRESULT and no input layout object.
    /// </summary>
    internal unsafe Windows.Win32.Foundation.HRESULT CreateInputLayout(global::System.ReadOnlySpan<Windows.Win32.Graphics.Direct3D11.D3D11_INPUT_ELEMENT_DESC> pInputElementDescs, void* pShaderBytecodeWithInputSignature, nuint BytecodeLength)
    {
        fixed (Windows.Win32.Graphics.Direct3D11.D3D11_INPUT_ELEMENT_DESC* _pInputElementDescs_local = &pInputElementDescs.GetPinnableReference())
        {
            return CreateInputLayout(_pInputElementDescs_local, (uint)pInputElementDescs.Length, pShaderBytecodeWithInputSignature, BytecodeLength, null);
        }
    }

    /// <summary>
    /// Entry for the CreateInputLayout_12 slot, which takes two pointer-plus-length pairs: the
    /// element array with its element count NumElements, and the bytecode with its byte count
    /// BytecodeLength.
    /// </summary>
    [global::System.Runtime.InteropServices.UnmanagedCallersOnly(CallConvs = new global::System.Type[] { typeof(global::System.Runtime.CompilerServices.CallConvStdcall) })]
    private static unsafe Windows.Win32.Foundation.HRESULT CreateInputLayout(Windows.Win32.Graphics.Direct3D11.ID3D11Device* pThis, Windows.Win32.Graphics.Direct3D11.D3D11_INPUT_ELEMENT_DESC* pInputElementDescs, uint NumElements, void* pShaderBytecodeWithInputSignature, nuint BytecodeLength, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Graphics.Direct3D11.ID3D11InputLayout** ppInputLayout)
    {
        try
        {
            Windows.Win32.Foundation.HRESULT __hr;
            Windows.Win32.Graphics.Direct3D11.ID3D11Device.Interface __ccw;
            __hr = ComHelpers.UnwrapCCW<ID3D11Device, Interface>(pThis, out __ccw);
            if (__hr.Failed)
            {
                return __hr;
            }

            // NumElements arrives from native code unchecked, so the implementation must treat it
            // as the number of readable entries at pInputElementDescs.
            return __ccw.CreateInputLayout(pInputElementDescs, NumElements, pShaderBytecodeWithInputSignature, BytecodeLength, ppInputLayout);
        }
        catch (global::System.Exception __ex)
        {
            return (Windows.Win32.Foundation.HRESULT)__ex.HResult;
        }
    }

    /// <summary>
    /// Convenience form that passes null for the shader output, giving only the HRESULT;
    /// pClassLinkage is still forwarded and may itself be null.
    /// </summary>
    internal unsafe Windows.Win32.Foundation.HRESULT CreateVertexShader(void* pShaderBytecode, nuint BytecodeLength, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Graphics.Direct3D11.ID3D11ClassLinkage* pClassLinkage) => CreateVertexShader(pShaderBytecode, BytecodeLength, pClassLinkage, null);

    /// <summary>
    /// Entry for the CreateVertexShader_13 slot. Slots 13 through 19 take bytecode, its length, an
    /// optional class linkage and an optional output; geometry shaders with stream output (slot 15)
    /// add more parameters.
    /// </summary>
    [global::System.Runtime.InteropServices.UnmanagedCallersOnly(CallConvs = new global::System.Type[] { typeof(global::System.Runtime.CompilerServices.CallConvStdcall) })]
    private static unsafe Windows.Win32.Foundation.HRESULT CreateVertexShader(Windows.Win32.Graphics.Direct3D11.ID3D11Device* pThis, void* pShaderBytecode, nuint BytecodeLength, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Graphics.Direct3D11.ID3D11ClassLinkage* pClassLinkage, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Graphics.Direct3D11.ID3D11VertexShader** ppVertexShader)
    {
        try
        {
            Windows.Win32.Foundation.HRESULT __hr;
            Windows.Win32.Graphics.Direct3D11.ID3D11Device.Interface __ccw;
            __hr = ComHelpers.UnwrapCCW<ID3D11Device, Interface>(pThis, out __ccw);
            if (__hr.Failed)
            {
                return __hr;
            }

            // BytecodeLength is an nuint, pointer-sized on both 32- and 64-bit processes, matching
            // the native size_t the slot expects.
            return __ccw.CreateVertexShader(pShaderBytecode, BytecodeLength, pClassLinkage, ppVertexShader);
        }
        catch (global::System.Exception __ex)
        {
            return (Windows.Win32.Foundation.HRESULT)__ex.HResult;
        }
    }

    /// <summary>
    /// Convenience form for geometry shaders without stream output that passes null for the output
    /// pointer.
    /// </summary>
    internal unsafe Windows.Win32.Foundation.HRESULT CreateGeometryShader(void* pShaderBytecode, nuint BytecodeLength, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Graphics.Direct3D11.ID3D11ClassLinkage* pClassLinkage) => CreateGeometryShader(pShaderBytecode, BytecodeLength, pClassLinkage, null);

    /// <summary>
    /// Entry for the CreateGeometryShader_14 slot; the stream-output variant is a separate slot,
    /// not an overload of this one.
    /// </summary>
    [global::System.Runtime.InteropServices.UnmanagedCallersOnly(CallConvs = new global::System.Type[] { typeof(global::System.Runtime.CompilerServices.CallConvStdcall) })]
    private static unsafe Windows.Win32.Foundation.HRESULT CreateGeometryShader(Windows.Win32.Graphics.Direct3D11.ID3D11Device* pThis, void* pShaderBytecode, nuint BytecodeLength, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Graphics.Direct3D11.ID3D11ClassLinkage* pClassLinkage, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Graphics.Direct3D11.ID3D11GeometryShader** ppGeometryShader)
    {
        try
        {
            Windows.Win32.Foundation.HRESULT __hr;
            Windows.Win32.Graphics.Direct3D11.ID3D11Device.Interface __ccw;
            __hr = ComHelpers.UnwrapCCW<ID3D11Device, Interface>(pThis, out __ccw);
            if (__hr.Failed)
            {
                return __hr;
            }

            // The class linkage pointer is forwarded as given; no reference is taken on it here.
            return __ccw.CreateGeometryShader(pShaderBytecode, BytecodeLength, pClassLinkage, ppGeometryShader);
        }
        catch (global::System.Exception __ex)
        {
            return (Windows.Win32.Foundation.HRESULT)__ex.HResult;
        }
    }

    /// <summary>
    /// Pins both optional spans and passes each address with its own length: NumEntries comes from
    /// pSODeclaration and NumStrides from pBufferStrides. For example, two declaration entries and
    /// one stride yield NumEntries = 2 and NumStrides = 1. Either span may be empty, in which case
    /// its pointer is null and its count is 0. RasterizedStream passes straight through.
    /// </summary>
    internal unsafe Windows.Win32.Foundation.HRESULT CreateGeometryShaderWithStreamOutput(void* pShaderBytecode, nuint BytecodeLength, [global::System.Runtime.InteropServices.Optional] global::System.ReadOnlySpan<Windows.Win32.Graphics.Direct3D11.D3D11_SO_DECLARATION_ENTRY> pSODeclaration, [global::System.Runtime.InteropServices.Optional] global::System.ReadOnlySpan<uint> pBufferStrides, uint RasterizedStream, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Graphics.Direct3D11.ID3D11ClassLinkage* pClassLinkage, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Graphics.Direct3D11.ID3D11GeometryShader** ppGeometryShader)
    {
        // The nesting order of the two fixed blocks has no effect on the result; both buffers stay
        // pinned until the inner call returns.
        fixed (uint* _pBufferStrides_local = &pBufferStrides.GetPinnableReference())
        {
            fixed (Windows.Win32.Graphics.Direct3D11.D3D11_SO_DECLARATION_ENTRY* _pSODeclaration_local = &pSODeclaration.GetPinnableReference())
            {
                // The lengths are taken at call time from the spans themselves, so they cannot
                // disagree with the pinned buffers.
                return CreateGeometryShaderWithStreamOutput(pShaderBytecode, BytecodeLength, _pSODeclaration_local, (uint)pSODeclaration.Length, _pBufferStrides_local, (uint)pBufferStrides.Length, RasterizedStream, pClassLinkage, ppGeometryShader);
            }
        }
    }

    /// <summary>
    /// Same as the overload above without an output, so only the HRESULT reports the outcome.
    /// </summary>
    internal unsafe Windows.Win32.Foundation.HRESULT CreateGeometryShaderWithStreamOutput(void* pShaderBytecode, nuint BytecodeLength, [global::System.Runtime.InteropServices.Optional] global::System.ReadOnlySpan<Windows.Win32.Graphics.Direct3D11.D3D11_SO_DECLARATION_ENTRY> pSODeclaration, [global::System.Runtime.InteropServices.Optional] global::System.ReadOnlySpan<uint> pBufferStrides, uint RasterizedStream, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Graphics.Direct3D11.ID3D11ClassLinkage* pClassLinkage)
    {
        fixed (uint* _pBufferStrides_local = &pBufferStrides.GetPinnableReference())
        {
            fixed (Windows.Win32.Graphics.Direct3D11.D3D11_SO_DECLARATION_ENTRY* _pSODeclaration_local = &pSODeclaration.GetPinnableReference())
            {
                return CreateGeometryShaderWithStreamOutput(pShaderBytecode, BytecodeLength, _pSODeclaration_local, (uint)pSODeclaration.Length, _pBufferStrides_local, (uint)pBufferStrides.Length, RasterizedStream, pClassLinkage, null);
            }
        }
    }

    /// <summary>
    /// Entry for the CreateGeometryShaderWithStreamOutput_15 slot, the slot with the most
    /// parameters: pThis plus nine arguments, ending with the class linkage and the output.
    /// </summary>
    [global::System.Runtime.InteropServices.UnmanagedCallersOnly(CallConvs = new global::System.Type[] { typeof(global::System.Runtime.CompilerServices.CallConvStdcall) })]
    private static unsafe Windows.Win32.Foundation.HRESULT CreateGeometryShaderWithStreamOutput(Windows.Win32.Graphics.Direct3D11.ID3D11Device* pThis, void* pShaderBytecode, nuint BytecodeLength, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Graphics.Direct3D11.D3D11_SO_DECLARATION_ENTRY* pSODeclaration, uint NumEntries, [global::System.Runtime.InteropServices.Optional] uint* pBufferStrides, uint NumStrides, uint RasterizedStream, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Graphics.Direct3D11.ID3D11ClassLinkage* pClassLinkage, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Graphics.Direct3D11.ID3D11GeometryShader** ppGeometryShader)
    {
        try
        {
            Windows.Win32.Foundation.HRESULT __hr;
            Windows.Win32.Graphics.Direct3D11.ID3D11Device.Interface __ccw;
            __hr = ComHelpers.UnwrapCCW<ID3D11Device, Interface>(pThis, out __ccw);
            if (__hr.Failed)
            {
                return __hr;
            }

            // The two counts arrive as native values and are forwarded without checking against
            // the pointers they describe.
            return __ccw.CreateGeometryShaderWithStreamOutput(pShaderBytecode, BytecodeLength, pSODeclaration, NumEntries, pBufferStrides, NumStrides, RasterizedStream, pClassLinkage, ppGeometryShader);
        }
        catch (global::System.Exception __ex)
        {
            return (Windows.Win32.Foundation.HRESULT)__ex.HResult;
        }
    }

    /// <summary>
    /// Convenience form for pixel shaders that supplies null for the output pointer.
    /// </summary>
    internal unsafe Windows.Win32.Foundation.HRESULT CreatePixelShader(void* pShaderBytecode, nuint BytecodeLength, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Graphics.Direct3D11.ID3D11ClassLinkage* pClassLinkage) => CreatePixelShader(pShaderBytecode, BytecodeLength, pClassLinkage, null);

    /// <summary>
    /// Entry for the CreatePixelShader_16 slot, with the same bytecode, length, linkage and output
    /// shape as the vertex shader entry.
    /// </summary>
    [global::System.Runtime.InteropServices.UnmanagedCallersOnly(CallConvs = new global::System.Type[] { typeof(global::System.Runtime.CompilerServices.CallConvStdcall) })]
    private static unsafe Windows.Win32.Foundation.HRESULT CreatePixelShader(Windows.Win32.Graphics.Direct3D11.ID3D11Device* pThis, void* pShaderBytecode, nuint BytecodeLength, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Graphics.Direct3D11.ID3D11ClassLinkage* pClassLinkage, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Graphics.Direct3D11.ID3D11PixelShader** ppPixelShader)
    {
        try
        {
            Windows.Win32.Foundation.HRESULT __hr;
            Windows.Win32.Graphics.Direct3D11.ID3D11Device.Interface __ccw;
            __hr = ComHelpers.UnwrapCCW<ID3D11Device, Interface>(pThis, out __ccw);
            if (__hr.Failed)
            {
                return __hr;
            }

            // Only the output type differs from the other shader entries; the forwarding is
            // argument-for-argument.
            return __ccw.CreatePixelShader(pShaderBytecode, BytecodeLength, pClassLinkage, ppPixelShader);
        }
        catch (global::System.Exception __ex)
        {
            return (Windows.Win32.Foundation.HRESULT)__ex.HResult;
        }
    }

    /// <summary>
    /// Convenience form for hull shaders that supplies null for the output pointer.
    /// </summary>
    internal unsafe Windows.Win32.Foundation.HRESULT CreateHullShader(void* pShaderBytecode, nuint BytecodeLength, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Graphics.Direct3D11.ID3D11ClassLinkage* pClassLinkage) => CreateHullShader(pShaderBytecode, BytecodeLength, pClassLinkage, null);

    /// <summary>
    /// Entry for the CreateHullShader_17 slot. Its order between the pixel and domain shader slots
    /// is fixed by Vtbl and must not change.
    /// </summary>
    [global::System.Runtime.InteropServices.UnmanagedCallersOnly(CallConvs = new global::System.Type[] { typeof(global::System.Runtime.CompilerServices.CallConvStdcall) })]
    private static unsafe Windows.Win32.Foundation.HRESULT CreateHullShader(Windows.Win32.Graphics.Direct3D11.ID3D11Device* pThis, void* pShaderBytecode, nuint BytecodeLength, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Graphics.Direct3D11.ID3D11ClassLinkage* pClassLinkage, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Graphics.Direct3D11.ID3D11HullShader** ppHullShader)
    {
        try
        {
            Windows.Win32.Foundation.HRESULT __hr;
            Windows.Win32.Graphics.Direct3D11.ID3D11Device.Interface __ccw;
            __hr = ComHelpers.UnwrapCCW<ID3D11Device, Interface>(pThis, out __ccw);
            if (__hr.Failed)
            {
                return __hr;
            }

            // The implementation receives the bytecode pointer owned by the native caller; nothing
            // is copied here.
            return __ccw.CreateHullShader(pShaderBytecode, BytecodeLength, pClassLinkage, ppHullShader);
        }
        catch (global::System.Exception __ex)
        {
            return (Windows.Win32.Foundation.HRESULT)__ex.HResult;
        }
    }

    /// <summary>
    /// Convenience form for domain shaders that supplies null for the output pointer.
    /// </summary>
    internal unsafe Windows.Win32.Foundation.HRESULT CreateDomainShader(void* pShaderBytecode, nuint BytecodeLength, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Graphics.Direct3D11.ID3D11ClassLinkage* pClassLinkage) => CreateDomainShader(pShaderBytecode, BytecodeLength, pClassLinkage, null);

    /// <summary>
    /// Entry for the CreateDomainShader_18 slot, following the hull shader slot.
    /// </summary>
    [global::System.Runtime.InteropServices.UnmanagedCallersOnly(CallConvs = new global::System.Type[] { typeof(global::System.Runtime.CompilerServices.CallConvStdcall) })]
    private static unsafe Windows.Win32.Foundation.HRESULT CreateDomainShader(Windows.Win32.Graphics.Direct3D11.ID3D11Device* pThis, void* pShaderBytecode, nuint BytecodeLength, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Graphics.Direct3D11.ID3D11ClassLinkage* pClassLinkage, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Graphics.Direct3D11.ID3D11DomainShader** ppDomainShader)
    {
        try
        {
            Windows.Win32.Foundation.HRESULT __hr;
            Windows.Win32.Graphics.Direct3D11.ID3D11Device.Interface __ccw;
            __hr = ComHelpers.UnwrapCCW<ID3D11Device, Interface>(pThis, out __ccw);
            if (__hr.Failed)
            {
                return __hr;
            }

            // Null pClassLinkage and null ppDomainShader are both forwarded unchanged.
            return __ccw.CreateDomainShader(pShaderBytecode, BytecodeLength, pClassLinkage, ppDomainShader);
        }
        catch (global::System.Exception __ex)
        {
            return (Windows.Win32.Foundation.HRESULT)__ex.HResult;
        }
    }

    /// <summary>
    /// Convenience form for compute shaders that supplies null for the output pointer.
    /// </summary>
    internal unsafe Windows.Win32.Foundation.HRESULT CreateComputeShader(void* pShaderBytecode, nuint BytecodeLength, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Graphics.Direct3D11.ID3D11ClassLinkage* pClassLinkage) => CreateComputeShader(pShaderBytecode, BytecodeLength, pClassLinkage, null);

    /// <summary>
    /// Entry for the CreateComputeShader_19 slot, the last of the shader-creating slots.
    /// </summary>
    [global::System.Runtime.InteropServices.UnmanagedCallersOnly(CallConvs = new global::System.Type[] { typeof(global::System.Runtime.CompilerServices.CallConvStdcall) })]
    private static unsafe Windows.Win32.Foundation.HRESULT CreateComputeShader(Windows.Win32.Graphics.Direct3D11.ID3D11Device* pThis, void* pShaderBytecode, nuint BytecodeLength, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Graphics.Direct3D11.ID3D11ClassLinkage* pClassLinkage, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Graphics.Direct3D11.ID3D11ComputeShader** ppComputeShader)
    {
        try
        {
            Windows.Win32.Foundation.HRESULT __hr;
            Windows.Win32.Graphics.Direct3D11.ID3D11Device.Interface __ccw;
            __hr = ComHelpers.UnwrapCCW<ID3D11Device, Interface>(pThis, out __ccw);
            if (__hr.Failed)
            {
                return __hr;
            }

            // As in the other shader entries, the HRESULT is returned as the implementation
            // produced it.
            return __ccw.CreateComputeShader(pShaderBytecode, BytecodeLength, pClassLinkage, ppComputeShader);
        }
        catch (global::System.Exception __ex)
        {
            return (Windows.Win32.Foundation.HRESULT)__ex.HResult;
        }
    }

    /// <summary>
    /// Entry for the CreateClassLinkage_20 slot, whose only argument after pThis is the output
    /// pointer, which is not marked optional.
    /// </summary>
    [global::System.Runtime.InteropServices.UnmanagedCallersOnly(CallConvs = new global::System.Type[] { typeof(global::System.Runtime.CompilerServices.CallConvStdcall) })]
    private static unsafe Windows.Win32.Foundation.HRESULT CreateClassLinkage(Windows.Win32.Graphics.Direct3D11.ID3D11Device* pThis, Windows.Win32.Graphics.Direct3D11.ID3D11ClassLinkage** ppLinkage)
    {
        try
        {
            Windows.Win32.Foundation.HRESULT __hr;
            Windows.Win32.Graphics.Direct3D11.ID3D11Device.Interface __ccw;
            __hr = ComHelpers.UnwrapCCW<ID3D11Device, Interface>(pThis, out __ccw);
            if (__hr.Failed)
            {
                return __hr;
            }

            // Whatever the implementation stores through ppLinkage is passed back to the native
            // caller as is.
            return __ccw.CreateClassLinkage(ppLinkage);
        }
        catch (global::System.Exception __ex)
        {
            return (Windows.Win32.Foundation.HRESULT)__ex.HResult;
        }
    }

    /// <summary>
    /// Pins the caller's descriptor so its address can be passed. OverloadResolutionPriority(1)
    /// makes the compiler prefer this overload over any other CreateBlendState overload that also
    /// fits the arguments.
    /// </summary>
    [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
    internal unsafe Windows.Win32.Foundation.HRESULT CreateBlendState(in Windows.Win32.Graphics.Direct3D11.D3D11_BLEND_DESC pBlendStateDesc, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Graphics.Direct3D11.ID3D11BlendState** ppBlendState)
    {
        // Pinning an in-argument keeps a movable caller variable, such as a field of a heap
        // object, at a fixed address while the pointer is in use.
        fixed (Windows.Win32.Graphics.Direct3D11.D3D11_BLEND_DESC* _pBlendStateDesc_local = &pBlendStateDesc)
        {
            return CreateBlendState(_pBlendStateDesc_local, ppBlendState);
        }
    }

    /// <summary>
    /// Descriptor-only form that passes null for the output, so the call yields an HRESULT and no
    /// blend state object.
    /// </summary>
    internal unsafe Windows.Win32.Foundation.HRESULT CreateBlendState(in Windows.Win32.Graphics.Direct3D11.D3D11_BLEND_DESC pBlendStateDesc)
    {
        fixed (Windows.Win32.Graphics.Direct3D11.D3D11_BLEND_DESC* _pBlendStateDesc_local = &pBlendStateDesc)
        {
            return CreateBlendState(_pBlendStateDesc_local, null);
        }
    }

    /// <summary>
    /// Entry for the CreateBlendState_21 slot. It is the first of four state-object slots that each
    /// take one descriptor pointer and an optional output.
    /// </summary>
    [global::System.Runtime.InteropServices.UnmanagedCallersOnly(CallConvs = new global::System.Type[] { typeof(global::System.Runtime.CompilerServices.CallConvStdcall) })]
    private static unsafe Windows.Win32.Foundation.HRESULT CreateBlendState(Windows.Win32.Graphics.Direct3D11.ID3D11Device* pThis, Windows.Win32.Graphics.Direct3D11.D3D11_BLEND_DESC* pBlendStateDesc, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Graphics.Direct3D11.ID3D11BlendState** ppBlendState)
    {
        try
        {
            Windows.Win32.Foundation.HRESULT __hr;
            Windows.Win32.Graphics.Direct3D11.ID3D11Device.Interface __ccw;
            __hr = ComHelpers.UnwrapCCW<ID3D11Device, Interface>(pThis, out __ccw);
            if (__hr.Failed)
            {
                return __hr;
            }

            // The descriptor pointer is forwarded without a copy, so the implementation reads it
            // from the native caller's memory.
            return __ccw.CreateBlendState(pBlendStateDesc, ppBlendState);
        }
        catch (global::System.Exception __ex)
        {
            return (Windows.Win32.Foundation.HRESULT)__ex.HResult;
        }
    }

    /// <summary>
    /// Pins the depth-stencil descriptor and forwards it with the output pointer; the priority
    /// attribute has the same role as on CreateBlendState.
    /// </summary>
    [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
    internal unsafe Windows.Win32.Foundation.HRESULT CreateDepthStencilState(in Windows.Win32.Graphics.Direct3D11.D3D11_DEPTH_STENCIL_DESC pDepthStencilDesc, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Graphics.Direct3D11.ID3D11DepthStencilState** ppDepthStencilState)
    {
        // Pinned only for the duration of the inner call; the pointer must not be kept after it
        // returns.
        fixed (Windows.Win32.Graphics.Direct3D11.D3D11_DEPTH_STENCIL_DESC* _pDepthStencilDesc_local = &pDepthStencilDesc)
        {
            return CreateDepthStencilState(_pDepthStencilDesc_local, ppDepthStencilState);
        }
    }

    /// <summary>
    /// Descriptor-only form with a null output pointer.
    /// </summary>
    internal unsafe Windows.Win32.Foundation.HRESULT CreateDepthStencilState(in Windows.Win32.Graphics.Direct3D11.D3D11_DEPTH_STENCIL_DESC pDepthStencilDesc)
    {
        fixed (Windows.Win32.Graphics.Direct3D11.D3D11_DEPTH_STENCIL_DESC* _pDepthStencilDesc_local = &pDepthStencilDesc)
        {
            return CreateDepthStencilState(_pDepthStencilDesc_local, null);
        }
    }

    /// <summary>
    /// Entry for the CreateDepthStencilState_22 slot.
    /// </summary>
    [global::System.Runtime.InteropServices.UnmanagedCallersOnly(CallConvs = new global::System.Type[] { typeof(global::System.Runtime.CompilerServices.CallConvStdcall) })]
    private static unsafe Windows.Win32.Foundation.HRESULT CreateDepthStencilState(Windows.Win32.Graphics.Direct3D11.ID3D11Device* pThis, Windows.Win32.Graphics.Direct3D11.D3D11_DEPTH_STENCIL_DESC* pDepthStencilDesc, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Graphics.Direct3D11.ID3D11DepthStencilState** ppDepthStencilState)
    {
        try
        {
            Windows.Win32.Foundation.HRESULT __hr;
            Windows.Win32.Graphics.Direct3D11.ID3D11Device.Interface __ccw;
            __hr = ComHelpers.UnwrapCCW<ID3D11Device, Interface>(pThis, out __ccw);
            if (__hr.Failed)
            {
                return __hr;
            }

            // The implementation's HRESULT is returned unchanged.
            return __ccw.CreateDepthStencilState(pDepthStencilDesc, ppDepthStencilState);
        }
        catch (global::System.Exception __ex)
        {
            return (Windows.Win32.Foundation.HRESULT)__ex.HResult;
        }
    }

    /// <summary>
    /// Pins the rasterizer descriptor and forwards it with the output pointer; preferred over other
    /// applicable overloads by its priority.
    /// </summary>
    [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
    internal unsafe Windows.Win32.Foundation.HRESULT CreateRasterizerState(in Windows.Win32.Graphics.Direct3D11.D3D11_RASTERIZER_DESC pRasterizerDesc, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Graphics.Direct3D11.ID3D11RasterizerState** ppRasterizerState)
    {
        // The fixed block guarantees the address stays valid while the pointer overload runs.
        fixed (Windows.Win32.Graphics.Direct3D11.D3D11_RASTERIZER_DESC* _pRasterizerDesc_local = &pRasterizerDesc)
        {
            return CreateRasterizerState(_pRasterizerDesc_local, ppRasterizerState);
        }
    }

    /// <summary>
    /// Descriptor-only form with a null output pointer.
    /// </summary>
    internal unsafe Windows.Win32.Foundation.HRESULT CreateRasterizerState(in Windows.Win32.Graphics.Direct3D11.D3D11_RASTERIZER_DESC pRasterizerDesc)
    {
        fixed (Windows.Win32.Graphics.Direct3D11.D3D11_RASTERIZER_DESC* _pRasterizerDesc_local = &pRasterizerDesc)
        {
            return CreateRasterizerState(_pRasterizerDesc_local, null);
        }
    }

    /// <summary>
    /// Entry for the CreateRasterizerState_23 slot.
    /// </summary>
    [global::System.Runtime.InteropServices.UnmanagedCallersOnly(CallConvs = new global::System.Type[] { typeof(global::System.Runtime.CompilerServices.CallConvStdcall) })]
    private static unsafe Windows.Win32.Foundation.HRESULT CreateRasterizerState(Windows.Win32.Graphics.Direct3D11.ID3D11Device* pThis, Windows.Win32.Graphics.Direct3D11.D3D11_RASTERIZER_DESC* pRasterizerDesc, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Graphics.Direct3D11.ID3D11RasterizerState** ppRasterizerState)
    {
        try
        {
            Windows.Win32.Foundation.HRESULT __hr;
            Windows.Win32.Graphics.Direct3D11.ID3D11Device.Interface __ccw;
            __hr = ComHelpers.UnwrapCCW<ID3D11Device, Interface>(pThis, out __ccw);
            if (__hr.Failed)
            {
                return __hr;
            }

            // Forwarded argument-for-argument; this method does not inspect the descriptor.
            return __ccw.CreateRasterizerState(pRasterizerDesc, ppRasterizerState);
        }
        catch (global::System.Exception __ex)
        {
            return (Windows.Win32.Foundation.HRESULT)__ex.HResult;
        }
    }

    /// <summary>
    /// Pins the sampler descriptor and forwards it with the output pointer; preferred over other
    /// applicable overloads by its priority.
    /// </summary>
    [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
    internal unsafe Windows.Win32.Foundation.HRESULT CreateSamplerState(in Windows.Win32.Graphics.Direct3D11.D3D11_SAMPLER_DESC pSamplerDesc, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Graphics.Direct3D11.ID3D11SamplerState** ppSamplerState)
    {
        // Once pinned, the descriptor's address is passed on directly; the struct is never copied.
        fixed (Windows.Win32.Graphics.Direct3D11.D3D11_SAMPLER_DESC* _pSamplerDesc_local = &pSamplerDesc)
        {
            return CreateSamplerState(_pSamplerDesc_local, ppSamplerState);
        }
    }

    /// <summary>
    /// Descriptor-only form with a null output pointer.
    /// </summary>
    internal unsafe Windows.Win32.Foundation.HRESULT CreateSamplerState(in Windows.Win32.Graphics.Direct3D11.D3D11_SAMPLER_DESC pSamplerDesc)
    {
        fixed (Windows.Win32.Graphics.Direct3D11.D3D11_SAMPLER_DESC* _pSamplerDesc_local = &pSamplerDesc)
        {
            return CreateSamplerState(_pSamplerDesc_local, null);
        }
    }

    /// <summary>
    /// Entry for the CreateSamplerState_24 slot, the last of the four state-object slots.
    /// </summary>
    [global::System.Runtime.InteropServices.UnmanagedCallersOnly(CallConvs = new global::System.Type[] { typeof(global::System.Runtime.CompilerServices.CallConvStdcall) })]
    private static unsafe Windows.Win32.Foundation.HRESULT CreateSamplerState(Windows.Win32.Graphics.Direct3D11.ID3D11Device* pThis, Windows.Win32.Graphics.Direct3D11.D3D11_SAMPLER_DESC* pSamplerDesc, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Graphics.Direct3D11.ID3D11SamplerState** ppSamplerState)
    {
        try
        {
            Windows.Win32.Foundation.HRESULT __hr;
            Windows.Win32.Graphics.Direct3D11.ID3D11Device.Interface __ccw;
            __hr = ComHelpers.UnwrapCCW<ID3D11Device, Interface>(pThis, out __ccw);
            if (__hr.Failed)
            {
                return __hr;
            }

            // The returned HRESULT alone reports the outcome of the implementation.
            return __ccw.CreateSamplerState(pSamplerDesc, ppSamplerState);
        }
        catch (global::System.Exception __ex)
        {
            return (Windows.Win32.Foundation.HRESULT)__ex.HResult;
        }
    }

    /// <summary>
    /// Pins the query descriptor and forwards it with the output pointer; preferred over other
    /// applicable overloads by its priority.
    /// </summary>
    [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
    internal unsafe Windows.Win32.Foundation.HRESULT CreateQuery(in Windows.Win32.Graphics.Direct3D11.D3D11_QUERY_DESC pQueryDesc, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Graphics.Direct3D11.ID3D11Query** ppQuery)
    {
        // The in-argument is pinned so that a pointer to the caller's own storage can be passed.
        fixed (Windows.Win32.Graphics.Direct3D11.D3D11_QUERY_DESC* _pQueryDesc_local = &pQueryDesc)
        {
            return CreateQuery(_pQueryDesc_local, ppQuery);
        }
    }

    /// <summary>
    /// Descriptor-only form with a null output pointer.
    /// </summary>
    internal unsafe Windows.Win32.Foundation.HRESULT CreateQuery(in Windows.Win32.Graphics.Direct3D11.D3D11_QUERY_DESC pQueryDesc)
    {
        fixed (Windows.Win32.Graphics.Direct3D11.D3D11_QUERY_DESC* _pQueryDesc_local = &pQueryDesc)
        {
            return CreateQuery(_pQueryDesc_local, null);
        }
    }

    /// <summary>
    /// Entry for the CreateQuery_25 slot.
    /// </summary>
    [global::System.Runtime.InteropServices.UnmanagedCallersOnly(CallConvs = new global::System.Type[] { typeof(global::System.Runtime.CompilerServices.CallConvStdcall) })]
    private static unsafe Windows.Win32.Foundation.HRESULT CreateQuery(Windows.Win32.Graphics.Direct3D11.ID3D11Device* pThis, Windows.Win32.Graphics.Direct3D11.D3D11_QUERY_DESC* pQueryDesc, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Graphics.Direct3D11.ID3D11Query** ppQuery)
    {
        try
        {
            Windows.Win32.Foundation.HRESULT __hr;
            Windows.Win32.Graphics.Direct3D11.ID3D11Device.Interface __ccw;
            __hr = ComHelpers.UnwrapCCW<ID3D11Device, Interface>(pThis, out __ccw);
            if (__hr.Failed)
            {
                return __hr;
            }

            // Forwarded unchanged to the implementation.
            return __ccw.CreateQuery(pQueryDesc, ppQuery);
        }
        catch (global::System.Exception __ex)
        {
            return (Windows.Win32.Foundation.HRESULT)__ex.HResult;
        }
    }

    /// <summary>
    /// Takes the same D3D11_QUERY_DESC type as CreateQuery; only the output interface differs,
    /// ID3D11Predicate instead of ID3D11Query.
    /// </summary>
    [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
    internal unsafe Windows.Win32.Foundation.HRESULT CreatePredicate(in Windows.Win32.Graphics.Direct3D11.D3D11_QUERY_DESC pPredicateDesc, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Graphics.Direct3D11.ID3D11Predicate** ppPredicate)
    {
        // Pinned for the inner call only.
        fixed (Windows.Win32.Graphics.Direct3D11.D3D11_QUERY_DESC* _pPredicateDesc_local = &pPredicateDesc)
        {
            return CreatePredicate(_pPredicateDesc_local, ppPredicate);
        }
    }

    /// <summary>
    /// Descriptor-only form with a null output pointer.
    /// </summary>
    internal unsafe Windows.Win32.Foundation.HRESULT CreatePredicate(in Windows.Win32.Graphics.Direct3D11.D3D11_QUERY_DESC pPredicateDesc)
    {
        fixed (Windows.Win32.Graphics.Direct3D11.D3D11_QUERY_DESC* _pPredicateDesc_local = &pPredicateDesc)
        {
            return CreatePredicate(_pPredicateDesc_local, null);
        }
    }

    /// <summary>
    /// Entry for the CreatePredicate_26 slot, placed directly after CreateQuery_25 in the table.
    /// </summary>
    [global::System.Runtime.InteropServices.UnmanagedCallersOnly(CallConvs = new global::System.Type[] { typeof(global::System.Runtime.CompilerServices.CallConvStdcall) })]
    private static unsafe Windows.Win32.Foundation.HRESULT CreatePredicate(Windows.Win32.Graphics.Direct3D11.ID3D11Device* pThis, Windows.Win32.Graphics.Direct3D11.D3D11_QUERY_DESC* pPredicateDesc, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Graphics.Direct3D11.ID3D11Predicate** ppPredicate)
    {
        try
        {
            Windows.Win32.Foundation.HRESULT __hr;
            Windows.Win32.Graphics.Direct3D11.ID3D11Device.Interface __ccw;
            __hr = ComHelpers.UnwrapCCW<ID3D11Device, Interface>(pThis, out __ccw);
            if (__hr.Failed)
            {
                return __hr;
            }

            // The implementation sees the same descriptor type a query entry would, so it must
            // tell the two apart by the slot that was called, not by the descriptor.
            return __ccw.CreatePredicate(pPredicateDesc, ppPredicate);
        }
        catch (global::System.Exception __ex)
        {
            return (Windows.Win32.Foundation.HRESULT)__ex.HResult;
        }
    }

    /// <summary>
    /// Pins the counter descriptor and forwards it with the output pointer; preferred over other
    /// applicable overloads by its priority.
    /// </summary>
    [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
    internal unsafe Windows.Win32.Foundation.HRESULT CreateCounter(in Windows.Win32.Graphics.Direct3D11.D3D11_COUNTER_DESC pCounterDesc, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Graphics.Direct3D11.ID3D11Counter** ppCounter)
    {
        // Pinning the in-argument lets its address be passed across to the pointer overload.
        fixed (Windows.Win32.Graphics.Direct3D11.D3D11_COUNTER_DESC* _pCounterDesc_local = &pCounterDesc)
        {
            return CreateCounter(_pCounterDesc_local, ppCounter);
        }
    }

    /// <summary>
    /// Descriptor-only form with a null output pointer.
    /// </summary>
    internal unsafe Windows.Win32.Foundation.HRESULT CreateCounter(in Windows.Win32.Graphics.Direct3D11.D3D11_COUNTER_DESC pCounterDesc)
    {
        fixed (Windows.Win32.Graphics.Direct3D11.D3D11_COUNTER_DESC* _pCounterDesc_local = &pCounterDesc)
        {
            return CreateCounter(_pCounterDesc_local, null);
        }
    }

    /// <summary>
    /// Entry for the CreateCounter_27 slot.
    /// </summary>
    [global::System.Runtime.InteropServices.UnmanagedCallersOnly(CallConvs = new global::System.Type[] { typeof(global::System.Runtime.CompilerServices.CallConvStdcall) })]
    private static unsafe Windows.Win32.Foundation.HRESULT CreateCounter(Windows.Win32.Graphics.Direct3D11.ID3D11Device* pThis, Windows.Win32.Graphics.Direct3D11.D3D11_COUNTER_DESC* pCounterDesc, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Graphics.Direct3D11.ID3D11Counter** ppCounter)
    {
        try
        {
            Windows.Win32.Foundation.HRESULT __hr;
            Windows.Win32.Graphics.Direct3D11.ID3D11Device.Interface __ccw;
            __hr = ComHelpers.UnwrapCCW<ID3D11Device, Interface>(pThis, out __ccw);
            if (__hr.Failed)
            {
                return __hr;
            }

            // The implementation's HRESULT is returned unchanged.
            return __ccw.CreateCounter(pCounterDesc, ppCounter);
        }
        catch (global::System.Exception __ex)
        {
            return (Windows.Win32.Foundation.HRESULT)__ex.HResult;
        }
    }

    /// <summary>
    /// Passes ContextFlags through with a null output, so no deferred context comes back; only the
    /// HRESULT reports the result.
    /// </summary>
    internal unsafe Windows.Win32.Foundation.HRESULT CreateDeferredContext(uint ContextFlags) => CreateDeferredContext(ContextFlags, null);

    /// <summary>
    /// Entry for the CreateDeferredContext_28 slot; ContextFlags is a plain uint and is forwarded
    /// without interpretation.
    /// </summary>
    [global::System.Runtime.InteropServices.UnmanagedCallersOnly(CallConvs = new global::System.Type[] { typeof(global::System.Runtime.CompilerServices.CallConvStdcall) })]
    private static unsafe Windows.Win32.Foundation.HRESULT CreateDeferredContext(Windows.Win32.Graphics.Direct3D11.ID3D11Device* pThis, uint ContextFlags, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Graphics.Direct3D11.ID3D11DeviceContext** ppDeferredContext)
    {
        try
        {
            Windows.Win32.Foundation.HRESULT __hr;
            Windows.Win32.Graphics.Direct3D11.ID3D11Device.Interface __ccw;
            __hr = ComHelpers.UnwrapCCW<ID3D11Device, Interface>(pThis, out __ccw);
            if (__hr.Failed)
            {
                return __hr;
            }

            // Any context the implementation writes through ppDeferredContext goes to the native
            // caller unchanged.
            return __ccw.CreateDeferredContext(ContextFlags, ppDeferredContext);
        }
        catch (global::System.Exception __ex)
        {
            return (Windows.Win32.Foundation.HRESULT)__ex.HResult;
        }
    }

    /// <summary>
    /// Opens a shared resource handle as the interface named by T's type GUID, using the same
    /// pattern as QueryInterface&lt;T&gt;. ppResource is set from the raw result even when the
    /// HRESULT reports failure, so callers check the HRESULT first.
    /// </summary>
    internal unsafe Windows.Win32.Foundation.HRESULT OpenSharedResource<T>(Windows.Win32.Foundation.HANDLE hResource, out T* ppResource)
        where T : unmanaged
    {
        // The GUID is copied to a local so its address can be passed without pinning.
        global::System.Guid ReturnedInterface = typeof(T).GUID;
        void* ppResource2;
        // Both the IID and the output slot are stack locals, and their addresses stay valid
        // throughout the call.
        Windows.Win32.Foundation.HRESULT __result = OpenSharedResource(hResource, &ReturnedInterface, &ppResource2);
        // Only the pointer type changes here; no reference is added or released.
        ppResource = (T*)ppResource2;
        return __result;
    }

    /// <summary>
    /// Entry for the OpenSharedResource_29 slot. ReturnedInterface is required and ppResource is
    /// optional; hResource passes through as an opaque handle.
    /// </summary>
    [global::System.Runtime.InteropServices.UnmanagedCallersOnly(CallConvs = new global::System.Type[] { typeof(global::System.Runtime.CompilerServices.CallConvStdcall) })]
    private static unsafe Windows.Win32.Foundation.HRESULT OpenSharedResource(Windows.Win32.Graphics.Direct3D11.ID3D11Device* pThis, Windows.Win32.Foundation.HANDLE hResource, global::System.Guid* ReturnedInterface, [global::System.Runtime.InteropServices.Optional] void** ppResource)
    {
        try
        {
            Windows.Win32.Foundation.HRESULT __hr;
            Windows.Win32.Graphics.Direct3D11.ID3D11Device.Interface __ccw;
            __hr = ComHelpers.UnwrapCCW<ID3D11Device, Interface>(pThis, out __ccw);
            if (__hr.Failed)
            {
                return __hr;
            }

            // The IID pointer is forwarded as received, so the implementation reads the native
            // caller's GUID in place.
            return __ccw.OpenSharedResource(hResource, ReturnedInterface, ppResource);
        }
        catch (global::System.Exception __ex)
        {
            return (Windows.Win32.Foundation.HRESULT)__ex.HResult;
        }
    }

    /// <summary>
    /// Pins the out-argument so the native side can write the support flags straight into the
    /// caller's variable; preferred over other applicable overloads by its priority.
    /// </summary>
    [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
    internal unsafe Windows.Win32.Foundation.HRESULT CheckFormatSupport(Windows.Win32.Graphics.Dxgi.Common.DXGI_FORMAT Format, out uint pFormatSupport)
    {
        // The pinned out-variable is written directly through the pointer; there is no temporary
        // to copy back.
        fixed (uint* _pFormatSupport_local = &pFormatSupport)
        {
            return CheckFormatSupport(Format, _pFormatSupport_local);
        }
    }

    /// <summary>
    /// Entry for the CheckFormatSupport_30 slot; pFormatSupport is required, not optional.
    /// </summary>
    [global::System.Runtime.InteropServices.UnmanagedCallersOnly(CallConvs = new global::System.Type[] { typeof(global::System.Runtime.CompilerServices.CallConvStdcall) })]
    private static unsafe Windows.Win32.Foundation.HRESULT CheckFormatSupport(Windows.Win32.Graphics.Direct3D11.ID3D11Device* pThis, Windows.Win32.Graphics.Dxgi.Common.DXGI_FORMAT Format, uint* pFormatSupport)
    {
        try
        {
            Windows.Win32.Foundation.HRESULT __hr;
            Windows.Win32.Graphics.Direct3D11.ID3D11Device.Interface __ccw;
            __hr = ComHelpers.UnwrapCCW<ID3D11Device, Interface>(pThis, out __ccw);
            if (__hr.Failed)
            {
                return __hr;
            }

            // Format is an enum value passed by value; the implementation must write through
            // pFormatSupport for the caller to see a result.
            return __ccw.CheckFormatSupport(Format, pFormatSupport);
        }
        catch (global::System.Exception __ex)
        {
            return (Windows.Win32.Foundation.HRESULT)__ex.HResult;
        }
    }

    /// <summary>
    /// Pins the out-count so the implementation can write the number of quality levels directly
    /// into the caller's variable; preferred over other applicable overloads by its priority.
    /// </summary>
    [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
    internal unsafe Windows.Win32.Foundation.HRESULT CheckMultisampleQualityLevels(Windows.Win32.Graphics.Dxgi.Common.DXGI_FORMAT Format, uint SampleCount, out uint pNumQualityLevels)
    {
        // Same direct write-through pattern as CheckFormatSupport.
        fixed (uint* _pNumQualityLevels_local = &pNumQualityLevels)
        {
            return CheckMultisampleQualityLevels(Format, SampleCount, _pNumQualityLevels_local);
        }
    }

    /// <summary>
    /// Entry for the CheckMultisampleQualityLevels_31 slot; Format and SampleCount are by value,
    /// and the count comes back through pNumQualityLevels.
    /// </summary>
    [global::System.Runtime.InteropServices.UnmanagedCallersOnly(CallConvs = new global::System.Type[] { typeof(global::System.Runtime.CompilerServices.CallConvStdcall) })]
    private static unsafe Windows.Win32.Foundation.HRESULT CheckMultisampleQualityLevels(Windows.Win32.Graphics.Direct3D11.ID3D11Device* pThis, Windows.Win32.Graphics.Dxgi.Common.DXGI_FORMAT Format, uint SampleCount, uint* pNumQualityLevels)
    {
        try
        {
            Windows.Win32.Foundation.HRESULT __hr;
            Windows.Win32.Graphics.Direct3D11.ID3D11Device.Interface __ccw;
            __hr = ComHelpers.UnwrapCCW<ID3D11Device, Interface>(pThis, out __ccw);
            if (__hr.Failed)
            {
                return __hr;
            }

            // The HRESULT and the written count go back to native code as the implementation
            // produced them.
            return __ccw.CheckMultisampleQualityLevels(Format, SampleCount, pNumQualityLevels);
        }
        catch (global::System.Exception __ex)
        {
            return (Windows.Win32.Foundation.HRESULT)__ex.HResult;
        }
    }

    /// <summary>
    /// Pins the out-struct so the info is written straight into the caller's variable. The method
    /// returns nothing, so a failure can show only in what gets written.
    /// </summary>
    [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
    internal unsafe void CheckCounterInfo(out Windows.Win32.Graphics.Direct3D11.D3D11_COUNTER_INFO pCounterInfo)
    {
        // Pinned for the duration of the void call.
        fixed (Windows.Win32.Graphics.Direct3D11.D3D11_COUNTER_INFO* _pCounterInfo_local = &pCounterInfo)
        {
            CheckCounterInfo(_pCounterInfo_local);
        }
    }

    /// <summary>
    /// Entry for the CheckCounterInfo_32 slot, which returns void. With no HRESULT to carry an
    /// error, this entry cannot report failure the way the HRESULT entries do; an unwrap failure or
    /// an exception ends the process instead.
    /// </summary>
    [global::System.Runtime.InteropServices.UnmanagedCallersOnly(CallConvs = new global::System.Type[] { typeof(global::System.Runtime.CompilerServices.CallConvStdcall) })]
    private static unsafe void CheckCounterInfo(Windows.Win32.Graphics.Direct3D11.ID3D11Device* pThis, Windows.Win32.Graphics.Direct3D11.D3D11_COUNTER_INFO* pCounterInfo)
    {
        try
        {
            Windows.Win32.Foundation.HRESULT __hr;
            Windows.Win32.Graphics.Direct3D11.ID3D11Device.Interface __ccw;
            __hr = ComHelpers.UnwrapCCW<ID3D11Device, Interface>(pThis, out __ccw);
            // ThrowOnFailure turns a failed unwrap into an exception, so the catch below handles
            // that case as well.
            __hr.ThrowOnFailure();
            __ccw.CheckCounterInfo(pCounterInfo);
        }
        catch (global::System.Exception __ex)
        {
            unsafe
            {
                // FailFast terminates the process at once and records __ex, because a void native
                // method has no channel for reporting an error to its caller.
                global::System.Environment.FailFast("COM object threw an exception from a non-HRESULT returning method.", __ex);
                throw;
            }
        }
    }

    /// <summary>
    /// Pins the descriptor, both outputs and the three lengths. The lengths are ref because they
    /// are in/out values: each holds a buffer size going in and is updated by the implementation.
    /// The three PSTR buffers are already raw pointers and are not pinned here, so they must stay
    /// valid for the call. The priority attribute makes this overload preferred when both
    /// CheckCounter overloads fit.
    /// </summary>
    [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
    internal unsafe Windows.Win32.Foundation.HRESULT CheckCounter(in Windows.Win32.Graphics.Direct3D11.D3D11_COUNTER_DESC pDesc, out Windows.Win32.Graphics.Direct3D11.D3D11_COUNTER_TYPE pType, out uint pActiveCounters, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Foundation.PSTR szName, ref uint pNameLength, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Foundation.PSTR szUnits, ref uint pUnitsLength, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Foundation.PSTR szDescription, ref uint pDescriptionLength)
    {
        // Six nested fixed blocks, one per by-reference argument; their order has no effect, and
        // all stay pinned until the innermost call returns.
        fixed (uint* _pDescriptionLength_local = &pDescriptionLength)
        {
            fixed (uint* _pUnitsLength_local = &pUnitsLength)
            {
                fixed (uint* _pNameLength_local = &pNameLength)
                {
                    fixed (uint* _pActiveCounters_local = &pActiveCounters)
                    {
                        fixed (Windows.Win32.Graphics.Direct3D11.D3D11_COUNTER_TYPE* _pType_local = &pType)
                        {
                            fixed (Windows.Win32.Graphics.Direct3D11.D3D11_COUNTER_DESC* _pDesc_local = &pDesc)
                            {
                                // Arguments are reordered from nesting order back into the native
                                // parameter order: descriptor, type, active count, then each
                                // string with its length.
                                return CheckCounter(_pDesc_local, _pType_local, _pActiveCounters_local, szName, _pNameLength_local, szUnits, _pUnitsLength_local, szDescription, _pDescriptionLength_local);
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Variant without lengths: the three length pointers are passed as null, while the string
    /// buffers are forwarded as given.
    /// </summary>
    internal unsafe Windows.Win32.Foundation.HRESULT CheckCounter(in Windows.Win32.Graphics.Direct3D11.D3D11_COUNTER_DESC pDesc, out Windows.Win32.Graphics.Direct3D11.D3D11_COUNTER_TYPE pType, out uint pActiveCounters, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Foundation.PSTR szName, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Foundation.PSTR szUnits, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Foundation.PSTR szDescription)
    {
        // Only the descriptor and the two outputs need pinning, since no lengths are taken.
        fixed (uint* _pActiveCounters_local = &pActiveCounters)
        {
            fixed (Windows.Win32.Graphics.Direct3D11.D3D11_COUNTER_TYPE* _pType_local = &pType)
            {
                fixed (Windows.Win32.Graphics.Direct3D11.D3D11_COUNTER_DESC* _pDesc_local = &pDesc)
                {
                    // The null length arguments sit in the same positions the full overload fills
                    // with pinned pointers.
                    return CheckCounter(_pDesc_local, _pType_local, _pActiveCounters_local, szName, null, szUnits, null, szDescription, null);
                }
            }
        }
    }

    /// <summary>
    /// Entry for the CheckCounter_33 slot. pThis is followed by nine arguments; the three string
    /// and length pairs are all optional.
    /// </summary>
    [global::System.Runtime.InteropServices.UnmanagedCallersOnly(CallConvs = new global::System.Type[] { typeof(global::System.Runtime.CompilerServices.CallConvStdcall) })]
    private static unsafe Windows.Win32.Foundation.HRESULT CheckCounter(Windows.Win32.Graphics.Direct3D11.ID3D11Device* pThis, Windows.Win32.Graphics.Direct3D11.D3D11_COUNTER_DESC* pDesc, Windows.Win32.Graphics.Direct3D11.D3D11_COUNTER_TYPE* pType, uint* pActiveCounters, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Foundation.PSTR szName, [global::System.Runtime.InteropServices.Optional] uint* pNameLength, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Foundation.PSTR szUnits, [global::System.Runtime.InteropServices.Optional] uint* pUnitsLength, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Foundation.PSTR szDescription, [global::System.Runtime.InteropServices.Optional] uint* pDescriptionLength)
    {
        try
        {
            Windows.Win32.Foundation.HRESULT __hr;
            Windows.Win32.Graphics.Direct3D11.ID3D11Device.Interface __ccw;
            __hr = ComHelpers.UnwrapCCW<ID3D11Device, Interface>(pThis, out __ccw);
            if (__hr.Failed)
            {
                return __hr;
            }

            // String buffers and their lengths are forwarded pairwise, in the same order as the
            // slot signature.
            return __ccw.CheckCounter(pDesc, pType, pActiveCounters, szName, pNameLength, szUnits, pUnitsLength, szDescription, pDescriptionLength);
        }
        catch (global::System.Exception __ex)
        {
            return (Windows.Win32.Foundation.HRESULT)__ex.HResult;
        }
    }

    /// <summary>
    /// Pins the caller's byte buffer and passes its length as FeatureSupportDataSize, so the size
    /// always matches the buffer. For example, an 8-byte span yields FeatureSupportDataSize = 8. An
    /// empty span passes a null pointer with a size of 0.
    /// </summary>
    internal unsafe Windows.Win32.Foundation.HRESULT CheckFeatureSupport(Windows.Win32.Graphics.Direct3D11.D3D11_FEATURE Feature, global::System.Span<byte> pFeatureSupportData)
    {
        // A null reference from an empty span becomes a null pointer here instead of raising an
        // error.
        fixed (byte* _pFeatureSupportData_local = &pFeatureSupportData.GetPinnableReference())
        {
            // Length is non-negative, so the uint cast keeps its value.
            return CheckFeatureSupport(Feature, _pFeatureSupportData_local, (uint)pFeatureSupportData.Length);
        }
    }

    /// <summary>
    /// Entry for the CheckFeatureSupport_34 slot; pFeatureSupportData is untyped, and
    /// FeatureSupportDataSize is the only indication of how much memory it covers.
    /// </summary>
    [global::System.Runtime.InteropServices.UnmanagedCallersOnly(CallConvs = new global::System.Type[] { typeof(global::System.Runtime.CompilerServices.CallConvStdcall) })]
    private static unsafe Windows.Win32.Foundation.HRESULT CheckFeatureSupport(Windows.Win32.Graphics.Direct3D11.ID3D11Device* pThis, Windows.Win32.Graphics.Direct3D11.D3D11_FEATURE Feature, void* pFeatureSupportData, uint FeatureSupportDataSize)
    {
        try
        {
            Windows.Win32.Foundation.HRESULT __hr;
            Windows.Win32.Graphics.Direct3D11.ID3D11Device.Interface __ccw;
            __hr = ComHelpers.UnwrapCCW<ID3D11Device, Interface>(pThis, out __ccw);
            if (__hr.Failed)
            {
                return __hr;
            }

            // The buffer and size are forwarded unchanged; checking the size against Feature is
            // left to the implementation.
            return __ccw.CheckFeatureSupport(Feature, pFeatureSupportData, FeatureSupportDataSize);
        }
        catch (global::System.Exception __ex)
        {
            return (Windows.Win32.Foundation.HRESULT)__ex.HResult;
        }
    }

    /// <summary>
    /// Pins the GUID, the in/out size and the optional buffer. Only pDataSize tells the native side
    /// how large the buffer is, because pData.Length is not passed, so pDataSize must not exceed
    /// pData.Length. An empty span passes a null buffer.
    /// </summary>
    [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
    internal unsafe Windows.Win32.Foundation.HRESULT GetPrivateData(in global::System.Guid guid, ref uint pDataSize, [global::System.Runtime.InteropServices.Optional] global::System.Span<byte> pData)
    {
        // An empty pData pins to a null pointer.
        fixed (byte* _pData_local = &pData.GetPinnableReference())
        {
            fixed (uint* _pDataSize_local = &pDataSize)
            {
                fixed (global::System.Guid* _guid_local = &guid)
                {
                    // Argument order goes back to native order: GUID, size, buffer.
                    return GetPrivateData(_guid_local, _pDataSize_local, _pData_local);
                }
            }
        }
    }

    /// <summary>
    /// Entry for the GetPrivateData_35 slot; pDataSize is required while pData is optional.
    /// </summary>
    [global::System.Runtime.InteropServices.UnmanagedCallersOnly(CallConvs = new global::System.Type[] { typeof(global::System.Runtime.CompilerServices.CallConvStdcall) })]
    private static unsafe Windows.Win32.Foundation.HRESULT GetPrivateData(Windows.Win32.Graphics.Direct3D11.ID3D11Device* pThis, global::System.Guid* guid, uint* pDataSize, [global::System.Runtime.InteropServices.Optional] void* pData)
    {
        try
        {
            Windows.Win32.Foundation.HRESULT __hr;
            Windows.Win32.Graphics.Direct3D11.ID3D11Device.Interface __ccw;
            __hr = ComHelpers.UnwrapCCW<ID3D11Device, Interface>(pThis, out __ccw);
            if (__hr.Failed)
            {
                return __hr;
            }

            // The implementation gets the caller's size pointer and may update it in place.
            return __ccw.GetPrivateData(guid, pDataSize, pData);
        }
        catch (global::System.Exception __ex)
        {
            return (Windows.Win32.Foundation.HRESULT)__ex.HResult;
        }
    }

    /// <summary>
    /// Pins the optional data and passes its Length as DataSize, so the size always matches the
    /// buffer; for example, a 16-byte span yields DataSize = 16. An empty span passes a null
    /// pointer with DataSize = 0.
    /// </summary>
    internal unsafe Windows.Win32.Foundation.HRESULT SetPrivateData(in global::System.Guid guid, [global::System.Runtime.InteropServices.Optional] global::System.ReadOnlySpan<byte> pData)
    {
        // Pinned together with the GUID below, so both addresses stay valid for the inner call.
        fixed (byte* _pData_local = &pData.GetPinnableReference())
        {
            fixed (global::System.Guid* _guid_local = &guid)
            {
                // The span length is read at call time, so it matches the pinned buffer exactly.
                return SetPrivateData(_guid_local, (uint)pData.Length, _pData_local);
            }
        }
    }

    /// <summary>
    /// Entry for the SetPrivateData_36 slot; DataSize is a plain count, and pData may be null.
    /// </summary>
    [global::System.Runtime.InteropServices.UnmanagedCallersOnly(CallConvs = new global::System.Type[] { typeof(global::System.Runtime.CompilerServices.CallConvStdcall) })]
    private static unsafe Windows.Win32.Foundation.HRESULT SetPrivateData(Windows.Win32.Graphics.Direct3D11.ID3D11Device* pThis, global::System.Guid* guid, uint DataSize, [global::System.Runtime.InteropServices.Optional] void* pData)
    {
        try
        {
            Windows.Win32.Foundation.HRESULT __hr;
            Windows.Win32.Graphics.Direct3D11.ID3D11Device.Interface __ccw;
            __hr = ComHelpers.UnwrapCCW<ID3D11Device, Interface>(pThis, out __ccw);
            if (__hr.Failed)
            {
                return __hr;
            }

            // The data pointer is forwarded without a copy; the implementation reads it from the
            // native caller's memory during the call.
            return __ccw.SetPrivateData(guid, DataSize, pData);
        }
        catch (global::System.Exception __ex)
        {
            return (Windows.Win32.Foundation.HRESULT)__ex.HResult;
        }
    }

    /// <summary>
    /// Pins the GUID and forwards pData as it is; this method adds no reference to it. Preferred
    /// over other applicable overloads by its priority.
    /// </summary>
    [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
    internal unsafe Windows.Win32.Foundation.HRESULT SetPrivateDataInterface(in global::System.Guid guid, [global::System.Runtime.InteropServices.Optional] Windows.Win32.System.Com.IUnknown* pData)
    {
        // Only the GUID needs pinning, since pData is already a raw pointer.
        fixed (global::System.Guid* _guid_local = &guid)
        {
            return SetPrivateDataInterface(_guid_local, pData);
        }
    }

    /// <summary>
    /// Entry for the SetPrivateDataInterface_37 slot; pData may be null.
    /// </summary>
    [global::System.Runtime.InteropServices.UnmanagedCallersOnly(CallConvs = new global::System.Type[] { typeof(global::System.Runtime.CompilerServices.CallConvStdcall) })]
    private static unsafe Windows.Win32.Foundation.HRESULT SetPrivateDataInterface(Windows.Win32.Graphics.Direct3D11.ID3D11Device* pThis, global::System.Guid* guid, [global::System.Runtime.InteropServices.Optional] Windows.Win32.System.Com.IUnknown* pData)
    {
        try
        {
            Windows.Win32.Foundation.HRESULT __hr;
            Windows.Win32.Graphics.Direct3D11.ID3D11Device.Interface __ccw;
            __hr = ComHelpers.UnwrapCCW<ID3D11Device, Interface>(pThis, out __ccw);
            if (__hr.Failed)
            {
                return __hr;
            }

            // Any reference counting on pData is left to the implementation.
            return __ccw.SetPrivateDataInterface(guid, pData);
        }
        catch (global::System.Exception __ex)
        {
            return (Windows.Win32.Foundation.HRESULT)__ex.HResult;
        }
    }

    /// <summary>
    /// Entry for the GetFeatureLevel_38 slot, which returns a D3D_FEATURE_LEVEL value rather than
    /// an HRESULT. A failed unwrap or a thrown exception therefore ends the process through
    /// FailFast instead of being returned.
    /// </summary>
    [global::System.Runtime.InteropServices.UnmanagedCallersOnly(CallConvs = new global::System.Type[] { typeof(global::System.Runtime.CompilerServices.CallConvStdcall) })]
    private static unsafe Windows.Win32.Graphics.Direct3D.D3D_FEATURE_LEVEL GetFeatureLevel(Windows.Win32.Graphics.Direct3D11.ID3D11Device* pThis)
    {
        try
        {
            Windows.Win32.Foundation.HRESULT __hr;
            Windows.Win32.Graphics.Direct3D11.ID3D11Device.Interface __ccw;
            __hr = ComHelpers.UnwrapCCW<ID3D11Device, Interface>(pThis, out __ccw);
            // Converts a failed unwrap into an exception so that the catch below handles it.
            __hr.ThrowOnFailure();
            return __ccw.GetFeatureLevel();
        }
        catch (global::System.Exception __ex)
        {
            unsafe
            {
                // No error code fits in the feature-level return value, so the process is
                // terminated with __ex recorded.
                global::System.Environment.FailFast("COM object threw an exception from a non-HRESULT returning method.", __ex);
                throw;
            }
        }
    }

    /// <summary>
    /// Entry for the GetCreationFlags_39 slot, which returns the flags as a plain uint. Like the
    /// other non-HRESULT slots, it reports failure by terminating the process.
    /// </summary>
    [global::System.Runtime.InteropServices.UnmanagedCallersOnly(CallConvs = new global::System.Type[] { typeof(global::System.Runtime.CompilerServices.CallConvStdcall) })]
    private static unsafe uint GetCreationFlags(Windows.Win32.Graphics.Direct3D11.ID3D11Device* pThis)
    {
        try
        {
            Windows.Win32.Foundation.HRESULT __hr;
            Windows.Win32.Graphics.Direct3D11.ID3D11Device.Interface __ccw;
            __hr = ComHelpers.UnwrapCCW<ID3D11Device, Interface>(pThis, out __ccw);
            // A failed unwrap becomes an exception here, which the catch escalates.
            __hr.ThrowOnFailure();
            return __ccw.GetCreationFlags();
        }
        catch (global::System.Exception __ex)
        {
            unsafe
            {
                // A uint return cannot carry an error, so the process ends here.
                global::System.Environment.FailFast("COM object threw an exception from a non-HRESULT returning method.", __ex);
                throw;
            }
        }
    }

    /// <summary>
    /// Entry for the GetDeviceRemovedReason_40 slot. Its return type is HRESULT, so it uses the
    /// return-the-error path rather than FailFast. A failed unwrap or a caught exception is
    /// returned in the same position as the reason itself, so native code cannot tell the two
    /// apart.
    /// </summary>
    [global::System.Runtime.InteropServices.UnmanagedCallersOnly(CallConvs = new global::System.Type[] { typeof(global::System.Runtime.CompilerServices.CallConvStdcall) })]
    private static unsafe Windows.Win32.Foundation.HRESULT GetDeviceRemovedReason(Windows.Win32.Graphics.Direct3D11.ID3D11Device* pThis)
    {
        try
        {
            Windows.Win32.Foundation.HRESULT __hr;
            Windows.Win32.Graphics.Direct3D11.ID3D11Device.Interface __ccw;
            __hr = ComHelpers.UnwrapCCW<ID3D11Device, Interface>(pThis, out __ccw);
            if (__hr.Failed)
            {
                return __hr;
            }

            // The implementation's HRESULT is the removal reason passed back to the native caller.
            return __ccw.GetDeviceRemovedReason();
        }
        catch (global::System.Exception __ex)
        {
            return (Windows.Win32.Foundation.HRESULT)__ex.HResult;
        }
    }

    /// <summary>
    /// Entry for the GetImmediateContext_41 slot, which returns void and hands its result back only
    /// through ppImmediateContext; failures therefore end the process.
    /// </summary>
    [global::System.Runtime.InteropServices.UnmanagedCallersOnly(CallConvs = new global::System.Type[] { typeof(global::System.Runtime.CompilerServices.CallConvStdcall) })]
    private static unsafe void GetImmediateContext(Windows.Win32.Graphics.Direct3D11.ID3D11Device* pThis, Windows.Win32.Graphics.Direct3D11.ID3D11DeviceContext** ppImmediateContext)
    {
        try
        {
            Windows.Win32.Foundation.HRESULT __hr;
            Windows.Win32.Graphics.Direct3D11.ID3D11Device.Interface __ccw;
            __hr = ComHelpers.UnwrapCCW<ID3D11Device, Interface>(pThis, out __ccw);
            // A failed unwrap is raised as an exception so that it reaches FailFast.
            __hr.ThrowOnFailure();
            __ccw.GetImmediateContext(ppImmediateContext);
        }
        catch (global::System.Exception __ex)
        {
            unsafe
            {
                // No status can be returned through a void slot, so the process is terminated.
                global::System.Environment.FailFast("COM object threw an exception from a non-HRESULT returning method.", __ex);
                throw;
            }
        }
    }

    /// <summary>
    /// Entry for the SetExceptionMode_42 slot; RaiseFlags is forwarded as a plain uint, and the
    /// result is an HRESULT, so failures are returned.
    /// </summary>
    [global::System.Runtime.InteropServices.UnmanagedCallersOnly(CallConvs = new global::System.Type[] { typeof(global::System.Runtime.CompilerServices.CallConvStdcall) })]
    private static unsafe Windows.Win32.Foundation.HRESULT SetExceptionMode(Windows.Win32.Graphics.Direct3D11.ID3D11Device* pThis, uint RaiseFlags)
    {
        try
        {
            Windows.Win32.Foundation.HRESULT __hr;
            Windows.Win32.Graphics.Direct3D11.ID3D11Device.Interface __ccw;
            __hr = ComHelpers.UnwrapCCW<ID3D11Device, Interface>(pThis, out __ccw);
            if (__hr.Failed)
            {
                return __hr;
            }

            // The implementation's HRESULT goes back unchanged.
            return __ccw.SetExceptionMode(RaiseFlags);
        }
        catch (global::System.Exception __ex)
        {
            return (Windows.Win32.Foundation.HRESULT)__ex.HResult;
        }
    }

    /// <summary>
    /// Entry for the GetExceptionMode_43 slot, the last slot in Vtbl. It returns a uint, so
    /// failures end the process.
    /// </summary>
    [global::System.Runtime.InteropServices.UnmanagedCallersOnly(CallConvs = new global::System.Type[] { typeof(global::System.Runtime.CompilerServices.CallConvStdcall) })]
    private static unsafe uint GetExceptionMode(Windows.Win32.Graphics.Direct3D11.ID3D11Device* pThis)
    {
        try
        {
            Windows.Win32.Foundation.HRESULT __hr;
            Windows.Win32.Graphics.Direct3D11.ID3D11Device.Interface __ccw;
            __hr = ComHelpers.UnwrapCCW<ID3D11Device, Interface>(pThis, out __ccw);
            // A failed unwrap raises here and is escalated by the catch.
            __hr.ThrowOnFailure();
            return __ccw.GetExceptionMode();
        }
        catch (global::System.Exception __ex)
        {
            unsafe
            {
                // No error value fits the uint return, so the process is terminated.
                global::System.Environment.FailFast("COM object threw an exception from a non-HRESULT returning method.", __ex);
                throw;
            }
        }
    }

    /// <summary>
    /// The interface ID as a value built from its integer parts; it equals the string in the Guid
    /// attributes on the struct and on Interface, and all three must stay in sync.
    /// </summary>
    internal static readonly global::System.Guid IID_Guid = new global::System.Guid(0xDB6F6DDBu, 0xAC77, 0x4E88, 0x82, 0x53, 0x81, 0x9D, 0xF9, 0xBB, 0xF1, 0x40);

    /// <summary>
    /// The managed contract that an implementation provides and that the static entry points
    /// forward to. ComImport with InterfaceIsIUnknown means only the three IUnknown methods come
    /// before these in the vtable. The declaration order must match Vtbl slots 4 through 43.
    /// </summary>
    [global::System.Runtime.InteropServices.ComImport]
    [global::System.Runtime.InteropServices.Guid("DB6F6DDB-AC77-4E88-8253-819DF9BBF140")]
    [global::System.Runtime.InteropServices.InterfaceType(global::System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
    [global::System.Runtime.Versioning.SupportedOSPlatform("windows6.1")]
    internal interface Interface
    {
        /// <summary>
        /// PreserveSig keeps the HRESULT as a return value instead of turning failures into
        /// exceptions, so the entry points can pass it straight back; every method below carries
        /// it.
        /// </summary>
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
        unsafe Windows.Win32.Foundation.HRESULT CreateBuffer(Windows.Win32.Graphics.Direct3D11.D3D11_BUFFER_DESC* pDesc, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Graphics.Direct3D11.D3D11_SUBRESOURCE_DATA* pInitialData, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Graphics.Direct3D11.ID3D11Buffer** ppBuffer);

        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
        unsafe Windows.Win32.Foundation.HRESULT CreateTexture1D(Windows.Win32.Graphics.Direct3D11.D3D11_TEXTURE1D_DESC* pDesc, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Graphics.Direct3D11.D3D11_SUBRESOURCE_DATA* pInitialData, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Graphics.Direct3D11.ID3D11Texture1D** ppTexture1D);

        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
        unsafe Windows.Win32.Foundation.HRESULT CreateTexture2D(Windows.Win32.Graphics.Direct3D11.D3D11_TEXTURE2D_DESC* pDesc, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Graphics.Direct3D11.D3D11_SUBRESOURCE_DATA* pInitialData, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Graphics.Direct3D11.ID3D11Texture2D** ppTexture2D);

        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
        unsafe Windows.Win32.Foundation.HRESULT CreateTexture3D(Windows.Win32.Graphics.Direct3D11.D3D11_TEXTURE3D_DESC* pDesc, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Graphics.Direct3D11.D3D11_SUBRESOURCE_DATA* pInitialData, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Graphics.Direct3D11.ID3D11Texture3D** ppTexture3D);

        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
        unsafe Windows.Win32.Foundation.HRESULT CreateShaderResourceView(Windows.Win32.Graphics.Direct3D11.ID3D11Resource* pResource, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Graphics.Direct3D11.D3D11_SHADER_RESOURCE_VIEW_DESC* pDesc, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Graphics.Direct3D11.ID3D11ShaderResourceView** ppSRView);

        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
        unsafe Windows.Win32.Foundation.HRESULT CreateUnorderedAccessView(Windows.Win32.Graphics.Direct3D11.ID3D11Resource* pResource, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Graphics.Direct3D11.D3D11_UNORDERED_ACCESS_VIEW_DESC* pDesc, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Graphics.Direct3D11.ID3D11UnorderedAccessView** ppUAView);

        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
        unsafe Windows.Win32.Foundation.HRESULT CreateRenderTargetView(Windows.Win32.Graphics.Direct3D11.ID3D11Resource* pResource, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Graphics.Direct3D11.D3D11_RENDER_TARGET_VIEW_DESC* pDesc, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Graphics.Direct3D11.ID3D11RenderTargetView** ppRTView);

        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
        unsafe Windows.Win32.Foundation.HRESULT CreateDepthStencilView(Windows.Win32.Graphics.Direct3D11.ID3D11Resource* pResource, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Graphics.Direct3D11.D3D11_DEPTH_STENCIL_VIEW_DESC* pDesc, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Graphics.Direct3D11.ID3D11DepthStencilView** ppDepthStencilView);

        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
        unsafe Windows.Win32.Foundation.HRESULT CreateInputLayout(Windows.Win32.Graphics.Direct3D11.D3D11_INPUT_ELEMENT_DESC* pInputElementDescs, uint NumElements, void* pShaderBytecodeWithInputSignature, nuint BytecodeLength, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Graphics.Direct3D11.ID3D11InputLayout** ppInputLayout);

        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
        unsafe Windows.Win32.Foundation.HRESULT CreateVertexShader(void* pShaderBytecode, nuint BytecodeLength, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Graphics.Direct3D11.ID3D11ClassLinkage* pClassLinkage, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Graphics.Direct3D11.ID3D11VertexShader** ppVertexShader);

        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
        unsafe Windows.Win32.Foundation.HRESULT CreateGeometryShader(void* pShaderBytecode, nuint BytecodeLength, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Graphics.Direct3D11.ID3D11ClassLinkage* pClassLinkage, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Graphics.Direct3D11.ID3D11GeometryShader** ppGeometryShader);

        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
        unsafe Windows.Win32.Foundation.HRESULT CreateGeometryShaderWithStreamOutput(void* pShaderBytecode, nuint BytecodeLength, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Graphics.Direct3D11.D3D11_SO_DECLARATION_ENTRY* pSODeclaration, uint NumEntries, [global::System.Runtime.InteropServices.Optional] uint* pBufferStrides, uint NumStrides, uint RasterizedStream, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Graphics.Direct3D11.ID3D11ClassLinkage* pClassLinkage, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Graphics.Direct3D11.ID3D11GeometryShader** ppGeometryShader);

        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
        unsafe Windows.Win32.Foundation.HRESULT CreatePixelShader(void* pShaderBytecode, nuint BytecodeLength, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Graphics.Direct3D11.ID3D11ClassLinkage* pClassLinkage, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Graphics.Direct3D11.ID3D11PixelShader** ppPixelShader);

        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
        unsafe Windows.Win32.Foundation.HRESULT CreateHullShader(void* pShaderBytecode, nuint BytecodeLength, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Graphics.Direct3D11.ID3D11ClassLinkage* pClassLinkage, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Graphics.Direct3D11.ID3D11HullShader** ppHullShader);

        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
        unsafe Windows.Win32.Foundation.HRESULT CreateDomainShader(void* pShaderBytecode, nuint BytecodeLength, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Graphics.Direct3D11.ID3D11ClassLinkage* pClassLinkage, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Graphics.Direct3D11.ID3D11DomainShader** ppDomainShader);

        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
        unsafe Windows.Win32.Foundation.HRESULT CreateComputeShader(void* pShaderBytecode, nuint BytecodeLength, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Graphics.Direct3D11.ID3D11ClassLinkage* pClassLinkage, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Graphics.Direct3D11.ID3D11ComputeShader** ppComputeShader);

        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
        unsafe Windows.Win32.Foundation.HRESULT CreateClassLinkage(Windows.Win32.Graphics.Direct3D11.ID3D11ClassLinkage** ppLinkage);

        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
        unsafe Windows.Win32.Foundation.HRESULT CreateBlendState(Windows.Win32.Graphics.Direct3D11.D3D11_BLEND_DESC* pBlendStateDesc, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Graphics.Direct3D11.ID3D11BlendState** ppBlendState);

        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
        unsafe Windows.Win32.Foundation.HRESULT CreateDepthStencilState(Windows.Win32.Graphics.Direct3D11.D3D11_DEPTH_STENCIL_DESC* pDepthStencilDesc, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Graphics.Direct3D11.ID3D11DepthStencilState** ppDepthStencilState);

        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
        unsafe Windows.Win32.Foundation.HRESULT CreateRasterizerState(Windows.Win32.Graphics.Direct3D11.D3D11_RASTERIZER_DESC* pRasterizerDesc, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Graphics.Direct3D11.ID3D11RasterizerState** ppRasterizerState);

        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
        unsafe Windows.Win32.Foundation.HRESULT CreateSamplerState(Windows.Win32.Graphics.Direct3D11.D3D11_SAMPLER_DESC* pSamplerDesc, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Graphics.Direct3D11.ID3D11SamplerState** ppSamplerState);

        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
        unsafe Windows.Win32.Foundation.HRESULT CreateQuery(Windows.Win32.Graphics.Direct3D11.D3D11_QUERY_DESC* pQueryDesc, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Graphics.Direct3D11.ID3D11Query** ppQuery);

        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
        unsafe Windows.Win32.Foundation.HRESULT CreatePredicate(Windows.Win32.Graphics.Direct3D11.D3D11_QUERY_DESC* pPredicateDesc, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Graphics.Direct3D11.ID3D11Predicate** ppPredicate);

        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
        unsafe Windows.Win32.Foundation.HRESULT CreateCounter(Windows.Win32.Graphics.Direct3D11.D3D11_COUNTER_DESC* pCounterDesc, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Graphics.Direct3D11.ID3D11Counter** ppCounter);

        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
        unsafe Windows.Win32.Foundation.HRESULT CreateDeferredContext(uint ContextFlags, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Graphics.Direct3D11.ID3D11DeviceContext** ppDeferredContext);

        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
        unsafe Windows.Win32.Foundation.HRESULT OpenSharedResource(Windows.Win32.Foundation.HANDLE hResource, global::System.Guid* ReturnedInterface, [global::System.Runtime.InteropServices.Optional] void** ppResource);

        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
        unsafe Windows.Win32.Foundation.HRESULT CheckFormatSupport(Windows.Win32.Graphics.Dxgi.Common.DXGI_FORMAT Format, uint* pFormatSupport);

        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
        unsafe Windows.Win32.Foundation.HRESULT CheckMultisampleQualityLevels(Windows.Win32.Graphics.Dxgi.Common.DXGI_FORMAT Format, uint SampleCount, uint* pNumQualityLevels);

        /// <summary>
        /// One of the void methods; its wrapping entry has to fail fast instead of returning a
        /// code.
        /// </summary>
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
        unsafe void CheckCounterInfo(Windows.Win32.Graphics.Direct3D11.D3D11_COUNTER_INFO* pCounterInfo);

        /// <summary>
        /// The lengths are pointers so the implementation can read each buffer size and write back
        /// the length it used.
        /// </summary>
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
        unsafe Windows.Win32.Foundation.HRESULT CheckCounter(Windows.Win32.Graphics.Direct3D11.D3D11_COUNTER_DESC* pDesc, Windows.Win32.Graphics.Direct3D11.D3D11_COUNTER_TYPE* pType, uint* pActiveCounters, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Foundation.PSTR szName, [global::System.Runtime.InteropServices.Optional] uint* pNameLength, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Foundation.PSTR szUnits, [global::System.Runtime.InteropServices.Optional] uint* pUnitsLength, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Foundation.PSTR szDescription, [global::System.Runtime.InteropServices.Optional] uint* pDescriptionLength);

        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
        unsafe Windows.Win32.Foundation.HRESULT CheckFeatureSupport(Windows.Win32.Graphics.Direct3D11.D3D11_FEATURE Feature, void* pFeatureSupportData, uint FeatureSupportDataSize);

        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
        unsafe Windows.Win32.Foundation.HRESULT GetPrivateData(global::System.Guid* guid, uint* pDataSize, [global::System.Runtime.InteropServices.Optional] void* pData);

        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
        unsafe Windows.Win32.Foundation.HRESULT SetPrivateData(global::System.Guid* guid, uint DataSize, [global::System.Runtime.InteropServices.Optional] void* pData);

        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
        unsafe Windows.Win32.Foundation.HRESULT SetPrivateDataInterface(global::System.Guid* guid, [global::System.Runtime.InteropServices.Optional] Windows.Win32.System.Com.IUnknown* pData);

        /// <summary>
        /// Returns a value type rather than an HRESULT, which is why its entry point uses FailFast
        /// for errors.
        /// </summary>
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
        Windows.Win32.Graphics.Direct3D.D3D_FEATURE_LEVEL GetFeatureLevel();

        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
        uint GetCreationFlags();

        /// <summary>
        /// Returns an HRESULT as its actual result, so errors and the result share the same return
        /// value.
        /// </summary>
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
        Windows.Win32.Foundation.HRESULT GetDeviceRemovedReason();

        /// <summary>
        /// Delivers the context only through the out pointer; there is no status return.
        /// </summary>
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
        unsafe void GetImmediateContext(Windows.Win32.Graphics.Direct3D11.ID3D11DeviceContext** ppImmediateContext);

        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
        Windows.Win32.Foundation.HRESULT SetExceptionMode(uint RaiseFlags);

        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
        uint GetExceptionMode();
    }

    /// <summary>
    /// The native function-pointer table in slot order. Native code calls by offset, so moving,
    /// inserting or removing a field changes which method every later slot reaches. It has 43
    /// fields: three IUnknown slots followed by the 40 device methods.
    /// </summary>
    internal struct Vtbl
    {
        /// <summary>
        /// The first three slots are the IUnknown methods that every COM interface begins with; the
        /// suffix number on each field is its one-based slot position.
        /// </summary>
        internal unsafe delegate* unmanaged[Stdcall]<ID3D11Device*, global::System.Guid*, void**, Windows.Win32.Foundation.HRESULT> QueryInterface_1;
        internal unsafe delegate* unmanaged[Stdcall]<ID3D11Device*, uint> AddRef_2;
        internal unsafe delegate* unmanaged[Stdcall]<ID3D11Device*, uint> Release_3;
        /// <summary>
        /// First device-specific slot; its signature matches the CreateBuffer entry point, with
        /// ID3D11Device* as the leading this-pointer.
        /// </summary>
        internal unsafe delegate* unmanaged[Stdcall]<ID3D11Device*, Windows.Win32.Graphics.Direct3D11.D3D11_BUFFER_DESC*, Windows.Win32.Graphics.Direct3D11.D3D11_SUBRESOURCE_DATA*, Windows.Win32.Graphics.Direct3D11.ID3D11Buffer**, Windows.Win32.Foundation.HRESULT> CreateBuffer_4;
        internal unsafe delegate* unmanaged[Stdcall]<ID3D11Device*, Windows.Win32.Graphics.Direct3D11.D3D11_TEXTURE1D_DESC*, Windows.Win32.Graphics.Direct3D11.D3D11_SUBRESOURCE_DATA*, Windows.Win32.Graphics.Direct3D11.ID3D11Texture1D**, Windows.Win32.Foundation.HRESULT> CreateTexture1D_5;
        internal unsafe delegate* unmanaged[Stdcall]<ID3D11Device*, Windows.Win32.Graphics.Direct3D11.D3D11_TEXTURE2D_DESC*, Windows.Win32.Graphics.Direct3D11.D3D11_SUBRESOURCE_DATA*, Windows.Win32.Graphics.Direct3D11.ID3D11Texture2D**, Windows.Win32.Foundation.HRESULT> CreateTexture2D_6;
        internal unsafe delegate* unmanaged[Stdcall]<ID3D11Device*, Windows.Win32.Graphics.Direct3D11.D3D11_TEXTURE3D_DESC*, Windows.Win32.Graphics.Direct3D11.D3D11_SUBRESOURCE_DATA*, Windows.Win32.Graphics.Direct3D11.ID3D11Texture3D**, Windows.Win32.Foundation.HRESULT> CreateTexture3D_7;
        internal unsafe delegate* unmanaged[Stdcall]<ID3D11Device*, Windows.Win32.Graphics.Direct3D11.ID3D11Resource*, Windows.Win32.Graphics.Direct3D11.D3D11_SHADER_RESOURCE_VIEW_DESC*, Windows.Win32.Graphics.Direct3D11.ID3D11ShaderResourceView**, Windows.Win32.Foundation.HRESULT> CreateShaderResourceView_8;
        internal unsafe delegate* unmanaged[Stdcall]<ID3D11Device*, Windows.Win32.Graphics.Direct3D11.ID3D11Resource*, Windows.Win32.Graphics.Direct3D11.D3D11_UNORDERED_ACCESS_VIEW_DESC*, Windows.Win32.Graphics.Direct3D11.ID3D11UnorderedAccessView**, Windows.Win32.Foundation.HRESULT> CreateUnorderedAccessView_9;
        internal unsafe delegate* unmanaged[Stdcall]<ID3D11Device*, Windows.Win32.Graphics.Direct3D11.ID3D11Resource*, Windows.Win32.Graphics.Direct3D11.D3D11_RENDER_TARGET_VIEW_DESC*, Windows.Win32.Graphics.Direct3D11.ID3D11RenderTargetView**, Windows.Win32.Foundation.HRESULT> CreateRenderTargetView_10;
        internal unsafe delegate* unmanaged[Stdcall]<ID3D11Device*, Windows.Win32.Graphics.Direct3D11.ID3D11Resource*, Windows.Win32.Graphics.Direct3D11.D3D11_DEPTH_STENCIL_VIEW_DESC*, Windows.Win32.Graphics.Direct3D11.ID3D11DepthStencilView**, Windows.Win32.Foundation.HRESULT> CreateDepthStencilView_11;
        internal unsafe delegate* unmanaged[Stdcall]<ID3D11Device*, Windows.Win32.Graphics.Direct3D11.D3D11_INPUT_ELEMENT_DESC*, uint, void*, nuint, Windows.Win32.Graphics.Direct3D11.ID3D11InputLayout**, Windows.Win32.Foundation.HRESULT> CreateInputLayout_12;
        internal unsafe delegate* unmanaged[Stdcall]<ID3D11Device*, void*, nuint, Windows.Win32.Graphics.Direct3D11.ID3D11ClassLinkage*, Windows.Win32.Graphics.Direct3D11.ID3D11VertexShader**, Windows.Win32.Foundation.HRESULT> CreateVertexShader_13;
        internal unsafe delegate* unmanaged[Stdcall]<ID3D11Device*, void*, nuint, Windows.Win32.Graphics.Direct3D11.ID3D11ClassLinkage*, Windows.Win32.Graphics.Direct3D11.ID3D11GeometryShader**, Windows.Win32.Foundation.HRESULT> CreateGeometryShader_14;
        /// <summary>
        /// The stream-output slot carries ten arguments; its parameter order must match both the
        /// entry point and the Interface declaration exactly.
        /// </summary>
        internal unsafe delegate* unmanaged[Stdcall]<ID3D11Device*, void*, nuint, Windows.Win32.Graphics.Direct3D11.D3D11_SO_DECLARATION_ENTRY*, uint, uint*, uint, uint, Windows.Win32.Graphics.Direct3D11.ID3D11ClassLinkage*, Windows.Win32.Graphics.Direct3D11.ID3D11GeometryShader**, Windows.Win32.Foundation.HRESULT> CreateGeometryShaderWithStreamOutput_15;
        internal unsafe delegate* unmanaged[Stdcall]<ID3D11Device*, void*, nuint, Windows.Win32.Graphics.Direct3D11.ID3D11ClassLinkage*, Windows.Win32.Graphics.Direct3D11.ID3D11PixelShader**, Windows.Win32.Foundation.HRESULT> CreatePixelShader_16;
        internal unsafe delegate* unmanaged[Stdcall]<ID3D11Device*, void*, nuint, Windows.Win32.Graphics.Direct3D11.ID3D11ClassLinkage*, Windows.Win32.Graphics.Direct3D11.ID3D11HullShader**, Windows.Win32.Foundation.HRESULT> CreateHullShader_17;
        internal unsafe delegate* unmanaged[Stdcall]<ID3D11Device*, void*, nuint, Windows.Win32.Graphics.Direct3D11.ID3D11ClassLinkage*, Windows.Win32.Graphics.Direct3D11.ID3D11DomainShader**, Windows.Win32.Foundation.HRESULT> CreateDomainShader_18;
        internal unsafe delegate* unmanaged[Stdcall]<ID3D11Device*, void*, nuint, Windows.Win32.Graphics.Direct3D11.ID3D11ClassLinkage*, Windows.Win32.Graphics.Direct3D11.ID3D11ComputeShader**, Windows.Win32.Foundation.HRESULT> CreateComputeShader_19;
        internal unsafe delegate* unmanaged[Stdcall]<ID3D11Device*, Windows.Win32.Graphics.Direct3D11.ID3D11ClassLinkage**, Windows.Win32.Foundation.HRESULT> CreateClassLinkage_20;
        internal unsafe delegate* unmanaged[Stdcall]<ID3D11Device*, Windows.Win32.Graphics.Direct3D11.D3D11_BLEND_DESC*, Windows.Win32.Graphics.Direct3D11.ID3D11BlendState**, Windows.Win32.Foundation.HRESULT> CreateBlendState_21;
        internal unsafe delegate* unmanaged[Stdcall]<ID3D11Device*, Windows.Win32.Graphics.Direct3D11.D3D11_DEPTH_STENCIL_DESC*, Windows.Win32.Graphics.Direct3D11.ID3D11DepthStencilState**, Windows.Win32.Foundation.HRESULT> CreateDepthStencilState_22;
        internal unsafe delegate* unmanaged[Stdcall]<ID3D11Device*, Windows.Win32.Graphics.Direct3D11.D3D11_RASTERIZER_DESC*, Windows.Win32.Graphics.Direct3D11.ID3D11RasterizerState**, Windows.Win32.Foundation.HRESULT> CreateRasterizerState_23;
        internal unsafe delegate* unmanaged[Stdcall]<ID3D11Device*, Windows.Win32.Graphics.Direct3D11.D3D11_SAMPLER_DESC*, Windows.Win32.Graphics.Direct3D11.ID3D11SamplerState**, Windows.Win32.Foundation.HRESULT> CreateSamplerState_24;
        internal unsafe delegate* unmanaged[Stdcall]<ID3D11Device*, Windows.Win32.Graphics.Direct3D11.D3D11_QUERY_DESC*, Windows.Win32.Graphics.Direct3D11.ID3D11Query**, Windows.Win32.Foundation.HRESULT> CreateQuery_25;
        internal unsafe delegate* unmanaged[Stdcall]<ID3D11Device*, Windows.Win32.Graphics.Direct3D11.D3D11_QUERY_DESC*, Windows.Win32.Graphics.Direct3D11.ID3D11Predicate**, Windows.Win32.Foundation.HRESULT> CreatePredicate_26;
        internal unsafe delegate* unmanaged[Stdcall]<ID3D11Device*, Windows.Win32.Graphics.Direct3D11.D3D11_COUNTER_DESC*, Windows.Win32.Graphics.Direct3D11.ID3D11Counter**, Windows.Win32.Foundation.HRESULT> CreateCounter_27;
        internal unsafe delegate* unmanaged[Stdcall]<ID3D11Device*, uint, Windows.Win32.Graphics.Direct3D11.ID3D11DeviceContext**, Windows.Win32.Foundation.HRESULT> CreateDeferredContext_28;
        internal unsafe delegate* unmanaged[Stdcall]<ID3D11Device*, Windows.Win32.Foundation.HANDLE, global::System.Guid*, void**, Windows.Win32.Foundation.HRESULT> OpenSharedResource_29;
        internal unsafe delegate* unmanaged[Stdcall]<ID3D11Device*, Windows.Win32.Graphics.Dxgi.Common.DXGI_FORMAT, uint*, Windows.Win32.Foundation.HRESULT> CheckFormatSupport_30;
        internal unsafe delegate* unmanaged[Stdcall]<ID3D11Device*, Windows.Win32.Graphics.Dxgi.Common.DXGI_FORMAT, uint, uint*, Windows.Win32.Foundation.HRESULT> CheckMultisampleQualityLevels_31;
        /// <summary>
        /// Declared with a void return, matching the entry point that has to fail fast on errors.
        /// </summary>
        internal unsafe delegate* unmanaged[Stdcall]<ID3D11Device*, Windows.Win32.Graphics.Direct3D11.D3D11_COUNTER_INFO*, void> CheckCounterInfo_32;
        internal unsafe delegate* unmanaged[Stdcall]<ID3D11Device*, Windows.Win32.Graphics.Direct3D11.D3D11_COUNTER_DESC*, Windows.Win32.Graphics.Direct3D11.D3D11_COUNTER_TYPE*, uint*, Windows.Win32.Foundation.PSTR, uint*, Windows.Win32.Foundation.PSTR, uint*, Windows.Win32.Foundation.PSTR, uint*, Windows.Win32.Foundation.HRESULT> CheckCounter_33;
        internal unsafe delegate* unmanaged[Stdcall]<ID3D11Device*, Windows.Win32.Graphics.Direct3D11.D3D11_FEATURE, void*, uint, Windows.Win32.Foundation.HRESULT> CheckFeatureSupport_34;
        internal unsafe delegate* unmanaged[Stdcall]<ID3D11Device*, global::System.Guid*, uint*, void*, Windows.Win32.Foundation.HRESULT> GetPrivateData_35;
        internal unsafe delegate* unmanaged[Stdcall]<ID3D11Device*, global::System.Guid*, uint, void*, Windows.Win32.Foundation.HRESULT> SetPrivateData_36;
        internal unsafe delegate* unmanaged[Stdcall]<ID3D11Device*, global::System.Guid*, Windows.Win32.System.Com.IUnknown*, Windows.Win32.Foundation.HRESULT> SetPrivateDataInterface_37;
        /// <summary>
        /// Returns the feature level directly, with no HRESULT wrapper.
        /// </summary>
        internal unsafe delegate* unmanaged[Stdcall]<ID3D11Device*, Windows.Win32.Graphics.Direct3D.D3D_FEATURE_LEVEL> GetFeatureLevel_38;
        internal unsafe delegate* unmanaged[Stdcall]<ID3D11Device*, uint> GetCreationFlags_39;
        internal unsafe delegate* unmanaged[Stdcall]<ID3D11Device*, Windows.Win32.Foundation.HRESULT> GetDeviceRemovedReason_40;
        internal unsafe delegate* unmanaged[Stdcall]<ID3D11Device*, Windows.Win32.Graphics.Direct3D11.ID3D11DeviceContext**, void> GetImmediateContext_41;
        internal unsafe delegate* unmanaged[Stdcall]<ID3D11Device*, uint, Windows.Win32.Foundation.HRESULT> SetExceptionMode_42;
        /// <summary>
        /// Last slot; the table ends here.
        /// </summary>
        internal unsafe delegate* unmanaged[Stdcall]<ID3D11Device*, uint> GetExceptionMode_43;
    }
}
#pragma warning restore CS8981
