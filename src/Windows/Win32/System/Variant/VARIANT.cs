/*
 * Gives the OLE automation VARIANT a C# layout in the same pattern as PROPVARIANT. A VARENUM tag
 * and three reserved ushorts come first, then a payload union at byte 8 whose members all start at
 * offset 0, and a DECIMAL overlays the whole tagged struct. Compared with PROPVARIANT, the payload
 * adds an untyped byref pointer and a record pair and has no counted vectors. The read-only
 * properties at the end pull the tag and the common integer and boolean readings out of the
 * nesting, while writes still need the full Anonymous path. PARAMDESCEX embeds one of these as a
 * default value.
 */
namespace Windows.Win32.System.Variant;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
internal struct VARIANT
{
    /// <summary>
    /// Both members start at offset 0, so decVal's first two bytes are the bytes of vt; a decimal
    /// value fills the first 16 bytes and still leaves the tag in place.
    /// </summary>
    [global::System.Runtime.InteropServices.StructLayout(global::System.Runtime.InteropServices.LayoutKind.Explicit)]
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
    internal struct _Anonymous_e__Union
    {
        /// <summary>
        /// _Anonymous_e__Struct here is the struct nested in this union, and inside it
        /// _Anonymous_e__Union names that struct's own nested union. Each repeated name resolves to
        /// the innermost declaration rather than to its container.
        /// </summary>
        [global::System.Runtime.InteropServices.FieldOffset(0)]
        internal _Anonymous_e__Struct Anonymous;

        [global::System.Runtime.InteropServices.FieldOffset(0)]
        internal global::Windows.Win32.Foundation.DECIMAL decVal;

        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
        internal struct _Anonymous_e__Struct
        {
            /// <summary>
            /// vt decides which payload member holds meaningful bytes; nothing here checks a read
            /// against it, since every member below reads the same memory.
            /// </summary>
            internal VARENUM vt;
            /// <summary>
            /// The reserved words pad the tag out to 8 bytes, so the payload union begins at byte
            /// 8.
            /// </summary>
            internal ushort wReserved1;
            internal ushort wReserved2;
            internal ushort wReserved3;
            /// <summary>
            /// This field's type is the union declared just below it, which is why the field can
            /// come before the type.
            /// </summary>
            internal _Anonymous_e__Union Anonymous;

            /// <summary>
            /// Members overlap at offset 0. On little-endian hardware lVal is the low half of
            /// llVal, so llVal = 0x1_0000_0005 reads back as lVal 5 and ulVal 5, and lVal = -1
            /// reads as ulVal 4294967295.
            /// </summary>
            [global::System.Runtime.InteropServices.StructLayout(global::System.Runtime.InteropServices.LayoutKind.Explicit)]
            [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
            internal struct _Anonymous_e__Union
            {
                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal long llVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal int lVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal byte bVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal short iVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal float fltVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal double dblVal;

                /// <summary>
                /// VARIANT_BOOL uses -1 for true and 0 for false, so comparisons must use those
                /// values, not 1.
                /// </summary>
                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal global::Windows.Win32.Foundation.VARIANT_BOOL boolVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal global::Windows.Win32.Foundation.VARIANT_BOOL __OBSOLETE__VARIANT_BOOL;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal int scode;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal global::Windows.Win32.System.Com.CY cyVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal double date;

                /// <summary>
                /// Pointer members hold only an address. Copying the struct copies the address, so
                /// two VARIANTs can end up referring to the same pointee, and this type does
                /// nothing to manage that pointee's lifetime.
                /// </summary>
                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal global::Windows.Win32.Foundation.BSTR bstrVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal unsafe global::Windows.Win32.System.Com.IUnknown* punkVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal unsafe global::Windows.Win32.System.Com.IDispatch* pdispVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal unsafe global::Windows.Win32.System.Com.SAFEARRAY* parray;

                /// <summary>
                /// From pbVal onward the members point to a single value of the named type, so
                /// reading one yields an address to dereference rather than the value itself.
                /// </summary>
                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal unsafe byte* pbVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal unsafe short* piVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal unsafe int* plVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal unsafe long* pllVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal unsafe float* pfltVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal unsafe double* pdblVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal unsafe global::Windows.Win32.Foundation.VARIANT_BOOL* pboolVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal unsafe global::Windows.Win32.Foundation.VARIANT_BOOL* __OBSOLETE__VARIANT_PBOOL;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal unsafe int* pscode;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal unsafe global::Windows.Win32.System.Com.CY* pcyVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal unsafe double* pdate;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal unsafe global::Windows.Win32.Foundation.BSTR* pbstrVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal unsafe global::Windows.Win32.System.Com.IUnknown** ppunkVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal unsafe global::Windows.Win32.System.Com.IDispatch** ppdispVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal unsafe global::Windows.Win32.System.Com.SAFEARRAY** pparray;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal unsafe VARIANT* pvarVal;

                /// <summary>
                /// byref reads the same address as any of the typed p* members but with no pointee
                /// type, for code that handles by-reference values generically.
                /// </summary>
                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal unsafe void* byref;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal global::Windows.Win32.Foundation.CHAR cVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal ushort uiVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal uint ulVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal ulong ullVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal int intVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal uint uintVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal unsafe global::Windows.Win32.Foundation.DECIMAL* pdecVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal global::Windows.Win32.Foundation.PSTR pcVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal unsafe ushort* puiVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal unsafe uint* pulVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal unsafe ulong* pullVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal unsafe int* pintVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal unsafe uint* puintVal;

                /// <summary>
                /// This field's type is the record struct declared just below, not the outer
                /// _Anonymous_e__Struct. Its two pointers sit at payload offsets 0 and one pointer
                /// size, taking 16 bytes on 64-bit.
                /// </summary>
                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal _Anonymous_e__Struct Anonymous;

                [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
                internal unsafe struct _Anonymous_e__Struct
                {
                    /// <summary>
                    /// pvRecord addresses the record's data and pRecInfo the interface that
                    /// describes it; both are raw pointers with no lifetime handling here.
                    /// </summary>
                    internal unsafe void* pvRecord;
                    internal unsafe Windows.Win32.System.Ole.IRecordInfo* pRecInfo;
                }
            }
        }
    }

    /// <summary>
    /// The struct's sole field, so VARIANT has exactly this union's size and layout.
    /// </summary>
    internal _Anonymous_e__Union Anonymous;

    // Reads of the tag and the union's members without spelling out the nesting.
    internal readonly VARENUM vt => this.Anonymous.Anonymous.vt;

    /// <summary>
    /// Each property returns a copy of the payload bytes read as its type, regardless of vt;
    /// boolVal reads 2 bytes, where -1 means true.
    /// </summary>
    internal readonly global::Windows.Win32.Foundation.VARIANT_BOOL boolVal => this.Anonymous.Anonymous.Anonymous.boolVal;

    /// <summary>
    /// lVal and ulVal read the same 4 bytes, so a stored -1 shows as 4294967295 through ulVal.
    /// </summary>
    internal readonly int lVal => this.Anonymous.Anonymous.Anonymous.lVal;

    internal readonly uint ulVal => this.Anonymous.Anonymous.Anonymous.ulVal;

    /// <summary>
    /// llVal and ullVal read the same 8 bytes; llVal = -1 reads through ullVal as
    /// 18446744073709551615.
    /// </summary>
    internal readonly long llVal => this.Anonymous.Anonymous.Anonymous.llVal;

    internal readonly ulong ullVal => this.Anonymous.Anonymous.Anonymous.ullVal;
}
