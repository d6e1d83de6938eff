using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using Clink.Services;
using Clink.UI;

namespace Clink.Tests;

/// <summary>
/// The Share window's parts of the story: the free limits, the Sydalor Plus unlock,
/// the file given to whatever accepts one, where the window opens over a game, and
/// the size and length strings the card shows.
/// </summary>
internal static class ShareTests
{
    /// <summary>
    /// Decimal megabytes, so 200 * MB is 200,000,000 bytes, not 200 MiB.
    /// </summary>
    const long MB = 1_000_000;

    [DllImport("kernel32.dll")]
    static extern IntPtr GlobalLock(IntPtr h);

    [DllImport("kernel32.dll")]
    static extern bool GlobalUnlock(IntPtr h);

    [DllImport("kernel32.dll")]
    static extern UIntPtr GlobalSize(IntPtr h);

    [DllImport("ole32.dll")]
    static extern void ReleaseStgMedium(ref System.Runtime.InteropServices.ComTypes.STGMEDIUM m);

    [UnitTest]
    public static void A_clip_just_under_the_free_limits_is_not_refused()
    {
        Check.Null(AppController.ShareRefusalFor(199 * MB, 599, false), "199 MB / 9:59");
        Check.Null(AppController.ShareRefusalFor(1, 1, false), "tiny");
        // Exactly 200 MB and exactly 600 s are allowed; only values past a limit are refused.
        Check.Null(AppController.ShareRefusalFor(200 * MB, 600, false), "200 MB / 10:00");
    }

    [UnitTest]
    public static void A_clip_over_the_free_size_or_length_is_refused_with_the_free_limit()
    {
        string free = "Over Sydalor's free limit (200 MB / 10 min)";
        Check.Equal(free, AppController.ShareRefusalFor(201 * MB, 30, false), "201 MB");
        Check.Equal(free, AppController.ShareRefusalFor(50 * MB, 601, false), "10:01");
        // A duration of zero means not known, so only the size is judged.
        Check.Null(AppController.ShareRefusalFor(50 * MB, 0, false), "50 MB, no duration");
        // With no duration, a size over the limit is still refused.
        Check.Equal(free, AppController.ShareRefusalFor(201 * MB, 0, false),
            "201 MB, no duration");
    }

    [UnitTest]
    public static void With_Sydalor_Plus_the_limits_are_two_gigabytes_and_an_hour()
    {
        Check.Null(AppController.ShareRefusalFor(1900 * MB, 600, true), "1.9 GB");
        Check.Null(AppController.ShareRefusalFor(2000 * MB, 3600, true),
            "exactly 2 GB / 60 min");

        string plus = "Over Sydalor Plus's limit (2 GB / 60 min)";
        Check.Equal(plus, AppController.ShareRefusalFor(2001 * MB, 600, true), "2.001 GB");
        // 3660 s is 61 minutes, past the 3600 s Plus cap.
        Check.Equal(plus, AppController.ShareRefusalFor(100 * MB, 3660, true), "61 min");

        Check.NotNull(AppController.ShareRefusalFor(1900 * MB, 600, false),
            "1.9 GB without Plus");
        Check.NotNull(AppController.ShareRefusalFor(100 * MB, 1800, false),
            "30 min without Plus");
        Check.Null(AppController.ShareRefusalFor(100 * MB, 1800, true),
            "30 min with Plus");
    }

