using System.Threading.Tasks;
using Clink.Screenshots;

namespace Clink.UI.Screenshots;

/// <summary>
/// Owns the open screenshot editor's lifetime on the shell's UI (WPF) thread - the
/// shell-side <see cref="IScreenshotEditor"/>. Enforces a single editor instance and
/// brings an already-open editor forward instead of opening a second one.
/// </summary>
internal sealed class EditorWindowHost : IScreenshotEditor
{
    private ScreenshotEditorWindow? _window;

    /// <summary>The live editor window, or <see langword="null"/> when closed.</summary>
    internal ScreenshotEditorWindow? Window => _window;

    /// <inheritdoc/>
    public bool IsOpen => _window is not null;

    /// <inheritdoc/>
    public void Activate()
    {
        ScreenshotEditorWindow? window = _window;
        // Headless mode never restores or focuses, even with an editor open.
        if (window is null || !ShowWindows)
            return;
        if (window.WindowState == System.Windows.WindowState.Minimized)
            window.WindowState = System.Windows.WindowState.Normal;
        // Foreground grant immediately before activation - without it a
        // background process is often refused focus.
        Clink.Services.Hotkeys.GrantForeground();
        window.Activate();
    }

    /// <inheritdoc/>
    public Task<bool> EditAsync(EditorRequest request)
    {
        if (_window is not null)
        {
            // One editor at a time - bring the open editor forward instead of
            // stacking a second.
            Log.Info("screenshot editor: already open: brought forward, not opened a second time");
            Activate();
            // False means no new session started; the caller's earlier task still reports when the
            // open editor closes.
            return Task.FromResult(false);
        }
        // RunContinuationsAsynchronously: the awaiter must never continue INSIDE
        // the Closed event.
        var completion = new TaskCompletionSource<bool>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        var window = new ScreenshotEditorWindow(request);
        _window = window;
        window.Closed += (_, _) =>
        {
            // The field is cleared before the task completes, so a continuation that calls
            // EditAsync again sees the editor as closed and can open a new one.
            _window = null;
            completion.TrySetResult(true); // session ended: editing proceeded
        };
        if (ShowWindows)
        {
            // A throw here must not strand a zombie _window - the next request
            // would then report "already open" on a window that never opened.
            try
            {
                window.Show();
                Clink.Services.Hotkeys.GrantForeground();
                window.Activate();
            }
            catch
            {
                // Cleared before Close so a Closed handler running during the failed close does
                // not race a later request; that handler still completes the task, but the
                // exception is rethrown to this caller.
                _window = null;
                try { window.Close(); } catch { /* best effort */ }
                throw;
            }
        }

        // When windows are hidden, this task completes only once something closes the window.
        return completion.Task;
    }

    /// <inheritdoc/>
    public async Task<bool> ConfirmQuitAsync(bool userInitiated, bool forRestart = false)
    {
        ScreenshotEditorWindow? window = _window;
        // With no editor open, quitting or restarting is never blocked; otherwise the open window
        // decides.
        return window is null || await window.ResolveForQuitAsync(userInitiated, forRestart);
    }

    /// <summary>False in headless tests: windows are then neither shown nor activated.</summary>
    internal bool ShowWindows = true;
}
