/*
 * Builds the target-picker window's look from cropped regions of one reference image. Frame stacks
 * several layers in one Grid: a tiled background, the content, and edge strips, corner pieces and
 * ornaments that ignore hit testing, so clicks pass through the decoration to the content. List
 * returns a ListBox whose rows show a window title, trimmed with an ellipsis, beside a
 * right-docked process label; TargetLabel produces both from a TargetWindow item. Action makes a
 * gold primary button that calls the given delegate on Click. Every crop is drawn at Scale times
 * its source pixel size.
 */
using System.Collections;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace LineageStatusMonitor;

/// <summary>
/// Skin for the target-picker dialog, built from crops of a reference PNG and these geometry helpers.
/// </summary>
public static class TargetPickerTheme
{
    /// <summary>
    /// Source pixels are drawn at 64 percent size, so a 60 by 300 crop tiles as 38.4 by 192 units.
    /// </summary>
    private const double Scale = 0.64;

    /// <summary>
    /// Crop rectangles are given in pixels of the reference image. Each call makes a new
    /// CroppedBitmap over that image.
    /// </summary>
    private static BitmapSource Crop(int x, int y, int w, int h) => new CroppedBitmap(Skin.Image("target-picker/reference.png"), new Int32Rect(x, y, w, h));
    private static ImageBrush Tile(int x, int y, int w, int h)
    {
        // The absolute viewport fixes each tile to the scaled crop size, so the pattern repeats
        // instead of stretching across the whole element.
        var brush = new ImageBrush(Crop(x, y, w, h)) { TileMode = TileMode.Tile, ViewportUnits = BrushMappingMode.Absolute, Viewport = new Rect(0, 0, w * Scale, h * Scale), Stretch = Stretch.Fill };
        brush.Freeze(); return brush;
    }
    /// <summary>
    /// Places one crop at its scaled size in the grid corner chosen by right and bottom. ZIndex 10
    /// keeps it above the strips and the content, which are added without a ZIndex.
    /// </summary>
    private static void Piece(Grid grid, int x, int y, int w, int h, bool right, bool bottom)
    { var image = new Image { Source = Crop(x, y, w, h), Width = w * Scale, Height = h * Scale, Stretch = Stretch.Uniform, HorizontalAlignment = right ? HorizontalAlignment.Right : HorizontalAlignment.Left, VerticalAlignment = bottom ? VerticalAlignment.Bottom : VerticalAlignment.Top, IsHitTestVisible = false }; Panel.SetZIndex(image, 10); grid.Children.Add(image); }

    public static FrameworkElement Frame(UIElement content)
    {
        Grid frame = new() { Background = Tile(180, 300, 60, 300), Tag = "TargetPickerFrame", SnapsToDevicePixels = true };
        frame.Children.Add(new Border { Child = content });
        // The top and bottom strips are inset by their margins. The corner pieces, about 83 units
        // wide at the top and about 102 at the bottom, overlap the strips' ends.
        frame.Children.Add(new Border { Height = 28 * Scale, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(80, 0, 80, 0), Background = Tile(270, 126, 990, 28), IsHitTestVisible = false });
        frame.Children.Add(new Border { Height = 36 * Scale, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(100, 0, 100, 0), Background = Tile(300, 930, 930, 36), IsHitTestVisible = false });
        // Runs once for the left edge and once for the right, choosing the mirrored crop
        // coordinates and alignment for each side.
        foreach(bool right in new[]{false,true})
        {
            // The side strip's top and bottom margins leave room for the corner pieces above and
            // below it.
            frame.Children.Add(new Border { Width = 60 * Scale, HorizontalAlignment = right?HorizontalAlignment.Right:HorizontalAlignment.Left, Margin = new Thickness(0, 88, 0, 130), Background = Tile(right?1380:95, 300, 60, 100), IsHitTestVisible = false });
            Piece(frame,right?1311:95,126,130,140,right,false); Piece(frame,right?1281:95,760,160,206,right,true);
            // The ornament is centred vertically and inset 12 units from its edge. It is added
            // after the strips, so it draws over them.
            var ornament = new Image { Source = Crop(right?1380:115, 475, 40, 50), Width = 40*Scale, Height = 50*Scale, Stretch=Stretch.Uniform, HorizontalAlignment=right?HorizontalAlignment.Right:HorizontalAlignment.Left, VerticalAlignment=VerticalAlignment.Center, Margin=right?new Thickness(0,0,12,0):new Thickness(12,0,0,0), IsHitTestVisible=false }; frame.Children.Add(ornament);
        }
        return frame;
    }

