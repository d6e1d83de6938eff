/*
 * Turns a captured frame texture into the two planes of an NV12 encoder texture by running a
 * compute shader on the GPU. The constructor compiles the shader from an embedded resource and
 * creates the constant buffer and sampler once. Each Convert call rewrites the constant buffer
 * from the current properties, binds the source view and two destination views, dispatches, and
 * unbinds. The source view and the per-destination plane views are cached between calls and
 * released together in Dispose.
 */
using Windows.Win32; using Windows.Win32.Graphics.Direct3D11;
namespace Clink.Capture;

using System.Runtime.InteropServices;
using Windows.Win32.Foundation;
using Clink.Native;
using Windows.Win32.Graphics.Direct3D;
using Windows.Win32.Graphics.Dxgi.Common;

/// <summary>
/// Converts a captured frame texture into an NV12 dst plane pair, BT.709 limited range.
/// </summary>
unsafe internal sealed class FrameConverter : IDisposable
{
    readonly D3DDevice _d3d;
    /// <summary>
    /// Created in the constructor, bound on every Convert, and released only in Dispose.
    /// </summary>
    ID3D11ComputeShader* _shader;
    ID3D11Buffer* _cb;
    ID3D11SamplerState* _sampler;
    /// <summary>
    /// Eight 4-byte fields make 32 bytes, a multiple of 16 as a constant buffer size must be, with
    /// Pad filling the last slot; field order has to match the shader's cbuffer layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Params
    {
        public uint DstW, DstH;
        public uint IsHdr;
        public float SdrScale;
        public float Knee;
        public float Peak;
        public uint FullRange;
        public uint Pad;
    }
    public uint OutputWidth { get; }
    public uint OutputHeight { get; }
    public bool IsHdr { get; set; }
    /// <summary>
    /// Feeds SdrScale in Convert; at the default of 80 the scale is exactly 1.
    /// </summary>
    public float SdrWhiteNits { get; set; } = 80;
    public float Knee { get; set; } = 0.75f;
    public float Peak { get; set; } = 4.0f;

    public FrameConverter(D3DDevice d3d, uint outW, uint outH)
    {
        _d3d = d3d;
        OutputWidth = outW;
        OutputHeight = outH;
        byte[] src;
        // The HLSL text is read from the assembly's manifest resource and compiled at runtime
        // rather than loaded as precompiled bytecode.
        using (var s = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("Convert.hlsl")!)
        {
            src = new byte[s.Length];
            s.ReadExactly(src);
        }
        ID3DBlob* blob = null, err = null;
        // Compiles entry point "main" as a shader model 5.0 compute shader; on failure err may
        // hold the compiler's message text.
        var hr = PInvoke.D3DCompile(src, "Convert.hlsl", null, null, "main", "cs_5_0", PInvoke.D3DCOMPILE_OPTIMIZATION_LEVEL3, 0, &blob, &err);
        if (hr.Failed)
        {
            // Prefers the compiler's own text from the error blob and falls back to the HRESULT
            // when no blob was produced.
            var msg = err != null ? Marshal.PtrToStringAnsi((nint)err->GetBufferPointer(), (int)err->GetBufferSize()) : hr.ToString();
            ComUtil.Release(ref err);
            throw new InvalidOperationException("Shader compile failed: " + msg);
        }
        ComUtil.Release(ref err);
        // The bytecode blob is needed only to create the shader, so it is released whether
        // creation succeeds or throws.
        try
        {
            fixed (ID3D11ComputeShader** ppShader = &_shader)
                ComUtil.Check(d3d.Device->CreateComputeShader(blob->GetBufferPointer(), blob->GetBufferSize(), null, ppShader),
                    "CreateComputeShader");
        }
        finally { ComUtil.Release(ref blob); }
        // Dynamic usage with CPU write access lets Convert refill the buffer each frame with Map
        // and WRITE_DISCARD.
        var cbd = new D3D11_BUFFER_DESC
        {
            ByteWidth = (uint)sizeof(Params),
            Usage = D3D11_USAGE.D3D11_USAGE_DYNAMIC,
            BindFlags = D3D11_BIND_FLAG.D3D11_BIND_CONSTANT_BUFFER,
            CPUAccessFlags = D3D11_CPU_ACCESS_FLAG.D3D11_CPU_ACCESS_WRITE,
        };
        fixed (ID3D11Buffer** ppBuf = &_cb)
            ComUtil.Check(d3d.Device->CreateBuffer(&cbd, null, ppBuf), "CreateBuffer(cb)");
        // Linear filtering with clamped edges for sampling the source when its size differs from
        // the output size.
        var sd = new D3D11_SAMPLER_DESC
        {
            Filter = D3D11_FILTER.D3D11_FILTER_MIN_MAG_LINEAR_MIP_POINT,
            AddressU = D3D11_TEXTURE_ADDRESS_MODE.D3D11_TEXTURE_ADDRESS_CLAMP,
            AddressV = D3D11_TEXTURE_ADDRESS_MODE.D3D11_TEXTURE_ADDRESS_CLAMP,
            AddressW = D3D11_TEXTURE_ADDRESS_MODE.D3D11_TEXTURE_ADDRESS_CLAMP,
            ComparisonFunc = D3D11_COMPARISON_FUNC.D3D11_COMPARISON_NEVER,
            MinLOD = 0,
            MaxLOD = float.MaxValue,
        };
        fixed (ID3D11SamplerState** ppSam = &_sampler)
            ComUtil.Check(d3d.Device->CreateSamplerState(&sd, ppSam), "CreateSamplerState");
    }

