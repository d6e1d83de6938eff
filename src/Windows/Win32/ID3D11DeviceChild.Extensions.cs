/*
 * Provides private-data overloads for ID3D11DeviceChild that accept an `in` GUID, a `ref` size and
 * spans instead of pointers. Each overload pins those arguments with `fixed`, calls the interface
 * method of the same name and returns its HRESULT unchanged. The pinned addresses are valid only
 * during that native call.
 */
#pragma warning disable CS1591

namespace Windows.Win32
{
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
    internal static class Graphics_Direct3D11_ID3D11DeviceChild_Extensions
    {
        /// <inheritdoc cref="Windows.Win32.Graphics.Direct3D11.ID3D11DeviceChild.GetPrivateData"/>
        internal static unsafe global::Windows.Win32.Foundation.HRESULT GetPrivateData(this global::Windows.Win32.Graphics.Direct3D11.ID3D11DeviceChild.Interface @this, in global::System.Guid guid, ref uint pDataSize, [global::System.Runtime.InteropServices.Optional] global::System.Span<byte> pData)
        {
            // An empty span results in a null data pointer. The buffer size reaches the native
            // method only through the caller's pDataSize, which is pinned so a written-back value
            // updates that variable.
            fixed (byte* pData2 = &pData.GetPinnableReference())
            {
                fixed (uint* pDataSize2 = &pDataSize)
                fixed (global::System.Guid* guid2 = &guid)
                {
                    return @this.GetPrivateData(guid2, pDataSize2, pData2);
                }
            }
        }

        /// <inheritdoc cref="Windows.Win32.Graphics.Direct3D11.ID3D11DeviceChild.SetPrivateData"/>
        [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
        internal static unsafe global::Windows.Win32.Foundation.HRESULT SetPrivateData(this global::Windows.Win32.Graphics.Direct3D11.ID3D11DeviceChild.Interface @this, in global::System.Guid guid, [global::System.Runtime.InteropServices.Optional] global::System.ReadOnlySpan<byte> pData)
        {
            // The byte count is the span's length as uint, so 10 bytes passes 10 and an empty span
            // passes 0 with a null pointer. The cast cannot wrap because span lengths are never
            // negative.
            fixed (byte* pData2 = &pData.GetPinnableReference())
            {
                fixed (global::System.Guid* guid2 = &guid)
                {
                    return @this.SetPrivateData(guid2, (uint)pData.Length, pData2);
                }
            }
        }

        /// <inheritdoc cref="Windows.Win32.Graphics.Direct3D11.ID3D11DeviceChild.SetPrivateDataInterface"/>
        internal static unsafe global::Windows.Win32.Foundation.HRESULT SetPrivateDataInterface(this global::Windows.Win32.Graphics.Direct3D11.ID3D11DeviceChild.Interface @this, in global::System.Guid guid, [global::System.Runtime.InteropServices.Optional] global::Windows.Win32.System.Com.IUnknown* pData)
        {
            // Only the GUID is pinned, since pData is already an unmanaged COM pointer.
            fixed (global::System.Guid* guid2 = &guid)
            {
                return @this.SetPrivateDataInterface(guid2, pData);
            }
        }
    }
}
