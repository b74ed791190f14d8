using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace LineageStatusMonitor;

/// <summary>
/// 圖解材料樹：成品在左、材料往右展開的節點圖，上方列出基礎材料合計與注意事項。
/// 預設原尺寸可捲動；FitDiagram 縮放到整張圖放得進可視區。
/// </summary>
internal sealed class CraftDiagramView : DockPanel
{
    private const double NodeWidth = 240, NodeHeight = 70, ColumnWidth = 300, RowHeight = 84, Pad = 20;
    private readonly StackPanel header = new StackPanel { Margin = new Thickness(12, 8, 12, 6) };
    private readonly ScrollViewer scroll = new ScrollViewer { HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    private readonly Canvas surface = new Canvas();
    private readonly ScaleTransform zoom = new ScaleTransform(1, 1);
    private int rows;
    private int depth;

    internal CraftDiagramView(CraftDiagramNode root, string baseSummary, bool approximate)
    {
        header.Children.Add(Line("基礎材料合計：" + (string.IsNullOrWhiteSpace(baseSummary) ? "—" : baseSummary), "#E7D6A3"));
        if (approximate) AddCaution("部分產量沿用先前「預設1」規則；未取得逐筆產出實證，總量供估算。");
        SetDock(header, Dock.Top);
        Children.Add(header);
        surface.LayoutTransform = zoom;
        scroll.Content = surface;
        Children.Add(scroll);
        Place(root, 0);
        surface.Width = (depth + 1) * ColumnWidth + Pad;
        surface.Height = Math.Max(1, rows) * RowHeight + Pad;
    }

    /// <summary>在合計下方加一行注意事項。</summary>
    internal void AddCaution(string text) => header.Children.Add(Line("⚠ " + text, "#E3C262"));

    /// <summary>圖解視窗的內容：主題外框包住圖解。</summary>
    internal static FrameworkElement Frame(CraftDiagramView view) => GameTheme.Frame(view);

    /// <summary>縮放到整張圖放得進可視區（不放大）；須在版面配置之後呼叫。</summary>
    internal void FitDiagram()
    {
        double scale = Math.Min(1, Math.Min(scroll.ViewportWidth / surface.Width, scroll.ViewportHeight / surface.Height));
        if (scale > 0) zoom.ScaleX = zoom.ScaleY = scale;
        scroll.ScrollToHome();
    }

    /// <summary>
    /// Leaves take the next free row; a parent sits midway between its first and last child.
    /// Returns the node's top.
    /// </summary>
    private double Place(CraftDiagramNode node, int level)
    {
        depth = Math.Max(depth, level);
        double x = Pad + level * ColumnWidth, y;
        if (node.Children.Count == 0) y = Pad + rows++ * RowHeight;
        else
        {
            var tops = node.Children.Select(c => Place(c, level + 1)).ToList();
            y = (tops[0] + tops[^1]) / 2;
            // Elbow lines from the parent's right edge to each child's left edge.
            foreach (double top in tops)
                surface.Children.Add(new Polyline { Stroke = Skin.Brush("#685336"), StrokeThickness = 2, Points = new PointCollection { new Point(x + NodeWidth, y + NodeHeight / 2), new Point(x + NodeWidth + (ColumnWidth - NodeWidth) / 2, y + NodeHeight / 2), new Point(x + NodeWidth + (ColumnWidth - NodeWidth) / 2, top + NodeHeight / 2), new Point(x + ColumnWidth, top + NodeHeight / 2) } });
        }
        surface.Children.Add(At(Card(node), x, y));
        return y;
    }

    private static FrameworkElement Card(CraftDiagramNode node)
    {
        string edge = node.Enhanced ? "#E3C262" : node.Ambiguous ? "#E7A35A" : node.Shared > 0 ? "#7FD07A" : "#685336";
        var card = new Canvas { Width = NodeWidth, Height = NodeHeight };
        card.Children.Add(new Border { Width = NodeWidth, Height = NodeHeight, Background = Skin.Brush("#151718"), BorderBrush = Skin.Brush(edge), BorderThickness = new Thickness(node.Children.Count > 0 ? 2 : 1) });
        var icon = Icon(node.Icon);
        if (icon != null) card.Children.Add(At(new Image { Source = icon, Width = 36, Height = 36, Stretch = Stretch.Uniform }, 8, 17));
        string amount = "需要 " + node.Count.ToString("N0") + (node.OutputCount > 1 ? "・每批產出 " + node.OutputCount.ToString("N0") : "");
        // Partly covered nodes tell how much came from earlier batches; fully covered ones say
        // so in their note.
        string note = (node.Note ?? "") + (node.Shared > 0 && node.Shared < node.Count ? "（其中 " + node.Shared.ToString("N0") + " 共用前批餘量）" : "");
        card.Children.Add(At(Text(node.Name, 16, node.Enhanced ? "#E3C262" : "#E7D6A3", true), 52, 5));
        card.Children.Add(At(Text(amount, 14, "#C2D5D9", false), 52, 27));
        card.Children.Add(At(Text(note, 13, "#ADACA2", false), 52, 47));
        card.ToolTip = node.Name + "\n" + amount + (note.Length > 0 ? "\n" + note : "");
        return card;
    }

    private static TextBlock Text(string? s, double size, string color, bool bold) =>
        new TextBlock { Text = s ?? "", Width = NodeWidth - 58, FontSize = size, FontWeight = bold ? FontWeights.Bold : FontWeights.Normal, FontFamily = new FontFamily("Microsoft JhengHei UI"), Foreground = Skin.Brush(color), TextTrimming = TextTrimming.CharacterEllipsis };

    private static TextBlock Line(string s, string color) =>
        new TextBlock { Text = s, FontSize = 15, FontFamily = new FontFamily("Microsoft JhengHei UI"), Foreground = Skin.Brush(color), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) };

    private static T At<T>(T e, double x, double y) where T : UIElement { Canvas.SetLeft(e, x); Canvas.SetTop(e, y); return e; }

    /// <summary>A missing or undecodable icon is left out; the card still shows its text.</summary>
    private static BitmapSource? Icon(string? path)
    {
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
        try
        {
            var img = new BitmapImage(); img.BeginInit(); img.CacheOption = BitmapCacheOption.OnLoad; img.UriSource = new Uri(path); img.EndInit(); img.Freeze();
            return img;
        }
        catch { return null; }
    }
}
