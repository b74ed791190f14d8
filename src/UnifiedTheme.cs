/*
 * Builds the shared look of the WPF windows and tracks update-check results for the main screen.
 * UnifiedTheme crops artwork from skin images into tiled metal backgrounds, opacity masks and
 * nine-piece button brushes. OverlayFrame lays phase-aligned backing strips on the main canvas,
 * then a frame grid above them, so the tiled metal lines up across neighbouring pieces.
 * InstallButtons stores eighteen brushes and an implicit Button style that refers to them by key.
 * UpdateStatus is an immutable snapshot of one check, turned into display text. MainUpdateEntry
 * covers the baked-in old buttons on the canvas with a faded patch and adds the update button.
 */
namespace LineageStatusMonitor;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

/// <summary>全程式共用的金屬框架與按鈕材質。</summary>
public static class UnifiedTheme
{
    /// <summary>金色標題距上緣 20 像素。</summary>
    public const int TitleTop = 20;

    /// <summary>
    /// Coordinates are pixels in the source image returned by Skin.Image; the result is a view of
    /// that region, not a scaled copy.
    /// </summary>
    private static BitmapSource Crop(string file, int x, int y, int w, int h)
    {
        return new CroppedBitmap(Skin.Image(file), new Int32Rect(x, y, w, h));
    }

    /// <summary>視窗與列表共用的暗色金屬底板。</summary>
    public static Brush Background
    {
        get
        {
            // Each read builds a new brush. Absolute viewport units keep every tile at the slice's
            // 480x70 pixel size, whatever the size of the painted element.
            return new ImageBrush(Crop("plate_monitor.png", 80, 520, 480, 70))
            {
                TileMode = TileMode.Tile,
                ViewportUnits = BrushMappingMode.Absolute,
                Viewport = new Rect(0, 0, 480, 70),
            };
        }
    }

    /// <summary>主畫面畫布專用底板：依畫布位置對齊相位重複同一片暗色金屬，避免相鄰元件的磚面錯位。</summary>
    public static Brush CanvasBackground(double left, double top)
    {
        // FlipXY mirrors every other tile, so the pattern repeats every 960x140 pixels, twice the
        // tile size. Shifting the viewport by the element's canvas position modulo that period
        // puts every element on one canvas-wide grid. For example, left 1000 gives a viewport x of
        // -40, so the tile seam lands at canvas x 960, the same place a neighbour starting at 0
        // would have it.
        return new ImageBrush(Crop("plate_monitor.png", 80, 520, 480, 70))
        {
            TileMode = TileMode.FlipXY,
            ViewportUnits = BrushMappingMode.Absolute,
            Viewport = new Rect(-(left % 960), -(top % 140), 480, 70),
        };
    }

