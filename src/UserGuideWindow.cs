/*
 * Shows a help window that presents one chapter at a time from a static table of text sections,
 * with a chapter list on the left and a scrolling reading pane on the right. The reading pane
 * holds the chapter title, a walkthrough control and the body paragraphs. Selecting a chapter
 * rebuilds the paragraphs and tells the walkthrough which chapter is active. Bare Left and Right
 * arrow keys step the walkthrough instead. The window sizes itself from the owner's or the
 * screen's work area, and a size handler switches between a wide and a compact layout.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace LineageStatusMonitor;

public sealed class UserGuideWindow : Window
{
    /// <summary>
    /// Each inner array is one chapter: element 0 is the title used in the list and the heading,
    /// and every later element is a body paragraph. The outer index is the chapter index given to
    /// the list items and to Walkthrough.SelectChapter, so reordering sections changes that
    /// mapping. ReportContact.Email is concatenated in once, when the type is initialized.
    /// </summary>
    public static readonly string[][] ContentSections =
    [
        ["快速開始", "1. 開啟遊戲與工具，在監控頁填寫角色名稱並選擇職業。", "2. 按「選擇視窗」，綁定對應的遊戲視窗；有第二個角色時，另一側分別設定。", "3. 開啟該角色的「設定」，選擇要監控的技能或物品，依畫面指示完成設定後再開始偵測。", "4. 可按單一角色的「開始」，或使用上方「一鍵開始偵測」。要結束時按「停止」或「停止全部偵測」。", "本工具只辨識畫面並提醒，不會自動施法、補血或操作遊戲。"],
        ["雙角色監控", "「語音與播報名稱」可選擇本機已安裝的男聲／女聲及實際聲線；不同名稱不保證是不同音色，請按「試聽目前設定」確認。試聽會使用目前草稿的語速、播報名稱及角色開關；儲存後才套用至監控。", "「選擇監控項目」分成技能與道具；道具可勾選藍色、勇氣、慎重藥水、魔法娃娃及變身狀態。這裡監控效果圖示，快捷欄數量仍在「物品提醒設定」。藥水不預設倒數秒數；暗圖示持續存在不代表每次新失效，初始暗態不播新失效。", "角色 A、B 分別綁定視窗及設定監控項目，請確認沒有選到同一個角色。", "工具可以最小化持續運作；遊戲視窗仍需維持非最小化，且辨識區域保持可見。遊戲最小化、被遮擋或辨識區移出螢幕時，無法保證讀到正確畫面。", "看到「無法判定」代表畫面證據不足，不等於技能已失效或物品數量為零。先檢查視窗、狀態列位置及設定區域。", "血量、魔力、技能與物品提醒依各角色設定運作。若出現漏報或誤報，記下發生時間與當時狀態，並在關閉工具前儲存問題回報檔。"],
        ["道具與掉落查詢", "在左側輸入道具名稱，可搭配主分類、子分類、職業、精確名稱或收藏條件縮小範圍。", "點選道具查詢掉落怪物；點選怪物後，右側顯示完整掉落。再次點擊已選中的道具可解除選取並清空中、右欄；再次點擊已選中的怪物只清空右側明細，左側搜尋與分類保留。雙擊道具可開啟詳細查看。中央搜尋框也可直接輸入怪物名稱。", "檢索系統支援由道具找怪物、由怪物查掉落，以及由地區反查怪物。中央怪物清單的出沒地區請按右鍵選「檢索此地區」；右側怪物資訊的地區可直接點擊，沿用中央搜尋框。右鍵地區文字也可選擇被截短的其他地區。地區名稱採完整比對；按 Esc 返回上一層查詢、怪物選取及捲動位置。清空中央搜尋則退出地區檢索並回到道具掉落。", "搜尋框有文字時可按右側「×」清空，只清文字、不會清除歷史或收藏。搜尋框空白時可查看最近搜尋；輸入時顯示搜尋建議。「清除紀錄」只清本機搜尋歷史，不會清除收藏。", "魔法書明細左側金框可點擊，在道具與法術圖示之間切換；書名及明細保持不變。", "資料未列出掉落時，不代表遊戲中一定無法取得。官方未提供掉落機率與數量時，工具也不會補造數字。"],
        ["製作查詢", "在製作查詢頁搜尋或選擇道具，查看對應的製作方式與材料。點☆加入本機收藏、點★取消，勾「只看收藏」可縮小清單。", "同一道具有多種做法時，請先選擇需要的配方，再調整製作數量並查看材料需求。", "依頁面提供的功能查詢材料掉落或製作 NPC。資料尚未提供的配方、地點或材料，不視為已確認。", "備註按道具自動儲存於本機，下次開啟仍會還原。輸入後按 Enter 或離開欄位，會隱藏輸入框，以一般文字顯示；點文字可再次編輯。看到「尚未儲存」或「讀取失敗」時，先保留文字並處理儲存問題。", "本頁提供查詢與材料計算，不會自動購買材料或操作遊戲製作。"],
        ["更新與問題回報", "按頁尾「檢查更新」查看版本與更新說明。「下載更新」會開啟下載頁；檔案需依畫面說明手動下載與套用。", "遇到問題時，在主介面監控頁上方按「匯出問題回報」，選類別，填寫發生時間、當時操作與重現步驟，再按「送出回報」。", "送出後直接傳至開發者的Wix回報後台，不需要郵件程式或自行附檔。只有後台確認收件才會顯示收件編號；不代表通知郵件已送達信箱。", "服務未啟用、無網路或送出失敗時，可保留說明重試，或按「另存回報檔」保存後寄至 " + ReportContact.Email + "。", "回報含版本、系統版本及近期診斷；不自動包含帳號、角色名、聊天原文或截圖。自填說明會原樣傳送，請勿填入帳密。"],
        ["常見問題", "找不到綁定視窗：確認遊戲已開啟，重新按「選擇視窗」。遊戲更新或重開後，原視窗綁定可能需要重新選擇。", "提醒不正確：先確認職業、監控項目、辨識區域及遊戲畫面是否清楚；請勿把「無法判定」當成失效。", "搜尋沒有結果：先清空關鍵字或按「重設條件」，再檢查是否限制分類、職業、精確名稱或只看收藏。", "無法檢查更新：確認網路狀態及畫面錯誤訊息，可儲存回報檔，附上錯誤截圖寄至收件信箱。", "說明以目前已提供的功能為準。不同解析度、DPI、多螢幕與實際遊戲畫面仍可能影響辨識，請依自己的環境確認。"]
    ];

    public ListBox Chapters { get; private set; }
    public ScrollViewer Reading { get; private set; }
    public TextBlock ChapterTitle { get; private set; }
    public UserGuideWalkthrough Walkthrough { get; private set; }
    /// <summary>
    /// Holds only the text blocks of the selected chapter; it is emptied and refilled on every
    /// selection.
    /// </summary>
    private readonly StackPanel paragraphs = new();

    public UserGuideWindow(MainWindow owner)
    {
        Title = "使用說明｜天堂經典工具箱";
        ShowInTaskbar = false;
        GameTheme.Apply(this);
        Background = Brushes.Black;
        // The window is owned and centred on the main window only when that window exists and is
        // loaded; otherwise it centres on the screen.
        if (owner is not null && owner.IsLoaded)
        {
            Owner = owner;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        else WindowStartupLocation = WindowStartupLocation.CenterScreen;
        var work = owner is not null && owner.IsLoaded ? owner.AvailableWorkArea : SystemParameters.WorkArea;

        // Example: a work area 1280 wide gives min(1448, max(360, 1240)) = 1240, while one 380
        // wide gives the 360 floor.
        Width = Math.Min(1448, Math.Max(360, work.Width - 40));
        Height = Math.Min(1046, Math.Max(300, work.Height - 60));

        var layout = new Grid { Margin = new Thickness(76, 54, 150, 48) };
        layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(330) });
        layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(38) });
        layout.ColumnDefinitions.Add(new ColumnDefinition());

        Chapters = new ListBox();
        UserGuideTheme.StyleChapters(Chapters);
        // Each list item gets the section title and its index, so item order matches
        // ContentSections order.
        for (var i = 0; i < ContentSections.Length; i++) Chapters.Items.Add(UserGuideTheme.Chapter(ContentSections[i][0], i));

        layout.Children.Add(UserGuideTheme.Sidebar(Chapters));

        ChapterTitle = new TextBlock { FontSize = 30, Foreground = GameTheme.Gold, Margin = new Thickness(0, 0, 0, 18), TextWrapping = TextWrapping.Wrap };
        var content = new StackPanel();
        content.Children.Add(ChapterTitle);
        Walkthrough = new UserGuideWalkthrough();
        content.Children.Add(Walkthrough);
        content.Children.Add(paragraphs);
        Reading = new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Visible, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, Padding = new Thickness(4, 0, 12, 0) };
        Grid.SetColumn(Reading, 2);
        layout.Children.Add(Reading);
        Content = GuideReportTheme.Frame(layout);

        // Below 750 px of layout width at the wide margin, the margin, sidebar width and chapter
        // font shrink. The width is judged with the current margin added back, so the narrower
        // compact margin cannot switch the layout back. The wide values here must stay equal to
        // the initial ones set above.
        layout.SizeChanged += (_, _) =>
        {
            // With the wide margin the sides add 226, so the layout goes compact once ActualWidth
            // drops below 750. The compact margin adds only 128, so the layout returns to wide
            // only when ActualWidth reaches 848.
            var compact = layout.ActualWidth + layout.Margin.Left + layout.Margin.Right < 750 + 76 + 150;
            layout.Margin = compact ? new Thickness(64) : new Thickness(76, 54, 150, 48);
            layout.ColumnDefinitions[0].Width = new GridLength(compact ? 168 : 330);
            layout.ColumnDefinitions[1].Width = new GridLength(compact ? 14 : 38);
            Chapters.FontSize = compact ? 14 : 24;
        };
        Chapters.SelectionChanged += (_, _) =>
        {
            var index = Chapters.SelectedIndex;
            // SelectedIndex is -1 when the selection is cleared, and no section exists for that.
            if (index < 0) return;
            ChapterTitle.Text = ContentSections[index][0];
            Walkthrough.SelectChapter(index);
            paragraphs.Children.Clear();
            for (var i = 1; i < ContentSections[index].Length; i++)
                paragraphs.Children.Add(new TextBlock { Text = ContentSections[index][i], FontSize = 22, LineHeight = 34, Foreground = Skin.Brush("#E2E1DA"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 16) });
            // Scrolling back to the top makes a new chapter start at its first paragraph instead
            // of keeping the old offset.
            Reading.ScrollToTop();
        };
        // This is set after the handler is attached, so the first chapter is built before the
        // window is shown.
        Chapters.SelectedIndex = 0;
        PreviewKeyDown += (_, e) =>
        {
            // Arrow keys pressed with Ctrl, Shift or Alt pass through untouched. Marking the key
            // handled in this tunnelling event stops the focused control, such as the chapter
            // list, from also acting on it.
            if (Keyboard.Modifiers != ModifierKeys.None || e.Key is not (Key.Left or Key.Right)) return;
            Walkthrough.SelectStep(Walkthrough.StepIndex + (e.Key == Key.Right ? 1 : -1));
            e.Handled = true;
        };
    }
}
