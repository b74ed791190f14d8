/*
 * Builds a three-column drop lookup page on a skinned canvas: item search on the left, monsters
 * that drop the chosen item in the middle, and the chosen monster's full drop list on the right.
 * Typing, filters and paging feed ShowItems, which re-queries the item catalog and then calls
 * ShowMonsters. ShowMonsters calls ShowMonster, which calls ShowDrops, so each level rebuilds
 * everything below it. Clicking a region runs a region query and pushes the previous query,
 * monster and scroll offsets onto a stack that Esc pops. Several flags mute text-change and
 * selection handlers while the code sets controls itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using WpfButton = System.Windows.Controls.Button;
using MenuItem = System.Windows.Controls.MenuItem;

namespace LineageStatusMonitor;

internal sealed class DropQueryView : Grid
{
    /// <summary>
    /// Parsed once and shared by every item, monster and drop row button and by the favourite star:
    /// a background border plus a hover overlay whose opacity switches from 0 to 1 under the mouse.
    /// </summary>
    private static readonly ControlTemplate rowTemplate = (ControlTemplate)XamlReader.Parse(
        "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='Button'><Grid><Border Background='{TemplateBinding Background}'/><Border Name='Hover' Background='#18D7C28E' Opacity='0'/><ContentPresenter/></Grid><ControlTemplate.Triggers><Trigger Property='IsMouseOver' Value='True'><Setter TargetName='Hover' Property='Opacity' Value='1'/></Trigger></ControlTemplate.Triggers></ControlTemplate>");
    /// <summary>
    /// GroupName matches a trimmed category against these three arrays in order; a category in none
    /// of them falls into "其他".
    /// </summary>
    private static readonly string[] WeaponCategories = {"單手劍", "雙手劍", "矛", "弓", "鈍器", "魔杖"};
    private static readonly string[] ArmorCategories = {"盔甲", "頭盔", "盾牌", "長靴", "手套", "斗篷", "T恤"};
    private static readonly string[] AccessoryCategories = {"腰帶", "戒指", "項鍊"};
    /// <summary>
    /// Suggestion buttons show their Content as wrapped, centred text; the highlight overlay
    /// appears on mouse-over or keyboard focus, darkens while pressed, and a disabled button drops
    /// to 0.45 opacity.
    /// </summary>
    private static readonly ControlTemplate suggestionTemplate = (ControlTemplate)XamlReader.Parse("<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='Button'>\n   <Grid Background='{TemplateBinding Background}'>\n    <Border Name='Highlight' Background='#259D8648' Opacity='0'/>\n    <TextBlock Text='{TemplateBinding Content}' Foreground='{TemplateBinding Foreground}' Margin='{TemplateBinding Padding}' TextAlignment='Center' VerticalAlignment='Center' TextWrapping='Wrap'/>\n   </Grid>\n   <ControlTemplate.Triggers>\n    <Trigger Property='IsMouseOver' Value='True'><Setter TargetName='Highlight' Property='Opacity' Value='1'/></Trigger>\n    <Trigger Property='IsKeyboardFocused' Value='True'><Setter TargetName='Highlight' Property='Opacity' Value='1'/></Trigger>\n    <Trigger Property='IsPressed' Value='True'><Setter TargetName='Highlight' Property='Background' Value='#409D8648'/></Trigger>\n    <Trigger Property='IsEnabled' Value='False'><Setter Property='Opacity' Value='0.45'/></Trigger>\n   </ControlTemplate.Triggers>\n  </ControlTemplate>");
    private readonly TextBox search = new();
    private readonly TextBox monsterSearch = new();
    private readonly StackPanel itemRows = new();
    private readonly StackPanel monsterRows = new();
    private readonly StackPanel details = new();
    private readonly TextBlock status = new();
    private readonly TextBlock source = new();
    private readonly TextBlock itemCount = new();
    private readonly TextBlock monsterName = new();
    private readonly TextBlock monsterInfo = new();
    private readonly TextBlock monsterRegions = new();
    private readonly TextBlock dropCount = new();
    private readonly TextBlock imageMissing = new();
    private readonly Image monsterImage = new();
    /// <summary>
    /// Each ApplyRegionQuery pushes the state it replaces; Esc pops one entry. Any fresh item or
    /// monster search clears the whole stack.
    /// </summary>
    private readonly Stack<RegionReturnState> regionHistory = new();
    /// <summary>
    /// Non-null while the middle column lists a region's monsters instead of search or item
    /// results. ShowMonsters checks it first.
    /// </summary>
    private string regionQuery;
    private DecoratedScrollViewer monsterScroll;
    private DecoratedScrollViewer dropScroll;
    /// <summary>
    /// Set while the code writes monsterSearch.Text itself, so the TextChanged handler does not
    /// clear the region stack or restart the search.
    /// </summary>
    private bool changingRegion;
    /// <summary>
    /// Set when the user clicks the selected item again to deselect it; it stops ShowItems from
    /// auto-selecting the first result until the search text changes.
    /// </summary>
    private bool itemSelectionCleared;
    /// <summary>
    /// True when the user deselected a monster; ShowMonsters then leaves the detail column empty
    /// instead of falling back to the first monster.
    /// </summary>
    private bool monsterSelectionCleared;
    private Canvas rootCanvas;
    private DropDatabase database;
    private DropItem selectedItem;
    private DropMonsterGroup selectedMonster;
    private readonly List<WpfButton> itemGroups = new();
    private readonly List<WpfButton> dropGroups = new();
    private string itemGroup = "全部";
    private string dropGroup = "全部";
    /// <summary>
    /// Item id to absolute icon file path, filled once from item_details.json by LoadIcons.
    /// </summary>
    private readonly Dictionary<int, string> itemIcons = new();
    /// <summary>
    /// Decoded bitmaps by item id. A failed decode is stored as null so the file is not decoded
    /// again on every redraw.
    /// </summary>
    private readonly Dictionary<int, BitmapSource> decodedIcons = new();
    /// <summary>
    /// Applied once at the end of Build. initialItem is preferred over the first result when
    /// ShowItems auto-selects.
    /// </summary>
    private readonly string initialSearch;
    private readonly string initialItem;
    private readonly ComboBox itemSubtype = new();
    private readonly CheckBox exactSearch = new();
    private readonly CheckBox favoriteOnly = new();
    private readonly TextBlock pageLabel = new();
    /// <summary>
    /// Class ids checked in the class panel. Empty means no class restriction.
    /// </summary>
    private readonly HashSet<string> selectedClasses = new();
    private readonly Dictionary<string, CheckBox> classChoices = new();
    private ItemSearchCatalog itemSearchCatalog;
    private ItemBrowserStore browserStore;
    private readonly StackPanel suggestionRows = new();
    /// <summary>
    /// One-based page number sent to the catalog. ShowItems reads it back from the result, so the
    /// catalog decides the page actually shown.
    /// </summary>
    private int itemPage = 1;
    private WpfButton previousPage;
    private WpfButton nextPage;
    private WpfButton classFilter;
    private readonly TextBlock suggestionTitle = new();
    private readonly TextBlock suggestionHint = new();
    private Border suggestionPanel;
    private Border classPanel;
    /// <summary>
    /// Set while the code changes the search box, subtype list or check boxes, so their handlers
    /// skip a redundant ShowItems.
    /// </summary>
    private bool updatingItemControls;
    private WpfButton clearSearchHistory;

    /// <summary>
    /// Same page with no preset search text and no preset item.
    /// </summary>
    public DropQueryView() : this(null, null)
    {
    }

    /// <summary>Optional item search text and item name to select after building the page.</summary>
    internal DropQueryView(string searchText, string selectedItemName)
    {
        // These must be stored before Build, which reads them at its end.
        initialSearch = searchText;
        initialItem = selectedItemName;
        // Any failure while loading data or building the page drops the whole layout and shows a
        // single error frame instead. Fields such as rootCanvas and database can then stay null,
        // which is why the public entry points check for null.
        try {
            var folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "catalog", "nc");
            database = DropDatabase.Load(folder);
            itemSearchCatalog = ItemSearchCatalog.Load(folder, database.AllItems);
            browserStore = new ItemBrowserStore(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LineageStatusMonitor", "item-browser.json"));
            LoadIcons();
            Build();
        } catch (Exception ex) {
            // Only ex.Message is shown; the exception is not rethrown, so the hosting window keeps
            // running.
            Children.Add(GameTheme.Frame(new TextBlock{Text = "掉落資料無法載入：" + ex.Message, Foreground = GameTheme.Red, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(18)}));
        }
    }

    /// <summary>Build the drop page on the skin canvas.</summary>
    private void Build()
    {
        // The "drop" page layout supplies the plate and hot-button regions used below. rootCanvas
        // must be assigned before any Input, Text or GroupButton call, because they all add to it.
        var page = Skin.Layout.Page("drop");
        rootCanvas = Skin.CanvasFor("drop", false);
        Children.Add(Skin.Viewbox(rootCanvas));
        Skin.HotButton(rootCanvas, page, "tab_monitor", "", () => OwnerWindow()?.Navigate(MainTab.Monitor));
        Skin.HotButton(rootCanvas, page, "tab_craft", "", () => OwnerWindow()?.Navigate(MainTab.Crafting));
        MainUpdateEntry.Add(rootCanvas, page.Plate, () => OwnerWindow()?.CheckUpdatesFromSkin());
        // Each four-number array pairs with the column title in the same position.
        QueryPageLayout.Prepare(rootCanvas, new[]{new[]{31,230,423,737}, new[]{454,230,425,737}, new[]{879,230,538,737}},
            new[]{"道具掉落查詢", "掉落怪物", "怪物完整掉落"});

        // Runs first because it creates previousPage and nextPage, which ShowItems needs at the
        // end of Build.
        BuildItemSearch();
        Input(monsterSearch, 490, 325, 350, "輸入怪物名稱搜尋…");
        Text(status, 490, 386, 350, 16, "#ADACA2");

        Text("怪物名稱／出沒地區", 498, 431, 210, 16, "#D8BC76");
        Text("等級", 722, 431, 76, 16, "#D8BC76");
        QueryPageLayout.Add(rootCanvas, new Border{Width = 350, Height = 1, Background = Skin.Brush("#6D5735")}, 490, 459, 302);
        QueryPageLayout.Scroll(rootCanvas, page, itemRows, 66, 510, 306, 377);
        monsterScroll = QueryPageLayout.Scroll(rootCanvas, page, monsterRows, 490, 470, 306, 455);
        dropScroll = QueryPageLayout.Scroll(rootCanvas, page, details, 915, 530, 420, 395);
        Text(itemCount, 76, 897, 350, 14, "#ADACA2");

        Text(monsterName, 915, 319, 310, 22, "#F8D97B", true);
        Text(monsterInfo, 915, 356, 310, 16, "#C2D5D9");
        Text(monsterRegions, 915, 385, 310, 15, "#ADACA2");
        monsterRegions.TextAlignment = TextAlignment.Left;
        monsterRegions.TextWrapping = TextWrapping.Wrap;
        monsterRegions.MaxHeight = 52;
        monsterRegions.TextTrimming = TextTrimming.CharacterEllipsis;
        QueryPageLayout.Add(rootCanvas, monsterImage, 1250, 315, 302);
        RenderOptions.SetBitmapScalingMode(monsterImage, BitmapScalingMode.NearestNeighbor);
        Text(imageMissing, 1250, 360, 112, 14, "#98A2A9");
        imageMissing.TextAlignment = TextAlignment.Center;

        // Width per drop-category button: (450 − 10 × 4) / 5 = 82, so button i starts at x = 915 +
        // i × 92 and the last one ends at 1365.
        var groups = new[] {"全部", "武器", "防具", "飾品", "其他"};
        int w = (450 - 10 * (groups.Length - 1)) / groups.Length;
        for (int i = 0; i < groups.Length; i++) {
            var group = groups[i];
            dropGroups.Add(GroupButton(group, 915 + i * (w + 10), 445, w, () => {
                dropGroup = group;
                RefreshGroups();
                ShowDrops();
            }));
        }
        Text(dropCount, 915, 496, 450, 16, "#D8BC76");

        // Read after the constructor has loaded both database and itemSearchCatalog; SourceText
        // dereferences both.
        source.Text = SourceText();
        Text(source, 70, 990, 860, 16, "#ADACA2");
        Skin.FitWidth(source, 860);

        // The user edited the item text. Start again on page one and forget any earlier
        // deselection, then refresh both the list and the suggestion dropdown.
        search.TextChanged += (_, _) => {
            if (updatingItemControls) return;
            itemSelectionCleared = false;
            monsterSelectionCleared = false;
            itemPage = 1;
            ShowItems();
            ShowSuggestions();
        };
        // Only a user edit reaches the body. It drops the region stack and ends region mode once
        // the text no longer equals the region, so typed text becomes a monster-name search.
        monsterSearch.TextChanged += (_, _) => {
            if (changingRegion) return;
            monsterSelectionCleared = false;
            regionHistory.Clear();
            if (monsterSearch.Text != regionQuery) regionQuery = null;
            ShowMonsters();
        };
        // Esc steps back one region query, but only when no detail popup is open, so an Esc meant
        // for the popup is left alone.
        PreviewKeyDown += (_, e) => {
            if (e.Key == Key.Escape && !rootCanvas.Children.OfType<ItemDetailPopup>().Any() && ReturnFromRegionQuery())
                e.Handled = true;
        };
        // Marks the initial "全部" buttons as active.
        RefreshGroups();
        // Setting the text fires the TextChanged handler only when the value actually changes. The
        // ShowItems call after it covers the empty start, where "" replaced "" and no event fired.
        search.Text = initialSearch ?? "";
        ShowItems();
    }
    /// <summary>
    /// Null until the page sits in a MainWindow; the navigation lambdas use ?. and do nothing in
    /// that case.
    /// </summary>
    private MainWindow OwnerWindow() => Window.GetWindow(this) as MainWindow;

    /// <summary>Load item icon paths recorded by the local catalog.</summary>
    private void LoadIcons()
    {
        // Without item_details.json the page still works; rows are just drawn without icons.
        var folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "catalog", "nc");
        string path = Path.Combine(folder, "item_details.json");
        if (!File.Exists(path)) return;
        // The root is an object keyed by item id. Entries whose key is not an integer, or that
        // have no string "icon" property, are skipped.
        using var document = JsonDocument.Parse(File.ReadAllText(path));
        foreach (var item in document.RootElement.EnumerateObject()) {
            // Icon paths are stored relative to the catalog folder with '/' separators and
            // converted to the local separator.
            if (int.TryParse(item.Name, out int id) && item.Value.TryGetProperty("icon", out var icon)
                && icon.ValueKind == JsonValueKind.String)
                itemIcons[id] = Path.Combine(folder, icon.GetString().Replace('/', Path.DirectorySeparatorChar));
        }
    }

    /// <summary>
    /// Adds a size×size icon at (x, y) to the row canvas, or nothing when no path is known, the
    /// file is missing or decoding fails.
    /// </summary>
    private void Icon(Canvas row, int id, double x, double y, int size)
    {
        // File existence is checked on every call, so an icon deleted after LoadIcons is skipped
        // rather than decoded.
        if (!itemIcons.TryGetValue(id, out string path) || !File.Exists(path)) return;
        if (!decodedIcons.TryGetValue(id, out var source)) {
            try {
                var decoded = new BitmapImage();
                decoded.BeginInit();
                // OnLoad reads the whole file during EndInit, so the file is not held open. Freeze
                // makes the bitmap read-only, and one frozen instance is reused by every row that
                // shows this id.
                decoded.CacheOption = BitmapCacheOption.OnLoad;
                decoded.UriSource = new Uri(path);
                decoded.EndInit();
                decoded.Freeze();
                source = decoded;
            } catch {
                source = null;
            }
            // Written on both success and failure; a null entry makes the next call return at
            // once.
            decodedIcons[id] = source;
        }
        if (source == null) return;
        var icon = new Image{Source = source, Width = size, Height = size, Stretch = Stretch.Uniform};
        Canvas.SetLeft(icon, x); Canvas.SetTop(icon, y); row.Children.Add(icon);
    }


    /// <summary>Place a dark parchment field with a matching centered hint.</summary>
    private void Input(TextBox box, int x, int y, int width, string hint)
    {
        // Every search field is 42 high with centred text; hint is both the tooltip and the
        // placeholder text.
        box.Width = width; box.Height = 42; box.FontFamily = new FontFamily("Microsoft JhengHei UI");
        box.FontSize = Skin.FontSizeForGlyph(17); box.Foreground = Skin.Brush("#D2CBC5");
        box.CaretBrush = Skin.Brush("#FFE1A0");
        box.Background = new SolidColorBrush(Color.FromArgb(90, 19, 21, 22)); box.BorderBrush = Skin.Brush("#75633D");
        box.BorderThickness = new Thickness(1); box.Padding = new Thickness(12, 0, 12, 0); box.TextAlignment = TextAlignment.Center;
        box.VerticalContentAlignment = VerticalAlignment.Center; box.ToolTip = hint;
        QueryPageLayout.Add(rootCanvas, box, x, y, 302);
        // The placeholder overlays the box 12 units in from its left edge and 24 narrower,
        // matching the 12-unit padding on each side. It ignores hit testing so clicks reach the
        // TextBox underneath.
        var placeholder = new Border{Width = width - 24, Height = 42, IsHitTestVisible = false,
            Child = new TextBlock{Text = hint, TextAlignment = TextAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                FontFamily = box.FontFamily, FontSize = box.FontSize, Foreground = Skin.Brush("#838987")}};
        QueryPageLayout.Add(rootCanvas, placeholder, x + 12, y, 302);
        // Toggles only on TextChanged. The placeholder starts visible, which is correct because
        // each box starts empty.
        box.TextChanged += (_, _) => placeholder.Visibility = box.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        QueryPageLayout.AddSearchClear(rootCanvas, box, x, y, width, 42);
    }
    /// <summary>
    /// Creates a TextBlock and places it; the returned block is ignored by callers that only need
    /// static labels.
    /// </summary>
    private TextBlock Text(string value, int x, int y, int width, int glyph, string color, bool bold = false)
    { var t = new TextBlock{Text = value}; Text(t, x, y, width, glyph, color, bold); return t; }
    /// <summary>
    /// Centres the text in width. The glyph-top offset is subtracted so that y marks the top of the
    /// glyphs rather than the top of the line box.
    /// </summary>
    private void Text(TextBlock t, int x, int y, int width, int glyph, string color, bool bold = false)
    {
        t.Width = width; t.TextAlignment = TextAlignment.Center; t.Foreground = Skin.Brush(color);
        t.FontFamily = new FontFamily("Microsoft JhengHei UI");
        t.FontSize = Skin.FontSizeForGlyph(glyph, bold); t.FontWeight = bold ? FontWeights.Bold : FontWeights.Normal;
        // No third number is passed here, unlike most QueryPageLayout.Add calls in this class.
        QueryPageLayout.Add(rootCanvas, t, x, y - Skin.GlyphTopOffset(glyph, bold));
    }
    /// <summary>
    /// Height 34 and MinHeight 0 let the button stay shorter than any style minimum. Callers may
    /// resize it afterwards, as the page buttons do.
    /// </summary>
    private WpfButton GroupButton(string label, int x, int y, int width, Action action)
    {
        var b = new WpfButton{Content = label, Width = width, Height = 34, FontSize = 15, MinHeight = 0,
            Padding = new Thickness(4, 0, 4, 0)};
        b.Click += (_, _) => action();
        QueryPageLayout.Add(rootCanvas, b, x, y);
        return b;
    }
    /// <summary>
    /// Compares each button's label with the active group name; the match gets Tag "Primary" and
    /// the rest get null. Any button whose label changes would lose its highlight.
    /// </summary>
    private void RefreshGroups()
    {
        foreach (var b in itemGroups) b.Tag = Convert.ToString(b.Content) == itemGroup ? "Primary" : null;
        foreach (var b in dropGroups) b.Tag = Convert.ToString(b.Content) == dropGroup ? "Primary" : null;
    }

    /// <summary>State data sources and present exact local snapshot dates.</summary>
    private string SourceText()
    {
        // A parsable timestamp becomes a local yyyy-MM-dd date; otherwise the raw FetchedAt string
        // is shown as it is.
        string dropDate = DateTime.TryParse(database.Meta.FetchedAt, out var d) ? d.ToLocalTime().ToString("yyyy-MM-dd") : database.Meta.FetchedAt;
        string itemDate = DateTime.TryParse(itemSearchCatalog.Meta.FetchedAt, out var i) ? i.ToLocalTime().ToString("yyyy-MM-dd") : itemSearchCatalog.Meta.FetchedAt;
        return "NC 官方資料：道具 " + itemDate + "／掉落 " + dropDate + "；無掉落機率與數量。收藏僅存本機。";
    }

    /// <summary>Classify equipment and consumables separately from other items.</summary>
    private static string ItemGroup(DropItem item)
    {
        string group = GroupName(item.Category);
        if (group != "其他") return group;
        return item.Category == "藥水" || item.Category == "卷軸" || item.Category == "魔法書" ? "消耗品" : "其它";
    }

    /// <summary>
    /// Re-queries the item list, reconciles the selection, redraws rows and paging, then rebuilds
    /// the monster column.
    /// </summary>
    private void ShowItems()
    {
        itemRows.Children.Clear();
        var result = QueryItems();
        itemPage = result.Page;
        var items = result.Items;
        // KeepSelection returns null when the previous item is not in the current results. Losing
        // it also drops the chosen monster and the region stack.
        var kept = ItemRules.KeepSelection(items, selectedItem);
        if (kept == null && selectedItem != null) {
            regionHistory.Clear();
            selectedItem = null; selectedMonster = null;
        } else selectedItem = kept;
        // Auto-select only when the user typed something and did not just deselect. For example, a
        // search returning items A and B with initialItem equal to B's name selects B; otherwise
        // A.
        if (selectedItem == null && !itemSelectionCleared && items.Length > 0 && search.Text.Trim().Length > 0)
            selectedItem = items.FirstOrDefault(i => i.Name == initialItem) ?? items[0];
        foreach (var item in items)
            itemRows.Children.Add(ItemRow(item, selectedItem != null && item.Id == selectedItem.Id));
        itemCount.Text = "找到 " + result.Total + " 項 · 點選查掉落／雙擊明細";
        // The label reads "current / total". The buttons below grey out at page 1 and at the last
        // page, so itemPage never steps out of range through them.
        pageLabel.Text = result.Page + " / " + result.PageCount;
        previousPage.IsEnabled = result.Page > 1; nextPage.IsEnabled = result.Page < result.PageCount;
        ShowMonsters();
    }

    /// <summary>
    /// The row's Tag holds its DropItem so RefreshItemSelection can rebuild the row without another
    /// query.
    /// </summary>
    private WpfButton ItemRow(DropItem item, bool selected)
    {
        var button = FlatRow(306, 52, selected); button.Tag = item;
        button.Click += (_, _) => ToggleItemSelection(item);
        button.MouseDoubleClick += (_, _) => ShowDetail(item);
        button.ToolTip = "點擊查詢掉落怪物；雙擊查看道具明細";
        button.ToolTip = "點擊查詢掉落怪物；再點一次解除選取；雙擊查看完整道具明細" + (item.Options != null && item.Options.Length > 0 ? "\n" + string.Join("、", item.Options) : "");
        var row = new Canvas{Width = 306, Height = 52};
        Icon(row, item.Id, 7, 8, 36);
        row.Children.Add(RowText(item.Name, 17, selected ? "#E8EEF0" : "#CAD2D5", 51, 16, 139));
        row.Children.Add(RowText("[" + item.Category + "]", 14, "#ADACA2", 202, 18, 64));
        var star = new WpfButton();
        // The star shows the favourite state read from browserStore at the moment the row is
        // built.
        star.Content = browserStore.Value.Favorites.Contains(item.Id) ? "★" : "☆";
        star.Width = 24; star.Height = 34; star.MinHeight = 0; star.FontSize = 20;
        star.Padding = new Thickness(0); star.Background = Brushes.Transparent;
        star.Foreground = Skin.Brush("#D8BC76"); star.Template = rowTemplate;
        star.ToolTip = "收藏/取消收藏（僅存本機）";
        Canvas.SetLeft(star, 278); Canvas.SetTop(star, 8);
        // Handled stops the click from reaching the row button and toggling the selection.
        // ShowItems redraws the list because the favourite filter and the star may change. A save
        // failure shows in the status line only.
        star.Click += (_, e) => { e.Handled = true; HideSuggestions(); try { browserStore.ToggleFavorite(item.Id); ShowItems(); } catch (Exception ex) { ReportBrowserError(ex); } };
        // Swallows double-clicks so a fast double tap on the star does not open the detail popup.
        star.MouseDoubleClick += (_, e) => e.Handled = true;
        row.Children.Add(star);
        // Each row gets its own menu. The action label chooses the branch, so renaming one label
        // changes which branch runs.
        var menu = QueryMenu();
        foreach (var action in new[]{"查看道具明細", "查詢掉落怪物"}) {
            var menuItem = new MenuItem{Header = action};
            menuItem.Click += (_, _) => { if (action == "查看道具明細") ShowDetail(item); else SelectItem(item); };
            menu.Items.Add(menuItem);
        }
        button.ContextMenu = menu;
        button.Content = row;
        return button;
    }

    /// <summary>
    /// Selects the item without re-querying items. It clears the monster search, and that
    /// TextChanged event already runs ShowMonsters once; the explicit call covers a search box that
    /// was already empty.
    /// </summary>
    private void SelectItem(DropItem item)
    {
        itemSelectionCleared = false; monsterSelectionCleared = false;
        regionHistory.Clear(); HideSuggestions(); selectedItem = item; selectedMonster = null;
        RefreshItemSelection(); monsterSearch.Text = ""; ShowMonsters();
    }

    /// <summary>
    /// A click on the selected item deselects it; a click on any other item selects that one.
    /// </summary>
    private void ToggleItemSelection(DropItem item)
    {
        if (selectedItem == null || selectedItem.Id != item.Id) { SelectItem(item); return; }
        regionHistory.Clear(); HideSuggestions(); selectedItem = null; selectedMonster = null;
        itemSelectionCleared = true; monsterSelectionCleared = false; regionQuery = null;
        // The text is cleared under changingRegion so the handler does not rerun the search;
        // ShowMonsters below then finds neither a region nor text nor an item and shows the hint
        // note.
        changingRegion = true; try { monsterSearch.Text = ""; } finally { changingRegion = false; }
        RefreshItemSelection(); ShowMonsters();
    }

    /// <summary>
    /// Clicking the monster already shown clears it and records that choice; clicking any other
    /// monster shows it.
    /// </summary>
    private void ToggleMonsterSelection(DropMonsterGroup monster)
    {
        // Computed before ShowMonster, which overwrites selectedMonster.
        monsterSelectionCleared = SameMonster(monster, selectedMonster);
        ShowMonster(monsterSelectionCleared ? null : monster);
    }

    /// <summary>
    /// Creates a new menu on every call with a black scrolling template, so a long menu scrolls
    /// instead of running off screen.
    /// </summary>
    internal static ContextMenu QueryMenu()
    {
        var menu = new ContextMenu {Background = Brushes.Black, Foreground = Brushes.White,
            BorderBrush = Skin.Brush("#666666"), BorderThickness = new Thickness(1),
            FontFamily = new FontFamily("Microsoft JhengHei UI"), FontSize = 15,
            Padding = new Thickness(4)};
        // At least 160 tall, otherwise the work-area height minus 60.
        menu.MaxHeight = Math.Max(160, SystemParameters.WorkArea.Height - 60);
        menu.Template = (ControlTemplate)XamlReader.Parse("<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='ContextMenu'><Border Background='#000000' BorderBrush='#666666' BorderThickness='1' Padding='4'><ScrollViewer CanContentScroll='True' VerticalScrollBarVisibility='Auto' HorizontalScrollBarVisibility='Disabled'><ItemsPresenter KeyboardNavigation.DirectionalNavigation='Cycle'/></ScrollViewer></Border></ControlTemplate>");
        menu.ItemContainerStyle = (Style)XamlReader.Parse("<Style xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='MenuItem'><Setter Property='Foreground' Value='#FFFFFF'/><Setter Property='Background' Value='#000000'/><Setter Property='Padding' Value='12,7'/><Setter Property='Template'><Setter.Value><ControlTemplate TargetType='MenuItem'><Border Name='Row' Background='{TemplateBinding Background}' Padding='{TemplateBinding Padding}'><ContentPresenter ContentSource='Header' RecognizesAccessKey='True'/></Border><ControlTemplate.Triggers><Trigger Property='IsHighlighted' Value='True'><Setter TargetName='Row' Property='Background' Value='#303030'/><Setter Property='Foreground' Value='#FFFFFF'/></Trigger><Trigger Property='IsEnabled' Value='False'><Setter Property='Foreground' Value='#999999'/></Trigger></ControlTemplate.Triggers></ControlTemplate></Setter.Value></Setter></Style>");
        return menu;
    }

    /// <summary>
    /// Replaces each item row in place with a newly built row. The same items stay in the same
    /// order and only the selection highlight changes.
    /// </summary>
    private void RefreshItemSelection()
    {
        for (int i = 0; i < itemRows.Children.Count; i++) {
            if (itemRows.Children[i] is WpfButton b && b.Tag is DropItem item) {
                itemRows.Children.RemoveAt(i);
                itemRows.Children.Insert(i, ItemRow(item, selectedItem != null && item.Id == selectedItem.Id));
            }
        }
    }

    /// <summary>Show monsters for the chosen item or a later monster-name search.</summary>
    private void ShowMonsters()
    {
        // The drop list is cleared too, because every path below ends in ShowMonster, which
        // redraws it.
        monsterRows.Children.Clear(); details.Children.Clear();
        DropMonsterGroup[] monsters;
        // Source order: a region query wins over typed monster text, and typed text wins over the
        // selected item. Name search returns at most 60 monsters.
        if (regionQuery != null) monsters = database.MonstersInRegion(regionQuery).ToArray();
        else if (monsterSearch.Text.Trim().Length > 0)
            monsters = database.SearchMonsters(monsterSearch.Text, 60).ToArray();
        else
            monsters = selectedItem == null ? Array.Empty<DropMonsterGroup>()
                : database.MonstersForItem(selectedItem.Id).ToArray();
        // ShowMonster(null) empties the right column. The note explains whether the search, the
        // item choice or the local snapshot came up empty.
        if (monsters.Length == 0) {
            ShowMonster(null);
            monsterRows.Children.Add(Note(monsterSearch.Text.Trim().Length > 0 ? "找不到符合的怪物。" : selectedItem == null ? "請從左側選擇道具，或輸入怪物名稱搜尋。" : "本機掉落快照未列此道具；請查看明細的取得方式（可能來自怪物、製作、商店或任務）。", 290));
            // With no drop data for the selected item, a button still opens its detail popup so
            // other ways of obtaining it remain reachable.
            if (selectedItem != null && monsterSearch.Text.Trim().Length == 0) {
                var item = selectedItem;
                var detailButton = new WpfButton{Content = "查看道具明細", Width = 280, Height = 38, MinHeight = 0, FontSize = 16,
                    Margin = new Thickness(8, 12, 0, 0), HorizontalAlignment = HorizontalAlignment.Left};
                detailButton.Click += (_, _) => ShowDetail(item);
                monsterRows.Children.Add(detailButton);
            }
        }
        foreach (var monster in monsters)
            monsterRows.Children.Add(MonsterRow(monster, SameMonster(monster, selectedMonster)));
        if (monsters.Length > 0) {
            // Chooses the monster for the detail column: none if the user deselected, else the
            // previously shown monster if it is still listed (same name and level), else the first
            // row.
            var detailSelection = monsterSelectionCleared ? null
                : selectedMonster == null ? monsters[0]
                  : monsters.FirstOrDefault(m => SameMonster(m, selectedMonster)) ?? monsters[0];
            ShowMonster(detailSelection);
        }
        // Status follows the same priority as the source choice above.
        status.Text = regionQuery != null ? "地區「" + regionQuery + "」：" + monsters.Length + " 種怪物"
            : monsterSearch.Text.Trim().Length > 0 ? "怪物搜尋顯示 " + monsters.Length + " 筆結果。" : selectedItem != null ? monsters.Length + " 種怪物會掉落「" + selectedItem.Name + "」" : "請輸入或選擇道具。";
        status.TextTrimming = TextTrimming.CharacterEllipsis;
        // The Esc hint appears only while there is a region query to return from.
        status.ToolTip = status.Text + (regionHistory.Count > 0 ? "\n按 Esc 返回上一層查詢、怪物及捲動位置。" : "");
    }

    /// <summary>
    /// Grey wrapped message used for empty states in the monster and drop columns.
    /// </summary>
    private static TextBlock Note(string value, int width)
    {
        return new TextBlock{Text = value, Width = width, TextWrapping = TextWrapping.Wrap,
            Foreground = Skin.Brush("#9A998A"), FontFamily = new FontFamily("Microsoft JhengHei UI"), FontSize = Skin.FontSizeForGlyph(16), Margin = new Thickness(8,12,0,0)};
    }

    /// <summary>Convert map-region text into links; direct mode queries on a single click.</summary>
    private void RegionLinks(TextBlock text, IEnumerable<string> regions, bool direct = true)
    {
        // Rebuilds the block from scratch so repeated calls never stack old links or menus.
        text.Inlines.Clear();
        text.ContextMenu = null;
        // Blank and duplicate region names are dropped. With none left, the block stays empty with
        // no menu or tooltip.
        var values = (regions ?? Array.Empty<string>()).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct().ToArray();
        if (values.Length == 0) {
            text.ToolTip = null;
            return;
        }
        var menu = QueryMenu();
        bool first = true;
        // Regions are joined with "、". Every region also gets a context-menu entry, so a
        // right-click works in either mode.
        foreach (var region in values) {
            if (!first) text.Inlines.Add(new Run("、"));
            first = false;
            var link = new Hyperlink(new Run(region)) {Foreground = text.Foreground,
                Tag = "RegionQuery:" + region, ToolTip = "查看「" + region + "」的怪物"};
            link.Click += (_, e) => { e.Handled = true; ApplyRegionQuery(region); };
            // In indirect mode the name is plain text, so a left click falls through to the
            // monster row button and selects the monster; only the menu runs the region query.
            if (direct) text.Inlines.Add(link);
            else text.Inlines.Add(new Run(region));
            var menuItem = new MenuItem {Header = "檢索此地區：" + region};
            menuItem.Click += (_, _) => ApplyRegionQuery(region);
            menu.Items.Add(menuItem);
        }
        // The menu is attached even in direct mode, so every region can be reached from one
        // right-click.
        text.ContextMenu = menu;
        text.ToolTip = direct ? "點地區反查同區怪物；右鍵可選全部地區。Esc 返回原查詢。" : "右鍵選「檢索此地區」反查怪物；左鍵僅選取怪物。Esc 返回原查詢。";
    }
    /// <summary>
    /// Switches the middle column to the monsters of one region, first saving what it replaces. A
    /// blank region or the region already shown does nothing, so no duplicate state is pushed.
    /// </summary>
    internal void ApplyRegionQuery(string region)
    {
        region = (region ?? "").Trim();
        if (region.Length == 0 || region == regionQuery) return;
        // Saves the search text, the previous region (null for a plain search), the shown monster,
        // the drop tab, both scroll offsets and the deselection flag; ReturnFromRegionQuery
        // restores exactly these.
        regionHistory.Push(new RegionReturnState {Query = monsterSearch.Text, Region = regionQuery,
            Monster = selectedMonster, DropGroup = dropGroup, MonsterOffset = monsterScroll.Inner.VerticalOffset,
            DropOffset = dropScroll.Inner.VerticalOffset, MonsterCleared = monsterSelectionCleared});
        // The region name is written into the search box under changingRegion, so the handler
        // neither clears the stack it just pushed to nor resets regionQuery.
        changingRegion = true;
        try { monsterSelectionCleared = false; regionQuery = region; monsterSearch.Text = region; ShowMonsters(); }
        finally { changingRegion = false; }
        // Focus waits until queued input has run. It is skipped if the view was hidden, the region
        // changed meanwhile, or a detail popup is open.
        if (IsLoaded) Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, new Action(() => { if (IsVisible && regionQuery == region && !rootCanvas.Children.OfType<ItemDetailPopup>().Any()) monsterSearch.Focus(); }));
    }

    /// <summary>
    /// Returns false when the stack is empty, so the Esc handler leaves the key unhandled.
    /// </summary>
    internal bool ReturnFromRegionQuery()
    {
        if (regionHistory.Count == 0) return false;
        var previous = regionHistory.Pop();
        changingRegion = true;
        try {
            // Order matters: region and text before ShowMonsters so the right source is chosen;
            // selectedMonster and the cleared flag before it so the same monster is shown again;
            // dropGroup and RefreshGroups before it so ShowDrops uses the saved tab.
            regionQuery = previous.Region;
            monsterSearch.Text = previous.Query;
            selectedMonster = previous.Monster;
            monsterSelectionCleared = previous.MonsterCleared;
            dropGroup = previous.DropGroup;
            RefreshGroups();
            ShowMonsters();
            // The lists were just rebuilt. A layout pass gives the scroll viewers their new
            // extents; without it the saved offsets could be clamped to an older, shorter extent.
            UpdateLayout();
            monsterScroll.Inner.ScrollToVerticalOffset(previous.MonsterOffset);
            dropScroll.Inner.ScrollToVerticalOffset(previous.DropOffset);
            // The second pass applies the restored offsets before focus moves.
            UpdateLayout();
            if (IsLoaded) monsterSearch.Focus();
        } finally { changingRegion = false; }
        return true;
    }

    /// <summary>
    /// Monsters are compared by name and level, not by reference, so a row rebuilt from a new query
    /// still matches the one shown.
    /// </summary>
    private bool SameMonster(DropMonsterGroup a, DropMonsterGroup b)
    {
        return a != null && b != null && a.Name == b.Name && a.Level == b.Level;
    }

    /// <summary>Build a selectable monster row from fixed card coordinates.</summary>
    private WpfButton MonsterRow(DropMonsterGroup monster, bool selected)
    {
        // The region text is measured at the 290 row width to size the row. For example, a
        // measured height of 15 gives max(74, 68) = 74, and 40 gives 93.
        var region = RowText(string.Join("、", monster.Regions ?? new string[0]), 15, "#98A2A9", 8, 39, 290);
        region.TextAlignment = TextAlignment.Left; region.TextWrapping = TextWrapping.Wrap;
        region.Measure(new Size(290, double.PositiveInfinity));
        double height = Math.Max(74, region.DesiredSize.Height + 53);
        // Indirect links: a left click on the row selects the monster, and regions are only
        // reached through the right-click menu.
        RegionLinks(region, monster.Regions, false);
        var button = FlatRow(306, height, selected); button.Tag = monster; button.ToolTip = "點選查看完整掉落；再點一次解除怪物選取。地區請用右鍵檢索。";
        button.Click += (_, _) => ToggleMonsterSelection(monster);
        // Title row, one consistent level column, then region lines.
        var compact = new Canvas{Width = 306, Height = height};
        compact.Children.Add(RowText(monster.Name, 17, selected ? "#E7D6A3" : "#CAD2D5", 8, 12, 194));
        compact.Children.Add(RowText("Lv." + monster.Level, 16, "#C2D5D9", 214, 12, 84));
        compact.Children.Add(region);
        button.Content = compact;
        return button;
    }

    /// <summary>
    /// Shows one monster, or clears the right column for null, then redraws its drops and the
    /// monster-row highlight.
    /// </summary>
    private void ShowMonster(DropMonsterGroup monster)
    {
        selectedMonster = monster;
        monsterName.Text = monster == null ? "" : monster.Name;
        monsterName.TextTrimming = TextTrimming.CharacterEllipsis;
        monsterName.ToolTip = monsterName.Text;
        monsterInfo.Text = monster == null ? "" : "Lv." + monster.Level + " · " + (monster.Large ? "大型" : "一般");
        RegionLinks(monsterRegions, monster?.Regions);
        var source = monster == null ? null : MonsterImage.Load(monster.MonsterIds);
        // A null source collapses the image, and the "no image" text appears only when a monster
        // is shown.
        monsterImage.Source = source; monsterImage.Visibility = source == null ? Visibility.Collapsed : Visibility.Visible;
        imageMissing.Text = monster != null && source == null ? "暫無怪物圖" : "";
        if (source != null) {
            // The 112×112 slot is also the maximum size.
            double scale = Math.Min(1, Math.Min(112d / source.PixelWidth, 112d / source.PixelHeight));
            // Images are only scaled down, never up. For example, 224×160 gives min(1, min(0.5,
            // 0.7)) = 0.5, so 112×80; 56×56 keeps scale 1.
            monsterImage.Width = source.PixelWidth * scale;
            monsterImage.Height = source.PixelHeight * scale;
            monsterImage.Stretch = Stretch.Uniform;
            // Centres the image in the slot starting at (1250, 315): a 112×80 image gets left 1250
            // and top 315 + 16 = 331.
            Canvas.SetLeft(monsterImage, 1250 + (112 - monsterImage.Width) / 2);
            Canvas.SetTop(monsterImage, 315 + (112 - monsterImage.Height) / 2);
            monsterImage.ToolTip = monster.Name;
        }
        // ShowMonstersSelection runs last because it reads selectedMonster, which was set at the
        // top of this method.
        ShowDrops(); ShowMonstersSelection();
    }

    /// <summary>Show the selected monster's drops for the selected category tab.</summary>
    private void ShowDrops()
    {
        // Without a monster the list and count stay empty.
        details.Children.Clear();
        if (selectedMonster == null) { dropCount.Text = ""; return; }
        // One monster group can span several monster ids. Their drops are merged, each item id is
        // kept once (the first occurrence wins), and the list is sorted by category and then name.
        var all = selectedMonster.MonsterIds.SelectMany(database.DropsForMonster).GroupBy(i => i.Id)
            .Select(g => g.First()).OrderBy(i => i.Category).ThenBy(i => i.Name).ToArray();
        // Filtering happens after the full merge, so the count can show both the filtered number
        // and the full total.
        var filtered = all.Where(i => dropGroup == "全部" || GroupName(i.Category) == dropGroup).ToArray();
        dropCount.Text = dropGroup == "全部" ? "完整掉落 · " + all.Length + " 項" : dropGroup + " · " + filtered.Length + " 項／完整掉落 " + all.Length + " 項";
        foreach (var item in filtered) {
            // The currently selected item is highlighted wherever it appears in this monster's
            // drops.
            var row = FlatRow(420, 51, selectedItem != null && item.Id == selectedItem.Id);
            row.Tag = item; row.ToolTip = "點擊查看道具明細";
            row.Click += (_, _) => ShowDetail(item);
            var cell = new Canvas{Width = 420, Height = 51};
            Icon(cell, item.Id, 5, 8, 33);
            cell.Children.Add(RowText(item.Name, 17, item.Id == selectedItem?.Id ? "#E7D6A3" : "#CAD2D5", 52, 16, 269));
            cell.Children.Add(RowText("[" + item.Category + "]", 15, "#ADACA2", 333, 17, 87));
            row.Content = cell;
            details.Children.Add(row);
        }
        if (filtered.Length == 0) details.Children.Add(Note("此分類沒有掉落道具。", 400));
    }

    /// <summary>
    /// Rebuilds each monster row in place with the current highlight; order and content are
    /// unchanged.
    /// </summary>
    private void ShowMonstersSelection()
    {
        for (int i = 0; i < monsterRows.Children.Count; i++) {
            if (monsterRows.Children[i] is WpfButton b && b.Tag is DropMonsterGroup m) {
                monsterRows.Children.RemoveAt(i);
                monsterRows.Children.Insert(i, MonsterRow(m, SameMonster(m, selectedMonster)));
            }
        }
    }
    /// <summary>
    /// Flat hand-cursor button for all list rows; a selected row gets a translucent gold
    /// background, the others a transparent one.
    /// </summary>
    private static WpfButton FlatRow(double width, double height, bool selected)
    {
        return new WpfButton{Width = width, Height = height, MinHeight = 0, Padding = new Thickness(0),
            BorderThickness = new Thickness(0), Background = selected ? new SolidColorBrush(Color.FromArgb(37, 157, 134, 72)) : Brushes.Transparent,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch, Template = rowTemplate, Cursor = Cursors.Hand};
    }
    /// <summary>
    /// Positioned text inside a row canvas; y is the glyph top, as in Text. Text longer than width
    /// ends with an ellipsis.
    /// </summary>
    private static TextBlock RowText(string value, int glyphH, string color, double x, double y, double width, bool bold = false, bool center = false)
    {
        var text = new TextBlock { Text = value, Foreground = Skin.Brush(color), FontFamily = new FontFamily("Microsoft JhengHei UI"), FontWeight = bold ? FontWeights.Bold : FontWeights.Normal, FontSize = Skin.FontSizeForGlyph(glyphH, bold), Width = width, TextAlignment = TextAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        Canvas.SetLeft(text, x); Canvas.SetTop(text, y - Skin.GlyphTopOffset(glyphH, bold));
        return text;
    }
    /// <summary>
    /// Shared by the drop-category tabs and the drop filter, so both use the same mapping.
    /// </summary>
    private static string GroupName(string category)
    {
        // A null category counts as empty and ends up in "其他".
        category = (category ?? "").Trim();
        return WeaponCategories.Contains(category) ? "武器" : ArmorCategories.Contains(category) ? "防具" : AccessoryCategories.Contains(category) ? "飾品" : "其他";
    }
    private static int GroupOrder(string name) => name switch { "武器" => 0, "防具" => 1, "飾品" => 2, _ => 3 };

    /// <summary>Display the item detail popup above the page.</summary>
    private void ShowDetail(DropItem item)
    {
        // Returns quietly when page building failed and rootCanvas was never assigned.
        if (rootCanvas == null || item == null) return;
        HideSuggestions(); classPanel.Visibility = Visibility.Collapsed;
        // At most one popup at a time: any earlier one is removed before the new one is added.
        foreach (var old in rootCanvas.Children.OfType<ItemDetailPopup>().ToArray()) rootCanvas.Children.Remove(old);
        try {
            // The popup gets SearchFor as a callback only when the item has known monster drops.
            // Otherwise null is passed in its place.
            var popup = new ItemDetailPopup(item, Skin.DesignWidth, Skin.DesignHeight, database.MonstersForItem(item.Id).Any() ? SearchFor : null);
            // After closing, focus returns to the monster box only while a region query can still
            // be undone with Esc.
            popup.Closed += () => {
                if (regionHistory.Count > 0 && IsVisible) monsterSearch.Focus();
            };
            Panel.SetZIndex(popup, 2000); rootCanvas.Children.Add(popup);
        } catch (Exception ex) {
            // A failed local detail view must never stop the independent monitor.
            status.Text = "道具明細無法開啟；監控仍持續運作。";
            status.ToolTip = ex.Message;
            MessageBox.Show(Window.GetWindow(this), "道具明細無法開啟：" + ex.Message + "\n請修復資料後再次開啟。監控仍持續運作。", "道具明細", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
    /// <summary>
    /// Only an exact name among the first 50 search hits opens a popup; any other name does
    /// nothing.
    /// </summary>
    internal void OpenDetailByName(string name) {
        // database is null if loading failed in the constructor, which makes this a no-op.
        var match = database?.SearchItems(name, 50).FirstOrDefault(x => x.Name == name);
        if (match != null) ShowDetail(match);
    }
    /// <summary>
    /// Starts a fresh item search from outside the page: filters are reset, the monster search is
    /// cleared, and the query is trimmed.
    /// </summary>
    internal void ApplyQuery(string query) {
        if (database == null) return;
        itemSelectionCleared = false; monsterSelectionCleared = false;
        regionHistory.Clear(); query = (query ?? "").Trim();
        // Changing search.Text runs ShowItems through the TextChanged handler with the cleared
        // filters.
        ResetItemFilters(); monsterSearch.Text = ""; search.Text = query;
        // When an exact name match exists among the first 200 hits it becomes the selection, and
        // ShowItems runs again to draw it and its monsters.
        var exact = database.SearchItems(query, 200).FirstOrDefault(x => x.Name == query);
        if (exact != null) { selectedItem = exact; selectedMonster = null; ShowItems(); }
    }
    /// <summary>
    /// Callback for the detail popup: it searches for the item by name and selects it.
    /// </summary>
    private void SearchFor(DropItem item)
    {
        itemSelectionCleared = false; monsterSelectionCleared = false; regionHistory.Clear();
        // selectedItem is set before the search text changes, so the ShowItems run by TextChanged
        // keeps it when the item appears in the results.
        ResetItemFilters(); monsterSearch.Text = ""; selectedItem = item; selectedMonster = null;
        // The explicit ShowItems covers a search box that already held this name, in which case no
        // TextChanged fires.
        search.Text = item.Name; ShowItems();
    }

    /// <summary>
    /// Builds the left column: search box and button, category tabs, subtype list, class panel,
    /// check boxes, paging, and the suggestion dropdown.
    /// </summary>
    private void BuildItemSearch()
    {
        Input(search, 67, 325, 274, "輸入道具名稱搜尋…");
        GroupButton("搜尋", 350, 329, 67, SubmitItemSearch);
        // The dropdown opens on focus, and ShowSuggestions also checks focus before filling it.
        search.GotKeyboardFocus += (_, _) => ShowSuggestions();
        // Focus moving into the dropdown itself, such as with the Down key, keeps it open.
        search.LostKeyboardFocus += (_, e) => { if (!IsWithin(e.NewFocus as DependencyObject, suggestionPanel)) HideSuggestions(); };
        // PreviewKeyDown handles keys before the TextBox does. Enter submits and records the
        // search; Down moves focus to the first suggestion when the list is open.
        search.PreviewKeyDown += (_, e) => {
            if (e.Key == Key.Enter) { SubmitItemSearch(); e.Handled = true; }
            else if (e.Key == Key.Escape) HideSuggestions();
            else if (e.Key == Key.Down && suggestionPanel.Visibility == Visibility.Visible) { suggestionRows.Children.OfType<WpfButton>().FirstOrDefault()?.Focus(); e.Handled = true; }
        };
        var categoryWidth = 66; int categoryGap = 4;
        // Tabs are "全部" followed by the catalog's top-level categories, each 66 wide with a 4 gap,
        // so tab i starts at x = 67 + i × 70.
        var groups = new[]{"全部"}.Concat(itemSearchCatalog.Meta.Categories.Select(c => c.Name)).ToArray();
        for (int i = 0; i < groups.Length; i++) {
            var group = groups[i];
            // A new category resets to page one and refills the subtypes before the list is
            // re-queried.
            var button = GroupButton(group, 67 + i * (categoryWidth + categoryGap), 384, categoryWidth, () => {
                HideSuggestions(); itemGroup = group; itemPage = 1; FillSubtypes(); RefreshGroups(); ShowItems();
            });
            itemGroups.Add(button);
        }
        itemSubtype.Width = 180; itemSubtype.Height = 34; itemSubtype.FontSize = 15; itemSubtype.MinHeight = 0; itemSubtype.ToolTip = "官網子分類";
        QueryPageLayout.Add(rootCanvas, itemSubtype, 67, 426, 302);
        // Ignores the change made inside FillSubtypes, which already leads to a ShowItems of its
        // own.
        itemSubtype.SelectionChanged += (_, _) => { if (!updatingItemControls) { itemPage = 1; HideSuggestions(); ShowItems(); } };
        FillSubtypes();
        // The class button only toggles the panel; filtering happens when a check box is clicked.
        classFilter = GroupButton("職業：全部 ▾", 255, 426, 162, () => { HideSuggestions(); classPanel.Visibility = classPanel.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible; });
        ConfigureCheck(exactSearch, "精確名稱", 67, 470, 100); ConfigureCheck(favoriteOnly, "只看收藏", 172, 470, 110);
        favoriteOnly.ToolTip = "本機收藏，與NC帳號分開";
        GroupButton("重設條件", 310, 463, 107, () => { ResetItemFilters(); ShowItems(); });
        // Paging buttons are disabled by ShowItems at the ends, so itemPage moves only within the
        // range the last result reported.
        previousPage = GroupButton("上一頁", 67, 914, 83, () => { HideSuggestions(); itemPage--; ShowItems(); });
        nextPage = GroupButton("下一頁", 334, 914, 83, () => { HideSuggestions(); itemPage++; ShowItems(); });
        previousPage.Height = nextPage.Height = 30; Text(pageLabel, 157, 923, 169, 15, "#D8BC76"); pageLabel.TextAlignment = TextAlignment.Center;

        var suggestionsLayout = new StackPanel();
        var header = new Grid { Margin = new Thickness(12, 8, 12, 6) };
        header.ColumnDefinitions.Add(new ColumnDefinition());
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        suggestionTitle.FontSize = 16; suggestionTitle.Foreground = Skin.Brush("#E2C879");
        suggestionTitle.VerticalAlignment = VerticalAlignment.Center;
        header.Children.Add(suggestionTitle);
        clearSearchHistory = SuggestionButton("清除紀錄"); clearSearchHistory.Width = 100; clearSearchHistory.FontSize = 14; clearSearchHistory.MinHeight = 30;
        clearSearchHistory.ToolTip = "清除本機最近搜尋，不影響輸入文字、篩選條件或收藏";
        Grid.SetColumn(clearSearchHistory, 1); header.Children.Add(clearSearchHistory);
        clearSearchHistory.Click += (_, _) => { try { browserStore.ClearRecent(); status.Text = "已清除搜尋紀錄。"; search.Focus(); ShowSuggestions(true); } catch (Exception ex) { ReportBrowserError(ex); } };
        suggestionsLayout.Children.Add(header);
        suggestionsLayout.Children.Add(new Border { Height = 1, Background = Skin.Brush("#584D37") });
        suggestionsLayout.Children.Add(new ScrollViewer{Content = suggestionRows,
            MaxHeight=240, Background=Brushes.Transparent, HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility=ScrollBarVisibility.Auto});
        suggestionHint.FontSize = 12; suggestionHint.Foreground = Skin.Brush("#A9AEA8"); suggestionHint.TextWrapping = TextWrapping.Wrap;
        suggestionHint.Margin = new Thickness(12, 8, 12, 8);
        suggestionsLayout.Children.Add(suggestionHint);
        // Starts collapsed; ShowSuggestions makes it visible.
        suggestionPanel = new Border{Width = 350, Background = Skin.Brush("#111414"), BorderBrush = Skin.Brush("#88734B"),
            BorderThickness = new Thickness(1), Visibility = Visibility.Collapsed, Child = suggestionsLayout};
        QueryPageLayout.Add(rootCanvas, suggestionPanel, 67, 369, 302);
        // Above the list rows; the class panel sits one level higher, and the detail popup at 2000
        // covers both.
        Panel.SetZIndex(suggestionPanel, 1800);
        suggestionPanel.PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) { search.Focus(); HideSuggestions(); e.Handled = true; } };
        // A mouse press anywhere outside the search box and the dropdown closes the dropdown. The
        // preview event sees the press before any child handles it.
        rootCanvas.PreviewMouseDown += (_, e) => {
            if (suggestionPanel.Visibility != Visibility.Visible || !(e.OriginalSource is DependencyObject source)) return;
            if (!IsWithin(source, search) && !IsWithin(source, suggestionPanel)) HideSuggestions();
        };

        var classLayout = new StackPanel { Margin = new Thickness(12) };
        classLayout.Children.Add(new TextBlock{Text="職業（可複選）",Foreground=Skin.Brush("#D8BC76"),FontSize=17,Margin=new Thickness(0,0,0,10)});
        var allClasses = new WpfButton{Content="全部職業",Height=30,MinHeight=0,FontSize=15,Padding=new Thickness(8,0,8,0)};
        // Unchecks every class and reloads from page one.
        allClasses.Click += (_,_)=>{selectedClasses.Clear(); foreach(var c in classChoices.Values) c.IsChecked=false; UpdateClassLabel();itemPage=1;ShowItems();};
        classLayout.Children.Add(allClasses);
        foreach (var job in itemSearchCatalog.Meta.Classes) {
            var id = job.Id;
            var check = new CheckBox{Content=job.Name,FontSize=16,Margin=new Thickness(0,4,0,4),Foreground=Skin.Brush("#D2CBC5")};
            // The id is captured per loop iteration, so each box adds or removes its own class.
            check.Click += (_,_)=>{if(check.IsChecked==true)selectedClasses.Add(id);else selectedClasses.Remove(id);UpdateClassLabel();itemPage=1;ShowItems();};
            classLayout.Children.Add(check); classChoices[id]=check;
        }
        var done=new WpfButton{Content="完成",Height=32,MinHeight=0,FontSize=15,Padding=new Thickness(8,0,8,0),Margin=new Thickness(0,8,0,0)};
        done.Click += (_,_)=>classPanel.Visibility=Visibility.Collapsed; classLayout.Children.Add(done);
        // Drops down under the class button and stays open until "完成" or another button closes it.
        classPanel = new Border{Width=162,Background=Skin.Brush("#111414"),BorderBrush=Skin.Brush("#88734B"),BorderThickness=new Thickness(1),Visibility=Visibility.Collapsed,Child=classLayout};
        QueryPageLayout.Add(rootCanvas, classPanel, 255, 462, 302);
        Panel.SetZIndex(classPanel, 1801);
        // A failed load of local favourites shows only as a tooltip on the item count; searching
        // still works.
        if (!string.IsNullOrEmpty(browserStore.LoadError)) itemCount.ToolTip = "本機收藏載入失敗：" + browserStore.LoadError;
    }

    /// <summary>
    /// Check box whose click reloads from page one, unless the code itself changed it.
    /// </summary>
    private void ConfigureCheck(CheckBox box, string label, int x, int y, int width)
    {
        box.Content = label; box.Width = width; box.Height = 28; box.FontSize = 15; box.Foreground = Skin.Brush("#D2CBC5");
        QueryPageLayout.Add(rootCanvas, box, x, y);
        // Programmatic IsChecked changes under updatingItemControls skip this reload.
        box.Click += (_, _) => { if (!updatingItemControls) { HideSuggestions(); itemPage = 1; ShowItems(); } };
    }
    /// <summary>
    /// Returns null for "全部" or any name not among the catalog categories; QueryItems then sends an
    /// empty top-level category.
    /// </summary>
    private ItemSearchChoice ActiveCategory() => itemSearchCatalog.Meta.Categories.FirstOrDefault(c => c.Name == itemGroup);
    /// <summary>
    /// The first entry has an empty Id, meaning no subtype filter. Index 0 is selected under the
    /// flag so SelectionChanged does not reload mid-setup. The box is disabled for "全部".
    /// </summary>
    private void FillSubtypes() { updatingItemControls=true; try { var active=ActiveCategory();
        itemSubtype.ItemsSource = new[]{new ItemSearchChoice{Id="",Name=active==null?"全部子分類":active.Name+"／全部"}}.Concat(active==null?new ItemSearchChoice[0]:active.Child).ToArray(); itemSubtype.SelectedIndex=0;itemSubtype.IsEnabled=active!=null; } finally { updatingItemControls=false; } }
    /// <summary>Query the local official item catalog, never executing typed input.</summary>
    private ItemSearchResult QueryItems() { var subtype = itemSubtype.SelectedItem as ItemSearchChoice; return itemSearchCatalog.Search(new ItemSearchFilter { Keyword=search.Text, Category1=ActiveCategory()?.Id ?? "", Category2=subtype?.Id ?? "", Classes=selectedClasses.ToArray(), Exact=exactSearch.IsChecked==true, FavoritesOnly=favoriteOnly.IsChecked==true, Page=itemPage }, browserStore.Value.Favorites); }
    /// <summary>
    /// Shows the count of chosen classes on the button and their names in its tooltip, in catalog
    /// order.
    /// </summary>
    private void UpdateClassLabel() { classFilter.Content=selectedClasses.Count==0?"職業：全部 ▾":"職業：已選 "+selectedClasses.Count+" ▾"; classFilter.ToolTip=selectedClasses.Count==0?"不限制職業":string.Join("、",itemSearchCatalog.Meta.Classes.Where(c=>selectedClasses.Contains(c.Id)).Select(c=>c.Name)); }
    /// <summary>
    /// Restores all filters to defaults but does not reload items; callers run ShowItems or change
    /// the search text afterwards.
    /// </summary>
    private void ResetItemFilters() { updatingItemControls=true; exactSearch.IsChecked=false;favoriteOnly.IsChecked=false;selectedClasses.Clear(); foreach(var checkbox in classChoices.Values)checkbox.IsChecked=false;updatingItemControls=false;itemGroup="全部";itemPage=1;FillSubtypes();RefreshGroups();UpdateClassLabel();HideSuggestions();if(classPanel!=null)classPanel.Visibility=Visibility.Collapsed; }
    /// <summary>Remember the search text and reset to page one.</summary>
    private void SubmitItemSearch() { try { browserStore.Remember(search.Text); } catch (Exception ex) { ReportBrowserError(ex); } HideSuggestions(); itemPage=1; ShowItems(); }
    /// <summary>
    /// Null check because it can run before BuildItemSearch creates the panel.
    /// </summary>
    private void HideSuggestions() { if (suggestionPanel != null) suggestionPanel.Visibility = Visibility.Collapsed; }
    /// <summary>
    /// Walks up from node to see whether it lies inside root. Visual nodes use the visual parent;
    /// content elements such as text runs use the logical parent, falling back to
    /// FrameworkContentElement.Parent.
    /// </summary>
    private static bool IsWithin(DependencyObject node, DependencyObject root) { while(node!=null){ if(node==root)return true; node=node is Visual||node is System.Windows.Media.Media3D.Visual3D?VisualTreeHelper.GetParent(node):LogicalTreeHelper.GetParent(node)??(node as FrameworkContentElement)?.Parent; } return false; }
    /// <summary>
    /// Unless forced, it only fills the list while the search box has focus. Empty text lists
    /// recent searches from the store; otherwise the catalog's suggestions for the typed text.
    /// </summary>
    private void ShowSuggestions(bool force=false) { if(suggestionPanel==null||!force&&!search.IsKeyboardFocusWithin)return; suggestionRows.Children.Clear(); var recent=search.Text.Trim().Length==0; var items=recent?browserStore.Value.Recent:itemSearchCatalog.Suggestions(search.Text);
        suggestionTitle.Text=recent?"最近搜尋":"搜尋建議"; clearSearchHistory.IsEnabled=browserStore.Value.Recent.Length>0;
        // Picking a suggestion sets the text under the flag, so TextChanged does not reload twice.
        // Exact matching is turned on for catalog suggestions and off for recent entries, and
        // SubmitItemSearch then records and runs the search.
        suggestionHint.Text=recent?"紀錄僅存本機，最多 10 筆。":"按 Enter 或「搜尋」後加入紀錄。"; foreach(var value in items){ var b=SuggestionButton(value); b.Click+=(_,_)=>{updatingItemControls=true;search.Text=value;exactSearch.IsChecked=!recent;updatingItemControls=false;SubmitItemSearch();}; suggestionRows.Children.Add(b);}
        if(items.Length==0)suggestionRows.Children.Add(new TextBlock{Text=recent?"尚無搜尋紀錄":"沒有符合的建議",FontSize=15,Foreground=Skin.Brush("#A9AEA8"),TextAlignment=TextAlignment.Center,Margin=new Thickness(12,14,12,14)}); suggestionPanel.Visibility=Visibility.Visible; }
    /// <summary>
    /// Flat, full-width button with the suggestion template; the tooltip repeats the text in case
    /// it wraps.
    /// </summary>
    private static WpfButton SuggestionButton(string text) { return new WpfButton{Content=text,ToolTip=text,MinHeight=42,FontFamily=new FontFamily("Microsoft JhengHei UI"),FontSize=Skin.FontSizeForGlyph(16),Foreground=Skin.Brush("#D2CBC5"),Background=Brushes.Transparent,BorderThickness=new Thickness(0),Padding=new Thickness(12,7,12,7),HorizontalContentAlignment=HorizontalAlignment.Stretch,VerticalContentAlignment=VerticalAlignment.Center,Template=suggestionTemplate,Cursor=Cursors.Hand};}
    /// <summary>Keep local preference failures visible without disturbing the main monitor.</summary>
    private void ReportBrowserError(Exception ex) { status.Text = "本機收藏/搜尋紀錄無法儲存。"; status.ToolTip = ex.Message; }
        /// <summary>
        /// Snapshot pushed by ApplyRegionQuery and restored field by field in
        /// ReturnFromRegionQuery; Region is null when the saved view was not a region query.
        /// </summary>
        private sealed class RegionReturnState { public string Query; public string Region; public DropMonsterGroup Monster; public string DropGroup; public double MonsterOffset; public double DropOffset; public bool MonsterCleared; }
}
