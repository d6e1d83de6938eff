/*
 * Extension methods let an IMFTransform.Interface reference be driven with managed arguments.
 * Stream limits, counts, info structs and status flags come back through out parameters, while
 * stream ID lists and output buffers are passed as spans. Each wrapper pins its arguments with
 * fixed before a single native call and returns that call's HRESULT. Span lengths are cast to uint
 * and supplied as the element counts the native methods take, so each count always matches the
 * span the caller built. No state is shared between the methods.
 */
using global::System.Diagnostics;
using global::System.Diagnostics.CodeAnalysis;
using Windows.Win32.Foundation;
using Windows.Win32.Media.MediaFoundation;
using Windows.Win32.System.Com;

namespace Windows.Win32
{
	/// <summary>
	/// Stateless, and every member extends IMFTransform.Interface.
	/// </summary>
	[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
	internal static class Media_MediaFoundation_IMFTransform_Extensions
	{
		/// <inheritdoc cref="IMFTransform.GetStreamLimits(uint*, uint*, uint*, uint*)"/>
		internal static unsafe global::Windows.Win32.Foundation.HRESULT GetStreamLimits(this global::Windows.Win32.Media.MediaFoundation.IMFTransform.Interface This, out uint pdwInputMinimum, out uint pdwInputMaximum, out uint pdwOutputMinimum, out uint pdwOutputMaximum)
		{
			// Four out counts are pinned. The order of the fixed statements has no effect, since
			// the call passes them in input minimum, input maximum, output minimum, output maximum
			// order.
			fixed (uint* pdwOutputMaximum2 = &pdwOutputMaximum)
			fixed (uint* pdwOutputMinimum2 = &pdwOutputMinimum)
			fixed (uint* pdwInputMaximum2 = &pdwInputMaximum)
			fixed (uint* pdwInputMinimum2 = &pdwInputMinimum)
				return This.GetStreamLimits(pdwInputMinimum2, pdwInputMaximum2, pdwOutputMinimum2, pdwOutputMaximum2);
		}

		/// <inheritdoc cref="IMFTransform.GetStreamCount(uint*, uint*)"/>
		internal static unsafe global::Windows.Win32.Foundation.HRESULT GetStreamCount(this global::Windows.Win32.Media.MediaFoundation.IMFTransform.Interface This, out uint pcInputStreams, out uint pcOutputStreams)
		{
			// Both stream counts are pinned and written by the native call in one step.
			fixed (uint* pcOutputStreams2 = &pcOutputStreams)
			fixed (uint* pcInputStreams2 = &pcInputStreams)
				return This.GetStreamCount(pcInputStreams2, pcOutputStreams2);
		}

		/// <inheritdoc cref="IMFTransform.GetStreamIDs(uint, uint*, uint, uint*)"/>
		internal static unsafe global::Windows.Win32.Foundation.HRESULT GetStreamIDs(this global::Windows.Win32.Media.MediaFoundation.IMFTransform.Interface This, global::System.Span<uint> pdwInputIDs, global::System.Span<uint> pdwOutputIDs)
		{
			// Each span's length becomes its count and precedes its pointer, so two input IDs and
			// three output IDs send (2, inputs, 3, outputs). An empty span pins to a null pointer
			// with count 0.
			fixed (uint* pdwOutputIDs2 = &pdwOutputIDs.GetPinnableReference())
			fixed (uint* pdwInputIDs2 = &pdwInputIDs.GetPinnableReference())
				return This.GetStreamIDs((uint)pdwInputIDs.Length, pdwInputIDs2, (uint)pdwOutputIDs.Length, pdwOutputIDs2);
		}

		/// <inheritdoc cref="IMFTransform.GetInputStreamInfo(uint, MFT_INPUT_STREAM_INFO*)"/>
		internal static unsafe global::Windows.Win32.Foundation.HRESULT GetInputStreamInfo(this global::Windows.Win32.Media.MediaFoundation.IMFTransform.Interface This, uint dwInputStreamID, out global::Windows.Win32.Media.MediaFoundation.MFT_INPUT_STREAM_INFO pStreamInfo)
		{
			// The info struct is pinned and filled in place for the given input stream ID.
			// GetOutputStreamInfo below does the same for output streams.
			fixed (global::Windows.Win32.Media.MediaFoundation.MFT_INPUT_STREAM_INFO* pStreamInfo2 = &pStreamInfo)
				return This.GetInputStreamInfo(dwInputStreamID, pStreamInfo2);
		}

		/// <inheritdoc cref="IMFTransform.GetOutputStreamInfo(uint, MFT_OUTPUT_STREAM_INFO*)"/>
		internal static unsafe global::Windows.Win32.Foundation.HRESULT GetOutputStreamInfo(this global::Windows.Win32.Media.MediaFoundation.IMFTransform.Interface This, uint dwOutputStreamID, out global::Windows.Win32.Media.MediaFoundation.MFT_OUTPUT_STREAM_INFO pStreamInfo)
		{
			fixed (global::Windows.Win32.Media.MediaFoundation.MFT_OUTPUT_STREAM_INFO* pStreamInfo2 = &pStreamInfo)
				return This.GetOutputStreamInfo(dwOutputStreamID, pStreamInfo2);
		}

		/// <inheritdoc cref="IMFTransform.AddInputStreams(uint, uint*)"/>
		internal static unsafe global::Windows.Win32.Foundation.HRESULT AddInputStreams(this global::Windows.Win32.Media.MediaFoundation.IMFTransform.Interface This, uint cStreams, in uint adwStreamIDs)
		{
			// cStreams is given separately, so adwStreamIDs must refer to the first of cStreams
			// contiguous values. For three new streams, pass 3 and the first element of a
			// three-element array; pinning that element keeps the whole array in place.
			fixed (uint* adwStreamIDs2 = &adwStreamIDs)
				return This.AddInputStreams(cStreams, adwStreamIDs2);
		}

		/// <inheritdoc cref="IMFTransform.GetInputStatus(uint, uint*)"/>
		internal static unsafe global::Windows.Win32.Foundation.HRESULT GetInputStatus(this global::Windows.Win32.Media.MediaFoundation.IMFTransform.Interface This, uint dwInputStreamID, out uint pdwFlags)
		{
			// The flags for the given input stream are written into the pinned out uint.
			fixed (uint* pdwFlags2 = &pdwFlags)
				return This.GetInputStatus(dwInputStreamID, pdwFlags2);
		}

		/// <inheritdoc cref="IMFTransform.GetOutputStatus(uint*)"/>
		internal static unsafe global::Windows.Win32.Foundation.HRESULT GetOutputStatus(this global::Windows.Win32.Media.MediaFoundation.IMFTransform.Interface This, out uint pdwFlags)
		{
			// Same pattern as GetInputStatus, but it takes no stream ID.
			fixed (uint* pdwFlags2 = &pdwFlags)
				return This.GetOutputStatus(pdwFlags2);
		}

		/// <inheritdoc cref="IMFTransform.ProcessOutput(uint, uint, MFT_OUTPUT_DATA_BUFFER*, uint*)"/>
		[global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
		internal static unsafe global::Windows.Win32.Foundation.HRESULT ProcessOutput(this global::Windows.Win32.Media.MediaFoundation.IMFTransform.Interface This, uint dwFlags, global::System.ReadOnlySpan<global::Windows.Win32.Media.MediaFoundation.MFT_OUTPUT_DATA_BUFFER> pOutputSamples, out uint pdwStatus)
		{
			// The span length becomes the buffer count, so a one-element span sends 1 and the
			// address of that element. OverloadResolutionPriority(1) makes the compiler prefer
			// this overload when another same-named extension also fits a call.
			fixed (uint* pdwStatus2 = &pdwStatus)
			fixed (MFT_OUTPUT_DATA_BUFFER* pOutputSamples2 = &pOutputSamples.GetPinnableReference())
				return This.ProcessOutput(dwFlags, (uint)pOutputSamples.Length, pOutputSamples2, pdwStatus2);
		}

	}
}
