/*
 * Builds small documents with Solid and Doc, edits them, and asserts on object ids, band order,
 * pixels, undo depth and window geometry. The layers checked are the immutable DocumentState, the
 * UndoStack, the EditorSession (a committed state, an optional preview and the selection), the
 * Exporter and Blend pixel paths, options normalization and settings round-trips, EditorCanvas
 * keys, zoom and crop gestures, and the window placement helpers. A state is a value, so many
 * checks compare references: a no-op edit must hand back the very same instance. Pixels come back
 * from GetPixel as (B, G, R, A) tuples, so (0, 0, 255, 255) is opaque red and (200, 200, 200, 255)
 * is the untouched grey base.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Clink.Screenshots;
using Clink.Screenshots.Editing;
using Clink.Screenshots.Geometry;
using Clink.Screenshots.Imaging;
using Clink.Services;
using Clink.Tests;
using Clink.UI.Screenshots;

namespace Clink.Tests;

/// <summary>
/// The editor's document, undo history, session commands, rendering and export, document options and the
/// window's placement.
/// </summary>
internal static class ScreenshotEditorTests
{
    /// <summary>
    /// Fills a w by h image row by row with one opaque colour. The bytes are given blue first, then
    /// green, then red, matching the order GetPixel returns, so an expected tuple can be copied
    /// straight from the arguments.
    /// </summary>
    private static BgraImage Solid(int w, int h, byte b, byte g, byte r)
    {
        BgraImage img = new BgraImage(w, h);
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                img.SetPixel(x, y, b, g, r, 255);
        return img;
    }

    /// <summary>
    /// Default 60 by 40 document over a grey of 200 in every channel. Most pixel checks treat that
    /// grey as "nothing drawn here".
    /// </summary>
    private static DocumentState Doc(int w = 60, int h = 40)
        => DocumentState.Create(Solid(w, h, 200, 200, 200));

    /// <summary>
    /// Shorthand used for most outlines and lines below.
    /// </summary>
    private static System.Windows.Media.Color Red => System.Windows.Media.Colors.Red;

    // ------------------------------------------------------------------
    // DocumentState: immutable edits, copy-on-mutate, raster vs vector
    // ------------------------------------------------------------------

    [UnitTest]
    public static void A_state_is_a_value_an_edit_makes_a_new_one_and_the_old_one_is_unchanged()
    {
        // The object passed to Add carries Id 0. Add returns a new state and hands back, through
        // the out parameter, the stored object with the id it assigned: 1 in a fresh document,
        // after which NextId reads 2.
        DocumentState s0 = Doc(60, 40);
        EditorObject outline = new RectOutline(0, new Rect(1, 1, 5, 5), Red, 2.0);
        DocumentState s1 = s0.Add(outline, out EditorObject added);

        Check.Equal(0, s0.Vector.Count, "the old state has no objects");
        Check.Equal(1, s1.Vector.Count);
        // Both states point at one Base image, so an edit costs a new object list and not a new
        // picture.
        Check.True(ReferenceEquals(s0.Base, s1.Base), "the base picture is shared, never copied");
        Check.Equal(1, added.Id);
        Check.Equal(2, s1.NextId);

        // Replace finds the object by id and swaps in the translated copy: x goes from 1 to 11 and
        // the size stays 5 by 5. s1 still returns the old rectangle from Find(1).
        DocumentState moved = s1.Replace(ObjectOps.Translate(added, 10, 0));
        Check.Equal(new Rect(1, 1, 5, 5), ((RectOutline)s1.Find(1)).R, "the earlier state still has the old rectangle");
        Check.Equal(new Rect(11, 1, 5, 5), ((RectOutline)moved.Find(1)).R);

        // Remove also returns a new state, so moved keeps its one object while removed has none.
        DocumentState removed = moved.Remove(1);
        Check.Equal(1, moved.Vector.Count);
        Check.Equal(0, removed.Vector.Count);
        Check.Null(removed.Find(1));
        // An unknown id gives back the same instance and not an equal copy, so callers can use
        // reference equality to tell whether anything happened.
        Check.True(ReferenceEquals(removed.Remove(99), removed), "removing what is not there changes nothing");
    }

    [UnitTest]
    public static void Reordering_moves_an_object_inside_its_own_band_only()
    {
        // Add calls are chained, each on the state the previous one returned. Every out variable
        // captures the object with the id Add gave it, and those ids are what the band checks
        // compare.
        DocumentState doc = Doc(60, 40);
        doc = doc.Add(new BlurRegion(0, new RectI(0, 0, 5, 5), 4, false, 8), out EditorObject blur)
                 .Add(new RectOutline(0, new Rect(1, 1, 5, 5), Red, 2.0), out EditorObject outlineA)
                 .Add(new HighlightRect(0, new RectI(2, 2, 5, 5), System.Windows.Media.Colors.Yellow), out EditorObject highlight)
                 .Add(new LineShape(0, new Point(0, 0), new Point(5, 5), Red, 2.0, false), out EditorObject lineA)
                 .Add(new SpotlightBox(0, new RectI(3, 3, 5, 5), 0.5, 4, false, 10), out EditorObject spot);

        // Blur, highlight and spotlight are sorted into the Raster band and the outline and line
        // into the Vector band. Each band keeps the order its objects were added in, so z-order is
        // kept per band and never across them.
        Check.Equal<int[]>([blur.Id, highlight.Id, spot.Id], doc.Raster.Select(o => o.Id).ToArray());
        Check.Equal<int[]>([outlineA.Id, lineA.Id], doc.Vector.Select(o => o.Id).ToArray());

        // The target index 1 is the last slot of the two-object vector band, so the outline moves
        // above the line. The checks below expect an index beyond either end, such as
        // int.MinValue, to land at that end.
        DocumentState withOutlineOnTop = doc.Reorder(outlineA.Id, 1);
        Check.Equal<int[]>([lineA.Id, outlineA.Id], withOutlineOnTop.Vector.Select(o => o.Id).ToArray());
        Check.Equal(doc.Raster, withOutlineOnTop.Raster, "the raster band is untouched");
        // Moving an object to the slot it already holds returns the same instance.
        Check.True(ReferenceEquals(withOutlineOnTop.Reorder(outlineA.Id, 1), withOutlineOnTop), "already on top: nothing changes");
        Check.Equal<int[]>([outlineA.Id, lineA.Id], withOutlineOnTop.Reorder(outlineA.Id, int.MinValue).Vector.Select(o => o.Id).ToArray(), "to the back");

        // A raster object is raised inside its band, never into the vector band.
        DocumentState withBlurOnTop = doc.Reorder(blur.Id, 5);
        Check.Equal<int[]>([highlight.Id, spot.Id, blur.Id], withBlurOnTop.Raster.Select(o => o.Id).ToArray());
        Check.Equal(doc.Vector, withBlurOnTop.Vector);

        // IsRaster is the static rule that decides which band an object belongs to.
        Check.True(DocumentState.IsRaster(blur) && !DocumentState.IsRaster(outlineA));
    }

    [UnitTest]
    public static void The_crop_is_clipped_to_the_picture_and_an_empty_one_is_refused()
    {
        // A new document's crop is the whole picture.
        DocumentState doc = Doc(60, 40);
        Check.Equal(new RectI(0, 0, 60, 40), doc.Crop);

        // The crop is intersected with the picture bounds. Asking for 100 by 100 at (50, 30) on a
        // 60 by 40 picture leaves 60 - 50 = 10 by 40 - 30 = 10.
        Check.Equal(new RectI(10, 5, 30, 20), doc.WithCrop(new RectI(10, 5, 30, 20)).Crop);
        Check.Equal(new RectI(50, 30, 10, 10), doc.WithCrop(new RectI(50, 30, 100, 100)).Crop, "cut to the picture");
        // A crop with no overlap, or one equal to the current crop, returns the same state, so
        // neither adds an undo step.
        Check.True(ReferenceEquals(doc, doc.WithCrop(new RectI(500, 500, 10, 10))), "outside: ignored");
        Check.True(ReferenceEquals(doc, doc.WithCrop(doc.Crop)), "the same crop is the same state");

        // AdjustmentValues takes three components, and a non-zero first or third component is
        // enough to make it not the identity.
        Check.True(AdjustmentValues.Identity.IsIdentity);
        Check.False(new AdjustmentValues(10, 0, 0).IsIdentity);
    }

    [UnitTest]
    public static void The_default_adjustments_are_the_identity_with_sharpness_0()
    {
        // All three components at zero is the identity, and Sharpness reads 0.
        AdjustmentValues a = new AdjustmentValues(0, 0, 0);
        Check.Equal(0, a.Sharpness);
        Check.True(a.IsIdentity);
        Check.False(new AdjustmentValues(0, 0, 50).IsIdentity);
        // A freshly created document starts with identity adjustments.
        Check.True(Doc(60, 40).Adjust.IsIdentity);
    }

    // ------------------------------------------------------------------
    // Undo: one real edit is one step, a no-op never pushes
    // ------------------------------------------------------------------

    [UnitTest]
    public static void Replacing_an_object_with_an_equal_one_changes_nothing()
    {
        // TextNote, RectOutline and the other shapes are records compared by value, so the "with"
        // copies below are equal or unequal purely by their fields.
        DocumentState s0 = Doc(60, 40).Add(new RectOutline(0, new Rect(1, 1, 5, 5), Red, 2.0), out EditorObject outline);
        RectOutline same = (RectOutline)outline;
        // Width is already 2.0, so the copy equals the stored object and Replace returns the
        // original state.
        DocumentState s1 = s0.Replace(same with { Width = 2.0 });
        Check.True(ReferenceEquals(s0, s1), "an equal record is the same state");

        // A real change of width gives a new state.
        DocumentState s2 = s0.Replace(same with { Width = 3.0 });
        Check.False(ReferenceEquals(s0, s2));

        DocumentState sameR = Doc(60, 40).Add(new HighlightRect(0, new RectI(1, 1, 4, 4), System.Windows.Media.Colors.Yellow), out EditorObject h);
        // The empty "with" makes a new but equal instance. Replace detects equality in the raster
        // band as well as in the vector band.
        Check.True(ReferenceEquals(sameR, sameR.Replace(h with { })), "raster band too");

        // No options and no persistence callback are passed here. UndoDepth counts the initial
        // state, so it starts at 1, and an unchanged width adds no step and leaves IsDirty false.
        EditorSession session = new EditorSession(s0, null, null);
        session.Select(outline.Id);
        session.SetWidth(2.0, remember: true);
        Check.Equal(1, session.UndoDepth, "no undo step");
        Check.False(session.IsDirty, "not dirty");
        // A real width change pushes one step, to depth 2, and marks the session dirty.
        session.SetWidth(6.0, remember: true);
        Check.Equal(2, session.UndoDepth);
        Check.True(session.IsDirty);
    }

    [UnitTest]
    public static void Undo_goes_back_and_forward_through_the_pushed_states()
    {
        // The constructor takes the initial state and the maximum number of states kept. Push
        // returns whether a new step was added.
        UndoStack<string> stack = new UndoStack<string>("a", 200);
        Check.Equal("a", stack.Current);
        Check.False(stack.CanUndo || stack.CanRedo);

        Check.True(stack.Push("b"));
        Check.True(stack.Push("c"));
        Check.Equal("c", stack.Current);

        Check.True(stack.Undo());
        Check.Equal("b", stack.Current);
        Check.True(stack.CanRedo);

        Check.True(stack.Redo());
        Check.Equal("c", stack.Current);
        Check.False(stack.Redo(), "nothing to redo");

        // Undo returns false once the first state is current, so looping on it stops there.
        Check.True(stack.Undo() && stack.Undo());
        Check.False(stack.Undo(), "at the start");
        Check.Equal("a", stack.Current);

        // an edit after undo drops the redo tail and is itself one step
        stack.Redo();
        Check.True(stack.Push("x"));
        Check.False(stack.CanRedo);
        Check.Equal(new[] { "a", "b", "x" }.Length, stack.Count);

        // A value equal to Current is not pushed and Push returns false, which is what lets no-op
        // edits skip the history.
        string before = stack.Current;
        Check.False(stack.Push(before), "the current state again is not a new step");
    }

    [UnitTest]
    public static void The_undo_stack_keeps_the_newest_200_states()
    {
        // 251 states are pushed (s0 to s250) into a limit of 200, so the oldest 251 - 200 = 51 (s0
        // to s50) are dropped from the front.
        UndoStack<string> stack = new UndoStack<string>("s0", 200);
        for (int i = 1; i <= 250; i++)
            stack.Push($"s{i}");

        Check.Equal(200, stack.Count);
        Check.Equal("s250", stack.Current);
        int steps = 0;
        while (stack.Undo()) steps++;
        // With 200 states there are 199 steps between the newest and the oldest.
        Check.Equal(199, steps);                                          // 200 states, 199 steps back
        Check.Equal("s51", stack.Current, "the oldest 51 states are gone");

        // a tiny limit trims from the front too
        UndoStack<string> small = new UndoStack<string>("a", 3);
        small.Push("b"); small.Push("c"); small.Push("d");
        Check.Equal(3, small.Count);
        small.Undo(); small.Undo();
        Check.Equal("b", small.Current);

        // A limit of zero cannot hold the initial state, and the constructor throws
        // ArgumentOutOfRangeException.
        Check.Throws<ArgumentOutOfRangeException>(() => new UndoStack<string>("a", 0));
    }

    [UnitTest]
    public static void A_drag_in_progress_is_only_a_preview_until_it_ends()
    {
        // The state for the preview is built from Committed and handed to SetPreview, as a drag
        // gesture would do. State returns the preview while one exists and Committed otherwise.
        EditorSession session = new EditorSession(Doc(60, 40), null, null);
        DocumentState withOutline = session.Committed.Add(new RectOutline(0, new Rect(1, 1, 5, 5), Red, 2.0), out EditorObject outline);
        session.SetPreview(withOutline);

        Check.Equal(1, session.State.Vector.Count, "the preview is what is shown");
        Check.Equal(0, session.Committed.Vector.Count, "but not the document");
        Check.False(session.CanUndo, "and not an undo step");
        Check.False(session.IsDirty);

        // A second SetPreview replaces the first one; it does not stack on it. Both previews were
        // built from the same Committed, so the new outline receives the same id 1, which is why
        // outline.Id still names the object that gets committed.
        session.SetPreview(session.Committed.Add(new RectOutline(0, new Rect(1, 1, 9, 9), Red, 2.0), out _));
        Check.Equal(1, session.UndoDepth);
        // CommitPreview pushes the preview as one step and selects the id it is given.
        Check.True(session.CommitPreview(outline.Id));
        Check.Equal(2, session.UndoDepth, "one step for the whole gesture");
        Check.Equal(1, session.Committed.Vector.Count);
        Check.Equal(outline.Id, session.SelectedId, "the new object is selected");
        Check.True(session.IsDirty);

        // The cancelled preview is a moved copy. After CancelPreview the 9 by 9 rectangle from the
        // commit is what State returns, and the depth stays at 2.
        session.SetPreview(session.Committed.Replace(ObjectOps.Translate(outline, 5, 5)));
        session.CancelPreview();
        Check.Equal(new Rect(1, 1, 9, 9), ((RectOutline)session.State.Vector[0]).R, "a cancelled drag leaves the document alone");
        Check.Equal(2, session.UndoDepth);

        // Without a preview, CommitPreview returns false and pushes nothing.
        Check.False(session.CommitPreview(), "no preview: nothing to commit");
    }

    [UnitTest]
    public static void Undo_and_redo_restore_documents_and_the_dirty_flag_follows_the_saved_state()
    {
        EditorSession session = new EditorSession(Doc(60, 40), null, null);
        // StateChanged is counted to confirm that listeners hear about each change.
        int changeCount = 0;
        session.StateChanged += () => changeCount++;

        // session.Add pushes one step and selects the new object, so after the second Add the line
        // is selected.
        EditorObject outline = session.Add(new RectOutline(0, new Rect(1, 1, 5, 5), Red, 2.0)); // one step
        EditorObject line = session.Add(new LineShape(0, new Point(0, 0), new Point(9, 9), Red, 2.0, true));
        Check.Equal(line.Id, session.SelectedId);
        Check.True(session.IsDirty);

        // an undo step restores the document; a selection whose object is gone is dropped
        Check.True(session.Undo());
        Check.Equal(1, session.State.Vector.Count);
        Check.Null(session.SelectedId, "the selected object is gone: nothing selected");

        Check.True(session.Redo());
        Check.Equal(2, session.State.Vector.Count);
        // MarkSaved records the current state. IsDirty is then true only while the current state
        // differs from that saved one, so undoing the later delete clears it again.
        session.MarkSaved();
        Check.False(session.IsDirty);

        session.Select(line.Id);
        Check.True(session.Delete());
        Check.True(session.IsDirty);                    // the delete is a change
        session.Undo();
        Check.False(session.IsDirty, "undone back to the saved state");

        Check.True(changeCount > 4);                    // the buttons are told

        // undo down to the empty document, then further undo does nothing
        Check.True(session.Undo() && session.Undo());
        Check.False(session.Undo());
        Check.Equal(0, session.State.Vector.Count);
        Check.Equal(1, outline.Id);
    }

    [UnitTest]
    public static void Delete_duplicate_nudge_and_reorder_act_on_the_selection_and_each_is_one_undo_step()
    {
        // With nothing selected each of the four returns false. The || chain only stops early on a
        // true, so all four calls are made.
        EditorSession session = new EditorSession(Doc(60, 40), null, null);
        Check.False(session.Delete() || session.Duplicate() || session.Nudge(1, 0) || session.Reorder(1), "nothing selected, nothing happens");

        EditorObject rect = session.Add(new RectOutline(0, new Rect(10, 10, 5, 5), Red, 2.0));
        int depth = session.UndoDepth;

        // nudge: 1 px, then 10 px with Shift - one step each
        Check.True(session.Nudge(1, 0));
        Check.True(session.Nudge(0, 10));
        Check.Equal(depth + 2, session.UndoDepth);
        Check.Equal(new Rect(11, 20, 5, 5), ((RectOutline)session.Selected!).R);

        // duplicate: a copy 12 px down and to the right, selected
        Check.True(session.Duplicate());
        Check.Equal(2, session.State.Vector.Count);
        Check.NotEqual(rect.Id, session.SelectedId, "the copy is selected");
        Check.Equal(new Rect(23, 32, 5, 5), ((RectOutline)session.Selected!).R, "12 px down and right");

        // reorder to the back, then delete
        Check.True(session.Reorder(int.MinValue));
        Check.Equal(session.SelectedId, session.State.Vector[0].Id, "to the back");
        // Deleting the selected object leaves nothing selected.
        Check.True(session.Delete());
        Check.Equal(1, session.State.Vector.Count);
        Check.Null(session.SelectedId);
    }

    [UnitTest]
    public static void Colour_width_and_text_options_restyle_the_selection_and_are_remembered()
    {
        // The callback stores the options object it receives, so the checks can see when and what
        // the session writes.
        ScreenshotEditorOptions? persisted = null;
        EditorSession session = new EditorSession(Doc(60, 40), new ScreenshotEditorOptions(), o => persisted = o);
        session.Add(new LineShape(0, new Point(0, 0), new Point(20, 0), Red, 4.0, false));

        // SetColor restyles the selected line and also stores the colour as a hex string in
        // Options.Color.
        session.SetColor(System.Windows.Media.Colors.Blue);
        Check.Equal(System.Windows.Media.Colors.Blue, ((LineShape)session.Selected!).Color);
        Check.Equal("#0000FF", session.Options.Color);
        // With remember set to false the width is only a preview: State returns 10 and Committed
        // still holds 4.
        session.SetWidth(10, remember: false);
        Check.Equal(10.0, ((LineShape)session.State.Vector[0]).Width, "shown at once");
        Check.Equal(4.0, ((LineShape)session.Committed.Vector[0]).Width, "but only a preview");
        int depth = session.UndoDepth;
        // A second preview width replaces the first, and CommitPreview turns the final value 12
        // into a single step.
        session.SetWidth(12, remember: false);
        session.CommitPreview();
        Check.Equal(depth + 1, session.UndoDepth, "the release is one undo step");
        Check.Equal(12.0, ((LineShape)session.Selected!).Width);

        Check.Null(persisted, "written when the editor closes, not on every change");
        // FlushOptions calls the callback with the current options. A second flush with no change
        // in between does not call it.
        session.FlushOptions();
        Check.Equal("#0000FF", persisted!.Color);
        Check.Equal(12.0, persisted.Width);
        persisted = null;
        session.FlushOptions();
        Check.Null(persisted, "and only when something changed");

        // text options go to the TextNote; the colour button is the text colour and the line colour is untouched
        EditorObject note = session.Add(new TextNote(0, new Point(5, 5), "hi", 20, System.Windows.Media.Colors.White, false,
            TextBackdrop.None, System.Windows.Media.Colors.Black));
        session.SetFontSize(40, remember: true);
        session.SetBold(true);
        session.SetBackdrop(TextBackdrop.Box);
        TextNote styled = (TextNote)session.Selected!;
        Check.Equal((40.0, true, TextBackdrop.Box), (styled.Size, styled.Bold, styled.Backdrop));
        // While a TextNote is selected, SetColor sets its Fill and TextColor, and Options.Color
        // keeps the line colour from before.
        session.SetColor(System.Windows.Media.Colors.Yellow);
        Check.Equal(System.Windows.Media.Colors.Yellow, ((TextNote)session.Selected).Fill);
        Check.Equal("#FFFF00", session.Options.TextColor, "text has its own colour option");
        Check.Equal("#0000FF", session.Options.Color, "and does not disturb the line colour");
        Check.Equal(note.Id, session.SelectedId);
    }

    [UnitTest]
    public static void Changing_the_tool_drops_a_gesture_and_the_export_is_cached_per_document()
    {
        // SetTool drops any preview in progress as well as switching the tool.
        EditorSession session = new EditorSession(Doc(60, 40), null, null);
        session.SetPreview(session.Committed.Add(new RectOutline(0, new Rect(1, 1, 5, 5), Red, 2.0), out _));
        session.SetTool(EditorTool.Pen);
        Check.False(session.HasPreview);
        Check.Equal(EditorTool.Pen, session.Tool);

        // Export keeps its result per committed document: the same document returns the same
        // instance, an edit produces a new image, and Release discards the kept one.
        BgraImage first = session.Export();
        Check.True(ReferenceEquals(first, session.Export()), "exported once per document");
        session.Add(new RectOutline(0, new Rect(10, 10, 10, 10), Red, 2.0));
        BgraImage second = session.Export();
        Check.False(ReferenceEquals(first, second));
        Check.NotEqual(first.Pixels, second.Pixels);
        session.Release();
        Check.False(ReferenceEquals(second, session.Export()), "released: exported again");
    }

    // ------------------------------------------------------------------
    // Blending helpers
    // ------------------------------------------------------------------

    [UnitTest]
    public static void Premultiplied_pixels_blend_over_opaque_and_transparent_destinations()
    {
        // dst pixel 0 is B=200, G=100, R=0. The premultiplied source (50, 0, 0, alpha 128) gives B
        // = 50 + 200 × 127 / 255 ≈ 149.6 → 150, G = 100 × 127 / 255 ≈ 49.8 → 50, and A = 128 + 255
        // × 127 / 255 = 255.
        BgraImage dst = Solid(2, 1, 200, 100, 0);
        Blend.OverPremultiplied(dst, [50, 0, 0, 128, 7, 8, 9, 255], 2, 1, 0, 0);
        Check.Equal(((byte)150, (byte)50, (byte)0, (byte)255), dst.GetPixel(0, 0), "src + dst * (255 - a) / 255, rounded");
        Check.Equal(((byte)7, (byte)8, (byte)9, (byte)255), dst.GetPixel(1, 0), "opaque replaces");

        // over a transparent destination the result is the straight source times its alpha
        BgraImage clear = new BgraImage(1, 1);
        Blend.OverPremultiplied(clear, [50, 0, 0, 128], 1, 1, 0, 0);
        var (b, g, r, a) = clear.GetPixel(0, 0);
        Check.Equal(128, a);
        Check.True(Math.Abs(b - 100) <= 1 && g == 0 && r == 0, $"straight colour comes back: {(b, g, r, a)}");

        // alpha 0 changes nothing, even with colour in the source
        BgraImage keep = Solid(1, 1, 1, 2, 3);
        Blend.OverPremultiplied(keep, [99, 99, 99, 0], 1, 1, 0, 0);
        Check.Equal(((byte)1, (byte)2, (byte)3, (byte)255), keep.GetPixel(0, 0), "alpha 0 changes nothing");

        // clipped at the destination edges
        BgraImage edge = Solid(4, 4, 0, 0, 0);
        Blend.OverPremultiplied(edge, [255, 255, 255, 255, 255, 255, 255, 255, 255, 255, 255, 255, 255, 255, 255, 255],
            2, 2, 3, 3);
        Check.Equal(((byte)255, (byte)255, (byte)255, (byte)255), edge.GetPixel(3, 3));
        Check.Equal(((byte)0, (byte)0, (byte)0, (byte)255), edge.GetPixel(2, 3), "left of the placement");
        // Placements at (-5, -5) and at x = 4 lie completely outside; the checks only require that
        // these calls return without throwing.
        Blend.OverPremultiplied(edge, [1, 1, 1, 255], 1, 1, -5, -5); // fully outside: nothing to do
        Blend.OverPremultiplied(edge, [1, 1, 1, 255], 1, 1, 4, 0);
    }

    [UnitTest]
    public static void Straight_alpha_images_blend_over_each_other_with_opacity()
    {
        // OverStraight takes non-premultiplied colour plus an opacity factor. B = 100 × 128 / 255
        // + 200 × 127 / 255 ≈ 50.2 + 99.6 ≈ 150.
        BgraImage dst = Solid(1, 1, 200, 0, 0);
        BgraImage src = new BgraImage(1, 1);
        src.SetPixel(0, 0, 100, 0, 0, 128);
        Blend.OverStraight(dst, src, 0, 0, 1.0);
        Check.Equal(((byte)150, (byte)0, (byte)0, (byte)255), dst.GetPixel(0, 0));

        BgraImage dst2 = Solid(1, 1, 0, 0, 0);
        BgraImage src2 = new BgraImage(1, 1);
        src2.SetPixel(0, 0, 0, 0, 100, 255);               // opaque red
        // Opaque red 100 at opacity 0.5 over black gives about 100 × 0.5 = 50. The check allows
        // one step of rounding.
        Blend.OverStraight(dst2, src2, 0, 0, 0.5);
        Check.True(Math.Abs(dst2.GetPixel(0, 0).R - 50) <= 1, $"half opacity: about half the red, {dst2.GetPixel(0, 0)}");

        BgraImage dst3 = Solid(1, 1, 5, 5, 5);
        // Opacity 0 leaves the destination pixel unchanged.
        Blend.OverStraight(dst3, src2, 0, 0, 0);
        Check.Equal(((byte)5, (byte)5, (byte)5, (byte)255), dst3.GetPixel(0, 0), "opacity 0 draws nothing");
    }

    // ------------------------------------------------------------------
    // VectorRenderer: pixels on the documented sample points
    // ------------------------------------------------------------------

    private static int CountDifferent(BgraImage a, BgraImage b)
    {
        // Counts pixels whose four bytes are not all equal. Indices come from a alone, so both
        // images must be the same size.
        int n = 0;
        for (int i = 0; i < a.Pixels.Length; i += 4)
            if (a.Pixels[i] != b.Pixels[i] || a.Pixels[i + 1] != b.Pixels[i + 1]
                || a.Pixels[i + 2] != b.Pixels[i + 2] || a.Pixels[i + 3] != b.Pixels[i + 3])
                n++;
        return n;
    }

    /// <summary>
    /// Lists at most 8 differing positions as "x,y" for failure messages. The pixel index i / 4 is
    /// split into x by the width modulo and y by the width quotient.
    /// </summary>
    private static string WhereDifferent(BgraImage a, BgraImage b)
    {
        List<string> diffs = [];
        for (int i = 0; i < a.Pixels.Length && diffs.Count < 8; i += 4)
            if (a.Pixels[i] != b.Pixels[i] || a.Pixels[i + 1] != b.Pixels[i + 1]
                || a.Pixels[i + 2] != b.Pixels[i + 2] || a.Pixels[i + 3] != b.Pixels[i + 3])
                diffs.Add($"{i / 4 % a.Width},{i / 4 / a.Width}");
        return string.Join(" ", diffs);
    }

    [UnitTest]
    public static void A_rectangle_outline_lands_on_exact_pixels_at_96_dpi()
    {
        // A width-2 stroke centred on the edges of (10, 10, 20, 20) covers 9 to 10 and 29 to 30 on
        // each side. The outer square spans x and y 9 to 30, which is 22 pixels, and the inner
        // hole spans 11 to 28, which is 18.
        DocumentState doc = Doc(60, 40).Add(new RectOutline(0, new Rect(10, 10, 20, 20), Red, 2.0), out _);
        BgraImage image = Exporter.Export(doc);

        Check.Equal((60, 40), (image.Width, image.Height));
        int red = 0;
        for (int y = 0; y < 40; y++)
            for (int x = 0; x < 60; x++)
            {
                bool inOuter = x >= 9 && x < 31 && y >= 9 && y < 31;
                bool inInner = x >= 11 && x < 29 && y >= 11 && y < 29;
                // Every pixel must be exactly red on the ring and exactly grey elsewhere, so there
                // are no blended edge pixels at these integer positions.
                Check.Equal(inOuter && !inInner ? ((byte)0, (byte)0, (byte)255, (byte)255) : ((byte)200, (byte)200, (byte)200, (byte)255),
                            image.GetPixel(x, y), $"pixel {x},{y}");
                if (inOuter && !inInner) red++;
            }
        // 22 × 22 − 18 × 18 = 484 − 324 = 160 red pixels.
        Check.Equal(160, red);                          // (22*22) - (18*18), nothing else on the picture
    }

    // ------------------------------------------------------------------
    // Exporter: crop, immutability, vector objects composited at DPI 1.0
    // ------------------------------------------------------------------

    [UnitTest]
    public static void The_export_honours_the_crop_and_leaves_the_document_and_its_picture_alone()
    {
        DocumentState doc = Doc(60, 40).Add(new RectOutline(0, new Rect(10, 10, 20, 20), Red, 2.0), out _);
        // A copy taken before exporting, so the later comparison can show that the base bytes did
        // not change.
        byte[] basePixels = (byte[])doc.Base.Pixels.Clone();

        // The crop starts at (5, 5), so crop pixel (x, y) is source pixel (x + 5, y + 5): (4, 4)
        // is (9, 9), the outline's outer corner, and (25, 25) is (30, 30).
        BgraImage cropped = Exporter.Export(doc.WithCrop(new RectI(5, 5, 40, 30)));
        Check.Equal((40, 30), (cropped.Width, cropped.Height));
        Check.Equal(((byte)0, (byte)0, (byte)255, (byte)255), cropped.GetPixel(4, 4), "source pixel 9,9 is the line's outer corner");
        Check.Equal(((byte)200, (byte)200, (byte)200, (byte)255), cropped.GetPixel(3, 4), "source 8,9 is outside it");
        Check.Equal(((byte)0, (byte)0, (byte)255, (byte)255), cropped.GetPixel(25, 25), "source 30,30");
        Check.Equal(((byte)200, (byte)200, (byte)200, (byte)255), cropped.GetPixel(26, 25), "source 31,30");

        Check.Equal(basePixels, doc.Base.Pixels, "the base picture is never drawn on");

        // an object outside the crop leaves the exported crop untouched
        DocumentState edged = Doc(60, 40).Add(new RectOutline(0, new Rect(-10, -10, 15, 15), Red, 2.0), out _)
                                          .WithCrop(new RectI(20, 20, 20, 20));
        Check.Equal(0, CountDifferent(Exporter.Export(edged), Solid(20, 20, 200, 200, 200)));
    }

    [UnitTest]
    public static void Without_objects_the_export_is_a_copy_of_the_crop_and_never_the_documents_own_buffer()
    {
        // With no objects the export must still be a new image with its own pixel array, holding
        // the same bytes as the base.
        DocumentState doc = Doc(60, 40);

        BgraImage copy = Exporter.Export(doc);
        Check.False(ReferenceEquals(copy, doc.Base));
        Check.False(ReferenceEquals(copy.Pixels, doc.Base.Pixels));
        Check.Equal(doc.Base.Pixels, copy.Pixels);

        copy.SetPixel(0, 0, 1, 2, 3, 255);               // drawing on the image does not touch the document
        Check.Equal(((byte)200, (byte)200, (byte)200, (byte)255), doc.Base.GetPixel(0, 0));
    }

    [UnitTest]
    public static void Rendering_in_tiles_gives_the_same_bytes_as_rendering_at_once()
    {
        // The shapes use a fractional x of 10.5, odd stroke widths, arrows, polylines and text
        // with both backdrops, so blended edges fall inside pixels and across tile borders.
        DocumentState doc = Doc(130, 90);
        doc = doc.Add(new RectOutline(0, new Rect(10.5, 12, 100, 60), System.Windows.Media.Colors.Red, 3),
                      out _);
        doc = doc.Add(new LineShape(0, new Point(5, 80), new Point(120, 8), System.Windows.Media.Colors.Blue,
                      4, Arrow: true), out _);
        doc = doc.Add(new PenStroke(0, ImmutableArray.Create(new Point(3, 3), new Point(40, 30), new Point(70, 10),
                      new Point(120, 70)), System.Windows.Media.Colors.Green, 5), out _);
        doc = doc.Add(new FreehandArrow(0, ImmutableArray.Create(new Point(20, 60), new Point(50, 45), new Point(80, 55),
                      new Point(115, 40)), System.Windows.Media.Colors.Orange, 4), out _);
        doc = doc.Add(new TextNote(0, new Point(14, 30), "Tiles\nand text", 22, System.Windows.Media.Colors.White,
                      Bold: true, TextBackdrop.Box, System.Windows.Media.Color.FromArgb(200, 0, 0, 0)), out _);
        doc = doc.Add(new TextNote(0, new Point(60, 68), "outline", 18, System.Windows.Media.Colors.White,
                      Bold: false, TextBackdrop.Outline, System.Windows.Media.Colors.Black), out _);

        BgraImage single = Exporter.Export(doc);
        Check.True(CountDifferent(single, Doc(130, 90).Base) > 500, "something was drawn");

        // TileThreshold and TileSize are static, so their old values are saved here and put back
        // in the finally block even if a check throws.
        int oldThreshold = Exporter.TileThreshold, oldSize = Exporter.TileSize;
        try
        {
            Exporter.TileThreshold = 0;                  // everything goes through the tiled path
            // Each tile size must reproduce the single render byte for byte, the 37-pixel tiles
            // included.
            foreach (int tile in new[] { 16, 37, 64 })   // 37 is not a multiple of 2: borders at odd places
            {
                Exporter.TileSize = tile;
                BgraImage tiled = Exporter.Export(doc);
                Check.Equal(0, CountDifferent(single, tiled),
                    $"{tile}-px tiles differ from the single render at {WhereDifferent(single, tiled)}");
                Check.Equal(single.Pixels, tiled.Pixels);
            }

            // a crop that is not on a grid line, with vector objects, is the same tiled or not
            DocumentState cropped = doc.WithCrop(new RectI(7, 9, 101, 63));
            Exporter.TileSize = 25;
            BgraImage tiledCrop = Exporter.Export(cropped);
            Exporter.TileThreshold = oldThreshold;
            Check.Equal(Exporter.Export(cropped).Pixels, tiledCrop.Pixels, "a crop rendered in tiles");
        }
        finally
        {
            Exporter.TileThreshold = oldThreshold;
            Exporter.TileSize = oldSize;
        }
    }

    [UnitTest]
    public static void Translucent_and_text_objects_are_blended_with_the_picture_under_them()
    {
        // Alpha 128 red over grey 200: R ≈ 255 × 128 / 255 + 200 × 127 / 255 ≈ 128 + 99.6 ≈ 228,
        // and G and B ≈ 99.6 ≈ 100. The ranges leave room for edge blending.
        DocumentState half = Doc(60, 40).Add(new RectOutline(0, new Rect(10, 10, 20, 20),
            System.Windows.Media.Color.FromArgb(128, 255, 0, 0), 4), out _);
        var px = Exporter.Export(half).GetPixel(10, 10);
        Check.True(px.R >= 225 && px.R <= 230 && px.G >= 98 && px.G <= 102 && px.B >= 98 && px.B <= 102 && px.A == 255,
            $"half-transparent red over grey: {px}");

        // Black 30 px text near the top-left: enough pixels are near black, and the far corner is still grey.
        DocumentState text = Doc(60, 40).Add(new TextNote(0, new Point(2, 2), "WWW", 30,
            System.Windows.Media.Colors.Black, true, TextBackdrop.None, System.Windows.Media.Colors.Black), out _);
        // Pixels with blue below 80 are counted as dark. Bold 30-pixel "WWW" must yield over 100
        // of them, while the corner at (59, 39) stays at grey 200.
        BgraImage img = Exporter.Export(text);
        int dark = 0;
        for (int y = 0; y < img.Height; y++)
            for (int x = 0; x < img.Width; x++)
                if (img.GetPixel(x, y).B < 80) dark++;
        Check.True(dark > 100, $"black text over grey: {dark} dark pixels");
        Check.True(img.GetPixel(59, 39).B == 200, "the far corner is untouched");

        // Text measures what it is: a bold 30 px "WWW" is a real width, and glyph bounds cover it.
        Rect bounds = VectorRenderer.TextBounds((TextNote)text.Vector[0]);
        Check.True(bounds.Width > 30 && bounds.Height > 20 && bounds.X == 2 && bounds.Y == 2, $"measured {bounds}");
    }

    // ------------------------------------------------------------------
    // Options: validate, clamp, defaults; settings file integration
    // ------------------------------------------------------------------

    [UnitTest]
    public static void Editor_options_are_clamped_and_unknown_values_go_back_to_their_defaults()
    {
        // Normalize corrects values in place. Width 999 and FontSize 1 are out of range, "red" and
        // "#12" are not hex colours, and "Glow" is not a known backdrop.
        ScreenshotEditorOptions o = new ScreenshotEditorOptions
        {
            Width = 999, FontSize = 1, Color = "red", TextColor = "#12", TextBackdrop = "Glow", BackdropColor = "#80FFFFFF"
        };
        o.Normalize();
        // Width is clamped into 1 to 40 and FontSize into 8 to 200. A bad Color goes to "#E53935",
        // a bad TextColor to "#FFFFFF", and an unknown backdrop to "outline".
        Check.Equal(40.0, o.Width);                        // out of range
        Check.Equal(8.0, o.FontSize);
        Check.Equal("#E53935", o.Color, "a word is not a colour");
        Check.Equal("#FFFFFF", o.TextColor);             // neither is an incomplete hex
        Check.Equal("outline", o.TextBackdrop);          // unknown variant
        // An eight-digit hex colour keeps its alpha, and BackdropColorValue parses it with alpha
        // 0x80.
        Check.Equal("#80FFFFFF", o.BackdropColor, "a colour with alpha is kept");
        Check.Equal(System.Windows.Media.Color.FromArgb(0x80, 255, 255, 255), o.BackdropColorValue);

        // The backdrop name is trimmed and lower-cased, so " BOX " becomes "box".
        ScreenshotEditorOptions o2 = new ScreenshotEditorOptions { Width = -3, FontSize = 9999, TextBackdrop = " BOX " };
        o2.Normalize();
        Check.Equal(1.0, o2.Width);
        Check.Equal(200.0, o2.FontSize);
        Check.Equal("box", o2.TextBackdrop);

        // NaN and infinity are reset to the defaults 4 and 28 instead of being clamped (infinity
        // does not become 200), and a null Color takes the default.
        ScreenshotEditorOptions o3 = new ScreenshotEditorOptions { Width = double.NaN, FontSize = double.PositiveInfinity, Color = null };
        o3.Normalize();
        Check.Equal((4.0, 28.0, "#E53935"), (o3.Width, o3.FontSize, o3.Color));

        // The defaults seen through the parsed properties: the text colour is white, and ToHex
        // turns ColorValue back into the same default string.
        Check.Equal(System.Windows.Media.Colors.White, new ScreenshotEditorOptions().TextColorValue);
        Check.Equal("#E53935", ScreenshotEditorOptions.ToHex(new ScreenshotEditorOptions().ColorValue));
    }

    [UnitTest]
    public static void Editor_options_are_part_of_the_settings_file_and_are_normalized_on_load()
    {
        using TempDir dir = new TempDir();
        Settings.DirOverride = dir.Path;
        // A missing ScreenshotEditor key and a null block both produce the default options, whose
        // width is 4.
        Check.Equal(4.0, Settings.FromJson("{}").ScreenshotEditor.Width, "default options without the key");

        Check.Equal(4.0, Settings.FromJson("{ \"ScreenshotEditor\": null }").ScreenshotEditor.Width, "a null block");

        // Loading runs Normalize, so Width 500 becomes 40. "FutureKey" has no matching property
        // and is kept in the block's Unknown dictionary.
        Settings loaded = Settings.FromJson("""
            { "ScreenshotEditor": { "Width": 500, "Color": "#112233", "TextBackdrop": "box", "FutureKey": 7 } }
            """);
        Check.Equal(40.0, loaded.ScreenshotEditor.Width, "clamped");
        Check.Equal("#112233", loaded.ScreenshotEditor.Color);
        Check.Equal("box", loaded.ScreenshotEditor.TextBackdrop);

        // changing the settings file does not lose the block, and an unknown key inside it survives
        loaded.ScreenshotEditor.FontSize = 33;
        // The JSON is written to settings.json in the override directory and then read back
        // through Settings.Load, so the check covers the real load path.
        File.WriteAllText(dir.File("settings.json"), loaded.ToJson());
        Settings reloaded = Settings.Load();
        Check.Equal(33.0, reloaded.ScreenshotEditor.FontSize);
        Check.Equal("#112233", reloaded.ScreenshotEditor.Color);
        Check.True(reloaded.ScreenshotEditor.Unknown != null && reloaded.ScreenshotEditor.Unknown.ContainsKey("FutureKey"), "a key a newer version wrote is kept");
        // ToJson writes the kept unknown key back out.
        Check.Contains(reloaded.ToJson(), "FutureKey");
    }

    // ------------------------------------------------------------------
    // Canvas: keyboard bindings, fit and 100% zoom, the crop gesture
    // ------------------------------------------------------------------

    private static EditorCanvas Canvas(EditorSession session, double w = 1000, double h = 800)
    {
        // Measure and Arrange give the canvas a size without a window, which ZoomToFit and
        // DocToView depend on. Attach connects it to the session, and every caller below calls
        // Detach at the end.
        EditorCanvas canvas = new EditorCanvas();
        canvas.Measure(new System.Windows.Size(w, h));
        canvas.Arrange(new Rect(0, 0, w, h));
        canvas.Attach(session);
        return canvas;
    }

    [UnitTest]
    public static void The_canvas_keys_pick_tools_nudge_delete_and_undo()
    {
        EditorSession session = new EditorSession(Doc(200, 100), null, null, 200);
        EditorCanvas canvas = Canvas(session);
        const ModifierKeys none = ModifierKeys.None, shift = ModifierKeys.Shift, ctrl = ModifierKeys.Control;

        // Each tool key with its modifiers and the tool it should select; Shift+A and plain A
        // choose different arrow tools.
        var toolKeys = new (System.Windows.Input.Key key, ModifierKeys mods, EditorTool tool)[]
        {
            (System.Windows.Input.Key.P, none, EditorTool.Pen), (System.Windows.Input.Key.A, none, EditorTool.Arrow),
            (System.Windows.Input.Key.A, shift, EditorTool.StraightArrow), (System.Windows.Input.Key.L, none, EditorTool.Line),
            (System.Windows.Input.Key.R, none, EditorTool.Rectangle), (System.Windows.Input.Key.T, none, EditorTool.Text),
            (System.Windows.Input.Key.C, none, EditorTool.Crop), (System.Windows.Input.Key.V, none, EditorTool.Select)
        };
        foreach (var (key, mods, tool) in toolKeys)
        {
            // HandleKey returns true when it used the key.
            Check.True(canvas.HandleKey(key, mods), key.ToString());
            Check.Equal(tool, session.Tool, key.ToString());
        }
        // V chose the Select tool last and nothing is selected, so Esc has nothing to drop and
        // HandleKey returns false.
        Check.False(canvas.HandleKey(System.Windows.Input.Key.Escape, none), "Esc with nothing to drop: the window closes");

        // Add selects the rectangle, so the arrow keys below move it: Right moves by 1 and
        // Shift+Down by 10, from (10, 10) to (11, 20).
        EditorObject outline = session.Add(new RectOutline(0, new Rect(10, 10, 20, 20), Red, 2.0));
        Check.True(canvas.HandleKey(System.Windows.Input.Key.Right, none));
        Check.True(canvas.HandleKey(System.Windows.Input.Key.Down, shift));
        Check.Equal(new Rect(11, 20, 20, 20), ((RectOutline)session.Selected!).R, "1 px, then 10 with Shift");

        // Vector count after each key: Ctrl+D gives 2, Delete 1, Ctrl+Z 2, Ctrl+Shift+Z 1, Ctrl+Z
        // 2, Ctrl+Y 1, and the last Ctrl+Z 2.
        Check.True(canvas.HandleKey(System.Windows.Input.Key.D, ctrl), "duplicate");
        Check.Equal(2, session.State.Vector.Count);
        Check.True(canvas.HandleKey(System.Windows.Input.Key.Delete, none));
        Check.Equal(1, session.State.Vector.Count);
        Check.True(canvas.HandleKey(System.Windows.Input.Key.Z, ctrl), "undo the delete");
        Check.Equal(2, session.State.Vector.Count);
        Check.True(canvas.HandleKey(System.Windows.Input.Key.Z, ctrl | shift), "Ctrl+Shift+Z redoes");
        Check.Equal(1, session.State.Vector.Count);
        Check.True(canvas.HandleKey(System.Windows.Input.Key.Z, ctrl));
        Check.True(canvas.HandleKey(System.Windows.Input.Key.Y, ctrl), "Ctrl+Y redoes too");
        Check.Equal(1, session.State.Vector.Count);
        Check.True(canvas.HandleKey(System.Windows.Input.Key.Z, ctrl));
        Check.Equal(2, session.State.Vector.Count);

        // Esc first drops the selection, then the tool; alt combinations are the system's
        session.Select(outline.Id);
        Check.True(canvas.HandleKey(System.Windows.Input.Key.Escape, none), "Esc deselects first");
        Check.Null(session.SelectedId);
        session.SetTool(EditorTool.Pen);
        Check.True(canvas.HandleKey(System.Windows.Input.Key.Escape, none), "then goes back to Select");
        Check.Equal(EditorTool.Select, session.Tool);
        // A key with Alt returns false, so it goes on to the window.
        Check.False(canvas.HandleKey(System.Windows.Input.Key.P, ModifierKeys.Alt), "Alt combinations are the system's");

        canvas.Detach();
    }

    [UnitTest]
    public static void Zoom_fits_at_most_100_percent_and_100_percent_is_one_screen_pixel_per_picture_pixel()
    {
        // A 400 by 300 picture fits inside 1000 by 800, and fitting does not zoom in past 1.0.
        EditorCanvas canvas = Canvas(new EditorSession(Doc(400, 300), null, null, 200));
        canvas.ZoomToFit();
        Check.Equal(1.0, canvas.Zoom, "a picture that fits is shown at 100%");

        // a 4000x3000 picture is larger than the view, so fitting it zooms out
        EditorCanvas big = Canvas(new EditorSession(DocumentState.Create(new BgraImage(4000, 3000)), null, null, 200), 1000, 800);
        // The canvas's own DPI scale is read, since the view is measured in DIPs while Zoom counts
        // physical pixels per picture pixel.
        double dpi = System.Windows.Media.VisualTreeHelper.GetDpi(big).DpiScaleX; // the scale the canvas draws with (the test runs at the screen's DPI)
        big.ZoomToFit();
        // The margin is 16 on each side, 32 in total. At scale 1.0: min((1000 − 32) / 4000, (800 −
        // 32) / 3000) = min(0.242, 0.256) = 0.242.
        Check.Near(Math.Min((1000 * dpi - 32) / 4000, (800 * dpi - 32) / 3000), big.Zoom, 1e-9, "fit with a 16 px margin");
        Check.True(big.Zoom < 1);

        big.ZoomActual();
        Check.Equal(1.0, big.Zoom, "100%");
        // ScaleDip is the zoom in DIPs, so at 100% it times the DPI scale gives one physical pixel
        // per picture pixel.
        Check.Near(1.0, big.ScaleDip * dpi, 1e-9, "physical pixels per picture pixel, whatever the DPI scale");

        // ZoomBy multiplies the zoom around an anchor point, 1.0 × 1.15. ZoomTo with extreme
        // values is held between 0.02 and 32.
        big.ZoomBy(1.15, new Point(500, 400));
        Check.Near(1.15, big.Zoom, 1e-9);
        big.ZoomTo(1000, new Point(0, 0));
        Check.True(big.Zoom <= 32, "clamped");
        big.ZoomTo(0.0001, new Point(0, 0));
        Check.True(big.Zoom >= 0.02);

        // panning and fitting tell the scroll bars about their change
        int changes = 0;
        // ViewChanged fires on panning and on fitting, and the scroll bars listen for it.
        big.ViewChanged += () => changes++;
        big.PanBy(5, 5);
        big.ZoomToFit();
        Check.True(changes >= 2);

        canvas.Detach();
        big.Detach();
    }

    [UnitTest]
    public static void A_drag_on_an_uncropped_picture_starts_a_new_crop_instead_of_moving_nothing()
    {
        // The Crop tool is chosen before the canvas is attached. The crop starts as the full
        // Base.Bounds.
        EditorSession session = new EditorSession(Doc(200, 100), null, null, 200);
        session.SetTool(EditorTool.Crop);
        EditorCanvas canvas = Canvas(session);
        Check.Equal(session.Committed.Base.Bounds, session.Committed.Crop, "the whole picture is the crop");

        // BeginCrop is given document coordinates here, while DragTo and EndGesture are given view
        // points made with DocToView.
        canvas.BeginCrop(new Point(50, 20));
        Check.True(canvas.HasGesture);
        Point to = canvas.DocToView(new Point(120, 70));
        canvas.DragTo(to);
        // The drag from (50, 20) to (120, 70) gives a 70 by 50 rectangle, shown as a preview and
        // committed on EndGesture.
        Check.Equal(new RectI(50, 20, 70, 50), session.State.Crop, "a new rectangle follows the drag");
        canvas.EndGesture(to);
        Check.Equal(new RectI(50, 20, 70, 50), session.Committed.Crop);
        Check.True(session.IsDirty);

        // a drag from inside the crop MOVES it, by the rounded difference
        canvas.BeginCrop(new Point(85, 45));
        Point to2 = canvas.DocToView(new Point(95, 55));
        canvas.DragTo(to2);
        Check.Equal(new RectI(60, 30, 70, 50), session.State.Crop, "moved by (10, 10)");
        canvas.EndGesture(to2);
        canvas.Detach();
    }

    [UnitTest]
    public static void Esc_during_a_drag_and_a_pan_started_in_a_drag_both_drop_the_preview()
    {
        EditorSession session = new EditorSession(Doc(200, 100), null, null, 200);
        session.SetTool(EditorTool.Crop);
        EditorCanvas canvas = Canvas(session);

        canvas.BeginCrop(new Point(50, 20));
        canvas.DragTo(canvas.DocToView(new Point(120, 70)));
        Check.True(session.HasPreview);

        // During the drag Esc cancels the gesture and its preview and returns true. The tool stays
        // Crop and the document stays clean.
        Check.True(canvas.HandleKey(System.Windows.Input.Key.Escape, ModifierKeys.None), "Esc is used up by the drag");
        Check.False(canvas.HasGesture);
        Check.False(session.HasPreview, "the preview is gone");
        Check.Equal(session.Committed.Base.Bounds, session.State.Crop);       // the crop is back where it was
        Check.False(session.IsDirty);
        Check.Equal(EditorTool.Crop, session.Tool, "the tool is untouched");

        // starting a pan while a drag is in flight drops the preview as well
        canvas.BeginCrop(new Point(50, 20));
        canvas.DragTo(canvas.DocToView(new Point(120, 70)));
        Check.True(session.HasPreview);
        // BeginPan replaces the crop gesture and drops its preview. The pan that follows changes
        // nothing, so the session stays clean.
        canvas.BeginPan(new Point(10, 10));
        Check.False(session.HasPreview, "no phantom preview is left");
        canvas.DragTo(new Point(30, 30));
        canvas.EndGesture(new Point(30, 30));
        Check.False(session.IsDirty);
        canvas.Detach();
    }

    [UnitTest]
    public static void Choosing_the_crop_tool_deselects_so_keys_cannot_act_on_a_hidden_selection()
    {
        // Adding the rectangle selects it. Switching to Crop clears that selection, so Delete then
        // finds nothing and returns false.
        EditorSession session = new EditorSession(Doc(200, 100), null, null, 200);
        EditorCanvas canvas = Canvas(session);
        session.Add(new RectOutline(0, new Rect(10, 10, 20, 20), Red, 2.0));

        Check.NotNull(session.SelectedId);
        session.SetTool(EditorTool.Crop);
        Check.Null(session.SelectedId);                     // the selection belongs to the other tool
        Check.False(canvas.HandleKey(System.Windows.Input.Key.Delete, ModifierKeys.None));
        Check.Equal(1, session.State.Vector.Count, "the rectangle is still there");
        canvas.Detach();
    }

    [UnitTest]
    public static void The_window_fits_the_work_area_on_common_screens_and_never_throws()
    {
        (int width, int height, int workHeight, double dpi)[] configs =
        [
            (1920, 1080, 1008, 1.5),   // 150%
            (1366, 768, 728, 1.0),     // 100%
            (2560, 1440, 1368, 1.75),  // 175%
            (2560, 1600, 1528, 2.0),   // 200%
            (1280, 720, 672, 1.0),     // 100%, small
            (1920, 1080, 1040, 2.0)    // 200%
        ];
        (int w, int h)[] pictures = [(10, 8), (800, 600), (1920, 1080), (7000, 3000)];
        // A work area offset from (0, 0) shows that Place adds the origin and does not assume it.
        const int workX = 100, workY = 50;
        foreach (var (width, height, workHeight, dpi) in configs)
            foreach (var (w, h) in pictures)
            {
                // Place returns the window position and size in pixels for a picture size, DPI
                // scale and work area.
                var (x, y, pw, ph) = Clink.UI.Screenshots.ScreenshotEditorWindow.Place(w, h, dpi, workX, workY, width, workHeight);
                string where = $"{width}x{height}@{dpi} picture {w}x{h}";
                Check.True(pw > 0 && ph > 0, where);                               // never throws, never empty
                Check.True(x >= workX && y >= workY && x + pw <= workX + width && y + ph <= workY + workHeight, where + ": inside the work area");
                // The window is at most 90% of the work area and centred in it; the 1 is slack for
                // rounding.
                Check.True(pw <= width * 0.9 + 1 && ph <= workHeight * 0.9 + 1, where + ": within 90%");
                Check.True(Math.Abs(x - (workX + (width - pw) / 2)) <= 1 && Math.Abs(y - (workY + (workHeight - ph) / 2)) <= 1, where + ": centred");
            }

        // A picture that does not fill the base size keeps the base size: the window never shrinks to
        // the picture (small pictures are not enlarged "to fill").
        var (_, _, sw, sh) = Clink.UI.Screenshots.ScreenshotEditorWindow.Place(10, 8, 1.0, 0, 0, 3000, 2000);
        Check.Equal((1000, 700), (sw, sh), "a small picture: the base size");
    }

    [UnitTest]
    public static void The_minimum_size_never_exceeds_the_window_on_a_small_work_area_at_200_percent()
    {
        // At 200% on a 1920x1040 work area the window is at most 90% of it, so the minimum is cut to fit.
        var (minW, minH) = Clink.UI.Screenshots.ScreenshotEditorWindow.MinSizeFor(860, 520, 2.0, 1920, 1040);
        Check.Near(860.0, minW, 1e-9, "the width fits");
        Check.Near(468.0, minH, 1e-9, "the height is cut to 90% of the work area");
        var (wx, wy, ww, wh) = Clink.UI.Screenshots.ScreenshotEditorWindow.Place(10, 8, 2.0, 0, 0, 1920, 1040);
        // The minimum in DIPs times the scale must fit inside the pixel size Place chose for the
        // same screen.
        Check.True(minW * 2 <= ww + 1e-9 && minH * 2 <= wh + 1e-9,
            $"the minimum {minW}x{minH} DIP fits the window {ww}x{wh} px at {wx},{wy}");

        // On a 3000x2000 screen at 100% the defaults change nothing
        var (m2w, m2h) = Clink.UI.Screenshots.ScreenshotEditorWindow.MinSizeFor(860, 520, 1.0, 3000, 2000);
        Check.Equal((860.0, 520.0), (m2w, m2h), "a big screen keeps the XAML minimum");
    }

    [UnitTest]
    public static void A_freehand_arrow_shorter_than_its_head_has_the_whole_head_in_the_bounds_and_in_the_export()
    {
        // A 5-pixel stroke with widths 10 and 40, so the head is bigger than the path it sits on.
        foreach (double width in new[] { 10.0, 40.0 })
        {
            FreehandArrow a = new FreehandArrow(0, ImmutableArray.Create(new Point(70, 80), new Point(75, 80)),
                System.Windows.Media.Colors.Red, width);
            // HitTest.Bounds takes VectorRenderer.TextBounds as its text measurer. All three head
            // corners must lie inside the returned box.
            Rect box = HitTest.Bounds(a, VectorRenderer.TextBounds);
            ArrowShape shape = ArrowGeometry.Freehand(a.Pts, a.Width);
            Check.True(shape.HasHead, $"width {width}");
            foreach (Point p in new[] { shape.Tip, shape.BaseLeft, shape.BaseRight })
                Check.True(box.Contains(p), $"width {width}: the head corner {p} is inside {box}");

            // The whole export and the cropped export must agree on every pixel of the crop, so
            // the part of the head inside the crop is drawn in both renders.
            DocumentState doc = Doc(160, 160).Add(a, out _);
            BgraImage whole = Exporter.Export(doc);
            var crop = new RectI(30, 30, 100, 100);
            BgraImage andCrop = Exporter.Export(doc.WithCrop(crop));
            for (int y = 0; y < crop.Height; y++)
                for (int x = 0; x < crop.Width; x++)
                {
                    // Throws at the first differing pixel with its position, instead of running
                    // ten thousand separate checks.
                    if (whole.GetPixel(crop.X + x, crop.Y + y) != andCrop.GetPixel(x, y))
                        throw new Exception($"width {width}: pixel {x},{y} of the crop differs");
                }
            Check.True(CountDifferent(whole, Doc(160, 160).Base) > 20, "the arrow was drawn");
        }
    }

    [UnitTest]
    public static void A_text_note_is_rendered_on_the_crop_aligned_area_only()
    {
        // TextArea takes the note's bounds and the crop and returns the region to render the text
        // into, on a 32-pixel grid.
        RectI crop = new RectI(0, 0, 60, 40);
        // a huge note over the crop: the area is the crop inflated to the grid, not the note at all
        Rect hugeNote = new Rect(10, 10, 15000, 5000);
        // The crop 0 to 60 by 0 to 40 widens outward to the grid as 0 to 64 by 0 to 64, and the
        // huge note covers all of it.
        RectI area = Exporter.TextArea(hugeNote, crop);
        Check.Equal(new RectI(0, 0, 64, 64), area, "cut to the crop expanded to the 32-px grid");
        // The crop 40 to 60 widens to 32 to 64 on both axes, so the area starts at a multiple of
        // 32.
        Check.Equal(new RectI(32, 32, 32, 32), Exporter.TextArea(hugeNote, new RectI(40, 40, 20, 20)), "the origin stays on the grid");
        // The crop spans x 30 to 80 and y 0 to 10, which widens to 0 to 96 and 0 to 32. The
        // expected area fills that whole aligned crop.
        Check.Equal(new RectI(0, 0, 96, 32), Exporter.TextArea(new Rect(40, 4, 10, 10), new RectI(30, 0, 50, 10)), "a small note: its own grid area, cut to the aligned crop");
        // A note with no overlap gives an empty area, which callers can check with IsEmpty.
        Check.True(Exporter.TextArea(new Rect(500, 500, 10, 10), crop).IsEmpty, "a note outside the crop");

        // a real huge note gets a small, grid-aligned area
        DocumentState doc = Doc(60, 40).Add(new TextNote(0, new Point(10, 10), "W", 5000,
            System.Windows.Media.Colors.White, false, TextBackdrop.None, System.Windows.Media.Colors.Black), out _);
        var bounds = VectorRenderer.TextBounds((TextNote)doc.Vector[0]);
        RectI a = Exporter.TextArea(bounds, crop);
        Check.True(a.Width <= 64 && a.Height <= 64 && a.X % 32 == 0 && a.Y % 32 == 0, "a real huge note: " + a);
    }

    [UnitTest]
    public static void Keys_during_a_drag_are_swallowed_and_the_drag_commits_the_expected_state()
    {
        // While the drag is in flight the keys are not acted on.
        EditorSession session = new EditorSession(Doc(200, 100), null, null, 200);
        session.Add(new RectOutline(0, new Rect(10, 10, 20, 20), Red, 2.0));
        session.SetTool(EditorTool.Crop);
        EditorCanvas canvas = Canvas(session);

        canvas.BeginCrop(new Point(50, 20));
        Point to = canvas.DocToView(new Point(120, 70));
        canvas.DragTo(to);
        // While a gesture is active, HandleKey returns true for Ctrl+Z, Delete and tool letters
        // without acting on them.
        Check.True(canvas.HandleKey(System.Windows.Input.Key.Z, ModifierKeys.Control), "Ctrl+Z is swallowed");
        Check.True(canvas.HandleKey(System.Windows.Input.Key.Delete, ModifierKeys.None), "Delete is swallowed");
        Check.True(canvas.HandleKey(System.Windows.Input.Key.P, ModifierKeys.None), "a tool letter is swallowed");
        Check.True(canvas.HasGesture, "the drag goes on");
        Check.Equal(EditorTool.Crop, session.Tool, "the tool did not change");
        Check.Equal(1, session.State.Vector.Count, "the rectangle was not undone");
        // Ending the drag commits the new crop, and the rectangle is still there.
        canvas.EndGesture(to);
        Check.Equal(new RectI(50, 20, 70, 50), session.Committed.Crop, "the drag commits the crop");
        Check.Equal(1, session.Committed.Vector.Count);
        canvas.Detach();
    }

    [UnitTest]
    public static void A_second_editor_is_refused_and_the_first_one_stays()
    {
        // ShowWindows set to false lets the host create an editor window without showing it. The
        // SaveAsync stub always reports success.
        EditorWindowHost host = new EditorWindowHost { ShowWindows = false };
        EditorRequest request = new EditorRequest
        {
            Document = Doc(60, 40),
            Title = "t",
            IsNewCapture = true,
            Options = new ScreenshotEditorOptions(),
            SaveAsync = (_, _, _) => Task.FromResult(true)
        };
        // EditAsync returns a task that stays pending while its window is open.
        Task<bool> first = host.EditAsync(request);
        Check.True(host.IsOpen);
        Check.False(first.IsCompleted, "open until it is closed");

        // With one editor open, the request is refused and its task is already complete with
        // false.
        Task<bool> second = host.EditAsync(request);
        Check.True(second.IsCompleted && !second.Result, "refused at once");
        Check.True(host.IsOpen, "still the first window");

        // CloseApproved closes the first window, which completes the first task and clears IsOpen.
        host.Window!.CloseApproved();                     // close the first: its task completes, returning true
        Check.True(first.IsCompleted && first.Result, "the first completes when it closes");
        Check.False(host.IsOpen);
    }

    [UnitTest]
    public static void A_straight_arrow_shorter_than_half_its_head_still_has_its_head_in_the_bounds()
    {
        // A 2 px arrow with a 2 px width: the bounds have to contain the whole head, not just the segment.
        LineShape arrow = new LineShape(1, new Point(10, 10), new Point(12, 10), Red, 2.0, Arrow: true);
        Rect box = HitTest.Bounds(arrow, VectorRenderer.TextBounds);
        ArrowShape shape = ArrowGeometry.Straight(arrow.A, arrow.B, arrow.Width, arrow.Arrow);
        Check.True(shape.HasHead);
        foreach (Point p in new[] { shape.Tip, shape.BaseLeft, shape.BaseRight })
            Check.True(box.Contains(p), $"the head corner {p} is inside {box}");
    }
}
