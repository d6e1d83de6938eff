/*
 * Passed to CreateQuery and CreatePredicate, which both take this description.
 */
namespace Windows.Win32.Graphics.Direct3D11;

internal partial struct D3D11_QUERY_DESC
{
    internal D3D11_QUERY Query;

    internal uint MiscFlags;
}