    /// <summary>
    /// The caller must hold the device context lock, since this binds state on the shared immediate
    /// context; dstSubresource selects the array slice when dstNv12 is a texture array.
    /// </summary>
    public void Convert(ID3D11Texture2D* srcTex, ID3D11Texture2D* dstNv12, uint dstSubresource)
    {
        var ctx = _d3d.Context;
        // The shader resource view is rebuilt only when a different source texture pointer
        // arrives, so a capture that keeps copying into one texture reuses a single view.
        if (_srv == null || _srvTexture != (nint)srcTex)
        {
            ComUtil.Release(ref _srv);
            fixed (ID3D11ShaderResourceView** ppSrv = &_srv)
                ComUtil.Check(_d3d.Device->CreateShaderResourceView((ID3D11Resource*)srcTex, null, ppSrv), "CreateShaderResourceView");
            _srvTexture = (nint)srcTex;
        }
        var (uavY, uavUv) = GetUavs(dstNv12, dstSubresource);

        D3D11_MAPPED_SUBRESOURCE m;
        // WRITE_DISCARD hands back fresh memory, so the GPU may still be reading the previous
        // frame's parameters without a stall.
        ComUtil.Check(ctx->Map((ID3D11Resource*)_cb, 0, D3D11_MAP.D3D11_MAP_WRITE_DISCARD, 0, &m), "Map(cb)");
        *(Params*)m.pData = new Params
        {
            DstW = OutputWidth,
            DstH = OutputHeight,
            IsHdr = IsHdr ? 1u : 0u,
            SdrScale = 80f / Math.Max(1f, SdrWhiteNits),
            Knee = Knee,
            Peak = Peak,
            FullRange = 0,
        };
        ctx->Unmap((ID3D11Resource*)_cb, 0);
        // Copied into locals because the Set calls need the address of a pointer, and fields of
        // this class cannot be addressed without pinning.
        var cb = _cb;
        var sv = _srv;
        var samp = _sampler;
        ID3D11UnorderedAccessView** uavs = stackalloc ID3D11UnorderedAccessView*[2] { (ID3D11UnorderedAccessView*)uavY, (ID3D11UnorderedAccessView*)uavUv };
        // A count of -1 tells D3D11 to keep each UAV's current hidden counter value.
        uint* counts = stackalloc uint[2] { 0xFFFFFFFF, 0xFFFFFFFF };
        ctx->CSSetShader(_shader, null, 0);
        ctx->CSSetConstantBuffers(0, 1, &cb);
        ctx->CSSetShaderResources(0, 1, &sv);
        ctx->CSSetSamplers(0, 1, &samp);
        ctx->CSSetUnorderedAccessViews(0, 2, uavs, counts);
        // One thread group per 8x8 block of the half-resolution grid, rounded up; for example,
        // 1920x1080 gives (960+7)/8 = 120 by (540+7)/8 = 68 groups.
        ctx->Dispatch((OutputWidth / 2 + 7) / 8, (OutputHeight / 2 + 7) / 8, 1);
        // unbind UAVs so the shared encoder array can be bound to the encoder elsewhere
        ID3D11UnorderedAccessView** nulls = stackalloc ID3D11UnorderedAccessView*[2];
        nulls[0] = null; nulls[1] = null;
        ID3D11ShaderResourceView* n2 = null;
        ctx->CSSetUnorderedAccessViews(0, 2, nulls, counts);
        // The source view is unbound too, so the capture texture is not left bound to the compute
        // stage.
        ctx->CSSetShaderResources(0, 1, &n2);
    }

