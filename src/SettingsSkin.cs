/*
 * Builds the settings window's framed look from fixed-size PNG pieces. Image loads and caches each
 * asset, Tile turns one into a frozen repeating brush, and Fixed and Strip wrap assets in
 * non-hit-testable elements that carry a z-index and a Tag. ApplyOuter dresses the outer frame
 * with header, rail and footer strips plus four corner images. AddTitled dresses a titled panel
 * with the piece set chosen from the Skins table by title. The remaining helpers apply lettering
 * crops to check boxes and build the shared text styles, brushes and drop shadow.
 */
namespace LineageStatusMonitor;

using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

/// <summary>Settings art as separately measured layers.</summary>
public static class SettingsSkin
{
    /// <summary>The original frame sprites are constructed, not stretched.</summary>
    public const int CaptionHeight = 45;
    /// <summary>
    /// Equals the three header strips that ApplyOuter stacks: 22 + 59 + 14.
    /// </summary>
    public const int HeaderHeight = 95;   // source parchment includes plain margins
    public const int Rail = 50;
    public const int CornerTop = 515;     // crown + panel face
    public const int CornerBottom = 226;  // face + foot
    public const int CornerWide = 108;
    public const int CornerFoot = 68;
    /// <summary>
    /// Equals the stacked footer strips 6 + 63 + 33; ApplyOuter uses the literal 96 (63 + 33) as
    /// the top strip's bottom margin.
    /// </summary>
    public const int FooterTop = 102;
    public const int FooterTopHeight = 6;
    public const int FooterMiddleHeight = 63;
    public const int FooterBottomHeight = 33;
    public const int TitleBand = 70;      // solid frame of every sprite
    public const int TitleTail = 112;     // gem tip and its lower frame
    public const int TitleLeft = 135;     // border/tip + optical text inset
    public const int TitleText = 375;     // sheet start of the display lettering
    public const int TitleCenter = 328;
    public const int TitleRight = 510;    // border/tip + optical inset
    public const int InnerLeft = 35;
    public const int InnerRight = 36;
    public const int InnerBottom = 20;
    public const int InnerBottomLeftHeight = 28;
    public const int InnerBottomLeft = 90;
    public const int InnerBottomRight = 98;
    public const int TitleGlyphLeft = 141;
    public const int TitleGlyphTop = 31;
    public const int TitleTextLeft = 180;
    public const int TitleTextTop = 19;
    /// <summary>
    /// A comma-separated family is a fallback list: WPF tries each name in turn for glyphs that the
    /// earlier font lacks.
    /// </summary>
    public static readonly FontFamily Heading = new("Noto Serif TC, PMingLiU");
    public static readonly FontFamily Body = new("Microsoft JhengHei");
    /// <summary>
    /// Each brush is frozen by Frozen, so one shared instance can serve any element.
    /// </summary>
    public static readonly Brush White = Frozen(Color.FromRgb(250, 251, 251));
    public static readonly Brush Cream = Frozen(Color.FromRgb(254, 250, 180));
    public static readonly Brush TitleGold = Frozen(Color.FromRgb(246, 242, 166));
    public static readonly Brush TabGold = Frozen(Color.FromRgb(245, 241, 171));
    public static readonly Brush TabIdle = Frozen(Color.FromRgb(237, 237, 238));
    public static readonly Brush ButtonGold = Frozen(Color.FromRgb(245, 243, 185));
    /// <summary>
    /// Cache of loaded bitmaps keyed by asset name; entries are never removed, so every later call
    /// for a name returns the same instance.
    /// </summary>
    static readonly Dictionary<string, BitmapSource> images = new();
    /// <summary>
    /// Maps a panel title to its art set: asset key prefix, fill band height, title run height,
    /// content tile origin, and whether the title is drawn as live text. The empty title uses the
    /// same pieces as the last entry but draws no text. Titles that are not listed fall back to
    /// Generic.
    /// </summary>
    static readonly Dictionary<string, FrameSkin> Skins = new()
    {
        ["監控與提醒"] = Skin("mu", 70, 112, 470, 338),
        ["選擇監控技能"] = Skin("ml", 77, 115, 850, 80),
        ["選擇監控項目"] = Skin("gen", 70, 112, 1120, 322, true),
        ["介面與音效設定"] = Skin("su", 73, 107, 250, 75),
        ["獨立倒數提醒"] = Skin("sl", 67, 102, 350, 189),
        [""] = Skin("it", 70, 112, 1120, 322),
        ["物品提醒設定"] = Skin("it", 70, 112, 1120, 322, true),
    };
    static readonly FrameSkin Generic = Skin("gen", 70, 112, 1120, 322, true);
    /// <summary>
    /// Band is the fill strip's height inside the title run; Tail is the run's height and the point
    /// where the side rails begin.
    /// </summary>
    sealed class FrameSkin { public string Key; public int Band, Tail; public double ContentX, ContentY; public bool FontTitle; }
    static Brush Frozen(Color color) { var brush = new SolidColorBrush(color); brush.Freeze(); return brush; }

