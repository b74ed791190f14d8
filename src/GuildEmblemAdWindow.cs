/*
 * Shows one advertisement image, loaded from the application's catalog folder, in a black window.
 * The window is sized to fit the owner's work area, or the system work area when there is no
 * loaded owner. The image is never scaled up. Escape closes the window.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace LineageStatusMonitor
{
public sealed class GuildEmblemAdWindow : Window
{
    public GuildEmblemAdWindow(MainWindow owner)
    {
        Title = "盟徽設計｜廣告"; GameTheme.Apply(this);
        Background=Brushes.Black;ShowInTaskbar=false;
        // An owner is attached only once it is loaded; otherwise the window centres on the screen
        // instead.
        if(owner!=null&&owner.IsLoaded){Owner=owner;WindowStartupLocation=WindowStartupLocation.CenterOwner;}
        else WindowStartupLocation=WindowStartupLocation.CenterScreen;
        // OnLoad caching reads the whole file during EndInit, and Freeze makes the bitmap
        // immutable before the Image uses it.
        var image=new BitmapImage();image.BeginInit();image.CacheOption=BitmapCacheOption.OnLoad;image.UriSource=new Uri(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"catalog","ui","ads","guild-emblem-design-v3.png"));image.EndInit();image.Freeze();Advertisement=new Image{Source=image,Stretch=Stretch.Uniform,HorizontalAlignment=HorizontalAlignment.Stretch,VerticalAlignment=VerticalAlignment.Stretch};
        AutomationProperties.SetName(Advertisement,"星辰盟徽設計公司廣告");RenderOptions.SetBitmapScalingMode(Advertisement,BitmapScalingMode.HighQuality);Content=Advertisement;
        Size size=FitSize(owner!=null&&owner.IsLoaded?owner.AvailableWorkArea:SystemParameters.WorkArea,image.PixelWidth,image.PixelHeight);
        // Minimums are capped by the computed size, so a small fitted window never starts below
        // its own minimum.
        Width=size.Width;Height=size.Height;MinWidth=Math.Min(360,Width);MinHeight=Math.Min(240,Height);
        PreviewKeyDown+=(s,e)=>{if(e.Key==Key.Escape){e.Handled=true;Close();}};
    }
    public static Size FitSize(Rect area,double width,double height)
    {
        // Border and drop shadow are added outside the scaled image.
        const double border=2,dropshadow=35.75;
        // Example: a 1000x800 area and a 1200x900 image give width ratio 938/1200≈0.7817 and
        // height ratio 704.25/900≈0.7825. The scale is 0.7817, giving a 940x739.25 window.
        // Max(1,…) keeps the ratio positive on tiny areas, and Min(1,…) prevents enlarging.
        double scale=Math.Min(1,Math.Min(Math.Max(1,area.Width-60-border)/width,Math.Max(1,area.Height-60-dropshadow)/height));
        return new Size(width*scale+border,height*scale+dropshadow);
    }
    public Image Advertisement{get;private set;}
}
}
