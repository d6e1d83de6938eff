/*
 * Presents one recording to Media Foundation as a read-only COM stream whose bytes match the file,
 * except at the listed offsets. At each offset, the four box-type bytes read as 'free', so the box
 * keeps its size and a reader skips over it. The file itself is opened for reading only and is
 * never changed. A caller opens the stream, gets the audio edit boxes from ReadTracks and passes
 * their type offsets to Hide; bytes already handed out are not patched again, so Hide should come
 * before the first Read. Read, Seek, Hide and Dispose all share one lock, so the patch list, the
 * position and the handle change together.
 */
using System.IO;
using Microsoft.Win32.SafeHandles;
using Windows.Win32.Foundation;
using Windows.Win32.System.Com;
using IStream = Windows.Win32.System.Com.IStream.Interface;
using ISequentialStream = Windows.Win32.System.Com.ISequentialStream.Interface;

namespace Clink.Engine;

/// <summary>
/// A read-only stream over one recording, through which the given audio edit boxes read as 'free' boxes of
/// the same size, so Media Foundation reads around them.
/// </summary>
internal sealed partial class EditListFreeStream : IStream, ISequentialStream, IDisposable
{
    private readonly string _name;
    private readonly long _length;
    private SafeFileHandle? _file;

    private long _pos;
    private readonly object _gate = new();
    /// <summary>
    /// Holds the offsets of the type fields to overwrite; it stays empty until Hide is called, so
    /// bytes pass through unchanged.
    /// </summary>
    private long[] _patch = [];

