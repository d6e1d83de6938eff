namespace Windows.Win32.UI.Shell;

using global::System;
using global::System.CodeDom.Compiler;
using global::System.Runtime.InteropServices;

using global::Windows.Win32.Foundation;
using global::Windows.Win32.System.Com;

/// <summary>
/// Metadata for the ShellLink class (CoClass).
/// </summary>
[Guid("00021401-0000-0000-C000-000000000046")]
[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
internal class ShellLink
{
    private static readonly Guid CLSID_ShellLink = new(0x00021401, 0, 0, 0xc0, 0, 0, 0, 0, 0, 0, 0x46);

    [Obsolete("Marshaling is disabled, so direct instantiation of co-creatable classes is not supported. Use ShellLink.CreateInstance<T> instead.")]
    public ShellLink() => throw new NotSupportedException("Marshaling is disabled, so direct instantiation of co-creatable classes is not supported. Use ShellLink.CreateInstance<T> instead.");

    /// <summary>
    /// Creates a class instance and returns its requested interface.
    /// </summary>
    /// <typeparam name="T">The requested interface to the newly created object.</typeparam>
    /// <param name="instance">The requested interface to the newly created object.</param>
    /// <returns>
    /// <para><b>S_OK</b> on success. Returns an error code on failure.</para>
    /// </returns>
    public static unsafe HRESULT CreateInstance<T>(out T* instance) where T : unmanaged
    {
        return PInvoke.CoCreateInstance<T>(CLSID_ShellLink, null, CLSCTX.CLSCTX_SERVER, out instance);
    }
}
