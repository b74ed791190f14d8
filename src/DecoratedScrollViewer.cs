/*
 * Wraps content in a ScrollViewer whose own vertical bar is hidden, and draws a separate ScrollBar
 * on the same Canvas along the right edge. The two stay in sync both ways. Moving the bar scrolls
 * the content, and any scroll, load or resize runs UpdateScroll, which copies the content's
 * extent, viewport and offset back into the bar.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace LineageStatusMonitor;

/// <summary>
/// Shared content scroller with a separately drawn vertical bar kept in sync with the content.
/// </summary>
public sealed class DecoratedScrollViewer : Canvas
{
    private readonly ScrollViewer scroll;
    /// <summary>
    /// Set while UpdateScroll writes to the bar, so the ValueChanged events this raises do not
    /// scroll the content back.
    /// </summary>
    private bool synchronizing;
    public ScrollBar Bar { get; }

    public DecoratedScrollViewer(SkinPage page, string prefix, UIElement child)
    {
        ClipToBounds = false;
        SettingsControlTheme.InstallScroll(Resources);
        scroll = new ScrollViewer { Content = child, VerticalScrollBarVisibility = ScrollBarVisibility.Hidden, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, Background = System.Windows.Media.Brushes.Transparent };
        Children.Add(scroll);
        SetLeft(scroll, 0); SetTop(scroll, 0);
        Bar = new ScrollBar { Orientation = System.Windows.Controls.Orientation.Vertical, Width = SettingsControlTheme.ScrollWidth, Style = (Style)Resources[typeof(ScrollBar)], SmallChange = 24, Tag = "MainSharedScrollBar" };
        Children.Add(Bar);
        // The bar's value is used directly as the content's vertical offset, since its Maximum is
        // the scrollable distance.
        Bar.ValueChanged += (s, e) => { if(!synchronizing) scroll.ScrollToVerticalOffset(e.NewValue); };
        // The wheel scrolls by the raw delta, so a notch reported as +120 moves the content up by
        // 120. When nothing can scroll, the event is left unhandled for other elements.
        PreviewMouseWheel += (s, e) => { if(Bar.Maximum <= 0) return; scroll.ScrollToVerticalOffset(scroll.VerticalOffset - e.Delta); e.Handled = true; };
        scroll.ScrollChanged += (s, e) => UpdateScroll(); Loaded += (s, e) => UpdateScroll(); SizeChanged += (s, e) => UpdateScroll();
    }
    public ScrollViewer Inner => scroll;
    private void UpdateScroll()
    {
        // The bar is placed from the canvas's Width and Height, so it sits flush with the right
        // edge.
        SetLeft(Bar, Math.Max(0, Width - SettingsControlTheme.ScrollWidth)); SetTop(Bar, 0); Bar.Height = Math.Max(0, Height);
        synchronizing = true;
        try
        {
            // Example: extent 1000 and viewport 400 give Maximum 600 and LargeChange 400. The bar
            // is collapsed whenever Maximum is 1 or less.
            Bar.Maximum = Math.Max(0, scroll.ExtentHeight - scroll.ViewportHeight);
            Bar.ViewportSize = scroll.ViewportHeight;
            Bar.LargeChange = Math.Max(1, scroll.ViewportHeight);
            Bar.Value = Math.Min(Bar.Maximum, scroll.VerticalOffset);
            Bar.Visibility = Bar.Maximum <= 1 ? Visibility.Collapsed : Visibility.Visible;
        }
        finally { synchronizing = false; }
    }
}
