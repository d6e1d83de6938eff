/*
 * Each wrapper makes its native call by reading lpVtbl, casting it to Vtbl and invoking the slot
 * whose number ends the field name, with the struct's own address as the COM this pointer. The
 * suffixes are positions in the native table, which is why the wrappers skip some numbers (2, 3,
 * 5, 7, 10, 11, 20, 38, 39, 41 to 43) and none of them shift. PopulateVTable works the other way
 * round: it writes the addresses of static methods with the same names into slots 4 through 43 of
 * a table and leaves slots 1 to 3 as they were.
 */
using System.Runtime.CompilerServices;

namespace Windows.Win32.Graphics.Direct3D11;

/// <summary>
/// The native calls made on ID3D11Device, each through its slot of Vtbl, and
/// PopulateVTable, which points the slots of a managed implementation at its forwarding stubs.
/// </summary>
internal unsafe partial struct ID3D11Device
{
    /// <summary>
    /// On success, *ppvObject receives a pointer that carries an added reference, and the caller
    /// must Release it.
    /// </summary>
    internal Windows.Win32.Foundation.HRESULT QueryInterface(global::System.Guid* riid, void** ppvObject)
        => ((Vtbl*)lpVtbl)->QueryInterface_1((ID3D11Device*)Unsafe.AsPointer(ref this), riid, ppvObject);

    /// <summary>
    /// Constant-buffer sizes round up to the next multiple of 16, so 20 bytes of constants need a
    /// ByteWidth of 32; IMMUTABLE usage needs pInitialData, because it can never be written later.
    /// </summary>
    internal Windows.Win32.Foundation.HRESULT CreateBuffer(Windows.Win32.Graphics.Direct3D11.D3D11_BUFFER_DESC* pDesc, Windows.Win32.Graphics.Direct3D11.D3D11_SUBRESOURCE_DATA* pInitialData, Windows.Win32.Graphics.Direct3D11.ID3D11Buffer** ppBuffer)
        => ((Vtbl*)lpVtbl)->CreateBuffer_4((ID3D11Device*)Unsafe.AsPointer(ref this), pDesc, pInitialData, ppBuffer);

    /// <summary>
    /// When pInitialData is given, it needs one entry per subresource, with each slice's mips
    /// together: 3 mips and 2 slices take 6 entries, and entry 4 is slice 1, mip 1.
    /// </summary>
    internal Windows.Win32.Foundation.HRESULT CreateTexture2D(Windows.Win32.Graphics.Direct3D11.D3D11_TEXTURE2D_DESC* pDesc, Windows.Win32.Graphics.Direct3D11.D3D11_SUBRESOURCE_DATA* pInitialData, Windows.Win32.Graphics.Direct3D11.ID3D11Texture2D** ppTexture2D)
        => ((Vtbl*)lpVtbl)->CreateTexture2D_6((ID3D11Device*)Unsafe.AsPointer(ref this), pDesc, pInitialData, ppTexture2D);

    /// <summary>
    /// The resource must have been created with the shader-resource bind flag; ViewDimension in
    /// pDesc decides which union member the device reads.
    /// </summary>
    internal Windows.Win32.Foundation.HRESULT CreateShaderResourceView(Windows.Win32.Graphics.Direct3D11.ID3D11Resource* pResource, Windows.Win32.Graphics.Direct3D11.D3D11_SHADER_RESOURCE_VIEW_DESC* pDesc, Windows.Win32.Graphics.Direct3D11.ID3D11ShaderResourceView** ppSRView)
        => ((Vtbl*)lpVtbl)->CreateShaderResourceView_8((ID3D11Device*)Unsafe.AsPointer(ref this), pResource, pDesc, ppSRView);

    /// <summary>
    /// The resource needs the unordered-access bind flag. The Texture2D and Texture2DArray ref
    /// properties on the description write into the same union that this call reads.
    /// </summary>
    internal Windows.Win32.Foundation.HRESULT CreateUnorderedAccessView(Windows.Win32.Graphics.Direct3D11.ID3D11Resource* pResource, Windows.Win32.Graphics.Direct3D11.D3D11_UNORDERED_ACCESS_VIEW_DESC* pDesc, Windows.Win32.Graphics.Direct3D11.ID3D11UnorderedAccessView** ppUAView)
        => ((Vtbl*)lpVtbl)->CreateUnorderedAccessView_9((ID3D11Device*)Unsafe.AsPointer(ref this), pResource, pDesc, ppUAView);

