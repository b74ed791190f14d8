#nullable disable

namespace LineageStatusMonitor;

/// <summary>
/// A top-level window the user bound a character to. Cards compare targets by reference, so each
/// listing makes new objects.
/// </summary>
public sealed class TargetWindow
{
    public IntPtr Handle { get; set; }
    public string Title { get; set; }
    public string ProcessName { get; set; }
    public int ProcessId { get; set; }

    /// <summary>
    /// The title followed by the same process tag the picker shows, so same-titled windows stay
    /// apart.
    /// </summary>
    public override string ToString() => $"{Title} [{ProcessName} · {ProcessId}]";
}

public static class TargetWindowPreference
{
    /// <summary>
    /// Windows of the saved process come first; the order within each group is kept.
    /// </summary>
    public static IEnumerable<TargetWindow> Order(IEnumerable<TargetWindow> windows, string processName) =>
        windows.OrderBy(w => w.ProcessName == processName ? 0 : 1);
}
