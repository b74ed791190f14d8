/*
 * Builds the WPF frame decoration for the main window and its inner panels from the main-frame-v2
 * images. Outer strips, corners and columns go into a Grid; the tab frame, banner, logo and header
 * go onto a Canvas. Each element carries a Tag string, and UseOuterEdgeCorners and JoinFrameSides
 * find and restyle those tags, so AddInner must run before them on the same grid. Loaded and
 * pixel-built bitmaps are kept in static caches and reused across calls. A title band of any width
 * is made by picking, for each output column, one source column of a skin's band image, then
 * copying those columns into a new bitmap.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace LineageStatusMonitor;

public static class MainFrameSkin
{
    /// <summary>
    /// Used as the end inset of every strip and as the top margin of the two header rail bridges.
    /// </summary>
    const int JoinedRailTop = 100;
    const int OriginalBodyRailTop = 172;
    /// <summary>
    /// AddCenterBanner places the banner at canvas y 230, so the banner is cut off at this y: at
    /// most 758 rows are kept.
    /// </summary>
    public const int CenterBannerBottom = 988;
    /// <summary>
    /// Decoded images by name without folder or extension. The same instance is handed out to every
    /// caller.
    /// </summary>
    static readonly Dictionary<string, BitmapSource> images = [];
    /// <summary>
    /// Per-skin band data built by Band, keyed by "a" or "b".
    /// </summary>
    static readonly Dictionary<string, BandSource> bands = [];
    /// <summary>
    /// Finished title band bitmaps, keyed by skin, lettering flag and width.
    /// </summary>
    static readonly Dictionary<string, BitmapSource> composed = [];
    /// <summary>
    /// BGRA pixels of frame-source.png, 1448 pixels wide, so a pixel at (x, y) starts at (y * 1448
    /// + x) * 4.
    /// </summary>
    static byte[]? originalFramePixels;
    static BitmapSource? mirroredFacingCorner;
    static BitmapSource? tabJoints;
    static BitmapSource? leftTabColumn;
    static Style? goldStyle, actionTextStyle;
    static JsonElement? bandInfo;

    /// <summary>
    /// Loads and converts the frame source once. Callers index it with the fixed width 1448, which
    /// is why any other size throws InvalidDataException instead of reading wrong rows.
    /// </summary>
    static byte[] OriginalFramePixels()
    {
        if (originalFramePixels is not null) return originalFramePixels;
        var image = new FormatConvertedBitmap(UiPalette.LoadOriginal(Skin.UiPath("main-frame-v2/frame-source.png"), false), PixelFormats.Bgra32, null, 0);
        if (image.PixelWidth != 1448 || image.PixelHeight != 1086) throw new InvalidDataException("主框原圖尺寸不符。");
        var pixels = new byte[image.PixelWidth * image.PixelHeight * 4];
        image.CopyPixels(pixels, image.PixelWidth * 4, 0);
        return originalFramePixels = pixels;
    }

    /// <summary>
    /// Flips horizontally with a -1 x scale. Freezing makes the result immutable, so it can be
    /// cached and shared.
    /// </summary>
    static BitmapSource Mirror(BitmapSource source)
    {
        var mirrored = new TransformedBitmap(source, new ScaleTransform(-1, 1));
        mirrored.Freeze();
        return mirrored;
    }

    /// <summary>
    /// Builds the 30x24 piece that joins the left rail to the header. It copies the top 24 rows of
    /// the mirrored rail-right-b, whose pixel buffer is sized for a 30x150 image. Columns from x 12
    /// onward slide sideways by an amount that grows linearly from 0 at row 0 to shift at row 23.
    /// Pixels pushed past column 29 are dropped, and output pixels that nothing lands on stay
    /// transparent (all zero).
    /// </summary>
    static BitmapSource HeaderRailBridge(string leftSkin, string rightSkin)
    {
        var right = new FormatConvertedBitmap(Mirror(Image("rail-right-b")), PixelFormats.Bgra32, null, 0);
        var source = new byte[30 * 150 * 4]; right.CopyPixels(source, 30 * 4, 0);
        var output = new byte[30 * 24 * 4];
        // Skin a gives +2 and skin b gives -2. With +2 at row 23, x 12 goes to 14, leaving columns
        // 12 and 13 empty. With -2, x 12 goes to 10 and overwrites the unshifted pixel already
        // written there.
        var shift = (leftSkin == "a" ? 22 : 18) - 20;
        for (var y = 0; y < 24; y++)
            for (var x = 0; x < 30; x++)
            {
                var destination = x + (x >= 12 ? (int)Math.Round(shift * y / 23.0) : 0);
                if (destination is >= 0 and < 30)
                    Buffer.BlockCopy(source, (y * 30 + x) * 4, output, (y * 30 + destination) * 4, 4);
            }
        var result = BitmapSource.Create(30, 24, 96, 96, PixelFormats.Bgra32, null, output, 30 * 4);
        result.Freeze();
        return result;
    }

    /// <summary>
    /// Same idea for the right side, on the unmirrored rail, but the columns left of 18 move right
    /// by up to 2 for skin a. Skin b gives an unchanged copy of the top 24 rows.
    /// </summary>
    static BitmapSource RightHeaderRailBridge(string skin)
    {
        var right = new FormatConvertedBitmap(Image("rail-right-b"), PixelFormats.Bgra32, null, 0);
        var source = new byte[30 * 150 * 4]; right.CopyPixels(source, 30 * 4, 0);
        var output = new byte[30 * 24 * 4];
        var shift = skin == "a" ? 2 : 0;
        for (var y = 0; y < 24; y++)
            for (var x = 0; x < 30; x++)
            {
                // Shifted columns are written before x 18 onward, so any that land on 18 or 19 are
                // overwritten by the fixed part. With skin a, columns 0 and 1 are left transparent
                // at the bottom rows.
                var destination = x + (x < 18 ? (int)Math.Round(shift * y / 23.0) : 0);
                if (destination is >= 0 and < 30)
                    Buffer.BlockCopy(source, (y * 30 + x) * 4, output, (y * 30 + destination) * 4, 4);
            }
        var result = BitmapSource.Create(30, 24, 96, 96, PixelFormats.Bgra32, null, output, 30 * 4);
        result.Freeze();
        return result;
    }

    /// <summary>
    /// Restyles an inner frame already built by AddInner so its top joins the neighbouring panels.
    /// It swaps the top corners, moves and re-skins the side rails, and then adds rail bridges and
    /// title "tooth" pieces. The left side uses skin a when left is true and skin b otherwise; the
    /// right side uses b when right is true and a otherwise.
    /// </summary>
    static void JoinFrameSides(Grid frame, bool left, bool right)
    {
        var leftSkin = left ? "a" : "b";
        var rightSkin = right ? "b" : "a";
        // Removes bridges and title joins left by an earlier call first, so calling this again
        // does not stack duplicate overlays.
        foreach (var element in frame.Children.OfType<FrameworkElement>().Where(c => Convert.ToString(c.Tag)!.StartsWith("MainInnerTitleJoin:", StringComparison.Ordinal) || Convert.ToString(c.Tag)!.StartsWith("MainInnerHeaderRailBridge", StringComparison.Ordinal)).ToArray()) frame.Children.Remove(element);
        foreach (var element in frame.Children.OfType<FrameworkElement>().ToArray())
        {
            var tag = Convert.ToString(element.Tag);
            if (element is Image image && tag is "MainInnerCorner:tl" or "MainInnerCorner:tr")
            {
                var isRight = tag.EndsWith("tr", StringComparison.Ordinal);
                // Both top corners use the b lower corner; the left one is mirrored from the right
                // one.
                image.Source = isRight ? Image("corner-tr-lower-b") : Mirror(Image("corner-tr-lower-b"));
                image.Height = 34;
            }
            if (element is not Border border || tag is not ("MainInnerEdge:left" or "MainInnerEdge:right")) continue;
            var isRightRail = tag.EndsWith("right", StringComparison.Ordinal);
            var margin = border.Margin;
            // Only the top margin changes, so the bottom margin set by UseOuterEdgeCorners (56 on
            // unjoined sides) is kept.
            border.Margin = new Thickness(margin.Left, 124, margin.Right, margin.Bottom);
            // Tile's result is cast to ImageBrush below, so it must return one. The clone is given
            // a viewport 48 pixels lower, so the 30x150 tile pattern starts 48 pixels down, and is
            // then frozen.
            border.Background = SettingsTheme.Tile(Image($"rail-{(isRightRail ? "right-" : "left-")}{(isRightRail ? rightSkin : leftSkin)}"));
            var tiled = ((ImageBrush)border.Background).Clone();
            tiled.Viewport = new Rect(0, 48, 30, 150);
            tiled.Freeze();
            border.Background = tiled;
        }
        // On an unjoined left side this replaces the inner-corner-bl image that
        // UseOuterEdgeCorners just set with a mirrored inner-corner-br. The 70x68 size and margin
        // set there are kept.
        if (!left)
        {
            var bl = frame.Children.OfType<FrameworkElement>().FirstOrDefault(c => Convert.ToString(c.Tag) == "MainInnerCorner:bl") as Image;
            if (bl is not null)
            {
                // The mirrored corner is built once and reused by every later frame.
                mirroredFacingCorner ??= Mirror(Image("inner-corner-br"));
                bl.Source = mirroredFacingCorner;
            }
        }
        var leftRail = new Image
        {
            Source = HeaderRailBridge(leftSkin, rightSkin),
            Width = 30, Height = 24, Stretch = Stretch.None,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, JoinedRailTop, 0, 0), IsHitTestVisible = false,
            Tag = "MainInnerHeaderRailBridge"
        };
        // Z 10 matches the corners and fixed pieces. The title teeth below use 12 so they draw
        // over both.
        Panel.SetZIndex(leftRail, 10);
        frame.Children.Add(leftRail);
        var rightRail = new Image
        {
            Source = RightHeaderRailBridge(rightSkin),
            Width = 30, Height = 24, Stretch = Stretch.None,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, JoinedRailTop, 0, 0), IsHitTestVisible = false,
            Tag = "MainInnerHeaderRailBridge:right"
        };
        Panel.SetZIndex(rightRail, 10);
        frame.Children.Add(rightRail);
        foreach (var isRight in new[] { false, true })
        {
            var title = Image("title-band-b");
            // Takes the rightmost 110 columns and top 66 rows of title-band-b, so that image must
            // be at least that large. The left copy is the mirror image.
            BitmapSource tooth = new CroppedBitmap(title, new Int32Rect(title.PixelWidth - 110, 0, 110, 66));
            if (!isRight) tooth = Mirror(tooth);
            var image = new Image { Source = tooth, Width = 110, Height = 66, Stretch = Stretch.None,
                HorizontalAlignment = isRight ? HorizontalAlignment.Right : HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                IsHitTestVisible = false, Tag = "MainInnerTitleJoin:" + (isRight ? "right" : "left") };
            Panel.SetZIndex(image, 12);
            frame.Children.Add(image);
        }
    }

    /// <summary>
    /// Builds the left outer column once and caches it. It starts from outer-main-left.png, which
    /// must be at least 70x240. Rows 130 to 239 and columns 0 to 69 are replaced with frame-source
    /// pixels, and each replaced pixel is fully opaque or fully transparent. Rows outside that
    /// block keep the column image's own pixels. The result goes through UiPalette.Soften with the
    /// column's path.
    /// </summary>
    static BitmapSource LeftTabColumn()
    {
        if (leftTabColumn is not null) return leftTabColumn;
        var original = OriginalFramePixels();
        var column = new FormatConvertedBitmap(UiPalette.LoadOriginal(Skin.UiPath("main-frame-v2/outer-main-left.png"), false), PixelFormats.Bgra32, null, 0);
        var width = column.PixelWidth; var height = column.PixelHeight;
        var pixels = new byte[width * height * 4]; column.CopyPixels(pixels, width * 4, 0);
        const int slantStart = 195, slantEnd = 275;
        for (var y = 130; y < 240; y++)
        for (var x = 0; x < 70; x++)
        {
            // The source row shifts down by a jog that ramps 0 to 5 over rows 130 to 139, holds 5
            // until row 229, then ramps back. For y 135, (135 - 130) / 2 = 2.5, which Math.Round
            // takes to 2 (ties go to even), so sourceY = 135 + 45 + 2 = 182.
            var leftJog = y < 140 ? (int)Math.Round((y - 130) / 2.0) : y < 230 ? 5 : (int)Math.Round((240 - y) / 2.0);
            var sourceY = y + 45 + leftJog;
            // Columns left of 43 map straight across; later ones are stretched by 228/221. For x
            // 69: 44 + 26 * 228 / 221 ≈ 70.8, which rounds to source x 71.
            var sourceX = x < 43 ? x : (int)Math.Round(44 + (x - 43) * 228 / 221.0);
            var si = (sourceY * 1448 + sourceX) * 4;
            var di = (y * width + x) * 4;
            var b = original[si]; var g = original[si + 1]; var r = original[si + 2];
            // The opaque region is every row for x < 30, source rows 195 to 274 for x 30 to 49,
            // and source rows 208 to 271 for x ≥ 50.
            var inFuse = x < 30 || (x < 50 && sourceY >= slantStart && sourceY < slantEnd) || (x >= 50 && sourceY >= 208 && sourceY < 272);
            // Keeps reddish pixels: red at least 25, at least green, and at least 12 above blue.
            // Beyond x 30, green must also reach a fifth of red.
            var tone = r >= 25 && r >= g && r - b >= 12 && (x < 30 || g >= r * .2);
            Buffer.BlockCopy(original, si, pixels, di, 3);
            pixels[di + 3] = (byte)((inFuse && tone) ? 255 : 0);
        }
        var result = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null, pixels, width * 4);
        result.Freeze();
        return leftTabColumn = UiPalette.Soften(result, Skin.UiPath("main-frame-v2/outer-main-left.png"));
    }

    /// <summary>
    /// Adds a 770x68 overlay at canvas (30, 158), the same origin as the tab frame. It redraws
    /// three slanted joints between tabs with crimson pixels from the frame source. The bitmap is
    /// built once; each call adds a new Image using it.
    /// </summary>
    static void AddTabJoints(Canvas canvas)
    {
        if (tabJoints is null)
        {
            var framePixels = OriginalFramePixels();
            var rectangle = new byte[770 * 68 * 4];
            int[] joints = [43, 264, 503, 764, 818];
            int[] sourceOriginX = [44, 272, 509, 776, 830];
            for (var y = 0; y < 68; y++)
                for (var x = 0; x < 770; x++)
                {
                    // Crop rectangle: globalX=30+x, globalY=158+y.
                    var gx = x + 30; var gy = y + 158;
                    var cavity = false;
                    foreach (var joint in new[] { (260, 285), (498, 522), (736, 762) })
                        if (gy is >= 160 and <= 221 && Math.Abs(gx - (joint.Item1 + (joint.Item2 - joint.Item1) * (gy - 166) / 49.0)) <= 7) cavity = true;
                    if (!cavity) continue;
                    // Finds the segment of joints holding gx. The index stops at 3, so the last
                    // segment also covers anything past 764.
                    int i = 0; while (i < joints.Length - 2 && gx > joints[i + 1]) i += 1;
                    // Maps gx into the source linearly within that segment. For gx 272 (segment 1,
                    // 264 to 503 → 272 to 509): 272 + 8 * 237 / 239 ≈ 279.9, giving source x 280.
                    // The source row is 50 lower.
                    int sourceX = (int)Math.Round(sourceOriginX[i] + (double)(gx - joints[i]) * (sourceOriginX[i + 1] - sourceOriginX[i]) / (joints[i + 1] - joints[i]));
                    int sourcePixel = ((gy + 50) * 1448 + sourceX) * 4;
                    int outputPixel = (y * 770 + x) * 4;
                    byte b = framePixels[sourcePixel], g = framePixels[sourcePixel + 1], r = framePixels[sourcePixel + 2];
                    bool crimson = r >= 25 && g < r * .5 && r - b >= 12;
                    if (!crimson) continue;
                    Buffer.BlockCopy(framePixels, sourcePixel, rectangle, outputPixel, 3);
                    // Alpha grows with the smaller of red and twice green, clamped to 0 to 255.
                    // Red 100 and green 30 give min(100, 60) = 60, so (60 - 20) * 6 = 240.
                    rectangle[outputPixel + 3] = (byte)Math.Min(255, Math.Max(0, (Math.Min(r, 2 * g) - 20) * 6));
                }
            var bitmap = BitmapSource.Create(770, 68, 96, 96, PixelFormats.Bgra32, null, rectangle, 770 * 4);
            bitmap.Freeze();
            tabJoints = UiPalette.Soften(bitmap, Skin.UiPath("main-frame-v2/frame-source.png"));
        }
        var image = new Image { Source = tabJoints, Width = 770, Height = 68, Stretch = Stretch.None, IsHitTestVisible = false, Tag = "MainTabJoinedSlants" };
        // Z 901 puts the joints above the tab frame (900) and below the line patch (902).
        Canvas.SetLeft(image, 30); Canvas.SetTop(image, 158); Panel.SetZIndex(image, 901);
        canvas.Children.Add(image);
    }

    /// <summary>
    /// Returns the cached image or loads main-frame-v2/name.png through Skin.Image and stores it. A
    /// failed load is not cached.
    /// </summary>
    static BitmapSource Image(string name)
    {
        if (images.TryGetValue(name, out var v)) return v;
        v = Skin.Image("main-frame-v2/" + name + ".png");
        images[name] = v;
        return v;
    }

    /// <summary>
    /// Places an image at its natural pixel size in one corner of the grid, chosen by the two
    /// flags. It gets z 10 so it covers the strips, which keep the default z.
    /// </summary>
    static void Fixed(Grid grid, string name, bool right, bool bottom, string tag)
    {
        var source = Image(name);
        var image = new Image
        {
            Source = source, Width = source.PixelWidth, Height = source.PixelHeight,
            Stretch = Stretch.None, HorizontalAlignment = right ? HorizontalAlignment.Right : HorizontalAlignment.Left,
            VerticalAlignment = bottom ? VerticalAlignment.Bottom : VerticalAlignment.Top,
            IsHitTestVisible = false, Tag = tag
        };
        Panel.SetZIndex(image, 10);
        grid.Children.Add(image);
    }

    /// <summary>
    /// Adds a tiled border that stretches along one axis and has a fixed thickness across the
    /// other. It is inset by corner pixels at both ends so it stops short of the corner pieces; a
    /// horizontal strip with corner 100 starts 100 pixels in from each side.
    /// </summary>
    static void Strip(Grid grid, string name, bool horizontal, bool end, int thickness, int corner, string tag)
    {
        var border = new Border
        {
            Background = SettingsTheme.Tile(Image(name)),
            Width = horizontal ? double.NaN : thickness,
            Height = horizontal ? thickness : double.NaN,
            HorizontalAlignment = horizontal ? HorizontalAlignment.Stretch : (end ? HorizontalAlignment.Right : HorizontalAlignment.Left),
            VerticalAlignment = horizontal ? (end ? VerticalAlignment.Bottom : VerticalAlignment.Top) : VerticalAlignment.Stretch,
            Margin = horizontal ? new Thickness(corner, 0, corner, 0) : new Thickness(0, corner, 0, corner),
            IsHitTestVisible = false, Tag = tag
        };
        grid.Children.Add(border);
    }

    public static void AddOuter(Grid grid) => AddOuter(grid, false);

    /// <summary>
    /// With mainCanvas, the side strips and four corner images are replaced by two full columns:
    /// LeftTabColumn on the left and outer-main-right on the right. The top and bottom strips are
    /// added in both cases.
    /// </summary>
    public static void AddOuter(Grid grid, bool mainCanvas)
    {
        grid.Tag = "MainUiOuterFrame";
        grid.SnapsToDevicePixels = true;
        Strip(grid, "outer-top", true, false, 14, JoinedRailTop, "MainUiOuterEdge:top");
        Strip(grid, "outer-bottom", true, true, 14, JoinedRailTop, "MainUiOuterEdge:bottom");
        if (mainCanvas)
            foreach (var right in new[] { false, true })
            {
                var source = right ? Image("outer-main-right") : LeftTabColumn();
                var image = new Image { Source = source, Width = source.PixelWidth, Height = source.PixelHeight, Stretch = Stretch.None,
                    HorizontalAlignment = right ? HorizontalAlignment.Right : HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
                    IsHitTestVisible = false, Tag = "MainUiOuterColumn:" + (right ? "right" : "left") };
                Panel.SetZIndex(image, 10); grid.Children.Add(image);
            }
        else
        {
            Strip(grid, "outer-left", false, false, 30, JoinedRailTop, "MainUiOuterEdge:left");
            Strip(grid, "outer-right", false, true, 30, JoinedRailTop, "MainUiOuterEdge:right");
            Fixed(grid, "outer-tl", false, false, "T13Decor:outer-top-left");
            Fixed(grid, "outer-tr", true, false, "T13Decor:outer-top-right");
            Fixed(grid, "outer-bl", false, true, "T13Decor:outer-bottom-left");
            Fixed(grid, "outer-br", true, true, "T13Decor:outer-bottom-right");
        }
    }

    /// <summary>
    /// Crops a 48x170 piece at row 340 from each side image and centres it vertically at z 11,
    /// above the columns. The right crop starts at x 72, so outer-main-right must be at least 120
    /// wide. The left uses the plain outer-main-left image, not the built column.
    /// </summary>
    public static void AddMainSideTorches(Grid grid)
    {
        foreach (var right in new[] { false, true })
        {
            var image = new Image { Source = new CroppedBitmap(Image(right ? "outer-main-right" : "outer-main-left"), new Int32Rect(right ? 72 : 0, 340, 48, 170)), Width = 48, Height = 170, Stretch = Stretch.None,
                HorizontalAlignment = right ? HorizontalAlignment.Right : HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false, Tag = "MainUiSideTorch:" + (right ? "right" : "left") };
            Panel.SetZIndex(image, 11); grid.Children.Add(image);
        }
    }

    /// <summary>
    /// Draws only the bottom edge and its two corners, for a footer area that has no top or sides.
    /// </summary>
    public static void AddFooterFrame(Grid grid)
    {
        Strip(grid, "outer-bottom", true, true, 14, JoinedRailTop, "MainUiFooterEdge:bottom");
        Fixed(grid, "outer-bl", false, true, "MainUiFooterCorner:left");
        Fixed(grid, "outer-br", true, true, "MainUiFooterCorner:right");
    }

    /// <summary>
    /// Skin b is used only when the title equals that exact string; any other title, null included,
    /// gives skin a. The tags set here are what UseOuterEdgeCorners and JoinFrameSides look for.
    /// The method always returns false.
    /// </summary>
    public static bool AddInner(Grid grid, string title)
    {
        var skin = title == "角色 B" ? "b" : "a";
        var band = new MainTitleBand(skin, false) { Tag = "MainInnerTitle:" + skin };
        grid.Children.Add(band);
        LowerCorner(grid, $"corner-tl-lower-{skin}", false, "MainInnerCorner:tl");
        LowerCorner(grid, $"corner-tr-lower-{skin}", true, "MainInnerCorner:tr");
        Strip(grid, $"rail-left-{skin}", false, false, 30, JoinedRailTop, "MainInnerEdge:left");
        Strip(grid, $"rail-right-{skin}", false, true, 30, JoinedRailTop, "MainInnerEdge:right");
        Strip(grid, $"rail-bottom-{skin}", true, true, 20, JoinedRailTop, "MainInnerEdge:bottom");
        Fixed(grid, $"corner-bl-{skin}", false, true, "MainInnerCorner:bl");
        Fixed(grid, $"corner-br-{skin}", true, true, "MainInnerCorner:br");
        return false;
    }

    /// <summary>
    /// Adjusts an AddInner frame for which sides meet the outer edge, then calls JoinFrameSides. A
    /// true flag gives that bottom corner its edge variant. A false flag swaps in a larger 70x68
    /// inner corner, shortens that side rail by 56 at the bottom and insets the bottom rail by 58.
    /// JoinFrameSides runs last and resets the side rail brushes, so only the margins set here
    /// survive.
    /// </summary>
    public static void UseOuterEdgeCorners(Grid frame, bool left, bool right)
    {
        foreach (var child in frame.Children)
        {
            if (child is not Image image) continue;
            var tag = Convert.ToString(image.Tag);
            if (left && tag == "MainInnerCorner:bl") image.Source = Image("corner-bl-edge");
            if (right && tag == "MainInnerCorner:br") image.Source = Image("corner-br-edge");
        }
        foreach (var child in frame.Children)
        {
            if (child is Image image)
            {
                var tag = Convert.ToString(child is FrameworkElement e ? e.Tag : null);
                // The -12 margins make the larger corner reach 12 pixels past the frame's right
                // and bottom edges; the left variant below does the same on the left.
                if (!right && tag == "MainInnerCorner:br") { image.Source = Image("inner-corner-br"); image.Width = 70; image.Height = 68; image.Margin = new Thickness(0, 0, -12, -12); }
                if (!left && tag == "MainInnerCorner:bl") { image.Source = Image("inner-corner-bl"); image.Width = 70; image.Height = 68; image.Margin = new Thickness(-12, 0, 0, -12); }
            }
            if (child is not Border border) continue;
            var borderTag = Convert.ToString(border.Tag);
            var margin = border.Margin;
            if (!right && borderTag == "MainInnerEdge:right") { border.Margin = new Thickness(margin.Left, margin.Top, margin.Right, 56); border.Background = SettingsTheme.Tile(Image("rail-right-a")); }
            if (!left && borderTag == "MainInnerEdge:left") { border.Margin = new Thickness(margin.Left, margin.Top, margin.Right, 56); border.Background = SettingsTheme.Tile(Image("rail-left-b")); }
            // The bottom rail keeps its existing inset on a joined side and moves to 58 on an
            // unjoined side.
            if (borderTag == "MainInnerEdge:bottom") border.Margin = new Thickness(left ? margin.Left : 58, margin.Top, right ? margin.Right : 58, margin.Bottom);
        }
        if (right)
            foreach (var child in frame.Children)
                if (child is Border b && Convert.ToString(b.Tag) == "MainInnerEdge:right")
                    b.Background = SettingsTheme.Tile(Image("rail-right-b"));
        JoinFrameSides(frame, left, right);
    }

    /// <summary>
    /// Places a top corner directly under the title band. TitleBandHeight parses title-band.json on
    /// its first use.
    /// </summary>
    static void LowerCorner(Grid grid, string name, bool right, string tag)
    {
        var source = Image(name);
        var image = new Image { Source = source, Width = source.PixelWidth, Height = source.PixelHeight, Stretch = Stretch.None,
            HorizontalAlignment = right ? HorizontalAlignment.Right : HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, TitleBandHeight, 0, 0), IsHitTestVisible = false, Tag = tag };
        Panel.SetZIndex(image, 10); grid.Children.Add(image);
    }

    /// <summary>
    /// Styles and positions a Canvas button designed 63 pixels tall, then scales it to the
    /// requested height. The width is divided by the scale, so the final size equals width by
    /// height. For height 42, scale is 2/3 and a width of 100 becomes 150 before scaling. The
    /// styles are built once and reused; Application.Current must exist.
    /// </summary>
    public static Button Gold(Button button, double x, double y, double width, double height, bool primary, double fontSize, bool matchActionText = false)
    {
        goldStyle ??= SettingsTheme.GoldButtonStyle(Application.Current.Resources, false);
        if (matchActionText && actionTextStyle is null)
        {
            // The action text style is based on the gold style built with true and takes its font
            // and colour from MainWindow.RoleButtonText. It is sealed once built.
            actionTextStyle = new Style(typeof(Button), SettingsTheme.GoldButtonStyle(Application.Current.Resources, true));
            actionTextStyle.Setters.Add(new Setter(Control.FontFamilyProperty, MainWindow.RoleButtonText.Family));
            actionTextStyle.Setters.Add(new Setter(Control.FontWeightProperty, MainWindow.RoleButtonText.Weight));
            actionTextStyle.Setters.Add(new Setter(Control.ForegroundProperty, MainWindow.RoleButtonText.Fill));
            actionTextStyle.Seal();
        }
        var scale = height / 63.0;
        button.Style = matchActionText ? actionTextStyle : goldStyle;
        button.Tag = primary ? "Primary" : null;
        // With matchActionText, the text is set to 14 / scale so it renders at 14 pixels.
        // Otherwise the given fontSize is scaled along with the button.
        button.FontSize = matchActionText ? 14 / scale : fontSize;
        button.Padding = new Thickness(0);
        button.Width = width / scale; button.Height = 63;
        button.LayoutTransform = new ScaleTransform(scale, scale);
        Canvas.SetLeft(button, x); Canvas.SetTop(button, y);
        return button;
    }

    public static void AddTabFrame(Canvas canvas, string page)
    {
        var source = Image("tab-frame-" + page);
        var image = new Image { Source = source, Width = source.PixelWidth, Height = source.PixelHeight, Stretch = Stretch.None, IsHitTestVisible = false, Tag = "MainTabFrame" };
        // The clip cuts out the left 20 columns and a 75x4 slot at (504, 52). On the canvas that
        // slot lies at (534, 210), exactly where the plate patch below is drawn.
        image.Clip = new CombinedGeometry(GeometryCombineMode.Exclude, new RectangleGeometry(new Rect(0, 0, source.PixelWidth, source.PixelHeight)), new GeometryGroup { Children = [new RectangleGeometry(new Rect(504, 52, 75, 4)), new RectangleGeometry(new Rect(0, 0, 20, source.PixelHeight))] });
        Canvas.SetLeft(image, 30); Canvas.SetTop(image, 158); Panel.SetZIndex(image, 900);
        canvas.Children.Add(image);
        AddTabJoints(canvas);
        // The patch is taken from the page plate 4 rows higher than where it is placed.
        var extraLine = new Image { Width = 75, Height = 4, Source = new CroppedBitmap(Skin.Image("plate_" + page + ".png"), new Int32Rect(534, 206, 75, 4)), Stretch = Stretch.None, IsHitTestVisible = false, Tag = "MainTabExtraLinePatch" };
        Canvas.SetLeft(extraLine, 534); Canvas.SetTop(extraLine, 210); Panel.SetZIndex(extraLine, 902);
        canvas.Children.Add(extraLine);
    }

    public static void AddCenterBanner(Canvas canvas)
    {
        var source = Image("center-banner");
        // Keeps full width and cuts the height to the banner's own height or 758, whichever is
        // smaller.
        var bitmap = new CroppedBitmap(source, new Int32Rect(0, 0, source.PixelWidth, Math.Min(source.PixelHeight, CenterBannerBottom - 230)));
        bitmap.Freeze();
        var image = new Image { Source = bitmap, Width = bitmap.PixelWidth, Height = bitmap.PixelHeight, Stretch = Stretch.None, IsHitTestVisible = false, Tag = "MainCenterBanner" };
        Canvas.SetLeft(image, 696); Canvas.SetTop(image, 230);
        Panel.SetZIndex(image, 5); canvas.Children.Add(image);
    }

    public static void AddLogoBaseline(Canvas canvas, string plate)
    {
        // Copies a 292x130 area of the plate and draws it 10 pixels lower than where it was taken
        // from.
        var image = new Image { Source = new CroppedBitmap(Skin.Image(plate), new Int32Rect(170, 14, 292, 130)), Width = 292, Height = 130, Stretch = Stretch.None, IsHitTestVisible = false, Tag = "MainLogoBaseline" };
        Canvas.SetLeft(image, 170); Canvas.SetTop(image, 24); canvas.Children.Add(image);
    }

    public static void AddHeader(Canvas canvas)
    {
        var source = Image("header-band");
        var image = new Image { Source = source, Width = source.PixelWidth, Height = source.PixelHeight, Stretch = Stretch.None, IsHitTestVisible = false, Tag = "MainHeaderFrame" };
        Canvas.SetLeft(image, 752); Canvas.SetTop(image, 186); canvas.Children.Add(image);
    }

    /// <summary>
    /// Parses title-band.json once. Clone is needed because the root element of a JsonDocument is
    /// not valid after the document is disposed.
    /// </summary>
    static JsonElement BandInfo
    {
        get
        {
            if (bandInfo is null)
            {
                using var document = JsonDocument.Parse(File.ReadAllText(Skin.UiPath("main-frame-v2/title-band.json")));
                bandInfo = document.RootElement.Clone();
            }
            return bandInfo.Value;
        }
    }

    /// <summary>
    /// Reads the shared height from the manifest on each access. Band requires every skin's image
    /// to have this height.
    /// </summary>
    public static int TitleBandHeight => BandInfo.GetProperty("height").GetInt32();

    /// <summary>
    /// One skin's band: BGRA pixels, the column range of the lettering, guard widths at each end,
    /// per-row weights for Diff and the high-pass luma used by JointScore.
    /// </summary>
    sealed class BandSource
    {
        public int Width, Height, TextStart, TextEnd, GuardLeft, GuardRight;
        public byte[] Pixels = [];
        public double[] RowWeight = [];
        public double[] HighPass = [];
        public double WeightSum;
    }

    /// <summary>
    /// Loads a skin once. It checks the image width against skins.{skin}.width and the height
    /// against the shared height, throwing InvalidDataException on a mismatch. Rows before 10 and
    /// from 60 on get weight 0.3 and the others 1, so with 66 rows the sum is 16 * 0.3 + 50 = 54.8.
    /// </summary>
    static BandSource Band(string skin)
    {
        if (bands.TryGetValue(skin, out var existing)) return existing;
        var manifest = BandInfo.GetProperty("skins").GetProperty(skin);
        var source = new FormatConvertedBitmap(UiPalette.LoadOriginal(Skin.UiPath("main-frame-v2/title-band-" + skin + ".png"), false), PixelFormats.Bgra32, null, 0);
        var s = new BandSource
        {
            Width = source.PixelWidth, Height = source.PixelHeight,
            TextStart = manifest.GetProperty("text")[0].GetInt32(), TextEnd = manifest.GetProperty("text")[1].GetInt32(),
            GuardLeft = BandInfo.GetProperty("guardLeft").GetInt32(), GuardRight = BandInfo.GetProperty("guardRight").GetInt32()
        };
        if (s.Width != manifest.GetProperty("width").GetInt32() || s.Height != TitleBandHeight) throw new InvalidDataException("主UI標題帶素材尺寸與 title-band.json 不一致。");
        s.Pixels = new byte[s.Width * s.Height * 4]; source.CopyPixels(s.Pixels, s.Width * 4, 0);
        s.RowWeight = new double[s.Height];
        for (var y = 0; y < s.Height; y++)
        {
            s.RowWeight[y] = y is < 10 or >= 60 ? 0.3 : 1;
            s.WeightSum += s.RowWeight[y];
        }
        s.HighPass = HighPass(s);
        bands[skin] = s;
        return s;
    }

    /// <summary>
    /// Returns luma minus its Gaussian blur, which keeps the fine detail. Luma uses the
    /// 0.114/0.587/0.299 weights on the B, G and R bytes. The kernel has radius 9 and exp(-k²/18),
    /// a sigma of 3, normalised to sum 1. The blur runs horizontally then vertically, clamping
    /// indices at the edges.
    /// </summary>
    static double[] HighPass(BandSource s)
    {
        var width = s.Width; var height = s.Height; const int radius = 9;
        var luma = new double[width * height];
        for (var i = 0; i < width * height; i++) luma[i] = .114 * s.Pixels[i * 4] + .587 * s.Pixels[i * 4 + 1] + .299 * s.Pixels[i * 4 + 2];
        var kernel = new double[radius * 2 + 1]; double kernelSum = 0;
        for (var k = -radius; k <= radius; k++) { kernel[k + radius] = Math.Exp(-k * k / 18.0); kernelSum += kernel[k + radius]; }
        for (var k = 0; k < kernel.Length; k++) kernel[k] /= kernelSum;
        var horizontal = new double[width * height]; var blurred = new double[width * height];
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
            {
                double sum = 0;
                for (var k = -radius; k <= radius; k++) sum += kernel[k + radius] * luma[y * width + Math.Min(width - 1, Math.Max(0, x + k))];
                horizontal[y * width + x] = sum;
            }
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
            {
                double sum = 0;
                for (var k = -radius; k <= radius; k++) sum += kernel[k + radius] * horizontal[Math.Min(height - 1, Math.Max(0, y + k)) * width + x];
                blurred[y * width + x] = sum;
            }
        for (var i = 0; i < width * height; i++) luma[i] -= blurred[i];
        return luma;
    }

    /// <summary>
    /// Compares two whole source columns x and y. It returns the row-weighted mean of the summed
    /// absolute B, G and R differences, from 0 to 765.
    /// </summary>
    static double Diff(BandSource s, int x, int y)
    {
        double sum = 0; var stride = s.Width * 4;
        for (var r = 0; r < s.Height; r++)
        {
            var a = r * stride + x * 4; var b = r * stride + y * 4;
            sum += s.RowWeight[r] * (Math.Abs(s.Pixels[a] - s.Pixels[b]) + Math.Abs(s.Pixels[a + 1] - s.Pixels[b + 1]) + Math.Abs(s.Pixels[a + 2] - s.Pixels[b + 2]));
        }
        return sum / s.WeightSum;
    }

    /// <summary>
    /// Same comparison as Diff but with every row weighted equally.
    /// </summary>
    static double RawDiff(BandSource s, int x, int y)
    {
        double sum = 0; var stride = s.Width * 4;
        for (var r = 0; r < s.Height; r++)
        {
            var a = r * stride + x * 4; var b = r * stride + y * 4;
            sum += Math.Abs(s.Pixels[a] - s.Pixels[b]) + Math.Abs(s.Pixels[a + 1] - s.Pixels[b + 1]) + Math.Abs(s.Pixels[a + 2] - s.Pixels[b + 2]);
        }
        return sum / s.Height;
    }

    /// <summary>
    /// Scores a seam that joins column a - 1 directly to column a + shift, which removes shift
    /// columns; lower is better. It adds the mean high-pass difference over rows 9 to 60 in
    /// 24-column windows at both ends, 0.15 times the raw difference of the two column pairs, and
    /// the mean gap between the 8-column colour averages on either side. It needs a ≥ 12, a + shift
    /// + 12 ≤ width and at least 61 rows.
    /// </summary>
    static double JointScore(BandSource s, int a, int shift)
    {
        var width = s.Width; var stride = width * 4; double curvature = 0;
        for (var y = 9; y < 61; y++)
            for (var i = -12; i < 12; i++)
                curvature += Math.Abs(s.HighPass[y * width + a + i] - s.HighPass[y * width + a + shift + i]);
        curvature /= 52 * 24;
        var pair = (RawDiff(s, a - 1, a + shift - 1) + RawDiff(s, a, a + shift)) / 3;
        double colorProfile = 0;
        for (var y = 10; y < 58; y++)
            for (var c = 0; c < 3; c++)
            {
                double left = 0, right = 0;
                for (var i = 0; i < 8; i++)
                {
                    left += s.Pixels[y * stride + (a - 8 + i) * 4 + c];
                    right += s.Pixels[y * stride + (a + shift + i) * 4 + c];
                }
                colorProfile += Math.Abs(left - right) / 8;
            }
        colorProfile /= 48 * 3;
        return curvature + .15 * pair + colorProfile;
    }
    /// <summary>
    /// Returns start to end - 1; the list is empty when end ≤ start.
    /// </summary>
    static List<int> Range(int start, int end)
    {
        var result = new List<int>(Math.Max(0, end - start));
        for (var i = start; i < end; i++) result.Add(i);
        return result;
    }

    /// <summary>
    /// Returns, for each output column, the source column to copy. The band is loaded first, so a
    /// bad skin throws even for width ≤ 0, which returns an empty array. With lettering, the text
    /// columns are kept unchanged and set so their offset from centre matches the source. Only the
    /// plain parts beside them are squeezed or widened. If either side would end up within 10 of
    /// its guard, a lettering-free band is made instead.
    /// </summary>
    public static int[] TitleBandColumns(string skin, bool lettered, int width)
    {
        var s = Band(skin);
        if (width <= 0) return [];
        if (lettered)
        {
            var textLength = s.TextEnd - s.TextStart;
            // textWidth is the output length of the left part. With a 400-wide source, text 150 to
            // 250 and width 300: round(150 + 200 - 200 - 50) = 100, so right is 300 - 100 - 100 =
            // 100.
            var textWidth = (int)Math.Round(width / 2.0 + (s.TextStart + s.TextEnd) / 2.0 - s.Width / 2.0 - textLength / 2.0);
            var right = width - textWidth - textLength;
            if (textWidth >= s.GuardLeft + 10 && right >= s.GuardRight + 10)
            {
                var leftPart = Range(0, s.TextStart);
                var rightPart = Range(s.TextEnd, s.Width);
                // The left part protects its first GuardLeft columns and last 8; the right part
                // protects its first 8 and last GuardRight. Resize is the fallback when Spread
                // finds no spaced selection.
                var columns = Spread(s, leftPart, textWidth, s.GuardLeft, leftPart.Count - 8, null)
                    ?? Resize(s, leftPart, textWidth, s.GuardLeft, 8);
                columns.AddRange(Range(s.TextStart, s.TextEnd));
                columns.AddRange(Spread(s, rightPart, right, 8, rightPart.Count - s.GuardRight, null)
                    ?? Resize(s, rightPart, right, 8, s.GuardRight));
                return columns.ToArray();
            }
        }
        return TextFree(s, width).ToArray();
    }

    /// <summary>
    /// Changes the column count by need, removing (k &gt; 0) or doubling (k &lt; 0) that many
    /// entries. The entries are chosen from indices lo to hi - 1, at least gap apart, at the lowest
    /// total cost. It returns null if the range is empty, if need is more than a quarter of the
    /// range, or if no choice has finite cost.
    /// </summary>
    static List<int>? Spread(BandSource s, List<int> columns, int length, int lo, int hi, Func<int, bool>? allowed)
    {
        int n = columns.Count, k = n - length, need = Math.Abs(k);
        if (k == 0) return new List<int>(columns);
        lo = Math.Max(lo, 1); hi = Math.Min(hi, n - 1);
        int M = hi - lo;
        if (M <= 0 || need * 4 > M) return null;
        // The gap is at least 8, or 60% of an even spacing, and shrinks when the picks cannot fit.
        // For M 20 and need 4: max(8, 2) = 8, but 3 * 8 + 1 = 25 > 20, so gap becomes 19 / 3 = 6,
        // and 3 * 6 + 1 = 19 fits.
        int gap = Math.Max(8, (int)(M / (double)(need + 1) * 0.6));
        while ((need - 1) * gap + 1 > M) gap = Math.Max(1, (M - 1) / Math.Max(1, need - 1));
        var cost = new double[M];
        for (var m = 0; m < M; m++)
        {
            int i = lo + m;
            // A removal costs the Diff of the two neighbours that become adjacent. A duplication
            // costs the mean Diff to each neighbour. Indices the allowed test rejects cost
            // infinity.
            cost[m] = allowed is not null && !allowed(i) ? double.PositiveInfinity : k > 0 ? Diff(s, columns[i - 1], columns[i + 1]) : (Diff(s, columns[i - 1], columns[i]) + Diff(s, columns[i], columns[i + 1])) / 2;
        }
        // dp[t, m] is the least cost of placing t picks in positions m onward. Row 0 stays 0, and
        // t ≥ 1 at the end is infinity. Taking m jumps to m + gap, which enforces the spacing.
        var dp = new double[need + 1, M + 1]; var take = new bool[need + 1, M + 1];
        for (var t = 1; t <= need; t++) dp[t, M] = double.PositiveInfinity;
        for (var m = M - 1; m >= 0; m--)
            for (var t = 1; t <= need; t++)
            {
                var skip = dp[t, m + 1]; var pick = cost[m] + dp[t - 1, Math.Min(M, m + gap)];
                if (pick < skip) { dp[t, m] = pick; take[t, m] = true; }
                else dp[t, m] = skip;
            }
        if (double.IsInfinity(dp[need, 0])) return null;
        var selected = new HashSet<int>(); int mi = 0, ti = need;
        // Walks the take table from (need, 0) to rebuild the chosen indices, offset back by lo.
        while (ti > 0) { if (take[ti, mi]) { selected.Add(lo + mi); ti--; mi = Math.Min(M, mi + gap); } else mi++; }
        var result = new List<int>(length);
        // Removal drops the selected entries; duplication writes each selected entry twice.
        for (var i = 0; i < n; i++) if (k <= 0 || !selected.Contains(i)) { result.Add(columns[i]); if (k < 0 && selected.Contains(i)) result.Add(columns[i]); }
        return result;
    }

    /// <summary>
    /// Tries to remove the lettering as one block, so the output can come from two unbroken runs.
    /// The block length ranges from the lettering width to 40 past the needed removal, and must
    /// stay within 40 of it. Each is scored by JointScore plus 0.15 per column of difference.
    /// Spread then fixes the count, never within 14 of the joint. It returns null if no block fits
    /// or Spread fails.
    /// </summary>
    static List<int>? BlockAcrossLettering(BandSource s, int width)
    {
        var removed = s.Width - width; int joint = -1, bestShift = 0; double best = double.MaxValue;
        for (var shift = s.TextEnd - s.TextStart; shift <= removed + 40; shift++)
        {
            if (Math.Abs(removed - shift) > 40) continue;
            for (var a = s.GuardLeft + 14; a <= s.TextStart; a++)
            {
                var d = a + shift; if (d < s.TextEnd) continue;
                // d only grows with a, so once it passes the right guard margin no later a can
                // fit.
                if (d > s.Width - s.GuardRight - 14) break;
                var score = JointScore(s, a, shift) + .15 * Math.Abs(removed - shift);
                if (score < best) { best = score; joint = a; bestShift = shift; }
            }
        }
        if (joint < 0) return null;
        var columns = Range(0, joint); columns.AddRange(Range(joint + bestShift, s.Width));
        if (columns.Count == width) return columns;
        return Spread(s, columns, width, s.GuardLeft, columns.Count - s.GuardRight, x => Math.Abs(x - joint) >= 14);
    }

    /// <summary>
    /// Builds a band without lettering. It tries the block joint first. If that fails and at least
    /// the lettering's width must go, it makes one cut of exactly the removed count, close to the
    /// output centre. When no cut fits, it joins the two outer ends; width 301 takes the first 151
    /// and last 150 source columns.
    /// </summary>
    static List<int> TextFree(BandSource s, int width)
    {
        int letters = s.TextEnd - s.TextStart, removed = s.Width - width;
        var block = BlockAcrossLettering(s, width); if (block is not null) return block;
        if (removed >= letters)
        {
            var cut = CutAcrossLettering(s, removed, width / 2.0, .15);
            if (cut >= 0)
            {
                var columns = Range(0, cut); columns.AddRange(Range(cut + removed, s.Width)); return columns;
            }
            var edge = Range(0, width - width / 2); edge.AddRange(Range(s.Width - width / 2, s.Width));
            return edge;
        }

        // When less than the lettering must go, 20 extra columns are cut with no position weight,
        // falling back to cutting exactly the lettering. Resize then duplicates runs to get back
        // to width.
        var tightRemoved = letters + 20;
        var tightCut = CutAcrossLettering(s, tightRemoved, 0, 0);
        if (tightCut < 0) { tightRemoved = letters; tightCut = s.TextStart; }
        var tightColumns = Range(0, tightCut); tightColumns.AddRange(Range(tightCut + tightRemoved, s.Width));
        return Resize(s, tightColumns, width, s.GuardLeft, s.GuardRight);
    }

    /// <summary>
    /// Returns the start a of a cut removing columns a to a + removed - 1. The cut must cover all
    /// lettering and end before the right guard, or -1 if none fits. The score compares columns a
    /// and d and columns a - 1 and d - 1, plus weight times the distance from target.
    /// </summary>
    static int CutAcrossLettering(BandSource s, int removed, double target, double weight)
    {
        int cut = -1; double best = double.MaxValue;
        for (var a = s.GuardLeft; a <= s.TextStart; a++)
        {
            var d = a + removed; if (d < s.TextEnd || d > s.Width - s.GuardRight) continue;
            var score = Diff(s, a, d) + Diff(s, a - 1, d - 1) + weight * Math.Abs(a - target);
            if (score < best) { best = score; cut = a; }
        }
        return cut;
    }

    /// <summary>
    /// Shrinks by removing one run of cut entries at the best seam, or grows by repeatedly
    /// duplicating runs. Guards at each end are avoided where possible. Shrinking n 10 to 6 with no
    /// valid seam uses best = min(5, 2) = 2, keeping entries 0 to 2 and 7 to 9.
    /// </summary>
    static List<int> Resize(BandSource s, List<int> columns, int length, int guardLeft, int guardRight)
    {
        int n = columns.Count;
        if (length == n) return new List<int>(columns);
        if (length < n)
        {
            var cut = n - length; int best = -1; double score = double.MaxValue;
            for (var a = guardLeft - 1; a <= n - guardRight - cut - 2; a++)
            {
                // Removing the run makes current a + 1 + cut follow a. The score compares that new
                // follower with the old one, and a with a + cut.
                var value = Diff(s, columns[a + 1], columns[a + 1 + cut]) + Diff(s, columns[a], columns[a + cut]);
                if (value < score) { score = value; best = a; }
            }
            if (best < 0) best = Math.Max(0, Math.Min(n - cut - 1, (n - cut) / 2 - 1));
            var output = columns.GetRange(0, best + 1);
            output.AddRange(columns.GetRange(best + 1 + cut, n - best - 1 - cut));
            return output;
        }

        var current = new List<int>(columns);
        int need = length - n, maxPass = int.MaxValue;
        while (need > 0)
        {
            int picks = current.Count;
            // A run is at most need, maxPass and half the unguarded length, but at least 1.
            int pass = Math.Max(1, Math.Min(Math.Min(need, maxPass), (picks - guardLeft - guardRight) / 2));
            int best = -1; double score = double.MaxValue;
            // seamCount is a prefix count of seams, meaning places where the next entry is not the next
            // source column. A run can be repeated only when it contains no seam, so duplicated
            // blocks always come from unbroken source.
            var seamCount = new int[picks + 1]; for (var i = 0; i < picks; i++) seamCount[i + 1] = seamCount[i] + (i + 1 < picks && current[i + 1] != current[i] + 1 ? 1 : 0);
            for (var a = guardLeft - 1 + pass; a <= picks - guardRight - 2; a++)
            {
                var seams = seamCount[a] - seamCount[a + 1 - pass]; if (seams != 0) continue;
                // Duplicating entries a + 1 - pass to a after a makes a + 1 - pass the new
                // follower of a. With 10 picks, pass 3 and a = 5, the result is 0 to 5 then 3 to
                // 9, which is 13 entries.
                var value = Diff(s, current[a + 1], current[a + 1 - pass]) + Diff(s, current[a], current[a - pass]);
                if (value < score) { score = value; best = a; }
            }
            // If no seam-free run of this length exists, the loop retries with half the length.
            // This ends at length 1, so need always falls and the loop ends.
            if (best < 0 && pass > 1) { maxPass = pass / 2; continue; }
            pass = Math.Min(pass, picks);
            // The fallback keeps best + 1 - pass at 0 or above, so the duplicated range never
            // starts before the list.
            if (best < 0) best = Math.Max(pass - 1, Math.Min(picks - 1, picks / 2));
            var output = current.GetRange(0, best + 1);
            output.AddRange(current.GetRange(best + 1 - pass, picks - (best + 1 - pass)));
            current = output;
            need -= pass; maxPass = int.MaxValue;
        }
        return current;
    }

    /// <summary>
    /// The columns are recomputed on every call because the caller receives them, even when the
    /// bitmap comes from the cache. The key joins skin, L or T, and width, for example "aL320".
    /// Each output pixel copies its 4 bytes from the chosen source column on the same row, so
    /// columns needs at least width entries.
    /// </summary>
    public static BitmapSource TitleBandBitmap(string skin, bool lettered, int width, out int[] columns)
    {
        columns = TitleBandColumns(skin, lettered, width);
        var key = skin + (lettered ? "L" : "T") + width;
        if (composed.TryGetValue(key, out var existing)) return existing;
        var s = Band(skin);
        var stride = width * 4; var pixels = new byte[stride * s.Height];
        for (var y = 0; y < s.Height; y++)
            for (var x = 0; x < width; x++)
                Buffer.BlockCopy(s.Pixels, y * s.Width * 4 + columns[x] * 4, pixels, y * stride + x * 4, 4);
        var bitmap = UiPalette.Soften(BitmapSource.Create(width, s.Height, 96, 96, PixelFormats.Bgra32, null, pixels, stride), Skin.UiPath("main-frame-v2/title-band-" + skin + ".png"));
        composed[key] = bitmap;
        return bitmap;
    }
}
