/*
 * Rebuilds the body of a canvas-based query page and places controls at fixed coordinates in
 * layers: backings at z 300, frame parts at 301, page content at 302 and clear buttons at 304.
 * Prepare strips the old body and lays down backings and titled frames, and Add, AddSearchClear
 * and Scroll then position elements over them.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace LineageStatusMonitor;

internal static class QueryPageLayout
{
    /// <summary>
    /// Sets absolute canvas position and z-index before attaching; the default 302 puts the element
    /// above the backings and frames that Prepare creates.
    /// </summary>
    public static void Add(Canvas canvas, FrameworkElement element, double x, double y, int z = 302)
    {
        Canvas.SetLeft(element, x);
        Canvas.SetTop(element, y);
        Panel.SetZIndex(element, z);
        canvas.Children.Add(element);
    }

    public static void Prepare(Canvas canvas, int[][] frames, string[] titles)
    {
        // A snapshot is iterated because Children is changed inside the loop. Elements with a top
        // from 230 up to 1035 are removed unless they carry one of the three entry tags, which are
        // lifted to 302, or an outer frame backing tag.
        foreach (var child in canvas.Children.OfType<FrameworkElement>().ToArray())
        {
            var top = Canvas.GetTop(child);
            var tag = Convert.ToString(child.Tag) ?? "";
            bool keep = tag == "MainUpdateEntry" || tag == "GuildEmblemAdEntry" || tag == "UserGuideEntry";
            if (top >= 230 && top < 1035 && !keep && !tag.StartsWith("FrameBacking:outer", StringComparison.Ordinal))
                canvas.Children.Remove(child);
            else if (keep)
                Panel.SetZIndex(child, 302);
        }
        // The two backings cover y 230 to 967 and 968 to 1035.
        Panel.SetZIndex(UnifiedTheme.AddBacking(canvas, 31, 230, 1388, 737, new Thickness(0), "QueryBodyBacking"), 300);
        Panel.SetZIndex(UnifiedTheme.AddBacking(canvas, 30, 968, 1388, 67, new Thickness(0), "FooterWithoutBakedLine"), 300);
        for (int i = 0; i < frames.Length; i++)
        {
            // Only the elements OverlayFrame appends after this count are re-layered: inner
            // backings to 300, the rest to 301; titles needs an entry for every frame.
            int start = canvas.Children.Count;
            var frame = frames[i];
            UnifiedTheme.OverlayFrame(canvas, frame[0], frame[1], frame[2], frame[3], titles[i]);
            for (int c = start; c < canvas.Children.Count; c++)
                Panel.SetZIndex(canvas.Children[c], Convert.ToString((canvas.Children[c] as FrameworkElement)?.Tag).StartsWith("FrameBacking:inner", StringComparison.Ordinal) ? 300 : 301);
        }
    }

    public static Button AddSearchClear(Canvas canvas, TextBox box, double x, double y, double width, double height)
    {
        var p = box.Padding;
        // A right padding of at least 34 keeps text clear of the 22-wide button placed 30 in from
        // the right edge.
        box.Padding = new Thickness(p.Left, p.Top, Math.Max(34, p.Right), p.Bottom);
        var clear = new Button
        {
            Width = 22,
            Height = 22,
            MinWidth = 0,
            MinHeight = 0,
            Padding = new Thickness(0),
            Focusable = false,
            ToolTip = "清除搜尋",
            Tag = "SearchClear",
            CommandParameter = box
        };
        clear.Template = (ControlTemplate)System.Windows.Markup.XamlReader.Parse(
            "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='Button'>" +
            "<Border Name='Face' Background='#777777' CornerRadius='11'><TextBlock Text='×' Foreground='White' FontFamily='Segoe UI' FontSize='20' FontWeight='Normal' HorizontalAlignment='Center' VerticalAlignment='Center' Margin='0,-2,0,0'/></Border>" +
            "<ControlTemplate.Triggers><Trigger Property='IsMouseOver' Value='True'><Setter TargetName='Face' Property='Background' Value='#AAAAAA'/></Trigger></ControlTemplate.Triggers></ControlTemplate>");
        AutomationProperties.SetName(clear, "清除搜尋");
        clear.Click += (_, e) => { e.Handled = true; box.Clear(); box.Focus(); };
        // Hidden keeps layout space; the first call sets the state for text already present.
        Action refresh = () => clear.Visibility = box.Text.Length > 0 ? Visibility.Visible : Visibility.Hidden;
        box.TextChanged += (_, _) => refresh();
        refresh();
        // For example, height 40 at y 100 centres the button at top 109.
        Add(canvas, clear, x + width - 30, y + (height - 22) / 2, 304);
        return clear;
    }

    public static DecoratedScrollViewer Scroll(Canvas canvas, SkinPage page, StackPanel content, int x, int y, int width, int height)
    {
        // Width adds the scrollbar width and 12, so 600 gives 646, while Inner keeps the content
        // size.
        var scroll = new DecoratedScrollViewer(page, "query", content)
        {
            Width = width + SettingsControlTheme.ScrollWidth + 12.0,
            Height = height
        };
        scroll.Inner.Width = width;
        scroll.Inner.Height = height;
        Add(canvas, scroll, x, y, 302);
        return scroll;
    }
}