    /// <summary>
    /// NumElements is the length of pInputElementDescs. The bytecode is the vertex shader whose
    /// input signature the elements must match, and it is passed with a length like a blob's
    /// GetBufferSize.
    /// </summary>
    internal Windows.Win32.Foundation.HRESULT CreateInputLayout(Windows.Win32.Graphics.Direct3D11.D3D11_INPUT_ELEMENT_DESC* pInputElementDescs, uint NumElements, void* pShaderBytecodeWithInputSignature, nuint BytecodeLength, Windows.Win32.Graphics.Direct3D11.ID3D11InputLayout** ppInputLayout)
        => ((Vtbl*)lpVtbl)->CreateInputLayout_12((ID3D11Device*)Unsafe.AsPointer(ref this), pInputElementDescs, NumElements, pShaderBytecodeWithInputSignature, BytecodeLength, ppInputLayout);

    /// <summary>
    /// pShaderBytecode and BytecodeLength pair up like an ID3DBlob's GetBufferPointer and
    /// GetBufferSize; pClassLinkage may be null when the shader uses no class interfaces.
    /// </summary>
    internal Windows.Win32.Foundation.HRESULT CreateVertexShader(void* pShaderBytecode, nuint BytecodeLength, Windows.Win32.Graphics.Direct3D11.ID3D11ClassLinkage* pClassLinkage, Windows.Win32.Graphics.Direct3D11.ID3D11VertexShader** ppVertexShader)
        => ((Vtbl*)lpVtbl)->CreateVertexShader_13((ID3D11Device*)Unsafe.AsPointer(ref this), pShaderBytecode, BytecodeLength, pClassLinkage, ppVertexShader);

    /// <summary>
    /// The bytecode must have been compiled for the geometry stage; bytecode built for another
    /// stage is rejected.
    /// </summary>
    internal Windows.Win32.Foundation.HRESULT CreateGeometryShader(void* pShaderBytecode, nuint BytecodeLength, Windows.Win32.Graphics.Direct3D11.ID3D11ClassLinkage* pClassLinkage, Windows.Win32.Graphics.Direct3D11.ID3D11GeometryShader** ppGeometryShader)
        => ((Vtbl*)lpVtbl)->CreateGeometryShader_14((ID3D11Device*)Unsafe.AsPointer(ref this), pShaderBytecode, BytecodeLength, pClassLinkage, ppGeometryShader);

    /// <summary>
    /// pSODeclaration holds NumEntries entries and pBufferStrides holds NumStrides byte strides,
    /// one per output buffer; RasterizedStream picks the stream that also goes on to the
    /// rasterizer.
    /// </summary>
    internal Windows.Win32.Foundation.HRESULT CreateGeometryShaderWithStreamOutput(void* pShaderBytecode, nuint BytecodeLength, Windows.Win32.Graphics.Direct3D11.D3D11_SO_DECLARATION_ENTRY* pSODeclaration, uint NumEntries, uint* pBufferStrides, uint NumStrides, uint RasterizedStream, Windows.Win32.Graphics.Direct3D11.ID3D11ClassLinkage* pClassLinkage, Windows.Win32.Graphics.Direct3D11.ID3D11GeometryShader** ppGeometryShader)
        => ((Vtbl*)lpVtbl)->CreateGeometryShaderWithStreamOutput_15((ID3D11Device*)Unsafe.AsPointer(ref this), pShaderBytecode, BytecodeLength, pSODeclaration, NumEntries, pBufferStrides, NumStrides, RasterizedStream, pClassLinkage, ppGeometryShader);

