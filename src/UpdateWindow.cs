using System;
using System.Windows;
using System.Windows.Controls;

namespace LineageStatusMonitor;

/// <summary>
/// The update panel opened by 檢查更新: current and latest version, state, notes, and the check,
/// download, apply and folder buttons. The work itself is done by the owner's callbacks.
/// </summary>
public sealed class UpdateWindow : Window
{
    private readonly Func<bool> canApply, packageReady;
    private readonly Func<string> folderState;
    private readonly Button check, download, apply;
    private readonly TextBlock latest, state, notes, operation, folder;
    private UpdateStatus status;

    /// <summary>The folder that holds downloaded and local update packages.</summary>
    public static string UpdateFolder => DirectUpdater.UpdatesRoot;

    /// <summary>
    /// The 1448 × 1086 design surface with its caption; Content is the 75% scale Grid holding it.
    /// </summary>
    public Grid Surface { get; }

    /// <summary>True while a download or apply reported by SetOperation is still running.</summary>
    public bool OperationRunning { get; private set; }

    public UpdateWindow(MainWindow owner, UpdateStatus status, Action check, Action download, Func<string> openFolder,
        Func<bool> canApply, Func<string> folderState, Action apply, Func<bool> packageReady)
    {
        this.status = status; this.canApply = canApply; this.folderState = folderState; this.packageReady = packageReady;
        Title = "版本更新";
        // The design size scaled by 0.75 is 1086 × 814.5; min and max equal the size, so it is fixed.
        Width = SettingsTheme.DesignWidth * SettingsTheme.UiScale; Height = SettingsTheme.DesignHeight * SettingsTheme.UiScale;
        MinWidth = MaxWidth = Width; MinHeight = MaxHeight = Height;
        // WPF rejects an Owner that has never been shown, so an owner that has not loaded yet is
        // skipped.
        if (owner != null && owner.IsLoaded) { Owner = owner; WindowStartupLocation = WindowStartupLocation.CenterOwner; }
        else WindowStartupLocation = WindowStartupLocation.CenterScreen;
        GameTheme.Apply(this); SettingsTheme.Apply(this);

        var facts = new Grid();
        facts.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(190) });
        facts.ColumnDefinitions.Add(new ColumnDefinition());
        latest = SettingsSkin.BodyText("", 26, SettingsSkin.White);
        state = SettingsSkin.BodyText("", 26, SettingsSkin.White);
        var rows = new (string Label, TextBlock Value)[] { ("目前版本", SettingsSkin.BodyText("v" + UpdateChecker.Current.ToString(3), 26, SettingsSkin.White)), ("最新版本", latest), ("狀態", state) };
        for (int i = 0; i < rows.Length; i++)
        {
            facts.RowDefinitions.Add(new RowDefinition { Height = new GridLength(46) });
            var label = SettingsSkin.BodyText(rows[i].Label, 26, SettingsSkin.Cream);
            Grid.SetRow(label, i); Grid.SetRow(rows[i].Value, i); Grid.SetColumn(rows[i].Value, 1);
            facts.Children.Add(label); facts.Children.Add(rows[i].Value);
        }
        notes = SettingsSkin.BodyText("", 22, SettingsSkin.White);
        notes.FontWeight = FontWeights.Normal;

        this.check = ActionButton("檢查更新", 250, null, check);
        this.download = ActionButton("下載更新", 250, "Primary", download);
        this.apply = ActionButton("套用更新", 250, null, apply);
        var openButton = ActionButton("開啟更新資料夾", 300, null, null);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var b in new[] { this.check, this.download, this.apply, openButton }) buttons.Children.Add(b);
        operation = SettingsSkin.BodyText("", 21, SettingsSkin.Cream);
        folder = SettingsSkin.BodyText("", 19, SettingsSkin.White);
        folder.FontWeight = FontWeights.Normal;
        openButton.Click += (_, _) => folder.Text = openFolder();
        var actions = new StackPanel();
        actions.Children.Add(buttons); actions.Children.Add(operation); actions.Children.Add(folder);
        operation.Margin = new Thickness(8, 10, 8, 0); folder.Margin = new Thickness(8, 4, 8, 0);

        var layout = new Grid();
        layout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(300) });
        layout.RowDefinitions.Add(new RowDefinition());
        layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var versionSection = SettingsTheme.Section("版本資訊", facts);
        var notesSection = SettingsTheme.Section("版本說明", SettingsTheme.Scroll(notes));
        var footer = SettingsTheme.ActionArea(actions);
        Grid.SetRow(notesSection, 1); Grid.SetRow(footer, 2);
        layout.Children.Add(versionSection); layout.Children.Add(notesSection); layout.Children.Add(footer);

        var panel = GameTheme.Frame(FrameLevel.Outer, layout);
        SettingsSkin.ApplyOuter(panel);
        // Keeps the sections clear of the outer header (95) and footer (102) art.
        panel.ContentHost.Margin = new Thickness(50, 100, 50, 105);
        Surface = SettingsTheme.WindowShell(this, panel);
        Surface.Width = SettingsTheme.DesignWidth; Surface.Height = SettingsTheme.DesignHeight;
        Content = SettingsTheme.Scaled(Surface);
        Display(status);
    }

    private static Button ActionButton(string text, double width, string? tag, Action? click)
    {
        var button = new Button { Content = text, Width = width, Tag = tag, Margin = new Thickness(0, 0, 16, 0) };
        if (click != null) button.Click += (_, _) => click();
        return button;
    }

    /// <summary>Shows a new check result and re-reads which buttons apply to it.</summary>
    public void Display(UpdateStatus status)
    {
        this.status = status;
        latest.Text = status.LatestText; state.Text = status.StateText; notes.Text = status.NotesText;
        Refresh();
    }

    /// <summary>
    /// Shows the progress or outcome of a download or apply. While running, the buttons stay
    /// disabled so a second operation cannot start.
    /// </summary>
    public void SetOperation(string text, bool running)
    {
        operation.Text = text; OperationRunning = running;
        Refresh();
    }

    /// <summary>
    /// Download needs a usable release not yet on disk; apply needs a verified package already
    /// there.
    /// </summary>
    private void Refresh()
    {
        bool idle = !OperationRunning && status.State != UpdateState.Checking;
        bool ready = packageReady();
        check.IsEnabled = idle;
        download.IsEnabled = idle && !ready && canApply();
        apply.IsEnabled = idle && ready;
        folder.Text = folderState();
    }
}
