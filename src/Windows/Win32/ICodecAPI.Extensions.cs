using System;
using System.CodeDom.Compiler;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Windows.Win32.Foundation;
using Windows.Win32.System.Variant;
using Foundation = Windows.Win32.Foundation;

namespace Windows.Win32
{
	[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
	internal static unsafe class Media_MediaFoundation_ICodecAPI_Extensions
	{
		/// <inheritdoc cref="Windows.Win32.Media.MediaFoundation.ICodecAPI.IsSupported(Guid*)"/>
		internal static unsafe HRESULT IsSupported(this Windows.Win32.Media.MediaFoundation.ICodecAPI.Interface @this, in Guid Api)
		{
			fixed (Guid* pApi = &Api)
			{
				return @this.IsSupported(pApi);
			}
		}

		/// <inheritdoc cref="Windows.Win32.Media.MediaFoundation.ICodecAPI.IsModifiable(Guid*)"/>
		internal static unsafe HRESULT IsModifiable(this Windows.Win32.Media.MediaFoundation.ICodecAPI.Interface @this, in Guid Api)
		{
			fixed (Guid* pApi = &Api)
			{
				return @this.IsModifiable(pApi);
			}
		}

		/// <inheritdoc cref="Windows.Win32.Media.MediaFoundation.ICodecAPI.GetParameterRange(Guid*, VARIANT*, VARIANT*, VARIANT*)"/>
		internal static unsafe HRESULT GetParameterRange(this Windows.Win32.Media.MediaFoundation.ICodecAPI.Interface @this, in Guid Api, out VARIANT ValueMin, out VARIANT ValueMax, out VARIANT SteppingDelta)
		{
			fixed (VARIANT* pSteppingDelta = &SteppingDelta)
			{
				fixed (VARIANT* pValueMax = &ValueMax)
				{
					fixed (VARIANT* pValueMin = &ValueMin)
					{
						fixed (Guid* pApi = &Api)
						{
							return @this.GetParameterRange(pApi, pValueMin, pValueMax, pSteppingDelta);
						}
					}
				}
			}
		}

		/// <inheritdoc cref="Windows.Win32.Media.MediaFoundation.ICodecAPI.GetParameterValues(Guid*, VARIANT**, uint*)"/>
		internal static unsafe HRESULT GetParameterValues(this Windows.Win32.Media.MediaFoundation.ICodecAPI.Interface @this, in Guid Api, out VARIANT* Values, out uint ValuesCount)
		{
			fixed (uint* pValuesCount = &ValuesCount)
			{
				fixed (VARIANT** pValues = &Values)
				{
					fixed (Guid* pApi = &Api)
					{
						return @this.GetParameterValues(pApi, pValues, pValuesCount);
					}
				}
			}
		}

		/// <inheritdoc cref="Windows.Win32.Media.MediaFoundation.ICodecAPI.GetDefaultValue(Guid*, VARIANT*)"/>
		internal static unsafe HRESULT GetDefaultValue(this Windows.Win32.Media.MediaFoundation.ICodecAPI.Interface @this, in Guid Api, out VARIANT Value)
		{
			fixed (VARIANT* pValue = &Value)
			{
				fixed (Guid* pApi = &Api)
				{
					return @this.GetDefaultValue(pApi, pValue);
				}
			}
		}

		/// <inheritdoc cref="Windows.Win32.Media.MediaFoundation.ICodecAPI.GetValue(Guid*, VARIANT*)"/>
		internal static unsafe HRESULT GetValue(this Windows.Win32.Media.MediaFoundation.ICodecAPI.Interface @this, in Guid Api, out VARIANT Value)
		{
			fixed (VARIANT* pValue = &Value)
			{
				fixed (Guid* pApi = &Api)
				{
					return @this.GetValue(pApi, pValue);
				}
			}
		}

		/// <inheritdoc cref="Windows.Win32.Media.MediaFoundation.ICodecAPI.SetValue(Guid*, VARIANT*)"/>
		internal static unsafe HRESULT SetValue(this Windows.Win32.Media.MediaFoundation.ICodecAPI.Interface @this, in Guid Api, in VARIANT Value)
		{
			fixed (VARIANT* pValue = &Value)
			{
				fixed (Guid* pApi = &Api)
				{
					return @this.SetValue(pApi, pValue);
				}
			}
		}

		/// <inheritdoc cref="Windows.Win32.Media.MediaFoundation.ICodecAPI.RegisterForEvent(Guid*, nint)"/>
		internal static unsafe HRESULT RegisterForEvent(this Windows.Win32.Media.MediaFoundation.ICodecAPI.Interface @this, in Guid Api, nint userData)
		{
			fixed (Guid* pApi = &Api)
			{
				return @this.RegisterForEvent(pApi, userData);
			}
		}

		/// <inheritdoc cref="Windows.Win32.Media.MediaFoundation.ICodecAPI.UnregisterForEvent(Guid*)"/>
		internal static unsafe HRESULT UnregisterForEvent(this Windows.Win32.Media.MediaFoundation.ICodecAPI.Interface @this, in Guid Api)
		{
			fixed (Guid* pApi = &Api)
			{
				return @this.UnregisterForEvent(pApi);
			}
		}

		/// <inheritdoc cref="Windows.Win32.Media.MediaFoundation.ICodecAPI.SetValueWithNotify(Guid*, VARIANT*, Guid**, uint*)"/>
		internal static unsafe HRESULT SetValueWithNotify(this Windows.Win32.Media.MediaFoundation.ICodecAPI.Interface @this, in Guid Api, in VARIANT Value, out Guid* ChangedParam, out uint ChangedParamCount)
		{
			fixed (uint* pChangedParamCount = &ChangedParamCount)
			{
				fixed (Guid** pChangedParam = &ChangedParam)
				{
					fixed (VARIANT* pValue = &Value)
					{
						fixed (Guid* pApi = &Api)
						{
							return @this.SetValueWithNotify(pApi, pValue, pChangedParam, pChangedParamCount);
						}
					}
				}
			}
		}

		/// <inheritdoc cref="Windows.Win32.Media.MediaFoundation.ICodecAPI.SetAllDefaultsWithNotify(Guid**, uint*)"/>
		internal static unsafe HRESULT SetAllDefaultsWithNotify(this Windows.Win32.Media.MediaFoundation.ICodecAPI.Interface @this, out Guid* ChangedParam, out uint ChangedParamCount)
		{
			fixed (uint* pChangedParamCount = &ChangedParamCount)
			{
				fixed (Guid** pChangedParam = &ChangedParam)
				{
					return @this.SetAllDefaultsWithNotify(pChangedParam, pChangedParamCount);
				}
			}
		}

		/// <inheritdoc cref="Windows.Win32.Media.MediaFoundation.ICodecAPI.SetAllSettingsWithNotify(IStream*, Guid**, uint*)"/>
		internal static unsafe HRESULT SetAllSettingsWithNotify(this Windows.Win32.Media.MediaFoundation.ICodecAPI.Interface @this, Windows.Win32.System.Com.IStream* __MIDL__ICodecAPI0002, out Guid* ChangedParam, out uint ChangedParamCount)
		{
			fixed (uint* pChangedParamCount = &ChangedParamCount)
			{
				fixed (Guid** pChangedParam = &ChangedParam)
				{
					return @this.SetAllSettingsWithNotify(__MIDL__ICodecAPI0002, pChangedParam, pChangedParamCount);
				}
			}
		}
	}
}
