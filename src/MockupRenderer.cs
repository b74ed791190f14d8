/*
 * Renders real WPF windows and views off screen into PNG files, driven by a text page spec, so
 * that acceptance images come from the actual controls. Render strips modifier prefixes and
 * suffixes from the spec, then either hands off to a dedicated renderer (update, window, craft
 * item, craft NPC, navigation or hover) or builds one main page element itself. Each path detaches
 * or builds a root element, runs Measure, Arrange and UpdateLayout at a fixed size, captures it
 * with RenderTargetBitmap at 96 DPI and saves it as PNG. Only the main Render path also writes a
 * layout JSON file through CollectLayout. The static hover fields carry the parsed hover spec from
 * Render into RenderNavigation.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Media;

namespace LineageStatusMonitor;

/// <summary>
/// 依真實 WPF 控制項產生視覺驗收圖稿，避免另以手繪方式重新實作介面。
/// </summary>
public static class MockupRenderer
{
    /// <summary>
    /// Hotspot key taken from the second ':' segment of a hover spec. When it is null,
    /// RenderNavigation hovers every button instead of one. Render assigns it on every hover path
    /// just before calling RenderNavigation.
    /// </summary>
    private static string? hoverKey;
    /// <summary>
    /// True when the third ':' segment of a hover spec is "leave". RenderNavigation then raises
    /// MouseLeave after MouseEnter on the same buttons.
    /// </summary>
    private static bool hoverLeave;

    /// <summary>
    /// Searches the logical tree depth first for a TabControl, sets its SelectedIndex and stops at
    /// the first match. The logical tree is used because the settings window is never shown, so its
    /// visual tree may not exist yet. Returns false when no TabControl is found.
    /// </summary>
    private static bool SelectSettingsTab(DependencyObject root, int index)
    {
        if (root is TabControl tabControl)
        {
            tabControl.SelectedIndex = index;
            return true;
        }
        // The walk stops at the first TabControl it reaches, so a TabControl nested inside it is
        // never selected.
        foreach (object child in LogicalTreeHelper.GetChildren(root))
            if (child is DependencyObject dependency && SelectSettingsTab(dependency, index))
                return true;
        return false;
    }

    /// <summary>pageName 可為 monitor、drop、craft、settings、detail:&lt;名稱&gt;、update:&lt;測試狀態&gt;、window:&lt;目前支援視窗&gt;、nav:&lt;目標&gt;、hover:&lt;按鈕&gt;、craftitem:&lt;名稱&gt;、craftnpc:&lt;名稱&gt;。</summary>
    public static void Render(string pageName, string outputPath)
    {
        // "drop-clear" renders the drop page, then clicks the preselected item's button further
        // down.
        bool clearSearch = pageName == "drop-clear";
        if (clearSearch)
            pageName = "drop";
        // "guide:" is a 6-character prefix. For example, "guide:monitor" becomes "monitor" with
        // helpGuide set, which later swaps in demo character data and rewrites the bound-window
        // texts.
        bool helpGuide = pageName.StartsWith("guide:");
        if (helpGuide)
            pageName = pageName[6..];
        // "region:X" renders the drop page with X applied as a region query. For example,
        // "region:abc" gives dropRegion "abc" and pageName "drop".
        string? dropRegion = pageName.StartsWith("region:") ? pageName[7..] : null;
        if (dropRegion != null)
            pageName = "drop";
        // Replace keeps any suffix. For example, "monitor-long@1600x900" becomes
        // "monitor@1600x900" and is then sized by the block below.
        bool longMonitor = pageName.StartsWith("monitor-long");
        if (longMonitor)
            pageName = pageName.Replace("monitor-long", "monitor");
        // Default output size is the skin's design size. Only monitor, drop and craft accept an
        // "@WxH" override here; settings pages parse their own size later.
        double outputWidth = Skin.DesignWidth, outputHeight = Skin.DesignHeight;
        if (pageName.StartsWith("monitor@") || pageName.StartsWith("drop@") || pageName.StartsWith("craft@"))
        {
            // Example: "drop@1600x900" gives width 1600, height 900 and pageName "drop". Width
            // must be 400–2400 and height 300–1800. Non-numeric parts or extra '@' or 'x' pieces
            // throw.
            string[] dimensionParts = pageName.Split('@');
            string[] dimensions = dimensionParts[1].Split('x');
            if (dimensionParts.Length != 2 || dimensions.Length != 2 || !double.TryParse(dimensions[0], out outputWidth) ||
                !double.TryParse(dimensions[1], out outputHeight) || outputWidth is < 400 or > 2400 || outputHeight is < 300 or > 1800)
                throw new ArgumentException("主畫面預覽尺寸超出範圍。");
            pageName = dimensionParts[0];
        }
        // The spec families from here to the hover branch return early. They write no layout JSON
        // and skip the blank outputPath check further down.
        if (pageName.StartsWith("update:"))
        {
            RenderUpdate(pageName["update:".Length..], outputPath);
            return;
        }
        if (pageName.StartsWith("window:"))
        {
            RenderWindow(pageName["window:".Length..], outputPath);
            return;
        }
        if (pageName.StartsWith("craftitem:"))
        {
            RenderCraftItem(pageName["craftitem:".Length..], outputPath);
            return;
        }
        if (pageName.StartsWith("craftnpc:"))
        {
            // Each comma-separated name must equal an NPC's Name exactly. Otherwise First throws
            // InvalidOperationException.
            CraftingData data = CraftingData.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "catalog", "crafting"));
            List<CraftNpc> npcs = pageName["craftnpc:".Length..].Split(',').Select(n => data.Npcs.Values.First(x => x.Name == n)).ToList();
            var window = new CraftNpcWindow(data, npcs, AppDomain.CurrentDomain.BaseDirectory);
            // The content tree is moved out of the window so it can become the Border's child,
            // because a WPF element can have only one logical parent. The Border copies
            // background, font family and foreground so inherited values match the window.
            var content = (FrameworkElement)window.Content!;
            window.Content = null;
            var panel = new Border { Background = window.Background, Child = content, Width = window.Width, Height = window.Height };
            panel.SetValue(TextElement.FontFamilyProperty, window.FontFamily);
            panel.SetValue(TextElement.ForegroundProperty, window.Foreground);
            // The window is never shown, so layout has to be forced by hand at the window's own
            // size before capture.
            panel.Measure(new Size(window.Width, window.Height)); panel.Arrange(new Rect(0, 0, window.Width, window.Height)); panel.UpdateLayout();
            // At 96 DPI one device-independent unit equals one pixel. The fractional part of the
            // window size is truncated by the int cast.
            var bitmap = new RenderTargetBitmap((int)window.Width, (int)window.Height, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(panel);
            var npcEncoder = new PngBitmapEncoder(); npcEncoder.Frames.Add(BitmapFrame.Create(bitmap));
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outputPath))!); using var output = File.Create(outputPath); npcEncoder.Save(output);
            return;
        }
        if (pageName.StartsWith("nav:"))
        {
            RenderNavigation(pageName["nav:".Length..], outputPath);
            return;
        }
        if (pageName.StartsWith("hover:"))
        {
            // Hover spec form: "hover:<pages>[:<key>[:leave]][@WxH]". The size suffix is cut off
            // first so that ':' splitting never sees it. For example,
            // "hover:drop,craft:k:leave@1600x900" gives size "@1600x900", hoverKey "k", hoverLeave
            // true, and calls RenderNavigation with "drop,craft@1600x900".
            string spec = pageName["hover:".Length..], size = "";
            int split = spec.IndexOf('@');
            if (split >= 0) { size = spec[split..]; spec = spec[..split]; }
            string[] parts = spec.Split(':');
            hoverKey = parts.Length > 1 ? parts[1] : null; hoverLeave = parts.Length > 2 && parts[2] == "leave";
            RenderNavigation(parts[0] + size, outputPath, true);
            return;
        }
        // Accepted here: ad, monitor, drop, craft, anything starting with "settings", and
        // "detail:<name>". Suffixes such as "!75" are still attached at this point and pass
        // through the prefix checks.
        if (pageName is not ("ad" or "monitor" or "drop" or "craft") && !pageName.StartsWith("settings") && !pageName.StartsWith("detail:"))
            throw new ArgumentException("頁面必須是 monitor、drop、craft、settings 或 detail:道具名稱。", nameof(pageName));
        if (string.IsNullOrWhiteSpace(outputPath))
            throw new ArgumentException("輸出路徑不可空白。", nameof(outputPath));
        // The 3-character "!75" suffix is stripped. When it is set, the element keeps its own
        // Width and Height, and only the -window settings pages allow it, as checked further down.
        bool printScale = pageName.EndsWith("!75");
        if (printScale)
            pageName = pageName[..^3];
        bool settingsImage = pageName.StartsWith("settings");
        int previewSkillCount = 0;
        // Default settings render size. An "@WxH" in the settings spec overrides it.
        double renderWidth = 1262, renderHeight = 904;
        string settingsPage = pageName;
        if (settingsImage)
        {
            // Settings spec form: "settings[-system|-items][-window][@WxH][#N]". The '#' is split
            // first because the skill count comes last. For example,
            // "settings-items-window@1400x900#20" gives count 20, page "settings-items-window" and
            // size 1400x900. The skill count must be 1–100.
            string[] skillParts = pageName.Split('#');
            if (skillParts.Length > 2 || (skillParts.Length == 2 && (!int.TryParse(skillParts[1], out previewSkillCount) || previewSkillCount is < 1 or > 100)))
                throw new ArgumentException("預覽技能數量為 1～100。");
            string[] dimensionParts = skillParts[0].Split('@');
            settingsPage = dimensionParts[0];
            if (dimensionParts.Length > 2)
                throw new ArgumentException("預覽格式：settings@1262x904#20。");
            if (dimensionParts.Length == 2)
            {
                string[] dimensions = dimensionParts[1].Split('x');
                // Height here must be at least 400, while the monitor, drop and craft override
                // allows 300.
                if (dimensions.Length != 2 || !double.TryParse(dimensions[0], out renderWidth) || !double.TryParse(dimensions[1], out renderHeight) ||
                    renderWidth is < 400 or > 2400 || renderHeight is < 400 or > 1800)
                    throw new ArgumentException("預覽尺寸超出範圍。");
            }
            // Only these six page names are accepted. Any other settings-prefixed name throws.
            if (settingsPage is not ("settings" or "settings-system" or "settings-items" or "settings-window" or "settings-system-window" or "settings-items-window"))
                throw new ArgumentException("未知設定分頁。");
        }

        FrameworkElement element;
        if (pageName == "ad")
        {
            // The ad page renders only the advertisement image element, with no owner window.
            // Width is fixed at 1200 and height follows the bitmap's pixel aspect ratio. For
            // example, an 800x600 image gives 1200x900.
            var ad = new GuildEmblemAdWindow(null);
            element = ad.Advertisement;
            // Clearing Content detaches the window's content tree before the image is measured and
            // rendered on its own.
            ad.Content = null;
            var image = (BitmapSource)ad.Advertisement.Source;
            outputWidth = 1200;
            outputHeight = Math.Round(outputWidth * image.PixelHeight / image.PixelWidth);
        }
        else if (pageName.StartsWith("settings"))
        {
            // Builds the first character's role settings from mockup data. The system tab is index
            // 1 and the items tab index 2; the plain "settings" pages keep the default tab.
            var main = new MainWindow(MainWindow.MockupSettings(), renderMockup: true);
            var settings = main.CreateRoleSettings(0, previewSkillCount);
            if (settingsPage.StartsWith("settings-system") || settingsPage.StartsWith("settings-items"))
                SelectSettingsTab((DependencyObject)settings.Content!, settingsPage.StartsWith("settings-system") ? 1 : 2);
            // A -window page renders the whole shell. Other pages render shell child 1 only. "!75"
            // renders the settings content as it stands, at its own size.
            var shell = SettingsTheme.LogicalShell(settings);
            element = printScale ? (FrameworkElement)settings.Content! : settingsPage.EndsWith("-window") ? shell : (FrameworkElement)shell.Children[1];
            if (printScale && !settingsPage.EndsWith("-window"))
                throw new ArgumentException("75% 預覽只支援 -window 頁面。");
            // The element is laid out outside its window, so resources and the inherited font and
            // foreground values are copied across. Without this, resource lookups and text
            // properties would not match the window.
            element.Resources = settings.Resources;
            element.SetValue(TextElement.FontFamilyProperty, settings.FontFamily);
            element.SetValue(TextElement.FontSizeProperty, settings.FontSize);
            element.SetValue(TextElement.ForegroundProperty, settings.Foreground);
        }
        else if (pageName == "monitor")
        {
            // The long variant gives every character the first 20 buff catalog ids. The guide
            // variant names the first character with suffix A and all others with B, and blanks
            // their window title and process name.
            var monitorSettings = MainWindow.MockupSettings();
            if (longMonitor)
                foreach (Profile profile in monitorSettings.Characters)
                    profile.MonitoredSpellIds = BuffCatalog.Load().Take(20).Select(entry => entry.Id).ToArray();
            if (helpGuide)
                for (int i = 0; i < monitorSettings.Characters.Length; i++)
                {
                    monitorSettings.Characters[i].Name = "測試角色 " + (i == 0 ? "A" : "B");
                    monitorSettings.Characters[i].WindowTitle = "";
                    monitorSettings.Characters[i].ProcessName = "";
                }
            var main = new MainWindow(monitorSettings, renderMockup: true);
            element = (FrameworkElement)main.Content!;
        }
        else if (pageName == "craft")
        {
            // The crafting view is given a preview-crafting.json path inside the output folder as
            // its data file.
            element = new CraftingView(null, Path.Combine(Path.GetDirectoryName(Path.GetFullPath(outputPath))!, "preview-crafting.json"));
        }
        else
        {
            var drop = new DropQueryView("金", "金屬盔甲");
            element = drop;
            if (dropRegion != null)
                drop.ApplyRegionQuery(dropRegion);
            if (clearSearch)
            {
                // Layout must run first so that item buttons exist in the visual tree. Then the
                // button whose Tag is the DropItem with that name is clicked. First throws when no
                // such button exists.
                drop.Measure(new Size(Skin.DesignWidth, Skin.DesignHeight));
                drop.Arrange(new Rect(0, 0, Skin.DesignWidth, Skin.DesignHeight));
                drop.UpdateLayout();
                Descendants<Button>(drop).First(b => b.Tag is DropItem item && item.Name == "金屬盔甲").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            }
            // "detail:<name>" reaches this branch and opens that item's detail after the query is
            // set up.
            if (pageName.StartsWith("detail:"))
                drop.OpenDetailByName(pageName["detail:".Length..]);
        }

        // Settings pages use the render size. All other pages use the output size, which for "ad"
        // was just derived from the image.
        double width = settingsImage ? renderWidth : outputWidth, height = settingsImage ? renderHeight : outputHeight;
        // With "!75" the element's own Width and Height are left alone. The size below then acts
        // only as a layout constraint and as the bitmap size.
        if (!printScale)
        {
            element.Width = width;
            element.Height = height;
        }
        element.Measure(new Size(width, height));
        element.Arrange(new Rect(0, 0, width, height));
        element.UpdateLayout();
        if (helpGuide)
        {
            // After layout, every TextBlock whose text starts with the bound-window prefix is
            // replaced with demo text. The second layout pass picks up the new text before
            // capture.
            foreach (var text in Descendants<TextBlock>(element).Where(t => (t.Text ?? "").StartsWith("已綁定：")))
                text.Text = "已綁定：測試遊戲視窗（示範資料）";
            element.UpdateLayout();
        }

        var capture = new RenderTargetBitmap((int)width, (int)height, 96, 96, PixelFormats.Pbgra32);
        capture.Render(element);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(capture));
        // The folder is created only when the full path has a directory part.
        string? outputDirectory = Path.GetDirectoryName(Path.GetFullPath(outputPath));
        if (!string.IsNullOrEmpty(outputDirectory))
            Directory.CreateDirectory(outputDirectory);
        using (var output = File.Create(outputPath))
            encoder.Save(output);

        // Writes a sidecar next to the image, for example "a.png.layout.json". Its records have
        // bounds relative to the captured element.
        var layout = new List<object>();
        CollectLayout(element, element, layout);
        File.WriteAllText(outputPath + ".layout.json", JsonSerializer.Serialize(layout, new JsonSerializerOptions { WriteIndented = true }));
    }

    private static void RenderUpdate(string spec, string outputPath)
    {
        string[] parts = spec.Split('@');
        double scale = 1;
        if (parts.Length > 2 || (parts.Length == 2 && (!double.TryParse(parts[1], System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out scale) || scale is < .3 or > 1)))
            throw new ArgumentException("更新介面預覽格式：update:newer@0.75（0.3～1）。");

        // The code relies on OpenUpdatePanel having set OpenUpdateWindow, which is dereferenced
        // with '!' below.
        var window = new MainWindow(MainWindow.MockupSettings(), renderMockup: true);
        window.ApplyUpdateResultForPreview(PreviewStatus(parts[0]));
        window.OpenUpdatePanel();

        // 取出按鈕開啟的更新視窗內容，再以等比例縮放整個畫面。
        var update = window.OpenUpdateWindow!;
        var content = update.Surface;
        ((Grid)update.Content!).Children.Clear();
        update.Content = null;
        // Uniform stretch scales the whole surface while keeping its aspect ratio. The black
        // Border fills any space left around it.
        var viewBox = new Viewbox { Child = content, Stretch = Stretch.Uniform };
        viewBox.Resources = update.Resources;
        viewBox.SetValue(TextElement.FontFamilyProperty, update.FontFamily);
        viewBox.SetValue(TextElement.FontSizeProperty, update.FontSize);
        viewBox.SetValue(TextElement.ForegroundProperty, update.Foreground);

        // The base size is 1448x1086, scaled and rounded to even. For example, scale 0.75 gives
        // 1086x814, because 814.5 rounds to 814.
        int outputWidth = (int)Math.Round(1448 * scale), outputHeight = (int)Math.Round(1086 * scale);
        var panel = new Border { Background = Brushes.Black, Child = viewBox, Width = outputWidth, Height = outputHeight };
        panel.Measure(new Size(outputWidth, outputHeight));
        panel.Arrange(new Rect(0, 0, outputWidth, outputHeight));
        panel.UpdateLayout();

        var capture = new RenderTargetBitmap(outputWidth, outputHeight, 96, 96, PixelFormats.Pbgra32);
        capture.Render(panel);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(capture));
        string? outputDirectory = Path.GetDirectoryName(Path.GetFullPath(outputPath));
        if (!string.IsNullOrEmpty(outputDirectory))
            Directory.CreateDirectory(outputDirectory);
        using var output = File.Create(outputPath);
        encoder.Save(output);
    }

    private static void RenderCraftItem(string spec, string outputPath)
    {
        // name|套組index|數量|favorite=1|onlymissing=0|basic=1|diagram=1|overview=1|total=<材料名稱>
        string[] parts = spec.Split('|');
        // The crafting view uses a preview-crafting.json in the output folder, as the craft page
        // does.
        var view = new CraftingView(null, Path.Combine(Path.GetDirectoryName(Path.GetFullPath(outputPath))!, "preview-crafting.json"));
        if (!view.SelectByName(parts[0]))
            throw new ArgumentException("找不到製作項目：" + parts[0]);
        if (parts.Length > 1 && parts[1].Length > 0)
            view.Choose(view.Data.RecipesFor(view.Selected.ItemId)[int.Parse(parts[1]) - 1]);
        if (parts.Length > 2 && parts[2].Length > 0)
            view.QuantityBox.Text = parts[2];
        // Fields 0–2 are positional; flags are matched anywhere from index 3 on. diagram=1 returns
        // before the onlymissing, basic, total and favorite flags are applied, but after the
        // recipe and quantity are set.
        if (parts.Skip(3).Contains("diagram=1"))
        {
            RenderCraftDiagram(view, outputPath, parts.Skip(3).Contains("overview=1"));
            return;
        }
        // Unlike the other flags, onlymissing=0 is recognised only at index 3 exactly.
        if (parts.Length > 3 && parts[3] == "onlymissing=0")
            view.SetOnlyMissing(false);
        if (parts.Skip(3).Contains("basic=1"))
            Descendants<Button>(view).Single(b => Convert.ToString(b.Content) == "基礎材料").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        string? totalName = parts.Skip(3).FirstOrDefault(p => p.StartsWith("total="));
        // The text after "total=" (6 characters) must equal the name of exactly one current
        // total's item. Single throws when there is none or more than one. The total is toggled
        // before layout.
        string? totalKey = totalName == null ? null : view.CurrentTotals.Single(t => view.Data.NameOfKey(t.ItemId) == totalName[6..]).ItemId;
        if (totalKey != null)
            view.ToggleTotal(totalKey);
        if (parts.Skip(3).Contains("favorite=1"))
        {
            // Layout runs first so the favourite star and the notes box exist in the visual tree.
            // The star is clicked only when it is not already filled, so the result is always
            // starred. Then the notes box gets sample text.
            view.Width = Skin.DesignWidth; view.Height = Skin.DesignHeight;
            view.Measure(new Size(view.Width, view.Height)); view.Arrange(new Rect(0, 0, view.Width, view.Height)); view.UpdateLayout();
            var star = Descendants<Button>(view).Single(b => Convert.ToString(b.Tag) == "CraftFavorite:" + view.Selected.UserKey);
            if (Convert.ToString(star.Content) != "★")
                star.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Descendants<TextBox>(view).Single(b => Convert.ToString(b.Tag) == "CraftSessionNotes").Text = "範例備註：材料準備好後繼續製作。";
        }
        double width = Skin.DesignWidth, height = Skin.DesignHeight;
        view.Width = width; view.Height = height;
        view.Measure(new Size(width, height)); view.Arrange(new Rect(0, 0, width, height)); view.UpdateLayout();
        // Scrolls the need list so that the subtotal or need row tagged with the toggled key sits
        // at the top. The offset is that row's Y position inside NeedRows. The scroll viewer is
        // the one whose inner content is NeedRows.
        if (totalKey != null)
        {
            FrameworkElement start = view.NeedRows.Children.OfType<FrameworkElement>().First(e =>
                Convert.ToString(e.Tag) == "CraftSubtotal:" + totalKey || Convert.ToString(e.Tag) == "CraftNeed:" + totalKey);
            ScrollViewer scroll = Descendants<DecoratedScrollViewer>(view).Single(s => s.Inner.Content == view.NeedRows).Inner;
            scroll.ScrollToVerticalOffset(start.TranslatePoint(new Point(), view.NeedRows).Y);
            view.UpdateLayout();
        }
        var capture = new RenderTargetBitmap((int)width, (int)height, 96, 96, PixelFormats.Pbgra32);
        capture.Render(view);
        var encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(capture));
        string? craftDirectory = Path.GetDirectoryName(Path.GetFullPath(outputPath));
        if (!string.IsNullOrEmpty(craftDirectory)) Directory.CreateDirectory(craftDirectory);
        using var craftOutput = File.Create(outputPath); encoder.Save(craftOutput);
    }

    /// <summary>
    /// Renders the crafting diagram at a fixed 1280x900 inside the frame built by
    /// CraftDiagramView.Frame.
    /// </summary>
    private static void RenderCraftDiagram(CraftingView view, string outputPath, bool overview)
    {
        CraftDiagramView diagram = view.CreateDiagramView();
        FrameworkElement surface = CraftDiagramView.Frame(diagram);
        double width = 1280, height = 900;
        surface.Width = width; surface.Height = height;
        surface.Measure(new Size(width, height)); surface.Arrange(new Rect(0, 0, width, height)); surface.UpdateLayout();
        if (overview)
        {
            // FitDiagram is called only after the surface has been arranged at its final size. The
            // layout is then refreshed before capture.
            diagram.FitDiagram();
            surface.UpdateLayout();
        }
        var capture = new RenderTargetBitmap((int)width, (int)height, 96, 96, PixelFormats.Pbgra32);
        capture.Render(surface);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(capture));
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outputPath))!);
        using var output = File.Create(outputPath);
        encoder.Save(output);
    }

    private static void RenderNavigation(string spec, string outputPath, bool hover = false)
    {
        string[] parts = spec.Split('@');
        double width = Skin.DesignWidth, height = Skin.DesignHeight;
        if (parts.Length == 2)
        {
            string[] dimensions = parts[1].Split('x');
            if (dimensions.Length != 2 || !double.TryParse(dimensions[0], out width) || !double.TryParse(dimensions[1], out height) || width is < 400 or > 2400 || height is < 300 or > 1800)
                throw new ArgumentException("導覽預覽尺寸超出範圍。");
        }
        var window = new MainWindow(MainWindow.MockupSettings(), renderMockup: true);
        var content = (FrameworkElement)window.Content!;
        // The content moves into the Border for manual layout, while the window object is still
        // used for Navigate.
        window.Content = null;
        var panel = new Border { Background = Brushes.Black, Child = content, Width = width, Height = height };
        foreach (string target in parts[0].Split(','))
        {
            window.Navigate(target == "drop" ? MainTab.DropSearch :
                target == "craft" ? MainTab.Crafting :
                MainTab.Monitor, null);
            panel.Measure(new Size(width, height)); panel.Arrange(new Rect(0, 0, width, height)); panel.UpdateLayout();
        }
        if (hover)
        {
            List<Button> buttons = Descendants<Button>(panel).ToList();
            // The hotspot is looked up on the last navigated page's layout. A button is kept when
            // its visual parent is a Grid placed exactly at that hotspot's Canvas left and top.
            // For example, hotspot [120, 40] matches a Grid with Left 120 and Top 40. Exactly one
            // match is required.
            if (hoverKey != null)
            {
                // key 是頁面佈局中的熱點識別碼，依最後導覽到的頁面查詢位置。
                SkinPage page = Skin.Layout.Page(parts[0].Split(',').Last());
                int[]? point = page.Hotspot(hoverKey);
                buttons = buttons.Where(b => VisualTreeHelper.GetParent(b) is Grid g && point != null && Canvas.GetLeft(g) == point[0] && Canvas.GetTop(g) == point[1]).ToList();
                if (buttons.Count != 1)
                    throw new ArgumentException("找不到頁籤：" + hoverKey);
            }
            foreach (Button button in buttons)
                button.RaiseEvent(new MouseEventArgs(Mouse.PrimaryDevice, 0) { RoutedEvent = UIElement.MouseEnterEvent });
            if (hoverLeave)
                foreach (Button button in buttons)
                    button.RaiseEvent(new MouseEventArgs(Mouse.PrimaryDevice, 0) { RoutedEvent = UIElement.MouseLeaveEvent });
            panel.UpdateLayout();
        }
        var capture = new RenderTargetBitmap((int)width, (int)height, 96, 96, PixelFormats.Pbgra32);
        capture.Render(panel);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(capture));
        string? directory = Path.GetDirectoryName(Path.GetFullPath(outputPath));
        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);
        using var output = File.Create(outputPath);
        encoder.Save(output);
    }

    /// <summary>
    /// Yields the root first and then its visual children in depth-first order. Only elements
    /// already in the visual tree are found, so callers lay out before searching.
    /// </summary>
    private static IEnumerable<T> Descendants<T>(DependencyObject root) where T : DependencyObject
    {
        if (root is T match)
            yield return match;
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
            foreach (T child in Descendants<T>(VisualTreeHelper.GetChild(root, i)))
                yield return child;
    }

    private static void RenderWindow(string spec, string outputPath)
    {
        // The context case renders the drop query menu on its own, with seven region items added.
        // It is measured with height up to 600 and then arranged at its desired height, 330 wide.
        if (spec == "context")
        {
            // 脫離主視窗單獨繪製右鍵選單，沿用其內建佈局。
            ContextMenu menu = DropQueryView.QueryMenu();
            foreach (string region in new[] { "古魯丁", "妖精森林", "亞丁大陸", "肯特", "風木", "說話之島", "銀騎士地區" })
                menu.Items.Add(new MenuItem { Header = "檢索此地區：" + region });
            menu.Visibility = Visibility.Visible;
            menu.Width = 330;
            menu.ApplyTemplate();
            menu.Measure(new Size(330, 600));
            menu.Arrange(new Rect(0, 0, 330, menu.DesiredSize.Height));
            menu.UpdateLayout();
            // Ceiling keeps a fractional height from being cut off. Max(1) is needed because
            // RenderTargetBitmap rejects a zero dimension.
            var menuBitmap = new RenderTargetBitmap(330, Math.Max(1, (int)Math.Ceiling(menu.ActualHeight)), 96, 96, PixelFormats.Pbgra32);
            menuBitmap.Render(menu);
            var menuEncoder = new PngBitmapEncoder();
            menuEncoder.Frames.Add(BitmapFrame.Create(menuBitmap));
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outputPath))!);
            using var menuOutput = File.Create(outputPath);
            menuEncoder.Save(menuOutput);
            return;
        }
        // Spec form: "<name>[-stepN][@WxH]". The step part is honoured only for names starting
        // with "help-". For example, "help-3-step2" gives chapter index 2 and step index 1.
        string[] parts = spec.Split('@');
        int helpStep = -1;
        string[] stepParts = parts[0].Split("-step", StringSplitOptions.None);
        if (stepParts.Length == 2 && stepParts[0].StartsWith("help-")) { helpStep = int.Parse(stepParts[1]) - 1; parts[0] = stepParts[0]; }
        var main = new MainWindow(MainWindow.MockupSettings(), renderMockup: true);
        // "help" keeps the default chapter. "help-N" reads the text after 5 characters as a
        // 1-based chapter number.
        UserGuideWindow CreateGuide()
        {
            var guide = new UserGuideWindow(main);
            if (parts[0] != "help")
                guide.Chapters.SelectedIndex = int.Parse(parts[0][5..]) - 1;
            if (helpStep >= 0)
                guide.Walkthrough.SelectStep(helpStep);
            return guide;
        }
        // "main" reuses the mockup main window that also owns the dialogs built from it. Unknown
        // names throw.
        Window target = parts[0] switch
        {
            "main" => main,
            "ad" => new GuildEmblemAdWindow(main),
            "voice" => new VoiceSettingsWindow(null, new VoiceSettings(), BuffCatalog.Load()),
            "item" => new ItemSettingsWindow(null, MainWindow.MockupSettings().Characters[0], null),
            "export" => main.CreateExportDialog(null),
            "help" or "help-1" or "help-2" or "help-3" or "help-4" or "help-5" or "help-6" => CreateGuide(),
            "target" => main.CreateTargetPicker(0),
            _ => throw new ArgumentException("未知視窗：" + parts[0])
        };
        // Without an explicit size, the window uses at least 800x600, or its MinWidth and
        // MinHeight when those are larger. For example, MinWidth 900 gives 900. "@WxH" overrides
        // this within 300–2400 by 250–1800.
        double width = double.IsNaN(target.Width) ? Math.Max(target.MinWidth, 800) : target.Width;
        double height = double.IsNaN(target.Height) ? Math.Max(target.MinHeight, 600) : target.Height;
        if (parts.Length == 2)
        {
            string[] dimensions = parts[1].Split('x');
            if (dimensions.Length != 2 || !double.TryParse(dimensions[0], out width) || !double.TryParse(dimensions[1], out height) || width is < 300 or > 2400 || height is < 250 or > 1800)
                throw new ArgumentException("視窗預覽尺寸超出範圍。");
        }
        var content = (FrameworkElement)target.Content!;
        target.Content = null;
        FrameworkElement root = content;
        // Borderless windows get a caption row of CaptionHeight added above the content, because
        // the window's own chrome is not drawn. The three excluded types are rendered without this
        // caption row.
        if (target.WindowStyle == WindowStyle.None && target is not BuffSettingsWindow and not UpdateWindow and not FloatingMonitorWindow)
        {
            var captioned = new Grid();
            captioned.RowDefinitions.Add(new RowDefinition { Height = new GridLength(GameTheme.CaptionHeight) });
            captioned.RowDefinitions.Add(new RowDefinition());
            captioned.Children.Add(AppCaptionTheme.CreateCaption(target));
            Grid.SetRow(content, 1);
            captioned.Children.Add(content);
            root = captioned;
        }
        var panel = new Border { Background = target.Background, Child = root, Width = width, Height = height };
        // Resources and inherited text properties are copied from the window, because the content
        // is laid out outside it.
        panel.Resources = target.Resources;
        panel.SetValue(TextElement.FontFamilyProperty, target.FontFamily);
        panel.SetValue(TextElement.FontSizeProperty, target.FontSize);
        panel.SetValue(TextElement.ForegroundProperty, target.Foreground);
        panel.Measure(new Size(width, height)); panel.Arrange(new Rect(0, 0, width, height)); panel.UpdateLayout();
        var capture = new RenderTargetBitmap((int)width, (int)height, 96, 96, PixelFormats.Pbgra32);
        capture.Render(panel);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(capture));
        string? directory = Path.GetDirectoryName(Path.GetFullPath(outputPath));
        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);
        using var output = File.Create(outputPath);
        encoder.Save(output);
    }

    /// <summary>
    /// Builds an UpdateStatus for a named preview state. newer, same and local compare fixed or
    /// current three-part versions against UpdateChecker.Current through From. checking marks the
    /// local-version status as checking. long gives 14 newline-joined note lines, for checking
    /// scrolling and wrapping. Any other name throws.
    /// </summary>
    public static UpdateStatus PreviewStatus(string state)
    {
        Func<string, ReleaseManifest> release = version => new ReleaseManifest
        {
            Version = version,
            DownloadUrl = "https://drive.google.com/file/d/preview/view",
            Notes = "預覽用版本說明：修正按鈕位置，並把版本資訊集中到更新介面。"
        };
        return state switch
        {
            "newer" => UpdateStatus.From(release("99.0.0"), UpdateChecker.Current),
            "same" => UpdateStatus.From(release(UpdateChecker.Current.ToString(3)), UpdateChecker.Current),
            "local" => UpdateStatus.From(release("0.13.8"), UpdateChecker.Current),
            "unset" => UpdateStatus.NotConfigured,
            "failed" => UpdateStatus.Failed("無法連線（預覽）"),
            "checking" => UpdateStatus.From(release("0.13.8"), UpdateChecker.Current).Checking(),
            "long" => UpdateStatus.From(new ReleaseManifest
            {
                Version = "99.0.0",
                DownloadUrl = "https://drive.google.com/file/d/preview/view",
                Notes = string.Join("\n", Enumerable.Range(1, 14).Select(i =>
                    $"預覽用長說明第 {i} 行：確認更新說明可以捲動，文字過長時會自動換行，不會蓋到右側捲軸或框線。"))
            }, UpdateChecker.Current),
            _ => throw new ArgumentException("未知更新狀態：" + state)
        };
    }

    private static object Bounds(FrameworkElement element, FrameworkElement root)
    {
        // Maps the element's laid-out box into root coordinates. TransformToAncestor throws when
        // the element is not a descendant of root.
        Rect rect = element.TransformToAncestor(root).TransformBounds(new Rect(0, 0, element.ActualWidth, element.ActualHeight));
        return new { x = rect.X, y = rect.Y, w = rect.Width, h = rect.Height };
    }

    /// <summary>
    /// Walks the visual tree in pre-order and records selected skin elements with their bounds
    /// relative to root. A node matching several checks adds one record for each.
    /// </summary>
    private static void CollectLayout(DependencyObject node, FrameworkElement root, List<object> records)
    {
        if (node is SettingsFrame frame)
            records.Add(new { type = "frame", level = (int)frame.Level, outer = Bounds(frame, root), inner = Bounds(frame.ContentHost, root), clip = frame.ContentHost.ClipToBounds });
        if (node is ScrollViewer scroll)
            records.Add(new { type = "scroll", box = Bounds(scroll, root), extentHeight = scroll.ExtentHeight, viewportHeight = scroll.ViewportHeight, extentWidth = scroll.ExtentWidth, viewportWidth = scroll.ViewportWidth });
        // Borders whose name starts with "P" and have an image brush background are recorded with
        // the brush viewport, tile mode and the atlas bitmap's pixel size and DPI.
        if (node is Border border && border.Name.StartsWith("P") && border.Background is ImageBrush tile)
        {
            var bitmap = (BitmapSource)tile.ImageSource;
            records.Add(new { type = "buttonTile", name = border.Name, box = Bounds(border, root), viewport = tile.Viewport.ToString(), mode = tile.TileMode.ToString(), atlasWidth = bitmap.PixelWidth, atlasHeight = bitmap.PixelHeight, dpiX = bitmap.DpiX, dpiY = bitmap.DpiY });
        }
        if (node is Border trim && (trim.Name == "Tableft" || trim.Name == "Tabright") && trim.Background is ImageBrush)
            records.Add(new { type = "tabTrim", side = trim.Name == "Tableft" ? "left" : "right", active = trim.Background == trim.TryFindResource("SettingsTab-active-left") || trim.Background == trim.TryFindResource("SettingsTab-active-right"), box = Bounds(trim, root) });
        if (node is Border tabTitle && Convert.ToString(tabTitle.Tag)!.StartsWith("T13TitleSide:"))
            records.Add(new { type = "titleSide", side = Convert.ToString(tabTitle.Tag), box = Bounds(tabTitle, root) });
        if (node is System.Windows.Shapes.Path tabSurface && tabSurface.Name == "Tabsurface")
            records.Add(new { type = "tabSurface", box = Bounds(tabSurface, root), active = tabSurface.Fill == tabSurface.TryFindResource("SettingsTab-active-middle") });
        if (node is Grid tabBand && tabBand.Name == "TabBand")
            records.Add(new { type = "tabBand", box = Bounds(tabBand, root) });
        // The tag prefix selects the record type, with the checks made in the order written.
        // Images with other tags are not recorded.
        if (node is Image image && image.Tag is string imageName && (imageName.StartsWith("T13Decor:") || imageName.StartsWith("T13Join:") || imageName.StartsWith("T13TabIcon:") || imageName.StartsWith("T13CaptionIcon:") || imageName.StartsWith("T13TabBandDecor:")))
            records.Add(new { type = imageName.StartsWith("T13Decor:") ? "decoration" : imageName.StartsWith("T13Join:") ? "titleJoin" : imageName.StartsWith("T13TabIcon:") ? "tabIcon" : imageName.StartsWith("T13TabBandDecor:") ? "tabBandDecor" : "captionIcon", name = imageName, box = Bounds(image, root), stretch = image.Stretch.ToString(), zIndex = Panel.GetZIndex(image) });
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++)
            CollectLayout(VisualTreeHelper.GetChild(node, i), root, records);
    }
}
