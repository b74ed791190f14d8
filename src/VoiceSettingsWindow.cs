using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace LineageStatusMonitor;

/// <summary>
/// Modal voice settings dialog. It edits a copy of the settings and sets Result only on save; the
/// caller saves and applies it, so this window never touches SpeechAlerts.Options.
/// </summary>
public class VoiceSettingsWindow : Window
{
    /// <summary>
    /// Female styles only: SpeechAlerts turns a male style back into "female-all". The combo box
    /// index is the index into this array.
    /// </summary>
    private static readonly string[] StyleIds = { "cute", "female-all" };
    private static readonly string[] RuleKeys = { "hp", "mp", "skill" };
    private readonly VoiceSettings draft;
    private readonly ComboBox style = new() { ItemsSource = new[] { "女聲 · 可愛", "女聲 · 全部" }, Width = 230, Height = 50 };
    private readonly ComboBox voice = new() { Height = 50 };
    private readonly ComboBox rate = new() { ItemsSource = Enumerable.Range(0, 7).ToArray(), Width = 110, Height = 50 };
    private readonly CheckBox announce = new() { Content = "播報角色名稱" }, priority = new() { Content = "高優先提醒可插播" }, repeat = new() { Content = "全部重複播報，間隔" };
    private readonly TextBox repeatSeconds = Seconds();
    private readonly CheckBox[] ruleEnabled = new CheckBox[3], ruleRepeat = new CheckBox[3];
    private readonly TextBox[] ruleSeconds = new TextBox[3];
    private readonly List<(BuffEntry Entry, TextBox Alias)> aliases = new();
    private readonly TextBlock status = SettingsSkin.BodyText(SpeechAlerts.Status, 19, SettingsSkin.White);
    private readonly Button install = new() { Content = "下載離線聲線", Tag = "Dark", MinWidth = 240 };
    /// <summary>
    /// Cancelled when the window closes, which stops a running download.
    /// </summary>
    private readonly CancellationTokenSource closing = new();
    public VoiceSettings? Result { get; private set; }

