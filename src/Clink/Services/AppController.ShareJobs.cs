using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Clink.Engine;
using Clink.Native;
using Clink.Screenshots;
using Clink.Services.Localization;
using Clink.UI;
using WinForms = System.Windows.Forms;

namespace Clink.Services
{
    // The one place the app's commands are carried out.
    internal sealed partial class AppController : IDisposable
    {
        // Turns one copy's stage reports into the sharing panel's two things: the bar
        // position, and a single call when the copy starts working for real.
        private sealed class CopyReports : IProgress<ShareCopyProgress>
        {
            private readonly AppController _app;
            private readonly ClipEntry _entry;
            private readonly IProgress<double>? _progress;
            private readonly Action _first;
            private bool _closed, _started;
            public CopyReports(AppController app, ClipEntry entry, IProgress<double>? progress, Action first)
            {
                _app = app; _entry = entry; _progress = progress; _first = first;
            }
            public void Report(ShareCopyProgress value)
            {
                bool first = false;
                // A phase is kept per path. Checked under the same lock that stops the
                // view, so a closed copy's report can never be the one to paint.
                lock (_app._sharePhases)
                {
                    if (_closed) { return; }
                    // Any stage other than Queued shows as Copying, so the phase for this path is
                    // set to the last stage this copy reported.
                    _app._sharePhases[_entry.Path] =
                        value.Stage == ShareCopyStage.Queued ? SharePhase.Waiting : SharePhase.Copying;
                    // The first-start call goes off only once per copy, on the first Working
                    // report. Queued and later Working reports only move the bar.
                    if (!_started && value.Stage == ShareCopyStage.Working)
                    {
                        first = true; _started = true;
                    }
                }
                // Called outside the lock, so a first-start handler that takes its own locks or
                // calls back into the controller cannot deadlock with _sharePhases.
                if (first) { _first?.Invoke(); }
                _progress?.Report(value.Fraction);
            }
            // Stops the views, so whatever this job still says after its panel is gone or
            // has moved along can never reach it.
            public void Close() { lock (_app._sharePhases) { _closed = true; } }
        }

        // The source left the folder between the share being asked for and the copy
        // running - a screenshot can be deleted out of Explorer while the panel is still
        // open.
        private sealed class ClipFileGoneException : FileNotFoundException
        {
            public ClipFileGoneException() : base("The clip's file is not there any more") { }
        }
        private sealed class ShareJob
        {
            public readonly string Key;
            public readonly CancellationTokenSource Cts;
            public Task<ShareCopyResult>? Task;

            // The latest report observed and the set of listeners, guarded together:
            // a listener attached later is first given the current value.
            private readonly object _gate = new object();
            private ShareCopyProgress? _last;
            private readonly List<Listening> _listeners = new();

            public ShareJob(string key, CancellationToken quit)
            {
                Key = key;
                // Linked to the app-wide quit token, so shutting down cancels every running share
                // job as well as its own Cancel.
                Cts = CancellationTokenSource.CreateLinkedTokenSource(quit);
            }

            public void Cancel()
            {
                // The source may already be disposed by the time a late cancel arrives. That case
                // is ignored, since there is nothing left to cancel.
                try { Cts.Cancel(); }
                catch (ObjectDisposedException) { }
            }

            // One listener's hooking up: the current value goes in before anything later
            // can, and nothing is added once the listener is gone.
            public void Attach(Listening l)
            {
                lock (_gate)
                {
                    // A listener disposed before it attached is never added. Otherwise it would
                    // stay in the list, since Dispose has already tried to remove it.
                    if (l.IsDisposed) { return; }
                    _listeners.Add(l);
                    // The newest report goes in before any later one can, because Report takes the
                    // same gate to queue. A panel that joins late starts from the current stage,
                    // not from empty.
                    if (_last is not null) { l.Queue(_last); }
                }
            }

            public void Report(ShareCopyProgress progress)
            {
                Listening[] ls;
                lock (_gate)
                {
                    _last = progress;
                    ls = _listeners.ToArray();
                    // Queued while still under the job gate, so every listener receives reports in
                    // the order they were made, even when Report runs on several threads.
                    foreach (var l in ls) { l.Queue(progress); }
                }
                // Each writes to its sink under its own call gate. Outside the job gate,
                // so one panel's handler waits on that panel alone.
                foreach (var l in ls) { l.Deliver(); }
            }
            private void Remove(Listening l) { lock (_gate) { _listeners.Remove(l); } }

            // One place a job's report can go. Fractions accumulate here, under the job
            // gate, and go to the sink in order under its own call gate, so a panel that
            // is gone gets nothing.
            public sealed class Listening : IDisposable
            {
                private ShareJob? _job;
                private readonly IProgress<ShareCopyProgress> _sink;
                private readonly object _gate = new();
                private readonly object _callGate = new();
                private readonly Queue<ShareCopyProgress> _pending = new();
                private bool _delivering;
                private volatile bool _disposed;

                public Listening(ShareJob job, IProgress<ShareCopyProgress> sink) { _job = job; _sink = sink; }

                public bool IsDisposed => _disposed;

                public void Queue(ShareCopyProgress progress)
                {
                    lock (_gate) { if (!_disposed) { _pending.Enqueue(progress); } }
                }

