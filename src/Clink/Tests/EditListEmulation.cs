using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.Media.MediaFoundation;
using Windows.Win32.System.Com;
using Windows.Win32.System.Com.StructuredStorage;
using Clink.Engine;

namespace Clink.Tests;

/// <summary>
/// A deliberate test fixture - not a test.
///
/// Emulates a Media Foundation that applies an MP4's audio edit lists, by wrapping
/// the source reader <see cref="ClipSource"/> opens in one that shifts each audio
/// stream's timestamps by its opening edit.
///
/// On for <see cref="IsHeadlessRun"/> alone, so nothing uninvited ever wears one;
/// off again when <see cref="Apply"/> is disposed.
/// </summary>
internal sealed class EditListEmulation : IClipSourceHook
{
    internal const string Variable = "CLINK_EMULATE_ELST";

    // Whether Clink hides the edit lists from the reader. <c>false</c> lets it read the
    // clip with its edit lists in place.
    private readonly bool _hide;

    // Perturbs the reader even when Clink hid the edit lists.
    private readonly bool _evenWhenHidden;

    // Which of the reader's paths the emulation shifts: its reads, its seeks, or both.
    private readonly bool _movesReads;
    private readonly bool _movesSeeks;

    private readonly bool _endsEarly;

    private EditListEmulation(bool hide, bool evenWhenHidden, bool movesReads,
        bool movesSeeks, bool endsEarly)
    {
        _hide = hide;
        _evenWhenHidden = evenWhenHidden;
        _movesReads = movesReads;
        _movesSeeks = movesSeeks;
        _endsEarly = endsEarly;
    }

    /// <summary>
    /// The switches as a value - whether they ask for emulation (<c>null</c> when not),
    /// and which kind: <c>1</c>, or <c>nohide</c> - the latter with Clink not hiding
    /// the edit lists and <see cref="ClipSource.TrustOverride"/> forced true.
    /// </summary>
    internal static string FromEnvironment
        => Environment.GetEnvironmentVariable(Variable) is { } value
           && (value == "1" || value == "nohide")
            ? value : null;

    internal static bool Active => ClipSource.Hook is EditListEmulation;

    /// <summary>
    /// What is on - the switches as they were handed in, for the log lines.
    /// </summary>
    internal static string Describe
    {
        get
        {
            // This reads the installed hook, so it describes whatever Apply or
            // StartFromEnvironment last put in place.
            if (ClipSource.Hook is not EditListEmulation e)
                return "no emulation";
            var described = "emulating a Media Foundation that applies the audio edit lists";
            if (!e._hide)
                described += ", with Clink not hiding them";
            if (e._evenWhenHidden)
                described += ", hidden or not";
            if (!e._movesReads)
                described += ", its seeks only";
            if (!e._movesSeeks)
                described += ", its reads only";
            if (e._endsEarly)
                described += ", its streams ending early";
            return described;
        }
    }

    /// <summary>
    /// Whether this run is one of the headless modes - <c>--unittest</c>, or
    /// <c>--trim</c> and <c>--probe</c> with an argument - so launching the app
    /// normally never reads, let alone wears, an emulation.
    /// </summary>
    internal static bool IsHeadlessRun(string[] args)
        => args.Length > 0 && (args[0].Equals("--unittest", StringComparison.OrdinalIgnoreCase)
                               || (args.Length > 1 && (args[0].Equals("--trim", StringComparison.OrdinalIgnoreCase)
                                                       || args[0].Equals("--probe", StringComparison.OrdinalIgnoreCase))));

    /// <summary>
    /// Installs the variable's emulation, if there is one and the run is headless.
    /// The hook is static and set once at startup.
    /// </summary>
    internal static bool StartFromEnvironment(string[] args)
    {
        // Both conditions must hold, so a normal launch returns before the variable is even read.
        if (!IsHeadlessRun(args) || FromEnvironment is not { } switches)
            return false;
        // A value of "1" hides the edit lists and "nohide" leaves them in place. Neither perturbs
        // a reader whose edit lists were hidden.
        ClipSource.Hook = new EditListEmulation(switches != "nohide", false,
            movesReads: true, movesSeeks: true, endsEarly: false);
        // With the edit lists not hidden, the trust override is forced on as well.
        if (switches == "nohide")
            ClipSource.TrustOverride = true;
        return true;
    }