    /// <summary>
    /// Stops sit at 0, start, 1-end and 1, as fractions of the element size. For example, width 36
    /// with a 6-pixel right fade gives end 0.167: opaque up to 0.833, then fading to transparent at
    /// the edge. A zero fraction makes that outer stop black, so the edge stays opaque. Freezing
    /// makes the brush immutable.
    /// </summary>
    private static Brush Ramp(bool horizontal, double start, double end)
    {
        var b = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = horizontal ? new Point(1, 0) : new Point(0, 1) };
        b.GradientStops.Add(new GradientStop(start > 0 ? Colors.Transparent : Colors.Black, 0));
        b.GradientStops.Add(new GradientStop(Colors.Black, start));
        b.GradientStops.Add(new GradientStop(Colors.Black, 1 - end));
        b.GradientStops.Add(new GradientStop(end > 0 ? Colors.Transparent : Colors.Black, 1));
        b.Freeze();
        return b;
    }

    /// <summary>為全域重疊框架補一層與畫布同相位的不透明底板。</summary>
    public static FrameworkElement AddBacking(Canvas canvas, double x, double y, double w, double h, Thickness fade, string tag)
    {
        // An element has only one OpacityMask, so the horizontal fade goes on the inner border and
        // the vertical fade on the outer one. The two masks multiply to fade on both axes.
        var inner = new Border { Width = w, Height = h, Background = CanvasBackground(x, y), IsHitTestVisible = false };
        if (fade.Left > 0 || fade.Right > 0) inner.OpacityMask = Ramp(true, fade.Left / w, fade.Right / w);
        var body = new Border { Width = w, Height = h, Child = inner, IsHitTestVisible = false, Tag = tag };
        if (fade.Top > 0 || fade.Bottom > 0) body.OpacityMask = Ramp(false, fade.Top / h, fade.Bottom / h);
        Canvas.SetLeft(body, x);
        Canvas.SetTop(body, y);
        // The strip is added to the canvas at call time. OverlayFrame calls this before adding its
        // frame, so without a ZIndex the frame paints on top of it.
        canvas.Children.Add(body);
        return body;
    }

    private static void Edge(Grid g, BitmapSource image, double width, double height,
        HorizontalAlignment ha, VerticalAlignment va, Thickness margin)
    {
        // 框圖其餘內容透明，因此讓按鈕與文字完整顯示。
        g.Children.Add(new Image
        {
            Source = image, Stretch = Stretch.Fill, Width = width, Height = height,
            HorizontalAlignment = ha, VerticalAlignment = va, Margin = margin, IsHitTestVisible = false,
        });
    }

    /// <summary>建立全部頁面的共用視窗框、標題與內容區。</summary>
    public static Grid Frame(UIElement? content, bool outer = false, string? title = null)
        => Frame(content, outer, title, false);

    /// <summary>
    /// Adds the skin first, then content, then any standalone title. That order decides the child
    /// order, so a later child draws over the earlier ones.
    /// </summary>
    private static Grid Frame(UIElement? content, bool outer, string? title, bool mainCanvas)
    {
        var g = new Grid { Background = Background, UseLayoutRounding = true };
        bool built = false;
        // AddInner reports whether it drew the title itself. On the outer path, built stays false,
        // so a non-empty title always gets the standalone decoration below.
        if (outer) MainFrameSkin.AddOuter(g, mainCanvas); else built = MainFrameSkin.AddInner(g, title);
        if (content != null)
        {
            // The content border's margin keeps content inside the frame art. The outer frame
            // leaves wide side margins; the inner frame leaves an 80-pixel band at the top for the
            // title.
            g.Children.Add(new Border
            {
                Margin = outer
                    ? new Thickness(90, 22, 90, 30)
                    : new Thickness(38, 80, 38, 26), Child = content,
            });
        }
        if (!string.IsNullOrEmpty(title) && !built)
        {
            // 未由內框建立標題時，另加獨立標題裝飾。
            g.Children.Add(new Border
            {
                Height = 52, Margin = new Thickness(110, 11, 110, 0),
                VerticalAlignment = VerticalAlignment.Top,
                Child = PanelTitle.Create(title!), IsHitTestVisible = false,
            });
        }
        return g;
    }

    /// <summary>帶裝飾外框與標題的小面板。</summary>
    public static FrameworkElement Section(string title, UIElement content)
        => Frame(content, false, title);

    /// <summary>直接嵌入主畫面畫布的共用框架。</summary>
    public static Grid OverlayFrame(Canvas canvas, int x, int y, int width, int height, string title,
        bool outer = false, bool compact = false, int screenshotFooter = 0)
    {
        // The main-canvas variant of the outer skin is chosen only when the frame is outer and
        // exactly Skin.DesignWidth by Skin.DesignHeight.
        var frame = Frame(null, outer, title, outer && width == Skin.DesignWidth && height == Skin.DesignHeight);
        // The frame draws no background of its own and takes no clicks, so the backing strips stay
        // visible and canvas controls under it still get input.
        frame.Background = Brushes.Transparent;
        frame.IsHitTestVisible = false;
        frame.Width = width;
        frame.Height = height;

        if (outer)
        {
            // The clipped backing is added before the frame. ZIndex 1000 then lifts the frame
            // above the backing and other default-ZIndex children.
            var backing = new Border
            {
                Width = width, Height = height,
                Background = CanvasBackground(x, y),
                Clip = OuterFrameTheme.BakedBorderMask(width, height, screenshotFooter),
                IsHitTestVisible = false, Tag = "FrameBacking:outer"
            };
            Canvas.SetLeft(backing, x);
            Canvas.SetTop(backing, y);
            canvas.Children.Add(backing);
            Panel.SetZIndex(frame, 1000);
            // Extra strips are added only at the full design size: a 36-pixel left column, a
            // 30-pixel right column over the top 230 rows, a 44-pixel right column below that, and
            // two small tab pieces whose inner edges fade.
            if (width == Skin.DesignWidth && height == Skin.DesignHeight)
            {
                AddBacking(canvas, x, y, 36, height,
                    new Thickness(0), "FrameBacking:outer-left");
                AddBacking(canvas, x + width - 30,
                    y, 30,
                    230,
                    new Thickness(0), "FrameBacking:outer-right-header");
                AddBacking(canvas, x + width - 44,
                    y + 230,
                    44,
                    height - 230,
                    new Thickness(0), "FrameBacking:outer-right");
                AddBacking(canvas, x + 36, y + 150, 14, 80, new Thickness(0, 6, 4, 0), "FrameBacking:tab-left");
                AddBacking(canvas, x + 50, y + 148, 24, 16, new Thickness(0, 0, 4, 0), "FrameBacking:tab-left-head");
            }
        }
        else
        {
            // Inner frames get four border strips (top 92, sides 36, bottom 28). Each fades over 6
            // pixels toward the interior, so the metal blends into what lies inside the frame.
            AddBacking(canvas, x, y, width, 92, new Thickness(0, 0, 0, 6), "FrameBacking:inner-top");
            AddBacking(canvas, x, y, 36, height, new Thickness(0, 0, 6, 0), "FrameBacking:inner-left");
            AddBacking(canvas, x + width - 36, y, 36, height, new Thickness(6, 0, 0, 0), "FrameBacking:inner-right");
            AddBacking(canvas, x, y + height - 28, width, 28, new Thickness(0, 6, 0, 0), "FrameBacking:inner-bottom");
        }

        Canvas.SetLeft(frame, x);
        Canvas.SetTop(frame, y);
        canvas.Children.Add(frame);
        if (!outer)
        {
            // Tells the skin whether the frame reaches the left bound (x at most 31) or the right
            // bound (right edge at least 1409) of the canvas.
            MainFrameSkin.UseOuterEdgeCorners(frame, x <= 31,
                x + width >= 1409);
        }
        return frame;
    }

    /// <summary>內容過長的區域使用垂直捲動，不產生外層框的塊狀斷裂。</summary>
    public static ScrollViewer Scroll(UIElement content)
        => new()
        {
            Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Padding = new Thickness(4, 10, 12, 8),
        };

    /// <summary>左側設定分頁：獨立圖示與標題文字。</summary>
    public static StackPanel TabHeader(string title, int icon)
    {
        var p = new StackPanel { Orientation = Orientation.Horizontal };
        // Source x offsets of the three icons in the reference image. Icon must be 0, 1 or 2, or
        // the lookup throws IndexOutOfRangeException.
        int[] x = { 96, 397, 673 };
        p.Children.Add(new Image
        {
            Source = Crop("settings-reference.png", x[icon], 77, 40, 40),
            Width = 30, Height = 30, Margin = new Thickness(0, 0, 12, 0),
        });
        p.Children.Add(new TextBlock
        {
            Text = title, FontSize = 20, VerticalAlignment = VerticalAlignment.Center,
        });
        return p;
    }

    /// <summary>提供給 Button 自動套用的 9 片資產與全域外觀。</summary>
    public static void InstallButtons(ResourceDictionary resources)
    {
        // 從按鈕素材裁切 9 片按鈕皮。
        foreach (var primary in new[] { false, true })
        {
            // Primary and secondary artwork sit side by side in one image, sharing the same row
            // and a 49-pixel height.
            int sx = primary ? 7 : 193;
            int sw = primary ? 174 : 137;
            const int sy = 4;
            const int sh = 49;
            var sourcePath = Skin.UiPath("unified-buttons.png");
            // The cropped region goes through TransparentExterior, then Soften, before slicing.
            var source = UiPalette.Soften(ButtonArtwork.TransparentExterior(new CroppedBitmap(UiPalette.LoadOriginal(sourcePath, true), new Int32Rect(sx, sy, sw, sh)), true, true), sourcePath);
            // These set up a nine-slice with 10-pixel side columns and 6-pixel top and bottom
            // rows. For primary, sw 174 gives column starts 0, 10, 164 with widths 10, 154, 10. Sh
            // 49 gives row starts 0, 6, 43 with heights 6, 37, 6.
            int[] dx = { 0, 10, sw - 10 };
            int[] dy = { 0, 6, sh - 6 };
            int[] hs = { 10, sw - 20, 10 };
            int[] vs = { 6, sh - 12, 6 };
            for (int r = 0; r < 3; r++)
            for (int c = 0; c < 3; c++)
            {
                // The center piece comes from a narrow 7-pixel strip at x 28, inset 8 pixels from
                // the top and bottom, not from the full middle cell. Fill stretching then spreads
                // it across the button.
                var piece = r == 1 && c == 1
                    ? new CroppedBitmap(source, new Int32Rect(28, 8, 7, sh - 16))
                    : new CroppedBitmap(source, new Int32Rect(dx[c], dy[r], hs[c], vs[r]));
                // Keys run Primary00 to Primary22 and Secondary00 to Secondary22. They must match
                // the DynamicResource names the template builds.
                resources[(primary ? "Primary" : "Secondary") + r + c] = new ImageBrush(piece) { Stretch = Stretch.Fill };
            }
        }

        string Template()
        {
            string xaml = "<Style xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='{x:Type Button}'>" +
                "<Setter Property='Foreground' Value='#F1E2BE'/><Setter Property='MinHeight' Value='44'/><Setter Property='Padding' Value='18,9'/>" +
                "<Setter Property='Cursor' Value='Hand'/><Setter Property='Template'><Setter.Value><ControlTemplate TargetType='{x:Type Button}'>" +
                "<Grid x:Name='Surface'><Grid.ColumnDefinitions><ColumnDefinition Width='10'/><ColumnDefinition Width='*'/><ColumnDefinition Width='10'/></Grid.ColumnDefinitions>" +
                "<Grid.RowDefinitions><RowDefinition Height='6'/><RowDefinition Height='*'/><RowDefinition Height='6'/></Grid.RowDefinitions>";
            // Every cell starts with the secondary brush. Only the Tag="Primary" trigger below
            // swaps all nine to primary.
            for (int r = 0; r < 3; r++)
            for (int c = 0; c < 3; c++) xaml += $"<Border x:Name='P{r}{c}' Grid.Row='{r}' Grid.Column='{c}' Background='{{DynamicResource Secondary{r}{c}}}'/>";
            xaml += "<ContentPresenter Grid.RowSpan='3' Grid.ColumnSpan='3' Margin='{TemplateBinding Padding}' HorizontalAlignment='Center' VerticalAlignment='Center'/></Grid>" +
                "<ControlTemplate.Triggers><Trigger Property='IsMouseOver' Value='True'><Setter Property='Foreground' Value='#FFF7DB'/></Trigger>" +
                "<Trigger Property='IsPressed' Value='True'><Setter TargetName='Surface' Property='Opacity' Value='0.8'/></Trigger>" +
                "<Trigger Property='IsEnabled' Value='False'><Setter TargetName='Surface' Property='Opacity' Value='0.4'/></Trigger>" +
                "<Trigger Property='Tag' Value='Primary'>";
            for (int r = 0; r < 3; r++)
            for (int c = 0; c < 3; c++) xaml += $"<Setter TargetName='P{r}{c}' Property='Background' Value='{{DynamicResource Primary{r}{c}}}'/>";
            xaml += "</Trigger></ControlTemplate.Triggers></ControlTemplate></Setter.Value></Setter></Style>";
            return xaml;
        }
        // Storing the style under typeof(Button) makes it the implicit style for every Button that
        // resolves this dictionary. DynamicResource resolves the brushes when the template is
        // applied.
        resources[typeof(Button)] = (Style)System.Windows.Markup.XamlReader.Parse(Template());
    }
}

