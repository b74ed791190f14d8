/*
 * Draws the main tab strip by laying a page-specific plate image onto the canvas and then centring
 * each of the three labels on a fixed point. Style gives every label the same font and shadow.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace LineageStatusMonitor;

public static class MainTabText
{
    public const double Size = 22;
    public const double CentreY = 192.5;
    public static readonly FontFamily Family = new("Noto Serif TC, PMingLiU");
    public static readonly FontWeight Weight = FontWeights.Black;
    /// <summary>
    /// Freezing makes the shared brush read-only, so WPF can skip change tracking and any thread
    /// can use it.
    /// </summary>
    private static Brush Frozen(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }
    public static readonly Brush Fill = Frozen(Color.FromRgb(242, 234, 219));
    private static readonly string[] Labels = ["監控", "掉落查詢", "製作查詢"];
    private static readonly double[] CentreX = [188, 421, 640];

    public static void Add(Canvas canvas, string page)
    {
        // The plate does not stretch or take input, and its tag identifies it among the canvas
        // children.
        var plate = new Image { Source = Skin.Image($"tab-text/plate-{page}.png"),
            Width = 550, Height = 38, Stretch = Stretch.None, IsHitTestVisible = false,
            Tag = "MainTabTextPatch" };
        Canvas.SetLeft(plate, 150);
        Canvas.SetTop(plate, 172);
        canvas.Children.Add(plate);
        for (var i = 0; i < Labels.Length; i++)
        {
            var text = Style(new TextBlock { Text = Labels[i], Tag = "MainTabLabel" });
            // Measuring with unbounded space returns the label's natural size, which is needed to
            // centre it before layout runs.
            text.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            // For example, a label 88 wide centred on 421 is placed at 377.
            Canvas.SetLeft(text, Math.Round(CentreX[i] - text.DesiredSize.Width / 2));
            Canvas.SetTop(text, Math.Round(CentreY - text.DesiredSize.Height / 2));
            // Z-index 950 draws the labels above the plate and above children with lower indices.
            Panel.SetZIndex(text, 950);
            canvas.Children.Add(text);
        }
    }

    /// <summary>
    /// Mutates and returns the same TextBlock so it can be chained, and each call attaches a new
    /// shadow effect.
    /// </summary>
    public static TextBlock Style(TextBlock text)
    {
        text.FontFamily = Family;
        text.FontSize = Size; text.FontWeight = Weight; text.Foreground = Fill;
        text.IsHitTestVisible = false;
        text.SnapsToDevicePixels = true;
        text.Effect = new DropShadowEffect { Color = Colors.Black, BlurRadius = 3,
            ShadowDepth = 1.5, Opacity = 0.9 };
        return text;
    }
}
