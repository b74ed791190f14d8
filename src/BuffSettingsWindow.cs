/*
 * Builds a fixed-size modal settings dialog for one character profile and returns the user's
 * choices through its public properties. The constructor seeds HP/MP alert, voice and text options
 * from the profile, falling back to defaults where values are null. It adds one checkbox per
 * catalog entry, split into a three-column skill grid and a single item column, plus an optional
 * system tab and an item reminder editor. The save handler validates everything, copies the values
 * into the properties and sets DialogResult. Until then the properties hold only their defaults. A
 * shared layout action repositions the footer buttons whenever the top-level tab changes.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace LineageStatusMonitor;
public class BuffSettingsWindow : Window
{
    /// <summary>
    /// One checkbox per catalog entry, in catalog order; each Tag holds the entry id that the save
    /// handler collects into SelectedIds.
    /// </summary>
    private readonly List<CheckBox> choices = [];
    /// <summary>
    /// sound is assigned in the constructor because its initial check state comes from the profile.
    /// </summary>
    private readonly CheckBox sound, hp = new() { Content = "啟用血量提醒" }, mp = new() { Content = "啟用魔力提醒" }, buff = new() { Content = "啟用技能監控" };
    /// <summary>
    /// Thresholds are typed as free text and only parsed and range-checked on save.
    /// </summary>
    private readonly TextBox hpLimit = new() { Width = 101, Height = 54, TextAlignment = TextAlignment.Center, Padding = new(7, 0, 13, 0) }, mpLimit = new() { Width = 101, Height = 54, TextAlignment = TextAlignment.Center, Padding = new(8, 0, 12, 0) };
    /// <summary>
    /// Index 0 means alert below the threshold and index 1 means above; on save, index 1 becomes
    /// HpAlertAbove and lowers the allowed maximum from 100 to 99.
    /// </summary>
    private readonly ComboBox hpDirection = new() { ItemsSource = new[] { "小於", "大於" }, Width = 125, Height = 54 };
    private readonly CheckBox occlusionSpeech = new() { Content = "技能遮擋語音提醒（持續超過 5 秒）" };
    private readonly CheckBox textEvidence = new() { Content = "讀取聊天狀態文字／自動估計倒數" };
    /// <summary>
    /// Created in the constructor; its TryRead runs first on save, and its Rules are counted when
    /// checking that something is enabled.
    /// </summary>
    public ItemSettingsEditor Items { get; private set; }
    public string[] SelectedIds { get; private set; }
    public bool HpEnabled { get; private set; }
    public bool MpEnabled { get; private set; }
    public bool BuffEnabled { get; private set; }
    public int HpThreshold { get; private set; }
    public int MpHighThreshold { get; private set; }
    public bool HpAlertAbove { get; private set; }
    public bool SoundEnabled { get; private set; }
    public bool SkillOcclusionSpeechEnabled { get; private set; }
    public bool TextEnabled { get; private set; }
    /// <summary>
    /// systemPage, when non-null, is called with this window and its result becomes the second tab;
    /// without it the dialog has two tabs.
    /// </summary>
    public BuffSettingsWindow(Window owner, Profile profile, List<BuffEntry> catalog, string name, Func<Window, FrameworkElement> systemPage = null)
    {
        // Math.Ceiling leaves 1086 unchanged and rounds 814.5 up to 815.
        Owner = owner; Title = "角色設定：" + Profile.ResolveAnnouncementName(name, profile.Job); Width = Math.Ceiling(1086d); Height = Math.Ceiling(814.5);
        // Equal min and max bounds stop the user from resizing the window.
        MinWidth = MaxWidth = Width; MinHeight = MaxHeight = Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        GameTheme.Apply(this); SettingsTheme.Apply(this); SettingsControlTheme.Apply(this);
        var optionsPanel = new DesignFlowPanel();
        optionsPanel.Children.Add(SettingsSkin.Adaptive("label-desc", "調整完成後按「儲存並套用」，關閉或取消不會中斷目前監控。", 8, 2, 20, SettingsSkin.White));
        // A null HP threshold shows 40 and a null MP threshold shows 95; with the != false tests,
        // a null flag counts as on, so a null HpAlertAbove selects the above direction.
        hp.IsChecked = profile.HpAlertEnabled; mp.IsChecked = profile.MpAlertEnabled; buff.IsChecked = profile.BuffMonitorEnabled != false; buff.ToolTip = "同時控制下方勾選的技能及道具效果，包含藥水、魔法娃娃與變身。"; hpLimit.Text = (profile.HpThreshold ?? 40).ToString(); mpLimit.Text = (profile.MpHighThreshold ?? 95).ToString(); hpDirection.SelectedIndex = profile.HpAlertAbove != false ? 1 : 0;
        SettingsSkin.Lettering(hp, "label-hp");
        SettingsSkin.Lettering(mp, "label-mp");
        SettingsSkin.Lettering(buff, "label-buff");
        // Place positions each control absolutely by its left/top margin inside the flow panel.
        Place(optionsPanel, hp, 13, 54);
        Place(optionsPanel, hpDirection, 224, 41);
        Place(optionsPanel, hpLimit, 356, 41);
        optionsPanel.Children.Add(SettingsSkin.Lettering("label-percent-hp", "%", 460, 56));
        Place(optionsPanel, mp, 13, 108);
        optionsPanel.Children.Add(SettingsSkin.Lettering("label-higher", "高於", 230, 118));
        Place(optionsPanel, mpLimit, 294, 104);
        optionsPanel.Children.Add(SettingsSkin.Lettering("label-percent-mp", "%", 398, 118));
        Place(optionsPanel, buff, 13, 158);
        optionsPanel.Children.Add(SettingsSkin.Adaptive("label-rules", "" +
            "HP 小於門檻播「血量危險」，大於門檻播「血量已高於設定」；" +
            "等於不觸發，均需連續兩次確認。" +
            "一次模式需回到門檻另一側 5% 並確認，才允許下次提醒。 " +
            "MP 高於門檻播「魔力回滿」。", 58, 194, 21, SettingsSkin.Cream, 28));
        sound = new CheckBox { Content = "啟用技能語音提醒", IsChecked = profile.BuffSoundEnabled != false };
        sound.ToolTip = "同時控制下方技能與道具效果的狀態語音；不影響畫面辨識。";
        SettingsSkin.Lettering(sound, "label-sound");
        Place(optionsPanel, sound, 13, 261);
        occlusionSpeech.IsChecked = profile.SkillOcclusionSpeechEnabled != false;
        SettingsSkin.Lettering(occlusionSpeech, "label-occlusion");
        Place(optionsPanel, occlusionSpeech, 13, 303);
        textEvidence.IsChecked = profile.TextEvidenceEnabled != false;
        SettingsSkin.Lettering(textEvidence, "label-text");
        Place(optionsPanel, textEvidence, 13, 345);
        var actions = new Grid { VerticalAlignment = VerticalAlignment.Bottom, HorizontalAlignment = HorizontalAlignment.Left };
        var apply = new Button { Content = "儲存並套用", Tag = "Primary", Width = 219, HorizontalAlignment = HorizontalAlignment.Left, ContentTemplate = SettingsSkin.Label("button-label-save") };
        // The checks run in order and each failure shows a message and returns, leaving the dialog
        // open with no properties changed.
        apply.Click += (s, e) =>
        {
            // Item reminder input is validated before anything else, so its error is reported
            // first.
            if (!Items.TryRead(out var itemError)) { MessageBox.Show(this, itemError); return; }
            var selected = new List<string>();
            foreach (var c in choices) if (c.IsChecked == true) selected.Add((string)c.Tag);
            // Non-numeric text fails TryParse. For example, 100 passes with the below direction
            // but is rejected with above, and MP accepts only 1 to 99.
            if (!int.TryParse(hpLimit.Text, out var hpThreshold) || hpThreshold < 1 || hpThreshold > (hpDirection.SelectedIndex == 1 ? 99 : 100) || !int.TryParse(mpLimit.Text, out var mpHighThreshold) || mpHighThreshold < 1 || mpHighThreshold > 99)
            { MessageBox.Show(this, "血量小於門檻為 1～100%，大於門檻為 1～99%；魔力門檻為 1～99%。"); return; }
            // Enabling buff monitoring with no skill or item checked is refused.
            if (buff.IsChecked == true && selected.Count == 0) { MessageBox.Show(this, "啟用技能監控時，請至少勾選一個監控項目。"); return; }
            // Saving needs at least one of HP, MP, buff monitoring or an enabled item rule.
            if (hp.IsChecked != true && mp.IsChecked != true && buff.IsChecked != true && !Array.Exists(Items.Rules, x => x.Enabled)) { MessageBox.Show(this, "請至少啟用一種監控。"); return; }
            // Properties are assigned only after every check has passed; setting DialogResult to
            // true then closes a window opened with ShowDialog.
            HpEnabled = hp.IsChecked == true; HpAlertAbove = hpDirection.SelectedIndex == 1; MpEnabled = mp.IsChecked == true; BuffEnabled = buff.IsChecked == true; HpThreshold = hpThreshold; MpHighThreshold = mpHighThreshold; SkillOcclusionSpeechEnabled = occlusionSpeech.IsChecked == true; TextEnabled = textEvidence.IsChecked == true;
            SelectedIds = [.. selected]; SoundEnabled = sound.IsChecked == true; DialogResult = true;
        };
        actions.Children.Add(apply);
        // IsCancel lets Esc or this button close the dialog without running the save handler, so
        // the properties keep their defaults.
        var cancel = new Button { Content = "取消", Width = 174, IsCancel = true, ContentTemplate = SettingsSkin.Label("button-label-cancel"), Margin = new(230, 0, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
        actions.Children.Add(cancel);
        var footer = SettingsTheme.ActionArea(actions);
        footer.VerticalAlignment = VerticalAlignment.Bottom;
        footer.HorizontalAlignment = HorizontalAlignment.Stretch;
        footer.ContentHost.Margin = new(0);
        var skills = new UniformGrid { Columns = 3, VerticalAlignment = VerticalAlignment.Top };
        var items = new StackPanel { VerticalAlignment = VerticalAlignment.Top };
        // With no saved list, the catalog defaults decide which boxes start checked.
        var selectedIds = profile.MonitoredSpellIds ?? BuffCatalog.Defaults;
        foreach (var entry in catalog)
        {
            var choice = new CheckBox { Content = entry.Name, Tag = entry.Id, IsChecked = Array.IndexOf(selectedIds, entry.Id) >= 0, Height = 30, Margin = new(0, 0, 0, 12.33), Foreground = SettingsSkin.White, FontWeight = System.Windows.FontWeights.Normal, VerticalAlignment = VerticalAlignment.Top };
            // The tooltip shows Duration divided by 60, so 1200 shows as 20.
            if (entry.EstimateFromIcon) choice.ToolTip = $"持續 {entry.Duration / 60} 分鐘；從首次連續辨識圖示後估計，實際剩餘可能較短。";
            // Only names present in SkillLettering get a lettering style; other entries keep plain
            // text content.
            if (SkillLettering.TryGetValue(entry.Name, out var letter)) SettingsSkin.Lettering(choice, letter);
            choices.Add(choice);
            (entry.IsItem ? (Panel)items : skills).Children.Add(choice);
        }
        // Removing the last item's bottom margin leaves no trailing gap under the item column.
        if (items.Children.Count > 0) ((FrameworkElement)items.Children[items.Children.Count - 1]).Margin = new(0);
        var tabs = new System.Windows.Controls.TabControl { Background = Brushes.Transparent, BorderThickness = new(0), VerticalAlignment = VerticalAlignment.Top };
        SettingsTabTheme.StyleTabs(tabs);
        var status = new Grid();
        // The two star rows split the page height in a 484 to 363 ratio between options and
        // monitored items.
        status.RowDefinitions.Add(new RowDefinition { Height = new(484, GridUnitType.Star) });
        status.RowDefinitions.Add(new RowDefinition { Height = new(363, GridUnitType.Star) });
        var statusOptions = SettingsTheme.Scroll(optionsPanel);
        statusOptions.VerticalScrollBarVisibility = ScrollBarVisibility.Auto; statusOptions.Tag = "MonitorOptions";
        status.Children.Add(SettingsTheme.Section("監控與提醒", statusOptions, new(50, 80, 42, 21)));
        var itemGroups = new Grid { Tag = "MonitorItemGroups", Margin = new(13, 0, 0, 0) };
        itemGroups.ColumnDefinitions.Add(new() { Width = new(2, GridUnitType.Star) });
        itemGroups.ColumnDefinitions.Add(new() { Width = new(40) });
        itemGroups.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        var skillScroll = SettingsTheme.Scroll(skills);
        skillScroll.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        skillScroll.Tag = "MonitorSkills";
        var itemScroll = SettingsTheme.Scroll(items);
        itemScroll.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        itemScroll.Tag = "MonitorItems";
        itemGroups.Children.Add(ChoiceGroup("技能", skillScroll));
        var divider = new System.Windows.Controls.Border // fixed 1px gold column gap
        {
            Width = 1,
            Background = new SolidColorBrush(Color.FromArgb(45, 190, 166, 108)),
            Margin = new(0, 2, 0, 0),
            Tag = "MonitorCategoryDivider",
        };
        Grid.SetColumn(divider, 1); itemGroups.Children.Add(divider);
        var itemColumn = ChoiceGroup("道具", itemScroll); Grid.SetColumn(itemColumn, 2); itemGroups.Children.Add(itemColumn);
        var monitorSection = SettingsTheme.Section("選擇監控項目", itemGroups, new(50, 82, 42, 21));
        monitorSection.Margin = new(0, -7, 0, 0);
        // The negative top margin overlaps the options section, and ZIndex 1 draws the monitor
        // section on top of it.
        Grid.SetRow(monitorSection, 1); Panel.SetZIndex(monitorSection, 1);
        status.Children.Add(monitorSection);
        tabs.Items.Add(SettingsTabTheme.Tab("監控與提醒", 0, status));
        if (systemPage != null) tabs.Items.Add(SettingsTabTheme.Tab("系統設定", 1, systemPage(this)));
        Items = new ItemSettingsEditor(profile);
        tabs.Items.Add(SettingsTabTheme.Tab("物品提醒設定", 2, SettingsTheme.Section("物品提醒設定", SettingsTheme.Scroll(Items), new(50, 83, 40, 51))));
        var selectedPage = new ContentPresenter();
        // The pages are shown inside the framed panel through this binding to the tab control's
        // selected content, not inside the tab control itself.
        selectedPage.SetBinding(ContentPresenter.ContentProperty, new System.Windows.Data.Binding("SelectedContent") { Source = tabs });
        var designContent = new Grid(); designContent.Children.Add(selectedPage); designContent.Children.Add(footer);
        // layoutIndex is 0 for the first tab, 1 for a middle tab and 2 for the last tab. With
        // three tabs the system tab gets 1; with two tabs the item tab is last, so index 1 never
        // occurs.
        Action layout = () => {
            bool wide = ReferenceEquals(tabs.SelectedItem, tabs.Items[tabs.Items.Count - 1]);
            int layoutIndex = wide ? 2 : (tabs.SelectedIndex == 0 ? 0 : 1);
            // PageBottom is indexed by layoutIndex, giving bottom margins of 101, 124 or 140.
            selectedPage.Margin = new(0, layoutIndex == 1 ? -5 : 0, 0, PageBottom[layoutIndex]);
            footer.Margin = wide ? new(24, 0, 24, 62) : new(26, 0, 0, layoutIndex == 1 ? 55 : 33);
            cancel.Margin = new(layoutIndex == 1 ? 228 : 230, 0, 0, 0); footer.HorizontalAlignment = wide ? HorizontalAlignment.Stretch : HorizontalAlignment.Left;
            apply.Tag = wide ? "Wide" : "Primary";
            apply.Width = wide ? double.NaN : 219; apply.HorizontalAlignment = wide ? HorizontalAlignment.Stretch : HorizontalAlignment.Left;
            // On the last tab the save button stretches with a wide label and cancel is collapsed;
            // other tabs restore the fixed 219-wide button.
            apply.ContentTemplate = SettingsSkin.Label(wide ? "button-label-wide-save" : "button-label-save"); actions.HorizontalAlignment = wide ? HorizontalAlignment.Stretch : HorizontalAlignment.Left; cancel.Visibility = wide ? Visibility.Collapsed : Visibility.Visible;
        };
        // SelectionChanged is a routed event, so selections inside nested controls such as the HP
        // direction combo box also bubble here; checking the source keeps only tab changes.
        tabs.SelectionChanged += (s, e) => { if (!ReferenceEquals(e.Source, tabs)) return; layout(); };
        var panel = GameTheme.Frame(FrameLevel.Outer, designContent);
        SettingsSkin.ApplyOuter(panel);
        panel.ContentHost.Margin = new(50, 93, 50, 0);
        var surface = new Grid { Tag = "IndependentSettingsSurface", MinWidth = 1040, MinHeight = 760, UseLayoutRounding = true, SnapsToDevicePixels = true };
        surface.Children.Add(panel);
        // tabs is added after the frame panel, so its tab headers draw above the frame.
        surface.Children.Add(tabs);
        // layout is called directly so the first-tab arrangement is applied whether or not setting
        // SelectedIndex raises the event.
        tabs.SelectedIndex = 0; layout();
        Content = SettingsTheme.Scaled(SettingsTheme.WindowShell(this, new SettingsViewport(surface)));
    }
    /// <summary>
    /// Bottom page margins indexed by layoutIndex: first tab, middle tab, last tab.
    /// </summary>
    private static readonly double[] PageBottom = { 101.0, 124, 140 };
    /// <summary>
    /// Maps catalog display names to lettering keys for the matching skill checkboxes.
    /// </summary>
    private static readonly Dictionary<string, string> SkillLettering = new()
    {
        ["日光術"] = "skill-sunlight", ["神聖武器"] = "skill-holy-weapon", ["負重強化"] = "skill-burden",
        ["遠懼氣脈術"] = "skill-yuanju", ["保護罩"] = "skill-shield", ["擬似魔法武器"] = "skill-enchant-weapon",
        ["鎧甲護持"] = "skill-armor", ["魔法屏障"] = "skill-barrier"
    };
    private static void Place(Panel host, FrameworkElement child, double x, double y)
    {
        child.HorizontalAlignment = HorizontalAlignment.Left; child.VerticalAlignment = VerticalAlignment.Top;
        child.Margin = new(x, y, 0, 0); host.Children.Add(child);
    }
    /// <summary>
    /// Builds a 38-high title row above the scroll viewer, and on each resize caps the viewer to
    /// whole checkbox rows of 42.33 each (30 height plus 12.33 margin). The last row has no
    /// trailing margin. For a height of 300, (300 - 38 + 12.33) / 42.33 floors to 6 rows, giving 6
    /// × 42.33 - 12.33 = 241.65.
    /// </summary>
    private static Grid ChoiceGroup(string title, ScrollViewer content)
    {
        var group = new Grid();
        group.RowDefinitions.Add(new() { Height = new(38) });
        group.RowDefinitions.Add(new());
        group.Children.Add(new System.Windows.Controls.TextBlock { Text = title, FontFamily = SettingsSkin.Body, FontSize = 21, FontWeight = System.Windows.FontWeights.Normal, Foreground = SettingsSkin.Cream, VerticalAlignment = VerticalAlignment.Top });
        content.VerticalAlignment = VerticalAlignment.Top;
        group.SizeChanged += (s, e) => {
            // Math.Max keeps the row count at zero or above when the group is shorter than its
            // title row.
            double rows = Math.Floor((Math.Max(0, e.NewSize.Height - 38 + 12.33)) / 42.33);
            content.MaxHeight = Math.Max(0, rows * 42.33 - 12.33); };
        Grid.SetRow(content, 1); group.Children.Add(content); return group;
    }
    /// <summary>
    /// Returns a cream percent sign in body text at size 26.
    /// </summary>
    private static System.Windows.Controls.TextBlock Percent() =>
        SettingsSkin.BodyText("%", 26, SettingsSkin.Cream);
}
