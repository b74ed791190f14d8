#nullable disable
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Shell;

namespace LineageStatusMonitor;

/// <summary>無邊框視窗的標題列：圖示、標題、最小化與關閉，拖曳移動視窗。</summary>
public static class AppCaptionTheme
{
    public static FrameworkElement CreateCaption(Window window)
    {
        var caption = new DockPanel { Height = GameTheme.CaptionHeight, Background = Skin.Brush("#12110F"), Tag = "AppCaption" };
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 6, 0) };
        DockPanel.SetDock(actions, Dock.Right);
        foreach (var command in new[] { "minimize", "close" })
        {
            var glyph = new Canvas { Width = 12, Height = 12, IsHitTestVisible = false };
            if (command == "minimize") glyph.Children.Add(Stroke(1, 9, 11, 9));
            else { glyph.Children.Add(Stroke(1, 1, 11, 11)); glyph.Children.Add(Stroke(11, 1, 1, 11)); }
            var button = new Button
            {
                Width = 40, Height = 26, MinWidth = 0, MinHeight = 0, Padding = new Thickness(0), Margin = new Thickness(2, 0, 2, 0),
                Content = glyph, Tag = "AppCaption:" + command, ToolTip = command == "close" ? "關閉" : "最小化",
                Template = new ControlTemplate(typeof(Button)) { VisualTree = new FrameworkElementFactory(typeof(ContentPresenter)) },
                Background = Brushes.Transparent, VerticalAlignment = VerticalAlignment.Center
            };
            // Clicks inside the caption height would otherwise start a chrome drag.
            WindowChrome.SetIsHitTestVisibleInChrome(button, true);
            button.Click += (_, _) => { if (command == "close") SystemCommands.CloseWindow(window); else SystemCommands.MinimizeWindow(window); };
            actions.Children.Add(button);
        }
        caption.Children.Add(actions);
        var icon = CreateWindowIcon(window, 0.75, "T13CaptionIcon:app");
        DockPanel.SetDock(icon, Dock.Left);
        caption.Children.Add(icon);
        var title = new TextBlock
        {
            Foreground = GameTheme.Ink, FontFamily = new FontFamily("Microsoft JhengHei UI"), FontSize = 15, Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, IsHitTestVisible = false
        };
        // Bound rather than copied, so the caption follows later Title changes.
        title.SetBinding(TextBlock.TextProperty, new Binding("Title") { Source = window });
        caption.Children.Add(title);
        // The caption is hit-testable, so dragging is done here; a double-click never maximises.
        WindowChrome.SetIsHitTestVisibleInChrome(caption, true);
        caption.MouseLeftButtonDown += (_, e) => { e.Handled = true; if (e.ClickCount == 1) window.DragMove(); };
        return caption;
    }

    /// <summary>The window's icon, 32 design pixels square at the given scale, tagged for the mockup layout records.</summary>
    public static Image CreateWindowIcon(Window window, double scale, string tag)
    {
        var icon = new Image { Width = 32 * scale, Height = 32 * scale, Margin = new Thickness(12 * scale, 0, 0, 0), Stretch = Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false, Tag = tag };
        icon.SetBinding(Image.SourceProperty, new Binding("Icon") { Source = window });
        return icon;
    }

    private static Line Stroke(double x1, double y1, double x2, double y2)
        => new() { X1 = x1, Y1 = y1, X2 = x2, Y2 = y2, Stroke = GameTheme.Ink, StrokeThickness = 1.6, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round };
}