    [UnitTest]
    public static void The_refusal_is_Over_and_the_label_of_the_tier()
    {
        // "Over" plus the label, and the label names the tier.
        Check.Equal("Sydalor's free limit (200 MB / 10 min)",
            Capabilities.SydalorLimits(false).Label);
        Check.Equal("Sydalor Plus's limit (2 GB / 60 min)",
            Capabilities.SydalorLimits(true).Label);

        // Both sides of each limit, for both tiers.
        foreach (bool plus in new[] { false, true })
        {
            var lim = Capabilities.SydalorLimits(plus);
            // One byte over maxBytes is enough to refuse, for both tiers.
            Check.Equal("Over " + lim.Label,
                AppController.ShareRefusalFor(lim.Bytes + 1, 10, plus),
                $"one byte over, plus={plus}");
            Check.Equal("Over " + lim.Label,
                AppController.ShareRefusalFor(1, lim.Seconds + 1, plus),
                $"a second over, plus={plus}");
            // The limits themselves are inclusive for both size and length.
            Check.Null(AppController.ShareRefusalFor(lim.Bytes, lim.Seconds, plus),
                $"at the limits, plus={plus}");
        }
    }

    [UnitTest]
    public static void The_footer_line_says_what_the_account_takes_and_what_to_do()
    {
        // Free: the account's limit, this clip's size, and the unlock - with the
        // duration when there is one.
        Check.Equal("Sydalor free accepts up to 200 MB / 10 min; this clip is "
            + "211 MB / 10:03 - trim it, or tick 'I have Sydalor+' if you do",
            AppController.ShareRefusalNotice(211L * MB, 602.4, false));
        // With a zero duration the clip part shows the size only, with no time.
        Check.Equal("Sydalor free accepts up to 200 MB / 10 min; this clip is "
            + "250 MB - trim it, or tick 'I have Sydalor+' if you do",
            AppController.ShareRefusalNotice(250L * MB, 0, false));
        // With Plus ticked there is nothing left to unlock, so the advice is just to trim.
        Check.Equal("Sydalor Plus accepts up to 2 GB / 60 min; this clip is "
            + "3 GB / 61:40 - trim it first",
            AppController.ShareRefusalNotice(3000L * MB, 3700, true));
    }

    [UnitTest]
    public static void The_dragged_and_pasted_file_may_only_be_copied()
    {
        // The data object offers a file list, and "Preferred DropEffect" = 1 so the
        // target copies rather than moves.
        const string path = @"C:\Clips\Overwatch 2026-10-20 21-04-11.mp4";
        var data = ShareWindow.FileData(path);

        Check.True(data.GetDataPresent(DataFormats.FileDrop),
            "a file drop is what Explorer, Discord and upload boxes take");
        Check.Equal(new[] { path },
            data.GetData(DataFormats.FileDrop) as string[]);

        // The format name must match this exact string, the one the shell registers.
        Check.Equal(ShareWindow.PreferredDropEffect, "Preferred DropEffect");
        Check.True(data.GetDataPresent(ShareWindow.PreferredDropEffect),
            "Preferred DropEffect");
        // The effect rides as a little-endian dword, as Explorer writes it: 1 =
        // DROPEFFECT_COPY, the only effect the drag allows.
        var effect = data.GetData(ShareWindow.PreferredDropEffect) as Stream;
        Check.NotNull(effect, "the effect is a stream of 4 bytes");
        using (var bytes = new MemoryStream())
        {
            // The stream is rewound first in case its position is already past the start.
            effect.Position = 0;
            effect.CopyTo(bytes);
            // Little-endian 1 as a 4-byte dword: DROPEFFECT_COPY.
            Check.Equal(new byte[] { 1, 0, 0, 0 }, bytes.ToArray());
            Check.Equal(1, ShareWindow.DropEffectCopy);
        }
    }

