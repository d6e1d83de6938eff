/*
 * Adapts the private-data methods of ID3D11CommandList so callers can pass an `in` GUID, a `ref`
 * size and spans rather than pointers. Each overload pins those arguments with `fixed`, forwards
 * them to the interface method of the same name and returns the resulting HRESULT unchanged. The
 * pins are released when the call returns.
 */
#pragma warning disable CS1591

namespace Windows.Win32
{
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
    internal static class Graphics_Direct3D11_ID3D11CommandList_Extensions
    {
        /// <inheritdoc cref="Windows.Win32.Graphics.Direct3D11.ID3D11CommandList.GetPrivateData"/>
        internal static unsafe global::Windows.Win32.Foundation.HRESULT GetPrivateData(this global::Windows.Win32.Graphics.Direct3D11.ID3D11CommandList.Interface @this, in global::System.Guid guid, ref uint pDataSize, [global::System.Runtime.InteropServices.Optional] global::System.Span<byte> pData)
        {
            // With an empty span the native method receives a null data pointer. pDataSize alone
            // tells it the buffer size, and it is pinned so a value written back updates the
            // caller's variable.
            fixed (byte* pData2 = &pData.GetPinnableReference())
            {
                fixed (uint* pDataSize2 = &pDataSize)
                fixed (global::System.Guid* guid2 = &guid)
                {
                    return @this.GetPrivateData(guid2, pDataSize2, pData2);
                }
            }
        }

        /// <inheritdoc cref="Windows.Win32.Graphics.Direct3D11.ID3D11CommandList.SetPrivateData"/>
        [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
        internal static unsafe global::Windows.Win32.Foundation.HRESULT SetPrivateData(this global::Windows.Win32.Graphics.Direct3D11.ID3D11CommandList.Interface @this, in global::System.Guid guid, [global::System.Runtime.InteropServices.Optional] global::System.ReadOnlySpan<byte> pData)
        {
            // The count is derived from the span, so a 32-byte span passes 32. Because a span
            // length is never negative, the uint cast cannot wrap.
            fixed (byte* pData2 = &pData.GetPinnableReference())
            {
                fixed (global::System.Guid* guid2 = &guid)
                {
                    return @this.SetPrivateData(guid2, (uint)pData.Length, pData2);
                }
            }
        }

        /// <inheritdoc cref="Windows.Win32.Graphics.Direct3D11.ID3D11CommandList.SetPrivateDataInterface"/>
        internal static unsafe global::Windows.Win32.Foundation.HRESULT SetPrivateDataInterface(this global::Windows.Win32.Graphics.Direct3D11.ID3D11CommandList.Interface @this, in global::System.Guid guid, [global::System.Runtime.InteropServices.Optional] global::Windows.Win32.System.Com.IUnknown* pData)
        {
            // pData is forwarded unpinned because it is already a raw COM pointer; only the GUID's
            // address has to be fixed.
            fixed (global::System.Guid* guid2 = &guid)
            {
                return @this.SetPrivateDataInterface(guid2, pData);
            }
        }
    }
}
