// Converts a captured frame into the two planes of an NV12 texture (BT.709), for FrameConverter.
// One thread writes a 2x2 block of luma and the one chroma sample that block shares; the groups
// are 8x8 threads. The source is read through a linear sampler at normalized coordinates, so any
// source size scales to the output size.

cbuffer Params : register(b0)
{
    uint DstW;       // output size in pixels
    uint DstH;
    uint IsHdr;      // source is scRGB (linear, 1.0 = 80 nits) rather than sRGB-encoded BGRA
    float SdrScale;  // 80 / SDR white nits: brings SDR white to 1.0
    float Knee;      // above this (1.0 = SDR white) highlights are compressed
    float Peak;      // this level lands on 1.0
    uint FullRange;  // 0: limited range (16-235 luma), 1: full range
    uint Pad;
};

Texture2D<float4> Src : register(t0);
SamplerState Linear : register(s0);
RWTexture2D<unorm float> OutY : register(u0);    // R8_UNORM view: the luma plane
RWTexture2D<unorm float2> OutUV : register(u1);  // R8G8_UNORM view: the chroma plane, half size

// Highlights above Knee roll off so that Peak reaches 1.0; the slope stays 1 at the knee, so
// values below it are unchanged and the curve has no visible corner.
float3 ToneMap(float3 c)
{
    c = max(c * SdrScale, 0);
    float range = max(1 - Knee, 1e-4);
    float w = max((Peak - Knee) / range, 1e-4);
    float3 t = max(c - Knee, 0) / range;
    float3 rolled = Knee + range * t * (1 + t / (w * w)) / (1 + t);
    return saturate(c > Knee ? rolled : c);
}

float3 SrgbEncode(float3 c)
{
    return c <= 0.0031308 ? c * 12.92 : 1.055 * pow(c, 1 / 2.4) - 0.055;
}

// The gamma-encoded RGB of output pixel p, sampled at its center.
float3 Fetch(uint2 p)
{
    float2 uv = (float2(p) + 0.5) / float2(DstW, DstH);
    float3 c = Src.SampleLevel(Linear, uv, 0).rgb;
    return IsHdr != 0 ? SrgbEncode(ToneMap(c)) : saturate(c);
}

float Luma(float3 c)
{
    return dot(c, float3(0.2126, 0.7152, 0.0722));
}

[numthreads(8, 8, 1)]
void main(uint3 id : SV_DispatchThreadID)
{
    // An odd last row or column has no 2x2 block of its own and is left as it is.
    if (id.x >= DstW / 2 || id.y >= DstH / 2)
        return;
    uint2 p = id.xy * 2;
    float3 c00 = Fetch(p), c10 = Fetch(p + uint2(1, 0)), c01 = Fetch(p + uint2(0, 1)), c11 = Fetch(p + uint2(1, 1));

    float yScale = FullRange != 0 ? 1.0 : 219.0 / 255.0;
    float yOffset = FullRange != 0 ? 0.0 : 16.0 / 255.0;
    float cScale = FullRange != 0 ? 1.0 : 224.0 / 255.0;
    OutY[p] = yOffset + yScale * Luma(c00);
    OutY[p + uint2(1, 0)] = yOffset + yScale * Luma(c10);
    OutY[p + uint2(0, 1)] = yOffset + yScale * Luma(c01);
    OutY[p + uint2(1, 1)] = yOffset + yScale * Luma(c11);

    // Chroma of the block's average color; 1.8556 and 1.5748 are BT.709's 2(1-Kb) and 2(1-Kr).
    float3 avg = (c00 + c10 + c01 + c11) * 0.25;
    float y = Luma(avg);
    float cb = (avg.b - y) / 1.8556;
    float cr = (avg.r - y) / 1.5748;
    OutUV[id.xy] = saturate(float2(cb, cr) * cScale + 128.0 / 255.0);
}
