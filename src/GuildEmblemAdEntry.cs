/*
 * Adds a gold-styled button to a canvas; clicking it asks the hosting MainWindow, if there is one,
 * to open the guild emblem advertisement.
 */
using System.Windows;
using System.Windows.Controls;

namespace LineageStatusMonitor
{
public static class GuildEmblemAdEntry
{
    /// <summary>
    /// X is the update entry's X minus that entry's width minus an 8 px gap, so the button sits
    /// just left of it on the same bottom strip.
    /// </summary>
    public static readonly Int32Rect Area=new Int32Rect(MainUpdateEntry.Area.X-MainUpdateEntry.Area.Width-8,981,120,46);
    public static void Add(Canvas canvas)
    {
        var entry=new Button{Content="盟徽設計",ToolTip="查看盟徽設計廣告"};
        entry.Click+=delegate{(Window.GetWindow(entry) as MainWindow)?.OpenGuildEmblemAd();};
        MainFrameSkin.Gold(entry,Area.X,Area.Y,Area.Width,Area.Height,false,18,true);entry.Tag="GuildEmblemAdEntry";canvas.Children.Add(entry);
    }
}
}
