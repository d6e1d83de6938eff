/*
 * Lets callers use ID3D11Counter with an `in` GUID, a `ref` size, spans and an `out` description
 * struct instead of raw pointers. Each overload pins these with `fixed` and calls the interface
 * method of the same name. It returns that method's HRESULT unchanged, or returns nothing in the
 * case of GetDesc. No pinned address outlives the call it was made for.
 */
#pragma warning disable CS1591

namespace Windows.Win32
{
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
    internal static class Graphics_Direct3D11_ID3D11Counter_Extensions
    {
        /// <inheritdoc cref="Windows.Win32.Graphics.Direct3D11.ID3D11Counter.GetPrivateData"/>
        internal static unsafe global::Windows.Win32.Foundation.HRESULT GetPrivateData(this global::Windows.Win32.Graphics.Direct3D11.ID3D11Counter.Interface @this, in global::System.Guid guid, ref uint pDataSize, [global::System.Runtime.InteropServices.Optional] global::System.Span<byte> pData)
        {
            // An empty span produces a null data pointer. The buffer size reaches native code only
            // through pDataSize, which is pinned so a written-back value updates the caller's
            // variable.
            fixed (byte* pData2 = &pData.GetPinnableReference())
            {
                fixed (uint* pDataSize2 = &pDataSize)
                fixed (global::System.Guid* guid2 = &guid)
                {
                    return @this.GetPrivateData(guid2, pDataSize2, pData2);
                }
            }
        }

        /// <inheritdoc cref="Windows.Win32.Graphics.Direct3D11.ID3D11Counter.SetPrivateData"/>
        [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
        internal static unsafe global::Windows.Win32.Foundation.HRESULT SetPrivateData(this global::Windows.Win32.Graphics.Direct3D11.ID3D11Counter.Interface @this, in global::System.Guid guid, [global::System.Runtime.InteropServices.Optional] global::System.ReadOnlySpan<byte> pData)
        {
            // The span supplies the byte count, so 12 bytes passes 12 and an empty span passes 0
            // with a null pointer. The uint cast cannot wrap because span lengths are never
            // negative.
            fixed (byte* pData2 = &pData.GetPinnableReference())
            {
                fixed (global::System.Guid* guid2 = &guid)
                {
                    return @this.SetPrivateData(guid2, (uint)pData.Length, pData2);
                }
            }
        }

        /// <inheritdoc cref="Windows.Win32.Graphics.Direct3D11.ID3D11Counter.SetPrivateDataInterface"/>
        internal static unsafe global::Windows.Win32.Foundation.HRESULT SetPrivateDataInterface(this global::Windows.Win32.Graphics.Direct3D11.ID3D11Counter.Interface @this, in global::System.Guid guid, [global::System.Runtime.InteropServices.Optional] global::Windows.Win32.System.Com.IUnknown* pData)
        {
            // pData is already an unmanaged COM pointer and is passed through; only the GUID is
            // pinned.
            fixed (global::System.Guid* guid2 = &guid)
            {
                return @this.SetPrivateDataInterface(guid2, pData);
            }
        }

        /// <inheritdoc cref="Windows.Win32.Graphics.Direct3D11.ID3D11Counter.GetDesc"/>
        internal static unsafe void GetDesc(this global::Windows.Win32.Graphics.Direct3D11.ID3D11Counter.Interface @this, out global::Windows.Win32.Graphics.Direct3D11.D3D11_COUNTER_DESC pDesc)
        {
            // The wrapper itself never writes pDesc; the counter description the caller receives
            // is whatever the native GetDesc stores at the pinned address.
            fixed (global::Windows.Win32.Graphics.Direct3D11.D3D11_COUNTER_DESC* pDesc2 = &pDesc)
            {
                @this.GetDesc(pDesc2);
            }
        }
    }
}