    /// <summary>
    /// Installs it until the return is disposed. <paramref name="evenWhenHidden"/>
    /// perturbs the reader even when the edit lists are hidden.
    /// </summary>
    internal static IDisposable Apply(bool hideEditLists = true, bool evenWhenHidden = false,
        bool movesReads = true, bool movesSeeks = true, bool endsEarly = false)
    {
        // The hook that was there before is captured so that scopes can nest. They must be
        // disposed in reverse order, or an outer scope's hook is restored at the wrong time.
        var before = ClipSource.Hook;
        ClipSource.Hook = new EditListEmulation(hideEditLists, evenWhenHidden, movesReads, movesSeeks, endsEarly);
        // The timeline check is reset on install and again on restore, so a result cached under
        // one hook never carries over to the next.
        ClipSource.ResetTimelineCheck();
        return new Scope(() =>
        {
            ClipSource.Hook = before;
            ClipSource.ResetTimelineCheck();
        });
    }

    /// <summary>
    /// With no hook at all until the return is disposed.
    /// </summary>
    internal static IDisposable Without()
    {
        var before = ClipSource.Hook;
        // Clearing the hook means ClipSource runs with no hook at all, not even one installed from
        // the environment.
        ClipSource.Hook = null;
        ClipSource.ResetTimelineCheck();
        return new Scope(() =>
        {
            ClipSource.Hook = before;
            ClipSource.ResetTimelineCheck();
        });
    }

    bool IClipSourceHook.HideEditLists(string path) => _hide;

    // Wraps a clip's source reader in one that adds each audio stream's opening edit to
    // the position.
    unsafe IMFSourceReader* IClipSourceHook.Wrap(string path, IMFSourceReader* reader, bool editListsHidden,
        ref IDisposable owner)
    {
        // Hidden, the decoder gives back what it is asked for - except where Apply was asked
        // to perturb it anyway.
        if (editListsHidden && !_evenWhenHidden)
            return reader;

        EmulatedReader emulated;
        try
        {
            emulated = new EmulatedReader(path, reader, _movesReads, _movesSeeks, _endsEarly);
        }
        catch
        {
            // The inner is ours to hand on or release; on the way out releasing it.
            reader->Release();
            owner?.Dispose();
            throw;
        }

        // Hands the managed wrapper out as a native IMFSourceReader.
        var unknown = EmulationWrappers.Instance.GetOrCreateComInterfaceForObject(emulated,
            CreateComInterfaceFlags.None);
        var riid = IMFSourceReader.IID_Guid;
        // QueryInterface takes its own reference, so the one from GetOrCreateComInterfaceForObject
        // is dropped straight away, even on failure. The throw comes after that release, so
        // nothing leaks.
        var hr = Marshal.QueryInterface(unknown, in riid, out var queried);
        Marshal.Release(unknown);
        Marshal.ThrowExceptionForHR(hr);

        // The emulated object rides along with the stream, and releases the inner reader
        // when the owner is disposed.
        owner = new EmulatedOwner(emulated, owner);
        return (IMFSourceReader*)queried;
    }

    private sealed class Scope : IDisposable
    {
        private Action _undo;
        public Scope(Action undo) => _undo = undo;
        /// <summary>
        /// Exchanging to null makes Dispose run the undo at most once, even when two threads
        /// dispose the scope together.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref _undo, null)?.Invoke();
    }

    private sealed class EmulatedOwner : IDisposable
    {
        private readonly EmulatedReader _reader;
        private IDisposable _stream;

        public EmulatedOwner(EmulatedReader reader, IDisposable stream)
        {
            _reader = reader;
            _stream = stream;
        }

        public void Dispose()
        {
            _reader.ReleaseInner();
            _stream?.Dispose();
            _stream = null;
        }
    }

    // Passes every call through to the inner reader, shifting audio timestamps by each
    // stream's opening edit; once the inner is released, every call answers as disposed.
    private sealed unsafe class EmulatedReader : IMFSourceReader.Interface
    {
        /// <summary>
        /// This HRESULT is what every call returns once ReleaseInner has run.
        /// </summary>
        private static readonly HRESULT Disposed = (HRESULT)unchecked((int)0x80131622);

        private IMFSourceReader* _inner;
        private readonly bool _movesReads;
        private readonly bool _movesSeeks;
        private readonly bool _endsEarly;