    [UnitTest]
    public static void The_file_data_reaches_a_drop_target_as_a_file_list_and_a_copy_effect()
    {
        // What a target actually sees through COM, not the managed DataObject:
        // render every format offered on an HGLOBAL and read the blocks back.
        const string path = @"C:\Clips\Overwatch 2026-10-20 21-04-11.mp4";
        // Cast to the COM IDataObject so the checks go through the same path a native target uses.
        System.Runtime.InteropServices.ComTypes.IDataObject ole = ShareWindow.FileData(path);

        int count = 0;
        var formats = ole.EnumFormatEtc(
            System.Runtime.InteropServices.ComTypes.DATADIR.DATADIR_GET);
        var fetched = new System.Runtime.InteropServices.ComTypes.FORMATETC[1];
        var got = new int[1];
        // Next returns 0 (S_OK) while it fetches a format; anything else ends the enumeration.
        while (formats.Next(1, fetched, got) == 0)
        {
            count++;
            var f = fetched[0];
            // Only HGLOBAL formats can be read back by Render; the rest are skipped.
            if ((f.tymed & System.Runtime.InteropServices.ComTypes.TYMED.TYMED_HGLOBAL) == 0)
                continue;
            Check.True(Render(ole, f.cfFormat).Length != 0,
                $"format {f.cfFormat} renders");
        }
        // At least two formats: the file list and the drop effect.
        Check.True(count >= 2, "a file list and the effect are offered");

        // DROPFILES: the list's offset at 0, the wide flag at 16, then the
        // NUL-separated list.
        var block = Render(ole, (short)(ushort)DataFormats.GetDataFormat(DataFormats.FileDrop).Id);
        // The DROPFILES header starts with the byte offset of the file list.
        int offset = BitConverter.ToInt32(block, 0);
        // fWide at byte 16 is nonzero when the names are UTF-16.
        Check.Equal(1, BitConverter.ToInt32(block, 16), "the list is UTF-16");
        // The list is NUL-separated and ends with a double NUL, so the first entry is the one
        // path.
        Check.Equal(path, System.Text.Encoding.Unicode
            .GetString(block, offset, block.Length - offset).Split('\0')[0]);

        // "Preferred DropEffect" is a registered format holding a dword.
        var effectFormat = (short)(ushort)DataFormats.GetDataFormat(ShareWindow.PreferredDropEffect).Id;
        var effect = Render(ole, effectFormat);
        Check.Equal(1, BitConverter.ToInt32(effect, 0), "DROPEFFECT_COPY");
    }

    static byte[] Render(System.Runtime.InteropServices.ComTypes.IDataObject ole, short format)
    {
        var request = new System.Runtime.InteropServices.ComTypes.FORMATETC
        {
            cfFormat = format, dwAspect = System.Runtime.InteropServices.ComTypes.DVASPECT.DVASPECT_CONTENT,
            lindex = -1, ptd = IntPtr.Zero,
            tymed = System.Runtime.InteropServices.ComTypes.TYMED.TYMED_HGLOBAL,
        };
        System.Runtime.InteropServices.ComTypes.STGMEDIUM medium;
        ole.GetData(ref request, out medium);
        try
        {
            var h = medium.unionmember;
            // GlobalSize can be larger than what was written; the caller only reads the leading
            // bytes it needs.
            var bytes = new byte[(int)GlobalSize(h)];
            var pointer = GlobalLock(h);
            // The block must stay locked only for the copy, and is unlocked even if the copy
            // throws.
            try { Marshal.Copy(pointer, bytes, 0, bytes.Length); }
            finally { GlobalUnlock(h); }
            return bytes;
        }
        finally { ReleaseStgMedium(ref medium); }
    }

    [UnitTest]
    public static void The_drag_allows_copy_and_nothing_else()
    {
        // DoDragDrop's effects are the shell's own bits: Copy is 1, and nothing
        // else may be given - a target must never be allowed to move or delete
        // the clip, only to copy the file and leave it there.
        Check.Equal((System.Windows.DragDropEffects)1,
            System.Windows.DragDropEffects.Copy);
        // Copy shares no bit with Move, Link or Scroll, so allowing it allows nothing more.
        Check.Equal(0, (int)(System.Windows.DragDropEffects.Copy & System.Windows.DragDropEffects.Move),
            "no Move");
        Check.Equal(0, (int)(System.Windows.DragDropEffects.Copy & System.Windows.DragDropEffects.Link),
            "no Link");
        Check.Equal(0, (int)(System.Windows.DragDropEffects.Copy & System.Windows.DragDropEffects.Scroll),
            "no Scroll");

        // And the data object says the same thing: "Preferred DropEffect" is the
        // copy, always.
        var data = ShareWindow.FileData(@"C:\Clips\a.mp4");
        // The value given as the allowed drag effect and the bytes in the data object come from
        // one constant, so the two cannot drift apart.
        var effect = (Stream)data.GetData(ShareWindow.PreferredDropEffect)!;
        using (var bytes = new MemoryStream())
        {
            effect.Position = 0;
            effect.CopyTo(bytes);
            Check.Equal(BitConverter.GetBytes(ShareWindow.DropEffectCopy), bytes.ToArray(),
                "the data says what the drag allows");
        }
    }