/// <summary>
/// 更新檢查的結果。<see cref="Release"/> 在檢查失敗時保留 null；
/// 不可假造可下載版本。
/// </summary>
public sealed class UpdateStatus
{
    public UpdateState State { get; private set; }
    public ReleaseManifest? Release { get; private set; }
    public string? Error { get; private set; }

    /// <summary>
    /// Keeps the previous Release, so LatestText still shows the last known version during a
    /// recheck. Error is dropped.
    /// </summary>
    public UpdateStatus Checking()
        => new() { State = UpdateState.Checking, Release = Release };

    public static UpdateStatus Failed(string error)
        => new() { State = UpdateState.Failed, Error = error };

    public static UpdateStatus From(ReleaseManifest release, Version current)
    {
        // The result comes from Version comparison operators. A normalized release above the
        // running version gives Newer, equal gives Same, and lower gives LocalNewer.
        var latest = UpdateChecker.NormalizeVersion(release.Version);
        return new()
        {
            Release = release,
            State = latest > current ? UpdateState.Newer
                : latest == current ? UpdateState.Same : UpdateState.LocalNewer,
        };
    }

    // 主畫面更新面板的主要數字欄位；檢查中與失敗時保持空白，不能顯示
    // 未取得的遠端版本。
    public string LatestText => Release is null
        ? (State == UpdateState.Checking ? "檢查中…" : "—")
        : $"v{Release.Version}";

