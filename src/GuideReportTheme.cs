/*
 * Builds a decorative frame around any content: a grid with the theme background holds the content
 * first, then four edge rails and four corner pieces are layered over it. Every rail and corner is
 * cut from fixed pixel rectangles of one reference bitmap. None of them take hit tests, so mouse
 * input reaches the content underneath.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace LineageStatusMonitor
{
public static class GuideReportTheme
{
    /// <summary>
    /// Each call builds a new CroppedBitmap over the skin image, so a rail or corner shows exactly
    /// the rectangle (x,y,w,h) of the reference art.
    /// </summary>
    static BitmapSource Crop(int x,int y,int w,int h){return new CroppedBitmap(Skin.Image("guide-report/frame-reference.png"),new Int32Rect(x,y,w,h));}
    static void Corner(Grid grid,int x,int y,int w,int h,bool right,bool bottom)
    {
        var corner=new Image{Source=Crop(x,y,w,h),Width=w,Height=h,Stretch=Stretch.None,HorizontalAlignment=right?HorizontalAlignment.Right:HorizontalAlignment.Left,VerticalAlignment=bottom?VerticalAlignment.Bottom:VerticalAlignment.Top,IsHitTestVisible=false,Tag="GuideReportCorner"};
        // Only the bottom-left corner is clipped. For the 100x120 piece, the clip keeps rect
        // (0,0,76,120) and rect (76,96,24,24), so the 24x96 block at its upper right stays
        // transparent.
        if(bottom&&!right)
        {
            var clip=new GeometryGroup();
            clip.Children.Add(new RectangleGeometry(new Rect(0,0,76,h)));
            clip.Children.Add(new RectangleGeometry(new Rect(76,96,w-76,h-96)));
            corner.Clip=clip;
        }
        // Z-index 10 draws corners above the rails and content, which keep the default z-index and
        // were added earlier.
        Panel.SetZIndex(corner,10);grid.Children.Add(corner);
    }
    static void Rail(Grid grid,int x,int y,int w,int h,bool horizontal,bool end)
    {
        // Horizontal rails stretch across with a fixed height and pin top or bottom by end.
        // Vertical rails stretch down with a fixed width and pin left or right. The margins stop
        // them short of the corner pieces.
        var rail=new Border{Background=SettingsTheme.Tile(Crop(x,y,w,h)),Width=horizontal?double.NaN:w,Height=horizontal?h:double.NaN,HorizontalAlignment=horizontal?HorizontalAlignment.Stretch:end?HorizontalAlignment.Right:HorizontalAlignment.Left,VerticalAlignment=horizontal?end?VerticalAlignment.Bottom:VerticalAlignment.Top:VerticalAlignment.Stretch,Margin=horizontal?new Thickness(76,0,76,0):new Thickness(0,100,0,120),IsHitTestVisible=false,Tag="GuideReportRail"};
        grid.Children.Add(rail);
    }
    public static Border Frame(UIElement content)
    {
        // Rails leave 76 px at the sides, 100 px at the top and 120 px at the bottom.
        var grid=new Grid{Background=UnifiedTheme.Background,SnapsToDevicePixels=true,Tag="GuideReportFrame"};
        // Content goes in first so the rails and corners added after it paint over its edges.
        grid.Children.Add(new Border{Child=content});
        Rail(grid,120,36,1200,16,true,false);
        Rail(grid,120,976,1200,16,true,true);
        Rail(grid,0,200,32,400,false,false);
        Rail(grid,1554,200,32,400,false,true);
        Corner(grid,0,36,76,100,false,false);
        Corner(grid,1510,36,76,100,true,false);
        Corner(grid,0,872,100,120,false,true);
        Corner(grid,1486,872,100,120,true,true);
        return new Border{Child=grid};
    }
}
}
