/*
 * Overlays a native Direct3D 11 immediate context so managed code can call it directly through its
 * COM method table. Each wrapper casts lpVtbl to Vtbl, reads one function pointer and calls it,
 * passing this struct's own address as the native object pointer. The calls cover mapping a
 * resource for CPU access, copying between resources, and binding compute-stage state before a
 * Dispatch.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Windows.Win32.Foundation;

namespace Windows.Win32.Graphics.Direct3D11;

/// <summary>
/// The immediate context: copies, maps and compute dispatches. It is not free-threaded, so its
/// callers serialize on one lock.
/// </summary>
[Guid("C0BFA96C-E089-44FB-8EAF-26F8796190DA")]
internal unsafe partial struct ID3D11DeviceContext : IComIID
{
    /// <summary>
    /// The only field, so the struct's layout matches a COM object whose first word points to its
    /// method table; reach it only through a pointer, because a copy's address would be passed as
    /// the wrong object.
    /// </summary>
    private void** lpVtbl;

    /// <summary>
    /// Interface ID that IComIID exposes for QueryInterface lookups of this interface.
    /// </summary>
    internal static readonly Guid IID_Guid = new Guid(0xC0BFA96C, 0xE089, 0x44FB, 0x8E, 0xAF, 0x26, 0xF8, 0x79, 0x61, 0x90, 0xDA);

    /// <summary>
    /// Standard COM contract: on success ppvObject receives an AddRef'd pointer that the caller
    /// must Release.
    /// </summary>
    internal HRESULT QueryInterface(Guid* riid, void** ppvObject)
        => ((Vtbl*)lpVtbl)->QueryInterface_1((ID3D11DeviceContext*)Unsafe.AsPointer(ref this), riid, ppvObject);

    internal uint AddRef()
        => ((Vtbl*)lpVtbl)->AddRef_2((ID3D11DeviceContext*)Unsafe.AsPointer(ref this));

    /// <summary>
    /// Returns the new reference count; once it reaches zero the native object may be freed and
    /// this pointer must not be used again.
    /// </summary>
    internal uint Release()
        => ((Vtbl*)lpVtbl)->Release_3((ID3D11DeviceContext*)Unsafe.AsPointer(ref this));

    /// <summary>
    /// Fills pMappedResource with a CPU pointer and row and depth pitches; every successful Map
    /// must be followed by Unmap with the same resource and subresource. Subresource is MipSlice +
    /// ArraySlice * MipLevels, so with 3 mip levels, mip 1 of array slice 2 is 1 + 2 * 3 = 7.
    /// </summary>
    internal HRESULT Map(ID3D11Resource* pResource, uint Subresource, D3D11_MAP MapType, uint MapFlags, D3D11_MAPPED_SUBRESOURCE* pMappedResource)
        => ((Vtbl*)lpVtbl)->Map_15((ID3D11DeviceContext*)Unsafe.AsPointer(ref this), pResource, Subresource, MapType, MapFlags, pMappedResource);

    internal void Unmap(ID3D11Resource* pResource, uint Subresource)
        => ((Vtbl*)lpVtbl)->Unmap_16((ID3D11DeviceContext*)Unsafe.AsPointer(ref this), pResource, Subresource);

    /// <summary>
    /// Launches X * Y * Z thread groups using the bound shader and views. For a 1920x1080 image and
    /// 8x8 groups, the counts are (1920 + 7) / 8 = 240 and (1080 + 7) / 8 = 135, giving 32400
    /// groups.
    /// </summary>
    internal void Dispatch(uint ThreadGroupCountX, uint ThreadGroupCountY, uint ThreadGroupCountZ)
        => ((Vtbl*)lpVtbl)->Dispatch_42((ID3D11DeviceContext*)Unsafe.AsPointer(ref this), ThreadGroupCountX, ThreadGroupCountY, ThreadGroupCountZ);

    /// <summary>
    /// A null pSrcBox copies the whole source subresource. A box is half-open, so left 0 and right
    /// 16 copies 16 texels, placed starting at DstX, DstY, DstZ.
    /// </summary>
    internal void CopySubresourceRegion(ID3D11Resource* pDstResource, uint DstSubresource, uint DstX, uint DstY, uint DstZ, ID3D11Resource* pSrcResource, uint SrcSubresource, D3D11_BOX* pSrcBox)
        => ((Vtbl*)lpVtbl)->CopySubresourceRegion_47((ID3D11DeviceContext*)Unsafe.AsPointer(ref this), pDstResource, DstSubresource, DstX, DstY, DstZ, pSrcResource, SrcSubresource, pSrcBox);

    /// <summary>
    /// Copies every subresource at once, so both resources must have the same type and dimensions
    /// and compatible formats.
    /// </summary>
    internal void CopyResource(ID3D11Resource* pDstResource, ID3D11Resource* pSrcResource)
        => ((Vtbl*)lpVtbl)->CopyResource_48((ID3D11DeviceContext*)Unsafe.AsPointer(ref this), pDstResource, pSrcResource);

    /// <summary>
    /// Binds NumViews consecutive slots from the array, so StartSlot 2 and NumViews 3 fill slots 2,
    /// 3 and 4.
    /// </summary>
    internal void CSSetShaderResources(uint StartSlot, uint NumViews, ID3D11ShaderResourceView** ppShaderResourceViews)
        => ((Vtbl*)lpVtbl)->CSSetShaderResources_68((ID3D11DeviceContext*)Unsafe.AsPointer(ref this), StartSlot, NumViews, ppShaderResourceViews);

    /// <summary>
    /// pUAVInitialCounts gives one hidden counter value per view; 0xFFFFFFFF keeps the current
    /// counter.
    /// </summary>
    internal void CSSetUnorderedAccessViews(uint StartSlot, uint NumUAVs, ID3D11UnorderedAccessView** ppUnorderedAccessViews, uint* pUAVInitialCounts)
        => ((Vtbl*)lpVtbl)->CSSetUnorderedAccessViews_69((ID3D11DeviceContext*)Unsafe.AsPointer(ref this), StartSlot, NumUAVs, ppUnorderedAccessViews, pUAVInitialCounts);

    /// <summary>
    /// A null shader unbinds the compute stage; class instances are only for dynamic linkage,
    /// otherwise pass null and 0.
    /// </summary>
    internal void CSSetShader(ID3D11ComputeShader* pComputeShader, ID3D11ClassInstance** ppClassInstances, uint NumClassInstances)
        => ((Vtbl*)lpVtbl)->CSSetShader_70((ID3D11DeviceContext*)Unsafe.AsPointer(ref this), pComputeShader, ppClassInstances, NumClassInstances);

    internal void CSSetSamplers(uint StartSlot, uint NumSamplers, ID3D11SamplerState** ppSamplers)
        => ((Vtbl*)lpVtbl)->CSSetSamplers_71((ID3D11DeviceContext*)Unsafe.AsPointer(ref this), StartSlot, NumSamplers, ppSamplers);

    internal void CSSetConstantBuffers(uint StartSlot, uint NumBuffers, ID3D11Buffer** ppConstantBuffers)
        => ((Vtbl*)lpVtbl)->CSSetConstantBuffers_72((ID3D11DeviceContext*)Unsafe.AsPointer(ref this), StartSlot, NumBuffers, ppConstantBuffers);

    /// <summary>
    /// The method table in the order of the SDK header. Slots that nothing here calls are kept as
    /// plain pointers, so the ones after them keep their places.
    /// </summary>
    internal struct Vtbl
    {
        /// <summary>
        /// The first three slots are IUnknown's, so every COM table starts with them.
        /// </summary>
        internal delegate* unmanaged[Stdcall]<ID3D11DeviceContext*, Guid*, void**, HRESULT> QueryInterface_1;
        internal delegate* unmanaged[Stdcall]<ID3D11DeviceContext*, uint> AddRef_2;
        internal delegate* unmanaged[Stdcall]<ID3D11DeviceContext*, uint> Release_3;
        /// <summary>
        /// Slots four to seven belong to the ID3D11DeviceChild base that the context inherits.
        /// </summary>
        internal void* GetDevice_4;
        internal void* GetPrivateData_5;
        internal void* SetPrivateData_6;
        internal void* SetPrivateDataInterface_7;
        internal void* VSSetConstantBuffers_8;
        internal void* PSSetShaderResources_9;
        internal void* PSSetShader_10;
        internal void* PSSetSamplers_11;
        internal void* VSSetShader_12;
        internal void* DrawIndexed_13;
        internal void* Draw_14;
        /// <summary>
        /// The field's position, not its numeric suffix, sets the offset that is read. On 64-bit
        /// each slot is 8 bytes, so this fifteenth field sits at byte 14 * 8 = 112.
        /// </summary>
        internal delegate* unmanaged[Stdcall]<ID3D11DeviceContext*, ID3D11Resource*, uint, D3D11_MAP, uint, D3D11_MAPPED_SUBRESOURCE*, HRESULT> Map_15;
        internal delegate* unmanaged[Stdcall]<ID3D11DeviceContext*, ID3D11Resource*, uint, void> Unmap_16;
        internal void* PSSetConstantBuffers_17;
        internal void* IASetInputLayout_18;
        internal void* IASetVertexBuffers_19;
        internal void* IASetIndexBuffer_20;
        internal void* DrawIndexedInstanced_21;
        internal void* DrawInstanced_22;
        internal void* GSSetConstantBuffers_23;
        internal void* GSSetShader_24;
        internal void* IASetPrimitiveTopology_25;
        internal void* VSSetShaderResources_26;
        internal void* VSSetSamplers_27;
        internal void* Begin_28;
        internal void* End_29;
        internal void* GetData_30;
        internal void* SetPredication_31;
        internal void* GSSetShaderResources_32;
        internal void* GSSetSamplers_33;
        internal void* OMSetRenderTargets_34;
        internal void* OMSetRenderTargetsAndUnorderedAccessViews_35;
        internal void* OMSetBlendState_36;
        internal void* OMSetDepthStencilState_37;
        internal void* SOSetTargets_38;
        internal void* DrawAuto_39;
        internal void* DrawIndexedInstancedIndirect_40;
        internal void* DrawInstancedIndirect_41;
        /// <summary>
        /// Forty-second field, read at byte 41 * 8 = 328 on 64-bit.
        /// </summary>
        internal delegate* unmanaged[Stdcall]<ID3D11DeviceContext*, uint, uint, uint, void> Dispatch_42;
        internal void* DispatchIndirect_43;
        internal void* RSSetState_44;
        internal void* RSSetViewports_45;
        internal void* RSSetScissorRects_46;
        internal delegate* unmanaged[Stdcall]<ID3D11DeviceContext*, ID3D11Resource*, uint, uint, uint, uint, ID3D11Resource*, uint, D3D11_BOX*, void> CopySubresourceRegion_47;
        internal delegate* unmanaged[Stdcall]<ID3D11DeviceContext*, ID3D11Resource*, ID3D11Resource*, void> CopyResource_48;
        internal void* UpdateSubresource_49;
        internal void* CopyStructureCount_50;
        internal void* ClearRenderTargetView_51;
        internal void* ClearUnorderedAccessViewUint_52;
        internal void* ClearUnorderedAccessViewFloat_53;
        internal void* ClearDepthStencilView_54;
        internal void* GenerateMips_55;
        internal void* SetResourceMinLOD_56;
        internal void* GetResourceMinLOD_57;
        internal void* ResolveSubresource_58;
        internal void* ExecuteCommandList_59;
        internal void* HSSetShaderResources_60;
        internal void* HSSetShader_61;
        internal void* HSSetSamplers_62;
        internal void* HSSetConstantBuffers_63;
        internal void* DSSetShaderResources_64;
        internal void* DSSetShader_65;
        internal void* DSSetSamplers_66;
        internal void* DSSetConstantBuffers_67;
        /// <summary>
        /// Only offsets matter when reading through the native table pointer, so the struct can end
        /// at the last slot it calls.
        /// </summary>
        internal delegate* unmanaged[Stdcall]<ID3D11DeviceContext*, uint, uint, ID3D11ShaderResourceView**, void> CSSetShaderResources_68;
        internal delegate* unmanaged[Stdcall]<ID3D11DeviceContext*, uint, uint, ID3D11UnorderedAccessView**, uint*, void> CSSetUnorderedAccessViews_69;
        internal delegate* unmanaged[Stdcall]<ID3D11DeviceContext*, ID3D11ComputeShader*, ID3D11ClassInstance**, uint, void> CSSetShader_70;
        internal delegate* unmanaged[Stdcall]<ID3D11DeviceContext*, uint, uint, ID3D11SamplerState**, void> CSSetSamplers_71;
        internal delegate* unmanaged[Stdcall]<ID3D11DeviceContext*, uint, uint, ID3D11Buffer**, void> CSSetConstantBuffers_72;
    }
}