    /// <summary>
    /// The pixel-stage counterpart of CreateVertexShader, taking the same bytecode and linkage
    /// arguments.
    /// </summary>
    internal Windows.Win32.Foundation.HRESULT CreatePixelShader(void* pShaderBytecode, nuint BytecodeLength, Windows.Win32.Graphics.Direct3D11.ID3D11ClassLinkage* pClassLinkage, Windows.Win32.Graphics.Direct3D11.ID3D11PixelShader** ppPixelShader)
        => ((Vtbl*)lpVtbl)->CreatePixelShader_16((ID3D11Device*)Unsafe.AsPointer(ref this), pShaderBytecode, BytecodeLength, pClassLinkage, ppPixelShader);

    /// <summary>
    /// Tessellation needs a hull shader and a domain shader bound together; this call creates the
    /// hull half.
    /// </summary>
    internal Windows.Win32.Foundation.HRESULT CreateHullShader(void* pShaderBytecode, nuint BytecodeLength, Windows.Win32.Graphics.Direct3D11.ID3D11ClassLinkage* pClassLinkage, Windows.Win32.Graphics.Direct3D11.ID3D11HullShader** ppHullShader)
        => ((Vtbl*)lpVtbl)->CreateHullShader_17((ID3D11Device*)Unsafe.AsPointer(ref this), pShaderBytecode, BytecodeLength, pClassLinkage, ppHullShader);

    /// <summary>
    /// Creates the domain half of the tessellation pair, from bytecode compiled for the domain
    /// stage.
    /// </summary>
    internal Windows.Win32.Foundation.HRESULT CreateDomainShader(void* pShaderBytecode, nuint BytecodeLength, Windows.Win32.Graphics.Direct3D11.ID3D11ClassLinkage* pClassLinkage, Windows.Win32.Graphics.Direct3D11.ID3D11DomainShader** ppDomainShader)
        => ((Vtbl*)lpVtbl)->CreateDomainShader_18((ID3D11Device*)Unsafe.AsPointer(ref this), pShaderBytecode, BytecodeLength, pClassLinkage, ppDomainShader);

    /// <summary>
    /// A compute shader writes its results through views made by CreateUnorderedAccessView.
    /// </summary>
    internal Windows.Win32.Foundation.HRESULT CreateComputeShader(void* pShaderBytecode, nuint BytecodeLength, Windows.Win32.Graphics.Direct3D11.ID3D11ClassLinkage* pClassLinkage, Windows.Win32.Graphics.Direct3D11.ID3D11ComputeShader** ppComputeShader)
        => ((Vtbl*)lpVtbl)->CreateComputeShader_19((ID3D11Device*)Unsafe.AsPointer(ref this), pShaderBytecode, BytecodeLength, pClassLinkage, ppComputeShader);

    /// <summary>
    /// Blend, depth-stencil, rasterizer and sampler states are immutable. For an identical
    /// description, the device may hand back an existing object, still with a new reference to
    /// Release.
    /// </summary>
    internal Windows.Win32.Foundation.HRESULT CreateBlendState(Windows.Win32.Graphics.Direct3D11.D3D11_BLEND_DESC* pBlendStateDesc, Windows.Win32.Graphics.Direct3D11.ID3D11BlendState** ppBlendState)
        => ((Vtbl*)lpVtbl)->CreateBlendState_21((ID3D11Device*)Unsafe.AsPointer(ref this), pBlendStateDesc, ppBlendState);

    /// <summary>
    /// Follows the same rules as CreateBlendState, with each depth-stencil description giving one
    /// immutable object.
    /// </summary>
    internal Windows.Win32.Foundation.HRESULT CreateDepthStencilState(Windows.Win32.Graphics.Direct3D11.D3D11_DEPTH_STENCIL_DESC* pDepthStencilDesc, Windows.Win32.Graphics.Direct3D11.ID3D11DepthStencilState** ppDepthStencilState)
        => ((Vtbl*)lpVtbl)->CreateDepthStencilState_22((ID3D11Device*)Unsafe.AsPointer(ref this), pDepthStencilDesc, ppDepthStencilState);

