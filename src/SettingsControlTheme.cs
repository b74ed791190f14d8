/*
 * Builds the look of settings-style controls for a window: PNG images are loaded once into a
 * cache, published as window resources, and styles are installed for check boxes, text fields, an
 * items field, combo boxes and, through another theme, scrollbars. Templates are parsed from XAML
 * strings and reach their images through DynamicResource keys, so the key names stored here must
 * match those the templates build. Frame rings are nine-slice images: RingSlices cuts each bitmap
 * into eight edge brushes and Ring lays them out in a 3x3 grid around the control.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace LineageStatusMonitor;

public static class SettingsControlTheme
{
    /// <summary>
    /// Keyed by image name, so each PNG is read at most once per name; a load that throws leaves
    /// nothing cached.
    /// </summary>
    static readonly Dictionary<string, BitmapSource> images = new();

    const string Ns = "xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'";
    internal static BitmapSource Image(string name)
    {
        if (images.TryGetValue(name, out var image)) return image;
        // Resolves to catalog/ui/settings-controls under the application base directory, with .png
        // appended to the name.
        image = UiPalette.Load(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "catalog", "ui", "settings-controls", name + ".png"), true);
        images[name] = image;
        return image;
    }
    public static void Apply(Window window)
    {
        // Keys take the form SettingsControl-name, matching the DynamicResource references in the
        // templates below and in Arrow.
        foreach (string name in new[] { "check-off", "check-on", "scroll-up", "scroll-down", "scroll-thumb", "combo-arrow" })
            window.Resources["SettingsControl-" + name] = Image(name);
        window.Resources["SettingsControl-scroll-thumb-short"] = SettingsSkin.Image("scroll-thumb-short");
        window.Resources["SettingsControl-cap-top"] = SettingsSkin.Image("scroll-cap-top");
        window.Resources["SettingsControl-cap-bottom"] = SettingsSkin.Image("scroll-cap-bottom");
        var track = Image("scroll-track");
        // An absolute viewport the size of the bitmap repeats the track at native pixel size
        // instead of stretching it over the whole track; freezing makes the brush read-only.
        var trackBrush = new ImageBrush(track)
        {
            Stretch = Stretch.Fill,
            TileMode = TileMode.Tile,
            ViewportUnits = BrushMappingMode.Absolute,
            Viewport = new Rect(0, 0, track.PixelWidth, track.PixelHeight)
        };
        trackBrush.Freeze();
        window.Resources["SettingsControl-track"] = trackBrush;
        // Each call stores eight brushes keyed by prefix plus row and column, the keys Ring
        // references.
        RingSlices(window, "FieldRing", Image("field-ring"));
        RingSlices(window, "ComboRing", Image("combo-ring"));
        RingSlices(window, "ItemsRing", SettingsSkin.Image("items-field-ring"));
        // Based on any existing check box style, so its other setters still apply; the template
        // swaps the Off and On images on IsChecked, glows on keyboard focus and fades to 0.45 when
        // disabled.
        var check = Style(typeof(CheckBox), window.Resources[typeof(CheckBox)] as Style,
            "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='{x:Type CheckBox}'>" +
            "<StackPanel Orientation='Horizontal' Background='Transparent'><Grid x:Name='Box' Margin='0,0," + CheckGap + ",0' VerticalAlignment='Center'><Image x:Name='Off' Source='{DynamicResource SettingsControl-check-off}' Stretch='None'/><Image x:Name='On' Source='{DynamicResource SettingsControl-check-on}' Stretch='None' Visibility='Collapsed'/></Grid>" +
            "<ContentPresenter VerticalAlignment='Center' Margin='{TemplateBinding Padding}' RecognizesAccessKey='True'/></StackPanel>" +
            "<ControlTemplate.Triggers><Trigger Property='IsChecked' Value='True'><Setter TargetName='On' Property='Visibility' Value='Visible'/><Setter TargetName='Off' Property='Visibility' Value='Collapsed'/></Trigger><Trigger Property='IsKeyboardFocused' Value='True'><Setter TargetName='Box' Property='Effect'><Setter.Value><DropShadowEffect Color='#F5DC9B' BlurRadius='8' ShadowDepth='0' Opacity='0.9'/></Setter.Value></Setter></Trigger><Trigger Property='IsEnabled' Value='False'><Setter Property='Opacity' Value='0.45'/></Trigger></ControlTemplate.Triggers></ControlTemplate>");
        // The padding becomes the label margin, lifting it 2 pixels against the box image.
        check.Setters.Add(new Setter(CheckBox.PaddingProperty, new Thickness(0, -2, 0, 0)));
        window.Resources[typeof(CheckBox)] = check;
        InstallScroll(window.Resources);
        // TextBox needs the content host named PART_ContentHost to show its text; the background
        // Border is inset 3 inside the ring.
        var field = Style(typeof(TextBox), window.Resources[typeof(TextBox)] as Style,
            "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='{x:Type TextBox}'><Grid x:Name='Field'><Border Background='{TemplateBinding Background}' Margin='3'/>" + Ring("FieldRing") + "<ScrollViewer x:Name='PART_ContentHost' Margin='{TemplateBinding Padding}' VerticalAlignment='Center'/></Grid>" +
            "<ControlTemplate.Triggers><Trigger Property='IsKeyboardFocusWithin' Value='True'><Setter TargetName='Field' Property='Effect'><Setter.Value><DropShadowEffect Color='#F5DC9B' BlurRadius='8' ShadowDepth='0' Opacity='0.8'/></Setter.Value></Setter></Trigger><Trigger Property='IsEnabled' Value='False'><Setter TargetName='Field' Property='Opacity' Value='0.5'/></Trigger></ControlTemplate.Triggers></ControlTemplate>");
        field.Setters.Add(new Setter(Control.BackgroundProperty, Skin.Brush("#1C1D1F")));
        field.Setters.Add(new Setter(Control.ForegroundProperty, SettingsSkin.White));
        field.Setters.Add(new Setter(Control.FontSizeProperty, 22.0));
        field.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.Normal));
        field.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(10, 0, 10, 0)));
        window.Resources[typeof(TextBox)] = field;
        // Same template with the ItemsRing border, based on the field style so it inherits
        // colours, size and padding; stored under an explicit key, so it applies only where an
        // element asks for SettingsItemsField.
        var coordinateField = Style(typeof(TextBox), field,
            "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='{x:Type TextBox}'><Grid x:Name='Field'><Border Background='{TemplateBinding Background}' Margin='3'/>" + Ring("ItemsRing") + "<ScrollViewer x:Name='PART_ContentHost' Margin='{TemplateBinding Padding}' VerticalAlignment='Center'/></Grid>" +
            "<ControlTemplate.Triggers><Trigger Property='IsKeyboardFocusWithin' Value='True'><Setter TargetName='Field' Property='Effect'><Setter.Value><DropShadowEffect Color='#F5DC9B' BlurRadius='8' ShadowDepth='0' Opacity='0.8'/></Setter.Value></Setter></Trigger><Trigger Property='IsEnabled' Value='False'><Setter TargetName='Field' Property='Opacity' Value='0.5'/></Trigger></ControlTemplate.Triggers></ControlTemplate>");
        window.Resources["SettingsItemsField"] = coordinateField;
        // A missing entry yields null, and the new style then has no base.
        var basic = (Style)window.Resources[typeof(ComboBox)];
        var combo = new Style(typeof(ComboBox), basic);
        combo.Setters.Add(new Setter(Control.ForegroundProperty, SettingsSkin.White));
        combo.Setters.Add(new Setter(Control.FontSizeProperty, 22.0));
        combo.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.Bold));
        // The whole box is a toggle bound two-way to IsDropDownOpen with ClickMode Press, so the
        // list opens on mouse down; the presenter ignores hit tests so clicks reach the toggle,
        // and the popup, named PART_Popup as ComboBox expects, is at least as wide as the box and
        // scrolls past 260.
        combo.Setters.Add(new Setter(Control.TemplateProperty, (ControlTemplate)System.Windows.Markup.XamlReader.Parse(
            "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='{x:Type ComboBox}'><Grid><ToggleButton Focusable='False' IsChecked='{Binding IsDropDownOpen, RelativeSource={RelativeSource TemplatedParent}, Mode=TwoWay}' ClickMode='Press'><ToggleButton.Template><ControlTemplate TargetType='{x:Type ToggleButton}'><Grid x:Name='Frame' Background='Transparent'><Border Background='#1C1D1F' Margin='3'/>" + Ring("ComboRing") + "<Image Source='{DynamicResource SettingsControl-combo-arrow}' Stretch='None' HorizontalAlignment='Right' VerticalAlignment='Center' Margin='0,0,15,0'/></Grid>" +
            "<ControlTemplate.Triggers><Trigger Property='IsMouseOver' Value='True'><Setter TargetName='Frame' Property='Effect'><Setter.Value><DropShadowEffect Color='#F5DC9B' BlurRadius='8' ShadowDepth='0' Opacity='0.8'/></Setter.Value></Setter></Trigger></ControlTemplate.Triggers></ControlTemplate></ToggleButton.Template></ToggleButton>" +
            "<ContentPresenter Margin='{TemplateBinding Padding}' VerticalAlignment='Center' IsHitTestVisible='False' Content='{TemplateBinding SelectionBoxItem}' ContentTemplate='{TemplateBinding SelectionBoxItemTemplate}'/>" +
            "<Popup x:Name='PART_Popup' Placement='Bottom' IsOpen='{TemplateBinding IsDropDownOpen}' AllowsTransparency='True' Focusable='False' PopupAnimation='None'><Border Background='#292A2E' BorderBrush='#A28A5D' BorderThickness='1' MinWidth='{Binding ActualWidth, RelativeSource={RelativeSource TemplatedParent}}'><ScrollViewer MaxHeight='260'><ItemsPresenter KeyboardNavigation.DirectionalNavigation='Contained'/></ScrollViewer></Border></Popup></Grid>" +
            "<ControlTemplate.Triggers><Trigger Property='IsKeyboardFocusWithin' Value='True'><Setter Property='Effect'><Setter.Value><DropShadowEffect Color='#F5DC9B' BlurRadius='8' ShadowDepth='0' Opacity='0.8'/></Setter.Value></Setter></Trigger><Trigger Property='IsEnabled' Value='False'><Setter Property='Opacity' Value='0.5'/></Trigger></ControlTemplate.Triggers></ControlTemplate>")));
        // Right padding of 40 keeps the selection text clear of the arrow image 15 from the right
        // edge.
        combo.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(15, 0, 40, 0)));
        window.Resources[typeof(ComboBox)] = combo;
    }

    /// <summary>
    /// Accepts any ResourceDictionary, not only a window's, and hands it to UserScrollbarTheme.
    /// </summary>
    public static void InstallScroll(ResourceDictionary resources) => UserScrollbarTheme.Install(resources);

    /// <summary>
    /// ScrollWidth also sizes QueryPageLayout.Scroll viewers; RingSlice must equal the slice size
    /// in RingSlices or the edge brushes fill cells of the wrong size.
    /// </summary>
    public const double ScrollWidth = 34;
    public const double ScrollArrow = 31;
    public const double TrackWidth = 17;
    public const double RingSlice = 8;
    public const double CheckGap = 14;
    /// <summary>
    /// Layout rounding and device-pixel snapping keep the unscaled images on whole pixels.
    /// </summary>
    static Style Style(Type type, Style? basedOn, string template)
    {
        var style = new Style(type, basedOn);
        style.Setters.Add(new Setter(FrameworkElement.UseLayoutRoundingProperty, true));
        style.Setters.Add(new Setter(UIElement.SnapsToDevicePixelsProperty, true));
        style.Setters.Add(new Setter(Control.TemplateProperty, (ControlTemplate)System.Windows.Markup.XamlReader.Parse(template)));
        return style;
    }

    /// <summary>
    /// Emits a RepeatButton bound to the named ScrollBar command, drawing the SettingsControl image
    /// left-aligned in the given grid row and dimming it to 0.75 while pressed; its x: prefixes
    /// need the enclosing XAML to declare that namespace.
    /// </summary>
    static string Arrow(string command, string image, int row) =>
        "<RepeatButton Grid.Row='" + row + "' Command='{x:Static ScrollBar." + command + "}' Focusable='False'><RepeatButton.Template><ControlTemplate TargetType='{x:Type RepeatButton}'><Image x:Name='Face' Source='{DynamicResource SettingsControl-" + image + "}' Stretch='None' HorizontalAlignment='Left' Margin='1,0,0,0'/><ControlTemplate.Triggers><Trigger Property='IsPressed' Value='True'><Setter TargetName='Face' Property='Opacity' Value='0.75'/></Trigger></ControlTemplate.Triggers></ControlTemplate></RepeatButton.Template></RepeatButton>";

    static void RingSlices(Window window, string prefix, BitmapSource source)
    {
        // For example, a 40 by 30 bitmap gives x 0, 8, 32, y 0, 8, 22, widths 8, 24, 8 and heights
        // 8, 14, 8; each side must exceed 16 pixels so the middle slices have positive size.
        const int slice = 8;
        int width = source.PixelWidth, height = source.PixelHeight;
        int[] x = { 0, slice, width - slice };
        int[] y = { 0, slice, height - slice };
        int[] widths = { slice, width - slice * 2, slice };
        int[] heights = { slice, height - slice * 2, slice };
        for (int row = 0; row < 3; row++)
            for (int col = 0; col < 3; col++)
            {
                // The centre is left out so whatever lies beneath the ring shows through.
                if (row == 1 && col == 1) continue;
                var brush = new ImageBrush(new CroppedBitmap(source, new Int32Rect(x[col], y[row], widths[col], heights[row]))) { Stretch = Stretch.Fill };
                brush.Freeze();
                // FieldRing02, for instance, names the top-right corner: row first, then column.
                window.Resources[prefix + row + col] = brush;
            }
    }

    static string Ring(string prefix)
    {
        // Fixed outer tracks keep the corners at native size while the star middle lets the edges
        // stretch along their length.
        string xml = "<Grid IsHitTestVisible='False'><Grid.ColumnDefinitions><ColumnDefinition Width='" + RingSlice + "'/><ColumnDefinition Width='*'/><ColumnDefinition Width='" + RingSlice + "'/></Grid.ColumnDefinitions>" +
                   "<Grid.RowDefinitions><RowDefinition Height='" + RingSlice + "'/><RowDefinition Height='*'/><RowDefinition Height='" + RingSlice + "'/></Grid.RowDefinitions>";
        // Each non-centre cell pulls its brush from prefix plus row and column, so RingSlices must
        // have stored that prefix; the grid ignores hit tests so input reaches the control.
        for (int row = 0; row < 3; row++)
            for (int col = 0; col < 3; col++)
                if (row != 1 || col != 1)
                    xml += "<Border Grid.Row='" + row + "' Grid.Column='" + col + "' Background='{DynamicResource " + prefix + row + col + "}'/>";
        return xml + "</Grid>";
    }
}
