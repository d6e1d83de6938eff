using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace Clink.Tests;

/// <summary>The shared waiting helper of the sharing and upload tests (partial: the upload
/// rig is written beside it).</summary>
internal static partial class ScreenshotUploadTests
{
    /// <summary>
    /// Waits until <paramref name="done"/>, failing with <paramref name="what"/> after the deadline.
    /// On Windows the UI thread's queue runs meanwhile, so work that continues there can finish;
    /// elsewhere there is no dispatcher and the wait just sleeps.
    /// </summary>
    internal static void Pump(Func<bool> done, string what, int timeoutMs = 10000)
    {
        var timer = Stopwatch.StartNew();
        while (!done())
        {
            if (timer.ElapsedMilliseconds > timeoutMs) Check.Fail("timed out waiting for " + what);
            if (OperatingSystem.IsWindows()) RunDispatcher(10);
            else Thread.Sleep(10);
        }
    }

    // Kept apart so the WPF types load only where WPF runs.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void RunDispatcher(int ms)
    {
        var frame = new System.Windows.Threading.DispatcherFrame();
        var timer = new System.Windows.Threading.DispatcherTimer(TimeSpan.FromMilliseconds(ms),
            System.Windows.Threading.DispatcherPriority.Background, (_, _) => frame.Continue = false,
            System.Windows.Threading.Dispatcher.CurrentDispatcher);
        timer.Start();
        System.Windows.Threading.Dispatcher.PushFrame(frame);
        timer.Stop();
    }
}
