/*
 * Shows a borderless, always-on-top round status orb that widens on hover into a tray of three
 * control buttons. Status comes from the caller's delegate, which is polled once a second while
 * the window is visible, and the orb is redrawn only when some field differs from the previous
 * snapshot. Position is kept as an anchor for the orb's top-left corner. Layout clamps that anchor
 * to the virtual screen and opens the tray to the left when the wide window would pass the right
 * edge. A close request is turned into a restore of the main window unless CloseForShutdown runs
 * first.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace LineageStatusMonitor;

/// <summary>
/// Snapshot returned by the status delegate; Refresh compares all five fields with the previous
/// snapshot to decide whether to redraw.
/// </summary>
public class FloatingStatus
{
    public string Label;
    public string Detail;
    public bool Active, Paused, Uncertain;
}

public class FloatingMonitorWindow : Window
{
    /// <summary>
    /// Ball is both the collapsed window size and the orb diameter; when the tray opens leftward
    /// the orb sits OpenWidth - Ball = 124 from the window's left edge.
    /// </summary>
    private const double Ball = 60, OpenWidth = 184;
    private readonly Canvas canvas = new();
    private readonly Grid orb = new() { Width = Ball, Height = Ball };
    private readonly Border tray;
    private readonly StackPanel actions;
    private readonly TextBlock label;
    private readonly Ellipse rim;
    private readonly Button pause;
    private readonly DispatcherTimer clock = new();
    private readonly Func<FloatingStatus> getStatus;
    private readonly Action<bool> restore;
    /// <summary>
    /// Null until the first Refresh.
    /// </summary>
    private FloatingStatus lastStatus;
    /// <summary>
    /// Layout sets flipped when the tray must open leftward; allowClose lets Closing proceed.
    /// </summary>
    private bool expanded, flipped, dragging, allowClose;
    /// <summary>
    /// Screen position of the orb itself, kept apart from Left, which is 124 smaller while the
    /// window is expanded and flipped.
    /// </summary>
    private double anchorX, anchorY;

    public FloatingMonitorWindow(Func<FloatingStatus> status, Action togglePause,
        Action stop, Action<bool> showMain, double x, double y)
    {
        getStatus = status;
        restore = showMain;
        Title = "天堂監控懸浮球"; WindowStyle = WindowStyle.None; ResizeMode = ResizeMode.NoResize;
        AllowsTransparency = true; Background = Brushes.Transparent; ShowInTaskbar = false;
        ShowActivated = false; Topmost = true; Width = Ball; Height = Ball;
        FontFamily = new FontFamily("Microsoft JhengHei UI"); Content = canvas;
        anchorX = x; anchorY = y;
        tray = new() { Width = OpenWidth - 5, Height = 46, CornerRadius = new(23), BorderThickness = new(1),
            BorderBrush = GameTheme.Gold, Background = (Brush)Application.Current.FindResource("Stone"), Visibility = Visibility.Collapsed };
        Canvas.SetTop(tray, 7); Canvas.SetLeft(tray, 2); canvas.Children.Add(tray);
        actions = new() { Orientation = Orientation.Horizontal, Visibility = Visibility.Collapsed, Height = 40 };
        Canvas.SetTop(actions, 10); canvas.Children.Add(actions);
        pause = ControlButton("Ⅱ", "暫停／繼續偵測", togglePause);
        actions.Children.Add(pause); actions.Children.Add(ControlButton("■", "停止全部偵測", stop));
        actions.Children.Add(ControlButton("↗", "最大化主視窗", () => restore(true)));
        canvas.Children.Add(orb);
        orb.Children.Add(new Ellipse { Margin = new(1), Fill = new RadialGradientBrush(
            Color.FromArgb(115, 135, 43, 16), Colors.Transparent) });
        rim = new() { Margin = new(4), StrokeThickness = 2, Stroke = (Brush)Application.Current.FindResource("Metal"),
            Fill = new RadialGradientBrush(Color.FromRgb(51, 35, 24), Color.FromRgb(8, 10, 10)) };
        orb.Children.Add(rim);
        orb.Children.Add(new Ellipse { Margin = new(8), StrokeThickness = .7, Stroke = new SolidColorBrush(Color.FromRgb(99, 71, 35)) });
        orb.Children.Add(new Path { Data = Geometry.Parse("M 17,14 Q 30,4 43,14"), Stroke = GameTheme.Gold, StrokeThickness = 1, Opacity = .75 });
        label = new TextBlock { Foreground = GameTheme.Ink, FontSize = 12, FontFamily = new("Georgia, Microsoft JhengHei UI"),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        orb.Children.Add(label);
        orb.Cursor = Cursors.SizeAll;
        orb.MouseLeftButtonDown += (_, e) =>
        {
            // A double click restores the main window without maximizing and is marked handled, so
            // no drag starts.
            if (e.ClickCount == 2) { e.Handled = true; restore(false); return; }
            dragging = true;
            // DragMove returns once the button is released; the anchor is then recovered from Left
            // by adding back the leftward offset, e.g. Left 1000 while expanded and flipped gives
            // anchorX 1124.
            try { DragMove(); anchorX = Left + (expanded && flipped ? OpenWidth - Ball : 0); anchorY = Top; }
            finally { dragging = false; if (!IsMouseOver) SetExpanded(false); else Layout(); }
            e.Handled = true;
        };
        MouseEnter += (_, _) => { if (!dragging) SetExpanded(true); };
        MouseLeave += (_, _) => { if (!dragging) SetExpanded(false); };
        var menu = new ContextMenu();
        var restoreMenu = new MenuItem { Header = "還原主視窗" }; restoreMenu.Click += (_, _) => restore(false); menu.Items.Add(restoreMenu);
        var maximizeMenu = new MenuItem { Header = "最大化主視窗" }; maximizeMenu.Click += (_, _) => restore(true); menu.Items.Add(maximizeMenu);
        orb.ContextMenu = menu;
        // Cancels the close and restores the main window unless CloseForShutdown set allowClose.
        Closing += (_, e) => { if (!allowClose) { e.Cancel = true; restore(false); } };
        clock.Interval = TimeSpan.FromSeconds(1); clock.Tick += (_, _) => Refresh();
        // The timer runs only while the window is shown; showing again starts collapsed with an
        // immediate refresh.
        IsVisibleChanged += (_, _) =>
        {
            if (IsVisible) { SetExpanded(false); Refresh(); clock.Start(); } else clock.Stop();
        };
        SystemParameters.StaticPropertyChanged += DisplayChanged;
        // The handler on the static event is removed here, since the static event would otherwise
        // keep referencing this window.
        Closed += (_, _) => { clock.Stop(); SystemParameters.StaticPropertyChanged -= DisplayChanged; };
        Layout(); Refresh();
    }

    private Button ControlButton(string glyph, string title, Action action)
    {
        var button = new Button { Content = glyph, Width = 36, Height = 34, Margin = new(1, 0, 1, 0),
            Padding = new(0), ToolTip = title, FontFamily = new("Segoe UI Symbol"), FontSize = 18,
            Foreground = GameTheme.Ink, Background = Brushes.Transparent, BorderThickness = new(0) };
        System.Windows.Automation.AutomationProperties.SetName(button, title);
        // Refreshes right after the action so the pause glyph updates without waiting for the next
        // tick.
        button.Click += (_, _) => { action(); Refresh(); };
        return button;
    }

    private void DisplayChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A change in display settings can shrink the virtual screen, so the anchor is clamped
        // again.
        if (IsVisible) Layout();
    }

    private void SetExpanded(bool value)
    {
        // Repeated enter or leave events cause no extra layout passes.
        if (expanded == value) return;
        expanded = value; Layout();
    }

    private void Layout()
    {
        double left = SystemParameters.VirtualScreenLeft, top = SystemParameters.VirtualScreenTop,
            right = left + SystemParameters.VirtualScreenWidth, bottom = top + SystemParameters.VirtualScreenHeight;
        // The clamp keeps the whole orb on screen: on a 0–1920 virtual screen, anchorX 1900
        // becomes 1860.
        anchorX = Math.Max(left, Math.Min(anchorX, right - Ball));
        anchorY = Math.Max(top, Math.Min(anchorY, bottom - Ball));
        // With anchorX 1800, 1800 + 184 > 1920, so the window is flipped: when expanded, Left
        // becomes 1676, the orb moves to 124 and the actions to 7; when not flipped, the actions
        // start at 63, just right of the orb.
        flipped = anchorX + OpenWidth > right;
        Width = expanded ? OpenWidth : Ball;
        Left = anchorX - (expanded && flipped ? OpenWidth - Ball : 0);
        Top = anchorY;
        Canvas.SetLeft(orb, expanded && flipped ? OpenWidth - Ball : 0);
        Canvas.SetLeft(actions, flipped ? 7 : 63);
        tray.Visibility = actions.Visibility = expanded ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Refresh()
    {
        var status = getStatus();
        // The property pattern fails while lastStatus is null, so the first call always draws.
        if (lastStatus is { } last && last.Label == status.Label && last.Detail == status.Detail
            && last.Active == status.Active && last.Paused == status.Paused && last.Uncertain == status.Uncertain) return;
        lastStatus = status;
        label.Text = status.Label;
        orb.ToolTip = status.Detail + "\n拖曳移動 · 雙擊還原主視窗 · 移入展開控制";
        // The play glyph shows while paused or inactive, because the button resumes or starts in
        // both cases.
        pause.Content = status.Paused || !status.Active ? "▶" : "Ⅱ";
        pause.ToolTip = status.Paused ? "繼續先前暫停的角色" : status.Active ? "暫停偵測" : "開始偵測";
        // An uncertain status takes precedence over active for the rim colour.
        rim.Stroke = status.Uncertain ? GameTheme.Red : status.Active ? GameTheme.Gold : (Brush)Application.Current.FindResource("Metal");
    }

    public void CloseForShutdown() { allowClose = true; Close(); }
}
