/*
 * Builds the WPF look of the settings window: a borderless chrome with its own caption bar, a
 * wrapper that scales design coordinates to 75%, tiled image frames in three nesting levels, a
 * skinned vertical scroll bar and image-based gold buttons. WindowShell and Scaled set up the
 * window layout, and Apply installs implicit styles and brush resources in the window's
 * dictionary. Frame, Section and ActionArea build SettingsFrame containers and check that each
 * holds only frames of the next level. Images under catalog/ui in the application base directory
 * go through one shared static cache. The XAML templates name their brushes by DynamicResource
 * key, so those keys must be in reachable resources when the templates render.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Shell;

namespace LineageStatusMonitor;

/// <summary>設定視窗專用皮膚；所有遊戲內容必須放在 Frame。</summary>
public static class SettingsTheme
{
    /// <summary>
    /// Design coordinates are multiplied by this factor. The 1448×1086 design size appears as
    /// 1086×814.5 units, and the 45-unit caption height given to WindowChrome becomes 33.75.
    /// </summary>
    public const double UiScale = 0.75;
    public const int DesignWidth = 1448, DesignHeight = 1086;
    /// <summary>
    /// Image fills this cache lazily and nothing in this class removes entries, so each relative
    /// path string is loaded once per process.
    /// </summary>
    private static readonly Dictionary<string, BitmapSource> images = new();

    private static BitmapSource Image(string relative)
    {
        if (images.TryGetValue(relative, out var image)) return image;
        // Forward slashes in the key become the platform separator, so callers can write paths
        // like "frame-l2/fill.png" on any system.
        image = UiPalette.Load(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "catalog", "ui", relative.Replace('/', System.IO.Path.DirectorySeparatorChar)), true);
        images[relative] = image;
        return image;
    }

    public static ImageBrush Tile(BitmapSource image)
    {
        // An absolute viewport at the image's pixel size repeats the image at its own size from
        // the top-left corner instead of stretching it over the element.
        var brush = new ImageBrush(image) { Stretch = Stretch.None, TileMode = TileMode.Tile,
            ViewportUnits = BrushMappingMode.Absolute, Viewport = new Rect(0, 0, image.PixelWidth, image.PixelHeight), AlignmentX = AlignmentX.Left, AlignmentY = AlignmentY.Top };
        // The brush is frozen so it can be shared by many elements and cached without change
        // tracking.
        brush.Freeze(); return brush;
    }

    private static ImageBrush CropBrush(BitmapSource image, Int32Rect rect, bool tile)
    {
        var crop = new CroppedBitmap(image, rect);
        // The stride rounds the bits per row up to whole bytes. A 34-pixel row at 32 bpp gives
        // (1088+7)/8 = 136 bytes, and 5 pixels at 1 bpp give (5+7)/8 = 1.
        var stride = (crop.PixelWidth * crop.Format.BitsPerPixel + 7) / 8;
        var pixels = new byte[stride * crop.PixelHeight];
        crop.CopyPixels(pixels, stride, 0);
        // The pixels are copied into a new 96 DPI bitmap so that one pixel equals one unit. The
        // pixel-sized viewport from Tile then matches the drawn size whatever DPI the file
        // carried.
        var source = BitmapSource.Create(crop.PixelWidth, crop.PixelHeight, 96, 96, crop.Format, crop.Palette, pixels, stride);
        source.Freeze();
        var brush = Tile(source);
        if (tile) return brush;
        // The tiled brush is frozen, so the single-draw variant has to be a modified clone.
        var clamp = brush.Clone();
        clamp.TileMode = TileMode.None;
        clamp.Freeze();
        return clamp;
    }

    /// <summary>
    /// This overload resolves a bare name such as "fill" to frame-l2/fill.png.
    /// </summary>
    private static Brush Tile(string name) => Tile(Image("frame-l2/" + name + ".png"));

    /// <summary>
    /// Adds a decorative image strip to a frame. A NaN width or height leaves that size to
    /// alignment, so Stretch fills the frame edge. Hit testing is off so clicks reach the content,
    /// and z 10 places the strip above the default layer.
    /// </summary>
    private static void Strip(SettingsFrame grid, string path, double width, double height, HorizontalAlignment h, VerticalAlignment v, Thickness margin, int z = 10)
    {
        var strip = new Border { Background = Tile(Image(path)), Width = width, Height = height, HorizontalAlignment = h, VerticalAlignment = v, Margin = margin,
            IsHitTestVisible = false, UseLayoutRounding = true, SnapsToDevicePixels = true };
        // 標題銜接帶是模板裝飾，不是遊戲物件。
        if (path.Contains("title-side-"))
            strip.Tag = "T13TitleSide:" + (path.Contains("right") ? "right" : "left");
        Panel.SetZIndex(strip, z); grid.Children.Add(strip);
    }

    /// <summary>設定窗座標只在 1448 設計尺寸寫；此容器統一套 75% 縮放。</summary>
    public static FrameworkElement Scaled(Grid shell)
    {
        // A LayoutTransform is used, so layout measures the scaled size. The Tag lets LogicalShell
        // recognise this wrapper.
        var logical = new Grid { Tag = "SettingsUiScale", LayoutTransform = new ScaleTransform(UiScale, UiScale), UseLayoutRounding = true, SnapsToDevicePixels = true };
        logical.Children.Add(shell);
        return logical;
    }

    public static Grid? LogicalShell(Window window)
    {
        var shell = window.Content as Grid;
        // When the content is the scale wrapper, its first child, the shell given to Scaled, is
        // returned. Any other Grid is returned as is, and content that is not a Grid gives null.
        return shell != null && Convert.ToString(shell.Tag) == "SettingsUiScale" ? (Grid)shell.Children[0] : shell;
    }

    public static Grid WindowShell(Window window, FrameworkElement body)
    {
        // With no window style, a zero resize border and CanMinimize, the window keeps a fixed
        // size and draws its own caption.
        window.WindowStyle = WindowStyle.None;
        window.ResizeMode = ResizeMode.CanMinimize;
        WindowChrome.SetWindowChrome(window, new WindowChrome
        {
            CaptionHeight = 45 * UiScale, ResizeBorderThickness = new Thickness(0),
            GlassFrameThickness = new Thickness(0), CornerRadius = new CornerRadius(0), UseAeroCaptionButtons = false

        });

        var shell = new Grid { Tag = "SettingsWindowShell", UseLayoutRounding = true, SnapsToDevicePixels = true };
        // The caption row is 60 × 0.75 = 45 units high; the body takes the remaining row.
        shell.RowDefinitions.Add(new RowDefinition { Height = new GridLength(60 * UiScale) });
        shell.RowDefinitions.Add(new RowDefinition());

        var caption = new Grid { Tag = "SettingsCaption", Background = SettingsSkin.Tile("caption-fill", 260, 0) };
        caption.Children.Add(AppCaptionTheme.CreateWindowIcon(window, UiScale, "T13CaptionIcon:icon"));
        var title = new TextBlock
        {
            FontFamily = SettingsSkin.Body, FontSize = 21, Foreground = SettingsSkin.White,
            VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(160 / 3.0, 9, 220, 0),
            TextTrimming = TextTrimming.CharacterEllipsis, IsHitTestVisible = false
        };
        // The binding keeps the caption text in step with later changes to window.Title.
        title.SetBinding(TextBlock.TextProperty, new Binding("Title") { Source = window });
        caption.Children.Add(title);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
        // One parsed template is shared by all three buttons. Its Border binds Background and
        // BorderBrush, so the hover handlers below change what is drawn.
        var template = (ControlTemplate)XamlReader.Parse("<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' " +
            "TargetType='Button'><Border Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' " +
            "BorderThickness='1' CornerRadius='3'><ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/></Border></ControlTemplate>");
        foreach (var command in new[] { "minimize", "maximize", "close" })
        {
            var b = new Button { Width = 52, Height = 34, MinWidth = 0, MinHeight = 0, Padding = new Thickness(0),
                Margin = new Thickness(2, 0, 2, 0), Background = Skin.Brush("#12110F"), Foreground = Skin.Brush("#D2BD8D"), BorderBrush = Skin.Brush("#514631"), BorderThickness = new Thickness(1),
                Template = template, Content = CaptionGlyph(command),
                Tag = "SettingsCaption:" + command, ToolTip = command == "minimize" ? "最小化" : command == "maximize" ? "最大化／還原" : "關閉" };
            // Maximize stays visible but disabled, and its tooltip changes to say the size is
            // fixed.
            if (command == "maximize") { b.IsEnabled = false; b.Opacity = .35; b.ToolTip = "固定尺寸"; }
            // The accessible name is read after that override, so maximize reports the fixed-size
            // text. Marking the button hit-test visible in chrome lets it receive clicks inside
            // the caption area.
            AutomationProperties.SetName(b, Convert.ToString(b.ToolTip)); WindowChrome.SetIsHitTestVisibleInChrome(b, true);
            // Only close and minimize have actions; the disabled maximize button needs none.
            b.Click += (_, _) => { if (command == "close") SystemCommands.CloseWindow(window); if (command == "minimize") SystemCommands.MinimizeWindow(window); };
            // Close gets a reddish hover fill and the others a brown one. MouseLeave restores
            // exactly the initial colours.
            b.MouseEnter += (_, _) => { b.Background = Skin.Brush(command == "close" ? "#47241F" : "#292217"); b.BorderBrush = Skin.Brush(command == "close" ? "#AD6C53" : "#AA8A4E"); b.Foreground = Skin.Brush("#FFF2CD"); };
            b.MouseLeave += (_, _) => { b.Background = Skin.Brush("#12110F"); b.BorderBrush = Skin.Brush("#514631"); b.Foreground = Skin.Brush("#D2BD8D"); };
            actions.Children.Add(b);
        }
        caption.Children.Add(actions);
        // The caption must be hit-test visible in chrome, otherwise its mouse handler below would
        // not receive clicks.
        WindowChrome.SetIsHitTestVisibleInChrome(caption, true);
        caption.MouseLeftButtonDown += (_, e) =>
        {
            // Every left click is marked handled. Only single clicks start DragMove, so a
            // double-click does not start a drag.
            e.Handled = true;
            if (e.ClickCount == 1) window.DragMove();
        };
        shell.Children.Add(caption);
        Grid.SetRow(body, 1); shell.Children.Add(body);
        return shell;
    }

    private static FrameworkElement CaptionGlyph(string name)
    {
        // Draws a 16×16 line icon. Names other than minimize and close get the square, which the
        // maximize button uses.
        var glyph = new Canvas { Width = 16, Height = 16, IsHitTestVisible = false, Tag = "SettingsCaptionGlyph:" + name };
        Action<double, double, double, double> line = (x1, y1, x2, y2) =>
        {
            var stroke = new Line { X1 = x1, Y1 = y1, X2 = x2, Y2 = y2, StrokeThickness = 1.6, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round };
            // Each stroke binds to the Foreground of the nearest Button ancestor, so the glyph
            // follows the hover colour changes.
            stroke.SetBinding(Line.StrokeProperty, new Binding("Foreground") { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(Button), 1) });
            glyph.Children.Add(stroke);
        };
        if (name == "minimize") line(3, 10, 13, 10);
        else if (name == "close") { line(4, 4, 12, 12); line(12, 4, 4, 12); }
        else { line(4, 4, 12, 4); line(12, 4, 12, 12); line(12, 12, 4, 12); line(4, 12, 4, 4); }
        return glyph;
    }

    public static SettingsFrame Frame(FrameLevel level, UIElement child, string? title = null)
    {
        // Only numeric levels 1 to 3 are accepted. The nesting check then runs before any visual
        // is built, so a bad tree throws without creating a frame.
        if ((int)level < 1 || (int)level > 3) throw new ArgumentOutOfRangeException(nameof(level));
        ValidateNesting(child, level);
        var grid = new SettingsFrame(level) { Background = Tile("fill") };

        if (level == FrameLevel.Outer)
        {
            grid.MinWidth = FrameSpec.MinimumWidth;
            grid.MinHeight = FrameSpec.MinimumHeight;
            OuterFrameTheme.AddTo(grid);
            grid.SetContent(child, FrameSpec.OuterPadding);
        }
        else if (level == FrameLevel.Inner)
        {
            bool titled = title != null;
            if (titled) SettingsSkin.AddTitled(grid, title!);
            else
            {
                // A plain inner frame has no title art, so four edge strips are drawn instead.
                grid.MinHeight = FrameSpec.PlainMinimumHeight; grid.MinWidth = FrameSpec.PlainMinimumWidth;
                Strip(grid, "frame-l2/title_edge_top.png", double.NaN, FrameSpec.TitleEdgeTopHeight, HorizontalAlignment.Stretch, VerticalAlignment.Top, new Thickness(0));
                // The side strips are inset by the top and bottom strip heights, so they sit
                // between those strips without overlapping them.
                Strip(grid, "frame-l2/edge_left.png",     FrameSpec.InnerLeft, double.NaN, HorizontalAlignment.Left, VerticalAlignment.Stretch, new Thickness(0, FrameSpec.TitleEdgeTopHeight, 0, FrameSpec.InnerBottom));
                Strip(grid, "frame-l2/edge_right.png",    FrameSpec.InnerRight, double.NaN, HorizontalAlignment.Right, VerticalAlignment.Stretch, new Thickness(0, FrameSpec.TitleEdgeTopHeight, 0, FrameSpec.InnerBottom));
                Strip(grid, "frame-l2/edge_bottom.png", double.NaN,    FrameSpec.InnerBottom, HorizontalAlignment.Stretch, VerticalAlignment.Bottom, new Thickness(0));
            }
            // Titled and plain inner frames use different content padding.
            grid.SetContent(child, titled ? FrameSpec.TitledPadding : FrameSpec.PlainPadding);
        }
        else
        {
            // Level 3 is a flat dark panel with a 1-unit content inset.
            grid.Background = Skin.Brush("#202125");
            grid.SetContent(child, new Thickness(1));
            // The gold border is added last to Children with hit testing off, so it outlines the
            // panel without catching input.
            grid.Children.Add(new Border { BorderBrush = GameTheme.Gold, BorderThickness = new Thickness(1), IsHitTestVisible = false });
        }
        return grid;
    }

    /// <summary>
    /// Walks the logical tree depth-first and stops at the first SettingsFrame on each branch,
    /// which must be exactly one level deeper. An Outer (1) child holding a level-3 frame directly
    /// throws. Frames deeper than that were checked when they were built. Because Frame rejects
    /// level 4, no frame made by Frame can sit inside a level-3 frame.
    /// </summary>
    private static void ValidateNesting(DependencyObject? child, FrameLevel parent)
    {
        if (child is null) return;
        if (child is SettingsFrame nested)
        {
            if ((int)nested.Level != (int)parent + 1)
                throw new InvalidOperationException("設定框必須依 L1 → L2 → L3 順序，不能同層套框。");
            return;
        }
        foreach (var item in LogicalTreeHelper.GetChildren(child))
            if (item is DependencyObject dependency) ValidateNesting(dependency, parent);
    }

    /// <summary>底部按鈕列容器：透明的 L2 表面。</summary>
    public static SettingsFrame ActionArea(UIElement child)
    {
        // The footer counts as an inner frame, so it may directly contain only level-3 frames.
        ValidateNesting(child, FrameLevel.Inner);
        // A transparent background keeps the footer free of the tiled fill that Frame paints.
        var area = new SettingsFrame(FrameLevel.Inner)
        {
            Background = Brushes.Transparent,
            Tag = "SettingsActions"
        };
        area.SetContent(child, FrameSpec.FooterPadding);
        return area;
    }

    public static SettingsFrame Section(string title, UIElement child)
        => GameTheme.Frame(FrameLevel.Inner, child, title);

    public static SettingsFrame Section(string title, UIElement child, Thickness content)
    {
        // The margin is set after the frame is built, so the given thickness replaces whatever
        // margin ContentHost had.
        var section = GameTheme.Frame(FrameLevel.Inner, child, title);
        section.ContentHost.Margin = content;
        return section;
    }

    public static ScrollViewer Scroll(UIElement child)
    {
        // With horizontal scrolling disabled, the content width is held to the viewport. Because
        // content scrolling is off, scrolling moves by units instead of by items. The right
        // padding of 12 keeps content away from the bar.
        var scroll = new ScrollViewer { Content = child, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                                         HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, CanContentScroll = false, Padding = new Thickness(0, 0, 12, 0),
                                         UseLayoutRounding = true, SnapsToDevicePixels = true, ClipToBounds = true };
        // The PART_ names are how ScrollViewer finds its presenter and bar. The 34-wide column
        // matches the ScrollBar width set in Apply.
        scroll.Template = (ControlTemplate)XamlReader.Parse("<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' " +
            "xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='ScrollViewer'><Grid><Grid.ColumnDefinitions><ColumnDefinition Width='*'/><ColumnDefinition Width='34'/></Grid.ColumnDefinitions><ScrollContentPresenter x:Name='PART_ScrollContentPresenter' Margin='{TemplateBinding Padding}' Content='{TemplateBinding Content}' ContentTemplate='{TemplateBinding ContentTemplate}' CanContentScroll='{TemplateBinding CanContentScroll}'/><ScrollBar x:Name='PART_VerticalScrollBar' Grid.Column='1' Orientation='Vertical' Visibility='{TemplateBinding ComputedVerticalScrollBarVisibility}' Maximum='{TemplateBinding ScrollableHeight}' ViewportSize='{TemplateBinding ViewportHeight}' Value='{Binding VerticalOffset, RelativeSource={RelativeSource TemplatedParent}, Mode=OneWay}'/></Grid></ControlTemplate>");
        return scroll;
    }

    /// <summary>套用設定皮膚與遊戲榜單暖色控件；不成雙層邊框。</summary>
    public static void Apply(Window window)
    {
        window.FontSize = 21; window.FontFamily = SettingsSkin.Body; window.FontWeight = FontWeights.Bold;
        window.Foreground = SettingsSkin.Cream; window.UseLayoutRounding = true; window.SnapsToDevicePixels = true;
        // Each implicit style is based on the application's style for that type, when one exists,
        // so app-level setters still apply. With no base, TryFindResource yields null and the
        // style stands alone.
        foreach (var type in new[] { typeof(TextBox), typeof(ComboBox), typeof(CheckBox), typeof(ScrollViewer) })
        {
            var baseStyle = Application.Current.TryFindResource(type) as Style;
            var style = new Style(type, baseStyle);
            style.Setters.Add(new Setter(FrameworkElement.UseLayoutRoundingProperty, true));
            style.Setters.Add(new Setter(UIElement.SnapsToDevicePixelsProperty, true));
            if (type == typeof(TextBox) || type == typeof(ComboBox))
            {
                style.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(1)));
                style.Setters.Add(new Setter(Control.FontSizeProperty, 20.0));
            }
            // Keying by type makes this an implicit style for every control of that type in the
            // window.
            window.Resources[type] = style;
        }

        // 設定視窗的捲軸是固定 34 寬的獨立垂直軌。
        foreach (var part in new[] { "top", "bottom", "rail", "thumb" })
        {
            var image = Image("scroll_" + part + ".png");
            // Each image is copied whole at 96 DPI. Only the rail tiles, and it is stored under
            // scroll-track; the caps and thumb draw once.
            window.Resources["scroll-" + (part == "rail" ? "track" : part)] = CropBrush(image, new Int32Rect(0, 0, image.PixelWidth, image.PixelHeight), part == "rail");
        }
        var scrollStyle = new Style(typeof(ScrollBar), Application.Current.TryFindResource(typeof(ScrollBar)) as Style);
        scrollStyle.Setters.Add(new Setter(FrameworkElement.WidthProperty, 34.0));
        // The rows reserve 39 and 42 units for the caps. IsDirectionReversed puts the minimum at
        // the top of the vertical track, and the thumb keeps a fixed 82-unit height.
        scrollStyle.Setters.Add(new Setter(Control.TemplateProperty, (ControlTemplate)XamlReader.Parse("<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='{x:Type ScrollBar}'>" +
                "<Grid><Grid.RowDefinitions><RowDefinition Height='39'/><RowDefinition Height='*'/><RowDefinition Height='42'/></Grid.RowDefinitions>" +
                "<RepeatButton Command='{x:Static ScrollBar.LineUpCommand}'><RepeatButton.Template><ControlTemplate TargetType='{x:Type RepeatButton}'><Border Background='{DynamicResource scroll-top}'/></ControlTemplate></RepeatButton.Template></RepeatButton>" +
                "<Border Grid.Row='1' Background='{DynamicResource scroll-track}'/><Track x:Name='PART_Track' Grid.Row='1' Orientation='Vertical' IsDirectionReversed='True'><Track.DecreaseRepeatButton><RepeatButton Style='{DynamicResource ScrollStep}' Command='{x:Static ScrollBar.PageUpCommand}'/></Track.DecreaseRepeatButton>" +
                "<Track.Thumb><Thumb MinHeight='82'><Thumb.Template><ControlTemplate TargetType='{x:Type Thumb}'><Border Height='82' VerticalAlignment='Center' Background='{DynamicResource scroll-thumb}'/></ControlTemplate></Thumb.Template></Thumb></Track.Thumb>" +
                "<Track.IncreaseRepeatButton><RepeatButton Style='{DynamicResource ScrollStep}' Command='{x:Static ScrollBar.PageDownCommand}'/></Track.IncreaseRepeatButton></Track>" +
                "<RepeatButton Grid.Row='2' Command='{x:Static ScrollBar.LineDownCommand}'><RepeatButton.Template><ControlTemplate TargetType='{x:Type RepeatButton}'><Border Background='{DynamicResource scroll-bottom}'/></ControlTemplate></RepeatButton.Template></RepeatButton></Grid></ControlTemplate>")));
        window.Resources[typeof(ScrollBar)] = scrollStyle;

        // The image resources the button template needs go into the same window dictionary as its
        // style.
        window.Resources[typeof(Button)] = GoldButtonStyle(window.Resources);
    }

    /// <summary>
    /// Registers left, right and middle images for four roles in the given dictionary, then builds
    /// a Button style that draws the secondary role by default. Setting Tag to "Primary", "Wide" or
    /// "Dark" switches the images; any other Tag stays secondary.
    /// </summary>
    public static Style GoldButtonStyle(ResourceDictionary resources, bool fullWidthText = false)
    {
        foreach (var role in new[] { "primary", "secondary", "wide", "dark" })
        {
            resources["Button-" + role + "-left"] = SettingsSkin.Image("button-" + role + "-left");
            resources["Button-" + role + "-right"] = SettingsSkin.Image("button-" + role + "-right");
            resources["Button-" + role + "-middle"] = SettingsSkin.Tile("button-" + role + "-middle", 0, 0);
        }

        // Without fullWidthText, the label sits in a clipping grid with a -2000 margin. Long text
        // is then clipped between the end caps and does not widen the button. With fullWidthText,
        // the label overlays the whole surface.
        string label = "<ContentPresenter x:Name='Label' Margin='{TemplateBinding Padding}' HorizontalAlignment='Center' VerticalAlignment='Center'/>";
        string xaml = "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' " +
            "xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='{x:Type Button}'>" +
            "<Grid x:Name='Surface' Background='Transparent'><Border x:Name='M' Margin='40,0' Background='{DynamicResource Button-secondary-middle}'/><DockPanel" +
            (fullWidthText ? " LastChildFill='False'" : "") + "><Image x:Name='L' DockPanel.Dock='Left' Stretch='None' Source='{DynamicResource Button-secondary-left}'/>" +
            "<Image x:Name='R' DockPanel.Dock='Right' Stretch='None' Source='{DynamicResource Button-secondary-right}'/>" +
            (fullWidthText ? "" : "<Grid ClipToBounds='True'><Grid Margin='-2000,0'>" + label + "</Grid></Grid>") +
            "</DockPanel>" + (fullWidthText ? label : "") + "</Grid><ControlTemplate.Triggers>";
        // For example, Tag "Wide" points L, R and M at Button-wide-left, Button-wide-right and
        // Button-wide-middle.
        foreach (var (tag, role) in new[] { ("Primary", "primary"), ("Wide", "wide"), ("Dark", "dark") })
            xaml += "<Trigger Property='Tag' Value='" + tag + "'><Setter TargetName='L' Property='Source' Value='{DynamicResource Button-" + role +
                "-left}'/><Setter TargetName='R' Property='Source' Value='{DynamicResource Button-" + role +
                "-right}'/><Setter TargetName='M' Property='Background' Value='{DynamicResource Button-" + role + "-middle}'/></Trigger>";
        // Hover lightens the text, keyboard focus adds a glow, pressing dims the surface to 0.8
        // and disabling dims it to 0.4.
        xaml += "<Trigger Property='IsMouseOver' Value='True'><Setter Property='Foreground' Value='#FFF7DB'/></Trigger>" +
            "<Trigger Property='IsKeyboardFocused' Value='True'><Setter TargetName='Surface' Property='Effect'><Setter.Value><DropShadowEffect Color='#F5DC9B' BlurRadius='10' ShadowDepth='0' Opacity='0.8'/></Setter.Value></Setter></Trigger>" +
            "<Trigger Property='IsPressed' Value='True'><Setter TargetName='Surface' Property='Opacity' Value='0.8'/></Trigger>" +
            "<Trigger Property='IsEnabled' Value='False'><Setter TargetName='Surface' Property='Opacity' Value='0.4'/></Trigger></ControlTemplate.Triggers></ControlTemplate>";
        var baseStyle = Application.Current.TryFindResource(typeof(Button)) as Style;
        var style = new Style(typeof(Button), baseStyle);
        // MinHeight and Padding are reset so the template's images, not a base style, set the
        // button's size.
        style.Setters.Add(new Setter(FrameworkElement.MinHeightProperty, 0.0));
        style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(0))); style.Setters.Add(new Setter(Control.FontFamilyProperty, SettingsSkin.Heading));
        style.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.Black)); style.Setters.Add(new Setter(Control.FontSizeProperty, 24.0));
        style.Setters.Add(new Setter(Control.ForegroundProperty, SettingsSkin.ButtonGold));
        style.Setters.Add(new Setter(Control.TemplateProperty, (ControlTemplate)XamlReader.Parse(xaml)));
        return style;
    }
}