        // Each audio stream's opening edit, keyed by stream index.
        private readonly Dictionary<uint, long> _offset = new();

        public EmulatedReader(string path, IMFSourceReader* inner, bool movesReads, bool movesSeeks, bool endsEarly)
        {
            _inner = inner;
            _movesReads = movesReads;
            _movesSeeks = movesSeeks;
            _endsEarly = endsEarly;
            var tracks = Trimmer.ReadClipTracks(path);
            var audio = Trimmer.AudioStreamsOf(inner);
            // The clip's audio tracks and the reader's own audio stream order should
            // agree; if they don't, the emulation shifts nothing rather than the wrong stream.
            if (tracks != null && tracks.Audio.Length == audio.Count)
                for (var index = 0; index < audio.Count; index++)
                    _offset[audio[index]] = tracks.Audio[index].StartOffset;
        }

        public void ReleaseInner()
        {
            var inner = _inner;
            // The field is cleared before Release, so a second call, or a later pass-through, sees
            // null and never releases the inner reader twice.
            _inner = null;
            if (inner != null) inner->Release();
        }

        private long SelectedOffset()
        {
            var offset = 0L;
            var selected = 0;
            foreach (var (index, value) in _offset)
            {
                BOOL chosen;
                if (_inner->GetStreamSelection(index, &chosen).Succeeded && (bool)chosen)
                {
                    offset = value;
                    selected++;
                }
            }
            // Only a single selected audio stream gives an offset; a mix, or nothing
            // selected, gives none.
            return selected == 1 ? offset : 0;
        }

        public HRESULT GetStreamSelection(uint dwStreamIndex, BOOL* pfSelected)
            => _inner != null ? _inner->GetStreamSelection(dwStreamIndex, pfSelected) : Disposed;
        public HRESULT SetStreamSelection(uint dwStreamIndex, BOOL fSelected)
            => _inner != null ? _inner->SetStreamSelection(dwStreamIndex, fSelected) : Disposed;
        public HRESULT GetNativeMediaType(uint dwStreamIndex, uint dwMediaTypeIndex, IMFMediaType** ppMediaType)
            => _inner != null ? _inner->GetNativeMediaType(dwStreamIndex, dwMediaTypeIndex, ppMediaType) : Disposed;
        public HRESULT GetCurrentMediaType(uint dwStreamIndex, IMFMediaType** ppMediaType)
            => _inner != null ? _inner->GetCurrentMediaType(dwStreamIndex, ppMediaType) : Disposed;
        public HRESULT SetCurrentMediaType(uint dwStreamIndex, uint* pdwReserved, IMFMediaType* pMediaType)
            => _inner != null ? _inner->SetCurrentMediaType(dwStreamIndex, pdwReserved, pMediaType) : Disposed;
        public HRESULT Flush(uint dwStreamIndex)
            => _inner != null ? _inner->Flush(dwStreamIndex) : Disposed;
        // A seek, when the emulation moves seeks, lands where the selected audio stream's opening edit puts it.
        public HRESULT SetCurrentPosition(Guid* guidTimeFormat, PROPVARIANT* varPosition)
        {
            if (_inner == null) return Disposed;
            if (!_movesSeeks || varPosition == null || varPosition->vt != Windows.Win32.System.Variant.VARENUM.VT_I8)
                return _inner->SetCurrentPosition(guidTimeFormat, varPosition);
            var moved = *varPosition;
            moved.Anonymous.Anonymous.Anonymous.hVal = Math.Max(0, moved.Anonymous.Anonymous.Anonymous.hVal - SelectedOffset());
            return _inner->SetCurrentPosition(guidTimeFormat, &moved);
        }
        public HRESULT GetServiceForStream(uint dwStreamIndex, Guid* guidService, Guid* riid, void** ppvObject)
            => _inner != null ? _inner->GetServiceForStream(dwStreamIndex, guidService, riid, ppvObject) : Disposed;
        public HRESULT GetPresentationAttribute(uint dwStreamIndex, Guid* guidAttribute, PROPVARIANT* pvarAttribute)
            => _inner != null ? _inner->GetPresentationAttribute(dwStreamIndex, guidAttribute, pvarAttribute) : Disposed;