    public VoiceSettingsWindow(Window owner, VoiceSettings current, List<BuffEntry> catalog)
    {
        Owner = owner; Title = "語音與播報名稱"; Width = 860; Height = 800;
        MinWidth = MaxWidth = Width; MinHeight = MaxHeight = Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        GameTheme.Apply(this); SettingsTheme.Apply(this); SettingsControlTheme.Apply(this);
        draft = current.Copy();

        // A style not in the list (an old male style) shows as female-all, as SpeechAlerts plays it.
        style.SelectedIndex = Array.IndexOf(StyleIds, draft.Style) == 0 ? 0 : 1;
        style.SelectionChanged += (_, _) => FillVoices();
        FillVoices();
        var installed = SpeechAlerts.Voices().Select(v => v.Name).ToList();
        voice.ToolTip = installed.Count > 0 ? "本機中文聲線：" + string.Join("、", installed) + "。不同名稱不保證是不同音色，請試聽確認。"
            : "本機沒有可用的中文語音；可安裝 Windows 中文文字轉語音，或下載離線聲線。";
        var voiceRow = new Grid { Margin = new(0, 0, 0, 8) };
        foreach (var width in new[] { GridLength.Auto, new GridLength(230), GridLength.Auto, new GridLength(1, GridUnitType.Star) })
            voiceRow.ColumnDefinitions.Add(new() { Width = width });
        AddCell(voiceRow, Label("聲線類型"), 0, 0); AddCell(voiceRow, style, 0, 1);
        AddCell(voiceRow, Label("聲線"), 0, 2).Margin = new(24, 0, 12, 0); AddCell(voiceRow, voice, 0, 3);

        rate.SelectedIndex = Math.Max(0, Math.Min(6, draft.Rate ?? 3));
        announce.IsChecked = draft.AnnounceCharacter;
        // A null priority setting counts as on, as SpeechAlerts reads it.
        priority.IsChecked = draft.PriorityEnabled != false;
        announce.Margin = priority.Margin = new(30, 0, 0, 0);
        var optionRow = Row(Label("語速（0 慢–6 快）"), rate, announce, priority);

        repeat.IsChecked = draft.RepeatEnabled;
        repeatSeconds.Text = (draft.RepeatSeconds ?? 10).ToString();
        var repeatRow = Row(repeat, repeatSeconds, Label("秒"));

        // Each rule row starts from Rule, so a missing rule shows the global repeat it inherits.
        var rules = new Grid { Margin = new(0, 0, 0, 8) };
        foreach (var width in new[] { new GridLength(170), GridLength.Auto, GridLength.Auto, GridLength.Auto, GridLength.Auto })
            rules.ColumnDefinitions.Add(new() { Width = width });
        for (int i = 0; i < RuleKeys.Length; i++)
        {
            var rule = draft.Rule(RuleKeys[i]);
            rules.RowDefinitions.Add(new() { Height = new GridLength(58) });
            ruleEnabled[i] = new CheckBox { Content = "播報", IsChecked = rule.Enabled != false };
            ruleRepeat[i] = new CheckBox { Content = "重複，間隔", IsChecked = rule.RepeatEnabled, Margin = new(30, 0, 0, 0) };
            ruleSeconds[i] = Seconds(); ruleSeconds[i].Text = (rule.RepeatSeconds ?? 10).ToString();
            AddCell(rules, Label(new[] { "血量提醒", "魔力提醒", "技能提醒" }[i]), i, 0);
            AddCell(rules, ruleEnabled[i], i, 1); AddCell(rules, ruleRepeat[i], i, 2);
            AddCell(rules, ruleSeconds[i], i, 3); AddCell(rules, Label("秒"), i, 4);
        }
        // The global repeat row sets all three rules at once; each rule can then be changed alone.
        repeat.Click += (_, _) => { foreach (var check in ruleRepeat) check.IsChecked = repeat.IsChecked; };
        repeatSeconds.TextChanged += (_, _) => { foreach (var box in ruleSeconds) box.Text = repeatSeconds.Text; };

        install.ToolTip = $"下載約 {OfflineVoicePack.DownloadBytes / 1048576.0:0.0} MB 的 aishell3 離線聲線（Windows x64）。";
        install.Visibility = OfflineVoicePack.Default.IsInstalled ? Visibility.Collapsed : Visibility.Visible;
        install.Click += (_, _) => Install();
        status.VerticalAlignment = VerticalAlignment.Center;
        var statusRow = new DockPanel { Margin = new(0, 4, 0, 0) };
        install.Margin = new(0, 0, 20, 0); DockPanel.SetDock(install, Dock.Left);
        statusRow.Children.Add(install); statusRow.Children.Add(status);
        Action showStatus = () => status.Text = SpeechAlerts.Status;
        SpeechAlerts.StatusChanged += showStatus;
        // The preview and the static event are let go with the window.
        Closed += (_, _) => { SpeechAlerts.StatusChanged -= showStatus; SpeechAlerts.CancelOwner(this); closing.Cancel(); };

        var options = new StackPanel();
        foreach (var row in new FrameworkElement[] { voiceRow, optionRow, repeatRow, rules, statusRow }) options.Children.Add(row);

        var names = new WrapPanel();
        foreach (var entry in catalog)
        {
            var box = new TextBox { Text = draft.Alias(entry.Id, entry.Name), Width = 200, Height = 50, ToolTip = "空白即使用預設：" + VoiceSettings.DefaultAlias(entry.Id, entry.Name) };
            aliases.Add((entry, box));
            var label = Label(entry.Name); label.Width = 190; label.TextTrimming = TextTrimming.CharacterEllipsis; label.ToolTip = entry.Name;
            var cell = Row(label, box); cell.Margin = new(0, 0, 24, 8);
            names.Children.Add(cell);
        }

        var save = new Button { Content = "儲存並套用", Tag = "Primary", Width = 219 };
        save.Click += (_, _) =>
        {
            // A rejected save keeps the dialog open and leaves Result unset.
            if (!TryRead(out var error) || !SpeechAlerts.Validate(draft, out error)) { MessageBox.Show(this, error); return; }
            Result = draft; DialogResult = true;
        };
        var cancel = new Button { Content = "取消", Width = 174, IsCancel = true, Margin = new(11, 0, 0, 0) };
        var preview = new Button { Content = "試聽目前設定", Width = 260, Margin = new(11, 0, 0, 0) };
        preview.Click += (_, _) => Preview();
        var actions = Row(save, cancel, preview); actions.Margin = new(0);
        var footer = SettingsTheme.ActionArea(actions);
        footer.VerticalAlignment = VerticalAlignment.Bottom; footer.HorizontalAlignment = HorizontalAlignment.Left;
        footer.ContentHost.Margin = new(0); footer.Margin = new(26, 0, 0, 33);

        var pages = new Grid { Margin = new(0, 0, 0, 101) };
        pages.RowDefinitions.Add(new() { Height = new GridLength(5, GridUnitType.Star) });
        pages.RowDefinitions.Add(new() { Height = new GridLength(3, GridUnitType.Star) });
        pages.Children.Add(SettingsTheme.Section("聲線與提醒", SettingsTheme.Scroll(options), new(50, 80, 42, 21)));
        var aliasSection = SettingsTheme.Section("法術播報名稱", SettingsTheme.Scroll(names), new(50, 82, 42, 21));
        // As in the role settings, the lower section overlaps the upper one and is drawn on top.
        aliasSection.Margin = new(0, -7, 0, 0); Grid.SetRow(aliasSection, 1); Panel.SetZIndex(aliasSection, 1);
        pages.Children.Add(aliasSection);
        var designContent = new Grid(); designContent.Children.Add(pages); designContent.Children.Add(footer);
        var panel = GameTheme.Frame(FrameLevel.Outer, designContent);
        SettingsSkin.ApplyOuter(panel);
        panel.ContentHost.Margin = new(50, 93, 50, 0);
        var shell = new Grid(); shell.Children.Add(new SettingsViewport(panel));
        Content = SettingsTheme.Scaled(shell);
    }

