#nullable disable
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shell;

namespace LineageStatusMonitor;

/// <summary>全程式共用的文字色、應用程式資源與視窗外觀。</summary>
public static class GameTheme
{
    public static readonly Brush Gold = Frozen("#D8BC76");
    public static readonly Brush Ink = Frozen("#F1E2BE");
    public static readonly Brush Muted = Frozen("#ADACA2");
    public static readonly Brush Red = Frozen("#E0705A");

    /// <summary>The caption row height in window units, the same 45 × 0.75 as the settings shell.</summary>
    public const double CaptionHeight = 33.75;

    private static Brush Frozen(string html) { var brush = Skin.Brush(html); brush.Freeze(); return brush; }

    /// <summary>
    /// Called once after the Application exists: the shared brushes, the transparent page-step
    /// buttons of the scroll bars, and the implicit button style.
    /// </summary>
    public static void Install()
    {
        var resources = Application.Current.Resources;
        resources["Stone"] = UnifiedTheme.Background;
        resources["Metal"] = Frozen("#887344");
        var step = new Style(typeof(RepeatButton));
        step.Setters.Add(new Setter(Control.FocusableProperty, false));
        step.Setters.Add(new Setter(Control.IsTabStopProperty, false));
        var template = new ControlTemplate(typeof(RepeatButton)) { VisualTree = new FrameworkElementFactory(typeof(Border)) };
        template.VisualTree.SetValue(Border.BackgroundProperty, Brushes.Transparent);
        step.Setters.Add(new Setter(Control.TemplateProperty, template));
        resources["ScrollStep"] = step;
        UnifiedTheme.InstallButtons(resources);
    }

    /// <summary>
    /// Makes the window borderless with the app caption drawn above its Content. A window whose
    /// content is the settings shell draws its own caption, so this one is then collapsed.
    /// </summary>
    public static void Apply(Window window)
    {
        window.Background = UnifiedTheme.Background;
        window.Foreground = Ink;
        window.FontFamily = new FontFamily("Microsoft JhengHei UI");
        window.FontSize = 16;
        window.WindowStyle = WindowStyle.None;
        WindowChrome.SetWindowChrome(window, new WindowChrome
        {
            CaptionHeight = CaptionHeight, GlassFrameThickness = new Thickness(0),
            CornerRadius = new CornerRadius(0), UseAeroCaptionButtons = false
        });
        var caption = AppCaptionTheme.CreateCaption(window);
        var root = new FrameworkElementFactory(typeof(DockPanel));
        root.SetValue(Panel.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        var top = new FrameworkElementFactory(typeof(ContentControl));
        top.SetValue(DockPanel.DockProperty, Dock.Top);
        top.SetValue(ContentControl.ContentProperty, caption);
        root.AppendChild(top);
        // As in the default window template, the content sits in an adorner layer.
        var adorners = new FrameworkElementFactory(typeof(AdornerDecorator));
        adorners.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
        root.AppendChild(adorners);
        window.Template = new ControlTemplate(typeof(Window)) { VisualTree = root };
        window.Loaded += (_, _) =>
        {
            if (Convert.ToString(SettingsTheme.LogicalShell(window)?.Tag) == "SettingsWindowShell")
                caption.Visibility = Visibility.Collapsed;
        };
    }

    /// <summary>全部頁面共用的視窗框。</summary>
    public static FrameworkElement Frame(UIElement content) => UnifiedTheme.Frame(content);

    /// <summary>設定畫面的 L1–L3 框。</summary>
    public static SettingsFrame Frame(FrameLevel level, UIElement content, string title = null) => SettingsTheme.Frame(level, content, title);
}