    /// <summary>
    /// Switch arms are tried in order, so the guarded Same arm for local releases must stay before
    /// the plain Same arm.
    /// </summary>
    public string StateText => State switch
    {
        UpdateState.Checking => "正在檢查最新版本…",
        UpdateState.Newer => "有新版可下載",
        UpdateState.Same when Release?.IsLocal == true => "有修正更新可套用",
        UpdateState.Same => "已是最新版",
        UpdateState.LocalNewer => "本機版本較新",
        UpdateState.NotConfigured => "尚未設定更新來源",
        UpdateState.Failed => $"無法檢查更新{(string.IsNullOrEmpty(Error) ? "" : "：" + Error)}",
        _ => "尚未檢查",
    };

    /// <summary>
    /// Release! is reached only when Notes is not blank, and that can only be true when Release is
    /// not null.
    /// </summary>
    public string NotesText => string.IsNullOrWhiteSpace(Release?.Notes) ? "（沒有版本說明）" : Release!.Notes.Trim();

    /// <summary>
    /// Setters are private, so these shared instances cannot be changed by callers.
    /// </summary>
    public static readonly UpdateStatus NotChecked = new() { State = UpdateState.Idle };
    public static readonly UpdateStatus NotConfigured = new() { State = UpdateState.NotConfigured };
}

