using System;
using System.CodeDom.Compiler;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.System.Com;

namespace Windows.Win32.Media.MediaFoundation
{
	[Guid("AD4C1B00-4BF7-422F-9175-756693D9130D")]
	[SupportedOSPlatform("windows6.0.6000")]
	[GeneratedCode(@"Microsoft.Windows.CsWin32", @"0.3.366+a54876f658.RR")]
	internal unsafe partial struct IMFByteStream : IVTable<IMFByteStream, IMFByteStream.Vtbl>, IVTable, IComIID
	{
		private void** lpVtbl;

		[ComImport, Guid("AD4C1B00-4BF7-422F-9175-756693D9130D"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
		[SupportedOSPlatform("windows6.0.6000")]
		internal interface Interface
		{
			[MethodImpl(MethodImplOptions.PreserveSig)]
			HRESULT GetCapabilities(uint* pdwCapabilities);

			[MethodImpl(MethodImplOptions.PreserveSig)]
			HRESULT GetLength(ulong* pqwLength);

			[MethodImpl(MethodImplOptions.PreserveSig)]
			HRESULT SetLength(ulong qwLength);

			[MethodImpl(MethodImplOptions.PreserveSig)]
			HRESULT GetCurrentPosition(ulong* pqwPosition);

			[MethodImpl(MethodImplOptions.PreserveSig)]
			HRESULT SetCurrentPosition(ulong qwPosition);

			[MethodImpl(MethodImplOptions.PreserveSig)]
			HRESULT IsEndOfStream(BOOL* pfEndOfStream);

			[MethodImpl(MethodImplOptions.PreserveSig)]
			HRESULT Read(byte* pb, uint cb, uint* pcbRead);

			[MethodImpl(MethodImplOptions.PreserveSig)]
			HRESULT BeginRead(byte* pb, uint cb, IMFAsyncCallback* pCallback, IUnknown* punkState);

			[MethodImpl(MethodImplOptions.PreserveSig)]
			HRESULT EndRead(IMFAsyncResult* pResult, uint* pcbRead);

			[MethodImpl(MethodImplOptions.PreserveSig)]
			HRESULT Write(byte* pb, uint cb, uint* pcbWritten);

			[MethodImpl(MethodImplOptions.PreserveSig)]
			HRESULT BeginWrite(byte* pb, uint cb, IMFAsyncCallback* pCallback, IUnknown* punkState);

			[MethodImpl(MethodImplOptions.PreserveSig)]
			HRESULT EndWrite(IMFAsyncResult* pResult, uint* pcbWritten);

			[MethodImpl(MethodImplOptions.PreserveSig)]
			HRESULT Seek(MFBYTESTREAM_SEEK_ORIGIN SeekOrigin, long llSeekOffset, uint dwSeekFlags, ulong* pqwCurrentPosition);

			[MethodImpl(MethodImplOptions.PreserveSig)]
			HRESULT Flush();

			[MethodImpl(MethodImplOptions.PreserveSig)]
			HRESULT Close();
		}

		internal unsafe HRESULT QueryInterface(Guid* riid, void** ppvObject)
			=> ((Vtbl*)lpVtbl)->QueryInterface_1((IMFByteStream*)Unsafe.AsPointer(ref this), riid, ppvObject);

		internal unsafe uint AddRef()
			=> ((Vtbl*)lpVtbl)->AddRef_2((IMFByteStream*)Unsafe.AsPointer(ref this));

		internal unsafe uint Release()
			=> ((Vtbl*)lpVtbl)->Release_3((IMFByteStream*)Unsafe.AsPointer(ref this));

		internal unsafe HRESULT GetCapabilities(uint* pdwCapabilities)
			=> ((Vtbl*)lpVtbl)->GetCapabilities_4((IMFByteStream*)Unsafe.AsPointer(ref this), pdwCapabilities);

		internal unsafe HRESULT GetLength(ulong* pqwLength)
			=> ((Vtbl*)lpVtbl)->GetLength_5((IMFByteStream*)Unsafe.AsPointer(ref this), pqwLength);

		internal unsafe HRESULT SetLength(ulong qwLength)
			=> ((Vtbl*)lpVtbl)->SetLength_6((IMFByteStream*)Unsafe.AsPointer(ref this), qwLength);

		internal unsafe HRESULT GetCurrentPosition(ulong* pqwPosition)
			=> ((Vtbl*)lpVtbl)->GetCurrentPosition_7((IMFByteStream*)Unsafe.AsPointer(ref this), pqwPosition);

		internal unsafe HRESULT SetCurrentPosition(ulong qwPosition)
			=> ((Vtbl*)lpVtbl)->SetCurrentPosition_8((IMFByteStream*)Unsafe.AsPointer(ref this), qwPosition);

		internal unsafe HRESULT IsEndOfStream(BOOL* pfEndOfStream)
			=> ((Vtbl*)lpVtbl)->IsEndOfStream_9((IMFByteStream*)Unsafe.AsPointer(ref this), pfEndOfStream);

		internal unsafe HRESULT Read(byte* pb, uint cb, uint* pcbRead)
			=> ((Vtbl*)lpVtbl)->Read_10((IMFByteStream*)Unsafe.AsPointer(ref this), pb, cb, pcbRead);

		internal unsafe HRESULT BeginRead(byte* pb, uint cb, IMFAsyncCallback* pCallback, IUnknown* punkState)
			=> ((Vtbl*)lpVtbl)->BeginRead_11((IMFByteStream*)Unsafe.AsPointer(ref this), pb, cb, pCallback, punkState);

		internal unsafe HRESULT EndRead(IMFAsyncResult* pResult, uint* pcbRead)
			=> ((Vtbl*)lpVtbl)->EndRead_12((IMFByteStream*)Unsafe.AsPointer(ref this), pResult, pcbRead);

		internal unsafe HRESULT Write(byte* pb, uint cb, uint* pcbWritten)
			=> ((Vtbl*)lpVtbl)->Write_13((IMFByteStream*)Unsafe.AsPointer(ref this), pb, cb, pcbWritten);

		internal unsafe HRESULT BeginWrite(byte* pb, uint cb, IMFAsyncCallback* pCallback, IUnknown* punkState)
			=> ((Vtbl*)lpVtbl)->BeginWrite_14((IMFByteStream*)Unsafe.AsPointer(ref this), pb, cb, pCallback, punkState);

		internal unsafe HRESULT EndWrite(IMFAsyncResult* pResult, uint* pcbWritten)
			=> ((Vtbl*)lpVtbl)->EndWrite_15((IMFByteStream*)Unsafe.AsPointer(ref this), pResult, pcbWritten);

		internal unsafe HRESULT Seek(MFBYTESTREAM_SEEK_ORIGIN SeekOrigin, long llSeekOffset, uint dwSeekFlags, ulong* pqwCurrentPosition)
			=> ((Vtbl*)lpVtbl)->Seek_16((IMFByteStream*)Unsafe.AsPointer(ref this), SeekOrigin, llSeekOffset, dwSeekFlags, pqwCurrentPosition);

		internal unsafe HRESULT Flush()
			=> ((Vtbl*)lpVtbl)->Flush_17((IMFByteStream*)Unsafe.AsPointer(ref this));

		internal unsafe HRESULT Close()
			=> ((Vtbl*)lpVtbl)->Close_18((IMFByteStream*)Unsafe.AsPointer(ref this));

		public static unsafe void PopulateVTable(Vtbl* vtable)
		{
			vtable->GetCapabilities_4 = &GetCapabilities;
			vtable->GetLength_5 = &GetLength;
			vtable->SetLength_6 = &SetLength;
			vtable->GetCurrentPosition_7 = &GetCurrentPosition;
			vtable->SetCurrentPosition_8 = &SetCurrentPosition;
			vtable->IsEndOfStream_9 = &IsEndOfStream;
			vtable->Read_10 = &Read;
			vtable->BeginRead_11 = &BeginRead;
			vtable->EndRead_12 = &EndRead;
			vtable->Write_13 = &Write;
			vtable->BeginWrite_14 = &BeginWrite;
			vtable->EndWrite_15 = &EndWrite;
			vtable->Seek_16 = &Seek;
			vtable->Flush_17 = &Flush;
			vtable->Close_18 = &Close;
		}

		internal struct Vtbl
		{
			internal delegate* unmanaged[Stdcall]<IMFByteStream*, Guid*, void**, HRESULT> QueryInterface_1;

			internal delegate* unmanaged[Stdcall]<IMFByteStream*, uint> AddRef_2;

			internal delegate* unmanaged[Stdcall]<IMFByteStream*, uint> Release_3;

			internal delegate* unmanaged[Stdcall]<IMFByteStream*, uint*, HRESULT> GetCapabilities_4;

			internal delegate* unmanaged[Stdcall]<IMFByteStream*, ulong*, HRESULT> GetLength_5;

			internal delegate* unmanaged[Stdcall]<IMFByteStream*, ulong, HRESULT> SetLength_6;

			internal delegate* unmanaged[Stdcall]<IMFByteStream*, ulong*, HRESULT> GetCurrentPosition_7;

			internal delegate* unmanaged[Stdcall]<IMFByteStream*, ulong, HRESULT> SetCurrentPosition_8;

			internal delegate* unmanaged[Stdcall]<IMFByteStream*, BOOL*, HRESULT> IsEndOfStream_9;

			internal delegate* unmanaged[Stdcall]<IMFByteStream*, byte*, uint, uint*, HRESULT> Read_10;

			internal delegate* unmanaged[Stdcall]<IMFByteStream*, byte*, uint, IMFAsyncCallback*, IUnknown*, HRESULT> BeginRead_11;

			internal delegate* unmanaged[Stdcall]<IMFByteStream*, IMFAsyncResult*, uint*, HRESULT> EndRead_12;

			internal delegate* unmanaged[Stdcall]<IMFByteStream*, byte*, uint, uint*, HRESULT> Write_13;

			internal delegate* unmanaged[Stdcall]<IMFByteStream*, byte*, uint, IMFAsyncCallback*, IUnknown*, HRESULT> BeginWrite_14;

			internal delegate* unmanaged[Stdcall]<IMFByteStream*, IMFAsyncResult*, uint*, HRESULT> EndWrite_15;

			internal delegate* unmanaged[Stdcall]<IMFByteStream*, MFBYTESTREAM_SEEK_ORIGIN, long, uint, ulong*, HRESULT> Seek_16;

			internal delegate* unmanaged[Stdcall]<IMFByteStream*, HRESULT> Flush_17;

			internal delegate* unmanaged[Stdcall]<IMFByteStream*, HRESULT> Close_18;
		}

		internal static readonly Guid IID_Guid = new Guid(0xAD4C1B00, 0x4BF7, 0x422F, 0x91, 0x75, 0x75, 0x66, 0x93, 0xD9, 0x13, 0x0D);

		internal HRESULT QueryInterface<T>(out T* ppvObject) where T : unmanaged
		{
			Guid riid = typeof(T).GUID;
			void* ppv;
			HRESULT hr = QueryInterface(&riid, &ppv);
			ppvObject = (T*)ppv;
			return hr;
		}

		[OverloadResolutionPriority(1)]
		internal HRESULT GetCapabilities(out uint pdwCapabilities)
		{
			fixed (uint* pdwCapabilities2 = &pdwCapabilities)
			{
				return GetCapabilities(pdwCapabilities2);
			}
		}

		[UnmanagedCallersOnly(CallConvs = new[] { typeof(global::System.Runtime.CompilerServices.CallConvStdcall) })]
		private static HRESULT GetCapabilities(IMFByteStream* pThis, uint* pdwCapabilities)
		{
			try
			{
				HRESULT hr = ComHelpers.UnwrapCCW<IMFByteStream, IMFByteStream.Interface>(pThis, out IMFByteStream.Interface @interface);
				if (hr.Failed)
				{
					return hr;
				}

				return @interface.GetCapabilities(pdwCapabilities);
			}
			catch (Exception ex)
			{
				return (HRESULT)ex.HResult;
			}
		}

		[OverloadResolutionPriority(1)]
		internal HRESULT GetLength(out ulong pqwLength)
		{
			fixed (ulong* pqwLength2 = &pqwLength)
			{
				return GetLength(pqwLength2);
			}
		}

		[UnmanagedCallersOnly(CallConvs = new[] { typeof(global::System.Runtime.CompilerServices.CallConvStdcall) })]
		private static HRESULT GetLength(IMFByteStream* pThis, ulong* pqwLength)
		{
			try
			{
				HRESULT hr = ComHelpers.UnwrapCCW<IMFByteStream, IMFByteStream.Interface>(pThis, out IMFByteStream.Interface @interface);
				if (hr.Failed)
				{
					return hr;
				}

				return @interface.GetLength(pqwLength);
			}
			catch (Exception ex)
			{
				return (HRESULT)ex.HResult;
			}
		}

		[UnmanagedCallersOnly(CallConvs = new[] { typeof(global::System.Runtime.CompilerServices.CallConvStdcall) })]
		private static HRESULT SetLength(IMFByteStream* pThis, ulong qwLength)
		{
			try
			{
				HRESULT hr = ComHelpers.UnwrapCCW<IMFByteStream, IMFByteStream.Interface>(pThis, out IMFByteStream.Interface @interface);
				if (hr.Failed)
				{
					return hr;
				}

				return @interface.SetLength(qwLength);
			}
			catch (Exception ex)
			{
				return (HRESULT)ex.HResult;
			}
		}

		[OverloadResolutionPriority(1)]
		internal HRESULT GetCurrentPosition(out ulong pqwPosition)
		{
			fixed (ulong* pqwPosition2 = &pqwPosition)
			{
				return GetCurrentPosition(pqwPosition2);
			}
		}

		[UnmanagedCallersOnly(CallConvs = new[] { typeof(global::System.Runtime.CompilerServices.CallConvStdcall) })]
		private static HRESULT GetCurrentPosition(IMFByteStream* pThis, ulong* pqwPosition)
		{
			try
			{
				HRESULT hr = ComHelpers.UnwrapCCW<IMFByteStream, IMFByteStream.Interface>(pThis, out IMFByteStream.Interface @interface);
				if (hr.Failed)
				{
					return hr;
				}

				return @interface.GetCurrentPosition(pqwPosition);
			}
			catch (Exception ex)
			{
				return (HRESULT)ex.HResult;
			}
		}

		[UnmanagedCallersOnly(CallConvs = new[] { typeof(global::System.Runtime.CompilerServices.CallConvStdcall) })]
		private static HRESULT SetCurrentPosition(IMFByteStream* pThis, ulong qwPosition)
		{
			try
			{
				HRESULT hr = ComHelpers.UnwrapCCW<IMFByteStream, IMFByteStream.Interface>(pThis, out IMFByteStream.Interface @interface);
				if (hr.Failed)
				{
					return hr;
				}

				return @interface.SetCurrentPosition(qwPosition);
			}
			catch (Exception ex)
			{
				return (HRESULT)ex.HResult;
			}
		}

		[OverloadResolutionPriority(1)]
		internal HRESULT IsEndOfStream(out BOOL pfEndOfStream)
		{
			fixed (BOOL* pfEndOfStream2 = &pfEndOfStream)
			{
				return IsEndOfStream(pfEndOfStream2);
			}
		}

		[UnmanagedCallersOnly(CallConvs = new[] { typeof(global::System.Runtime.CompilerServices.CallConvStdcall) })]
		private static HRESULT IsEndOfStream(IMFByteStream* pThis, BOOL* pfEndOfStream)
		{
			try
			{
				HRESULT hr = ComHelpers.UnwrapCCW<IMFByteStream, IMFByteStream.Interface>(pThis, out IMFByteStream.Interface @interface);
				if (hr.Failed)
				{
					return hr;
				}

				return @interface.IsEndOfStream(pfEndOfStream);
			}
			catch (Exception ex)
			{
				return (HRESULT)ex.HResult;
			}
		}

		internal HRESULT Read(Span<byte> pb, out uint pcbRead)
		{
			fixed (uint* pcbRead2 = &pcbRead)
			{
				fixed (byte* pb2 = &pb.GetPinnableReference())
				{
					return Read(pb2, (uint)pb.Length, pcbRead2);
				}
			}
		}

		[UnmanagedCallersOnly(CallConvs = new[] { typeof(global::System.Runtime.CompilerServices.CallConvStdcall) })]
		private static HRESULT Read(IMFByteStream* pThis, byte* pb, uint cb, uint* pcbRead)
		{
			try
			{
				HRESULT hr = ComHelpers.UnwrapCCW<IMFByteStream, IMFByteStream.Interface>(pThis, out IMFByteStream.Interface @interface);
				if (hr.Failed)
				{
					return hr;
				}

				return @interface.Read(pb, cb, pcbRead);
			}
			catch (Exception ex)
			{
				return (HRESULT)ex.HResult;
			}
		}

		internal HRESULT BeginRead(Span<byte> pb, IMFAsyncCallback* pCallback, IUnknown* punkState)
		{
			fixed (byte* pb2 = &pb.GetPinnableReference())
			{
				return BeginRead(pb2, (uint)pb.Length, pCallback, punkState);
			}
		}

		[UnmanagedCallersOnly(CallConvs = new[] { typeof(global::System.Runtime.CompilerServices.CallConvStdcall) })]
		private static HRESULT BeginRead(IMFByteStream* pThis, byte* pb, uint cb, IMFAsyncCallback* pCallback, IUnknown* punkState)
		{
			try
			{
				HRESULT hr = ComHelpers.UnwrapCCW<IMFByteStream, IMFByteStream.Interface>(pThis, out IMFByteStream.Interface @interface);
				if (hr.Failed)
				{
					return hr;
				}

				return @interface.BeginRead(pb, cb, pCallback, punkState);
			}
			catch (Exception ex)
			{
				return (HRESULT)ex.HResult;
			}
		}

		[OverloadResolutionPriority(1)]
		internal HRESULT EndRead(IMFAsyncResult* pResult, out uint pcbRead)
		{
			fixed (uint* pcbRead2 = &pcbRead)
			{
				return EndRead(pResult, pcbRead2);
			}
		}

		[UnmanagedCallersOnly(CallConvs = new[] { typeof(global::System.Runtime.CompilerServices.CallConvStdcall) })]
		private static HRESULT EndRead(IMFByteStream* pThis, IMFAsyncResult* pResult, uint* pcbRead)
		{
			try
			{
				HRESULT hr = ComHelpers.UnwrapCCW<IMFByteStream, IMFByteStream.Interface>(pThis, out IMFByteStream.Interface @interface);
				if (hr.Failed)
				{
					return hr;
				}

				return @interface.EndRead(pResult, pcbRead);
			}
			catch (Exception ex)
			{
				return (HRESULT)ex.HResult;
			}
		}

		internal HRESULT Write(ReadOnlySpan<byte> pb, out uint pcbWritten)
		{
			fixed (uint* pcbWritten2 = &pcbWritten)
			{
				fixed (byte* pb2 = &pb.GetPinnableReference())
				{
					return Write(pb2, (uint)pb.Length, pcbWritten2);
				}
			}
		}

		[UnmanagedCallersOnly(CallConvs = new[] { typeof(global::System.Runtime.CompilerServices.CallConvStdcall) })]
		private static HRESULT Write(IMFByteStream* pThis, byte* pb, uint cb, uint* pcbWritten)
		{
			try
			{
				HRESULT hr = ComHelpers.UnwrapCCW<IMFByteStream, IMFByteStream.Interface>(pThis, out IMFByteStream.Interface @interface);
				if (hr.Failed)
				{
					return hr;
				}

				return @interface.Write(pb, cb, pcbWritten);
			}
			catch (Exception ex)
			{
				return (HRESULT)ex.HResult;
			}
		}

		internal HRESULT BeginWrite(ReadOnlySpan<byte> pb, IMFAsyncCallback* pCallback, IUnknown* punkState)
		{
			fixed (byte* pb2 = &pb.GetPinnableReference())
			{
				return BeginWrite(pb2, (uint)pb.Length, pCallback, punkState);
			}
		}

		[UnmanagedCallersOnly(CallConvs = new[] { typeof(global::System.Runtime.CompilerServices.CallConvStdcall) })]
		private static HRESULT BeginWrite(IMFByteStream* pThis, byte* pb, uint cb, IMFAsyncCallback* pCallback, IUnknown* punkState)
		{
			try
			{
				HRESULT hr = ComHelpers.UnwrapCCW<IMFByteStream, IMFByteStream.Interface>(pThis, out IMFByteStream.Interface @interface);
				if (hr.Failed)
				{
					return hr;
				}

				return @interface.BeginWrite(pb, cb, pCallback, punkState);
			}
			catch (Exception ex)
			{
				return (HRESULT)ex.HResult;
			}
		}

		[OverloadResolutionPriority(1)]
		internal HRESULT EndWrite(IMFAsyncResult* pResult, out uint pcbWritten)
		{
			fixed (uint* pcbWritten2 = &pcbWritten)
			{
				return EndWrite(pResult, pcbWritten2);
			}
		}

		[UnmanagedCallersOnly(CallConvs = new[] { typeof(global::System.Runtime.CompilerServices.CallConvStdcall) })]
		private static HRESULT EndWrite(IMFByteStream* pThis, IMFAsyncResult* pResult, uint* pcbWritten)
		{
			try
			{
				HRESULT hr = ComHelpers.UnwrapCCW<IMFByteStream, IMFByteStream.Interface>(pThis, out IMFByteStream.Interface @interface);
				if (hr.Failed)
				{
					return hr;
				}

				return @interface.EndWrite(pResult, pcbWritten);
			}
			catch (Exception ex)
			{
				return (HRESULT)ex.HResult;
			}
		}

		[OverloadResolutionPriority(1)]
		internal HRESULT Seek(MFBYTESTREAM_SEEK_ORIGIN SeekOrigin, long llSeekOffset, uint dwSeekFlags, out ulong pqwCurrentPosition)
		{
			fixed (ulong* pqwCurrentPosition2 = &pqwCurrentPosition)
			{
				return Seek(SeekOrigin, llSeekOffset, dwSeekFlags, pqwCurrentPosition2);
			}
		}

		[UnmanagedCallersOnly(CallConvs = new[] { typeof(global::System.Runtime.CompilerServices.CallConvStdcall) })]
		private static HRESULT Seek(IMFByteStream* pThis, MFBYTESTREAM_SEEK_ORIGIN SeekOrigin, long llSeekOffset, uint dwSeekFlags, ulong* pqwCurrentPosition)
		{
			try
			{
				HRESULT hr = ComHelpers.UnwrapCCW<IMFByteStream, IMFByteStream.Interface>(pThis, out IMFByteStream.Interface @interface);
				if (hr.Failed)
				{
					return hr;
				}

				return @interface.Seek(SeekOrigin, llSeekOffset, dwSeekFlags, pqwCurrentPosition);
			}
			catch (Exception ex)
			{
				return (HRESULT)ex.HResult;
			}
		}

		[UnmanagedCallersOnly(CallConvs = new[] { typeof(global::System.Runtime.CompilerServices.CallConvStdcall) })]
		private static HRESULT Flush(IMFByteStream* pThis)
		{
			try
			{
				HRESULT hr = ComHelpers.UnwrapCCW<IMFByteStream, IMFByteStream.Interface>(pThis, out IMFByteStream.Interface @interface);
				if (hr.Failed)
				{
					return hr;
				}

				return @interface.Flush();
			}
			catch (Exception ex)
			{
				return (HRESULT)ex.HResult;
			}
		}

		[UnmanagedCallersOnly(CallConvs = new[] { typeof(global::System.Runtime.CompilerServices.CallConvStdcall) })]
		private static HRESULT Close(IMFByteStream* pThis)
		{
			try
			{
				HRESULT hr = ComHelpers.UnwrapCCW<IMFByteStream, IMFByteStream.Interface>(pThis, out IMFByteStream.Interface @interface);
				if (hr.Failed)
				{
					return hr;
				}

				return @interface.Close();
			}
			catch (Exception ex)
			{
				return (HRESULT)ex.HResult;
			}
		}
	}
}
