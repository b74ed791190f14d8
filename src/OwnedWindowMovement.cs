/*
 * Makes owned windows follow their owner. Each visible, normal-state owned window moves by the
 * same offset whenever the owner's position changes. Tracking starts once the owner has loaded,
 * and both handlers are removed when it closes.
 */
using System.Linq;
using System.Windows;
namespace LineageStatusMonitor;
public static class OwnedWindowMovement
{
    public static void Attach(Window owner)
    {
        Point previous = default; bool ready = false;
        RoutedEventHandler? loaded = (_,_) => { previous = new Point(owner.Left, owner.Top); ready = true; };
        EventHandler? moved = null;
        moved = (_,_) =>
        {
            if (!ready || !owner.IsVisible || owner.WindowState != WindowState.Normal) return;
            var current = new Point(owner.Left, owner.Top); var delta = current - previous; previous = current;
            // previous is already updated at this point. A NaN offset from an unset Left or Top,
            // or a zero move, shifts nothing.
            if (double.IsNaN(delta.X) || double.IsNaN(delta.Y) || (delta.X == 0 && delta.Y == 0)) return;
            // ToArray takes a snapshot so moving children cannot disturb the loop over the owned
            // windows.
            foreach (var child in owner.OwnedWindows.Cast<Window>().ToArray())
                if (child.IsVisible && child.WindowState == WindowState.Normal) { child.Left += delta.X; child.Top += delta.Y; }
        };
        owner.Loaded += loaded; owner.LocationChanged += moved;
        owner.Closed += (_,_) => { owner.Loaded -= loaded; owner.LocationChanged -= moved; };
    }
}
