/*
 * Builds the crafting lookup page on a fixed-coordinate canvas. On the left is a filterable list
 * of entries; on the right, for the selected entry, are a header, a notes box, a material tree and
 * a base-material requirement table. The constructor loads the user store, the data and the entry
 * list, then Build lays out the controls and selects the first entry that has a recipe. Selecting
 * an entry resets the chosen recipe and all expansion state; ShowRecipe then redraws the recipe
 * layer and the tree, and ShowNeeds recomputes totals through RecipeResolver and
 * MaterialCalculator. The quantity box, the chosen recipe and the owned counts feed both views,
 * and BackgroundCraftCommand drives the same path from operation strings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Automation;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using Control = System.Windows.Controls.Control;
using Grid = System.Windows.Controls.Grid;
using TextBox = System.Windows.Controls.TextBox;
using UIElement = System.Windows.UIElement;

namespace LineageStatusMonitor
{
    /// <summary>製作查詢頁：分類、配方、材料樹與需求試算。</summary>
    internal sealed class CraftingView : Grid
    {
        /// <summary>
        /// Order matters here. Index i pairs with GroupRects[i] and with groupButtons[i],
        /// BuildEntries sorts entries by their position in this array, and ShowList treats the
        /// first name as "match every group".
        /// </summary>
        private static readonly string[] Groups = { "全部", "武器", "防具", "飾品", "消耗品", "其它" };
        // 分類按鈕實際螢幕位置；畫布內容使用同一份座標。
        private static readonly int[][] GroupRects = { new[] { 67, 384, 82, 34 }, new[] { 158, 384, 80, 34 }, new[] { 248, 384, 85, 34 }, new[] { 342, 384, 82, 34 }, new[] { 67, 426, 82, 34 }, new[] { 158, 426, 80, 34 } };
        /// <summary>
        /// GroupOf matches a trimmed category against these lists. Each list ends with its own
        /// group name, so a category that already equals the group name maps to that group.
        /// </summary>
        private static readonly string[] Weapons = { "單手劍", "雙手劍", "矛", "弓", "鈍器", "魔杖", "武器" };
        private static readonly string[] Armors = { "盔甲", "頭盔", "盾牌", "長靴", "手套", "斗篷", "T恤", "防具" };
        private static readonly string[] Accessories = { "腰帶", "戒指", "項鍊", "飾品" };
        private static readonly string[] Consumables = { "藥水", "卷軸", "魔法書", "消耗品" };
        /// <summary>
        /// This button template holds only a ContentPresenter, so the favourite star and the
        /// total-row arrows draw as bare glyphs with no button chrome. It is parsed once and shared
        /// by ListRow and AppendTotal.
        /// </summary>
        private static readonly ControlTemplate FavoriteTemplate = (ControlTemplate)System.Windows.Markup.XamlReader.Parse("<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='Button'><ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/></ControlTemplate>");
        /// <summary>
        /// Static cache of loaded bitmaps keyed by file path, shared by every instance. A path that
        /// failed to load is stored as null, so AddIcon does not try that file again.
        /// </summary>
        private static readonly Dictionary<string, BitmapImage> icons = new Dictionary<string, BitmapImage>();
        private const string Gold = "#E2C672", Body = "#C9CCC6", Dim = "#98A2A9", Red = "#EB3A30", Green = "#7FD07A";
        /// <summary>
        /// Upper bound for the craft quantity, enforced both by Qty and by the "quantity" command.
        /// With this bound, 99999 is accepted and 100000 is rejected.
        /// </summary>
        public const long MaxQuantity = 99999L;
        private readonly CraftingData data;
        private readonly NcItemIndex nc;
        private readonly List<CraftEntry> entries;
        private readonly SkinPage page;
        private Canvas canvas;
        private readonly TextBox search = new TextBox();
        private readonly StackPanel listRows = new StackPanel(), matRows = new StackPanel(), needRows = new StackPanel();
        private readonly List<TextBlock> materialHeaders = new List<TextBlock>();
        /// <summary>
        /// Holds note text whose save threw, keyed by the entry's UserKey. BuildSessionNotes reads
        /// this before the stored notes, so an unsaved edit reappears when the same entry is
        /// selected again.
        /// </summary>
        private readonly Dictionary<string, string> unsavedNotes = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Holds MaterialNode.Path strings such as "/1/0". Tree nodes are expanded by default, so
        /// being in this set means collapsed. Select clears the set, and RefreshMaterialTree
        /// rebuilds rows from it.
        /// </summary>
        private readonly HashSet<string> collapsedNodes = new HashSet<string>(StringComparer.Ordinal);
        private Window diagramWindow;
        private readonly TextBox qtyBox = new TextBox();
        private bool basicMaterials;
        /// <summary>
        /// Counts the leading matRows children (notes, warnings and the recipe option bar) that
        /// ShowRecipe wrote. RefreshMaterialTree removes only the children after this index, so
        /// those rows survive a quantity change.
        /// </summary>
        private int materialPrefixCount;
        /// <summary>
        /// Held amount per material key. Select does not clear it, so typed amounts carry over to
        /// other recipes that use the same key. NeedRow removes a key when its text is blank or
        /// unparsable.
        /// </summary>
        private readonly Dictionary<string, long> owned = new Dictionary<string, long>(StringComparer.Ordinal);
        private readonly CheckBox favoriteOnly = new CheckBox();
        private readonly CraftingUserStore userStore;
        private CraftEntry selected;
        private string group = "全部";
        private bool onlyMissing = true;
        private readonly Dictionary<string, TextBlock> missingCells = new Dictionary<string, TextBlock>();
        private List<MaterialNeed> currentNeeds = new List<MaterialNeed>();
        /// <summary>
        /// Item keys whose source breakdown is open in the requirement table. ToggleTotal flips
        /// membership and Select clears the set.
        /// </summary>
        private readonly HashSet<string> expandedTotals = new HashSet<string>(StringComparer.Ordinal);
        private List<MaterialTotal> currentTotals = new List<MaterialTotal>();
        /// <summary>
        /// Every element ShowRecipe put on the canvas for the current entry, both those added
        /// through Layer and the notes hint and display. The next ShowRecipe removes all of them
        /// before drawing again.
        /// </summary>
        private readonly List<FrameworkElement> recipeLayer = new List<FrameworkElement>();
        private readonly List<Canvas> groupButtons = new List<Canvas>();
        private DecoratedScrollViewer treeScroll, baseScroll;
        private Button treeButton, baseButton;
        private TextBlock materialHint;
        private Button diagramButton;
        private CheckBox missingToggle;
        private Image checkImage;
        private TextBlock notice;
        /// <summary>
        /// The recipe picked in the option bar. When it is null, callers use the first recipe only
        /// if all recipes are equivalent; otherwise the tree and the totals stay empty and show a
        /// prompt. Select resets it to null.
        /// </summary>
        private Recipe chosen;
        /// <summary>
        /// Each operation first validates its value and throws ArgumentException with a code
        /// string. Setting search.Text or qtyBox.Text raises their TextChanged handlers, so the
        /// list, the tree and the totals are already recomputed when the snapshot below is read.
        /// "observe" changes nothing and only returns the snapshot.
        /// </summary>
        internal object BackgroundCraftCommand(string op, string value)
        {
            switch (op)
            {
                case "search":
                    if (value == null || value.Length > 100) throw new ArgumentException("INVALID_SEARCH");
                    search.Text = value; break;
                case "quantity":
                    long parsed;
                    // The parsed value is written back rather than the raw text, so input such as
                    // "007" becomes "7" before the box's TextChanged handler runs.
                    if (!long.TryParse(value, out parsed) || parsed < 1 || parsed > MaxQuantity) throw new ArgumentException("INVALID_QUANTITY");
                    qtyBox.Text = parsed.ToString(); break;
                case "select":
                    // SelectByName is called only after the length check, and its false result is
                    // reported the same way as an unknown name.
                    if (value == null || value.Length > 100 || !SelectByName(value)) throw new ArgumentException("ITEM_NOT_FOUND"); break;
                case "basic": SwitchMaterialMode(true); break;
                case "tree": SwitchMaterialMode(false); break;
                case "observe": break;
                default: throw new ArgumentException("UNSUPPORTED_OPERATION");
            }
            // The visible rows come from the Tag of each list child. The "no match" TextBlock has
            // no CraftEntry tag and is filtered out. The materials come from the last ShowNeeds
            // run and are empty when that run stopped early with a message.
            return new
            {
                selected = selected == null ? null : selected.Name,
                search = search.Text,
                quantity = Qty(),
                viewMode = basicMaterials ? "basic" : "tree",
                visibleRows = listRows.Children.OfType<FrameworkElement>().Select(e => e.Tag as CraftEntry).Where(e => e != null).Select(e => e.Name).ToArray(),
                materials = currentTotals.Select(t => new { name = data.NameOfKey(t.ItemId), required = t.Required, intermediate = t.IsIntermediate }).ToArray()
            };
        }
        private void Place(FrameworkElement element, double x, double y) => QueryPageLayout.Add(canvas, element, x, y, 302);
        /// <summary>
        /// A Tag of "Primary" marks the active button; SwitchMaterialMode later moves that tag
        /// between the tree and base-material buttons. Every button is 34 px high, so the buttons
        /// in one row line up.
        /// </summary>
        private Button CompactButton(string label, double x, double y, double width, Action click, bool active = false)
        {
            var button = new Button { Content = label, Width = width, Height = 34, MinHeight = 0, Padding = new Thickness(4, 0, 4, 0), FontSize = 15, Tag = active ? "Primary" : null };
            button.Click += (s, e) => click(); Place(button, x, y); return button;
        }
        /// <summary>
        /// The controls are created in a fixed order. SwitchMaterialMode(false) runs last because
        /// it touches the two scroll viewers, both mode buttons, missingToggle and materialHint,
        /// all of which must already exist.
        /// </summary>
        private void BuildCompactControls()
        {
            // 文字方塊保留提示文字,原生插入點須留在提示文字下方,不能用自繪假游標。
            AutomationProperties.SetAutomationId(search, "CraftSearch");
            AutomationProperties.SetName(search, "製作道具搜尋");
            AutomationProperties.SetAutomationId(qtyBox, "CraftQuantity");
            AutomationProperties.SetName(qtyBox, "製作數量");
            Place(new Border { Width = 320, Height = 44, Background = Skin.Brush("#151718"), BorderBrush = Skin.Brush("#685336"), BorderThickness = new Thickness(1) }, 69, 325);
            // The placeholder is a separate TextBlock placed over the transparent search box. It
            // does not take hit tests, so clicks reach the box, and ZIndex 303 keeps it above the
            // box. The TextChanged handler shows it only while the text is empty.
            var placeholder = Text("輸入道具名稱搜尋…", 77, 338, 18, "#838987", false); placeholder.Width = 304; placeholder.IsHitTestVisible = false;
            search.Background = Brushes.Transparent; search.BorderThickness = new Thickness(0); search.Foreground = Skin.Brush("#D2CBC5"); search.CaretBrush = Skin.Brush("#FFE1A0"); search.FontFamily = new FontFamily("Microsoft JhengHei UI");
            search.Width = 304; search.Height = 36; search.Padding = new Thickness(0); search.TextAlignment = TextAlignment.Center; search.FontSize = Skin.FontSizeForGlyph(18, false); search.VerticalContentAlignment = VerticalAlignment.Center;
            Place(search, 77, 329);
            QueryPageLayout.AddSearchClear(canvas, search, 77, 329, 304, 36);
            // Every keystroke re-filters the list at once; there is no debounce.
            search.TextChanged += delegate { placeholder.Visibility = search.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed; ShowList(); };
            Panel.SetZIndex(placeholder, 303);
            // Each group has a transparent hot area at its GroupRects position, which
            // RefreshGroups then fills with a real Button. idx is copied on every pass so that
            // each handler keeps its own index rather than the final loop value.
            for (int i = 0; i < Groups.Length; i++)
            {
                int idx = i; var r = GroupRects[i];
                var b = new Canvas { Width = r[2], Height = r[3], Background = Brushes.Transparent, Cursor = Cursors.Hand };
                Place(b, r[0], r[1]);
                b.MouseLeftButtonUp += delegate { group = Groups[idx]; RefreshGroups(); ShowList(); };
                groupButtons.Add(b);
            }
            RefreshGroups();
            // 官方沒有「只看收藏」;收藏為本機自訂濾鏡,外觀比照官方核取選項。
            favoriteOnly.Content = "只看收藏"; favoriteOnly.Tag = "CraftFavoritesOnly";
            favoriteOnly.FontSize = 15; favoriteOnly.Width = 174; favoriteOnly.Foreground = Skin.Brush("#D8BC76");
            favoriteOnly.Checked += delegate { ShowList(); }; favoriteOnly.Unchecked += delegate { ShowList(); };
            // When the user store failed to load, the tooltip shows the load error in place of the
            // normal hint.
            favoriteOnly.ToolTip = userStore.LoadError ?? "只顯示本機收藏的製作道具";
            Place(favoriteOnly, 250, 435);
            QueryPageLayout.Scroll(canvas, page, listRows, 66, 476, 306, 449);
            // The tree and base-material scroll areas share one rectangle. SwitchMaterialMode
            // makes exactly one of them visible.
            treeScroll = QueryPageLayout.Scroll(canvas, page, matRows, 490, 530, 845, 380);
            baseScroll = QueryPageLayout.Scroll(canvas, page, needRows, 490, 530, 845, 380);

            Place(new Border { Width = 880, Height = 1, Background = Skin.Brush("#685336") }, 490, 418);
            Text("製作數量", 490, 443, 16, "#D8BC76");
            qtyBox.Text = "1"; qtyBox.Width = 66; qtyBox.Height = 34; qtyBox.TextAlignment = TextAlignment.Center; qtyBox.FontSize = Skin.FontSizeForGlyph(18, false); qtyBox.FontFamily = new FontFamily("Microsoft JhengHei UI"); qtyBox.Foreground = Skin.Brush("#D9F0EB"); qtyBox.Background = Skin.Brush("#202223"); qtyBox.BorderBrush = Skin.Brush("#887344"); qtyBox.VerticalContentAlignment = VerticalAlignment.Center;
            // 只接受數字;其餘字元直接攔截,不改寫原文。
            Place(qtyBox, 588, 431);
            // Typed non-digit characters are refused here. Qty still parses and range-checks the
            // text, so an empty box or "0" yields null and a red message in both views.
            qtyBox.PreviewTextInput += delegate(object s, TextCompositionEventArgs e) { e.Handled = !e.Text.All(char.IsDigit); };
            // ShowNeeds and RefreshMaterialTree both run on every quantity change, so the tree and
            // the totals table always reflect the same quantity.
            qtyBox.TextChanged += delegate { ShowNeeds(); RefreshMaterialTree(); };
            CompactButton("1", 666, 431, 44, () => SetQty(1)); CompactButton("5", 718, 431, 44, () => SetQty(5)); CompactButton("10", 770, 431, 44, () => SetQty(10));
            treeButton = CompactButton("材料樹", 850, 431, 100, () => SwitchMaterialMode(false), true);
            diagramButton = CompactButton("材料樹狀圖", 960, 431, 140, ShowDiagram);
            diagramButton.Tag = "CraftDiagramEntry"; diagramButton.ToolTip = "開啟圖解材料樹";
            baseButton = CompactButton("基礎材料", 1110, 431, 120, () => SwitchMaterialMode(true));
            checkImage = new Image { Source = Skin.Image("craft_check_on.png") };
            missingToggle = new CheckBox { Content = "只顯示缺少的材料", IsChecked = onlyMissing, Foreground = Skin.Brush("#ADACA2"), FontSize = 16, ToolTip = "只篩選基礎需求；半成品合計僅供製作參考" };
            // onlyMissing follows the checkbox, and SetOnlyMissing pushes changes back to it, so
            // the field and the box stay in step.
            missingToggle.Checked += delegate { onlyMissing = true; ShowNeeds(); }; missingToggle.Unchecked += delegate { onlyMissing = false; ShowNeeds(); };
            // missingToggle and materialHint share this position. SwitchMaterialMode shows the
            // toggle only in base-material mode and the hint only in tree mode.
            Place(missingToggle, 490, 925);
            Place(new Border { Width = 880, Height = 1, Background = Skin.Brush("#685336") }, 490, 520);
            materialHint = Text("半成品可點箭頭展開；強化裝備與多種做法請按「前往」另行查詢。", 490, 925, 14, "#ADACA2");
            SwitchMaterialMode(false);
        }
        /// <summary>
        /// The old header TextBlocks are removed and rebuilt because the two modes have different
        /// columns. The X positions match the cells drawn inside rows placed at x 490. For example,
        /// the base-mode "還差" header at 1162 with width 65 centres at about 1195, which is 490 +
        /// 705, where UpdateMissing centres the missing cell.
        /// </summary>
        private void SwitchMaterialMode(bool basic)
        {
            basicMaterials = basic;
            treeScroll.Visibility = basic ? Visibility.Collapsed : Visibility.Visible;
            baseScroll.Visibility = basic ? Visibility.Visible : Visibility.Collapsed;
            treeButton.Tag = basic ? null : "Primary"; baseButton.Tag = basic ? "Primary" : null;
            missingToggle.Visibility = basic ? Visibility.Visible : Visibility.Collapsed;
            materialHint.Visibility = basic ? Visibility.Collapsed : Visibility.Visible;
            foreach (var header in materialHeaders) canvas.Children.Remove(header);
            materialHeaders.Clear();
            string[] headers = basic ? new[] { "材料名稱", "總需求", "目前持有", "還差", "操作" } : new[] { "材料名稱", "本次需求", "材料性質", "操作" };
            int[] headerX = basic ? new[] { 537, 940, 1070, 1162, 1245 } : new[] { 551, 940, 1065, 1245 };
            int[] headerW = basic ? new[] { 384, 100, 85, 65, 88 } : new[] { 360, 100, 150, 88 };
            for (int i = 0; i < headers.Length; i++) { var cell = Text(headers[i], headerX[i], 490, 16, "#ADACA2"); cell.Width = headerW[i]; materialHeaders.Add(cell); }
        }
        /// <summary>
        /// Called from ShowRecipe only after selected has been checked for null. An unsaved edit
        /// for this key takes precedence over the stored note. The note is shown in two layers: a
        /// TextBox for editing and a TextBlock of the same size for reading, and the appearance
        /// action decides which one is visible.
        /// </summary>
        private void BuildSessionNotes()
        {
            string key = selected.UserKey;
            string value; if (!unsavedNotes.TryGetValue(key, out value)) userStore.Value.Notes.TryGetValue(key, out value);
            var label = Text(userStore.LoadError == null ? "備註（自動儲存）" : "備註（讀取失敗）", 1050, 319, 16, "#D8BC76"); label.Width = 320; label.TextAlignment = TextAlignment.Left; label.Tag = "CraftNotesLabel"; label.ToolTip = userStore.LoadError; Layer(label);
            // 長備註不能撐大版面；改以水平捲軸呈現。
            var box = new TextBox { Text = value ?? "", Width = 320, Height = 44, AcceptsReturn = false, TextWrapping = TextWrapping.NoWrap, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, FontFamily = new FontFamily("Microsoft JhengHei UI"), FontSize = Skin.FontSizeForGlyph(17, false), Foreground = Skin.Brush(Body), Background = Skin.Brush("#151718"), BorderBrush = Skin.Brush("#685336"), BorderThickness = new Thickness(1), Padding = new Thickness(5, Math.Max(0, 9 - Skin.GlyphTopOffset(17, false)), 5, 0), VerticalContentAlignment = VerticalAlignment.Top, TextAlignment = TextAlignment.Left };
            box.ToolTip = "按道具自動儲存在本機，下次開啟仍會保留。"; box.Tag = "CraftSessionNotes";
            // The template reduces the box to a border around the ScrollViewer named
            // PART_ContentHost, which is the part a TextBox needs in order to host its text. This
            // keeps the single-line note with its horizontal scroll bar inside the 44 px frame.
            box.Template = (ControlTemplate)System.Windows.Markup.XamlReader.Parse("<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='TextBox'><Border Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='{TemplateBinding BorderThickness}'><ScrollViewer x:Name='PART_ContentHost' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'/></Border></ControlTemplate>");
            Layer(At(box, 1050, 344));
            var hint = Text("輸入備註…", 1058, 354, 17, "#7F8885", false); hint.Width = 304; hint.TextAlignment = TextAlignment.Left; hint.IsHitTestVisible = false; hint.Visibility = box.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed; Panel.SetZIndex(hint, 303); recipeLayer.Add(hint);
            // 平時以同尺寸文字呈現備註內容。
            var display = Text(box.Text, 1058, 354, 17, "#BFC1BB", false); display.Width = 304; display.TextTrimming = TextTrimming.CharacterEllipsis; display.Cursor = Cursors.IBeam; display.Tag = "CraftNotesDisplay"; display.ToolTip = "點擊編輯備註"; recipeLayer.Add(display);
            // The error state starts true when the store failed to load or when an earlier save of
            // this key threw. While it is true, the editable box stays visible with a red border.
            bool saveError = userStore.LoadError != null || unsavedNotes.ContainsKey(key);
            Action appearance = () =>
            {
                // Plain reading mode requires non-empty text, no keyboard focus inside the box and
                // no save error. An empty note therefore always shows the box with its hint.
                bool plain = box.Text.Length > 0 && !box.IsKeyboardFocusWithin && !saveError;
                // 顯示層直接依目前欄位內容繪製；不快取舊文字，避免切換道具後畫面停在前一次狀態。
                display.Text = box.Text;
                display.Visibility = plain ? Visibility.Visible : Visibility.Collapsed;
                box.Visibility = plain ? Visibility.Hidden : Visibility.Visible;
                box.Background = plain ? Brushes.Transparent : Skin.Brush("#151718"); box.BorderThickness = new Thickness(plain ? 0 : 1); box.BorderBrush = saveError ? GameTheme.Red : Skin.Brush("#685336"); box.Foreground = Skin.Brush("#BFC1BB");
            };
            // Clicking the read-only text swaps in the box, focuses it and puts the caret at the
            // end. Marking the event handled stops the click from going any further.
            display.MouseLeftButtonDown += delegate(object s, MouseButtonEventArgs e) { display.Visibility = Visibility.Collapsed; box.Visibility = Visibility.Visible; box.Focus(); box.CaretIndex = box.Text.Length; e.Handled = true; };
            box.ToolTip = "點擊編輯備註；按 Enter 或離開欄位後，以一般文字顯示。內容自動儲存於本機。";
            box.GotKeyboardFocus += delegate { appearance(); };
            box.LostKeyboardFocus += delegate { appearance(); };
            box.KeyDown += delegate(object s, KeyEventArgs e)
            {
                if (e.Key != Key.Enter) return;
                // Enter 只收合備註框。
                e.Handled = true;
                // Focus moves to the next control. When there is none, keyboard focus is cleared,
                // so the box loses focus either way and appearance switches back to plain text.
                if (!box.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next))) Keyboard.ClearFocus();
                appearance();
            };
            box.TextChanged += delegate
            {
                // The text is recorded as unsaved before the save is tried and removed only after
                // SetNote returns. If the save throws, the edit stays in unsavedNotes and the
                // label and border show the failure.
                unsavedNotes[key] = box.Text;
                hint.Visibility = box.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
                try { userStore.SetNote(key, box.Text); unsavedNotes.Remove(key); saveError = false; label.Text = "備註（自動儲存）"; label.ToolTip = "已儲存於本機"; }
                catch (Exception exception) { saveError = true; label.Text = "備註（尚未儲存）"; label.ToolTip = exception.Message; }
                appearance();
            };
            appearance();
        }
        /// <summary>
        /// values holds exactly four strings in this order: NPC, location, success rate and fee.
        /// The fee is shortened to fit. For example, "另計 1,000 金幣" displays as "另計" and the full
        /// text moves to the tooltip. The NPC and location cells become clickable only when npcs is
        /// not empty, and the entry branches that are not recipes pass an empty list.
        /// </summary>
        private void HeaderValues(string[] values, IList<CraftNpc> npcs, bool guide)
        {
            string[] labels = { "製作 NPC", "所在地", "成功率", "手續費" }; int[] labelX = { 790, 790, 790, 1000 }, valueX = { 880, 880, 880, 1085 }, y = { 319, 354, 389, 389 }, valueWidth = { 156, 156, 90, 90 };
            for (int i = 0; i < 4; i++)
            {
                var label = Text(labels[i], labelX[i], y[i], 16, "#D8BC76"); label.Width = 80; Layer(label);
                // 手續費與「材料內」並列會重疊；改顯示緊湊文字，完整材料仍列於材料區。
                string display = i == 3 && values[i].StartsWith("已列於材料") ? "材料內" : i == 3 && values[i].StartsWith("另計 ") ? "另計" : values[i];
                var value = Text(display, valueX[i], y[i], 17, i == 1 && guide ? "#E3C262" : "#BFC1BB"); value.Width = valueWidth[i]; value.TextTrimming = TextTrimming.CharacterEllipsis; Layer(value);
                if (display != values[i]) value.ToolTip = values[i];
                // 點擊 NPC 欄開啟 NPC 清單。
                if (i < 2 && npcs.Count > 0)
                {
                    value.Cursor = Cursors.Hand; value.Tag = i == 0 ? "CraftNpcList" : "CraftNpcLocation";
                    // The tooltip lists each NPC with its location on its own line. The location
                    // cell adds a hint to click for details.
                    value.ToolTip = string.Join("\n", npcs.Select(n => n.Label + "　" + n.LocationText)) + (i == 1 ? "\n點選查看位置詳情" : "");
                    value.MouseLeftButtonUp += delegate { ShowNpcWindow(npcs); };
                }
            }
        }
        // 材料樹

        // 純函式展開，供無 UI 測試核對；層級與節點次序保留。
        private List<MaterialNode> MaterialTree()
        {
            // Returns an empty list when there is no selection, no recipe, an invalid quantity, no
            // recipes, or several recipes that are not equivalent with none chosen. Each call
            // starts with a fresh path set and surplus map, so the result does not depend on
            // earlier calls.
            if (selected == null || !selected.HasRecipe || Qty() == null) return new List<MaterialNode>();
            var all = data.RecipesFor(selected.ItemId); if (all.Count == 0 || (chosen == null && !CraftingData.Equivalent(all))) return new List<MaterialNode>();
            return BuildMaterialNodes(chosen ?? all[0], Qty().Value, 0, "", new HashSet<string>(StringComparer.Ordinal), new Dictionary<string, long>());
        }
        private List<MaterialNode> BuildMaterialNodes(Recipe recipe, long desired, int depth, string prefix, HashSet<string> path, Dictionary<string, long> surplus)
        {
            // The path set holds only the recipes on the current branch, not every recipe seen so
            // far. Meeting an output that is already on the branch means the recipes form a loop,
            // and the exception lists the branch with the repeated item at the end. Every return
            // from this method must remove the output again; otherwise a sibling branch that
            // legitimately uses the same item would be reported as circular.
            // Keyed with the output enchant, so an upgrade of the same item is not a loop.
            string key = CraftingData.MaterialKey(recipe.OutputItemId, recipe.OutputEnchant);
            if (!path.Add(key)) throw new CircularRecipeException(path.Concat(new[] { key }).ToList());
            var result = new List<MaterialNode>();
            // The surplus map is shared by the whole traversal and passed into TakeBatches. A
            // material visited later can therefore see state left by branches visited earlier, and
            // the order of materials affects the counts. Zero batches means nothing of this output
            // is needed, and the method returns without children.
            long batches = RecipeResolver.TakeBatches(recipe, desired, surplus);
            int index = 0;
            if (batches == 0) { path.Remove(key); return result; }
            foreach (var m in recipe.Materials)
            {
                // The multiplication is checked, so an oversized total throws OverflowException,
                // which RefreshMaterialTree reports as a "quantity too large" message. For
                // example, 3 per batch over 4 batches gives 12. The path adds the material's index
                // to the parent's path, so a root's second material is "/1" and its first child is
                // "/1/0".
                var node = new MaterialNode { Material = m, Count = checked(m.Count * batches), Depth = depth, Path = prefix + "/" + index++ };
                var subs = data.BaseRecipesFor(m.ItemId);
                // A material is expanded only when it is not enhanced equipment, not gold, and has
                // base recipes. When those recipes are not equivalent, the node is flagged
                // Ambiguous and left without children; otherwise it is marked as an intermediate
                // and expanded with its first base recipe.
                if (!m.IsEnhancedEquipment && m.ItemId != "currency_gold" && subs.Count > 0)
                {
                    node.Ambiguous = !CraftingData.Equivalent(subs);
                    // 強化裝備一律單獨計算，絕不展開成更低強化或基礎裝備。
                    if (!node.Ambiguous) { node.Intermediate = true; long shared; surplus.TryGetValue(m.ItemId, out shared); node.SharedCount = Math.Min(shared, node.Count); node.Children.AddRange(BuildMaterialNodes(subs[0], node.Count, depth + 1, node.Path, path, surplus)); }
                }
                result.Add(node);
            }
            // The gold fee becomes its own node with the path suffix "/fee" rather than a number,
            // so it does not shift the index-based paths of the materials.
            if (recipe.GoldCost.GetValueOrDefault() > 0) result.Add(new MaterialNode { Material = new RecipeMaterial { ItemId = "currency_gold", Count = recipe.GoldCost.Value }, Count = checked(recipe.GoldCost.Value * batches), Depth = depth, Path = prefix + "/fee" });
            path.Remove(key); return result;
        }
        /// <summary>
        /// Removes only the rows after the recipe prefix, then either shows a message or rebuilds
        /// the tree. For the batch warning, a quantity of 250 with MaxBatch 100 gives (250 + 99) /
        /// 100 = 3 runs. Overflow is caught separately from other errors, such as a circular
        /// recipe, so each failure gets its own message.
        /// </summary>
        private void RefreshMaterialTree()
        {
            while (matRows.Children.Count > materialPrefixCount) matRows.Children.RemoveAt(materialPrefixCount);
            if (selected == null || !selected.HasRecipe) return;
            if (Qty() == null) { matRows.Children.Add(Message("製作數量請輸入 1～" + MaxQuantity.ToString("N0") + " 的整數（目前輸入「" + qtyBox.Text + "」無法試算）。", Red)); return; }
            try
            {
                var all = data.RecipesFor(selected.ItemId);
                var current = chosen ?? (CraftingData.Equivalent(all) ? all.FirstOrDefault() : null);
                if (current != null && current.MaxBatch != null && Qty().Value > current.MaxBatch.Value) matRows.Children.Add(Message("一次最多製作 " + current.MaxBatch.Value + " 個；" + Qty().Value.ToString("N0") + " 個需分 " + ((Qty().Value + current.MaxBatch.Value - 1) / current.MaxBatch.Value) + " 次製作（材料總量如下）。", "#E3C262"));
                foreach (var root in MaterialTree()) AppendMaterialNode(root);
            }
            catch (OverflowException) { matRows.Children.Add(Message("數量過大，材料總數超出可計算範圍，請降低製作數量。", Red)); }
            catch (Exception ex) { matRows.Children.Add(Message("無法展開材料樹：" + ex.Message, Red)); }
        }
        /// <summary>
        /// Indent is 22 px per level, capped at depth 12 (264 px). A row is 58 px high when it
        /// carries a second line and 42 px otherwise. Clicking the arrow adds or removes this
        /// node's path in collapsedNodes and rebuilds the whole tree, so the collapsed state
        /// survives rebuilds until Select clears it.
        /// </summary>
        private void AppendMaterialNode(MaterialNode node)
        {
            var m = node.Material; int indent = Math.Min(node.Depth, 12) * 22;
            string sources = AcquisitionText(m.ItemId, m.Enchant);
            if (node.SharedCount > 0) sources = (sources.Length > 0 ? sources + "；" : "") + "共用前批餘量 " + node.SharedCount.ToString("N0") + "（不重複耗料）";
            bool hasSubText = sources.Length > 0 || (m.StateOptions != null && m.StateOptions.Count > 0);
            var row = new Canvas { Width = 845, Height = hasSubText ? 58 : 42, Tag = "CraftMaterial:" + m.Key, Background = node.Depth == 0 ? new SolidColorBrush(Color.FromArgb(26, 157, 134, 72)) : Brushes.Transparent };
            bool expandable = node.Children.Count > 0; bool expanded = expandable && !collapsedNodes.Contains(node.Path);
            // Marker choice: an open arrow for an expanded parent, a closed arrow for a collapsed
            // one, a corner for a child leaf, and a dot for a top-level leaf.
            var marker = MakeText(expandable ? expanded ? "▾" : "▸" : node.Depth > 0 ? "└" : "·", 17, "#C3A366");
            row.Children.Add(At(marker, indent, 8));
            if (expandable) { marker.Cursor = Cursors.Hand; marker.ToolTip = expanded ? "收合材料" : "展開材料"; marker.MouseLeftButtonUp += delegate { if (!collapsedNodes.Add(node.Path)) collapsedNodes.Remove(node.Path); RefreshMaterialTree(); }; }
            AddIcon(row, IconPathForId(m.ItemId), 25 + indent, 5, 28);
            var name = MakeText(data.DisplayName(m.ItemId, m.Enchant), 17, m.IsEnhancedEquipment ? "#E3C262" : expandable ? "#E7D6A3" : Body);
            // Fit measures the name and shrinks its font to the width left after indenting; the
            // fixed width is set afterwards so that long names are trimmed within that column.
            row.Children.Add(At(name, 61 + indent, (hasSubText ? 9 : 14) - Skin.GlyphTopOffset(17, false))); Fit(name, 360 - indent);
            name.Width = 360 - indent;
            name.ToolTip = data.DisplayName(m.ItemId, m.Enchant);
            string secondary = m.StateOptions != null && m.StateOptions.Count > 0 ? string.Join("／", m.StateOptions) + "擇一" : ""; string detail = sources + (secondary.Length > 0 ? (sources.Length > 0 ? "；" : "") + secondary : "");
            if (detail.Length > 0) { var src = MakeText(detail, 13, "#9FA59A", false); row.Children.Add(At(src, 61 + indent, 33 - Skin.GlyphTopOffset(13, false))); src.Width = 360 - indent; src.TextTrimming = TextTrimming.CharacterEllipsis; src.Tag = "CraftMaterialSource"; src.ToolTip = detail + "\n" + SourcesTooltip(m.ItemId, m.Enchant); }
            AddCentered(row, node.Count.ToString("N0"), 500, 14, 17, "#C2D5D9", 100);
            // The nature label is picked in priority order: gold, enhanced equipment, undecided
            // recipe, intermediate, then base material.
            AddCentered(row, m.ItemId == "currency_gold" ? "金幣" : m.IsEnhancedEquipment ? "強化裝備" : node.Ambiguous ? "做法待選" : node.Intermediate ? "半成品" : "基礎材料", 650, 14, 16, "#ADACA2", 150);
            // Enhanced or ambiguous materials that have a recipe get a "go to" button. Leaf
            // materials other than gold get a drop-search button. Expandable intermediates get no
            // action button. The query name is read once, when the row is built.
            if ((m.IsEnhancedEquipment || node.Ambiguous) && data.HasRecipe(m.ItemId)) row.Children.Add(At(GoButton(m.ItemId, 88, 30), 755, 5));
            else if (!node.Intermediate && !expandable && m.ItemId != "currency_gold")
            {
                string query = data.NameOf(m.ItemId);
                var source = new Button { Content = "查詢掉落", Width = 88, Height = 30, MinHeight = 0, Padding = new Thickness(2), FontSize = 14, Tag = "CraftDropQuery:" + m.ItemId, ToolTip = SourcesTooltip(m.ItemId, m.Enchant) };
                source.Click += delegate { OwnerWindow()?.Navigate(MainTab.DropSearch, query); };
                row.Children.Add(At(source, 755, 5));
            }
            matRows.Children.Add(row);
            // The children are appended right after their parent and only when it is expanded. A
            // collapsed subtree is still computed by MaterialTree but not shown.
            if (expanded) foreach (var child in node.Children) AppendMaterialNode(child);
        }
        /// <summary>
        /// Throws InvalidOperationException with a message for the user when there is no valid
        /// selection, quantity or recipe; ShowDiagram shows that message. The root count is the
        /// requested quantity. convert starts as null so the lambda can call itself recursively on
        /// the children.
        /// </summary>
        internal CraftDiagramNode DiagramModel()
        {
            if (selected == null || !selected.HasRecipe || Qty() == null) throw new InvalidOperationException("請先選擇有配方的道具，並輸入有效製作數量。");
            var all = data.RecipesFor(selected.ItemId); var current = chosen ?? (CraftingData.Equivalent(all) ? all.FirstOrDefault() : null);
            if (current == null) throw new InvalidOperationException("請先選擇製作做法，再查看圖解。");
            var root = new CraftDiagramNode { Key = CraftingData.MaterialKey(selected.ItemId, current.OutputEnchant), Name = selected.Name, Icon = IconPathForId(selected.ItemId), Count = Qty().Value, OutputCount = current.OutputCount, Path = "root", Note = "成品" };
            Func<MaterialNode, CraftDiagramNode> convert = null; convert = delegate(MaterialNode m)
            {
                // An intermediate's output count comes from its first base recipe, the same recipe
                // BuildMaterialNodes expanded with; every other node gets 0.
                var subs = data.BaseRecipesFor(m.Material.ItemId); long outputCount = m.Intermediate && subs.Count > 0 ? subs[0].OutputCount : 0;
                var node = new CraftDiagramNode { Key = m.Material.Key, Name = data.DisplayName(m.Material.ItemId, m.Material.Enchant), Icon = IconPathForId(m.Material.ItemId), Count = m.Count, Shared = m.SharedCount, OutputCount = outputCount, Path = m.Path, Enhanced = m.Material.IsEnhancedEquipment, Ambiguous = m.Ambiguous };
                // The "shared leftover" note applies only when surplus covers the node's entire
                // count; partly shared nodes keep the intermediate or base note.
                node.Note = m.Material.IsEnhancedEquipment ? "強化裝備・不拆解" : m.Ambiguous ? "多種做法・待選" : m.SharedCount == m.Count && m.SharedCount > 0 ? "共用前批餘量" : m.Intermediate ? "半成品" : m.Material.ItemId == "currency_gold" ? "金幣" : "基礎材料";
                node.Children.AddRange(m.Children.Select(convert)); return node;
            };
            root.Children.AddRange(MaterialTree().Select(convert));
            return root;
        }
        /// <summary>
        /// DiagramModel runs first, so its validation throws before selected or Qty() is used here.
        /// The base summary lists each non-intermediate total as "name ×N". The approximate flag
        /// uses the same legacy_default test as the warning in ShowNeeds.
        /// </summary>
        internal CraftDiagramView CreateDiagramView()
        {
            var root = DiagramModel();
            var totals = RecipeResolver.ResolveTotals(data, selected.ItemId, Qty().Value, chosen);
            string baseSummary = string.Join("、", totals.Where(t => !t.IsIntermediate).Select(t => data.NameOfKey(t.ItemId) + " ×" + t.Required.ToString("N0")));
            bool approximate = (chosen ?? data.PrimaryRecipe(selected.ItemId)).OutputCountBasis == "legacy_default" || totals.Any(t => t.IsIntermediate && data.BaseRecipesFor(t.ItemId).Any(r => r.OutputCountBasis == "legacy_default"));
            var view = new CraftDiagramView(root, baseSummary, approximate);
            // The published-reference output basis adds the same caution text that ShowNeeds
            // shows.
            if ((chosen ?? data.PrimaryRecipe(selected.ItemId)).OutputCountBasis == "published_reference_20261109") view.AddCaution("產量依公開配方旁證；成功率未知，材料為嘗試所需，非保證產出。");
            return view;
        }
        /// <summary>
        /// The key combines the entry, the raw quantity text and the chosen recipe id. The same key
        /// brings the open window to the front; a different key, such as quantity "5" changed to
        /// "10", closes it and opens a new one. The Closed handler clears the field so the next
        /// call starts fresh.
        /// </summary>
        internal void ShowDiagram()
        {
            string key = selected?.UserKey + "|" + qtyBox.Text + "|" + chosen?.Id;
            if (diagramWindow != null) { if (Convert.ToString(diagramWindow.Tag) == key) { diagramWindow.Activate(); return; } diagramWindow.Close(); }
            try
            {
                var view = CreateDiagramView();
                var window = new Window { Title = "圖解材料樹｜" + selected.Name, Width = 1280, Height = 900, MinWidth = 1100, MinHeight = 650, WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = Window.GetWindow(this), Tag = key };
                GameTheme.Apply(window);
                window.Content = CraftDiagramView.Frame(view);
                diagramWindow = window; window.Closed += delegate { diagramWindow = null; }; window.Show();
            }
            catch (Exception exception) { MessageBox.Show(exception.Message, "圖解材料樹", MessageBoxButton.OK, MessageBoxImage.Information); }
        }
        internal IReadOnlyList<MaterialTotal> CurrentTotals { get { return currentTotals; } }
        /// <summary>
        /// HashSet.Add returns false when the key is already present, and the key is then removed,
        /// so one call toggles. The whole requirement table is rebuilt afterwards.
        /// </summary>
        internal void ToggleTotal(string key)
        {
            if (!expandedTotals.Add(key)) expandedTotals.Remove(key);
            ShowNeeds();
        }
        /// <summary>
        /// Build depends on entries, data and userStore, so it runs last. When loading fails, the
        /// view keeps working with empty data and puts the error text into the info line.
        /// </summary>
        internal CraftingView(string dataFolder, string preferencesPath = null)
        {
            // 一般執行使用官方佈局；啟動驗證會注入可捨棄的偏好，避免改動使用者資料。
            userStore = new CraftingUserStore(preferencesPath ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LineageStatusMonitor", "crafting-user.json"));
            page = Skin.Layout.Page("craft");
            nc = NcItemIndex.Load();
            // The data folder is resolved in order: the argument, the LSM_CRAFT_DATA environment
            // variable, then catalog/crafting under the application base directory.
            string folder = dataFolder ?? Environment.GetEnvironmentVariable("LSM_CRAFT_DATA");
            if (string.IsNullOrWhiteSpace(folder)) folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "catalog", "crafting");
            try { data = CraftingData.Load(folder); }
            catch (Exception ex) { data = CraftingData.Empty(); notice = new TextBlock { Text = "製作資料無法載入：" + ex.Message }; }
            entries = BuildEntries();
            Build();
        }
        /// <summary>
        /// Builds the entries in three passes: items with recipes, items with only acquisition
        /// data, then craftable index entries not yet listed. Duplicates are skipped by item name.
        /// The result is sorted by group order, then by recipe, sources, or neither, then by name
        /// in the current culture.
        /// </summary>
        private List<CraftEntry> BuildEntries()
        {
            var list = new List<CraftEntry>();
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (string itemId in data.RecipeIndex.Keys)
            {
                CraftItem item;
                if (!data.Items.TryGetValue(itemId, out item)) continue;
                var ncEntry = NcEntryFor(item); var recipes = data.RecipesFor(itemId);
                // An enchant goes into the display name only when every recipe yields the same
                // OutputEnchant. For example, two recipes both at 7 use 7, while recipes at 7 and
                // 8 use null.
                int? enchant = recipes.Count > 0 && recipes.All(r => r.OutputEnchant == recipes[0].OutputEnchant) ? recipes[0].OutputEnchant : null;
                list.Add(new CraftEntry { ItemId = itemId, Name = data.DisplayName(itemId, enchant), Group = GroupOf(item.Category, ncEntry?.Category), SubCategory = !string.IsNullOrWhiteSpace(item.SubCategory) ? item.SubCategory : ncEntry != null ? ncEntry.Category : "", IconPath = IconPathFor(item) });
                names.Add(item.Name);
            }
            // 非製作但有取得方式的道具另列；類別保留官方值。
            foreach (string key in data.Acquisitions.Keys.Where(k => !data.RecipeIndex.ContainsKey(k)))
            {
                CraftItem item;
                if (!data.Items.TryGetValue(key, out item) || names.Contains(item.Name)) continue;
                var ncEntry = NcEntryFor(item);
                // A category of "其它" is passed as null, so the other category can still place the
                // item into a specific group.
                list.Add(new CraftEntry { SourceItemId = key, Name = item.Name, Group = GroupOf(item.Category == "其它" ? null : item.Category, ncEntry?.Category), SubCategory = !string.IsNullOrWhiteSpace(item.SubCategory) ? item.SubCategory : ncEntry != null ? ncEntry.Category : "", IconPath = IconPathFor(item) });
                names.Add(item.Name);
            }
            // These entries carry only a name, group, subcategory and icon; ListRow styles them as
            // "pending" when they have neither a recipe nor sources.
            foreach (var x in nc.ByName.Values.Where(x => x.Craftable && !names.Contains(x.Name))) list.Add(new CraftEntry { Name = x.Name, Group = GroupOf(null, x.Category), SubCategory = x.Category, IconPath = x.IconPath });
            return list.OrderBy(e => Array.IndexOf(Groups, e.Group)).ThenBy(e => e.HasRecipe ? 0 : e.HasSources ? 1 : 2).ThenBy(e => e.Name, StringComparer.CurrentCulture).ToList();
        }
        /// <summary>
        /// Looks up by numeric id first and falls back to the item name; returns null when both
        /// miss.
        /// </summary>
        private NcItemIndex.Entry NcEntryFor(CraftItem item)
        {
            NcItemIndex.Entry result;
            if (item.NcId != null && nc.ById.TryGetValue(item.NcId.Value, out result)) return result;
            return item.Name != null && nc.ByName.TryGetValue(item.Name, out result) ? result : null;
        }
        /// <summary>
        /// Forward slashes are converted to backslashes, and the path is used only if the file
        /// exists. Otherwise the icon path from the NcItemIndex entry is used, or null.
        /// </summary>
        private string IconPathFor(CraftItem item)
        {
            // 官方資料夾優先；缺漏時再退回 NC 資料比對。
            if (!string.IsNullOrWhiteSpace(item.Icon))
            {
                string p = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "catalog", "crafting", item.Icon.Replace('/', '\\'));
                if (File.Exists(p)) return p;
            }
            var row = NcEntryFor(item); return row == null ? null : row.IconPath;
        }
        private string IconPathForId(string id)
        {
            // Gold has no CraftItem record, so its icon is looked up by name in the index.
            if (id == "currency_gold") { NcItemIndex.Entry row; return nc.ByName.TryGetValue("金幣", out row) ? row.IconPath : null; }
            CraftItem item; return data.Items.TryGetValue(id, out item) ? IconPathFor(item) : null;
        }
        /// <summary>
        /// The explicit category is tried first and the first one recognised wins. For example,
        /// explicit "材料" with "單手劍" in the index gives "其它", while an unknown explicit value with
        /// "戒指" gives "飾品". Blank or unrecognised values fall through to "其它".
        /// </summary>
        private static string GroupOf(string explicitCategory, string ncCategory)
        {
            foreach (string source in new[] { explicitCategory, ncCategory })
            {
                if (string.IsNullOrWhiteSpace(source)) continue;
                string c = source.Trim();
                if (Weapons.Contains(c)) return "武器";
                if (Armors.Contains(c)) return "防具";
                if (Accessories.Contains(c)) return "飾品";
                if (Consumables.Contains(c)) return "消耗品";
                if (c == "其它" || c == "其他" || c == "材料") return "其它";
            }
            return "其它";
        }
        private MainWindow OwnerWindow() => Window.GetWindow(this) as MainWindow;
        /// <summary>
        /// Lays out the canvas: navigation hot buttons, the update entry, the two panel frames, the
        /// compact controls and the info line. It then fills the list and selects the first entry
        /// with a recipe, or the first entry of any kind.
        /// </summary>
        private void Build()
        {
            canvas = Skin.CanvasFor("craft");
            Children.Add(Skin.Viewbox(canvas));
            Skin.HotButton(canvas, page, "tab_monitor", string.Empty, delegate { OwnerWindow()?.Navigate(MainTab.Monitor, null); });
            Skin.HotButton(canvas, page, "tab_drop", string.Empty, delegate { OwnerWindow()?.Navigate(MainTab.DropSearch, null); });
            MainUpdateEntry.Add(canvas, page.Plate, delegate { OwnerWindow()?.CheckUpdatesFromSkin(); });
            QueryPageLayout.Prepare(canvas, new[]{new[]{31,230,423,737},new[]{454,230,963,737}}, new[]{"製作項目","製作配方"});
            BuildCompactControls();
            string version = string.IsNullOrWhiteSpace(data.Meta.DataVersion) ? "尚未提供" : data.Meta.DataVersion;
            var info = Text("製作資料：" + version + (data.Recipes.Count > 0 ? "（" + data.Recipes.Count + " 筆配方）" : "（尚無配方資料）") + "；圖示與分類取自 NC 官方天堂經典版資料庫。", 70, 990, 16, "#ADACA2");
            Skin.FitWidth(info, 860);
            // At most the first 20 validation errors go into the tooltip.
            if (data.Errors.Count > 0) info.ToolTip = "資料驗證錯誤（已略過）：\n" + string.Join("\n", data.Errors.Take(20));
            if (notice != null) info.Text = notice.Text;
            ShowList(); var first = entries.FirstOrDefault(e => e.HasRecipe) ?? entries.FirstOrDefault(); if (first != null) Select(first);
        }
        private void Hot(double x, double y, double w, double h, Action a)
        {
            var b = new Border { Width = w, Height = h, Background = Brushes.Transparent, Cursor = Cursors.Hand };
            Canvas.SetLeft(b, x); Canvas.SetTop(b, y); b.MouseLeftButtonUp += delegate { a(); }; canvas.Children.Add(b);
        }
        /// <summary>
        /// Trims the text and accepts only 1 to MaxQuantity. For example, " 12 " gives 12, while
        /// "0", "" or "100000" give null.
        /// </summary>
        private long? Qty() { long v; return long.TryParse((qtyBox.Text ?? "").Trim(), out v) && v > 0 && v <= MaxQuantity ? v : (long?)null; }
        private long QtyOrOne() => Qty() ?? 1;
        private void SetQty(long q) { qtyBox.Text = q.ToString(); }
        /// <summary>
        /// Rebuilds the button inside each group hot area, so only the current group carries the
        /// "Primary" tag.
        /// </summary>
        private void RefreshGroups()
        {
            for (int i = 0; i < groupButtons.Count; i++)
            {
                var item = groupButtons[i]; item.Children.Clear(); bool sel = Groups[i] == group; int idx = i;
                var b = new Button { Content = Groups[i], Tag = sel ? "Primary" : null, Width = item.Width, Height = item.Height, MinHeight = 0, Padding = new Thickness(4), FontSize = 16 };
                b.Click += delegate { group = Groups[idx]; RefreshGroups(); ShowList(); };
                item.Children.Add(b);
            }
        }
        /// <summary>
        /// Applies three filters together: the group ("全部" passes all), a case-insensitive
        /// substring match on the name, and the favourites set when the checkbox is ticked. An
        /// empty result shows a single message row.
        /// </summary>
        private void ShowList()
        {
            listRows.Children.Clear(); string q = (search.Text ?? "").Trim();
            var rows = entries.Where(e => (group == "全部" || e.Group == group) && (q.Length == 0 || e.Name.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0) && (!favoriteOnly.IsChecked.GetValueOrDefault() || userStore.Value.Favorites.Contains(e.UserKey))).ToList();
            foreach (var e in rows) listRows.Children.Add(ListRow(e, e == selected));
            if (rows.Count == 0) listRows.Children.Add(new TextBlock { Text = "沒有符合的製作項目。", Foreground = Skin.Brush(Dim), FontFamily = new FontFamily("Microsoft JhengHei UI"), FontSize = Skin.FontSizeForGlyph(16, false), Margin = new Thickness(16, 14, 0, 0) });
        }
        /// <summary>
        /// The row's Tag is the entry itself, which Select, GoTo and the command snapshot read. Row
        /// height is 46.6 px. Unselected entries without a recipe or sources get a dimmer name
        /// colour.
        /// </summary>
        private FrameworkElement ListRow(CraftEntry e, bool sel)
        {
            var row = new Canvas { Width = 306, Height = 46.6, Background = Brushes.Transparent, Cursor = Cursors.Hand, Tag = e, ToolTip = e.HasRecipe ? null : e.HasSources ? "非製作道具：點選查看取得方式" : "官網標示可製作，配方資料待補" };
            // 僅以官方可用素材表現所選底色與格線,不以 WPF 外框另製界面。
            if (sel) row.Children.Add(At(new Image { Source = Skin.Image("craft_row_sel.png"), Width = 306, Height = 45, Stretch = Stretch.Fill }, 0, 0));
            row.Children.Add(At(new Image { Source = Skin.Image("craft_iconbox.png"), Width = 44, Height = 44, Stretch = Stretch.Fill }, 8, 1));
            AddIcon(row, e.IconPath, 12, 5, 36);
            var name = MakeText(e.Name, 18, sel ? "#E8EEF0" : e.HasRecipe || e.HasSources ? "#CAD2D5" : "#8E9497", false); name.Width = 136; name.TextTrimming = TextTrimming.CharacterEllipsis; name.ToolTip = e.Name; Canvas.SetLeft(name, 62); Canvas.SetTop(name, 13 - Skin.GlyphTopOffset(18, false)); row.Children.Add(name); name.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            var grp = MakeText("[" + e.Group + "]" + (e.HasRecipe ? "" : e.HasSources ? " 取得" : " 待補"), 15, e.HasRecipe ? "#D2E2E3" : e.HasSources ? "#C9B98A" : "#7E8486", false); grp.Width = 56; grp.TextTrimming = TextTrimming.CharacterEllipsis; grp.ToolTip = grp.Text; Canvas.SetLeft(grp, 210); Canvas.SetTop(grp, 14 - Skin.GlyphTopOffset(15, false)); row.Children.Add(grp);
            var star = new Button { Content = userStore.Value.Favorites.Contains(e.UserKey) ? "★" : "☆", Width = 24, Height = 34, MinHeight = 0, Padding = new Thickness(0), FontSize = 20, Foreground = Skin.Brush("#D8BC76"), Background = Brushes.Transparent, Tag = "CraftFavorite:" + e.UserKey, ToolTip = "收藏／取消收藏（僅存本機）" };
            star.Template = FavoriteTemplate;
            // The star marks its click as handled so it does not also trigger the row's Select. On
            // success the list is redrawn with the new star. On failure, favoriteOnly's label and
            // tooltip show the error.
            star.Click += delegate(object s, RoutedEventArgs a) { a.Handled = true; try { userStore.ToggleFavorite(e.UserKey); favoriteOnly.Content = "只看收藏"; ShowList(); } catch (Exception ex) { favoriteOnly.Content = "收藏未儲存"; favoriteOnly.ToolTip = ex.Message; } };
            star.MouseDoubleClick += delegate(object s, MouseButtonEventArgs a) { a.Handled = true; };
            row.Children.Add(At(star, 278, 6));
            row.MouseLeftButtonUp += delegate { Select(e); }; return row;
        }
        /// <summary>
        /// Matches entries by ItemId only and returns quietly when none matches. It clears the
        /// search, group and favourites filters first, so the target is sure to be in the list
        /// before it is selected and scrolled into view.
        /// </summary>
        internal void GoTo(string itemId)
        {
            var target = entries.FirstOrDefault(x => x.ItemId == itemId);
            if (target == null) return;
            favoriteOnly.IsChecked = false; search.Text = ""; group = "全部"; RefreshGroups(); ShowList(); Select(target);
            foreach (var row in listRows.Children.OfType<FrameworkElement>()) if (row.Tag == target) { row.BringIntoView(); break; }
        }
        internal CraftEntry Selected { get { return selected; } }
        internal CraftingData Data { get { return data; } }
        internal Recipe ChosenRecipe { get { return chosen; } }
        internal IReadOnlyList<MaterialNeed> CurrentNeeds { get { return currentNeeds; } }
        internal TextBox QuantityBox { get { return qtyBox; } }
        internal StackPanel MaterialRows { get { return matRows; } }
        internal StackPanel NeedRows { get { return needRows; } }
        internal bool SelectByName(string name)
        {
            // Matches either the entry's display name or the base name of its item id. Entries
            // without an ItemId are reset and selected inline because GoTo cannot find them.
            var e = entries.FirstOrDefault(x => x.Name == name || (x.ItemId != null && data.NameOf(x.ItemId) == name));
            if (e == null) return false;
            if (e.ItemId != null) GoTo(e.ItemId);
            else { favoriteOnly.IsChecked = false; search.Text = ""; group = "全部"; RefreshGroups(); ShowList(); Select(e); }
            return true;
        }
        /// <summary>
        /// Setting chosen before redrawing lets ShowRecipe highlight the picked option and lets
        /// ShowNeeds resolve with it.
        /// </summary>
        internal void Choose(Recipe r) { chosen = r; ShowRecipe(); ShowNeeds(); }
        internal void SetOwned(string key, long value) { owned[key] = value; ShowNeeds(); }
        /// <summary>
        /// Keeps onlyMissing, the check image and the visible checkbox in step, then rebuilds the
        /// table.
        /// </summary>
        internal void SetOnlyMissing(bool value) { onlyMissing = value; checkImage.Source = Skin.Image(onlyMissing ? "craft_check_on.png" : "craft_check_off.png"); if (missingToggle != null) missingToggle.IsChecked = value; ShowNeeds(); }
        /// <summary>
        /// Clears the chosen recipe and all expansion state before redrawing. When the entry has no
        /// recipe, or has alternatives still undecided, tree mode is forced because the
        /// base-material table would only show a message.
        /// </summary>
        private void Select(CraftEntry e)
        {
            selected = e; chosen = null; collapsedNodes.Clear(); expandedTotals.Clear();
            // Each entry row is replaced at the same index by a freshly built one, so the
            // highlight moves without rebuilding the list. Children that are not entry rows, such
            // as the empty-list message, are left as they are.
            for (int i = 0; i < listRows.Children.Count; i++) if ((listRows.Children[i] as Canvas)?.Tag is CraftEntry old) { listRows.Children.RemoveAt(i); listRows.Children.Insert(i, ListRow(old, old == selected)); }
            ShowRecipe(); ShowNeeds();
            if (!e.HasRecipe || (chosen == null && !CraftingData.Equivalent(data.RecipesFor(e.ItemId)))) SwitchMaterialMode(false);
        }
        /// <summary>
        /// Removes the previous recipe layer and all material rows, then takes one of three
        /// branches: acquisition-only items, items without recipe data, or items with recipes. Each
        /// branch sets materialPrefixCount before leaving so that RefreshMaterialTree knows where
        /// its rows begin.
        /// </summary>
        private void ShowRecipe()
        {
            foreach (var old in recipeLayer) canvas.Children.Remove(old);
            recipeLayer.Clear(); matRows.Children.Clear(); materialPrefixCount = 0; if (selected == null) return;
            var iconHolder = new Canvas();
            AddIcon(iconHolder, selected.IconPath, 0, 0, 52);
            Layer(At(iconHolder, 496, 316));
            Layer(At(new Image { Source = Skin.Image("craft_iconbox.png"), Width = 64, Height = 64, Stretch = Stretch.Fill }, 490, 310));
            Panel.SetZIndex(iconHolder, 303);
            var nm = Text(selected.Name, 570, 318, 24, "#F8D97B", true); Layer(nm); Skin.FitWidth(nm, 190);
            // 名稱較長時只壓縮寬度、基線不變。
            nm.Width = 190;
            var type = Text("[" + selected.Group + "]" + (string.IsNullOrWhiteSpace(selected.SubCategory) || selected.SubCategory == selected.Group ? "" : " " + selected.SubCategory), 570, 356, 16, Dim, false); type.Width = 190; Layer(type);
            BuildSessionNotes();
            // 已收錄配方的道具優先回答「用什麼做、在哪裡做、成功率、手續費」。
            // 非製作道具仍顯示官網「取得方式」；兩者不可混用。
            IReadOnlyList<Recipe> all = selected.HasRecipe ? data.RecipesFor(selected.ItemId) : new Recipe[0];
            if (all.Count == 0 && selected.HasSources)
            {
                var sources = data.AcquisitionsFor(selected.SourceItemId);
                HeaderValues(new[] { "非製作道具", sources.Select(a => a.LocationText).FirstOrDefault(x => !string.IsNullOrWhiteSpace(x)) ?? "見下方取得方式", "—", "—" }, new List<CraftNpc>(), false);
                matRows.Children.Add(Note("取得方式（共 " + sources.Count + " 種）：", "#E3C262"));
                foreach (var a in sources) { var src = Note("・" + a.DisplayText + (string.IsNullOrWhiteSpace(a.LocationText) ? "" : "（" + a.LocationText + "）"), "#C9C9BC"); src.Tag = "CraftSource"; src.ToolTip = SourceTooltip(a, null); matRows.Children.Add(src); }
                materialPrefixCount = matRows.Children.Count;
                return;
            }
            if (all.Count == 0) { HeaderValues(new[] { "配方資料待補", "—", "—", "—" }, new List<CraftNpc>(), false); matRows.Children.Add(Note("此道具官網標示可製作，但尚未提供配方資料。", Dim)); materialPrefixCount = matRows.Children.Count; return; }
            bool same = CraftingData.Equivalent(all); var current = chosen ?? (same ? all[0] : null);
            // Collects NPCs across every recipe, drops ids with no NPC record and removes
            // duplicates.
            var npcs = all.Select(r => r.NpcId != null && data.Npcs.TryGetValue(r.NpcId, out var n) ? n : null).Where(n => n != null).Distinct().ToList();
            // When any NPC is a monster and the first recipe has a method, the cell shows the
            // method type with the names in brackets; otherwise it joins the names.
            string npcName = npcs.Count == 0 ? "—" : npcs.Any(n => n.IsMonster) && all[0].Method != null ? all[0].Method.Type + "（" + string.Join("、", npcs.Select(n => n.Name)) + "）" : string.Join("、", npcs.Select(n => n.Name));
            string npcLocation = npcs.Count == 1 ? npcs[0].LocationText ?? "—" : npcs.Count > 1 ? "共 " + npcs.Count + " 位，點此查看各自所在地" : "—";
            bool guide = npcs.Any(n => n.LocationGuide != null && n.LocationGuide.Steps != null && n.LocationGuide.Steps.Count > 0); if (guide) npcLocation += "　位置導引 ›";
            // A separate gold cost shows as "另計 N 金幣"; gold listed among the materials shows as
            // already included; otherwise a dash. HeaderValues shortens the first two forms.
            string goldFee = (current ?? all[0]).GoldCost.GetValueOrDefault() > 0 ? "另計 " + (current ?? all[0]).GoldCost.Value.ToString("N0") + " 金幣" : (current ?? all[0]).Materials.Any(m => m.ItemId == "currency_gold") ? "已列於材料（不另計）" : "—";
            HeaderValues(new[] { npcName, npcLocation, RateText((current ?? all[0]).SuccessRate), goldFee }, npcs, guide);
            var output = new List<string>(); var currentRecipe = current ?? all[0]; if (currentRecipe.OutputCount > 1) output.Add("每次製作產出 " + currentRecipe.OutputCount + " 個"); if (currentRecipe.MaxBatch != null) output.Add("一次可製作 1～" + currentRecipe.MaxBatch.Value + " 個");
            if (output.Count > 0) matRows.Children.Add(Note(string.Join("；", output), "#B9A676"));
            var method = all.Select(r => r.Method).FirstOrDefault(x => x != null);
            if (method != null) { var m = Note(method.Text + (string.IsNullOrWhiteSpace(method.FailureCondition) ? "" : "\n⚠ " + method.FailureCondition), "#E7A35A"); m.Tag = "CraftMethodWarning"; matRows.Children.Add(m); }
            // Recipes that differ get one equal-width column each. The chosen recipe is marked
            // "Primary", and a click calls Choose. The lead-in note is gold while nothing is
            // chosen and dim afterwards.
            if (!same)
            {
                matRows.Children.Add(Note("此成品有 " + all.Count + " 種材料不同的做法，請先在配方區選擇一種（不會自動取第一種）：", chosen == null ? "#E3C262" : Dim));
                var barGrid = new Grid { Width = 821, Height = 44, Margin = new Thickness(12, 4, 12, 10), Tag = "CraftRecipeOptions" };
                for (int i = 0; i < all.Count; i++) barGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                for (int i = 0; i < all.Count; i++)
                {
                    var one = all[i];
                    var b = new Button { Content = OptionLabel(one, all), Tag = ReferenceEquals(one, chosen) ? "Primary" : null, Height = 44, MinHeight = 44, Margin = new Thickness(4, 0, 4, 0), Padding = new Thickness(6, 0, 6, 0), FontSize = 15, ToolTip = string.Join("、", one.Materials.Select(m => data.DisplayName(m.ItemId, m.Enchant) + "×" + m.Count.ToString("N0"))) };
                    Grid.SetColumn(b, i);
                    b.Click += delegate { Choose(one); };
                    barGrid.Children.Add(b);
                }
                matRows.Children.Add(barGrid);
            }
            // The prefix count must be set before RefreshMaterialTree, which keeps exactly that
            // many rows.
            materialPrefixCount = matRows.Children.Count; RefreshMaterialTree();
        }
        /// <summary>
        /// Builds the set of "key x count" pairs found in every recipe, then labels this recipe by
        /// its materials outside that set, ignoring gold. For example, iron×5 + wood×2 against
        /// iron×5 + stone×2 gives "以 wood" and "以 stone". When nothing differs, the label falls
        /// back to the 1-based position.
        /// </summary>
        private string OptionLabel(Recipe r, IReadOnlyList<Recipe> all)
        {
            var common = new HashSet<string>(all[0].Materials.Select(m => m.Key + "x" + m.Count));
            foreach (var o in all.Skip(1)) common.IntersectWith(o.Materials.Select(m => m.Key + "x" + m.Count));
            var extra = r.Materials.Where(m => !common.Contains(m.Key + "x" + m.Count) && m.ItemId != "currency_gold").Select(m => data.DisplayName(m.ItemId, m.Enchant)).ToList();
            return extra.Count > 0 ? "以 " + string.Join("、", extra) : "做法 " + (all.ToList().IndexOf(r) + 1);
        }
        private TextBlock Note(string text, string color) => new TextBlock { Text = text, Foreground = Skin.Brush(color), FontFamily = new FontFamily("Microsoft JhengHei UI"), FontSize = Skin.FontSizeForGlyph(15, false), TextWrapping = TextWrapping.Wrap, Width = 821, Margin = new Thickness(12, 8, 0, 2) };
        // 以獨立視窗顯示本機 NPC 資料。
        private void ShowNpcWindow(IList<CraftNpc> npcs)
        {
            // The page's window is set as owner only once it is loaded; otherwise the NPC window
            // opens with no owner.
            var w = new CraftNpcWindow(data, npcs, AppDomain.CurrentDomain.BaseDirectory); var owner = Window.GetWindow(this); if (owner != null && owner.IsLoaded) { w.Owner = owner; w.Show(); } else w.Show();
        }
        // 依官方配方說明器只呈現確認過的成功率；未知／機率文字不冒用數字。
        private static string RateText(SuccessRate r)
        {
            if (r == null || r.Type == "unknown") return "未知";
            if (r.Value == null) return r.Type == "chance" ? "有失敗機率（機率未知）" : "未知";
            if (r.Type == "fixed" && r.Value.Value >= 1) return "100%";
            return (r.Value.Value * 100).ToString("0.##") + "%" + (r.Type == "chance" ? "（機率）" : "");
        }
        /// <summary>
        /// Adds the prototype note only for an enchant above zero; null or 0 gives an empty prefix.
        /// </summary>
        private static string PrototypeNote(int? enchant) { return enchant == null || enchant.Value <= 0 ? "" : "+0 原型來源（需自行強化至 +" + enchant.Value + "）："; }
        // 材料欄只顯示簡短「取得途徑」;沒有資料時留白。
        private string AcquisitionText(string itemId, int? enchant = null)
        {
            var all = data.AcquisitionsFor(itemId);
            return all.Count == 0 ? "" : PrototypeNote(enchant) + string.Join("；", all.Select(a => a.DisplayText));
        }
        private string SourceTooltip(CraftAcquisition a, int? enchant) { return PrototypeNote(enchant) + a.DisplayText + (string.IsNullOrWhiteSpace(a.LocationText) ? "" : "（" + a.LocationText + "）") + "\n方式：" + a.Method; }
        private string SourcesTooltip(string itemId, int? enchant) { return string.Join("\n", data.AcquisitionsFor(itemId).Select(a => SourceTooltip(a, enchant))); }
        /// <summary>
        /// Builds a compact 376 px material row: icon, name with any state options, a source line
        /// when acquisition data exists, the count, and either a go-to button for enhanced
        /// equipment with a recipe or a nature label.
        /// </summary>
        private FrameworkElement MatRow(RecipeMaterial m)
        {
            var row = new Canvas { Width = 376, Height = 55, Tag = "CraftMaterial:" + m.Key };
            row.Children.Add(At(new Image { Source = Skin.Image("craft_iconbox_m.png"), Width = 48, Height = 44, Stretch = Stretch.Fill }, 3, 1));
            AddIcon(row, IconPathForId(m.ItemId), 8, 4, 38);
            string nm = data.DisplayName(m.ItemId, m.Enchant) + (m.StateOptions != null && m.StateOptions.Count > 0 ? "（" + string.Join("／", m.StateOptions) + "擇一）" : ""); string s = AcquisitionText(m.ItemId, m.Enchant);
            var name = MakeText(nm, 17, "#C9C9BC"); Canvas.SetLeft(name, 61); Canvas.SetTop(name, (s.Length > 0 ? 8 : 16) - Skin.GlyphTopOffset(17, false)); row.Children.Add(name); Fit(name, 170);
            if (s.Length > 0) { var src = MakeText(s, 13, "#9FA59A", false); Canvas.SetLeft(src, 61); Canvas.SetTop(src, 32 - Skin.GlyphTopOffset(13, false)); row.Children.Add(src); Fit(src, 170); src.ToolTip = SourcesTooltip(m.ItemId, m.Enchant); src.Tag = "CraftMaterialSource"; }
            AddCentered(row, m.Count.ToString("N0"), 250, 16, 15, "#D0D6D8");
            if (m.IsEnhancedEquipment && data.HasRecipe(m.ItemId)) row.Children.Add(At(GoButton(m.ItemId, 82, 30), 290, 12)); else AddCentered(row, m.ItemId == "currency_gold" ? "金幣" : m.IsEnhancedEquipment ? "強化裝備" : data.HasRecipe(m.ItemId) ? "半成品" : "基礎材料", 331, 16, 17, "#A8ABA1");
            return row;
        }
        private FrameworkElement GoButton(string itemId, double w, double h)
        {
            var b = new Button { Content = "前往 ›", Width = w, Height = h, MinHeight = 0, Padding = new Thickness(2), FontSize = 14, Tag = "CraftGoTo:" + itemId, ToolTip = "切換到「" + data.NameOf(itemId) + "」的製作頁" }; b.Click += delegate { GoTo(itemId); }; return b;
        }
        /// <summary>
        /// Clears the previous table and stops with a message when there is no selection, no
        /// recipe, an invalid quantity, or alternatives still undecided. Resolve supplies the
        /// ambiguous item set, Calculate merges in the owned amounts, and ResolveTotals gives the
        /// per-item totals. Intermediate totals are listed before the base rows.
        /// </summary>
        private void ShowNeeds()
        {
            needRows.Children.Clear(); missingCells.Clear(); currentNeeds = new List<MaterialNeed>(); currentTotals = new List<MaterialTotal>();
            if (selected == null || !selected.HasRecipe) { needRows.Children.Add(Message(selected == null ? "請從左側選擇製作項目。" : selected.HasSources ? "此道具以購買或採集等方式取得，不需製作試算；取得方式見配方區。" : "尚無配方資料，無法試算。", Dim)); return; }
            long? quantity = Qty(); if (quantity == null) { needRows.Children.Add(Message("製作數量請輸入 1～" + MaxQuantity.ToString("N0") + " 的整數（目前輸入「" + qtyBox.Text + "」無法試算）。", Red)); return; }
            var all = data.RecipesFor(selected.ItemId);
            if (chosen == null && !CraftingData.Equivalent(all)) { needRows.Children.Add(Message("此成品有 " + all.Count + " 種材料不同的做法，請先在配方區選擇一種，再試算。", Gold)); return; }
            HashSet<string> ambiguous;
            try { var resolved = RecipeResolver.Resolve(data, selected.ItemId, quantity.Value, chosen, out ambiguous); currentNeeds = MaterialCalculator.Calculate(data, resolved, owned); currentTotals = RecipeResolver.ResolveTotals(data, selected.ItemId, quantity.Value, chosen); }
            catch (OverflowException) { needRows.Children.Add(Message("數量過大，材料總數超出可計算範圍，請降低製作數量。", Red)); return; }
            catch (Exception ex) { needRows.Children.Add(Message("無法計算：" + ex.Message, Red)); return; }
            var activeMethod = all.Select(r => r.Method).FirstOrDefault(x => x != null);
            if (activeMethod != null) { var warning = Message(activeMethod.Text + (string.IsNullOrWhiteSpace(activeMethod.FailureCondition) ? "" : "\n⚠ " + activeMethod.FailureCondition), "#E7A35A"); warning.Tag = "CraftBaseMethodWarning"; needRows.Children.Add(warning); }
            var activeRecipe = chosen ?? all[0];
            if (activeRecipe.OutputCountBasis == "legacy_default" || currentTotals.Any(t => t.IsIntermediate && data.BaseRecipesFor(t.ItemId).Any(r => r.OutputCountBasis == "legacy_default"))) needRows.Children.Add(Message("部分產量沿用先前「預設1」規則；未取得逐筆產出實證，總量供估算。", "#E3C262"));
            if (activeRecipe.OutputCountBasis == "published_reference_20261109") needRows.Children.Add(Message("產量依公開配方旁證；成功率未知，材料為嘗試所需，非保證產出。", "#E3C262"));
            if (activeRecipe.MaxBatch != null && quantity.Value > activeRecipe.MaxBatch.Value) needRows.Children.Add(Message("一次最多製作 " + activeRecipe.MaxBatch.Value + " 個；" + quantity.Value.ToString("N0") + " 個需分 " + ((quantity.Value + activeRecipe.MaxBatch.Value - 1) / activeRecipe.MaxBatch.Value) + " 次製作（材料總量如下）。", "#E3C262"));
            // The run count is shown only when one run yields more than one item.
            if (activeRecipe.OutputCount > 1) needRows.Children.Add(Message("每次產出 " + activeRecipe.OutputCount + " 個：需製作 " + RecipeResolver.Batches(quantity.Value, activeRecipe.OutputCount).ToString("N0") + " 次。", "#B9A676"));
            foreach (var item in ambiguous) needRows.Children.Add(Message("「" + data.NameOf(item) + "」有多種材料不同的做法，未展開；請點「前往」選擇做法後另行試算。", "#E3C262"));
            needRows.Children.Add(Message("半成品為製作途中合計；展開查看各來源用量，不與基礎原料重複扣算。", Dim));
            foreach (var total in currentTotals.Where(t => t.IsIntermediate)) AppendTotal(total, null, false);
            // The base rows are filtered by OnlyMissing when the toggle is on. Single requires
            // exactly one total per need key and throws otherwise. The green "enough" message
            // appears when no base row remains.
            var rows = onlyMissing ? MaterialCalculator.OnlyMissing(currentNeeds).ToList() : currentNeeds;
            foreach (var n in rows) AppendTotal(currentTotals.Single(t => t.ItemId == n.ItemId), n, ambiguous.Contains(n.ItemId));
            if (rows.Count == 0) needRows.Children.Add(Message("材料都足夠了。", Green));
        }
        /// <summary>
        /// Need rows come from NeedRow, and intermediate rows are built here. Elements left of x 47
        /// then shift right by 24 and the name column moves to 71, which makes room for the arrow
        /// at x 0. For example, the icon box at 2 moves to 26.
        /// </summary>
        private void AppendTotal(MaterialTotal total, MaterialNeed need, bool ambiguous)
        {
            bool expanded = expandedTotals.Contains(total.ItemId);
            Canvas row;
            if (need != null) row = (Canvas)NeedRow(need, ambiguous);
            else
            {
                row = new Canvas { Width = 845, Height = 55.7, Tag = "CraftSubtotal:" + total.ItemId, Background = new SolidColorBrush(Color.FromArgb(22,157,134,72)) };
                AddIcon(row, IconPathForId(total.ItemId), 5, 10, 31);
                var name = MakeText(data.NameOfKey(total.ItemId), 17, "#E7D6A3", false); name.Width = 346; name.TextAlignment = TextAlignment.Left; name.TextTrimming = TextTrimming.CharacterEllipsis; name.ToolTip = name.Text;
                row.Children.Add(At(name, 47, 20 - Skin.GlyphTopOffset(17, false)));
                AddCentered(row, total.Required.ToString("N0"), 500, 21, 15, "#C2D5D9", 100);
                AddCentered(row, "半成品合計", 622, 21, 15, "#D8BC76", 100); AddCentered(row, "—", 705, 21, 15, Dim);
            }
            // 半成品列只用縮排表現層級；先移動既有格線，再為縮排留出左側欄位。
            foreach (var c in row.Children.OfType<FrameworkElement>().Where(c => Canvas.GetLeft(c) < 47).ToArray()) Canvas.SetLeft(c, Canvas.GetLeft(c) + 24);
            foreach (var t in row.Children.OfType<TextBlock>().Where(t => Canvas.GetLeft(t) == 47).ToArray()) { Canvas.SetLeft(t, 71); t.Width = 322; t.TextTrimming = TextTrimming.CharacterEllipsis; }
            var toggle = new Button { Content = expanded ? "▾" : "▸", Width = 24, Height = 34, MinHeight = 0, Padding = new Thickness(0), FontSize = 17, Template = FavoriteTemplate, Foreground = Skin.Brush("#C3A366"), Background = Brushes.Transparent, Tag = "CraftTotalToggle:" + total.ItemId, ToolTip = expanded ? "收合來源明細" : "展開來源明細" };
            toggle.Click += delegate { ToggleTotal(total.ItemId); }; row.Children.Add(At(toggle, 0, 10)); needRows.Children.Add(row);
            if (expanded)
            {
                // Builds a tree from each contribution's path, skipping the first element when the
                // path is longer than one. Count accumulates on every node along the path.
                // Required is added only once for each distinct path occurrence. DirectCount goes
                // to the last node reached.
                var root = new TotalSourceNode();
                foreach (var contribution in total.Sources)
                {
                    var node = root;
                    for (int i = contribution.Path.Length > 1 ? 1 : 0; i < contribution.Path.Length; i++)
                    {
                        TotalSourceNode child;
                        if (!node.Children.TryGetValue(contribution.Path[i], out child)) { child = new TotalSourceNode { ItemId = contribution.Path[i] }; node.Children.Add(contribution.Path[i], child); }
                        child.Count = checked(child.Count + contribution.Count);
                        // 路徑祖先以 path occurrence 去重，避免共用子樹在「已列」與首次展開時重複累計。
                        if (child.Occurrences.Add(contribution.PathOccurrences[i])) child.Required = checked(child.Required + contribution.PathCounts[i]);
                        node = child;
                    }
                    node.DirectCount = checked(node.DirectCount + contribution.Count);
                }
                AppendTotalSources(root, 0, total.ItemId);
            }
        }
        /// <summary>
        /// Writes the source tree depth first, with 22 px of indent per level capped at depth 10.
        /// When a node has children and also direct demand, a separate "direct need" row follows it
        /// so the direct amount is not merged into its branches.
        /// </summary>
        private void AppendTotalSources(TotalSourceNode parent, int depth, string key)
        {
            foreach (var child in parent.Children.Values)
            {
                int indent = Math.Min(depth, 10) * 22;
                var row = new Canvas { Width = 845, Height = 36, Tag = "CraftTotalSource:" + key };
                string tip = data.NameOfKey(child.ItemId) + " 需求 " + child.Required.ToString("N0") + " → 耗用「" + data.NameOfKey(key) + "」" + child.Count.ToString("N0");
                var name = MakeText("└ " + data.NameOfKey(child.ItemId), 15, Dim, false); name.Width = 400 - indent; name.TextAlignment = TextAlignment.Left; name.TextTrimming = TextTrimming.CharacterEllipsis; name.ToolTip = tip;
                row.Children.Add(At(name, 25 + indent, 10 - Skin.GlyphTopOffset(15, false)));
                var required = MakeText(child.Required.ToString("N0"), 15, "#B4C3C5", false); required.Width = 100; required.Tag = "CraftSourceQuantity"; required.ToolTip = "左側來源物品的需求數量";
                row.Children.Add(At(required, 450, 10 - Skin.GlyphTopOffset(15, false)));
                var consumed = MakeText("耗用 " + data.NameOfKey(key) + " " + child.Count.ToString("N0"), 15, Dim, false); consumed.Width = 260; consumed.TextAlignment = TextAlignment.Left; consumed.TextTrimming = TextTrimming.CharacterEllipsis; consumed.Tag = "CraftSourceConsumption"; consumed.ToolTip = tip;
                row.Children.Add(At(consumed, 580, 10 - Skin.GlyphTopOffset(15, false)));
                needRows.Children.Add(row);
                // 直接需求必須與其他路徑分開列出。
                if (child.Children.Count > 0 && child.DirectCount > 0L)
                {
                    var direct = new Canvas { Width = 845, Height = 36, Tag = "CraftTotalSource:" + key };
                    var line = MakeText("└ 直接需求：" + data.NameOfKey(key), 15, Dim, false); line.Width = 400 - indent; line.TextAlignment = TextAlignment.Left; line.TextTrimming = TextTrimming.CharacterEllipsis;
                    direct.Children.Add(At(line, 47 + indent, 10 - Skin.GlyphTopOffset(15, false)));
                    AddCentered(direct, child.DirectCount.ToString("N0"), 500, 10, 15, "#B4C3C5", 100);
                    needRows.Children.Add(direct);
                }
                AppendTotalSources(child, depth + 1, key);
            }
        }
        private TextBlock Message(string text, string color) => new TextBlock { Text = text, Foreground = Skin.Brush(color), FontFamily = new FontFamily("Microsoft JhengHei UI"), FontSize = Skin.FontSizeForGlyph(16, false), TextWrapping = TextWrapping.Wrap, Width = 821, Margin = new Thickness(16, 10, 0, 2), Tag = "CraftMessage" };
        /// <summary>
        /// The material key is split into an item id and an enchant for the icon, the sources and
        /// the go-to target. Editing the held amount updates owned, the need's Owned value and only
        /// this row's missing cell, without rebuilding the table, so the only-missing filter is
        /// reapplied on the next ShowNeeds.
        /// </summary>
        private FrameworkElement NeedRow(MaterialNeed n, bool ambiguous)
        {
            string item = CraftingData.ItemOfKey(n.ItemId);
            var row = new Canvas { Width = 845, Height = 55.7, Tag = "CraftNeed:" + n.ItemId };
            row.Children.Add(At(new Image { Source = Skin.Image("craft_iconbox_r.png"), Width = 37, Height = 38, Stretch = Stretch.Fill }, 2, 7));
            AddIcon(row, IconPathForId(item), 5, 10, 31);
            var nm = MakeText(data.NameOfKey(n.ItemId), 17, n.IsEnhanced ? "#E3C262" : "#C9C6B6", false); Canvas.SetLeft(nm, 47); Canvas.SetTop(nm, 20 - Skin.GlyphTopOffset(17, false)); row.Children.Add(nm); Fit(nm, 384); nm.Width = 384;
            var enchant = CraftingData.EnchantOfKey(n.ItemId); string s = AcquisitionText(item, enchant); if (s.Length > 0 || n.IsEnhanced) nm.ToolTip = data.NameOfKey(n.ItemId) + (n.IsEnhanced ? "（強化裝備：單獨計算持有量，不展開）" : "") + (s.Length > 0 ? "\n" + SourcesTooltip(item, enchant) : "");
            AddCentered(row, n.Required.ToString("N0"), 500, 21, 15, "#C2D5D9", 100);
            var have = new TextBox { Text = n.Owned == null ? "" : n.Owned.Value.ToString(), Width = 85, Height = 30, Background = new SolidColorBrush(Color.FromArgb(70, 0, 0, 0)), BorderBrush = Skin.Brush("#5A4A30"), BorderThickness = new Thickness(1), Foreground = Skin.Brush("#E4E6E0"), CaretBrush = Skin.Brush("#FFE1A0"), FontFamily = new FontFamily("Microsoft JhengHei UI"), FontSize = Skin.FontSizeForGlyph(15, false), TextAlignment = TextAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center, Padding = new Thickness(0), ToolTip = "輸入目前持有數量" };
            Canvas.SetLeft(have, 580); Canvas.SetTop(have, 13); row.Children.Add(have);
            var miss = MakeText("", 15, Body, false); row.Children.Add(miss); missingCells[n.ItemId] = miss; UpdateMissing(n, miss);
            have.PreviewTextInput += delegate(object s2, TextCompositionEventArgs e2) { e2.Handled = !e2.Text.All(char.IsDigit); };
            // Blank or unparsable text removes the key, so the held amount becomes unknown rather
            // than zero.
            have.TextChanged += delegate { long v; if (long.TryParse(have.Text, out v) && v >= 0) owned[n.ItemId] = v; else owned.Remove(n.ItemId); n.Owned = owned.ContainsKey(n.ItemId) ? (long?)owned[n.ItemId] : null; UpdateMissing(n, miss); };
            // Gold rows get a dash, enhanced or ambiguous items with a recipe get a go-to button,
            // and all other rows get a drop-search button whose tooltip also lists the other
            // sources.
            if (n.IsGold) AddCentered(row, "-", 834, 21, 15, Body);
            else if ((n.IsEnhanced || ambiguous) && data.HasRecipe(item)) row.Children.Add(At(GoButton(item, 88, 36), 755, 8));
            else
            {
                var inquire = new Button { Content = "查詢掉落", Width = 88, Height = 36, MinHeight = 0, Padding = new Thickness(2), FontSize = 14, ToolTip = "切換到掉落查詢並搜尋「" + data.NameOf(item) + "」" + (s.Length > 0 ? "\n其他取得方式：" + s : ""), Tag = "CraftDropQuery:" + item };
                string query = data.NameOf(item);
                inquire.Click += delegate { OwnerWindow()?.Navigate(MainTab.DropSearch, query); }; row.Children.Add(At(inquire, 755, 8));
            }
            return row;
        }
        /// <summary>
        /// Shows a dash when the missing amount is unknown, a red number when above zero, and green
        /// "足夠" otherwise. The cell is measured so that it centres on x 705 under the header.
        /// </summary>
        private void UpdateMissing(MaterialNeed n, TextBlock cell)
        {
            string text = !n.Missing.HasValue ? "—" : n.Missing.Value > 0 ? n.Missing.Value.ToString("N0") : "足夠";
            string color = !n.Missing.HasValue ? Dim : n.Missing.Value > 0 ? Red : Green; cell.Text = text; cell.Foreground = Skin.Brush(color); cell.FontSize = Skin.FontSizeForGlyph(15, false); Fit(cell, 65);
            cell.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            Canvas.SetLeft(cell, 705 - cell.DesiredSize.Width / 2); Canvas.SetTop(cell, 21 - Skin.GlyphTopOffset(15, false));
        }
        /// <summary>
        /// Adds the element only if it is not already on the canvas, lifts it to at least ZIndex
        /// 302 and records it, so the next ShowRecipe can remove it.
        /// </summary>
        private void Layer(FrameworkElement e) { if (!canvas.Children.Contains(e)) canvas.Children.Add(e); if (Panel.GetZIndex(e) < 302) Panel.SetZIndex(e, 302); recipeLayer.Add(e); }
        private static T At<T>(T e, double x, double y) where T : UIElement { Canvas.SetLeft(e, x); Canvas.SetTop(e, y); return e; }
        private static TextBlock MakeText(string s, int glyph, string color, bool bold = false) => new TextBlock { Text = s ?? "", Foreground = Skin.Brush(color), FontFamily = new FontFamily("Microsoft JhengHei UI"), FontWeight = bold ? FontWeights.Bold : FontWeights.Normal, FontSize = Skin.FontSizeForGlyph(glyph, bold), TextAlignment = TextAlignment.Center };
        /// <summary>
        /// Subtracting the glyph offset from top places the visible top of the text at the given y
        /// rather than the top of its line box.
        /// </summary>
        private TextBlock Text(string s, double x, double top, int glyph, string color, bool bold = false) { var t = MakeText(s, glyph, color, bold); Canvas.SetLeft(t, x); Canvas.SetTop(t, top - Skin.GlyphTopOffset(glyph, bold)); canvas.Children.Add(t); Panel.SetZIndex(t, 302); return t; }
        private TextBlock Center(string s, double cx, double top, int glyph, string color) { var t = MakeText(s, glyph, color, false); t.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity)); Canvas.SetLeft(t, cx - t.DesiredSize.Width / 2); Canvas.SetTop(t, top - Skin.GlyphTopOffset(glyph, false)); canvas.Children.Add(t); Panel.SetZIndex(t, 302); return t; }
        private static void AddCentered(Canvas c, string s, double cx, double top, int glyph, string color, double maxWidth = double.PositiveInfinity)
        { var t = MakeText(s, glyph, color, false); Fit(t, maxWidth); t.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity)); Canvas.SetLeft(t, cx - t.DesiredSize.Width / 2); Canvas.SetTop(t, top - Skin.GlyphTopOffset(glyph, false)); c.Children.Add(t); }
        /// <summary>
        /// Scales the font by the ratio of allowed to measured width. For example, 200 px measured
        /// against a 170 px limit multiplies the size by 0.85. Shrunk text gets its full text as a
        /// tooltip.
        /// </summary>
        private static void Fit(TextBlock t, double maxW) { t.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity)); if (t.DesiredSize.Width > maxW) { t.FontSize *= maxW / t.DesiredSize.Width; t.ToolTip = t.Text; } }
        /// <summary>
        /// Does nothing when the path is empty, the file is missing, or an earlier load failed.
        /// OnLoad reads the file completely during EndInit, and Freeze makes the cached bitmap
        /// shareable across every image that uses it.
        /// </summary>
        private static void AddIcon(Canvas c, string path, double x, double y, double size)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return; BitmapImage img;
            if (!icons.TryGetValue(path, out img)) { try { img = new BitmapImage(); img.BeginInit(); img.CacheOption = BitmapCacheOption.OnLoad; img.UriSource = new Uri(path); img.EndInit(); img.Freeze(); } catch { img = null; } icons[path] = img; }
            if (img == null) return; var image = new Image { Source = img, Width = size, Height = size, Stretch = Stretch.Uniform }; RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality); c.Children.Add(At(image, x, y));
        }
        /// <summary>
        /// One use of a material in the tree. Count is the amount needed for this use, SharedCount
        /// is the part covered by leftover output, and Path is the index-based key that
        /// collapsedNodes stores.
        /// </summary>
        private sealed class MaterialNode
        {
            public RecipeMaterial Material;
            public long Count;
            public long SharedCount;
            public int Depth;
            public string Path;
            public bool Ambiguous;
            public bool Intermediate;
            public readonly List<MaterialNode> Children = new List<MaterialNode>();
        }
        /// <summary>
        /// A node in a total's source breakdown. Count is the amount of the total item consumed
        /// through this node, Required is this node's own demand counted once per path occurrence,
        /// and DirectCount is the part that comes from contributions ending at this node.
        /// </summary>
        private sealed class TotalSourceNode
        {
            public string ItemId;
            public long Count;
            public long DirectCount;
            public long Required;
            public readonly HashSet<long> Occurrences = new HashSet<long>();
            public readonly Dictionary<string, TotalSourceNode> Children = new Dictionary<string, TotalSourceNode>(StringComparer.Ordinal);
        }
    }
}
