/*
 * Builds panel title visuals: a caption between two diamond glyphs, or a lone diamond. Each piece
 * sits in its own non-interactive canvas of fixed height. Text is centred on the glyphs' drawn ink
 * bounds rather than on the text block's line box, so glyphs of different sizes line up visually.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
namespace LineageStatusMonitor;
public static class PanelTitle
{
    public const double ContentTop = 11, ContentHeight = 52;
    public static FrameworkElement Symbol(double size) => Piece("◈", size, false);
    public static FrameworkElement Create(string title)
    {
        var stack=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Center,VerticalAlignment=VerticalAlignment.Center}; stack.Children.Add(Piece("◈",16,false)); var caption=Piece(title,22,true); caption.Margin=new Thickness(8,0,8,0); stack.Children.Add(caption); stack.Children.Add(Piece("◈",16,false)); return stack;
    }
    private static Canvas Piece(string text, double size, bool caption)
    {
        var block = MainTabText.Style(new TextBlock { Text=text, Tag=caption?"MainPanelTitle":"MainPanelTitleDiamond" });
        // Only the caption gets an automation name; the diamond pieces get none.
        block.FontSize=size; block.Foreground=Skin.Brush("#F1DEAA"); if(caption) System.Windows.Automation.AutomationProperties.SetName(block,text);
        // Builds geometry with the block's own typeface and size, so its Bounds are the true inked
        // extent of the text.
        var geometry = new FormattedText(text, System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, new Typeface(block.FontFamily,block.FontStyle,block.FontWeight,block.FontStretch), size, block.Foreground, 1.0).BuildGeometry(new Point(0,0));
        var rect = geometry.Bounds;
        // Height is 22 for every size, so all pieces share one row height. Width is rounded up to
        // whole units.
        var canvas=new Canvas{Width=Math.Ceiling(rect.Width),Height=22,IsHitTestVisible=false};
        // Shifts the block so its ink is centred. For example, ink 20.4 wide starting at 1.2 gives
        // canvas width 21 and left (21 − 20.4)/2 − 1.2 = −0.9.
        Canvas.SetLeft(block,(canvas.Width-rect.Width)/2-rect.Left);
        Canvas.SetTop(block,(canvas.Height-rect.Height)/2-rect.Top);
        canvas.Children.Add(block);
        return canvas;
    }
}