    /// <summary>
    /// Lists the system voice from SpeechAlerts.Choices, the offline voices once their pack is
    /// installed, and keeps the draft's voice selected; a voice that is not offered any more stays
    /// listed as not ready so that Validate can name the problem.
    /// </summary>
    private void FillVoices()
    {
        string id = (voice.SelectedItem as VoiceOption)?.Id ?? draft.VoiceName ?? "";
        var options = new List<VoiceOption> { new() { Id = "", Name = "系統自動選擇" } };
        options.AddRange(SpeechAlerts.Choices(StyleIds[style.SelectedIndex]));
        if (OfflineVoicePack.Default.IsInstalled) options.AddRange(OfflineVoicePack.Options);
        if (!options.Any(o => o.Id == id))
            options.Add(new VoiceOption { Id = id, Name = ((KokoroVoicePack.Find(id) ?? OfflineVoicePack.Find(id))?.Name ?? id) + "（未就緒）" });
        voice.ItemsSource = options;
        voice.SelectedItem = options.First(o => o.Id == id);
    }

    /// <summary>
    /// Every number is checked before the draft changes. Aliases equal to the default are not
    /// stored, and a blank one goes back to the default.
    /// </summary>
    private bool TryRead(out string error)
    {
        var seconds = new int[4];
        var boxes = new[] { repeatSeconds }.Concat(ruleSeconds).ToArray();
        for (int i = 0; i < boxes.Length; i++)
            if (!int.TryParse(boxes[i].Text, out seconds[i]) || seconds[i] < 3 || seconds[i] > 300)
            { error = "重複間隔請輸入 3–300 的整數秒。"; return false; }
        draft.Style = StyleIds[style.SelectedIndex];
        draft.VoiceName = ((VoiceOption)voice.SelectedItem).Id!;
        draft.Rate = rate.SelectedIndex;
        draft.AnnounceCharacter = announce.IsChecked == true;
        draft.PriorityEnabled = priority.IsChecked == true;
        draft.RepeatEnabled = repeat.IsChecked == true;
        draft.RepeatSeconds = seconds[0];
        var rules = Enumerable.Range(0, 3).Select(i => new AlertVoiceRule
            { Enabled = ruleEnabled[i].IsChecked == true, RepeatEnabled = ruleRepeat[i].IsChecked == true, RepeatSeconds = seconds[i + 1] }).ToArray();
        draft.HpAlerts = rules[0]; draft.MpAlerts = rules[1]; draft.SkillAlerts = rules[2];
        foreach (var (entry, box) in aliases)
        {
            var text = box.Text.Trim();
            if (text.Length == 0 || text == VoiceSettings.DefaultAlias(entry.Id, entry.Name)) draft.Aliases.Remove(entry.Id);
            else draft.Aliases[entry.Id] = text;
        }
        error = "";
        return true;
    }

    /// <summary>
    /// Speaks the draft's preview text with the draft's voice, rate and name setting; the saved
    /// settings are not changed.
    /// </summary>
    private void Preview()
    {
        if (!TryRead(out var error) || !SpeechAlerts.Validate(draft, out error)) { status.Text = error; return; }
        var text = draft.PreviewText();
        if (text.Length == 0) { status.Text = "三種提醒的語音都已關閉，沒有可試聽的內容。"; return; }
        SpeechAlerts.Say(this, "preview", text, () => IsVisible, 1, draft);
    }

    private async void Install()
    {
        install.IsEnabled = false;
        // Progress reports are posted, so one can arrive after the install has finished; done
        // keeps it from covering the final message.
        bool done = false;
        status.Text = $"正在下載離線聲線（約 {OfflineVoicePack.DownloadBytes / 1048576.0:0.0} MB）…";
        try
        {
            await OfflineVoicePack.Default.InstallAsync(new Progress<string>(text => { if (!done) status.Text = text; }), closing.Token);
            done = true;
            install.Visibility = Visibility.Collapsed;
            FillVoices();
            status.Text = "離線聲線已安裝，可在「聲線」選擇後試聽。";
        }
        catch (Exception exception)
        {
            done = true;
            // Closing the window cancels the download; there is nothing left to show.
            if (closing.IsCancellationRequested) return;
            install.IsEnabled = true;
            status.Text = "離線聲線安裝失敗：" + exception.Message;
        }
    }

    private static TextBlock Label(string text)
    {
        var label = SettingsSkin.BodyText(text, 21, SettingsSkin.Cream);
        label.VerticalAlignment = VerticalAlignment.Center; label.Margin = new(0, 0, 12, 0); label.TextWrapping = TextWrapping.NoWrap;
        return label;
    }

    private static TextBox Seconds() => new() { Width = 100, Height = 50, TextAlignment = TextAlignment.Center, Margin = new(12, 0, 0, 0) };

    private static StackPanel Row(params FrameworkElement[] items)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new(0, 0, 0, 8) };
        foreach (var item in items) { item.VerticalAlignment = VerticalAlignment.Center; row.Children.Add(item); }
        return row;
    }

    private static FrameworkElement AddCell(Grid grid, FrameworkElement child, int row, int column)
    {
        child.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetRow(child, row); Grid.SetColumn(child, column); grid.Children.Add(child);
        return child;
    }
}