    public static ListBox List(IEnumerable source)
    {
        ListBox list = new() { ItemsSource = source, Background = Skin.Brush("#0A0F10"), BorderBrush = Skin.Brush("#D2AE4D"), BorderThickness = new Thickness(2), Padding = new Thickness(12), FontFamily = SettingsSkin.Heading, FontSize=22, Foreground = Skin.Brush("#F1E2BE"), HorizontalContentAlignment = HorizontalAlignment.Stretch, Tag="TargetPickerList" };
        // Both built-in scrollbars are suppressed. A Hidden vertical bar still allows wheel and
        // keyboard scrolling.
        ScrollViewer.SetVerticalScrollBarVisibility(list, ScrollBarVisibility.Hidden);
        ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
        // When triggers conflict, the later one wins. A hovered selected item therefore takes the
        // hover background but keeps the selected border brush.
        list.ItemContainerStyle = (Style)XamlReader.Parse(@"<Style xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='ListBoxItem'><Setter Property='Padding' Value='8,8'/><Setter Property='HorizontalContentAlignment' Value='Stretch'/><Setter Property='Template'><Setter.Value><ControlTemplate TargetType='ListBoxItem'><Border x:Name='Surface' Background='Transparent' BorderBrush='Transparent' BorderThickness='1' Padding='{TemplateBinding Padding}'><ContentPresenter/></Border><ControlTemplate.Triggers><Trigger Property='IsSelected' Value='True'><Setter TargetName='Surface' Property='Background' Value='#5C0B0E'/><Setter TargetName='Surface' Property='BorderBrush' Value='#B99750'/></Trigger><Trigger Property='IsMouseOver' Value='True'><Setter TargetName='Surface' Property='Background' Value='#30271B'/></Trigger></ControlTemplate.Triggers></ControlTemplate></Setter.Value></Setter></Style>");
        // A Binding with no path binds the tooltip to the whole data item.
        var item = new FrameworkElementFactory(typeof(DockPanel)); item.SetBinding(ListBoxItem.ToolTipProperty, new Binding());
        // The label is appended before the title, so DockPanel gives it its right-docked space
        // first. The title, as the last child, then fills what remains.
        var metadata = new FrameworkElementFactory(typeof(TextBlock)); metadata.SetValue(DockPanel.DockProperty, Dock.Right); metadata.SetValue(TextBlock.FontSizeProperty, 15.0); metadata.SetValue(TextBlock.VerticalAlignmentProperty, VerticalAlignment.Center); metadata.SetValue(TextBlock.MarginProperty, new Thickness(12,0,0,0)); metadata.SetBinding(TextBlock.TextProperty, new Binding { Converter = new TargetLabel(true) }); item.AppendChild(metadata);
        var name = new FrameworkElementFactory(typeof(TextBlock)); name.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis); name.SetBinding(TextBlock.TextProperty, new Binding { Converter = new TargetLabel(false) }); item.AppendChild(name);
        list.ItemTemplate = new DataTemplate { VisualTree = item }; return list;
    }

    private sealed class TargetLabel : IValueConverter
    {
        private readonly bool metadata;
        public TargetLabel(bool metadata) { this.metadata = metadata; }
        /// <summary>
        /// Example: a TargetWindow gives "[app · 42]" for the label converter and its Title for the
        /// name converter. Any other value yields an empty string.
        /// </summary>
        public object Convert(object value, Type type, object parameter, CultureInfo culture) => value is TargetWindow w ? metadata ? $"[{w.ProcessName} · {w.ProcessId}]" : w.Title : "";
        public object ConvertBack(object value, Type type, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }
    /// <summary>
    /// The button calls the action on each Click, with no argument.
    /// </summary>
    public static Button Action(string label, Action action) { Button b=new(){Content=label,Height=63,FontSize=24,FontWeight=FontWeights.Normal,Style=SettingsTheme.GoldButtonStyle(Application.Current.Resources,true),Tag="Primary"}; b.Click += (s,e)=>action(); return b; }
}
