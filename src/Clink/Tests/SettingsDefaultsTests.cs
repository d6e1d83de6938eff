/*
 * Checks that a new Settings object starts with the spec defaults, that the default hotkey is
 * Alt+C with no other modifier, and that clipboard-to-file starts off.
 */
using Clink.Models;
using Clink.Services;

namespace Clink.Tests;

public class SettingsDefaultsTests
{
    [Fact]
    public void SpecDefaultsHold()
    {
        var defaults = new Settings();
        // Literal values are compared rather than the SettingsDefaults constants, so changing a
        // default means editing this test too.
        Assert.Equal("1080p", defaults.Resolution);
        Assert.Equal(60, defaults.Fps);
        Assert.Equal(20, defaults.BitrateMbps);
        Assert.Equal("h264", defaults.Codec);
        Assert.Equal("none", defaults.SizeTarget);
        Assert.True(defaults.CaptureCursor);
        Assert.Equal("game", defaults.RecordingMode);
        Assert.Equal(45, defaults.BufferSeconds);
    }

    [Fact]
    public void DefaultHotkeyIsAltC()
    {
        var hotkey = SettingsDefaults.MainHotkey();
        Assert.True(hotkey.Alt);
        // Asserting the other modifiers are false makes an extra modifier fail the test.
        Assert.False(hotkey.Ctrl);
        Assert.False(hotkey.Shift);
        Assert.False(hotkey.Win);
        Assert.Equal(0x43, hotkey.Vk); // 'C'
    }

    [Fact]
    public void Defaults_FreshInstall_HasNoClipboardToFile()
    {
        var settings = new Settings();
        Assert.False(settings.ClipboardToFile);
    }
}
