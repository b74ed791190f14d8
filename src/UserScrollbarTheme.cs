/*
 * Replaces the ScrollBar style in a given resource dictionary with an image-based look built from
 * PNG parts on disk. Install stores four images and a rotated shaft brush under fixed keys. It
 * then builds vertical and horizontal ControlTemplates as XAML strings that reach those keys
 * through DynamicResource, parses them, and saves a style derived from any existing ScrollBar
 * style. Images are cached in a static dictionary, so repeated installs reuse the loaded bitmaps.
 * The horizontal bar reuses the vertical arrow and thumb images turned by -90 degrees.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace LineageStatusMonitor;

public static class UserScrollbarTheme
{
    /// <summary>
    /// Used as the vertical bar's width and the horizontal bar's height; it matches the 34 written
    /// into both templates.
    /// </summary>
    public const double Width = 34;
    public const double Gap = 12;

    /// <summary>
    /// Arrow image sizes are multiplied by this. The up arrow 62×108 becomes 29.2778×51 and the
    /// down arrow 65×99 becomes 30.6944×46.75, which equal the first and last row heights in the
    /// template.
    /// </summary>
    private const double Scale = 17.0 / 36;
    /// <summary>
    /// Added to each template root so XamlReader.Parse can resolve the presentation types and the
    /// x: markup extensions.
    /// </summary>
    private const string Ns = "xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'";

    private static readonly Dictionary<string, BitmapSource> images = new();
    /// <summary>
    /// The first request for a name loads the file and caches the result. Later requests return the
    /// cached bitmap, so a file changed on disk is not read again while the process runs.
    /// </summary>
    private static BitmapSource Image(string name)
    {
        if (images.TryGetValue(name, out var image)) return image;
        var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "catalog", "ui", "scrollbar-user-20261018", name + ".png");
        image = UiPalette.LoadOriginal(path, false);
        images[name] = image;
        return image;
    }

    /// <summary>
    /// Invariant culture keeps '.' as the decimal separator that XAML expects under any user
    /// locale. Up to four decimals are kept, so 29.27777… becomes "29.2778" and 51 becomes "51".
    /// </summary>
    private static string Number(double value) => value.ToString("0.####", CultureInfo.InvariantCulture);

    /// <summary>
    /// A RepeatButton bound to a ScrollBar command keeps scrolling while held, and
    /// Focusable='False' leaves keyboard focus where it was. The doubled braces in the interpolated
    /// string become the single braces of XAML markup extensions.
    /// </summary>
    private static string Arrow(string command, string key, int row, double w, double h) =>
        $"<RepeatButton Grid.Row='{row}' Command='{{x:Static ScrollBar.{command}}}' Focusable='False'>" +
        $"<RepeatButton.Template><ControlTemplate TargetType='{{x:Type RepeatButton}}'>" +
        $"<Image Source='{{DynamicResource {key}}}' Width='{Number(w * Scale)}' Height='{Number(h * Scale)}' Stretch='Uniform' HorizontalAlignment='Center'/>" +
        "</ControlTemplate></RepeatButton.Template></RepeatButton>";

    /// <summary>
    /// Same as Arrow, but placed by column. The LayoutTransform rotation also swaps the image's
    /// layout width and height, not only its drawing.
    /// </summary>
    private static string HorizontalArrow(string command, string key, int column, double w, double h) =>
        $"<RepeatButton Grid.Column='{column}' Command='{{x:Static ScrollBar.{command}}}' Focusable='False'>" +
        $"<RepeatButton.Template><ControlTemplate TargetType='{{x:Type RepeatButton}}'>" +
        $"<Image Source='{{DynamicResource {key}}}' Width='{Number(w * Scale)}' Height='{Number(h * Scale)}' Stretch='Uniform'>" +
        "<Image.LayoutTransform><RotateTransform Angle='-90'/></Image.LayoutTransform></Image>" +
        "</ControlTemplate></RepeatButton.Template></RepeatButton>";

    public static void Install(ResourceDictionary resources)
    {
        // These keys must match the DynamicResource names in both templates.
        resources["UserScroll-up"] = Image("01_up_arrow");
        resources["UserScroll-thumb"] = Image("02_handle");
        resources["UserScroll-shaft"] = Image("03_shaft_segment");
        resources["UserScroll-down"] = Image("04_down_arrow");
        // The shaft is turned 90 degrees, frozen, and wrapped in a Fill brush so a Border
        // background can stretch it along the horizontal bar's length.
        var rotated = new TransformedBitmap(Image("03_shaft_segment"), new RotateTransform(90));
        rotated.Freeze();
        resources["UserScroll-horizontal-shaft"] = new ImageBrush(rotated) { Stretch = Stretch.Fill };

        // Shared between the real thumb and the Idle placeholder so both draw the same handle.
        var thumbVisual = $"<Image Source='{{DynamicResource UserScroll-thumb}}' Width='34' Height='{Number(46.75)}' Stretch='Uniform' HorizontalAlignment='Center' VerticalAlignment='Center'/>";
        // The grid is 34 wide and follows the bar's actual height, with a minimum of 146. A bar
        // shorter than that is scaled down whole by the DownOnly Viewbox instead of clipping.
        // PART_Track is the name ScrollBar looks for, and ViewportSize NaN keeps the thumb at its
        // own size. When Maximum is 0, the trigger hides the thumb and shows the non-interactive
        // Idle copy, so a handle is still drawn.
        var template = "<ControlTemplate " + Ns + " TargetType='{x:Type ScrollBar}'>" +
            "<Viewbox Stretch='Uniform' StretchDirection='DownOnly'><Grid Width='34' Height='{Binding ActualHeight, RelativeSource={RelativeSource TemplatedParent}}' MinHeight='146'>" +
            $"<Grid.RowDefinitions><RowDefinition Height='{Number(51)}'/><RowDefinition Height='*'/><RowDefinition Height='{Number(46.75)}'/></Grid.RowDefinitions>" +
            $"<Image Grid.RowSpan='3' Source='{{DynamicResource UserScroll-shaft}}' Width='{Number(26.9166666666666666666666666667)}' Stretch='Fill' HorizontalAlignment='Center' Margin='0,{Number(22.6666666666666666666666666667)},0,{Number(21.25)}' IsHitTestVisible='False'/>" +
            Arrow("LineUpCommand", "UserScroll-up", 0, 62, 108) +
            $"<Track Grid.Row='1' x:Name='PART_Track' Orientation='Vertical' IsDirectionReversed='True' ViewportSize='NaN'><Track.DecreaseRepeatButton><RepeatButton Style='{{DynamicResource ScrollStep}}' Command='{{x:Static ScrollBar.PageUpCommand}}'/></Track.DecreaseRepeatButton><Track.Thumb><Thumb x:Name='Thumb'><Thumb.Template><ControlTemplate TargetType='{{x:Type Thumb}}'><Grid Background='Transparent'>{thumbVisual}</Grid></ControlTemplate></Thumb.Template></Thumb></Track.Thumb><Track.IncreaseRepeatButton><RepeatButton Style='{{DynamicResource ScrollStep}}' Command='{{x:Static ScrollBar.PageDownCommand}}'/></Track.IncreaseRepeatButton></Track>" +
            Arrow("LineDownCommand", "UserScroll-down", 2, 65, 99) +
            $"<Grid x:Name='Idle' Grid.Row='1' IsHitTestVisible='False' Visibility='Collapsed'>{thumbVisual}</Grid>" +
            "</Grid></Viewbox><ControlTemplate.Triggers><Trigger Property='Maximum' Value='0'><Setter TargetName='Idle' Property='Visibility' Value='Visible'/><Setter TargetName='Thumb' Property='Visibility' Value='Hidden'/></Trigger></ControlTemplate.Triggers></ControlTemplate>";
        // Basing the new style on the existing one keeps its other setters. A second Install on
        // the same dictionary would base it on the style stored by the first.
        var baseStyle = resources[typeof(ScrollBar)] as Style ?? Application.Current.TryFindResource(typeof(ScrollBar)) as Style;
        var style = new Style(typeof(ScrollBar), baseStyle);
        style.Setters.Add(new Setter(FrameworkElement.WidthProperty, Width));
        style.Setters.Add(new Setter(UIElement.SnapsToDevicePixelsProperty, true));
        style.Setters.Add(new Setter(Control.TemplateProperty, (ControlTemplate)XamlReader.Parse(template)));

        // Mirrors the vertical template with columns instead of rows. The bar follows its actual
        // width with a minimum of 146, and the shaft is a Border painted with the rotated brush.
        var horizontalTemplate = "<ControlTemplate " + Ns + " TargetType='{x:Type ScrollBar}'>" +
            "<Viewbox Stretch='Uniform' StretchDirection='DownOnly'><Grid Width='{Binding ActualWidth, RelativeSource={RelativeSource TemplatedParent}}' Height='34' MinWidth='146'>" +
            $"<Grid.ColumnDefinitions><ColumnDefinition Width='{Number(51)}'/><ColumnDefinition Width='*'/><ColumnDefinition Width='{Number(46.75)}'/></Grid.ColumnDefinitions>" +
            $"<Border Grid.ColumnSpan='3' Height='{Number(26.9166666666666666666666666667)}' Background='{{DynamicResource UserScroll-horizontal-shaft}}' Margin='{Number(22.6666666666666666666666666667)},0,{Number(21.25)},0' IsHitTestVisible='False'/>" +
            HorizontalArrow("LineLeftCommand", "UserScroll-up", 0, 62, 108) +
            $"<Track Grid.Column='1' x:Name='PART_Track' Orientation='Horizontal' ViewportSize='NaN'><Track.DecreaseRepeatButton><RepeatButton Style='{{DynamicResource ScrollStep}}' Command='{{x:Static ScrollBar.PageLeftCommand}}'/></Track.DecreaseRepeatButton><Track.Thumb><Thumb><Thumb.Template><ControlTemplate TargetType='{{x:Type Thumb}}'><Grid Background='Transparent'><Image Source='{{DynamicResource UserScroll-thumb}}' Width='34' Height='{Number(46.75)}' Stretch='Uniform'><Image.LayoutTransform><RotateTransform Angle='-90'/></Image.LayoutTransform></Image></Grid></ControlTemplate></Thumb.Template></Thumb></Track.Thumb><Track.IncreaseRepeatButton><RepeatButton Style='{{DynamicResource ScrollStep}}' Command='{{x:Static ScrollBar.PageRightCommand}}'/></Track.IncreaseRepeatButton></Track>" +
            HorizontalArrow("LineRightCommand", "UserScroll-down", 2, 65, 99) + "</Grid></Viewbox></ControlTemplate>";
        // A trigger value outranks a style setter, so horizontal bars drop the fixed width back to
        // auto, take the 34 height, and switch template.
        var horizontal = new Trigger { Property = ScrollBar.OrientationProperty, Value = Orientation.Horizontal };
        horizontal.Setters.Add(new Setter(FrameworkElement.WidthProperty, double.NaN));
        horizontal.Setters.Add(new Setter(FrameworkElement.HeightProperty, Width));
        horizontal.Setters.Add(new Setter(Control.TemplateProperty, (ControlTemplate)XamlReader.Parse(horizontalTemplate)));
        style.Triggers.Add(horizontal);
        // Stored under the type key, this becomes the implicit style for every ScrollBar within
        // this dictionary's scope.
        resources[typeof(ScrollBar)] = style;
    }
}
