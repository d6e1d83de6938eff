/*
 * Gives ID3D11ClassInstance callers overloads that take refs, spans and `out` structs instead of
 * raw pointers. Each extension pins its by-reference arguments with `fixed` and passes the
 * resulting pointers to the pointer-based interface method of the same name. It returns that
 * call's HRESULT unchanged, or nothing for the void methods. The pins last only for the native
 * call, so none of these pointers stays valid after a wrapper returns. CS1591 is disabled because
 * the members take their XML text from `inheritdoc` instead of writing their own.
 */
#pragma warning disable CS1591

namespace Windows.Win32
{
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
    internal static class Graphics_Direct3D11_ID3D11ClassInstance_Extensions
    {
        /// <inheritdoc cref="Windows.Win32.Graphics.Direct3D11.ID3D11ClassInstance.GetPrivateData"/>
        internal static unsafe global::Windows.Win32.Foundation.HRESULT GetPrivateData(this global::Windows.Win32.Graphics.Direct3D11.ID3D11ClassInstance.Interface @this, in global::System.Guid guid, ref uint pDataSize, [global::System.Runtime.InteropServices.Optional] global::System.Span<byte> pData)
        {
            // An empty span pins to a null pointer, so calling with no buffer hands the native
            // method null data. The span's length is never passed; the native side sees only the
            // caller-supplied pDataSize.
            fixed (byte* pData2 = &pData.GetPinnableReference())
            {
                // pDataSize is pinned, not copied, so any size the native method writes back lands
                // directly in the caller's variable.
                fixed (uint* pDataSize2 = &pDataSize)
                fixed (global::System.Guid* guid2 = &guid)
                {
                    return @this.GetPrivateData(guid2, pDataSize2, pData2);
                }
            }
        }

        /// <inheritdoc cref="Windows.Win32.Graphics.Direct3D11.ID3D11ClassInstance.SetPrivateData"/>
        [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
        internal static unsafe global::Windows.Win32.Foundation.HRESULT SetPrivateData(this global::Windows.Win32.Graphics.Direct3D11.ID3D11ClassInstance.Interface @this, in global::System.Guid guid, [global::System.Runtime.InteropServices.Optional] global::System.ReadOnlySpan<byte> pData)
        {
            // The byte count is taken from the span, so a 16-byte span sends 16 and an empty one
            // sends 0 with a null pointer. The cast to uint cannot wrap because a span length is
            // never negative. OverloadResolutionPriority(1) makes the compiler prefer this
            // overload over equally applicable ones of the same name.
            fixed (byte* pData2 = &pData.GetPinnableReference())
            {
                fixed (global::System.Guid* guid2 = &guid)
                {
                    return @this.SetPrivateData(guid2, (uint)pData.Length, pData2);
                }
            }
        }

        /// <inheritdoc cref="Windows.Win32.Graphics.Direct3D11.ID3D11ClassInstance.SetPrivateDataInterface"/>
        internal static unsafe global::Windows.Win32.Foundation.HRESULT SetPrivateDataInterface(this global::Windows.Win32.Graphics.Direct3D11.ID3D11ClassInstance.Interface @this, in global::System.Guid guid, [global::System.Runtime.InteropServices.Optional] global::Windows.Win32.System.Com.IUnknown* pData)
        {
            // Only the GUID is pinned; pData is already an unmanaged COM pointer and is forwarded
            // as is.
            fixed (global::System.Guid* guid2 = &guid)
            {
                return @this.SetPrivateDataInterface(guid2, pData);
            }
        }

        /// <inheritdoc cref="Windows.Win32.Graphics.Direct3D11.ID3D11ClassInstance.GetDesc"/>
        internal static unsafe void GetDesc(this global::Windows.Win32.Graphics.Direct3D11.ID3D11ClassInstance.Interface @this, out global::Windows.Win32.Graphics.Direct3D11.D3D11_CLASS_INSTANCE_DESC pDesc)
        {
            // The wrapper never assigns pDesc itself, so its contents are exactly what the native
            // GetDesc writes through the pinned address.
            fixed (global::Windows.Win32.Graphics.Direct3D11.D3D11_CLASS_INSTANCE_DESC* pDesc2 = &pDesc)
            {
                @this.GetDesc(pDesc2);
            }
        }

        /// <inheritdoc cref="Windows.Win32.Graphics.Direct3D11.ID3D11ClassInstance.GetInstanceName"/>
        internal static unsafe void GetInstanceName(this global::Windows.Win32.Graphics.Direct3D11.ID3D11ClassInstance.Interface @this, [global::System.Runtime.InteropServices.Optional] global::Windows.Win32.Foundation.PSTR pInstanceName, ref nuint pBufferLength)
        {
            // pInstanceName is already a raw pointer and needs no pinning; only the length is
            // pinned, so a value written back by the native side reaches the caller's
            // pBufferLength.
            fixed (nuint* pBufferLength2 = &pBufferLength)
            {
                @this.GetInstanceName(pInstanceName, pBufferLength2);
            }
        }

        /// <inheritdoc cref="Windows.Win32.Graphics.Direct3D11.ID3D11ClassInstance.GetTypeName"/>
        internal static unsafe void GetTypeName(this global::Windows.Win32.Graphics.Direct3D11.ID3D11ClassInstance.Interface @this, [global::System.Runtime.InteropServices.Optional] global::Windows.Win32.Foundation.PSTR pTypeName, ref nuint pBufferLength)
        {
            // As with GetInstanceName, the name pointer is forwarded untouched and the caller's
            // pBufferLength is updated in place through its pinned address.
            fixed (nuint* pBufferLength2 = &pBufferLength)
            {
                @this.GetTypeName(pTypeName, pBufferLength2);
            }
        }
    }
}
