/*
 * Extension methods give an IMFSourceReader.Interface reference managed calling forms for stream
 * selection, media type, seeking, sample reads, per-stream services and presentation attributes.
 * Each one pins any in, out or ref arguments with fixed, passes their addresses to the native
 * method and returns its HRESULT untouched. Two overloads instead pass null for pointer arguments
 * the caller leaves out. One SetCurrentMediaType overload fills the middle BOOL* with null. The
 * two-argument ReadSample overload passes null for all four output pointers, so no stream index,
 * flags, timestamp or sample comes back through it. No state is kept between calls.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Windows.Win32.Foundation;
using Windows.Win32.Media.MediaFoundation;
using Windows.Win32.System.Com;
using Windows.Win32.System.Com.StructuredStorage;

namespace Windows.Win32
{
	/// <summary>
	/// Stateless, and every member extends IMFSourceReader.Interface.
	/// </summary>
	[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
	internal static class Media_MediaFoundation_IMFSourceReader_Extensions
	{
		/// <inheritdoc cref="IMFSourceReader.GetStreamSelection(uint, BOOL*)"/>
		internal static unsafe global::Windows.Win32.Foundation.HRESULT GetStreamSelection(this global::Windows.Win32.Media.MediaFoundation.IMFSourceReader.Interface This, uint dwStreamIndex, out global::Windows.Win32.Foundation.BOOL pfSelected)
		{
			// Only the out BOOL is pinned, while the stream index is passed by value.
			fixed (global::Windows.Win32.Foundation.BOOL* pfSelected2 = &pfSelected)
				return This.GetStreamSelection(dwStreamIndex, pfSelected2);
		}

		/// <inheritdoc cref="IMFSourceReader.SetCurrentMediaType(uint, BOOL*, IMFMediaType*)"/>
		[OverloadResolutionPriority(1)]
		internal static unsafe global::Windows.Win32.Foundation.HRESULT SetCurrentMediaType(this global::Windows.Win32.Media.MediaFoundation.IMFSourceReader.Interface This, uint dwStreamIndex, global::Windows.Win32.Media.MediaFoundation.IMFMediaType* pMediaType) => This.SetCurrentMediaType(dwStreamIndex, null, pMediaType);

		/// <inheritdoc cref="IMFSourceReader.SetCurrentPosition(Guid*, PROPVARIANT*)"/>
		internal static unsafe global::Windows.Win32.Foundation.HRESULT SetCurrentPosition(this global::Windows.Win32.Media.MediaFoundation.IMFSourceReader.Interface This, in global::System.Guid guidTimeFormat, in global::Windows.Win32.System.Com.StructuredStorage.PROPVARIANT varPosition)
		{
			// The time-format Guid and the position PROPVARIANT are both taken by in and pinned,
			// so neither is copied on the way to the native call.
			fixed (global::Windows.Win32.System.Com.StructuredStorage.PROPVARIANT* varPosition2 = &varPosition)
			fixed (global::System.Guid* guidTimeFormat2 = &guidTimeFormat)
				return This.SetCurrentPosition(guidTimeFormat2, varPosition2);
		}

		/// <inheritdoc cref="IMFSourceReader.ReadSample(uint, uint, uint*, uint*, long*, IMFSample**)"/>
		internal static unsafe global::Windows.Win32.Foundation.HRESULT ReadSample(this global::Windows.Win32.Media.MediaFoundation.IMFSourceReader.Interface This, uint dwStreamIndex, uint dwControlFlags, out uint pdwActualStreamIndex, out uint pdwStreamFlags, out long pllTimestamp, [Optional] global::Windows.Win32.Media.MediaFoundation.IMFSample** ppSample)
		{
			// The three scalar outputs are pinned and written by the native call. ppSample stays a
			// raw optional pointer forwarded as given, so passing the address of an IMFSample*
			// local lets the call write a sample pointer there, and passing null forwards null.
			fixed (long* pllTimestamp2 = &pllTimestamp)
			fixed (uint* pdwStreamFlags2 = &pdwStreamFlags)
			fixed (uint* pdwActualStreamIndex2 = &pdwActualStreamIndex)
				return This.ReadSample(dwStreamIndex, dwControlFlags, pdwActualStreamIndex2, pdwStreamFlags2, pllTimestamp2, ppSample);
		}

		/// <inheritdoc cref="IMFSourceReader.ReadSample(uint, uint, uint*, uint*, long*, IMFSample**)"/>
		internal static unsafe global::Windows.Win32.Foundation.HRESULT ReadSample(this global::Windows.Win32.Media.MediaFoundation.IMFSourceReader.Interface This, uint dwStreamIndex, uint dwControlFlags) => This.ReadSample(dwStreamIndex, dwControlFlags, null, null, null, null);

		/// <inheritdoc cref="IMFSourceReader.GetServiceForStream(uint, Guid*, Guid*, void**)"/>
		[OverloadResolutionPriority(1)]
		[SuppressMessage("Usage", "CA2263:Prefer generic overload when type is known", Justification = "CsWin32")]
		internal static unsafe global::Windows.Win32.Foundation.HRESULT GetServiceForStream<T>(this global::Windows.Win32.Media.MediaFoundation.IMFSourceReader.Interface This, uint dwStreamIndex, in global::System.Guid guidService, out T* ppvObject)
			where T : unmanaged
		{
			// Only the service Guid needs pinning. The interface ID and the result slot are locals
			// of this frame.
			fixed (global::System.Guid* guidService2 = &guidService)
			{
				// The interface ID comes from typeof(T).GUID, so T must be the struct for the
				// interface wanted.
				var __riid = typeof(T).GUID;
				void* ppvObject2;
				var __result = This.GetServiceForStream(dwStreamIndex, guidService2, &__riid, &ppvObject2);
				// The void* result is cast to T* after the call returns, so ppvObject is assigned
				// whatever the HRESULT is.
				ppvObject = (T*)ppvObject2;
				return __result;
			}
		}

		/// <inheritdoc cref="IMFSourceReader.GetPresentationAttribute(uint, Guid*, PROPVARIANT*)"/>
		internal static unsafe global::Windows.Win32.Foundation.HRESULT GetPresentationAttribute(this global::Windows.Win32.Media.MediaFoundation.IMFSourceReader.Interface This, uint dwStreamIndex, in global::System.Guid guidAttribute, out global::Windows.Win32.System.Com.StructuredStorage.PROPVARIANT pvarAttribute)
		{
			// The PROPVARIANT is an out here, so the caller's variable is pinned and filled by the
			// native call, with no value supplied on input.
			fixed (global::Windows.Win32.System.Com.StructuredStorage.PROPVARIANT* pvarAttribute2 = &pvarAttribute)
			fixed (global::System.Guid* guidAttribute2 = &guidAttribute)
				return This.GetPresentationAttribute(dwStreamIndex, guidAttribute2, pvarAttribute2);
		}

	}
}
