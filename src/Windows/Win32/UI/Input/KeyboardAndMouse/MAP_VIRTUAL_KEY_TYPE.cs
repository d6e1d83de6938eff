/*
 * Translation modes for MapVirtualKey between virtual-key codes, scan codes and characters; the
 * _EX modes handle extended scan codes.
 */
namespace Windows.Win32.UI.Input.KeyboardAndMouse;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
internal enum MAP_VIRTUAL_KEY_TYPE : uint
{
    MAPVK_VK_TO_VSC = 0u,
    MAPVK_VSC_TO_VK = 1u,
    MAPVK_VK_TO_CHAR = 2u,
    MAPVK_VSC_TO_VK_EX = 3u,
    MAPVK_VK_TO_VSC_EX = 4u,
}
