/*
 * Extension methods give an IMFSample interface reference a managed calling form for each
 * attribute and sample query it exposes. Guid keys arrive as in references, results leave through
 * out or ref parameters, and buffers come as spans or strings. Each method pins those managed
 * locations with fixed, passes the raw pointers the native methods take, makes one call and
 * returns that call's HRESULT unchanged. The methods share no state and need no call order.
 * Several overloads pass null pointers for outputs the caller leaves out.
 */
using global::System.Diagnostics;
using global::System.Diagnostics.CodeAnalysis;
using global::System.Runtime.CompilerServices;
using global::System.Runtime.InteropServices;
using Windows.Win32.Foundation;
using Windows.Win32.Media.MediaFoundation;
using Windows.Win32.System.Com;
using Windows.Win32.System.Com.StructuredStorage;

namespace Windows.Win32
{
	/// <summary>
	/// Holds no fields, and every member is a static extension on IMFSample.Interface, so a call
	/// reads like an instance call, e.g. sample.GetUINT32(in key, out var n).
	/// </summary>
	[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
	internal static class Media_MediaFoundation_IMFSample_Extensions
	{
		/// <inheritdoc cref="IMFAttributes.GetItem(Guid*, PROPVARIANT*)"/>
		internal static unsafe global::Windows.Win32.Foundation.HRESULT GetItem(this global::Windows.Win32.Media.MediaFoundation.IMFSample.Interface This, in global::System.Guid guidKey, ref global::Windows.Win32.System.Com.StructuredStorage.PROPVARIANT pValue)
		{
			// The caller's PROPVARIANT and key are pinned so a garbage collection during the
			// native call cannot move them. The PROPVARIANT is passed by ref, so its storage is
			// handed over as is and the native side writes the stored value into it.
			fixed (global::Windows.Win32.System.Com.StructuredStorage.PROPVARIANT* pValue2 = &pValue)
			fixed (global::System.Guid* guidKey2 = &guidKey)
				return This.GetItem(guidKey2, pValue2);
		}

		/// <inheritdoc cref="IMFAttributes.GetItem(Guid*, PROPVARIANT*)"/>
		[OverloadResolutionPriority(1)]
		internal static unsafe global::Windows.Win32.Foundation.HRESULT GetItem(this global::Windows.Win32.Media.MediaFoundation.IMFSample.Interface This, in global::System.Guid guidKey)
		{
			// A null value pointer means no PROPVARIANT is filled in, and the caller gets only the
			// HRESULT for the key. OverloadResolutionPriority(1) makes the compiler prefer this
			// overload when more than one same-named extension here fits a call.
			fixed (global::System.Guid* guidKey2 = &guidKey)
				return This.GetItem(guidKey2, null);
		}

		/// <inheritdoc cref="IMFAttributes.GetItemType(Guid*, MF_ATTRIBUTE_TYPE*)"/>
		internal static unsafe global::Windows.Win32.Foundation.HRESULT GetItemType(this global::Windows.Win32.Media.MediaFoundation.IMFSample.Interface This, in global::System.Guid guidKey, out global::Windows.Win32.Media.MediaFoundation.MF_ATTRIBUTE_TYPE pType)
		{
			// The out enum is written directly by the native call through its pinned address. The
			// wrapper never assigns it itself.
			fixed (global::Windows.Win32.Media.MediaFoundation.MF_ATTRIBUTE_TYPE* pType2 = &pType)
			fixed (global::System.Guid* guidKey2 = &guidKey)
				return This.GetItemType(guidKey2, pType2);
		}

		/// <inheritdoc cref="IMFAttributes.CompareItem(Guid*, PROPVARIANT*, BOOL*)"/>
		internal static unsafe global::Windows.Win32.Foundation.HRESULT CompareItem(this global::Windows.Win32.Media.MediaFoundation.IMFSample.Interface This, in global::System.Guid guidKey, in global::Windows.Win32.System.Com.StructuredStorage.PROPVARIANT Value, out global::Windows.Win32.Foundation.BOOL pbResult)
		{
			// All three arguments are pinned: the key and the PROPVARIANT to compare by in, so no
			// copy is made, and the BOOL result by out.
			fixed (global::Windows.Win32.Foundation.BOOL* pbResult2 = &pbResult)
			fixed (global::Windows.Win32.System.Com.StructuredStorage.PROPVARIANT* Value2 = &Value)
			fixed (global::System.Guid* guidKey2 = &guidKey)
				return This.CompareItem(guidKey2, Value2, pbResult2);
		}

		/// <inheritdoc cref="IMFAttributes.Compare(IMFAttributes*, MF_ATTRIBUTES_MATCH_TYPE, BOOL*)"/>
		internal static unsafe global::Windows.Win32.Foundation.HRESULT Compare(this global::Windows.Win32.Media.MediaFoundation.IMFSample.Interface This, [Optional] global::Windows.Win32.Media.MediaFoundation.IMFAttributes* pTheirs, global::Windows.Win32.Media.MediaFoundation.MF_ATTRIBUTES_MATCH_TYPE MatchType, out global::Windows.Win32.Foundation.BOOL pbResult)
		{
			// pTheirs is already a raw pointer and is forwarded unchanged, including when it is
			// null. Only the out BOOL needs pinning.
			fixed (global::Windows.Win32.Foundation.BOOL* pbResult2 = &pbResult)
				return This.Compare(pTheirs, MatchType, pbResult2);
		}

		/// <inheritdoc cref="IMFAttributes.GetUINT32(Guid*, uint*)"/>
		internal static unsafe global::Windows.Win32.Foundation.HRESULT GetUINT32(this global::Windows.Win32.Media.MediaFoundation.IMFSample.Interface This, in global::System.Guid guidKey, out uint punValue)
		{
			// fixed lets the out target be a plain local or a field of a heap object alike,
			// because pinning keeps either address stable for the length of the native call.
			fixed (uint* punValue2 = &punValue)
			fixed (global::System.Guid* guidKey2 = &guidKey)
				return This.GetUINT32(guidKey2, punValue2);
		}

		/// <inheritdoc cref="IMFAttributes.GetUINT64(Guid*, ulong*)"/>
		internal static unsafe global::Windows.Win32.Foundation.HRESULT GetUINT64(this global::Windows.Win32.Media.MediaFoundation.IMFSample.Interface This, in global::System.Guid guidKey, out ulong punValue)
		{
			// Same pattern as GetUINT32, with a 64-bit out value pinned alongside the key.
			fixed (ulong* punValue2 = &punValue)
			fixed (global::System.Guid* guidKey2 = &guidKey)
				return This.GetUINT64(guidKey2, punValue2);
		}

		/// <inheritdoc cref="IMFAttributes.GetDouble(Guid*, double*)"/>
		internal static unsafe global::Windows.Win32.Foundation.HRESULT GetDouble(this global::Windows.Win32.Media.MediaFoundation.IMFSample.Interface This, in global::System.Guid guidKey, out double pfValue)
		{
			// The out double and the key are pinned, and the value is written straight into the
			// caller's variable.
			fixed (double* pfValue2 = &pfValue)
			fixed (global::System.Guid* guidKey2 = &guidKey)
				return This.GetDouble(guidKey2, pfValue2);
		}

		/// <inheritdoc cref="IMFAttributes.GetGUID(Guid*, Guid*)"/>
		internal static unsafe global::Windows.Win32.Foundation.HRESULT GetGUID(this global::Windows.Win32.Media.MediaFoundation.IMFSample.Interface This, in global::System.Guid guidKey, out global::System.Guid pguidValue)
		{
			// The key and the out Guid are separate pinned locations, so the caller may pass one
			// variable as the key and receive the value into another.
			fixed (global::System.Guid* pguidValue2 = &pguidValue)
			fixed (global::System.Guid* guidKey2 = &guidKey)
				return This.GetGUID(guidKey2, pguidValue2);
		}

		/// <inheritdoc cref="IMFAttributes.GetStringLength(Guid*, uint*)"/>
		internal static unsafe global::Windows.Win32.Foundation.HRESULT GetStringLength(this global::Windows.Win32.Media.MediaFoundation.IMFSample.Interface This, in global::System.Guid guidKey, out uint pcchLength)
		{
			// The count returned here can be used to size the Span<char> handed to the GetString
			// overloads below.
			fixed (uint* pcchLength2 = &pcchLength)
			fixed (global::System.Guid* guidKey2 = &guidKey)
				return This.GetStringLength(guidKey2, pcchLength2);
		}

		/// <inheritdoc cref="IMFAttributes.GetString(Guid*, PWSTR, uint, uint*)"/>
		[OverloadResolutionPriority(1)]
		internal static unsafe global::Windows.Win32.Foundation.HRESULT GetString(this global::Windows.Win32.Media.MediaFoundation.IMFSample.Interface This, in global::System.Guid guidKey, global::System.Span<char> pwszValue, ref uint pcchLength)
		{
			// The span's length is passed as the buffer capacity in chars, so a 64-char span sends
			// 64. An empty span pins to a null pointer with capacity 0. pcchLength is ref, so its
			// incoming value goes to the native side and the native result can replace it.
			fixed (uint* pcchLength2 = &pcchLength)
			fixed (char* pwszValue2 = &pwszValue.GetPinnableReference())
			fixed (global::System.Guid* guidKey2 = &guidKey)
				return This.GetString(guidKey2, (global::Windows.Win32.Foundation.PWSTR)pwszValue2, (uint)pwszValue.Length, pcchLength2);
		}

		/// <inheritdoc cref="IMFAttributes.GetString(Guid*, PWSTR, uint, uint*)"/>
		internal static unsafe global::Windows.Win32.Foundation.HRESULT GetString(this global::Windows.Win32.Media.MediaFoundation.IMFSample.Interface This, in global::System.Guid guidKey, global::System.Span<char> pwszValue)
		{
			// Same as the overload above, but it passes null for the length pointer, so no length
			// comes back to the caller.
			fixed (char* pwszValue2 = &pwszValue.GetPinnableReference())
			fixed (global::System.Guid* guidKey2 = &guidKey)
				return This.GetString(guidKey2, (global::Windows.Win32.Foundation.PWSTR)pwszValue2, (uint)pwszValue.Length, null);
		}

		/// <inheritdoc cref="IMFAttributes.GetAllocatedString(Guid*, PWSTR*, uint*)"/>
		internal static unsafe global::Windows.Win32.Foundation.HRESULT GetAllocatedString(this global::Windows.Win32.Media.MediaFoundation.IMFSample.Interface This, in global::System.Guid guidKey, out global::Windows.Win32.Foundation.PWSTR ppwszValue, out uint pcchLength)
		{
			// The wrapper only pins the two out targets. It neither copies nor frees whatever the
			// returned PWSTR points at, so releasing that memory is left to the caller.
			fixed (uint* pcchLength2 = &pcchLength)
			fixed (global::Windows.Win32.Foundation.PWSTR* ppwszValue2 = &ppwszValue)
			fixed (global::System.Guid* guidKey2 = &guidKey)
				return This.GetAllocatedString(guidKey2, ppwszValue2, pcchLength2);
		}

		/// <inheritdoc cref="IMFAttributes.GetBlobSize(Guid*, uint*)"/>
		internal static unsafe global::Windows.Win32.Foundation.HRESULT GetBlobSize(this global::Windows.Win32.Media.MediaFoundation.IMFSample.Interface This, in global::System.Guid guidKey, out uint pcbBlobSize)
		{
			// Only the out size and the key are pinned. The count can size the Span<byte> given to
			// GetBlob.
			fixed (uint* pcbBlobSize2 = &pcbBlobSize)
			fixed (global::System.Guid* guidKey2 = &guidKey)
				return This.GetBlobSize(guidKey2, pcbBlobSize2);
		}

		/// <inheritdoc cref="IMFAttributes.GetBlob(Guid*, byte*, uint, uint*)"/>
		[OverloadResolutionPriority(1)]
		internal static unsafe global::Windows.Win32.Foundation.HRESULT GetBlob(this global::Windows.Win32.Media.MediaFoundation.IMFSample.Interface This, in global::System.Guid guidKey, global::System.Span<byte> pBuf, ref uint pcbBlobSize)
		{
			// The buffer capacity is pBuf.Length cast to uint, so a 16-byte span sends 16. An
			// empty span pins to a null pointer with capacity 0. pcbBlobSize is ref and carries
			// the native size result back.
			fixed (uint* pcbBlobSize2 = &pcbBlobSize)
			fixed (byte* pBuf2 = &pBuf.GetPinnableReference())
			fixed (global::System.Guid* guidKey2 = &guidKey)
				return This.GetBlob(guidKey2, pBuf2, (uint)pBuf.Length, pcbBlobSize2);
		}

		/// <inheritdoc cref="IMFAttributes.GetBlob(Guid*, byte*, uint, uint*)"/>
		internal static unsafe global::Windows.Win32.Foundation.HRESULT GetBlob(this global::Windows.Win32.Media.MediaFoundation.IMFSample.Interface This, in global::System.Guid guidKey, global::System.Span<byte> pBuf)
		{
			// Passes null in place of the size pointer, so only the bytes copied into pBuf and the
			// HRESULT reach the caller.
			fixed (byte* pBuf2 = &pBuf.GetPinnableReference())
			fixed (global::System.Guid* guidKey2 = &guidKey)
				return This.GetBlob(guidKey2, pBuf2, (uint)pBuf.Length, null);
		}

		/// <inheritdoc cref="IMFAttributes.GetAllocatedBlob(Guid*, byte**, uint*)"/>
		internal static unsafe global::Windows.Win32.Foundation.HRESULT GetAllocatedBlob(this global::Windows.Win32.Media.MediaFoundation.IMFSample.Interface This, in global::System.Guid guidKey, byte** ppBuf, out uint pcbSize)
		{
			// ppBuf is taken as a raw byte** and forwarded as is, so the caller supplies the
			// address that receives the buffer pointer. Only the size output is pinned here.
			fixed (uint* pcbSize2 = &pcbSize)
			fixed (global::System.Guid* guidKey2 = &guidKey)
				return This.GetAllocatedBlob(guidKey2, ppBuf, pcbSize2);
		}

		/// <inheritdoc cref="IMFAttributes.GetUnknown(Guid*, Guid*, void**)"/>
		[OverloadResolutionPriority(1)]
		[SuppressMessage("Usage", "CA2263:Prefer generic overload when type is known", Justification = "CsWin32")]
		internal static unsafe global::Windows.Win32.Foundation.HRESULT GetUnknown<T>(this global::Windows.Win32.Media.MediaFoundation.IMFSample.Interface This, in global::System.Guid guidKey, out T* ppv)
			where T : unmanaged
		{
			// Only the key needs pinning. The interface ID and the result pointer live in locals
			// of this frame, whose addresses are already stable.
			fixed (global::System.Guid* guidKey2 = &guidKey)
			{
				// The requested interface ID is T's type GUID, so T must be the interface struct
				// whose ID names the wanted interface.
				var __riid = typeof(T).GUID;
				void* ppv2;
				// The native call writes an untyped void* into the local. That pointer is then
				// cast to T* for the out parameter, so ppv is assigned after the call whatever the
				// HRESULT is.
				var __result = This.GetUnknown(guidKey2, &__riid, &ppv2);
				ppv = (T*)ppv2;
				return __result;
			}
		}

		/// <inheritdoc cref="IMFAttributes.SetItem(Guid*, PROPVARIANT*)"/>
		internal static unsafe global::Windows.Win32.Foundation.HRESULT SetItem(this global::Windows.Win32.Media.MediaFoundation.IMFSample.Interface This, in global::System.Guid guidKey, in global::Windows.Win32.System.Com.StructuredStorage.PROPVARIANT Value)
		{
			// Value is taken by in, so the PROPVARIANT is passed by address without a copy, and
			// the wrapper never changes it.
			fixed (global::Windows.Win32.System.Com.StructuredStorage.PROPVARIANT* Value2 = &Value)
			fixed (global::System.Guid* guidKey2 = &guidKey)
				return This.SetItem(guidKey2, Value2);
		}

		/// <inheritdoc cref="IMFAttributes.DeleteItem(Guid*)"/>
		internal static unsafe global::Windows.Win32.Foundation.HRESULT DeleteItem(this global::Windows.Win32.Media.MediaFoundation.IMFSample.Interface This, in global::System.Guid guidKey)
		{
			// Only the key is pinned, because the call takes nothing else.
			fixed (global::System.Guid* guidKey2 = &guidKey)
				return This.DeleteItem(guidKey2);
		}

		/// <inheritdoc cref="IMFAttributes.SetUINT32(Guid*, uint)"/>
		internal static unsafe global::Windows.Win32.Foundation.HRESULT SetUINT32(this global::Windows.Win32.Media.MediaFoundation.IMFSample.Interface This, in global::System.Guid guidKey, uint unValue)
		{
			// The value travels by value, so only the key needs a pinned address. SetUINT64 and
			// SetDouble below follow the same shape.
			fixed (global::System.Guid* guidKey2 = &guidKey)
				return This.SetUINT32(guidKey2, unValue);
		}

		/// <inheritdoc cref="IMFAttributes.SetUINT64(Guid*, ulong)"/>
		internal static unsafe global::Windows.Win32.Foundation.HRESULT SetUINT64(this global::Windows.Win32.Media.MediaFoundation.IMFSample.Interface This, in global::System.Guid guidKey, ulong unValue)
		{
			fixed (global::System.Guid* guidKey2 = &guidKey)
				return This.SetUINT64(guidKey2, unValue);
		}

		/// <inheritdoc cref="IMFAttributes.SetDouble(Guid*, double)"/>
		internal static unsafe global::Windows.Win32.Foundation.HRESULT SetDouble(this global::Windows.Win32.Media.MediaFoundation.IMFSample.Interface This, in global::System.Guid guidKey, double fValue)
		{
			fixed (global::System.Guid* guidKey2 = &guidKey)
				return This.SetDouble(guidKey2, fValue);
		}

		/// <inheritdoc cref="IMFAttributes.SetGUID(Guid*, Guid*)"/>
		internal static unsafe global::Windows.Win32.Foundation.HRESULT SetGUID(this global::Windows.Win32.Media.MediaFoundation.IMFSample.Interface This, in global::System.Guid guidKey, in global::System.Guid guidValue)
		{
			// Both Guids are taken by in and pinned, so neither is copied before the native call
			// reads them.
			fixed (global::System.Guid* guidValue2 = &guidValue)
			fixed (global::System.Guid* guidKey2 = &guidKey)
				return This.SetGUID(guidKey2, guidValue2);
		}

		/// <inheritdoc cref="IMFAttributes.SetString(Guid*, PCWSTR)"/>
		internal static unsafe global::Windows.Win32.Foundation.HRESULT SetString(this global::Windows.Win32.Media.MediaFoundation.IMFSample.Interface This, in global::System.Guid guidKey, string wszValue)
		{
			// fixed on a string yields a pointer to its first char. .NET strings keep a null
			// terminator after their last char, so the pointer works as a PCWSTR. A null string
			// yields a null pointer.
			fixed (char* wszValue2 = wszValue)
			fixed (global::System.Guid* guidKey2 = &guidKey)
				return This.SetString(guidKey2, (global::Windows.Win32.Foundation.PCWSTR)wszValue2);
		}

		/// <inheritdoc cref="IMFAttributes.SetBlob(Guid*, byte*, uint)"/>
		[OverloadResolutionPriority(1)]
		internal static unsafe global::Windows.Win32.Foundation.HRESULT SetBlob(this global::Windows.Win32.Media.MediaFoundation.IMFSample.Interface This, in global::System.Guid guidKey, global::System.ReadOnlySpan<byte> pBuf)
		{
			// The length is the span's length cast to uint, and an empty span pins to a null
			// pointer with length 0. Taking a ReadOnlySpan lets arrays, stack buffers and slices
			// all be passed.
			fixed (byte* pBuf2 = &pBuf.GetPinnableReference())
			fixed (global::System.Guid* guidKey2 = &guidKey)
				return This.SetBlob(guidKey2, pBuf2, (uint)pBuf.Length);
		}

		/// <inheritdoc cref="IMFAttributes.SetUnknown(Guid*, IUnknown*)"/>
		internal static unsafe global::Windows.Win32.Foundation.HRESULT SetUnknown(this global::Windows.Win32.Media.MediaFoundation.IMFSample.Interface This, in global::System.Guid guidKey, global::Windows.Win32.System.Com.IUnknown* pUnknown)
		{
			// pUnknown is a raw COM pointer and is forwarded untouched. Only the key needs
			// pinning.
			fixed (global::System.Guid* guidKey2 = &guidKey)
				return This.SetUnknown(guidKey2, pUnknown);
		}

		/// <inheritdoc cref="IMFAttributes.GetCount(uint*)"/>
		internal static unsafe global::Windows.Win32.Foundation.HRESULT GetCount(this global::Windows.Win32.Media.MediaFoundation.IMFSample.Interface This, out uint pcItems)
		{
			// The out count is pinned and written by the native call. It is the count of
			// attributes on the sample.
			fixed (uint* pcItems2 = &pcItems)
				return This.GetCount(pcItems2);
		}

		/// <inheritdoc cref="IMFAttributes.GetItemByIndex(uint, Guid*, PROPVARIANT*)"/>
		internal static unsafe global::Windows.Win32.Foundation.HRESULT GetItemByIndex(this global::Windows.Win32.Media.MediaFoundation.IMFSample.Interface This, uint unIndex, out global::System.Guid pguidKey, ref global::Windows.Win32.System.Com.StructuredStorage.PROPVARIANT pValue)
		{
			// unIndex is passed by value. The key comes out through the pinned out Guid, and the
			// value through the ref PROPVARIANT.
			fixed (global::Windows.Win32.System.Com.StructuredStorage.PROPVARIANT* pValue2 = &pValue)
			fixed (global::System.Guid* pguidKey2 = &pguidKey)
				return This.GetItemByIndex(unIndex, pguidKey2, pValue2);
		}

		/// <inheritdoc cref="IMFAttributes.GetItemByIndex(uint, Guid*, PROPVARIANT*)"/>
		[OverloadResolutionPriority(1)]
		internal static unsafe global::Windows.Win32.Foundation.HRESULT GetItemByIndex(this global::Windows.Win32.Media.MediaFoundation.IMFSample.Interface This, uint unIndex, out global::System.Guid pguidKey)
		{
			// Passes null for the value, so the caller receives only the key stored at that index.
			fixed (global::System.Guid* pguidKey2 = &pguidKey)
				return This.GetItemByIndex(unIndex, pguidKey2, null);
		}

		/// <inheritdoc cref="IMFSample.GetSampleFlags(uint*)"/>
		internal static unsafe global::Windows.Win32.Foundation.HRESULT GetSampleFlags(this global::Windows.Win32.Media.MediaFoundation.IMFSample.Interface This, out uint pdwSampleFlags)
		{
			// The remaining wrappers read sample-level values rather than keyed attributes, and
			// each pins a single out integer for the native call.
			fixed (uint* pdwSampleFlags2 = &pdwSampleFlags)
				return This.GetSampleFlags(pdwSampleFlags2);
		}

		/// <inheritdoc cref="IMFSample.GetSampleTime(long*)"/>
		internal static unsafe global::Windows.Win32.Foundation.HRESULT GetSampleTime(this global::Windows.Win32.Media.MediaFoundation.IMFSample.Interface This, out long phnsSampleTime)
		{
			// The out long is pinned and filled in place by the native call.
			fixed (long* phnsSampleTime2 = &phnsSampleTime)
				return This.GetSampleTime(phnsSampleTime2);
		}

		/// <inheritdoc cref="IMFSample.GetSampleDuration(long*)"/>
		internal static unsafe global::Windows.Win32.Foundation.HRESULT GetSampleDuration(this global::Windows.Win32.Media.MediaFoundation.IMFSample.Interface This, out long phnsSampleDuration)
		{
			fixed (long* phnsSampleDuration2 = &phnsSampleDuration)
				return This.GetSampleDuration(phnsSampleDuration2);
		}

		/// <inheritdoc cref="IMFSample.GetBufferCount(uint*)"/>
		internal static unsafe global::Windows.Win32.Foundation.HRESULT GetBufferCount(this global::Windows.Win32.Media.MediaFoundation.IMFSample.Interface This, out uint pdwBufferCount)
		{
			// The buffer count is written into the pinned out uint.
			fixed (uint* pdwBufferCount2 = &pdwBufferCount)
				return This.GetBufferCount(pdwBufferCount2);
		}

		/// <inheritdoc cref="IMFSample.GetTotalLength(uint*)"/>
		internal static unsafe global::Windows.Win32.Foundation.HRESULT GetTotalLength(this global::Windows.Win32.Media.MediaFoundation.IMFSample.Interface This, out uint pcbTotalLength)
		{
			// The single out uint is pinned and forwarded, like the other sample-level getters.
			fixed (uint* pcbTotalLength2 = &pcbTotalLength)
				return This.GetTotalLength(pcbTotalLength2);
		}

	}
}