    public EditListFreeStream(string path)
    {
        _name = Path.GetFileName(path);
        _file = File.OpenHandle(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
        // If the length cannot be read, the constructor throws and no Dispose will ever close the
        // handle, so the handle is closed here.
        try
        {
            _length = RandomAccess.GetLength(_file);
        }
        catch
        {
            _file.Dispose();
            throw;
        }
    }

    public EditListFreeStream(string path, long[] typeOffsets) : this(path) => Hide(typeOffsets);

    /// <summary>The file's length when it was opened.</summary>
    public long Length => _length;

    /// <summary>The file's tracks, or null once the stream is disposed.</summary>
    public ClipTracks? ReadTracks()
    {
        lock (_gate) { return _file is null ? null : Trimmer.ReadClipTracks(_file, _name); }
    }

    /// <summary>Makes the given audio edit boxes read as free space.</summary>
    public void Hide(long[] typeOffsets)
    {
        // The array is cloned, so later changes to the caller's array do not affect the stream; a
        // second call replaces the list rather than adding to it.
        lock (_gate) { _patch = (long[])typeOffsets.Clone(); }
    }

    public unsafe HRESULT Read(void* pv, uint cb, uint* pcbRead)
    {
        lock (_gate)
        {
            var file = _file;
            if (file is null)
            {
                return COR_E_OBJECTDISPOSED;
            }

            // Span lengths are int, so a request above int.MaxValue bytes is only partly served,
            // and pcbRead reports how much was read.
            var buffer = new Span<byte>(pv, (int)Math.Min(cb, int.MaxValue));
            var read = 0;
            // RandomAccess.Read may return fewer bytes than asked, so this loops until the buffer
            // is full or the end of the file returns 0; a short read at the end still returns
            // success.
            while (read < buffer.Length)
            {
                var n = RandomAccess.Read(file, buffer[read..], _pos + read);
                if (n <= 0)
                {
                    break;
                }

                read += n;
            }

            HideEditBoxes(buffer[..read], _pos);
            _pos += read;
            if (pcbRead is not null)
            {
                *pcbRead = (uint)read;
            }

            return default;
        }
    }

    private void HideEditBoxes(Span<byte> bytes, long at)
    {
        foreach (var box in _patch)
        {
            // Only the overlap of the box's four type bytes with this buffer is written, so a box
            // split by a read boundary is patched in pieces. For example, with a box at 1000 and a
            // 4-byte read at 998, from is 1000 and to is 1002, so bytes[2] and bytes[3] become 'f'
            // and 'r'.
            var from = Math.Max(box, at);
            var to = Math.Min(box + Free.Length, at + bytes.Length);
            for (var at2 = from; at2 < to; at2++)
            {
                bytes[(int)(at2 - at)] = Free[(int)(at2 - box)];
            }
        }
    }

    public unsafe HRESULT Write(void* pv, uint cb, uint* pcbWritten)
    {
        if (pcbWritten is not null)
            *pcbWritten = 0;
        return STG_E_ACCESSDENIED;
    }

    public unsafe HRESULT Seek(long dlibMove, SeekOrigin dwOrigin, ulong* plibNewPosition)
    {
        lock (_gate)
        {
            if (_file is null)
            {
                return COR_E_OBJECTDISPOSED;
            }

            var origin = dwOrigin switch
            {
                SeekOrigin.Begin => 0L,
                SeekOrigin.Current => _pos,
                SeekOrigin.End => _length,
                _ => -1,
            };
            if (origin < 0)
            {
                return STG_E_INVALIDFUNCTION;
            }

            var to = origin + dlibMove;
            if (to < 0)
            {
                return STG_E_INVALIDFUNCTION;
            }

            // A position past the end is accepted, and a Read from there returns zero bytes.
            _pos = to;
            if (plibNewPosition is not null)
                *plibNewPosition = (ulong)to;
            return default;
        }
    }

    /// <summary>The stream's size, for Media Foundation's byte stream; no name is handed out.</summary>
    public unsafe HRESULT Stat(Windows.Win32.System.Com.STATSTG* pstatstg, Windows.Win32.System.Com.STATFLAG grfStatFlag)
    {
        if (pstatstg == null) return STG_E_INVALIDPOINTER;
        if (_file is null) return COR_E_OBJECTDISPOSED;
        *pstatstg = default;
        pstatstg->type = (uint)STGTY.STGTY_STREAM;
        pstatstg->cbSize = (ulong)_length;
        return default;
    }

    public unsafe HRESULT SetSize(ulong libNewSize) => E_NOTIMPL;

    public unsafe HRESULT CopyTo(Windows.Win32.System.Com.IStream* pstm, ulong cb, ulong* pcbRead, ulong* pcbWritten) => E_NOTIMPL;

    /// <summary>
    /// Nothing is buffered for writing, so Commit and Revert succeed and do nothing.
    /// </summary>
    public HRESULT Commit(uint grfCommitFlags) => default;

    public HRESULT Revert() => default;

    public HRESULT LockRegion(ulong libOffset, ulong cb, uint dwLockType) => STG_E_INVALIDFUNCTION;

    public HRESULT UnlockRegion(ulong libOffset, ulong cb, uint dwLockType) => STG_E_INVALIDFUNCTION;

    public unsafe HRESULT Clone(Windows.Win32.System.Com.IStream** ppstm) => E_NOTIMPL;

    public void Dispose()
    {
        // Disposing takes the lock, so a Read or Seek already running finishes first; later calls
        // find no handle and return COR_E_OBJECTDISPOSED.
        lock (_gate) { _file?.Dispose(); _file = null; }
    }

    private static readonly byte[] Free = "free"u8.ToArray();

    private static readonly HRESULT E_NOTIMPL = unchecked((HRESULT)0x80004001);
    private static readonly HRESULT STG_E_INVALIDFUNCTION = unchecked((HRESULT)0x80030001);
    private static readonly HRESULT STG_E_ACCESSDENIED = unchecked((HRESULT)0x80030005);
    private static readonly HRESULT STG_E_INVALIDPOINTER = unchecked((HRESULT)0x80030009);
    private static readonly HRESULT COR_E_OBJECTDISPOSED = unchecked((HRESULT)0x80131622);
}
