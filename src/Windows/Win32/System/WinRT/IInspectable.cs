using System.Runtime.InteropServices;

namespace Windows.Win32.System.WinRT;

/// <summary>
/// The base of every Windows Runtime interface (inspectable.h); here only as the type of the
/// objects WinRT interop functions hand back.
/// </summary>
[Guid("AF86E2E0-B12D-4C6A-9C5A-D7AA65101E90")]
internal unsafe partial struct IInspectable : IComIID
{
    private void** lpVtbl;

    internal static readonly Guid IID_Guid = new Guid(0xAF86E2E0, 0xB12D, 0x4C6A, 0x9C, 0x5A, 0xD7, 0xAA, 0x65, 0x10, 0x1E, 0x90);
}
