/*
 * Supplies ID3D11ComputeShader with private-data overloads that take an `in` GUID, a `ref` size
 * and spans. Each overload pins its managed arguments with `fixed`, calls the pointer-based
 * interface method of the same name and returns its HRESULT unchanged. The addresses given to
 * native code are valid only inside that one call.
 */
#pragma warning disable CS1591

namespace Windows.Win32
{
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
    internal static class Graphics_Direct3D11_ID3D11ComputeShader_Extensions
    {
        /// <inheritdoc cref="Windows.Win32.Graphics.Direct3D11.ID3D11ComputeShader.GetPrivateData"/>
        internal static unsafe global::Windows.Win32.Foundation.HRESULT GetPrivateData(this global::Windows.Win32.Graphics.Direct3D11.ID3D11ComputeShader.Interface @this, in global::System.Guid guid, ref uint pDataSize, [global::System.Runtime.InteropServices.Optional] global::System.Span<byte> pData)
        {
            // An empty span pins to null, so the native method gets no buffer; it sees only the
            // caller's pDataSize, never pData.Length.
            fixed (byte* pData2 = &pData.GetPinnableReference())
            {
                // Pinning pDataSize, rather than copying it, lets a size written by the native
                // method flow back to the caller.
                fixed (uint* pDataSize2 = &pDataSize)
                fixed (global::System.Guid* guid2 = &guid)
                {
                    return @this.GetPrivateData(guid2, pDataSize2, pData2);
                }
            }
        }

        /// <inheritdoc cref="Windows.Win32.Graphics.Direct3D11.ID3D11ComputeShader.SetPrivateData"/>
        [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
        internal static unsafe global::Windows.Win32.Foundation.HRESULT SetPrivateData(this global::Windows.Win32.Graphics.Direct3D11.ID3D11ComputeShader.Interface @this, in global::System.Guid guid, [global::System.Runtime.InteropServices.Optional] global::System.ReadOnlySpan<byte> pData)
        {
            // The length argument is pData.Length as uint: a 4-byte span sends 4, and an empty
            // span sends 0 with a null pointer.
            fixed (byte* pData2 = &pData.GetPinnableReference())
            {
                fixed (global::System.Guid* guid2 = &guid)
                {
                    return @this.SetPrivateData(guid2, (uint)pData.Length, pData2);
                }
            }
        }

        /// <inheritdoc cref="Windows.Win32.Graphics.Direct3D11.ID3D11ComputeShader.SetPrivateDataInterface"/>
        internal static unsafe global::Windows.Win32.Foundation.HRESULT SetPrivateDataInterface(this global::Windows.Win32.Graphics.Direct3D11.ID3D11ComputeShader.Interface @this, in global::System.Guid guid, [global::System.Runtime.InteropServices.Optional] global::Windows.Win32.System.Com.IUnknown* pData)
        {
            // Only the GUID needs pinning, because pData is already an unmanaged COM pointer.
            fixed (global::System.Guid* guid2 = &guid)
            {
                return @this.SetPrivateDataInterface(guid2, pData);
            }
        }
    }
}