                // First one in drains the queue; the others find it draining.
                public void Deliver()
                {
                    lock (_gate)
                    {
                        // Another thread is already draining. Items queued meanwhile are picked up
                        // by its loop, because the empty check and the reset of _delivering happen
                        // under the same gate as Queue.
                        if (_delivering) { return; }
                        _delivering = true;
                    }
                    while (true)
                    {
                        ShareCopyProgress next;
                        lock (_gate)
                        {
                            if (_pending.Count == 0 || _disposed)
                            {
                                _pending.Clear(); _delivering = false; return;
                            }
                            next = _pending.Dequeue();
                        }
                        lock (_callGate)
                        {
                            // Disposed while waiting for the call gate. Looping back lets the next
                            // pass clear the queue and reset _delivering, so the item is dropped
                            // rather than reported.
                            if (_disposed) { continue; }
                            try { _sink.Report(next); }
                            catch (Exception e) { Log.Warn("share copy: a progress handler failed: " + e.Message); }
                        }
                    }
                }

                public void Dispose()
                {
                    // Announced first, so a test can see a panel let go before its
                    // cleanup - the call gate may be busy with that panel's own work.
                    _disposed = true;
                    ListeningDisposedHook?.Invoke(_sink);
                    // An empty lock: any delivery already inside the call gate finishes its report
                    // first, and any later one sees the flag, so no report reaches the sink after
                    // Dispose returns.
                    lock (_callGate) { }   // any delivery in progress waits this out; none after it sees the flag
                    lock (_gate) { _pending.Clear(); }
                    // The exchange means Remove runs at most once, even if Dispose is called twice
                    // or from two threads.
                    Interlocked.Exchange(ref _job, null)?.Remove(this);
                }
            }
        }

        // One panel's ask for a share: its progress listener, its listening on the job,
        // and a lease that is let go when the ask is left.
        private sealed class ShareAsk
        {
            private readonly object _gate;
            private IProgress<ShareCopyProgress>? _listener;
            private ShareJob.Listening? _listening;
            private IDisposable? _lease;
            private bool _left;
            public ShareAsk(IProgress<ShareCopyProgress> listener) { _gate = new object(); _listener = listener; }

            // Starts listening to the job once; nothing after the ask is left or done.
            public void Listen(ShareJob job)
            {
                ShareJob.Listening l;
                IProgress<ShareCopyProgress> sink;
                lock (_gate)
                {
                    // A second Listen call, or one after Leave or Done, does nothing, so one ask
                    // never holds two listenings on a job.
                    if (_left || _listener is null || _listening is not null) { return; }
                    sink = _listener;
                    l = _listening = new ShareJob.Listening(job, sink);
                }
                // The hook runs here, in the gap where the listener exists before anything
                // drives it.
                ListenGapHook?.Invoke(sink);
                job.Attach(l);
                // This drains whatever Attach queued, such as the current value, without waiting
                // for the job's next report.
                l.Deliver();
            }
            public void Say(ShareCopyProgress progress)
            {
                lock (_gate)
                {
                    if (_left) { return; }
                    // The report is made under the ask's gate, so it cannot run after Leave
                    // returns. A handler that throws is logged and does not stop the caller.
                    try { _listener?.Report(progress); }
                    catch (Exception e) { Log.Warn("share copy: a progress handler failed: " + e.Message); }
                }
            }

            // Disposed on the spot when the ask already ended - a panel closed while its
            // copy was being loaded, handed its lease on the way past.
            public void Hold(IDisposable lease)
            {
                bool ended;
                lock (_gate) { ended = _left; if (!ended) { _lease = lease; } }
                // A lease handed over after Leave would never be released otherwise, so it is
                // disposed at once.
                if (ended) { lease.Dispose(); }
            }
            /// <summary>
            /// Only the listening is let go. The lease stays held until Leave.
            /// </summary>
            public void Done() { IDisposable? l; lock (_gate) { l = _listening; _listening = null; _listener = null; } l?.Dispose(); }
            public void Leave()
            {
                IDisposable? l, lease;
                // Everything is taken out under the gate and disposed outside it, so dispose work
                // never runs while the gate is held. A second Leave finds nothing to dispose.
                lock (_gate) { _left = true; _listener = null; l = _listening; lease = _lease; _listening = null; _lease = null; }
                l?.Dispose();
                lease?.Dispose();
            }
        }

        private sealed class ShareFractionProgress : IProgress<double>
        {
            private readonly Action<double> _on;
            public ShareFractionProgress(Action<double> on) { _on = on; }
            public void Report(double value) => _on(value);
        }

        private sealed class ShareJobState { public string? Part; public bool Finished, HoldsGate; }

        private readonly record struct Step(StepKind Kind, Note? Error = null);

        private sealed class FolderGoneException : IOException
        {
            public FolderGoneException(Exception inner)
                : base(L.TIn("en", "The folder is no longer there"), inner) { }
        }

        private sealed class DirectProgress : IProgress<double>
        {
            private readonly Action<double> _report;
            public DirectProgress(Action<double> report) => _report = report;
            public void Report(double value) => _report(value);
        }
    }
}
