/*
 * One stream-output element for CreateGeometryShaderWithStreamOutput, which takes NumEntries of
 * these through a pointer.
 */
namespace Windows.Win32.Graphics.Direct3D11;

internal partial struct D3D11_SO_DECLARATION_ENTRY
{
    internal uint Stream;

    internal Windows.Win32.Foundation.PCSTR SemanticName;

    internal uint SemanticIndex;

    internal byte StartComponent;

    internal byte ComponentCount;

    internal byte OutputSlot;
}
