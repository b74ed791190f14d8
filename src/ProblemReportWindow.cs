/*
 * A dialog that collects a problem category and free-text notes and merges them into a fresh
 * diagnostic snapshot. The user can send it through a ReportSubmitter or save it as a JSON file.
 * One submission is created and reused across retries, so a retry keeps the same receipt Id.
 * Editing either field drops that submission and clears the success state, so the next send builds
 * a new report. Closing cancels any send in progress and disposes the submitter. The closed flag
 * then stops further changes to the controls.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
namespace LineageStatusMonitor;

public sealed class ProblemReportWindow : Window
{
    public readonly ComboBox Kind;
    public readonly TextBox Notes;
    public readonly Button SubmitButton;
    public readonly TextBlock StatusText;
    private readonly Func<DiagnosticReport> snapshot;
    private readonly ReportSubmitter sender;
    public static readonly string[] Categories = { "技能誤報失效", "技能未辨識／漏報", "時間不正確", "文字辨識問題", "血量／魔力問題", "更新／下載問題", "介面顯示問題", "道具／製作資料問題", "其他" };
    /// <summary>
    /// Cached submission reused on retry. It is reset to null when the user edits a field.
    /// </summary>
    private ReportSubmission? pending;
    /// <summary>
    /// busy blocks a second send while one is in progress. closed stops status updates after the
    /// window closes. succeeded keeps Submit disabled until the next edit.
    /// </summary>
    private bool busy, closed, succeeded;
    private static TextBlock Text(string value, double size, Brush brush)
        => new TextBlock { Text = value, FontSize = size, Foreground = brush, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 8) };
    private readonly System.Threading.CancellationTokenSource lifetime = new();
    public ProblemReportWindow(Window? owner, Rect area, Func<DiagnosticReport> snapshot, string? category = null, ReportSubmitter? submitter = null)
    {
        this.snapshot = snapshot; sender = submitter ?? ReportSubmitter.Load(); Title = "問題回報";
        // Sizes are capped to the area minus 40. An area of 1280×720 gives 680×680.
        Width = Math.Min(680,area.Width-40); Height = Math.Min(810,area.Height-40); MinWidth = 360; MinHeight = 400;
        WindowStartupLocation=WindowStartupLocation.CenterOwner; if(owner != null && owner.IsLoaded) Owner=owner;
        GameTheme.Apply(this);
        var panel = new StackPanel { Width = 430, MaxWidth = 430 };
        var content=new ScrollViewer{Content=panel,HorizontalContentAlignment=HorizontalAlignment.Stretch,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled,Margin=new Thickness(96,44,80,70),Padding=new Thickness(0,0,16,0)};
        // Keeps the panel 50 narrower than the viewer, capped at 430 and at least 1. Text widths
        // are set to match so wrapping follows the panel. A 400-wide viewer gives 350.
        content.SizeChanged += (_,e) => { panel.Width = Math.Max(1,Math.Min(430,e.NewSize.Width-50)); foreach(var block in panel.Children.OfType<TextBlock>()) block.Width=panel.Width; };
        Content = GuideReportTheme.Frame(content);
        panel.Children.Add(Text("填寫問題 → 送出回報 → 完成", 17, GameTheme.Gold));
        panel.Children.Add(Text("只有按「送出回報」才會傳送以下資料。", 15, GameTheme.Ink));
        Kind = new ComboBox { ItemsSource=Categories, SelectedIndex=0, Height=44, FontSize=20, Margin=new Thickness(0,16,0,16) };
        // An unknown or null category leaves the first entry selected.
        if(category != null && Categories.Contains(category)) Kind.SelectedItem=category;
        panel.Children.Add(Kind);
        panel.Children.Add(Text("請描述實際狀態、技能和發生時間（選填，請勿填帳密）", 15, GameTheme.Ink));
        Notes = new TextBox { AcceptsReturn=true, Height=126, MaxLength=2000, FontSize=16, Padding=new Thickness(8), Margin=new Thickness(0,4,0,0), TextWrapping=TextWrapping.Wrap, VerticalScrollBarVisibility=ScrollBarVisibility.Auto };
        panel.Children.Add(Notes);
        panel.Children.Add(Text("包含版本、系統版本、近期辨識分數、判定與倒數，以及你填寫的說明。沒有帳號、角色名、聊天原文或截圖。", 14, GameTheme.Ink));
        panel.Children.Add(Text("收件者：天堂工具開發者", 17, GameTheme.Gold));
        panel.Children.Add(Text("直接傳至開發者的 Wix 回報後台，不需要開啟郵件或自行附檔。", 15, GameTheme.Gold));
        StatusText = Text(sender.Ready ? "填寫完成後即可送出。" : "回報服務尚未啟用，可先另存回報檔。", 14, GameTheme.Ink);
        SubmitButton=new Button{Content="送出回報",Tag="Primary",IsEnabled=sender.Ready}; SubmitButton.Click+=async(_,_)=>await SubmitAsync();
        panel.Children.Add(SubmitButton);
        var save = new Button { Content="另存回報檔" };
        save.Click += (_, __) =>
        {
            var dialog = new SaveFileDialog { Filter="問題回報 (*.json)|*.json", FileName="LineageReport_"+DateTime.Now.ToString("yyyyMMdd_HHmmss")+".json", DefaultExt=".json", AddExtension=true };
            if(dialog.ShowDialog(this) != true) return;
            // Saving builds the report from the current fields. The status text says whether it
            // was already sent, and any save failure shows a generic message.
            try { CurrentReport().Save(dialog.FileName); StatusText.Text = "已另存：" + System.IO.Path.GetFileName(dialog.FileName) + (succeeded ? "；回報已送出。" : "；尚未送出。"); StatusText.ToolTip = dialog.FileName; }
            catch(Exception) { StatusText.Text = "無法儲存回報檔，請選擇其他位置。"; }
        };
        panel.Children.Add(save);
        panel.Children.Add(StatusText);
        // Runs after both buttons are added, so Submit and Save share the same style and size.
        foreach (var button in panel.Children.OfType<Button>())
        {
            button.Style = SettingsTheme.GoldButtonStyle(Application.Current.Resources, true); button.Height = 63; button.FontSize = 20; button.FontWeight = FontWeights.Normal; button.Margin = new Thickness(0,8,0,8); button.Padding = new Thickness(12,0,12,0);
        }
        var edited = () =>
        {
            // Ignored while a send is running.
            if (busy) return; pending = null; succeeded = false;
            SubmitButton.IsEnabled = sender.Ready; StatusText.Text = sender.Ready ? "內容已變更，尚未送出。" : "回報服務尚未啟用，可先另存回報檔。";
        };
        Kind.SelectionChanged += (_,__) => edited(); Notes.TextChanged += (_,__) => edited();
        Closed += (_, __) => { closed = true; lifetime.Cancel(); sender.Dispose(); };
    }
    /// <summary>
    /// Calls snapshot each time, so every send or save gets fresh diagnostics. Problem is empty
    /// when nothing is selected.
    /// </summary>
    private DiagnosticReport CurrentReport() { var report=snapshot(); report.Problem=Kind.SelectedItem?.ToString()??""; report.UserNotes=Notes.Text; return report; }
    public async System.Threading.Tasks.Task SubmitAsync()
    {
        // Returns with no change if a send is running, the window is closed, the report was
        // already sent, or the service is not ready.
        if (busy || closed || succeeded || !sender.Ready) return; busy = true; SubmitButton.IsEnabled = false; Kind.IsEnabled = Notes.IsEnabled = false; SubmitButton.Content = "正在送出…";
        try {
            // Reuses the pending submission, and its Id, when an earlier attempt did not finish.
            pending ??= ReportSubmission.Create(CurrentReport()); StatusText.Text = "正在送出，請稍候…";
            await sender.SendAsync(pending, lifetime.Token); if(!closed) { succeeded = true; StatusText.Text = "回報已送出，收件編號：" + pending.Id; }
        }
        catch(OperationCanceledException) { if(!closed) StatusText.Text = "尚未確認收件，請稍後重試；重試會沿用同一編號。"; }
        catch(Exception exception) when(exception is System.IO.IOException || exception is System.IO.InvalidDataException || exception is InvalidOperationException || exception is System.Net.Http.HttpRequestException) { if(!closed) StatusText.Text = exception is System.Net.Http.HttpRequestException ? "網路連線失敗，尚未確認收件；可重試或另存回報檔。" : exception.Message; }
        finally { busy=false; if(!closed) { Kind.IsEnabled=Notes.IsEnabled=true; SubmitButton.Content="送出回報"; SubmitButton.IsEnabled=sender.Ready && !succeeded; } }
    }
}