    /// <summary>
    /// FillMode accepts only D3D11_FILL_WIREFRAME (2) or D3D11_FILL_SOLID (3). A default
    /// description holds 0, which matches neither, so FillMode must always be set.
    /// </summary>
    internal Windows.Win32.Foundation.HRESULT CreateRasterizerState(Windows.Win32.Graphics.Direct3D11.D3D11_RASTERIZER_DESC* pRasterizerDesc, Windows.Win32.Graphics.Direct3D11.ID3D11RasterizerState** ppRasterizerState)
        => ((Vtbl*)lpVtbl)->CreateRasterizerState_23((ID3D11Device*)Unsafe.AsPointer(ref this), pRasterizerDesc, ppRasterizerState);

    /// <summary>
    /// MaxAnisotropy counts only with an anisotropic Filter; setting both MinLOD and MaxLOD to 0
    /// limits sampling to the most detailed mip.
    /// </summary>
    internal Windows.Win32.Foundation.HRESULT CreateSamplerState(Windows.Win32.Graphics.Direct3D11.D3D11_SAMPLER_DESC* pSamplerDesc, Windows.Win32.Graphics.Direct3D11.ID3D11SamplerState** ppSamplerState)
        => ((Vtbl*)lpVtbl)->CreateSamplerState_24((ID3D11Device*)Unsafe.AsPointer(ref this), pSamplerDesc, ppSamplerState);

    /// <summary>
    /// This only creates the query object; issuing it and reading its results happen on a device
    /// context.
    /// </summary>
    internal Windows.Win32.Foundation.HRESULT CreateQuery(Windows.Win32.Graphics.Direct3D11.D3D11_QUERY_DESC* pQueryDesc, Windows.Win32.Graphics.Direct3D11.ID3D11Query** ppQuery)
        => ((Vtbl*)lpVtbl)->CreateQuery_25((ID3D11Device*)Unsafe.AsPointer(ref this), pQueryDesc, ppQuery);

    /// <summary>
    /// Takes the same description type as CreateQuery, but Query must be one of the predicate
    /// kinds.
    /// </summary>
    internal Windows.Win32.Foundation.HRESULT CreatePredicate(Windows.Win32.Graphics.Direct3D11.D3D11_QUERY_DESC* pPredicateDesc, Windows.Win32.Graphics.Direct3D11.ID3D11Predicate** ppPredicate)
        => ((Vtbl*)lpVtbl)->CreatePredicate_26((ID3D11Device*)Unsafe.AsPointer(ref this), pPredicateDesc, ppPredicate);

    /// <summary>
    /// Given the same description, CheckCounter reports the counter's type and how many active
    /// counters it occupies.
    /// </summary>
    internal Windows.Win32.Foundation.HRESULT CreateCounter(Windows.Win32.Graphics.Direct3D11.D3D11_COUNTER_DESC* pCounterDesc, Windows.Win32.Graphics.Direct3D11.ID3D11Counter** ppCounter)
        => ((Vtbl*)lpVtbl)->CreateCounter_27((ID3D11Device*)Unsafe.AsPointer(ref this), pCounterDesc, ppCounter);

    /// <summary>
    /// ContextFlags must be 0. Commands recorded on the deferred context end up in an
    /// ID3D11CommandList, which the immediate context then executes.
    /// </summary>
    internal Windows.Win32.Foundation.HRESULT CreateDeferredContext(uint ContextFlags, Windows.Win32.Graphics.Direct3D11.ID3D11DeviceContext** ppDeferredContext)
        => ((Vtbl*)lpVtbl)->CreateDeferredContext_28((ID3D11Device*)Unsafe.AsPointer(ref this), ContextFlags, ppDeferredContext);

    /// <summary>
    /// ReturnedInterface is the IID of the interface wanted in *ppResource for the resource that
    /// hResource shares.
    /// </summary>
    internal Windows.Win32.Foundation.HRESULT OpenSharedResource(Windows.Win32.Foundation.HANDLE hResource, global::System.Guid* ReturnedInterface, void** ppResource)
        => ((Vtbl*)lpVtbl)->OpenSharedResource_29((ID3D11Device*)Unsafe.AsPointer(ref this), hResource, ReturnedInterface, ppResource);

