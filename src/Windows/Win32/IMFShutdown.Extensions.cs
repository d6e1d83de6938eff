/*
 * An extension method lets an IMFShutdown.Interface reference read its shutdown status into an out
 * enum. It pins the caller's variable, passes its address to the native call and returns that
 * call's HRESULT.
 */
using Windows.Win32.Foundation;
using Windows.Win32.Media.MediaFoundation;
using Windows.Win32.System.Com;

namespace Windows.Win32
{
	[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
	internal static class Media_MediaFoundation_IMFShutdown_Extensions
	{
		/// <inheritdoc cref="IMFShutdown.GetShutdownStatus(MFSHUTDOWN_STATUS*)"/>
		internal static unsafe global::Windows.Win32.Foundation.HRESULT GetShutdownStatus(this global::Windows.Win32.Media.MediaFoundation.IMFShutdown.Interface This, out global::Windows.Win32.Media.MediaFoundation.MFSHUTDOWN_STATUS pStatus)
		{
			fixed (global::Windows.Win32.Media.MediaFoundation.MFSHUTDOWN_STATUS* pStatus2 = &pStatus)
				return This.GetShutdownStatus(pStatus2);
		}

	}
}
