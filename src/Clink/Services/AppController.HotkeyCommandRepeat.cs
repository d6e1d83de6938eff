/*
 * Declares, inside AppController, the set of commands a hotkey can map to.
 */
namespace Clink.Services;

using System;

internal sealed partial class AppController : IDisposable
{
    internal enum HotkeyCommand { Clip, Pause, ShareLast, Record, Screenshot, ScreenshotEditLast, Unknown }
}