    // Y and UV plane UAVs onto the destination texture, cached per (texture, subresource)
    readonly Dictionary<(nint, uint), (nint, nint)> _uavs = new();
    /// <summary>
    /// Address of the texture _srv was made for, kept only as a number for the reuse comparison in
    /// Convert.
    /// </summary>
    nint _srvTexture;

    (nint Y, nint UV) GetUavs(ID3D11Texture2D* tex, uint subresource)
    {
        // Keyed by texture address and slice, so each slice of a destination array gets its own
        // pair of views, created once.
        var key = ((nint)tex, subresource);
        if (_uavs.TryGetValue(key, out var views)) return views;
        D3D11_TEXTURE2D_DESC desc;
        tex->GetDesc(&desc);
        // R8 over an NV12 texture addresses the luma plane, and R8G8 addresses the interleaved
        // chroma plane.
        var y = CreatePlaneUav(tex, desc, subresource, DXGI_FORMAT.DXGI_FORMAT_R8_UNORM);
        var uv = CreatePlaneUav(tex, desc, subresource, DXGI_FORMAT.DXGI_FORMAT_R8G8_UNORM);
        views = ((nint)y, (nint)uv);
        _uavs[key] = views;
        return views;
    }

    private ID3D11UnorderedAccessView* CreatePlaneUav(ID3D11Texture2D* tex, D3D11_TEXTURE2D_DESC desc, uint subresource, DXGI_FORMAT format)
    {
        var d = new D3D11_UNORDERED_ACCESS_VIEW_DESC { Format = format };
        // For an array texture the view covers only the one slice given by subresource; for a
        // single texture subresource is ignored, and mip 0 is always used.
        if (desc.ArraySize > 1)
        {
            d.ViewDimension = D3D11_UAV_DIMENSION.D3D11_UAV_DIMENSION_TEXTURE2DARRAY;
            d.Texture2DArray.MipSlice = 0;
            d.Texture2DArray.FirstArraySlice = subresource;
            d.Texture2DArray.ArraySize = 1;
        }
        else
        {
            d.ViewDimension = D3D11_UAV_DIMENSION.D3D11_UAV_DIMENSION_TEXTURE2D;
            d.Texture2D.MipSlice = 0;
        }
        ID3D11UnorderedAccessView* v;
        ComUtil.Check(_d3d.Device->CreateUnorderedAccessView((ID3D11Resource*)tex, &d, &v), $"CreateUnorderedAccessView({format})");
        return v;
    }

    public void Dispose()
    {
        // The cached plane views are released through the stored addresses, then the cache is
        // emptied so a second Dispose finds nothing left to release.
        ComUtil.Release(ref _shader); ComUtil.Release(ref _cb); ComUtil.Release(ref _sampler);
        ComUtil.Release(ref _srv);
        foreach (var (y, uv) in _uavs.Values)
        {
            ((ID3D11UnorderedAccessView*)y)->Release();
            ((ID3D11UnorderedAccessView*)uv)->Release();
        }
        _uavs.Clear();
    }
    /// <summary>
    /// View of the texture recorded in _srvTexture; Convert replaces it and Dispose releases it.
    /// </summary>
    ID3D11ShaderResourceView* _srv;
}
