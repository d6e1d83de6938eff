/*
 * Wraps the pointer-based methods of the Direct3D 11 device interface in overloads that take spans
 * and `in`, `out` and `ref` arguments. Each overload pins its managed arguments with `fixed`,
 * derives any element or byte count from a span's `Length`, and forwards to the raw interface
 * method. It returns that method's HRESULT unchanged. Most create methods come in pairs: one
 * forwards the caller's optional output pointer, and the other passes null in its place. Nothing
 * is stored between calls, and every pin ends when the forwarded call returns, so no pointer taken
 * here may be kept afterwards.
 */
#pragma warning disable
#nullable enable
namespace Windows.Win32;

/// <summary>
/// The class is static and unsafe because every member takes addresses of pinned data. Each method
/// extends `ID3D11Device.Interface`, so it is called like an instance method on a device.
/// </summary>
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
internal static unsafe class Graphics_Direct3D11_ID3D11Device_Extensions
{
    /// <inheritdoc cref="ID3D11Device.CreateInputLayout(D3D11_INPUT_ELEMENT_DESC*, uint, void*, nuint, ID3D11InputLayout**)" />
    [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
    internal static Windows.Win32.Foundation.HRESULT CreateInputLayout(this Windows.Win32.Graphics.Direct3D11.ID3D11Device.Interface @this, global::System.ReadOnlySpan<Windows.Win32.Graphics.Direct3D11.D3D11_INPUT_ELEMENT_DESC> pInputElementDescs, void* pShaderBytecodeWithInputSignature, nuint BytecodeLength, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Graphics.Direct3D11.ID3D11InputLayout** ppInputLayout)
    {
        // Pins the span so its elements cannot move while the native call reads them. An empty
        // span pins to a null pointer, which is then paired with a count of zero.
        fixed (Windows.Win32.Graphics.Direct3D11.D3D11_INPUT_ELEMENT_DESC* pInputElementDescs2 = pInputElementDescs)
        {
            // The count comes from the same span that was pinned, so the pointer and the count
            // cannot disagree. For example, a span of three element descriptors gives 3. The cast
            // to uint keeps the value because a span length is never negative.
            return @this.CreateInputLayout(pInputElementDescs2, (uint)(pInputElementDescs.Length), pShaderBytecodeWithInputSignature, BytecodeLength, ppInputLayout);
        }
    }

    /// <inheritdoc cref="ID3D11Device.CreateInputLayout(D3D11_INPUT_ELEMENT_DESC*, uint, void*, nuint, ID3D11InputLayout**)" />
    internal static Windows.Win32.Foundation.HRESULT CreateInputLayout(this Windows.Win32.Graphics.Direct3D11.ID3D11Device.Interface @this, global::System.ReadOnlySpan<Windows.Win32.Graphics.Direct3D11.D3D11_INPUT_ELEMENT_DESC> pInputElementDescs, void* pShaderBytecodeWithInputSignature, nuint BytecodeLength)
    {
        // Same pinning as the overload above; only the output argument differs.
        fixed (Windows.Win32.Graphics.Direct3D11.D3D11_INPUT_ELEMENT_DESC* pInputElementDescs2 = pInputElementDescs)
        {
            // Passes null for the output, so this overload never receives a layout object and
            // returns only the HRESULT.
            return @this.CreateInputLayout(pInputElementDescs2, (uint)(pInputElementDescs.Length), pShaderBytecodeWithInputSignature, BytecodeLength, null);
        }
    }

    /// <inheritdoc cref="ID3D11Device.CreateVertexShader(void*, nuint, in ID3D11ClassLinkage, ID3D11VertexShader**)" />
    [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
    internal static Windows.Win32.Foundation.HRESULT CreateVertexShader(this Windows.Win32.Graphics.Direct3D11.ID3D11Device.Interface @this, void* pShaderBytecode, nuint BytecodeLength, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Graphics.Direct3D11.ID3D11ClassLinkage* pClassLinkage) => @this.CreateVertexShader(pShaderBytecode, BytecodeLength, pClassLinkage, null);

    /// <inheritdoc cref="ID3D11Device.CreateGeometryShader(void*, nuint, in ID3D11ClassLinkage, ID3D11GeometryShader**)" />
    [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
    internal static Windows.Win32.Foundation.HRESULT CreateGeometryShader(this Windows.Win32.Graphics.Direct3D11.ID3D11Device.Interface @this, void* pShaderBytecode, nuint BytecodeLength, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Graphics.Direct3D11.ID3D11ClassLinkage* pClassLinkage) => @this.CreateGeometryShader(pShaderBytecode, BytecodeLength, pClassLinkage, null);

    /// <inheritdoc cref="ID3D11Device.CreateGeometryShaderWithStreamOutput(void*, nuint, D3D11_SO_DECLARATION_ENTRY*, uint, uint*, uint, uint, in ID3D11ClassLinkage, ID3D11GeometryShader**)" />
    internal static Windows.Win32.Foundation.HRESULT CreateGeometryShaderWithStreamOutput(this Windows.Win32.Graphics.Direct3D11.ID3D11Device.Interface @this, void* pShaderBytecode, nuint BytecodeLength, [global::System.Runtime.InteropServices.Optional] global::System.ReadOnlySpan<Windows.Win32.Graphics.Direct3D11.D3D11_SO_DECLARATION_ENTRY> pSODeclaration, [global::System.Runtime.InteropServices.Optional] global::System.ReadOnlySpan<uint> pBufferStrides, uint RasterizedStream, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Graphics.Direct3D11.ID3D11ClassLinkage* pClassLinkage, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Graphics.Direct3D11.ID3D11GeometryShader** ppGeometryShader)
    {
        // The strides are pinned outside the declarations. Both pins end together when the call
        // returns. A defaulted or empty optional span pins to null with a length of zero.
        fixed (uint* pBufferStrides2 = pBufferStrides)
        {
            fixed (Windows.Win32.Graphics.Direct3D11.D3D11_SO_DECLARATION_ENTRY* pSODeclaration2 = pSODeclaration)
            {
                // Each count comes from its own span. With three declaration entries and strides
                // {32, 16}, the native method receives 3 and 2. `RasterizedStream` and the class
                // linkage pointer pass through untouched.
                return @this.CreateGeometryShaderWithStreamOutput(pShaderBytecode, BytecodeLength, pSODeclaration2, (uint)(pSODeclaration.Length), pBufferStrides2, (uint)(pBufferStrides.Length), RasterizedStream, pClassLinkage, ppGeometryShader);
            }
        }
    }

    /// <inheritdoc cref="ID3D11Device.CreateGeometryShaderWithStreamOutput(void*, nuint, D3D11_SO_DECLARATION_ENTRY*, uint, uint*, uint, uint, in ID3D11ClassLinkage, ID3D11GeometryShader**)" />
    internal static Windows.Win32.Foundation.HRESULT CreateGeometryShaderWithStreamOutput(this Windows.Win32.Graphics.Direct3D11.ID3D11Device.Interface @this, void* pShaderBytecode, nuint BytecodeLength, [global::System.Runtime.InteropServices.Optional] global::System.ReadOnlySpan<Windows.Win32.Graphics.Direct3D11.D3D11_SO_DECLARATION_ENTRY> pSODeclaration, [global::System.Runtime.InteropServices.Optional] global::System.ReadOnlySpan<uint> pBufferStrides, uint RasterizedStream, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Graphics.Direct3D11.ID3D11ClassLinkage* pClassLinkage)
    {
        fixed (uint* pBufferStrides2 = pBufferStrides)
        {
            fixed (Windows.Win32.Graphics.Direct3D11.D3D11_SO_DECLARATION_ENTRY* pSODeclaration2 = pSODeclaration)
            {
                // Identical to the overload above except that null goes in place of the output
                // shader pointer, so no shader object comes back to the caller.
                return @this.CreateGeometryShaderWithStreamOutput(pShaderBytecode, BytecodeLength, pSODeclaration2, (uint)(pSODeclaration.Length), pBufferStrides2, (uint)(pBufferStrides.Length), RasterizedStream, pClassLinkage, null);
            }
        }
    }

    /// <inheritdoc cref="ID3D11Device.CreatePixelShader(void*, nuint, in ID3D11ClassLinkage, ID3D11PixelShader**)" />
    [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
    internal static Windows.Win32.Foundation.HRESULT CreatePixelShader(this Windows.Win32.Graphics.Direct3D11.ID3D11Device.Interface @this, void* pShaderBytecode, nuint BytecodeLength, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Graphics.Direct3D11.ID3D11ClassLinkage* pClassLinkage) => @this.CreatePixelShader(pShaderBytecode, BytecodeLength, pClassLinkage, null);

    /// <inheritdoc cref="ID3D11Device.CreateHullShader(void*, nuint, in ID3D11ClassLinkage, ID3D11HullShader**)" />
    [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
    internal static Windows.Win32.Foundation.HRESULT CreateHullShader(this Windows.Win32.Graphics.Direct3D11.ID3D11Device.Interface @this, void* pShaderBytecode, nuint BytecodeLength, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Graphics.Direct3D11.ID3D11ClassLinkage* pClassLinkage) => @this.CreateHullShader(pShaderBytecode, BytecodeLength, pClassLinkage, null);

    /// <inheritdoc cref="ID3D11Device.CreateDomainShader(void*, nuint, in ID3D11ClassLinkage, ID3D11DomainShader**)" />
    [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
    internal static Windows.Win32.Foundation.HRESULT CreateDomainShader(this Windows.Win32.Graphics.Direct3D11.ID3D11Device.Interface @this, void* pShaderBytecode, nuint BytecodeLength, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Graphics.Direct3D11.ID3D11ClassLinkage* pClassLinkage) => @this.CreateDomainShader(pShaderBytecode, BytecodeLength, pClassLinkage, null);

    /// <inheritdoc cref="ID3D11Device.CreateComputeShader(void*, nuint, in ID3D11ClassLinkage, ID3D11ComputeShader**)" />
    [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
    internal static Windows.Win32.Foundation.HRESULT CreateComputeShader(this Windows.Win32.Graphics.Direct3D11.ID3D11Device.Interface @this, void* pShaderBytecode, nuint BytecodeLength, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Graphics.Direct3D11.ID3D11ClassLinkage* pClassLinkage) => @this.CreateComputeShader(pShaderBytecode, BytecodeLength, pClassLinkage, null);

    /// <inheritdoc cref="ID3D11Device.CreateBlendState(D3D11_BLEND_DESC*, ID3D11BlendState**)" />
    internal static Windows.Win32.Foundation.HRESULT CreateBlendState(this Windows.Win32.Graphics.Direct3D11.ID3D11Device.Interface @this, in Windows.Win32.Graphics.Direct3D11.D3D11_BLEND_DESC pBlendStateDesc, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Graphics.Direct3D11.ID3D11BlendState** ppBlendState)
    {
        // Takes the address of the caller's `in` argument and pins it. The native method can read
        // the description through this pointer only while the `fixed` block is open.
        fixed (Windows.Win32.Graphics.Direct3D11.D3D11_BLEND_DESC* pBlendStateDesc2 = &pBlendStateDesc)
        {
            // Forwards the caller's output pointer as given. It may be null because the parameter
            // is marked optional.
            return @this.CreateBlendState(pBlendStateDesc2, ppBlendState);
        }
    }

    /// <inheritdoc cref="ID3D11Device.CreateBlendState(D3D11_BLEND_DESC*, ID3D11BlendState**)" />
    [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
    internal static Windows.Win32.Foundation.HRESULT CreateBlendState(this Windows.Win32.Graphics.Direct3D11.ID3D11Device.Interface @this, in Windows.Win32.Graphics.Direct3D11.D3D11_BLEND_DESC pBlendStateDesc)
    {
        // Pins the description exactly as the overload above does.
        fixed (Windows.Win32.Graphics.Direct3D11.D3D11_BLEND_DESC* pBlendStateDesc2 = &pBlendStateDesc)
        {
            // Passes null for the output, so only the HRESULT comes back. The priority attribute
            // on this overload makes the compiler choose it when another candidate would fit a
            // call equally well.
            return @this.CreateBlendState(pBlendStateDesc2, null);
        }
    }

    /// <inheritdoc cref="ID3D11Device.CreateDepthStencilState(D3D11_DEPTH_STENCIL_DESC*, ID3D11DepthStencilState**)" />
    internal static Windows.Win32.Foundation.HRESULT CreateDepthStencilState(this Windows.Win32.Graphics.Direct3D11.ID3D11Device.Interface @this, in Windows.Win32.Graphics.Direct3D11.D3D11_DEPTH_STENCIL_DESC pDepthStencilDesc, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Graphics.Direct3D11.ID3D11DepthStencilState** ppDepthStencilState)
    {
        fixed (Windows.Win32.Graphics.Direct3D11.D3D11_DEPTH_STENCIL_DESC* pDepthStencilDesc2 = &pDepthStencilDesc)
        {
            // Same pin-and-forward pattern as `CreateBlendState`. The depth-stencil description is
            // read only during this call.
            return @this.CreateDepthStencilState(pDepthStencilDesc2, ppDepthStencilState);
        }
    }

    /// <inheritdoc cref="ID3D11Device.CreateDepthStencilState(D3D11_DEPTH_STENCIL_DESC*, ID3D11DepthStencilState**)" />
    [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
    internal static Windows.Win32.Foundation.HRESULT CreateDepthStencilState(this Windows.Win32.Graphics.Direct3D11.ID3D11Device.Interface @this, in Windows.Win32.Graphics.Direct3D11.D3D11_DEPTH_STENCIL_DESC pDepthStencilDesc)
    {
        fixed (Windows.Win32.Graphics.Direct3D11.D3D11_DEPTH_STENCIL_DESC* pDepthStencilDesc2 = &pDepthStencilDesc)
        {
            // Null output pointer, so no state object is returned to the caller.
            return @this.CreateDepthStencilState(pDepthStencilDesc2, null);
        }
    }

    /// <inheritdoc cref="ID3D11Device.CreateRasterizerState(D3D11_RASTERIZER_DESC*, ID3D11RasterizerState**)" />
    internal static Windows.Win32.Foundation.HRESULT CreateRasterizerState(this Windows.Win32.Graphics.Direct3D11.ID3D11Device.Interface @this, in Windows.Win32.Graphics.Direct3D11.D3D11_RASTERIZER_DESC pRasterizerDesc, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Graphics.Direct3D11.ID3D11RasterizerState** ppRasterizerState)
    {
        fixed (Windows.Win32.Graphics.Direct3D11.D3D11_RASTERIZER_DESC* pRasterizerDesc2 = &pRasterizerDesc)
        {
            // The rasterizer description pointer is valid only inside this `fixed` block, and the
            // native call is the only use made of it.
            return @this.CreateRasterizerState(pRasterizerDesc2, ppRasterizerState);
        }
    }

    /// <inheritdoc cref="ID3D11Device.CreateRasterizerState(D3D11_RASTERIZER_DESC*, ID3D11RasterizerState**)" />
    [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
    internal static Windows.Win32.Foundation.HRESULT CreateRasterizerState(this Windows.Win32.Graphics.Direct3D11.ID3D11Device.Interface @this, in Windows.Win32.Graphics.Direct3D11.D3D11_RASTERIZER_DESC pRasterizerDesc)
    {
        fixed (Windows.Win32.Graphics.Direct3D11.D3D11_RASTERIZER_DESC* pRasterizerDesc2 = &pRasterizerDesc)
        {
            // Null output pointer; the HRESULT alone reports the outcome.
            return @this.CreateRasterizerState(pRasterizerDesc2, null);
        }
    }

    /// <inheritdoc cref="ID3D11Device.CreateSamplerState(D3D11_SAMPLER_DESC*, ID3D11SamplerState**)" />
    internal static Windows.Win32.Foundation.HRESULT CreateSamplerState(this Windows.Win32.Graphics.Direct3D11.ID3D11Device.Interface @this, in Windows.Win32.Graphics.Direct3D11.D3D11_SAMPLER_DESC pSamplerDesc, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Graphics.Direct3D11.ID3D11SamplerState** ppSamplerState)
    {
        fixed (Windows.Win32.Graphics.Direct3D11.D3D11_SAMPLER_DESC* pSamplerDesc2 = &pSamplerDesc)
        {
            // The sampler description is pinned for the call, and the caller's optional output
            // pointer is forwarded unchanged.
            return @this.CreateSamplerState(pSamplerDesc2, ppSamplerState);
        }
    }

    /// <inheritdoc cref="ID3D11Device.CreateSamplerState(D3D11_SAMPLER_DESC*, ID3D11SamplerState**)" />
    [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
    internal static Windows.Win32.Foundation.HRESULT CreateSamplerState(this Windows.Win32.Graphics.Direct3D11.ID3D11Device.Interface @this, in Windows.Win32.Graphics.Direct3D11.D3D11_SAMPLER_DESC pSamplerDesc)
    {
        fixed (Windows.Win32.Graphics.Direct3D11.D3D11_SAMPLER_DESC* pSamplerDesc2 = &pSamplerDesc)
        {
            // Null output pointer, as in the other single-argument create overloads.
            return @this.CreateSamplerState(pSamplerDesc2, null);
        }
    }

    /// <inheritdoc cref="ID3D11Device.CreateQuery(D3D11_QUERY_DESC*, ID3D11Query**)" />
    internal static Windows.Win32.Foundation.HRESULT CreateQuery(this Windows.Win32.Graphics.Direct3D11.ID3D11Device.Interface @this, in Windows.Win32.Graphics.Direct3D11.D3D11_QUERY_DESC pQueryDesc, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Graphics.Direct3D11.ID3D11Query** ppQuery)
    {
        fixed (Windows.Win32.Graphics.Direct3D11.D3D11_QUERY_DESC* pQueryDesc2 = &pQueryDesc)
        {
            // Forwards the pinned query description together with the caller's output pointer,
            // which may be null.
            return @this.CreateQuery(pQueryDesc2, ppQuery);
        }
    }

    /// <inheritdoc cref="ID3D11Device.CreateQuery(D3D11_QUERY_DESC*, ID3D11Query**)" />
    [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
    internal static Windows.Win32.Foundation.HRESULT CreateQuery(this Windows.Win32.Graphics.Direct3D11.ID3D11Device.Interface @this, in Windows.Win32.Graphics.Direct3D11.D3D11_QUERY_DESC pQueryDesc)
    {
        fixed (Windows.Win32.Graphics.Direct3D11.D3D11_QUERY_DESC* pQueryDesc2 = &pQueryDesc)
        {
            // Null output pointer, so no query object is produced for the caller.
            return @this.CreateQuery(pQueryDesc2, null);
        }
    }

    /// <inheritdoc cref="ID3D11Device.CreatePredicate(D3D11_QUERY_DESC*, ID3D11Predicate**)" />
    internal static Windows.Win32.Foundation.HRESULT CreatePredicate(this Windows.Win32.Graphics.Direct3D11.ID3D11Device.Interface @this, in Windows.Win32.Graphics.Direct3D11.D3D11_QUERY_DESC pPredicateDesc, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Graphics.Direct3D11.ID3D11Predicate** ppPredicate)
    {
        // Predicates reuse `D3D11_QUERY_DESC`, so this method pins the same struct type that
        // `CreateQuery` pins.
        fixed (Windows.Win32.Graphics.Direct3D11.D3D11_QUERY_DESC* pPredicateDesc2 = &pPredicateDesc)
        {
            return @this.CreatePredicate(pPredicateDesc2, ppPredicate);
        }
    }

    /// <inheritdoc cref="ID3D11Device.CreatePredicate(D3D11_QUERY_DESC*, ID3D11Predicate**)" />
    [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
    internal static Windows.Win32.Foundation.HRESULT CreatePredicate(this Windows.Win32.Graphics.Direct3D11.ID3D11Device.Interface @this, in Windows.Win32.Graphics.Direct3D11.D3D11_QUERY_DESC pPredicateDesc)
    {
        fixed (Windows.Win32.Graphics.Direct3D11.D3D11_QUERY_DESC* pPredicateDesc2 = &pPredicateDesc)
        {
            // Null output pointer; the returned HRESULT is the only result.
            return @this.CreatePredicate(pPredicateDesc2, null);
        }
    }

    /// <inheritdoc cref="ID3D11Device.CreateCounter(D3D11_COUNTER_DESC*, ID3D11Counter**)" />
    internal static Windows.Win32.Foundation.HRESULT CreateCounter(this Windows.Win32.Graphics.Direct3D11.ID3D11Device.Interface @this, in Windows.Win32.Graphics.Direct3D11.D3D11_COUNTER_DESC pCounterDesc, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Graphics.Direct3D11.ID3D11Counter** ppCounter)
    {
        fixed (Windows.Win32.Graphics.Direct3D11.D3D11_COUNTER_DESC* pCounterDesc2 = &pCounterDesc)
        {
            // The counter description is pinned for the call, and the caller's output pointer is
            // forwarded as given.
            return @this.CreateCounter(pCounterDesc2, ppCounter);
        }
    }

    /// <inheritdoc cref="ID3D11Device.CreateCounter(D3D11_COUNTER_DESC*, ID3D11Counter**)" />
    [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
    internal static Windows.Win32.Foundation.HRESULT CreateCounter(this Windows.Win32.Graphics.Direct3D11.ID3D11Device.Interface @this, in Windows.Win32.Graphics.Direct3D11.D3D11_COUNTER_DESC pCounterDesc)
    {
        fixed (Windows.Win32.Graphics.Direct3D11.D3D11_COUNTER_DESC* pCounterDesc2 = &pCounterDesc)
        {
            // Null output pointer, so no counter object is returned.
            return @this.CreateCounter(pCounterDesc2, null);
        }
    }

    /// <inheritdoc cref="ID3D11Device.CreateDeferredContext(uint, ID3D11DeviceContext**)" />
    [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
    internal static Windows.Win32.Foundation.HRESULT CreateDeferredContext(this Windows.Win32.Graphics.Direct3D11.ID3D11Device.Interface @this, uint ContextFlags) => @this.CreateDeferredContext(ContextFlags, null);

    /// <inheritdoc cref="ID3D11Device.OpenSharedResource(void*, in Guid, void**)" />
    [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
    internal static Windows.Win32.Foundation.HRESULT OpenSharedResource<T>(this Windows.Win32.Graphics.Direct3D11.ID3D11Device.Interface @this, Windows.Win32.Foundation.HANDLE hResource, out T* ppResource) where T : unmanaged
    {
        // The requested interface ID comes from `T`'s type GUID, so `T` chooses both the interface
        // asked for and the pointer type handed back.
        global::System.Guid __f_riid = typeof(T).GUID;
        // A local `void*` receives the result because an `out T*` cannot be passed directly where
        // the native method expects `void**`.
        void* __f_ppResource_0;
        // Passes the addresses of the two locals. Both live on the stack, so they need no `fixed`.
        Windows.Win32.Foundation.HRESULT __result = @this.OpenSharedResource(hResource, &__f_riid, &__f_ppResource_0);
        // Cast and assigned to `ppResource` before the HRESULT is returned, whatever that HRESULT
        // is.
        ppResource = (T*)__f_ppResource_0;
        return __result;
    }

    /// <inheritdoc cref="ID3D11Device.CheckFormatSupport(DXGI_FORMAT, uint*)" />
    internal static Windows.Win32.Foundation.HRESULT CheckFormatSupport(this Windows.Win32.Graphics.Direct3D11.ID3D11Device.Interface @this, Windows.Win32.Graphics.Dxgi.Common.DXGI_FORMAT Format, out uint pFormatSupport)
    {
        // Pins the caller's `out` variable so the native method writes the support flags through
        // its address.
        fixed (uint* pFormatSupport2 = &pFormatSupport)
        {
            return @this.CheckFormatSupport(Format, pFormatSupport2);
        }
    }

    /// <inheritdoc cref="ID3D11Device.CheckMultisampleQualityLevels(DXGI_FORMAT, uint, uint*)" />
    internal static Windows.Win32.Foundation.HRESULT CheckMultisampleQualityLevels(this Windows.Win32.Graphics.Direct3D11.ID3D11Device.Interface @this, Windows.Win32.Graphics.Dxgi.Common.DXGI_FORMAT Format, uint SampleCount, out uint pNumQualityLevels)
    {
        // `SampleCount` passes through as given, and the quality-level count is written through
        // the pinned address of the `out` variable.
        fixed (uint* pNumQualityLevels2 = &pNumQualityLevels)
        {
            return @this.CheckMultisampleQualityLevels(Format, SampleCount, pNumQualityLevels2);
        }
    }

    /// <inheritdoc cref="ID3D11Device.CheckCounterInfo(D3D11_COUNTER_INFO*)" />
    internal static void CheckCounterInfo(this Windows.Win32.Graphics.Direct3D11.ID3D11Device.Interface @this, out Windows.Win32.Graphics.Direct3D11.D3D11_COUNTER_INFO pCounterInfo)
    {
        // Returns nothing because the raw `CheckCounterInfo` has no HRESULT. The caller sees only
        // what is written into `pCounterInfo`.
        fixed (Windows.Win32.Graphics.Direct3D11.D3D11_COUNTER_INFO* pCounterInfo2 = &pCounterInfo)
        {
            @this.CheckCounterInfo(pCounterInfo2);
        }
    }

    /// <inheritdoc cref="ID3D11Device.CheckCounter(D3D11_COUNTER_DESC*, D3D11_COUNTER_TYPE*, uint*, PSTR, uint*, PSTR, uint*, PSTR, uint*)" />
    internal static Windows.Win32.Foundation.HRESULT CheckCounter(this Windows.Win32.Graphics.Direct3D11.ID3D11Device.Interface @this, in Windows.Win32.Graphics.Direct3D11.D3D11_COUNTER_DESC pDesc, out Windows.Win32.Graphics.Direct3D11.D3D11_COUNTER_TYPE pType, out uint pActiveCounters, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Foundation.PSTR szName, ref uint pNameLength, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Foundation.PSTR szUnits, ref uint pUnitsLength, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Foundation.PSTR szDescription, ref uint pDescriptionLength)
    {
        // Six arguments are pinned in nested blocks, one for each by-reference parameter, so every
        // address stays fixed for the single call at the center.
        fixed (uint* pDescriptionLength2 = &pDescriptionLength)
        {
            fixed (uint* pUnitsLength2 = &pUnitsLength)
            {
                // The three length arguments are `ref`, not `out`. The caller supplies a value,
                // and the native method may overwrite it through the same address.
                fixed (uint* pNameLength2 = &pNameLength)
                {
                    fixed (uint* pActiveCounters2 = &pActiveCounters)
                    {
                        fixed (Windows.Win32.Graphics.Direct3D11.D3D11_COUNTER_TYPE* pType2 = &pType)
                        {
                            fixed (Windows.Win32.Graphics.Direct3D11.D3D11_COUNTER_DESC* pDesc2 = &pDesc)
                            {
                                // Each string buffer travels with its own length pointer, in the
                                // order name, units, description. The buffers themselves are raw
                                // `PSTR` values and are forwarded without pinning.
                                return @this.CheckCounter(pDesc2, pType2, pActiveCounters2, szName, pNameLength2, szUnits, pUnitsLength2, szDescription, pDescriptionLength2);
                            }
                        }
                    }
                }
            }
        }
    }

    /// <inheritdoc cref="ID3D11Device.CheckCounter(D3D11_COUNTER_DESC*, D3D11_COUNTER_TYPE*, uint*, PSTR, uint*, PSTR, uint*, PSTR, uint*)" />
    internal static Windows.Win32.Foundation.HRESULT CheckCounter(this Windows.Win32.Graphics.Direct3D11.ID3D11Device.Interface @this, in Windows.Win32.Graphics.Direct3D11.D3D11_COUNTER_DESC pDesc, out Windows.Win32.Graphics.Direct3D11.D3D11_COUNTER_TYPE pType, out uint pActiveCounters, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Foundation.PSTR szName, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Foundation.PSTR szUnits, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Foundation.PSTR szDescription)
    {
        // This overload has no length arguments, so only the descriptor and the two outputs are
        // pinned.
        fixed (uint* pActiveCounters2 = &pActiveCounters)
        {
            fixed (Windows.Win32.Graphics.Direct3D11.D3D11_COUNTER_TYPE* pType2 = &pType)
            {
                fixed (Windows.Win32.Graphics.Direct3D11.D3D11_COUNTER_DESC* pDesc2 = &pDesc)
                {
                    // Null goes in for all three length pointers, while the string buffers are
                    // forwarded as given.
                    return @this.CheckCounter(pDesc2, pType2, pActiveCounters2, szName, null, szUnits, null, szDescription, null);
                }
            }
        }
    }

    /// <inheritdoc cref="ID3D11Device.CheckFeatureSupport(D3D11_FEATURE, void*, uint)" />
    [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
    internal static Windows.Win32.Foundation.HRESULT CheckFeatureSupport(this Windows.Win32.Graphics.Direct3D11.ID3D11Device.Interface @this, Windows.Win32.Graphics.Direct3D11.D3D11_FEATURE Feature, global::System.Span<byte> pFeatureSupportData)
    {
        // Pins a raw byte span that stands for whatever structure `Feature` selects, and sends its
        // `Length` as the byte size. A caller querying a 4-byte structure passes a 4-byte span,
        // which gives a size of 4.
        fixed (byte* pFeatureSupportData2 = pFeatureSupportData)
        {
            return @this.CheckFeatureSupport(Feature, pFeatureSupportData2, (uint)pFeatureSupportData.Length);
        }
    }

    /// <inheritdoc cref="ID3D11Device.GetPrivateData(in Guid, uint*, void*)" />
    internal static Windows.Win32.Foundation.HRESULT GetPrivateData(this Windows.Win32.Graphics.Direct3D11.ID3D11Device.Interface @this, in global::System.Guid guid, ref uint pDataSize, [global::System.Runtime.InteropServices.Optional] global::System.Span<byte> pData)
    {
        // An empty or defaulted span pins to a null data pointer.
        fixed (byte* pData2 = pData)
        {
            // `pDataSize` is `ref` and is not derived from `pData.Length`. The caller states the
            // size, and the native method may write a different size back through this address, so
            // the caller keeps the two values consistent.
            fixed (uint* pDataSize2 = &pDataSize)
            {
                fixed (global::System.Guid* guid2 = &guid)
                {
                    return @this.GetPrivateData(guid2, pDataSize2, pData2);
                }
            }
        }
    }

    /// <inheritdoc cref="ID3D11Device.SetPrivateData(in Guid, uint, void*)" />
    [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
    internal static Windows.Win32.Foundation.HRESULT SetPrivateData(this Windows.Win32.Graphics.Direct3D11.ID3D11Device.Interface @this, in global::System.Guid guid, [global::System.Runtime.InteropServices.Optional] global::System.ReadOnlySpan<byte> pData)
    {
        // The byte count comes from the span, so a 16-byte span stores a size of 16. An empty span
        // sends a size of 0 with a null pointer.
        fixed (byte* pData2 = pData)
        {
            fixed (global::System.Guid* guid2 = &guid)
            {
                return @this.SetPrivateData(guid2, (uint)pData.Length, pData2);
            }
        }
    }

    /// <inheritdoc cref="ID3D11Device.SetPrivateDataInterface(in Guid, IUnknown*)" />
    internal static Windows.Win32.Foundation.HRESULT SetPrivateDataInterface(this Windows.Win32.Graphics.Direct3D11.ID3D11Device.Interface @this, in global::System.Guid guid, [global::System.Runtime.InteropServices.Optional] Windows.Win32.System.Com.IUnknown* pData)
    {
        // Only the GUID needs pinning. `pData` is already a raw pointer and is forwarded
        // untouched, including when it is null.
        fixed (global::System.Guid* guid2 = &guid)
        {
            return @this.SetPrivateDataInterface(guid2, pData);
        }
    }
}
