using System.Windows;

namespace Clink.Tests;

/// <summary>A moved window keeps its drag area reachable on the monitor's
/// work area.</summary>
internal static class WindowBoundsTests
{
    [UnitTest]
    public static void The_drag_area_is_kept_reachable_on_the_work_area()
    {
        // A 1920x1040 monitor work area.
        var work = new Rect(0, 0, 1920, 1040);
        const double width = 1100;

        // On the monitor: moved as before.
        Check.Equal(new Point(100, 50), MainWindow.KeepDragAreaReachable(work, new Point(100, 50), width));
        // Off the right edge: pulled back so the drag area stays on-screen.
        var clamped = MainWindow.KeepDragAreaReachable(work, new Point(5000, 50), width);
        // With 1100 wide, X = 1920 - 590 = 1330 leaves the leftmost 590 px on-screen.
        Check.Equal(1920 - 590, clamped.X);
        // Off the left edge: pulled back so the drag area stays on-screen.
        clamped = MainWindow.KeepDragAreaReachable(work, new Point(-5000, 50), width);
        // At X = -980 only the rightmost 120 px of the 1100-wide window remain visible.
        Check.Equal(-980, clamped.X);
        // Off the top/bottom edge: the title bar stays reachable.
        Check.Equal(0, MainWindow.KeepDragAreaReachable(work, new Point(100, -300), width).Y);
        // At Y = 1040 - 44 = 996 a 44 px band at the top stays inside the work area.
        Check.Equal(1040 - 44, MainWindow.KeepDragAreaReachable(work, new Point(100, 5000), width).Y);
        // A narrower window off the right edge.
        clamped = MainWindow.KeepDragAreaReachable(work, new Point(5000, 50), 500);
        // At X = 1800 a 500-wide window keeps 120 px visible.
        Check.Equal(1800, clamped.X);
    }
}
