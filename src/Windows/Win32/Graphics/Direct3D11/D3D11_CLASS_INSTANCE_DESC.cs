/*
 * Reports where a class instance's data lives: its ids, its constant buffer slot and offset, and
 * its base texture and sampler slots.
 */
using Windows.Win32.Foundation;

namespace Windows.Win32.Graphics.Direct3D11;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
internal struct D3D11_CLASS_INSTANCE_DESC
{
    internal uint InstanceId;

    internal uint InstanceIndex;

    internal uint TypeId;

    internal uint ConstantBuffer;

    internal uint BaseConstantBufferOffset;

    internal uint BaseTexture;

    internal uint BaseSampler;

    /// <summary>
    /// Created is a four-byte Win32 BOOL, not a C# bool.
    /// </summary>
    internal BOOL Created;
}