    /// <summary>
    /// Checks the cache first; on a miss it builds the path under the app base directory's
    /// catalog/ui/settings-v3 folder, loads the file and stores the result.
    /// </summary>
    public static BitmapSource Image(string name)
    {
        if (images.TryGetValue(name, out var found)) return found;
        var path = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "catalog", "ui", "settings-v3", name + ".png");
        // Button assets take a separate pipeline, which is passed flags telling whether the name
        // contains "-left" and "-right"; for example button-wide-left passes true and false.
        found = name.StartsWith("button-primary-") || name.StartsWith("button-secondary-") || name.StartsWith("button-wide-") || name.StartsWith("button-dark-")
            ? UiPalette.Soften(ButtonArtwork.TransparentExterior(UiPalette.LoadOriginal(path, true), name.Contains("-left"), name.Contains("-right")), path)
            : UiPalette.Load(path, true);
        images[name] = found; return found;
    }

    /// <summary>Local art tiles across the measured opaque interior.</summary>
    public static ImageBrush Tile(string name, double originX = 0, double originY = 0)
    {
        var source = Image(name);
        var w = source.PixelWidth; var h = source.PixelHeight;
        // The viewport is one asset at its pixel size with Stretch.None, so the art repeats
        // unscaled, and the wrapped origin decides where tile edges fall.
        var brush = new ImageBrush(source)
        {
            Stretch = Stretch.None,
            TileMode = TileMode.Tile,
            ViewportUnits = BrushMappingMode.Absolute,
            Viewport = new Rect(Wrap(originX, w), Wrap(originY, h), w, h),
            AlignmentX = AlignmentX.Left,
            AlignmentY = AlignmentY.Top
        };
        brush.Freeze(); return brush;
    }

    /// <summary>
    /// Moves a tile origin into (-size, 0] so the first tile covers the element's leading edge
    /// while a tile boundary still lands on the origin. Example: origin 885 and size 100 give 885 %
    /// 100 = 85, then 85 - 100 = -15, so tiles start at -15, 85, and so on up to 885. Because C# %
    /// keeps the dividend's sign, a negative remainder is returned unchanged.
    /// </summary>
    static double Wrap(double origin, double size)
    {
        var value = origin % size;
        return value <= 0 ? value : value - size;
    }

    /// <summary>Draw art at its asset's frozen size.</summary>
    public static Image Fixed(string name, HorizontalAlignment h, VerticalAlignment v, Thickness margin, int z, string tag)
    {
        var source = Image(name);
        // Width and height are pinned to the bitmap's pixel size so layout never stretches the
        // art, and the Tag names the piece so it can be found and removed by prefix later.
        var image = new Image { Source = source, Stretch = Stretch.None, Width = source.PixelWidth, Height = source.PixelHeight, HorizontalAlignment = h, VerticalAlignment = v, Margin = margin, IsHitTestVisible = false, SnapsToDevicePixels = true, UseLayoutRounding = true, Tag = tag };
        Panel.SetZIndex(image, z); return image;
    }

    /// <summary>
    /// Passing NaN for width or height leaves that dimension to the alignment, so a Stretch strip
    /// spans its parent minus the margin.
    /// </summary>
    static Border Strip(string name, double width, double height, HorizontalAlignment h, VerticalAlignment v, Thickness margin, int z, string tag, double originX = 0, double originY = 0)
    {
        var border = new Border { Background = Tile(name, originX, originY), Width = width, Height = height, HorizontalAlignment = h, VerticalAlignment = v, Margin = margin, IsHitTestVisible = false, SnapsToDevicePixels = true, UseLayoutRounding = true, Tag = tag };
        Panel.SetZIndex(border, z); return border;
    }

    public static void ApplyOuter(SettingsFrame outer)
    {
        // Walks backwards so that removing a child does not shift the indices still to visit.
        // Convert.ToString turns a null Tag into an empty string, and the cast requires every
        // child to be a FrameworkElement.
        for (int i = outer.Children.Count - 1; i >= 0; i--)
        {
            var tag = Convert.ToString(((FrameworkElement)outer.Children[i]).Tag);
            // Only these two prefixes are removed; the pieces added below carry other tags, so a
            // second call adds another full set on top.
            if (tag.StartsWith("MainUiOuterEdge:") || tag.StartsWith("T13Decor:outer-")) outer.Children.RemoveAt(i);
        }
        outer.Tag = "SettingsOuterFrame";
        outer.Background = Tile("footer-middle");                 // local S1 interior
        var top = VerticalAlignment.Top; var bottom = VerticalAlignment.Bottom; var stretch = HorizontalAlignment.Stretch;
        // Header strips stack at tops 0, 22 and 81 with heights 22, 59 and 14, filling
        // HeaderHeight. They stop Rail from the left and CornerWide from the right, where the
        // corner images cover the ends.
        outer.Children.Add(Strip("header-top", double.NaN, 22, stretch, top, new(Rail, 0, CornerWide, 0), 10, "SettingsHeader:top"));
        outer.Children.Add(Strip("header-middle", double.NaN, 59, stretch, top, new(Rail, 22, CornerWide, 0), 10, "SettingsHeader:middle", 885));
        outer.Children.Add(Strip("header-bottom", double.NaN, 14, stretch, top, new(Rail, 81, CornerWide, 0), 10, "SettingsHeader:bottom"));
        // Side rails span the gap between the corner pieces, from CornerTop below the top edge to
        // CornerBottom above the bottom edge.
        outer.Children.Add(Strip("l1-left", Rail, double.NaN, HorizontalAlignment.Left, VerticalAlignment.Stretch, new(0, CornerTop, 0, CornerBottom), 10, "SettingsRail:left"));
        outer.Children.Add(Strip("l1-right", Rail, double.NaN, HorizontalAlignment.Right, VerticalAlignment.Stretch, new(0, CornerTop, 0, CornerBottom), 10, "SettingsRail:right"));
        // Footer strips stack upward from the bottom: the bottom strip sits at 0, the middle strip
        // above it at 33, and the top strip above that at 96.
        outer.Children.Add(Strip("footer-top", double.NaN, FooterTopHeight, stretch, bottom, new(CornerFoot, 0, CornerFoot, 96), 10, "SettingsFooter:top"));
        outer.Children.Add(Strip("footer-middle", double.NaN, FooterMiddleHeight, stretch, bottom, new(CornerFoot, 0, CornerFoot, FooterBottomHeight), 10, "SettingsFooter:middle", 404));
        outer.Children.Add(Strip("footer-bottom", double.NaN, FooterBottomHeight, stretch, bottom, new(CornerFoot, 0, CornerFoot, 0), 10, "SettingsFooter:bottom"));
        // Corners sit at z 100, above every strip at z 10, so strip ends hidden beneath them need
        // not line up.
        outer.Children.Add(Fixed("l1-top-left", HorizontalAlignment.Left, top, new(0, 0, 0, 0), 100, "T13Decor:settings-top-left"));
        outer.Children.Add(Fixed("l1-top-right", HorizontalAlignment.Right, top, new(0, 0, 0, 0), 100, "T13Decor:settings-top-right"));
        outer.Children.Add(Fixed("l1-bottom-left", HorizontalAlignment.Left, bottom, new(0, 0, 0, 0), 100, "T13Decor:settings-bottom-left"));
        outer.Children.Add(Fixed("l1-bottom-right", HorizontalAlignment.Right, bottom, new(0, 0, 0, 0), 100, "T13Decor:settings-bottom-right"));
    }

    static FrameSkin Skin(string key, int band, int tail, double x, double y, bool font = false) => new() { Key = key, Band = band, Tail = tail, ContentX = x, ContentY = y, FontTitle = font };
    /// <summary>
    /// A null title is looked up as the empty title, and an unlisted title returns Generic's tail
    /// of 112.
    /// </summary>
    public static int TailOf(string title) => Skins.TryGetValue(title ?? "", out var skin) ? skin.Tail : Generic.Tail;

    /// <summary>
    /// Each asset is named as the skin key plus a suffix, for example mu-fill, and laid over the
    /// panel as a title run, side rails, a bottom edge and corners.
    /// </summary>
    public static void AddTitled(SettingsFrame grid, string title)
    {
        if (!Skins.TryGetValue(title, out var skin)) skin = Generic;
        var pre = skin.Key + "-"; const VerticalAlignment top = VerticalAlignment.Top; const VerticalAlignment bottom = VerticalAlignment.Bottom;
        grid.Background = Tile(pre + "content", skin.ContentX, skin.ContentY);
        // The run is Tail high and ends 510 pixels from the right, where the separately placed
        // right piece begins; clipping keeps the stretched fill from drawing past that point.
        var titleRun = new Grid { HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = top, Height = skin.Tail, Margin = new(0, 0, 510, 0), ClipToBounds = true, IsHitTestVisible = false, Tag = "SettingsTitle:run" };
        // The fill starts at 510, after the left, text and center-left pieces, and is only Band
        // high, while the run itself is Tail high.
        titleRun.Children.Add(Strip(pre + "fill", double.NaN, skin.Band, HorizontalAlignment.Stretch, top, new(510, 0, 0, 0), 0, "SettingsTitle:fill"));
        titleRun.Children.Add(Fixed(pre + "left", HorizontalAlignment.Left, top, new(0, 0, 0, 0), 1, "T13Join:left"));
        titleRun.Children.Add(Fixed(pre + "text", HorizontalAlignment.Left, top, new(135, 0, 0, 0), 1, "SettingsTitle:text-zone"));
        titleRun.Children.Add(Fixed(pre + "center-left", HorizontalAlignment.Left, top, new(510, 0, 0, 0), 1, "T13Decor:title-center"));
        // Center-right is placed at 698; this offset, like the others here, is in pixels from the
        // run's left edge.
        titleRun.Children.Add(Fixed(pre + "center-right", HorizontalAlignment.Left, top, new(698, 0, 0, 0), 1, "SettingsTitle:center-right"));
        AutomationProperties.SetName(titleRun, title);
        // The run at z 21 sits below the right piece at 22 and the gem at 23, so both draw over
        // its clipped edge.
        Panel.SetZIndex(titleRun, 21);
        grid.Children.Add(titleRun); grid.Children.Add(Fixed(pre + "right", HorizontalAlignment.Right, top, new(0, 0, 0, 0), 22, "T13Join:right"));
        grid.Children.Add(Fixed(pre + "gem", HorizontalAlignment.Center, top, new(0, 0, 0, 0), 23, "SettingsTitle:gem"));
        // Both rails start under the title run at Tail. The left rail stops 28 above the bottom to
        // meet the bottom-left corner, and the right rail stops 20 above it.
        grid.Children.Add(Strip(pre + "rail-left", InnerLeft, double.NaN, HorizontalAlignment.Left, VerticalAlignment.Stretch, new(0, skin.Tail, 0, InnerBottomLeftHeight), 10, "T13TitleSide:left"));
        grid.Children.Add(Strip(pre + "rail-right", InnerRight, double.NaN, HorizontalAlignment.Right, VerticalAlignment.Stretch, new(0, skin.Tail, 0, InnerBottom), 10, "T13TitleSide:right"));
        grid.Children.Add(Strip(pre + "bottom", double.NaN, InnerBottom, HorizontalAlignment.Stretch, bottom, new(InnerBottomLeft, 0, InnerBottomRight, 0), 10, "SettingsInner:bottom"));
        grid.Children.Add(Fixed(pre + "bottom-left", HorizontalAlignment.Left, bottom, new(0, 0, 0, 0), 11, "SettingsInner:bottom-left"));
        grid.Children.Add(Fixed(pre + "bottom-right", HorizontalAlignment.Right, bottom, new(0, 0, 0, 0), 11, "SettingsInner:bottom-right"));
        // The minimum height fits the run, the bottom-left corner height and 40 more; with a tail
        // of 112 that is 112 + 28 + 40 = 180.
        grid.MinWidth = 773; grid.MinHeight = skin.Tail + InnerBottomLeftHeight + 40;
        AutomationProperties.SetName(grid, title);
        // Only skins marked FontTitle, Generic among them, draw the title as text; the empty title
        // never does.
        if (!skin.FontTitle || string.IsNullOrEmpty(title)) return;
        // A 20 by 20 outlined diamond is placed at the glyph offset beside the text and carries
        // the same shadow as the heading.
        var gem = new System.Windows.Shapes.Path { Data = Geometry.Parse("M10,1.5 L18.5,10 10,18.5 1.5,10Z"), Stroke = TitleGold, StrokeThickness = 3, Width = 20, Height = 20, Effect = Shadow(), Margin = new(TitleGlyphLeft, TitleGlyphTop, 0, 0) };
        // This single title is drawn at normal weight instead of HeadingText's black weight.
        var text = HeadingText(title, 29.5, TitleGold); if (title == "物品提醒設定") text.FontWeight = FontWeights.Normal; text.Margin = new(TitleTextLeft, TitleTextTop, 0, 0);
        foreach (FrameworkElement item in new FrameworkElement[] { gem, text })
        {
            item.HorizontalAlignment = HorizontalAlignment.Left; item.VerticalAlignment = top;
            // A z-index of 60 puts the live title above every frame piece added in this method.
            item.IsHitTestVisible = false; Panel.SetZIndex(item, 60); grid.Children.Add(item);
        }
    }

    /// <summary>
    /// Places a pre-rendered lettering image at (x, y) and sets the given text as its accessible
    /// name, since the image itself carries no text.
    /// </summary>
    public static Image Lettering(string name, string text, double x, double y)
    {
        var image = Fixed(name, HorizontalAlignment.Left, VerticalAlignment.Top, new(x, y, 0, 0), 0, "SettingsLettering:" + name);
        AutomationProperties.SetName(image, text);
        return image;
    }

    /// <summary>Use measured glyphs, but scale their document glyphs with the card.</summary>
    public static AdaptiveLettering Adaptive(string name, string text, double x, double y, double size, Brush fill, double lineHeight = 0) => new(name, text, size, fill, lineHeight) { Margin = new(x, y, 0, 0) };

    /// <summary>
    /// Stores the off and on box images as resources on the check box under fixed keys for resource
    /// lookup. It then positions the box and its label from crop coordinates measured against a
    /// shared origin.
    /// </summary>
    public static void CheckArt(CheckBox check, string off, string on, double cropX, double cropY, double labelX, double labelY, double originX, double originY)
    {
        var offArt = Image(off); var onArt = Image(on);
        check.Resources["SettingsControl-check-off"] = offArt; check.Resources["SettingsControl-check-on"] = onArt;
        double boxW = offArt.PixelWidth, boxH = offArt.PixelHeight;
        check.HorizontalAlignment = HorizontalAlignment.Left; check.VerticalAlignment = VerticalAlignment.Top;
        // The margin puts the box at its crop point relative to the container; for example, crop
        // 120 with origin 20 gives 100.
        check.Margin = new(cropX - originX, cropY - originY, 0, 0);
        // Left padding is the gap from the box's right edge to the label, less 14. Top padding
        // doubles the label's vertical offset and subtracts the box height beyond 30. Example:
        // labelX 160, cropX 100 and box width 30 give 16; a label 5 below cropY with box height 30
        // gives 10.
        check.Padding = new(labelX - cropX - boxW - 14, 2 * (labelY - cropY) - (boxH - 30), 0, 0);
    }

    /// <summary>A captured lettering crop is positionable disabled content.</summary>
    public static void Lettering(CheckBox check, string name)
    {
        // Resets Padding to zero, so any label offset set earlier by CheckArt is dropped.
        check.ContentTemplate = Label(name); check.Padding = new(0);
    }

    /// <summary>
    /// Image(name) is resolved once here, so every instance the template produces shows the same
    /// cached bitmap; sealing makes the template read-only.
    /// </summary>
    public static DataTemplate Label(string name)
    {
        var factory = new FrameworkElementFactory(typeof(Image));
        factory.SetValue(System.Windows.Controls.Image.SourceProperty, Image(name));
        factory.SetValue(System.Windows.Controls.Image.StretchProperty, Stretch.None);
        factory.SetValue(UIElement.SnapsToDevicePixelsProperty, true);
        var template = new DataTemplate { VisualTree = factory };
        template.Seal();
        return template;
    }

    /// <summary>
    /// Heading text uses black weight and the shared shadow.
    /// </summary>
    public static TextBlock HeadingText(string text, double size, Brush fill) => new()
    {
        Text = text, FontFamily = Heading, FontSize = size, FontWeight = FontWeights.Black, Foreground = fill, Effect = Shadow(), SnapsToDevicePixels = true
    };
    /// <summary>
    /// Body text is bold and wraps, with no shadow.
    /// </summary>
    public static TextBlock BodyText(string text, double size, Brush fill) => new()
    {
        Text = text, FontFamily = Body, FontSize = size, FontWeight = FontWeights.Bold, Foreground = fill, TextWrapping = TextWrapping.Wrap
    };
    /// <summary>
    /// Returns a new frozen shadow on each call, cast down and to the right of the element.
    /// </summary>
    public static DropShadowEffect Shadow()
    {
        var shadow = new DropShadowEffect { Color = Colors.Black, ShadowDepth = 2, Direction = 300, BlurRadius = 3, Opacity = 0.95 };
        shadow.Freeze(); return shadow;
    }
}
