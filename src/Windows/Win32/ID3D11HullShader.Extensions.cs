/*
 * Gives the Direct3D 11 hull shader interface private-data overloads that accept the GUID by `in`
 * reference and the data as a span. Each overload pins its managed arguments and forwards to the
 * raw method inherited from the device-child interface. It returns that method's HRESULT as is.
 * The setter computes its byte count from the span, and no state is kept from one call to the
 * next.
 */
#pragma warning disable
#nullable enable
namespace Windows.Win32;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
internal static unsafe class Graphics_Direct3D11_ID3D11HullShader_Extensions
{
    /// <inheritdoc cref="Windows.Win32.Graphics.Direct3D11.ID3D11DeviceChild.GetPrivateData(in Guid, uint*, void*)" />
    internal static Windows.Win32.Foundation.HRESULT GetPrivateData(this Windows.Win32.Graphics.Direct3D11.ID3D11HullShader.Interface @this, in global::System.Guid guid, ref uint pDataSize, [global::System.Runtime.InteropServices.Optional] global::System.Span<byte> pData)
    {
        fixed (byte* pData2 = pData)
        {
            // The size argument is read and possibly written back by the native method through
            // this pinned address. The caller keeps it in line with `pData`, since it is not
            // computed from the span here.
            fixed (uint* pDataSize2 = &pDataSize)
            {
                fixed (global::System.Guid* guid2 = &guid)
                {
                    return @this.GetPrivateData(guid2, pDataSize2, pData2);
                }
            }
        }
    }

    /// <inheritdoc cref="Windows.Win32.Graphics.Direct3D11.ID3D11DeviceChild.SetPrivateData(in Guid, uint, void*)" />
    [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
    internal static Windows.Win32.Foundation.HRESULT SetPrivateData(this Windows.Win32.Graphics.Direct3D11.ID3D11HullShader.Interface @this, in global::System.Guid guid, [global::System.Runtime.InteropServices.Optional] global::System.ReadOnlySpan<byte> pData)
    {
        fixed (byte* pData2 = pData)
        {
            fixed (global::System.Guid* guid2 = &guid)
            {
                // The byte count is the span's length, so a 4-byte span stores a size of 4, and an
                // empty span stores 0 with a null pointer.
                return @this.SetPrivateData(guid2, (uint)pData.Length, pData2);
            }
        }
    }

    /// <inheritdoc cref="Windows.Win32.Graphics.Direct3D11.ID3D11DeviceChild.SetPrivateDataInterface(in Guid, IUnknown*)" />
    internal static Windows.Win32.Foundation.HRESULT SetPrivateDataInterface(this Windows.Win32.Graphics.Direct3D11.ID3D11HullShader.Interface @this, in global::System.Guid guid, [global::System.Runtime.InteropServices.Optional] Windows.Win32.System.Com.IUnknown* pData)
    {
        fixed (global::System.Guid* guid2 = &guid)
        {
            return @this.SetPrivateDataInterface(guid2, pData);
        }
    }
}