    /// <summary>
    /// *pFormatSupport is a bit mask of the uses the format allows, so test individual bits rather
    /// than whole values.
    /// </summary>
    internal Windows.Win32.Foundation.HRESULT CheckFormatSupport(Windows.Win32.Graphics.Dxgi.Common.DXGI_FORMAT Format, uint* pFormatSupport)
        => ((Vtbl*)lpVtbl)->CheckFormatSupport_30((ID3D11Device*)Unsafe.AsPointer(ref this), Format, pFormatSupport);

    /// <summary>
    /// A count of 0 means SampleCount is unsupported for Format. Otherwise valid quality values run
    /// from 0 to count minus 1, so 4 levels allow 0 to 3.
    /// </summary>
    internal Windows.Win32.Foundation.HRESULT CheckMultisampleQualityLevels(Windows.Win32.Graphics.Dxgi.Common.DXGI_FORMAT Format, uint SampleCount, uint* pNumQualityLevels)
        => ((Vtbl*)lpVtbl)->CheckMultisampleQualityLevels_31((ID3D11Device*)Unsafe.AsPointer(ref this), Format, SampleCount, pNumQualityLevels);

    /// <summary>
    /// Returns void: it only fills pCounterInfo and gives no status to check.
    /// </summary>
    internal void CheckCounterInfo(Windows.Win32.Graphics.Direct3D11.D3D11_COUNTER_INFO* pCounterInfo)
        => ((Vtbl*)lpVtbl)->CheckCounterInfo_32((ID3D11Device*)Unsafe.AsPointer(ref this), pCounterInfo);

    /// <summary>
    /// Each PSTR buffer pairs with the uint length pointer that follows it, which carries that
    /// buffer's size.
    /// </summary>
    internal Windows.Win32.Foundation.HRESULT CheckCounter(Windows.Win32.Graphics.Direct3D11.D3D11_COUNTER_DESC* pDesc, Windows.Win32.Graphics.Direct3D11.D3D11_COUNTER_TYPE* pType, uint* pActiveCounters, Windows.Win32.Foundation.PSTR szName, uint* pNameLength, Windows.Win32.Foundation.PSTR szUnits, uint* pUnitsLength, Windows.Win32.Foundation.PSTR szDescription, uint* pDescriptionLength)
        => ((Vtbl*)lpVtbl)->CheckCounter_33((ID3D11Device*)Unsafe.AsPointer(ref this), pDesc, pType, pActiveCounters, szName, pNameLength, szUnits, pUnitsLength, szDescription, pDescriptionLength);

    /// <summary>
    /// FeatureSupportDataSize must equal the size of the struct that this Feature value fills; any
    /// other size fails.
    /// </summary>
    internal Windows.Win32.Foundation.HRESULT CheckFeatureSupport(Windows.Win32.Graphics.Direct3D11.D3D11_FEATURE Feature, void* pFeatureSupportData, uint FeatureSupportDataSize)
        => ((Vtbl*)lpVtbl)->CheckFeatureSupport_34((ID3D11Device*)Unsafe.AsPointer(ref this), Feature, pFeatureSupportData, FeatureSupportDataSize);

    /// <summary>
    /// *pDataSize goes in as the capacity of pData and comes back as the size stored under guid.
    /// </summary>
    internal Windows.Win32.Foundation.HRESULT GetPrivateData(global::System.Guid* guid, uint* pDataSize, void* pData)
        => ((Vtbl*)lpVtbl)->GetPrivateData_35((ID3D11Device*)Unsafe.AsPointer(ref this), guid, pDataSize, pData);

    /// <summary>
    /// Attaches DataSize bytes to the device under guid; GetPrivateData with the same guid reads
    /// them back.
    /// </summary>
    internal Windows.Win32.Foundation.HRESULT SetPrivateData(global::System.Guid* guid, uint DataSize, void* pData)
        => ((Vtbl*)lpVtbl)->SetPrivateData_36((ID3D11Device*)Unsafe.AsPointer(ref this), guid, DataSize, pData);

    /// <summary>
    /// Stores an interface under guid instead of bytes, and the device keeps its own reference to
    /// pData.
    /// </summary>
    internal Windows.Win32.Foundation.HRESULT SetPrivateDataInterface(global::System.Guid* guid, Windows.Win32.System.Com.IUnknown* pData)
        => ((Vtbl*)lpVtbl)->SetPrivateDataInterface_37((ID3D11Device*)Unsafe.AsPointer(ref this), guid, pData);

