#nullable disable
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace LineageStatusMonitor;

/// <summary>
/// Copies the bound window's client area from the screen in physical pixels. The screen is what is
/// read, so every area a caller needs must be on screen and uncovered; it only reads, never sends
/// input.
/// </summary>
public static class ScreenCapture
{
    private struct NativeRect { public int Left, Top, Right, Bottom; }
    private struct NativePoint { public int X, Y; }
    private struct BitmapInfoHeader { public int Size, Width, Height; public short Planes, BitCount; public int Compression, SizeImage, XPelsPerMeter, YPelsPerMeter, ColorsUsed, ColorsImportant; }
    [DllImport("user32.dll")]
    private static extern IntPtr SetThreadDpiAwarenessContext(IntPtr context);
    [DllImport("user32.dll")]
    private static extern bool IsIconic(IntPtr hwnd);
    [DllImport("user32.dll")]
    private static extern bool GetClientRect(IntPtr hwnd, out NativeRect rect);
    [DllImport("user32.dll")]
    private static extern bool ClientToScreen(IntPtr hwnd, ref NativePoint point);
    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(IntPtr hwnd, out NativeRect rect);
    [DllImport("user32.dll")]
    private static extern IntPtr GetWindow(IntPtr hwnd, uint command);
    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);
    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out NativePoint point);
    [DllImport("dwmapi.dll")]
    private static extern int DwmGetWindowAttribute(IntPtr hwnd, int attribute, out NativeRect value, int size);
    [DllImport("user32.dll")]
    private static extern IntPtr GetDC(IntPtr hwnd);
    [DllImport("user32.dll")]
    private static extern int ReleaseDC(IntPtr hwnd, IntPtr dc);
    [DllImport("gdi32.dll")]
    private static extern IntPtr CreateCompatibleDC(IntPtr dc);
    [DllImport("gdi32.dll")]
    private static extern IntPtr CreateCompatibleBitmap(IntPtr dc, int width, int height);
    [DllImport("gdi32.dll")]
    private static extern IntPtr SelectObject(IntPtr dc, IntPtr item);
    [DllImport("gdi32.dll")]
    private static extern bool BitBlt(IntPtr target, int x, int y, int width, int height, IntPtr source, int sourceX, int sourceY, int operation);
    [DllImport("gdi32.dll")]
    private static extern int GetDIBits(IntPtr dc, IntPtr bitmap, uint start, uint lines, byte[] bits, ref BitmapInfoHeader info, uint usage);
    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(IntPtr item);
    [DllImport("gdi32.dll")]
    private static extern bool DeleteDC(IntPtr dc);

    /// <summary>
    /// DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2: rectangles and the cursor in physical pixels on
    /// every monitor, whatever the awareness of the game or of this process.
    /// </summary>
    private static readonly IntPtr PerMonitorAware = new(-4);
    private const uint PreviousWindow = 3;
    private const int SourceCopy = 0x00CC0020;

    /// <summary>
    /// An area whose flag is false must be on screen and uncovered. The vitals sit left of the
    /// chat, the item bar where ItemCountOcr looks, the chat where ChatOcr crops.
    /// </summary>
    public static BitmapSource Capture(TargetWindow target, bool optionalVitals, bool optionalSkillExposure, bool optionalItemStatus, bool optionalChat = true)
    {
        var previous = SetThreadDpiAwarenessContext(PerMonitorAware);
        try
        {
            var handle = target.Handle;
            var client = ClientOnScreen(handle);
            int width = client.Right - client.Left, height = client.Bottom - client.Top;
            if (IsIconic(handle) || !Windows.IsWindowVisible(handle) || width <= 0 || height <= 0)
                throw new InvalidOperationException("遊戲視窗已最小化或不可見，暫停判定。");
            var items = ItemCountOcr.AutomaticRegion(width, height);
            // The skill area goes first, so a window over it and another area is reported as
            // covering the skills.
            var areas = new List<(Int32Rect Area, bool Skill)>();
            if (!optionalSkillExposure) areas.Add((SkillExposureRegion(width, height), true));
            if (!optionalVitals) areas.Add((new Int32Rect(0, (int)(height * .78), (int)(width * .17), (int)(height * .21)), false));
            if (!optionalItemStatus) areas.Add((new Int32Rect(items.X, items.Y, items.Width, items.Height), false));
            if (!optionalChat) areas.Add((ChatArea(width, height), false));
            // SM_XVIRTUALSCREEN..SM_CYVIRTUALSCREEN (76–79) bound every monitor together.
            int left = GetSystemMetrics(76), top = GetSystemMetrics(77), right = left + GetSystemMetrics(78), bottom = top + GetSystemMetrics(79);
            foreach (var (area, _) in areas)
                if (client.Left + area.X < left || client.Top + area.Y < top || client.Left + area.X + area.Width > right || client.Top + area.Y + area.Height > bottom)
                    throw new InvalidOperationException("遊戲畫面的辨識區域超出螢幕範圍，請把遊戲視窗移回螢幕內。");
            // Every shown window above the target in z-order, topmost ones included, hides what
            // it overlaps.
            for (var above = GetWindow(handle, PreviousWindow); above != IntPtr.Zero; above = GetWindow(above, PreviousWindow))
            {
                if (!Windows.IsWindowVisible(above) || IsIconic(above) || Windows.Cloaked(above)) continue;
                var cover = Bounds(above);
                foreach (var (area, skill) in areas)
                {
                    if (cover.Right <= client.Left + area.X || cover.Left >= client.Left + area.X + area.Width || cover.Bottom <= client.Top + area.Y || cover.Top >= client.Top + area.Y + area.Height) continue;
                    if (!skill) throw new InvalidOperationException("其他視窗覆蓋遊戲畫面的辨識區域，暫停判定。");
                    // A window of the game's own process name is another game window, not an
                    // outside program.
                    Windows.GetWindowThreadProcessId(above, out uint processId);
                    throw new SkillAreaOcclusionException(Windows.ProcessName(processId) != target.ProcessName, handle);
                }
            }
            var pixels = Copy(client.Left, client.Top, width, height);
            // A frame taken while the window moved or resized mixes two layouts and is dropped.
            if (!ClientOnScreen(handle).Equals(client)) throw new InvalidOperationException("遊戲視窗在擷取時移動或縮放，暫停判定。");
            var frame = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgr32, null, pixels, width * 4);
            frame.Freeze();
            return frame;
        }
        finally { SetThreadDpiAwarenessContext(previous); }
    }

    /// <summary>
    /// The buff icons' area: the top-left 60 % × 40 % of the frame, e.g. 1152×432 of 1920×1080.
    /// </summary>
    public static Int32Rect SkillExposureRegion(int width, int height) =>
        new(0, 0, (int)Math.Round(width * .6), (int)Math.Round(height * .4));

    /// <summary>
    /// Whether the cursor is over the chat area, the 17–79 % × 78–99 % crop ChatOcr reads.
    /// </summary>
    public static bool PointerOverChat(TargetWindow target)
    {
        var previous = SetThreadDpiAwarenessContext(PerMonitorAware);
        try
        {
            if (!GetCursorPos(out var pointer)) return false;
            var client = ClientOnScreen(target.Handle);
            var chat = ChatArea(client.Right - client.Left, client.Bottom - client.Top);
            int x = pointer.X - client.Left, y = pointer.Y - client.Top;
            return x >= chat.X && x < chat.X + chat.Width && y >= chat.Y && y < chat.Y + chat.Height;
        }
        finally { SetThreadDpiAwarenessContext(previous); }
    }

    private static Int32Rect ChatArea(int width, int height) =>
        new((int)(width * .17), (int)(height * .78), Math.Max(1, (int)(width * .62)), Math.Max(1, (int)(height * .21)));

    /// <summary>
    /// Both client corners go through ClientToScreen, so a DPI-unaware game's logical client size
    /// still comes out in physical screen pixels.
    /// </summary>
    private static NativeRect ClientOnScreen(IntPtr hwnd)
    {
        GetClientRect(hwnd, out var rect);
        NativePoint topLeft = default, bottomRight = new() { X = rect.Right, Y = rect.Bottom };
        ClientToScreen(hwnd, ref topLeft); ClientToScreen(hwnd, ref bottomRight);
        return new NativeRect { Left = topLeft.X, Top = topLeft.Y, Right = bottomRight.X, Bottom = bottomRight.Y };
    }

    /// <summary>
    /// The visible frame (DWMWA_EXTENDED_FRAME_BOUNDS, 9) leaves out the invisible resize borders,
    /// so a window merely beside the game does not count as covering it.
    /// </summary>
    private static NativeRect Bounds(IntPtr hwnd)
    {
        if (DwmGetWindowAttribute(hwnd, 9, out var rect, Marshal.SizeOf<NativeRect>()) != 0) GetWindowRect(hwnd, out rect);
        return rect;
    }

    /// <summary>
    /// BGR pixels of a screen rectangle, top row first (a negative DIB height), 4 bytes each.
    /// </summary>
    private static byte[] Copy(int x, int y, int width, int height)
    {
        IntPtr screen = GetDC(IntPtr.Zero), memory = CreateCompatibleDC(screen), bitmap = CreateCompatibleBitmap(screen, width, height);
        try
        {
            var old = SelectObject(memory, bitmap);
            bool copied = BitBlt(memory, 0, 0, width, height, screen, x, y, SourceCopy);
            SelectObject(memory, old);
            var header = new BitmapInfoHeader { Size = Marshal.SizeOf<BitmapInfoHeader>(), Width = width, Height = -height, Planes = 1, BitCount = 32 };
            var pixels = new byte[width * height * 4];
            if (!copied || GetDIBits(memory, bitmap, 0, (uint)height, pixels, ref header, 0) != height) throw new InvalidOperationException("無法擷取遊戲畫面。");
            return pixels;
        }
        finally { DeleteObject(bitmap); DeleteDC(memory); ReleaseDC(IntPtr.Zero, screen); }
    }
}