/// <summary>主畫面的檢查更新入口。</summary>
public static class MainUpdateEntry
{
    // 主畫面畫布上更新按鈕的位置與大小。
    public static readonly System.Windows.Int32Rect Area = new(1222, 981, 120, 46);
    // 覆蓋舊按鈕底圖的區域。
    public static readonly System.Windows.Int32Rect BakedButtons = new(1158, 968, 246, 64);
    // 底圖裁切來源的橫向起點。
    public const int PatchSourceX = 912;

    /// <summary>
    /// Optionally patches over the baked button art, then adds the update button and the other two
    /// entries to the same canvas.
    /// </summary>
    public static System.Windows.Controls.Button Add(System.Windows.Controls.Canvas canvas, string? plate, Action open)
    {
        if (plate != null)
        {
            // 以底圖裁切片覆蓋舊按鈕位置，邊緣淡出。
            var baked = BakedButtons;
            // Copies the plate strip at PatchSourceX with the same row and size as BakedButtons.
            // Horizontal fades of 10 pixels on the left and 4 on the right soften the patch seams.
            var image = new System.Windows.Controls.Image
            {
                Source = new System.Windows.Media.Imaging.CroppedBitmap(Skin.Image(plate), new System.Windows.Int32Rect(PatchSourceX, baked.Y, baked.Width, baked.Height)),
                Width = baked.Width, Height = baked.Height, Stretch = System.Windows.Media.Stretch.None, IsHitTestVisible = false,
                Tag = "MainUpdateEntryPatch", OpacityMask = Fade(true, 10.0 / baked.Width, 4.0 / baked.Width),
            };
            // The wrapping border adds a 4-pixel bottom fade, since one element holds only one
            // mask.
            var patch = new System.Windows.Controls.Border
            {
                Child = image, Width = baked.Width, Height = baked.Height, IsHitTestVisible = false,
                OpacityMask = Fade(false, 0, 4.0 / baked.Height),
            };
            System.Windows.Controls.Canvas.SetLeft(patch, baked.X);
            System.Windows.Controls.Canvas.SetTop(patch, baked.Y);
            canvas.Children.Add(patch);
        }

        var b = new System.Windows.Controls.Button { Content = "檢查更新", ToolTip = "開啟版本與檔案更新" };
        // The handler ignores sender and arguments and just calls the supplied delegate.
        b.Click += (s, e) => open();
        MainFrameSkin.Gold(b, Area.X, Area.Y, Area.Width, Area.Height, false, 18, true);
        // Assigned after Gold, so this replaces any Tag that call set.
        b.Tag = "MainUpdateEntry";
        canvas.Children.Add(b);
        // These entries are added after the update button, so they come later in the canvas child
        // order.
        GuildEmblemAdEntry.Add(canvas);
        UserGuideEntry.Add(canvas);
        return b;
    }

    // 漸層遮罩：起點一端淡入，終點一端依比例淡出。
    private static System.Windows.Media.Brush Fade(bool horizontal, double start, double end)
    {
        // Unlike Ramp, the first stop is always transparent, even when start is zero.
        var b = new System.Windows.Media.LinearGradientBrush { StartPoint = new System.Windows.Point(0, 0) };
        b.EndPoint = horizontal ? new System.Windows.Point(1, 0) : new System.Windows.Point(0, 1);
        b.GradientStops.Add(new System.Windows.Media.GradientStop(System.Windows.Media.Colors.Transparent, 0));
        b.GradientStops.Add(new System.Windows.Media.GradientStop(System.Windows.Media.Colors.Black, start));
        b.GradientStops.Add(new System.Windows.Media.GradientStop(System.Windows.Media.Colors.Black, 1 - end));
        b.GradientStops.Add(new System.Windows.Media.GradientStop(end > 0 ? System.Windows.Media.Colors.Transparent : System.Windows.Media.Colors.Black, 1));
        b.Freeze();
        return b;
    }
}
