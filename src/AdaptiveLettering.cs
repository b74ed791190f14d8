/*
 * Shows one caption either as a fixed-size bitmap from SettingsSkin or as a bold wrapping
 * TextBlock with the same wording. MeasureOverride chooses the form and stores it in wrapped, and
 * ArrangeOverride reads that flag, so each arrange depends on a measure pass having run first.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace LineageStatusMonitor;

// Shows a caption as its drawn bitmap at design size, or as the same wording in
// wrapped text when less width is available.
public sealed class AdaptiveLettering : FrameworkElement
{
    private readonly Image image;
    private readonly TextBlock text;
    private readonly Size designSize;
    private bool wrapped;
    public double DesignHeight { get; private set; }

    public AdaptiveLettering(string asset, string wording, double size, Brush fill, double lineHeight)
    {
        BitmapSource source = SettingsSkin.Image(asset);
        // DesignFlowPanel compares a lettering's measured height with this pixel height to find
        // the extra height that wrapping adds.
        DesignHeight = source.PixelHeight;
        designSize = new Size(source.PixelWidth, source.PixelHeight);
        image = new Image { Source = source, Stretch = Stretch.None, SnapsToDevicePixels = true };
        text = new TextBlock { Text = wording, FontFamily = SettingsSkin.Body, FontSize = size,
            FontWeight = FontWeights.Bold, Foreground = fill, TextWrapping = TextWrapping.Wrap,
            Visibility = Visibility.Collapsed };
        // A positive lineHeight fixes every wrapped line to that height, and any other value keeps
        // the default spacing.
        if (lineHeight > 0)
        {
            text.LineHeight = lineHeight;
            text.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
        }
        // Both children are registered here so that VisualChildrenCount and GetVisualChild can
        // expose them for rendering.
        AddVisualChild(image);
        AddVisualChild(text);
        AutomationProperties.SetName(this, wording);
        Tag = "SettingsLettering:" + asset;
        HorizontalAlignment = HorizontalAlignment.Left;
        VerticalAlignment = VerticalAlignment.Top;
    }

    public bool Wrapped => wrapped;
    protected override int VisualChildrenCount => 2;
    protected override Visual GetVisualChild(int index) => index == 0 ? image : text;

    protected override Size MeasureOverride(Size available)
    {
        // For example, a bitmap 300 pixels wide that is offered 240 wraps and reports 240 by the
        // text height, while an offer of 300 or an infinite width shows the bitmap at 300.
        wrapped = available.Width < designSize.Width;
        image.Visibility = wrapped ? Visibility.Collapsed : Visibility.Visible;
        text.Visibility = wrapped ? Visibility.Visible : Visibility.Collapsed;
        image.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        if (!wrapped)
        {
            return designSize;
        }
        text.Measure(new Size(available.Width, double.PositiveInfinity));
        return new Size(available.Width, text.DesiredSize.Height);
    }

    protected override Size ArrangeOverride(Size final)
    {
        if (wrapped)
        {
            // The hidden child is arranged into an empty rectangle, so it takes up no space.
            text.Arrange(new Rect(0, 0, final.Width, final.Height));
            image.Arrange(default(Rect));
        }
        else
        {
            image.Arrange(new Rect(designSize));
            text.Arrange(default(Rect));
        }
        return final;
    }
}
