using System;
using System.CodeDom.Compiler;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using Windows.Win32.Foundation;
using Foundation = Windows.Win32.Foundation;

namespace Windows.Win32
{
	[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
	internal static unsafe class Media_MediaFoundation_IMFActivate_Extensions
	{
		/// <inheritdoc cref="Windows.Win32.Media.MediaFoundation.IMFActivate.GetItem(Guid*, PROPVARIANT*)"/>
		internal static unsafe HRESULT GetItem(this Windows.Win32.Media.MediaFoundation.IMFActivate.Interface @this, in Guid guidKey, ref Windows.Win32.System.Com.StructuredStorage.PROPVARIANT pValue)
		{
			fixed (Windows.Win32.System.Com.StructuredStorage.PROPVARIANT* pPValue = &pValue)
			{
				fixed (Guid* pGuidKey = &guidKey)
				{
					return @this.GetItem(pGuidKey, pPValue);
				}
			}
		}

		/// <inheritdoc cref="Windows.Win32.Media.MediaFoundation.IMFActivate.GetItem(Guid*, PROPVARIANT*)"/>
		[OverloadResolutionPriority(1)]
		internal static unsafe HRESULT GetItem(this Windows.Win32.Media.MediaFoundation.IMFActivate.Interface @this, in Guid guidKey)
		{
			fixed (Guid* pGuidKey = &guidKey)
			{
				return @this.GetItem(pGuidKey, (Windows.Win32.System.Com.StructuredStorage.PROPVARIANT*)default);
			}
		}

		/// <inheritdoc cref="Windows.Win32.Media.MediaFoundation.IMFActivate.GetItemType(Guid*, MF_ATTRIBUTE_TYPE*)"/>
		internal static unsafe HRESULT GetItemType(this Windows.Win32.Media.MediaFoundation.IMFActivate.Interface @this, in Guid guidKey, out Windows.Win32.Media.MediaFoundation.MF_ATTRIBUTE_TYPE pType)
		{
			fixed (Windows.Win32.Media.MediaFoundation.MF_ATTRIBUTE_TYPE* pPType = &pType)
			{
				fixed (Guid* pGuidKey = &guidKey)
				{
					return @this.GetItemType(pGuidKey, pPType);
				}
			}
		}

		/// <inheritdoc cref="Windows.Win32.Media.MediaFoundation.IMFActivate.CompareItem(Guid*, PROPVARIANT*, BOOL*)"/>
		internal static unsafe HRESULT CompareItem(this Windows.Win32.Media.MediaFoundation.IMFActivate.Interface @this, in Guid guidKey, in Windows.Win32.System.Com.StructuredStorage.PROPVARIANT Value, out Windows.Win32.Foundation.BOOL pbResult)
		{
			fixed (Windows.Win32.Foundation.BOOL* ppbResult = &pbResult)
			{
				fixed (Windows.Win32.System.Com.StructuredStorage.PROPVARIANT* pValue = &Value)
				{
					fixed (Guid* pGuidKey = &guidKey)
					{
						return @this.CompareItem(pGuidKey, pValue, ppbResult);
					}
				}
			}
		}

		/// <inheritdoc cref="Windows.Win32.Media.MediaFoundation.IMFActivate.Compare(IMFAttributes*, MF_ATTRIBUTES_MATCH_TYPE, BOOL*)"/>
		internal static unsafe HRESULT Compare(this Windows.Win32.Media.MediaFoundation.IMFActivate.Interface @this, [Optional] Windows.Win32.Media.MediaFoundation.IMFAttributes* pTheirs, Windows.Win32.Media.MediaFoundation.MF_ATTRIBUTES_MATCH_TYPE MatchType, out Windows.Win32.Foundation.BOOL pbResult)
		{
			fixed (Windows.Win32.Foundation.BOOL* ppbResult = &pbResult)
			{
				return @this.Compare(pTheirs, MatchType, ppbResult);
			}
		}

		/// <inheritdoc cref="Windows.Win32.Media.MediaFoundation.IMFActivate.GetUINT32(Guid*, uint*)"/>
		internal static unsafe HRESULT GetUINT32(this Windows.Win32.Media.MediaFoundation.IMFActivate.Interface @this, in Guid guidKey, out uint punValue)
		{
			fixed (uint* ppunValue = &punValue)
			{
				fixed (Guid* pGuidKey = &guidKey)
				{
					return @this.GetUINT32(pGuidKey, ppunValue);
				}
			}
		}

		/// <inheritdoc cref="Windows.Win32.Media.MediaFoundation.IMFActivate.GetUINT64(Guid*, ulong*)"/>
		internal static unsafe HRESULT GetUINT64(this Windows.Win32.Media.MediaFoundation.IMFActivate.Interface @this, in Guid guidKey, out ulong punValue)
		{
			fixed (ulong* ppunValue = &punValue)
			{
				fixed (Guid* pGuidKey = &guidKey)
				{
					return @this.GetUINT64(pGuidKey, ppunValue);
				}
			}
		}

		/// <inheritdoc cref="Windows.Win32.Media.MediaFoundation.IMFActivate.GetDouble(Guid*, double*)"/>
		internal static unsafe HRESULT GetDouble(this Windows.Win32.Media.MediaFoundation.IMFActivate.Interface @this, in Guid guidKey, out double pfValue)
		{
			fixed (double* ppfValue = &pfValue)
			{
				fixed (Guid* pGuidKey = &guidKey)
				{
					return @this.GetDouble(pGuidKey, ppfValue);
				}
			}
		}

		/// <inheritdoc cref="Windows.Win32.Media.MediaFoundation.IMFActivate.GetGUID(Guid*, Guid*)"/>
		internal static unsafe HRESULT GetGUID(this Windows.Win32.Media.MediaFoundation.IMFActivate.Interface @this, in Guid guidKey, out Guid pguidValue)
		{
			fixed (Guid* ppguidValue = &pguidValue)
			{
				fixed (Guid* pGuidKey = &guidKey)
				{
					return @this.GetGUID(pGuidKey, ppguidValue);
				}
			}
		}

		/// <inheritdoc cref="Windows.Win32.Media.MediaFoundation.IMFActivate.GetStringLength(Guid*, uint*)"/>
		internal static unsafe HRESULT GetStringLength(this Windows.Win32.Media.MediaFoundation.IMFActivate.Interface @this, in Guid guidKey, out uint pcchLength)
		{
			fixed (uint* ppcchLength = &pcchLength)
			{
				fixed (Guid* pGuidKey = &guidKey)
				{
					return @this.GetStringLength(pGuidKey, ppcchLength);
				}
			}
		}

		/// <inheritdoc cref="Windows.Win32.Media.MediaFoundation.IMFActivate.GetString(Guid*, PWSTR, uint, uint*)"/>
		[OverloadResolutionPriority(1)]
		internal static unsafe HRESULT GetString(this Windows.Win32.Media.MediaFoundation.IMFActivate.Interface @this, in Guid guidKey, Span<char> pwszValue, ref uint pcchLength)
		{
			fixed (uint* ppcchLength = &pcchLength)
			{
				fixed (char* ppwszValue = &pwszValue.GetPinnableReference())
				{
					fixed (Guid* pGuidKey = &guidKey)
					{
						return @this.GetString(pGuidKey, (Windows.Win32.Foundation.PWSTR)ppwszValue, (uint)pwszValue.Length, ppcchLength);
					}
				}
			}
		}

		/// <inheritdoc cref="Windows.Win32.Media.MediaFoundation.IMFActivate.GetString(Guid*, PWSTR, uint, uint*)"/>
		internal static unsafe HRESULT GetString(this Windows.Win32.Media.MediaFoundation.IMFActivate.Interface @this, in Guid guidKey, Span<char> pwszValue)
		{
			fixed (char* ppwszValue = &pwszValue.GetPinnableReference())
			{
				fixed (Guid* pGuidKey = &guidKey)
				{
					return @this.GetString(pGuidKey, (Windows.Win32.Foundation.PWSTR)ppwszValue, (uint)pwszValue.Length, (uint*)default);
				}
			}
		}

		/// <inheritdoc cref="Windows.Win32.Media.MediaFoundation.IMFActivate.GetAllocatedString(Guid*, PWSTR*, uint*)"/>
		internal static unsafe HRESULT GetAllocatedString(this Windows.Win32.Media.MediaFoundation.IMFActivate.Interface @this, in Guid guidKey, out Windows.Win32.Foundation.PWSTR ppwszValue, out uint pcchLength)
		{
			fixed (uint* ppcchLength = &pcchLength)
			{
				fixed (Windows.Win32.Foundation.PWSTR* pppwszValue = &ppwszValue)
				{
					fixed (Guid* pGuidKey = &guidKey)
					{
						return @this.GetAllocatedString(pGuidKey, pppwszValue, ppcchLength);
					}
				}
			}
		}

		/// <inheritdoc cref="Windows.Win32.Media.MediaFoundation.IMFActivate.GetBlobSize(Guid*, uint*)"/>
		internal static unsafe HRESULT GetBlobSize(this Windows.Win32.Media.MediaFoundation.IMFActivate.Interface @this, in Guid guidKey, out uint pcbBlobSize)
		{
			fixed (uint* ppcbBlobSize = &pcbBlobSize)
			{
				fixed (Guid* pGuidKey = &guidKey)
				{
					return @this.GetBlobSize(pGuidKey, ppcbBlobSize);
				}
			}
		}

		/// <inheritdoc cref="Windows.Win32.Media.MediaFoundation.IMFActivate.GetBlob(Guid*, byte*, uint, uint*)"/>
		[OverloadResolutionPriority(1)]
		internal static unsafe HRESULT GetBlob(this Windows.Win32.Media.MediaFoundation.IMFActivate.Interface @this, in Guid guidKey, Span<byte> pBuf, ref uint pcbBlobSize)
		{
			fixed (uint* ppcbBlobSize = &pcbBlobSize)
			{
				fixed (byte* ppBuf = &pBuf.GetPinnableReference())
				{
					fixed (Guid* pGuidKey = &guidKey)
					{
						return @this.GetBlob(pGuidKey, ppBuf, (uint)pBuf.Length, ppcbBlobSize);
					}
				}
			}
		}

		/// <inheritdoc cref="Windows.Win32.Media.MediaFoundation.IMFActivate.GetBlob(Guid*, byte*, uint, uint*)"/>
		internal static unsafe HRESULT GetBlob(this Windows.Win32.Media.MediaFoundation.IMFActivate.Interface @this, in Guid guidKey, Span<byte> pBuf)
		{
			fixed (byte* ppBuf = &pBuf.GetPinnableReference())
			{
				fixed (Guid* pGuidKey = &guidKey)
				{
					return @this.GetBlob(pGuidKey, ppBuf, (uint)pBuf.Length, (uint*)default);
				}
			}
		}

		/// <inheritdoc cref="Windows.Win32.Media.MediaFoundation.IMFActivate.GetAllocatedBlob(Guid*, byte**, uint*)"/>
		internal static unsafe HRESULT GetAllocatedBlob(this Windows.Win32.Media.MediaFoundation.IMFActivate.Interface @this, in Guid guidKey, byte** ppBuf, out uint pcbSize)
		{
			fixed (uint* ppcbSize = &pcbSize)
			{
				fixed (Guid* pGuidKey = &guidKey)
				{
					return @this.GetAllocatedBlob(pGuidKey, ppBuf, ppcbSize);
				}
			}
		}

		/// <inheritdoc cref="Windows.Win32.Media.MediaFoundation.IMFActivate.GetUnknown(Guid*, Guid*, void**)"/>
		[OverloadResolutionPriority(1)]
		internal static unsafe HRESULT GetUnknown<T>(this Windows.Win32.Media.MediaFoundation.IMFActivate.Interface @this, in Guid guidKey, out T* ppv)
			where T : unmanaged
		{
			fixed (Guid* pGuidKey = &guidKey)
			{
				var clsid = typeof(T).GUID;
				void* ppvResult;
				HRESULT __retVal = @this.GetUnknown(pGuidKey, &clsid, &ppvResult);
				ppv = (T*)ppvResult;
				return __retVal;
			}
		}

		/// <inheritdoc cref="Windows.Win32.Media.MediaFoundation.IMFActivate.SetItem(Guid*, PROPVARIANT*)"/>
		internal static unsafe HRESULT SetItem(this Windows.Win32.Media.MediaFoundation.IMFActivate.Interface @this, in Guid guidKey, in Windows.Win32.System.Com.StructuredStorage.PROPVARIANT Value)
		{
			fixed (Windows.Win32.System.Com.StructuredStorage.PROPVARIANT* pValue = &Value)
			{
				fixed (Guid* pGuidKey = &guidKey)
				{
					return @this.SetItem(pGuidKey, pValue);
				}
			}
		}

		/// <inheritdoc cref="Windows.Win32.Media.MediaFoundation.IMFActivate.DeleteItem(Guid*)"/>
		internal static unsafe HRESULT DeleteItem(this Windows.Win32.Media.MediaFoundation.IMFActivate.Interface @this, in Guid guidKey)
		{
			fixed (Guid* pGuidKey = &guidKey)
			{
				return @this.DeleteItem(pGuidKey);
			}
		}

		/// <inheritdoc cref="Windows.Win32.Media.MediaFoundation.IMFActivate.SetUINT32(Guid*, uint)"/>
		internal static unsafe HRESULT SetUINT32(this Windows.Win32.Media.MediaFoundation.IMFActivate.Interface @this, in Guid guidKey, uint unValue)
		{
			fixed (Guid* pGuidKey = &guidKey)
			{
				return @this.SetUINT32(pGuidKey, unValue);
			}
		}

		/// <inheritdoc cref="Windows.Win32.Media.MediaFoundation.IMFActivate.SetUINT64(Guid*, ulong)"/>
		internal static unsafe HRESULT SetUINT64(this Windows.Win32.Media.MediaFoundation.IMFActivate.Interface @this, in Guid guidKey, ulong unValue)
		{
			fixed (Guid* pGuidKey = &guidKey)
			{
				return @this.SetUINT64(pGuidKey, unValue);
			}
		}

		/// <inheritdoc cref="Windows.Win32.Media.MediaFoundation.IMFActivate.SetDouble(Guid*, double)"/>
		internal static unsafe HRESULT SetDouble(this Windows.Win32.Media.MediaFoundation.IMFActivate.Interface @this, in Guid guidKey, double fValue)
		{
			fixed (Guid* pGuidKey = &guidKey)
			{
				return @this.SetDouble(pGuidKey, fValue);
			}
		}

		/// <inheritdoc cref="Windows.Win32.Media.MediaFoundation.IMFActivate.SetGUID(Guid*, Guid*)"/>
		internal static unsafe HRESULT SetGUID(this Windows.Win32.Media.MediaFoundation.IMFActivate.Interface @this, in Guid guidKey, in Guid guidValue)
		{
			fixed (Guid* pGuidValue = &guidValue)
			{
				fixed (Guid* pGuidKey = &guidKey)
				{
					return @this.SetGUID(pGuidKey, pGuidValue);
				}
			}
		}

		/// <inheritdoc cref="Windows.Win32.Media.MediaFoundation.IMFActivate.SetString(Guid*, string)"/>
		internal static unsafe HRESULT SetString(this Windows.Win32.Media.MediaFoundation.IMFActivate.Interface @this, in Guid guidKey, string wszValue)
		{
			fixed (char* pwszValue = wszValue)
			{
				fixed (Guid* pGuidKey = &guidKey)
				{
					return @this.SetString(pGuidKey, (Windows.Win32.Foundation.PCWSTR)pwszValue);
				}
			}
		}

		/// <inheritdoc cref="Windows.Win32.Media.MediaFoundation.IMFActivate.SetBlob(Guid*, byte*, uint)"/>
		[OverloadResolutionPriority(1)]
		internal static unsafe HRESULT SetBlob(this Windows.Win32.Media.MediaFoundation.IMFActivate.Interface @this, in Guid guidKey, ReadOnlySpan<byte> pBuf)
		{
			fixed (byte* ppBuf = &pBuf.GetPinnableReference())
			{
				fixed (Guid* pGuidKey = &guidKey)
				{
					return @this.SetBlob(pGuidKey, ppBuf, (uint)pBuf.Length);
				}
			}
		}

		/// <inheritdoc cref="Windows.Win32.Media.MediaFoundation.IMFActivate.SetUnknown(Guid*, IUnknown*)"/>
		internal static unsafe HRESULT SetUnknown(this Windows.Win32.Media.MediaFoundation.IMFActivate.Interface @this, in Guid guidKey, Windows.Win32.System.Com.IUnknown* pUnknown)
		{
			fixed (Guid* pGuidKey = &guidKey)
			{
				return @this.SetUnknown(pGuidKey, pUnknown);
			}
		}

		/// <inheritdoc cref="Windows.Win32.Media.MediaFoundation.IMFActivate.GetCount(uint*)"/>
		internal static unsafe HRESULT GetCount(this Windows.Win32.Media.MediaFoundation.IMFActivate.Interface @this, out uint pcItems)
		{
			fixed (uint* ppcItems = &pcItems)
			{
				return @this.GetCount(ppcItems);
			}
		}

		/// <inheritdoc cref="Windows.Win32.Media.MediaFoundation.IMFActivate.GetItemByIndex(uint, Guid*, PROPVARIANT*)"/>
		internal static unsafe HRESULT GetItemByIndex(this Windows.Win32.Media.MediaFoundation.IMFActivate.Interface @this, uint unIndex, out Guid pguidKey, ref Windows.Win32.System.Com.StructuredStorage.PROPVARIANT pValue)
		{
			fixed (Windows.Win32.System.Com.StructuredStorage.PROPVARIANT* pPValue = &pValue)
			{
				fixed (Guid* ppguidKey = &pguidKey)
				{
					return @this.GetItemByIndex(unIndex, ppguidKey, pPValue);
				}
			}
		}

		/// <inheritdoc cref="Windows.Win32.Media.MediaFoundation.IMFActivate.GetItemByIndex(uint, Guid*, PROPVARIANT*)"/>
		[OverloadResolutionPriority(1)]
		internal static unsafe HRESULT GetItemByIndex(this Windows.Win32.Media.MediaFoundation.IMFActivate.Interface @this, uint unIndex, out Guid pguidKey)
		{
			fixed (Guid* ppguidKey = &pguidKey)
			{
				return @this.GetItemByIndex(unIndex, ppguidKey, (Windows.Win32.System.Com.StructuredStorage.PROPVARIANT*)default);
			}
		}

		/// <inheritdoc cref="Windows.Win32.Media.MediaFoundation.IMFActivate.ActivateObject(Guid*, void**)"/>
		[OverloadResolutionPriority(1)]
		internal static unsafe HRESULT ActivateObject<T>(this Windows.Win32.Media.MediaFoundation.IMFActivate.Interface @this, out T* ppv)
			where T : unmanaged
		{
			var clsid = typeof(T).GUID;
			void* ppvResult;
			HRESULT __retVal = @this.ActivateObject(&clsid, &ppvResult);
			ppv = (T*)ppvResult;
			return __retVal;
		}
	}
}
