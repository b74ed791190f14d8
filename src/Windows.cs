#nullable disable
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace LineageStatusMonitor;

/// <summary>
/// Lists and checks top-level windows through user32. Inside this namespace the name takes
/// precedence over the Windows namespace.
/// </summary>
public static class Windows
{
    private delegate bool EnumWindowsProc(IntPtr hwnd, IntPtr lParam);
    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsProc callback, IntPtr lParam);
    [DllImport("user32.dll")]
    private static extern bool IsWindow(IntPtr hwnd);
    [DllImport("user32.dll")]
    internal static extern bool IsWindowVisible(IntPtr hwnd);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowTextLength(IntPtr hwnd);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(IntPtr hwnd, StringBuilder text, int count);
    [DllImport("user32.dll")]
    internal static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint processId);
    [DllImport("dwmapi.dll")]
    private static extern int DwmGetWindowAttribute(IntPtr hwnd, int attribute, out int value, int size);

    /// <summary>
    /// Visible, titled top-level windows whose process still runs, as new TargetWindows.
    /// </summary>
    public static List<TargetWindow> List()
    {
        var result = new List<TargetWindow>();
        EnumWindows((hwnd, _) =>
        {
            if (!IsWindowVisible(hwnd) || Cloaked(hwnd)) return true;
            int length = GetWindowTextLength(hwnd);
            if (length == 0) return true;
            var title = new StringBuilder(length + 1);
            GetWindowText(hwnd, title, title.Capacity);
            GetWindowThreadProcessId(hwnd, out uint processId);
            // A process that ended during the listing has no name; its window is left out.
            var name = ProcessName(processId);
            if (name != null) result.Add(new TargetWindow { Handle = hwnd, Title = title.ToString(), ProcessName = name, ProcessId = (int)processId });
            return true;
        }, IntPtr.Zero);
        return result;
    }

    /// <summary>
    /// True while the handle still names a window of the bound process. A reused handle belongs to
    /// another process and fails; a minimised window still matches.
    /// </summary>
    public static bool Matches(TargetWindow target) =>
        target != null && IsWindow(target.Handle) && GetWindowThreadProcessId(target.Handle, out uint processId) != 0 && processId == target.ProcessId;

    /// <summary>
    /// Windows hidden by the compositor (other virtual desktops, suspended apps) report visible but
    /// show nothing. DWMWA_CLOAKED is attribute 14.
    /// </summary>
    internal static bool Cloaked(IntPtr hwnd) => DwmGetWindowAttribute(hwnd, 14, out int cloaked, sizeof(int)) == 0 && cloaked != 0;

    /// <summary>
    /// Null when the process has already ended.
    /// </summary>
    internal static string ProcessName(uint processId)
    {
        try { using var process = Process.GetProcessById((int)processId); return process.ProcessName; }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException) { return null; }
    }
}