    /// <summary>
    /// Returns a success code while the device is usable. A failure code gives the reason the
    /// device was removed, and after that the device has to be recreated.
    /// </summary>
    internal Windows.Win32.Foundation.HRESULT GetDeviceRemovedReason()
        => ((Vtbl*)lpVtbl)->GetDeviceRemovedReason_40((ID3D11Device*)Unsafe.AsPointer(ref this));

    /// <summary>
    /// As an explicit static interface member, this is reached through a type parameter constrained
    /// to IVTable&lt;ID3D11Device, Vtbl&gt;, not by name on the struct.
    /// </summary>
    static void IVTable<ID3D11Device, Vtbl>.PopulateVTable(Vtbl* vtable)
    {
        // Each slot's function-pointer type must match the method it receives, so a method with
        // the wrong signature fails to compile instead of shifting slots.
        vtable->CreateBuffer_4 = &CreateBuffer;
        vtable->CreateTexture1D_5 = &CreateTexture1D;
        vtable->CreateTexture2D_6 = &CreateTexture2D;
        vtable->CreateTexture3D_7 = &CreateTexture3D;
        vtable->CreateShaderResourceView_8 = &CreateShaderResourceView;
        vtable->CreateUnorderedAccessView_9 = &CreateUnorderedAccessView;
        vtable->CreateRenderTargetView_10 = &CreateRenderTargetView;
        vtable->CreateDepthStencilView_11 = &CreateDepthStencilView;
        vtable->CreateInputLayout_12 = &CreateInputLayout;
        vtable->CreateVertexShader_13 = &CreateVertexShader;
        vtable->CreateGeometryShader_14 = &CreateGeometryShader;
        vtable->CreateGeometryShaderWithStreamOutput_15 = &CreateGeometryShaderWithStreamOutput;
        vtable->CreatePixelShader_16 = &CreatePixelShader;
        vtable->CreateHullShader_17 = &CreateHullShader;
        vtable->CreateDomainShader_18 = &CreateDomainShader;
        vtable->CreateComputeShader_19 = &CreateComputeShader;
        vtable->CreateClassLinkage_20 = &CreateClassLinkage;
        vtable->CreateBlendState_21 = &CreateBlendState;
        vtable->CreateDepthStencilState_22 = &CreateDepthStencilState;
        vtable->CreateRasterizerState_23 = &CreateRasterizerState;
        vtable->CreateSamplerState_24 = &CreateSamplerState;
        vtable->CreateQuery_25 = &CreateQuery;
        vtable->CreatePredicate_26 = &CreatePredicate;
        vtable->CreateCounter_27 = &CreateCounter;
        vtable->CreateDeferredContext_28 = &CreateDeferredContext;
        vtable->OpenSharedResource_29 = &OpenSharedResource;
        vtable->CheckFormatSupport_30 = &CheckFormatSupport;
        vtable->CheckMultisampleQualityLevels_31 = &CheckMultisampleQualityLevels;
        vtable->CheckCounterInfo_32 = &CheckCounterInfo;
        vtable->CheckCounter_33 = &CheckCounter;
        vtable->CheckFeatureSupport_34 = &CheckFeatureSupport;
        vtable->GetPrivateData_35 = &GetPrivateData;
        vtable->SetPrivateData_36 = &SetPrivateData;
        vtable->SetPrivateDataInterface_37 = &SetPrivateDataInterface;
        // GetFeatureLevel and GetCreationFlags fill slots 38 and 39, between the private-data
        // slots and GetDeviceRemovedReason.
        vtable->GetFeatureLevel_38 = &GetFeatureLevel;
        vtable->GetCreationFlags_39 = &GetCreationFlags;
        vtable->GetDeviceRemovedReason_40 = &GetDeviceRemovedReason;
        vtable->GetImmediateContext_41 = &GetImmediateContext;
        vtable->SetExceptionMode_42 = &SetExceptionMode;
        // Slot 43 is the last one written, which ends the ID3D11Device table.
        vtable->GetExceptionMode_43 = &GetExceptionMode;
    }
}
