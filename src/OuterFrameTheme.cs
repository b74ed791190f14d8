/*
 * Builds a decorative outer frame from PNG pieces and makes clip geometry that hides the same
 * frame band when it is baked into a plate image. Corner polygons are read once, when the type is
 * first used, from frame-spec.json, and that spec must declare the same corner and edge sizes as
 * the constants. AddTo places four tiled edge strips, then four corner images above them, and none
 * of them take mouse input. BakedBorderMask joins the edge strips and corner polygons into one
 * shape. RemoveBakedBorder subtracts that shape from the plate rectangle and uses the result as
 * the plate's Clip.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
namespace LineageStatusMonitor;

public static class OuterFrameTheme
{
    public const int Corner = 90;
    public const int Edge = 15;
    public const string AssetFolder = "main-outer-alpha";
    /// <summary>
    /// Each bitmap is loaded on first request by piece name and reused after that.
    /// </summary>
    private static readonly Dictionary<string, BitmapSource> images = new();
    private static readonly string[] cornerNames = { "top-left", "top-right", "bottom-left", "bottom-right" };
    /// <summary>
    /// A static initializer runs on first use of the type, so a missing or mismatched spec makes
    /// that first use fail with a TypeInitializationException.
    /// </summary>
    private static readonly Dictionary<string, int[][]> polygons = LoadPolygons();

    private static Dictionary<string, int[][]> LoadPolygons()
    {
        using var document = JsonDocument.Parse(File.ReadAllText(Skin.UiPath(AssetFolder + "/frame-spec.json")));
        // The polygons use coordinates local to a Corner-sized square, so they only line up if the
        // spec's sizes equal these constants.
        if (document.RootElement.GetProperty("corner").GetInt32() != Corner || document.RootElement.GetProperty("edge").GetInt32() != Edge) throw new InvalidDataException("主UI外框尺寸與素材不一致。");
        // Each entry maps a corner name to an array of [x, y] points.
        return JsonSerializer.Deserialize<Dictionary<string,int[][]>>(document.RootElement.GetProperty("polygons").GetRawText())!;
    }
    private static BitmapSource Image(string name)
    {
        if (images.TryGetValue(name, out var image)) return image;
        image = UiPalette.Load(Skin.UiPath(AssetFolder + "/" + name + ".png"), true);
        images[name] = image; return image;
    }
    public static void AddTo(Grid grid)
    {
        grid.UseLayoutRounding = true;
        grid.SnapsToDevicePixels = true;
        grid.Tag = "MainUiOuterFrame";
        foreach (var edge in new[] { "top", "bottom", "left", "right" })
        {
            bool horizontal = edge == "top" || edge == "bottom";
            var piece = new Border { Width = horizontal ? double.NaN : Edge, Height = horizontal ? Edge : double.NaN,
                HorizontalAlignment = horizontal ? HorizontalAlignment.Stretch : edge == "left" ? HorizontalAlignment.Left : HorizontalAlignment.Right,
                VerticalAlignment = horizontal ? (edge == "top" ? VerticalAlignment.Top : VerticalAlignment.Bottom) : VerticalAlignment.Stretch,
                Margin = horizontal ? new Thickness(Corner, 0, Corner, 0) : new Thickness(0, Corner, 0, Corner),
                Background = SettingsTheme.Tile(Image(edge)), IsHitTestVisible = false, Tag = "MainUiOuterEdge:" + edge,
                UseLayoutRounding = true, SnapsToDevicePixels = true };
            // Edges sit at Z 10 and corners at 100, so corners always draw over any edge overlap.
            Panel.SetZIndex(piece, 10);
            grid.Children.Add(piece);
        }
        foreach (var corner in cornerNames)
        {
            // Stretch.None keeps each corner at its native pixel size inside the fixed 90×90 box.
            var piece = new Image { Source=Image(corner), Width=Corner, Height=Corner, Stretch=Stretch.None,
                HorizontalAlignment = corner.EndsWith("left") ? HorizontalAlignment.Left : HorizontalAlignment.Right,
                VerticalAlignment = corner.StartsWith("top") ? VerticalAlignment.Top : VerticalAlignment.Bottom,
                IsHitTestVisible=false, Tag="T13Decor:outer-"+corner, UseLayoutRounding=true, SnapsToDevicePixels=true };
            Panel.SetZIndex(piece, 100);
            grid.Children.Add(piece);
        }
    }
    private static Geometry CornerRegion(string name, double width, double height)
    {
        // Moves the corner-local polygon to its window corner. For example, with width 800 the
        // right corners start at x = 710.
        double x = name.EndsWith("left") ? 0 : width - Corner;
        double y = name.StartsWith("top") ? 0 : height - Corner;
        var geometry = new StreamGeometry();
        using (var context = geometry.Open())
        {
            var points = polygons[name];
            // The figure is filled and closed, so the last point joins back to the first.
            context.BeginFigure(new Point(x+points[0][0],y+points[0][1]), true, true);
            for (int i=1;i<points.Length;i++) context.LineTo(new Point(x+points[i][0],y+points[i][1]), true, false);
        }
        geometry.Freeze(); return geometry;
    }
    public static Geometry BakedBorderMask(double width, double height, int screenshotFooter = 0)
    {
        // Nonzero fill lets overlapping strips and polygons merge into one covered area.
        var mask = new GeometryGroup { FillRule = FillRule.Nonzero };
        // The strips are top, bottom, left and right. The bottom strip grows upward by
        // screenshotFooter. With height 600 and footer 30, it covers y 555 to 600.
        foreach (var rect in new[] { new Rect(0, 0, width, Edge), new Rect(0, height - Edge - screenshotFooter, width, Edge + screenshotFooter), new Rect(0, 0, Edge, height), new Rect(width - Edge, 0, Edge, height) })
            mask.Children.Add(new RectangleGeometry(rect));
        foreach (var corner in cornerNames)
        {
            mask.Children.Add(CornerRegion(corner, width, height));
            // With a footer, bottom corner polygons are added at both the true bottom and the
            // bottom raised by the footer, so both positions are masked.
            if (screenshotFooter > 0 && corner.StartsWith("bottom")) mask.Children.Add(CornerRegion(corner, width, height - screenshotFooter));
        }
        mask.Freeze(); return mask;
    }
    public static void RemoveBakedBorder(Image plate, double width, double height, int screenshotFooter = 0)
    {
        // Exclude leaves the plate visible only inside the frame's inner area.
        var clip = new CombinedGeometry(GeometryCombineMode.Exclude, new RectangleGeometry(new Rect(0,0,width,height)), BakedBorderMask(width, height, screenshotFooter));
        clip.Freeze(); plate.Clip = clip;
    }
}