    [UnitTest]
    public static void The_windows_kept_out_of_captures_are_marked_so_their_tooltips_are_too()
    {
        // Which windows carry the marker, and that registering the class twice
        // changes nothing.
        Check.True(typeof(ICaptureExcludedWindow)
            .IsAssignableFrom(typeof(ShareWindow)), "the share window");
        Check.True(typeof(ICaptureExcludedWindow)
            .IsAssignableFrom(typeof(ToastWindow)), "the toasts");
        CaptureExclusion.Register();
        // A second call must not throw or register twice.
        CaptureExclusion.Register();      // idempotent: the second is a no-op
    }

    [UnitTest]
    public static void A_full_screen_application_counts_as_the_game_in_front()
    {
        // Busy, full-screen Direct3D and presentation mode are full-screen states;
        // the others are not.
        foreach (int state in new[] { 2, 3, 4 })
            Check.True(UserNotificationState.IsFullScreenLike(state), $"state {state}");
        // 5 and above, as well as 0 and 1, are not full-screen states.
        foreach (int state in new[] { 0, 1, 5, 6, 7, 8 })
            Check.False(UserNotificationState.IsFullScreenLike(state), $"state {state}");
    }

    [UnitTest]
    public static void Over_a_game_the_window_opens_where_the_toasts_do()
    {
        // The monitor's work area, 16 px inside it; no corner or an unknown one is
        // bottom-right.
        (int, int) At(string position) =>
            ShareWindow.ToastCorner(0, 0, 2560, 1400, position, 480, 283, 16);

        // 2560 - 480 - 16 = 2064 and 1400 - 283 - 16 = 1101.
        Check.Equal((2064, 1101), At("bottom-right"));
        Check.Equal((2064, 1101), At(null));
        Check.Equal((16, 1101), At("bottom-left"));
        Check.Equal((2064, 16), At("top-right"));
        Check.Equal((16, 16), At("top-left"));
        // Centred across: (2560 - 480) / 2 = 1040.
        Check.Equal((1040, 16), At("top"));
        Check.Equal((1040, 1101), At("bottom"));
        // Centred down: (1400 - 283) / 2 = 558 after integer division.
        Check.Equal((16, 558), At("left"));
        Check.Equal((2064, 558), At("right"));
        // The position is matched exactly, so padding or capitals fall back to bottom-right.
        Check.Equal((2064, 1101), At("  Bottom-Right "));      // case and spaces are no corner

        // A second monitor's work area is in desktop coordinates, so the window
        // lands in it, not on the primary.
        Check.Equal((-1904, 231),
            ShareWindow.ToastCorner(-1920, 215, 0, 1255, "top-left", 480, 283, 16));
    }

    [UnitTest]
    public static void The_card_shows_size_then_length_when_it_is_known()
    {
        // Size first, then m:ss, joined by a middle dot.
        Check.Equal("190 MB · 1:30", ShareWindow.MetaFor(190_000_000, 90));
        Check.Equal("190 MB", ShareWindow.MetaFor(190_000_000, 0));      // no duration yet
        Check.Equal("1:30", ShareWindow.MetaFor(0, 90));
        // With neither value known the text is empty, not a zero.
        Check.Equal("", ShareWindow.MetaFor(0, 0));
    }
}
