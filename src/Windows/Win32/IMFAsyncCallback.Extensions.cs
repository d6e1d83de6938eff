using System.CodeDom.Compiler;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using Windows.Win32.Foundation;
using Foundation = Windows.Win32.Foundation;

namespace Windows.Win32
{
	[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
	internal static unsafe class Media_MediaFoundation_IMFAsyncCallback_Extensions
	{
		/// <inheritdoc cref="Windows.Win32.Media.MediaFoundation.IMFAsyncCallback.GetParameters(uint*, uint*)"/>
		internal static unsafe HRESULT GetParameters(this Windows.Win32.Media.MediaFoundation.IMFAsyncCallback.Interface @this, out uint pdwFlags, out uint pdwQueue)
		{
			fixed (uint* ppdwQueue = &pdwQueue)
			{
				fixed (uint* ppdwFlags = &pdwFlags)
				{
					return @this.GetParameters(ppdwFlags, ppdwQueue);
				}
			}
		}
	}
}
