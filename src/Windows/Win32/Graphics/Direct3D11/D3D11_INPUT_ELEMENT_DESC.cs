/*
 * Describes one vertex attribute for CreateInputLayout, which matches SemanticName and
 * SemanticIndex against the shader's input signature.
 */
using Windows.Win32.Graphics.Dxgi.Common;

namespace Windows.Win32.Graphics.Direct3D11;

internal partial struct D3D11_INPUT_ELEMENT_DESC
{
    internal Windows.Win32.Foundation.PCSTR SemanticName;

    internal uint SemanticIndex;

    internal DXGI_FORMAT Format;

    internal uint InputSlot;

    internal uint AlignedByteOffset;

    internal D3D11_INPUT_CLASSIFICATION InputSlotClass;

    internal uint InstanceDataStepRate;
}
