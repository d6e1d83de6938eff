/*
 * Exposes the private-data and GetDesc methods of ID3D11DepthStencilState through overloads that
 * take an `in` GUID, a `ref` size, spans and an `out` struct. Each overload pins these arguments
 * with `fixed` and forwards the pointers to the interface method of the same name. It returns that
 * method's HRESULT unchanged, or nothing for GetDesc. The pins hold only while the native call
 * runs.
 */
#pragma warning disable CS1591

namespace Windows.Win32
{
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
    internal static class Graphics_Direct3D11_ID3D11DepthStencilState_Extensions
    {
        /// <inheritdoc cref="Windows.Win32.Graphics.Direct3D11.ID3D11DepthStencilState.GetPrivateData"/>
        internal static unsafe global::Windows.Win32.Foundation.HRESULT GetPrivateData(this global::Windows.Win32.Graphics.Direct3D11.ID3D11DepthStencilState.Interface @this, in global::System.Guid guid, ref uint pDataSize, [global::System.Runtime.InteropServices.Optional] global::System.Span<byte> pData)
        {
            // If pData is empty, the pinned pointer is null and the native method receives no
            // buffer. It learns the buffer size solely from the caller's pDataSize, which it can
            // overwrite in place through the pinned address.
            fixed (byte* pData2 = &pData.GetPinnableReference())
            {
                fixed (uint* pDataSize2 = &pDataSize)
                fixed (global::System.Guid* guid2 = &guid)
                {
                    return @this.GetPrivateData(guid2, pDataSize2, pData2);
                }
            }
        }

        /// <inheritdoc cref="Windows.Win32.Graphics.Direct3D11.ID3D11DepthStencilState.SetPrivateData"/>
        [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
        internal static unsafe global::Windows.Win32.Foundation.HRESULT SetPrivateData(this global::Windows.Win32.Graphics.Direct3D11.ID3D11DepthStencilState.Interface @this, in global::System.Guid guid, [global::System.Runtime.InteropServices.Optional] global::System.ReadOnlySpan<byte> pData)
        {
            // The byte count is pData.Length cast to uint, so a 24-byte span sends 24 and an empty
            // span sends 0 with a null pointer. The cast cannot wrap because a span length is
            // never negative.
            fixed (byte* pData2 = &pData.GetPinnableReference())
            {
                fixed (global::System.Guid* guid2 = &guid)
                {
                    return @this.SetPrivateData(guid2, (uint)pData.Length, pData2);
                }
            }
        }

        /// <inheritdoc cref="Windows.Win32.Graphics.Direct3D11.ID3D11DepthStencilState.SetPrivateDataInterface"/>
        internal static unsafe global::Windows.Win32.Foundation.HRESULT SetPrivateDataInterface(this global::Windows.Win32.Graphics.Direct3D11.ID3D11DepthStencilState.Interface @this, in global::System.Guid guid, [global::System.Runtime.InteropServices.Optional] global::Windows.Win32.System.Com.IUnknown* pData)
        {
            // The GUID is the only argument pinned, because pData is already a raw COM pointer.
            fixed (global::System.Guid* guid2 = &guid)
            {
                return @this.SetPrivateDataInterface(guid2, pData);
            }
        }

        /// <inheritdoc cref="Windows.Win32.Graphics.Direct3D11.ID3D11DepthStencilState.GetDesc"/>
        internal static unsafe void GetDesc(this global::Windows.Win32.Graphics.Direct3D11.ID3D11DepthStencilState.Interface @this, out global::Windows.Win32.Graphics.Direct3D11.D3D11_DEPTH_STENCIL_DESC pDesc)
        {
            // pDesc is not assigned by the wrapper; the depth-stencil description returned is
            // exactly what the native GetDesc writes through the pinned pointer.
            fixed (global::Windows.Win32.Graphics.Direct3D11.D3D11_DEPTH_STENCIL_DESC* pDesc2 = &pDesc)
            {
                @this.GetDesc(pDesc2);
            }
        }
    }
}