        public HRESULT ReadSample(uint dwStreamIndex, uint dwControlFlags,
            uint* pdwActualStreamIndex, uint* pdwStreamFlags, long* pllTimestamp, IMFSample** ppSample)
        {
            if (_inner == null)
                return Disposed;

            // Streams ending early: every audio stream reports the end of stream at once,
            // with no sample.
            if (_endsEarly && _offset.ContainsKey(dwStreamIndex))
            {
                if (pdwActualStreamIndex != null) *pdwActualStreamIndex = dwStreamIndex;
                if (pdwStreamFlags != null) *pdwStreamFlags = (uint)MF_SOURCE_READER_FLAG.MF_SOURCE_READERF_ENDOFSTREAM;
                if (pllTimestamp != null) *pllTimestamp = 0;
                if (ppSample != null) *ppSample = null;
                // The default HRESULT is zero, a success, so the caller sees a normal end of
                // stream rather than an error.
                return default;
            }

            uint actual, flags;
            long timestamp;
            IMFSample* sample = null;
            // The inner reader writes into locals rather than the caller's pointers, so the
            // timestamp can be shifted before it is handed on, and a sample can still be released
            // when the caller passed no slot for it.
            var hr = _inner->ReadSample(dwStreamIndex, dwControlFlags,
                &actual, &flags, &timestamp, &sample);

            // The position, handed up shifted by the stream's opening edit - and only for
            // a read that delivered a sample.
            if (_movesReads && hr.Succeeded && sample != null && _offset.TryGetValue(actual, out var o))
                timestamp = Math.Max(0, timestamp + o);

            if (pdwActualStreamIndex != null) *pdwActualStreamIndex = actual;
            if (pdwStreamFlags != null) *pdwStreamFlags = flags;
            if (pllTimestamp != null) *pllTimestamp = timestamp;
            if (ppSample != null) *ppSample = sample;
            else if (sample != null) sample->Release();

            return hr;
        }
    }

    /// <summary>
    /// Exposes an <see cref="EmulatedReader"/> to native callers as an
    /// <c>IMFSourceReader</c> that is also agile.
    /// </summary>
    private sealed unsafe class EmulationWrappers : ComWrappers
    {
        public static readonly EmulationWrappers Instance = new();

        /// <summary>
        /// Every wrapper shares this one table, so the count returned by ComputeVtables has to stay
        /// equal to the number of entries built here.
        /// </summary>
        private static readonly ComInterfaceEntry* s_entries = Build();

        private static ComInterfaceEntry* Build()
        {
            var readerVtable = (IMFSourceReader.Vtbl*)RuntimeHelpers.AllocateTypeAssociatedMemory(
                typeof(EmulationWrappers), sizeof(IMFSourceReader.Vtbl));
            ComHelpers.PopulateIUnknown<IMFSourceReader>((IUnknown.Vtbl*)readerVtable);
            IMFSourceReader.PopulateVTable(readerVtable);

            var agileUnknown = (IUnknown.Vtbl*)RuntimeHelpers.AllocateTypeAssociatedMemory(
                typeof(EmulationWrappers), sizeof(IUnknown.Vtbl));
            // The IAgileObject entry carries only an IUnknown vtable. Its presence alone marks the
            // object as callable from any COM apartment without marshalling.
            ComHelpers.PopulateIUnknown<Windows.Win32.System.Com.IAgileObject>(agileUnknown);

            var entries = (ComInterfaceEntry*)RuntimeHelpers.AllocateTypeAssociatedMemory(
                typeof(EmulationWrappers), sizeof(ComInterfaceEntry) * 2);
            entries[0] = new ComInterfaceEntry { IID = IMFSourceReader.IID_Guid, Vtable = (nint)readerVtable };
            entries[1] = new ComInterfaceEntry { IID = Windows.Win32.System.Com.IAgileObject.IID_Guid, Vtable = (nint)agileUnknown };
            return entries;
        }

        protected override ComInterfaceEntry* ComputeVtables(object obj, CreateComInterfaceFlags flags, out int count)
        {
            count = 2;
            return s_entries;
        }

        /// <summary>
        /// This class only turns managed objects into native ones, so the reverse direction and the
        /// tracker release path are never used.
        /// </summary>
        protected override object CreateObject(nint externalComObject, CreateObjectFlags flags)
            => throw new NotSupportedException();

        protected override void ReleaseObjects(System.Collections.IEnumerable objects)
            => throw new NotSupportedException();
    }
}
