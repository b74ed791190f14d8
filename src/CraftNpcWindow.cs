/*
 * Builds, in code, a window that lists each crafting NPC with its name, its location text and,
 * when it has guide steps, its ordered steps, each with an optional image loaded from the catalog
 * folder. The constructor fills a stack panel inside a scroll viewer above a close button and
 * estimates a height from the NPC list. Once loaded, the window shrinks and moves itself to fit
 * the work area.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace LineageStatusMonitor;

public sealed class CraftNpcWindow : Window
{
    public CraftNpcWindow(CraftingData data, IList<CraftNpc> npcs, string baseDirectory)
    {
        Title = "製作 NPC 與位置";
        Width = 560;
        // Each NPC adds 70 units of height without a guide or 300 with one, plus 180 base, capped
        // at 760; for example, one NPC with a guide and one without gives 180+70+300 = 550.
        Height = Math.Min(760, 180 + npcs.Sum(n => n.LocationGuide is null ? 70 : 300));
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        GameTheme.Apply(this);
        var panel = new StackPanel { Margin = new Thickness(6) };
        foreach (var npc in npcs)
        {
            panel.Children.Add(new TextBlock
            {
                Text = npc.Label, FontSize = 19, FontWeight = FontWeights.Bold,
                Foreground = Skin.Brush("#E3C262"), Margin = new Thickness(0, 8, 0, 2),
                Tag = "CraftNpcName"
            });
            panel.Children.Add(new TextBlock
            {
                Text = "所在地：" + (string.IsNullOrWhiteSpace(npc.LocationText) ? "—" : npc.LocationText),
                FontSize = 15, Foreground = GameTheme.Ink, TextWrapping = TextWrapping.Wrap
            });
            var guide = npc.LocationGuide;
            // Only a guide with at least one step adds the summary and steps; a null guide or an
            // empty step list leaves just the name and location.
            if (guide?.Steps is { Count: > 0 } steps)
            {
                panel.Children.Add(new TextBlock
                {
                    Text = "位置導引：" + guide.Summary, FontSize = 15,
                    Foreground = Skin.Brush("#C9C6B6"), TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 6, 0, 2), Tag = "CraftNpcGuide"
                });
                // Steps are shown sorted by their Order value, and that value, not the position in
                // the list, is the printed number.
                foreach (var step in steps.OrderBy(x => x.Order))
                {
                    panel.Children.Add(new TextBlock
                    {
                        Text = step.Order + ". " + step.Text, FontSize = 15,
                        Foreground = GameTheme.Ink, TextWrapping = TextWrapping.Wrap,
                        Margin = new Thickness(8, 4, 0, 2)
                    });
                    // A null image becomes an empty path piece, and Load then returns null before
                    // touching the disk, so the step shows text only.
                    var relative = (step.Image ?? "").Replace('/', Path.DirectorySeparatorChar);
                    var path = Path.Combine(baseDirectory, "catalog", "crafting", relative);
                    if (Load(path, step.Image) is { } img)
                        panel.Children.Add(new Image
                        {
                            Source = img, MaxWidth = 480, Stretch = Stretch.Uniform,
                            HorizontalAlignment = HorizontalAlignment.Left,
                            Margin = new Thickness(8, 2, 0, 6), Tag = "CraftNpcGuideImage"
                        });
                }
            }
        }
        var close = new Button { Content = "關閉", Width = 110, Height = 40, MinHeight = 0,
                                 HorizontalAlignment = HorizontalAlignment.Right,
                                 Margin = new Thickness(0, 10, 0, 0) };
        close.Click += (_, _) => Close();
        var root = new DockPanel { Margin = new Thickness(10) };
        // The button is docked and added before the scroll viewer so the last child fills the
        // space left above it.
        DockPanel.SetDock(close, Dock.Bottom);
        root.Children.Add(close);
        root.Children.Add(new ScrollViewer { Content = panel,
                                              VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Content = GameTheme.Frame(root);
        // Owner is read at Loaded rather than in the constructor, so an owner assigned after
        // construction is still used, with the system work area as fallback.
        Loaded += (_, _) =>
            FitToWorkArea((Owner as MainWindow)?.AvailableWorkArea
                          ?? SystemParameters.WorkArea);
    }

    internal void FitToWorkArea(Rect area)
    {
        // Keeps a 24-unit margin but never drops below 1, so a tiny or empty area still gives a
        // positive size.
        Width = Math.Min(Width, Math.Max(1, area.Width - 24));
        Height = Math.Min(Height, Math.Max(1, area.Height - 24));
        // Left and Top stay NaN until a position is set; clamping is skipped then so NaN is not
        // written back.
        if (!double.IsNaN(Left))
            Left = Math.Max(area.Left, Math.Min(Left, area.Right - Width));
        if (!double.IsNaN(Top))
            Top = Math.Max(area.Top, Math.Min(Top, area.Bottom - Height));
    }

    static BitmapSource? Load(string path, string? relative)
    {
        // Blank image names and missing files give null, so a bad step simply has no picture.
        if (string.IsNullOrWhiteSpace(relative) || !File.Exists(path)) return null;
        try
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad reads the whole file during EndInit, so the file is not held open afterwards.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.UriSource = new Uri(path);
            bitmap.EndInit();
            // Freezing makes the bitmap read-only; any decoding failure above is swallowed and
            // yields null.
            bitmap.Freeze();
            return bitmap;
        }
        catch { return null; }
    }
}
