/*
 * Gives the Windows PROPVARIANT a C# layout that native code can share. A two-byte VARENUM tag and
 * three reserved ushorts fill the first 8 bytes. A payload union starts at byte 8, and every one
 * of its members sits at offset 0, so each member is a different reading of the same bytes. An
 * outer union lays a DECIMAL over the whole tagged struct, as the native type does. Writers set vt
 * and the one member that matches it, and readers branch on vt before picking a member. The two
 * read-only properties shorten the read path, and VERSIONEDSTREAM is what pVersionedStream points
 * to.
 */
namespace Windows.Win32.System.Com.StructuredStorage;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
internal struct PROPVARIANT
{
    /// <summary>
    /// Both members sit at offset 0, so decVal covers the first 16 bytes and its leading two bytes
    /// are the same bytes as vt; that is how a decimal payload and its tag share the memory.
    /// </summary>
    [global::System.Runtime.InteropServices.StructLayout(global::System.Runtime.InteropServices.LayoutKind.Explicit)]
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
    internal struct _Anonymous_e__Union
    {
        /// <summary>
        /// Default sequential layout puts vt at byte 0 and the reserved words at bytes 2, 4 and 6.
        /// The union lands at byte 8 because it holds 8-byte values such as long, double and, on
        /// 64-bit, pointers, and is aligned to 8.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
        internal struct _Anonymous_e__Struct
        {
            /// <summary>
            /// Every member is at offset 0, so the union is as large as its largest member, and
            /// writing one member overwrites the bytes that all the others read. On little-endian
            /// hardware, writing lVal = -1 stores FF FF FF FF, after which uiVal reads 65535 and
            /// ulVal reads 4294967295. The upper four bytes seen by hVal keep whatever they held
            /// before, because narrower writes leave the remaining bytes untouched.
            /// </summary>
            [global::System.Runtime.InteropServices.StructLayout(global::System.Runtime.InteropServices.LayoutKind.Explicit)]
            [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
            internal struct _Anonymous_e__Union
            {
                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal global::Windows.Win32.Foundation.CHAR cVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal byte bVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal short iVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal ushort uiVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal int lVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal uint ulVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal int intVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal uint uintVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal long hVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal ulong uhVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal float fltVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal double dblVal;

                /// <summary>
                /// VARIANT_BOOL stores true as -1 and false as 0, so a test must compare against
                /// those values, not against 1.
                /// </summary>
                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal global::Windows.Win32.Foundation.VARIANT_BOOL boolVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal global::Windows.Win32.Foundation.VARIANT_BOOL __OBSOLETE__VARIANT_BOOL;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal int scode;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal CY cyVal;

                /// <summary>
                /// date shares its 8 bytes with dblVal; only vt tells a reader which meaning the
                /// double has.
                /// </summary>
                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal double date;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal global::System.Runtime.InteropServices.ComTypes.FILETIME filetime;

                /// <summary>
                /// Pointer members hold only an address. The struct has no destructor, so copying a
                /// PROPVARIANT duplicates the address and both copies then refer to the same
                /// pointee, whose lifetime this type does not track.
                /// </summary>
                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal unsafe global::System.Guid* puuid;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal unsafe CLIPDATA* pclipdata;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal global::Windows.Win32.Foundation.BSTR bstrVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal BSTRBLOB bstrblobVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal BLOB blob;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal global::Windows.Win32.Foundation.PSTR pszVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal global::Windows.Win32.Foundation.PWSTR pwszVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal unsafe IUnknown* punkVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal unsafe IDispatch* pdispVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal unsafe IStream* pStream;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal unsafe IStorage* pStorage;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal unsafe VERSIONEDSTREAM* pVersionedStream;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal unsafe SAFEARRAY* parray;

                /// <summary>
                /// The CA* members are the counted-vector forms, each pairing an element count with
                /// a pointer to the elements in the Win32 definitions, which makes them among the
                /// widest members of this union on 64-bit.
                /// </summary>
                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal CAC cac;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal CAUB caub;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal CAI cai;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal CAUI caui;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal CAL cal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal CAUL caul;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal CAH cah;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal CAUH cauh;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal CAFLT caflt;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal CADBL cadbl;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal CABOOL cabool;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal CASCODE cascode;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal CACY cacy;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal CADATE cadate;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal CAFILETIME cafiletime;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal CACLSID cauuid;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal CACLIPDATA caclipdata;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal CABSTR cabstr;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal CABSTRBLOB cabstrblob;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal CALPSTR calpstr;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal CALPWSTR calpwstr;

                /// <summary>
                /// capropvar is a vector of further PROPVARIANTs, each carrying its own tag, so
                /// code that walks such a value reads vt again for every element.
                /// </summary>
                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal CAPROPVARIANT capropvar;

                /// <summary>
                /// From pcVal onward the members are pointers to a single value of the named type;
                /// reading one gives an address to dereference, not the value itself.
                /// </summary>
                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal global::Windows.Win32.Foundation.PSTR pcVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal unsafe byte* pbVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal unsafe short* piVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal unsafe ushort* puiVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal unsafe int* plVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal unsafe uint* pulVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal unsafe int* pintVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal unsafe uint* puintVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal unsafe float* pfltVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal unsafe double* pdblVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal unsafe global::Windows.Win32.Foundation.VARIANT_BOOL* pboolVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal unsafe global::Windows.Win32.Foundation.DECIMAL* pdecVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal unsafe int* pscode;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal unsafe CY* pcyVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal unsafe double* pdate;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal unsafe global::Windows.Win32.Foundation.BSTR* pbstrVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal unsafe IUnknown** ppunkVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal unsafe IDispatch** ppdispVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal unsafe SAFEARRAY** pparray;

                /// <summary>
                /// A PROPVARIANT can hold its own type only through a pointer, because an inline
                /// field of its own type would give an endless layout.
                /// </summary>
                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal unsafe PROPVARIANT* pvarVal;
            }

            /// <summary>
            /// The tag that selects which union member holds meaningful bytes; nothing in this
            /// struct checks that a read matches it.
            /// </summary>
            internal global::Windows.Win32.System.Variant.VARENUM vt;
            /// <summary>
            /// The three reserved words pad the tag out to 8 bytes so the payload starts at byte 8;
            /// they carry no data in this code.
            /// </summary>
            internal ushort wReserved1;
            internal ushort wReserved2;
            internal ushort wReserved3;
            /// <summary>
            /// Here _Anonymous_e__Union resolves to the union nested in this struct, not to the
            /// enclosing union with the same name, because name lookup finds the innermost
            /// declaration first.
            /// </summary>
            internal _Anonymous_e__Union Anonymous;
        }

        [global::System.Runtime.InteropServices.FieldOffset(0)]
        internal _Anonymous_e__Struct Anonymous;

        [global::System.Runtime.InteropServices.FieldOffset(0)]
        internal global::Windows.Win32.Foundation.DECIMAL decVal;
    }

    /// <summary>
    /// The struct's sole field, so PROPVARIANT has exactly the size and layout of this union and
    /// can be passed by pointer to native code.
    /// </summary>
    internal _Anonymous_e__Union Anonymous;

    // Reads of the tag and the union's members without spelling out the nesting.
    internal readonly global::Windows.Win32.System.Variant.VARENUM vt => this.Anonymous.Anonymous.vt;

    /// <summary>
    /// Returns a copy of the 8 payload bytes read as an unsigned integer, whatever vt says; because
    /// the property is get-only, writes still go through Anonymous.Anonymous.Anonymous.
    /// </summary>
    internal readonly ulong uhVal => this.Anonymous.Anonymous.Anonymous.uhVal;
}

/// <summary>
/// Target of the union's pVersionedStream: a GUID paired with a stream pointer, held by address so
/// it does not widen the union.
/// </summary>
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
internal struct VERSIONEDSTREAM
{
    internal global::System.Guid guidVersion;
    internal unsafe IStream* pStream;
}
