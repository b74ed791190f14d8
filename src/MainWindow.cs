/*
 * Runs a two-role game status monitor window: it builds a fixed design canvas with two character
 * cards, and each card ties a saved profile, an optionally bound game window and an
 * AutoMonitorService together. A 250 ms dispatcher tick, slowed to 1 s while minimised, drives
 * three things: it polls manual countdown timers, speaks expiry alerts and re-renders running
 * cards. Render also drops bindings whose window has vanished. The settings dialogs follow one
 * pattern: stop the monitor and await it, apply the new profile values, save, roll back if the
 * save fails, then restart only if nothing else stopped or rebound the card meanwhile. Minimising
 * swaps in a floating status window with pause and resume. Separate flows handle update checks,
 * staged self-update, problem reports, and aspect-locked resizing through a Win32 message hook.
 */
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace LineageStatusMonitor;

public class MainWindow : Window
{
    /// <summary>
    /// Static brush copied from GameTheme.Ink when the type initialises; the flow-layout card uses
    /// it for plain labels.
    /// </summary>
    private static System.Windows.Media.Brush Ink = GameTheme.Ink;
    /// <summary>
    /// Design-canvas point that the header tagline is centred on. BuildMonitorHeader subtracts half
    /// the measured size, so a tagline 400 wide gets a left edge of 524.
    /// </summary>
    public static readonly Point TaglineCentre = new(724, 1011);
    public static readonly Rect TaglineTarget = new(444, 990, 560, 42);
    private Settings settings;
    private readonly Grid pageHost = new();
    /// <summary>
    /// One cached view per feature page. Navigating away and back reuses the same element, so page
    /// state survives page switches.
    /// </summary>
    private readonly Dictionary<IFeaturePage, FrameworkElement> featureViews = new();
    private FrameworkElement monitorPage;
    /// <summary>
    /// Always two cards: index 0 is role A and index 1 is role B. Save, the picker's "other card"
    /// lookup (1 - index) and the A/B prefixes all assume exactly this length.
    /// </summary>
    private CharacterCard[] cards = new CharacterCard[2];
    /// <summary>
    /// Set first in the Closed handler. Async continuations, event callbacks and window openers
    /// check it so they do no UI work after shutdown begins.
    /// </summary>
    private bool closing;
    private List<BuffEntry> catalog = new();
    /// <summary>
    /// Set just before Close once a replacement process has been committed, so the Closing handler
    /// skips its save-or-ask step.
    /// </summary>
    private bool updateRestarting;
    /// <summary>
    /// Preview mode: no network check, no saving, no live window enumeration, no tick timer, and
    /// fake targets instead of real bindings.
    /// </summary>
    private readonly bool renderMockupMode;
    private HiddenMusicPlayer statueMusic;
    private CheckBox mute;
    private CheckBox top;
    private TextBlock notice;
    private TextBlock speechStatus;
    private DispatcherTimer noticeTimer;
    private Button checkUpdateButton;
    private UpdateWindow updateWindow;
    private bool checkingUpdate;
    private UserGuideWindow userGuideWindow;
    private GuildEmblemAdWindow guildEmblemAdWindow;
    private DispatcherTimer tick = new();
    private UpdateStatus update = UpdateStatus.NotChecked;
    /// <summary>
    /// Creates the hidden player lazily on first use. The closing guard stops a new player being
    /// created after the Closed handler has disposed the old one.
    /// </summary>
    internal void ToggleStatueMusic()
    {
        if (closing) return;
        statueMusic ??= new HiddenMusicPlayer();
        statueMusic.Toggle();
    }

    /// <summary>
    /// Starting a preview may create the player; ending one only touches an existing player and
    /// never creates it.
    /// </summary>
    internal void PreviewStatueMusic(bool start)
    {
        if (closing) return;
        if (start)
        {
            statueMusic ??= new HiddenMusicPlayer();
            statueMusic.BeginPreview();
        }
        else
        {
            statueMusic?.EndPreview();
        }
    }

    /// <summary>
    /// A minimised main window counts as compact. The floating window is shown then, and
    /// RenderMonitor and Render skip their UI updates until the window is restored.
    /// </summary>
    private bool CompactMode => WindowState == WindowState.Minimized;
    private FloatingMonitorWindow floating;
    /// <summary>
    /// Cards stopped by a pause that TogglePause should restart on resume. The list is emptied by
    /// stop-all, by any start, and when a resume begins.
    /// </summary>
    private readonly List<CharacterCard> paused = new();
    private bool pauseBusy;
    /// <summary>
    /// Bumped by every action that makes a pending resume stale: stop-all, start, pausing, and
    /// window close. A resume compares it after its await and gives up if it has changed.
    /// </summary>
    private int pauseVersion;
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool GetWindowRect(IntPtr hwnd, out NativeRect rect);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool GetClientRect(IntPtr hwnd, out NativeRect rect);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern IntPtr MonitorFromWindow(IntPtr hwnd, int flags);
    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
    private static extern bool GetMonitorInfo(IntPtr monitor, ref MonitorInfo info);
    /// <summary>
    /// Mirrors the Win32 MONITORINFO layout. Size must hold the struct's marshalled size before
    /// GetMonitorInfo is called, as CurrentWorkArea does.
    /// </summary>
    private struct MonitorInfo
    {
        public int Size;
        public NativeRect Monitor, Work;
        public int Flags;
    }
    private struct NativeRect
    {
        public int Left, Top, Right, Bottom;
    }
    /// <summary>
    /// Returns the work area of the monitor holding hwnd, in WPF device-independent units. It also
    /// returns the device-to-DIP scale factors. At 125% scaling the factors are 0.8, so a 1920x1040
    /// pixel work area becomes 1536x832. Without a composition target the identity matrix gives
    /// factors of 1. If GetMonitorInfo fails, the primary work area from SystemParameters is
    /// returned instead, but the scale factors are still set.
    /// </summary>
    private Rect CurrentWorkArea(IntPtr hwnd, out double dpiX, out double dpiY)
    {
        var source = System.Windows.Interop.HwndSource.FromHwnd(hwnd);
        var matrix = source?.CompositionTarget is null ? System.Windows.Media.Matrix.Identity : source.CompositionTarget.TransformFromDevice;
        dpiX = matrix.M11; dpiY = matrix.M22;
        var info = new MonitorInfo { Size = System.Runtime.InteropServices.Marshal.SizeOf(typeof(MonitorInfo)) };
        if (!GetMonitorInfo(MonitorFromWindow(hwnd, 2), ref info))
            return SystemParameters.WorkArea;
        return new Rect(info.Work.Left * dpiX, info.Work.Top * dpiY,
            (info.Work.Right - info.Work.Left) * dpiX, (info.Work.Bottom - info.Work.Top) * dpiY);
    }

    /// <summary>
    /// Work area of the monitor this window is on. Report and picker dialogs size themselves
    /// against it once the window is loaded.
    /// </summary>
    internal Rect AvailableWorkArea =>
        CurrentWorkArea(new System.Windows.Interop.WindowInteropHelper(this).Handle, out _, out _);
    /// <summary>
    /// Sizes and places the restored window so its client canvas keeps the design aspect inside the
    /// live work area. Chrome is the outer rect minus the client rect, converted to DIPs. For
    /// example, an outer width of 1466 px and a client width of 1450 px at 100% gives chromeW 16,
    /// then 18 after the fixed extra. The fallbacks 16 and 39 apply when either Win32 call fails.
    /// MainWindowSizing then turns work area and chrome into the minimum size and the fitted
    /// bounds.
    /// </summary>
    private void FitInitialSize()
    {
        var handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        var work = CurrentWorkArea(handle, out var dpiX, out var dpiY);
        double chromeW = 16, chromeH = 39;
        if (GetWindowRect(handle, out var outer) && GetClientRect(handle, out var inner))
        {
            chromeW = ((outer.Right - outer.Left) - (inner.Right - inner.Left)) * dpiX;
            chromeH = ((outer.Bottom - outer.Top) - (inner.Bottom - inner.Top)) * dpiY;
        }
        // Keep 1448:1049 without letting either requested dimension push beyond
        // the live work area.
        chromeW += 2;
        chromeH += 35.75;
        var minimum = MainWindowSizing.Minimum(work, chromeW, chromeH);
        MinWidth = minimum.Width; MinHeight = minimum.Height;
        var fitted = MainWindowSizing.Fit(work, chromeW, chromeH);
        Width = fitted.Width; Height = fitted.Height; Left = fitted.Left; Top = fitted.Top;
    }
    /// <summary>
    /// Window message hook added in SourceInitialized. It handles DPI and display changes by
    /// re-fitting, and the sizing message by rewriting the proposed drag rectangle in place so the
    /// window keeps its aspect while the user drags an edge.
    /// </summary>
    private IntPtr AspectHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // The re-fit is deferred through the dispatcher, and only a Normal window is re-fitted so
        // maximised or minimised bounds are left alone. Returning zero without setting handled
        // lets default processing continue.
        if (msg == 0x02E0 || msg == 0x007E)
        {
            // DPI and display changes call SetWindowPos after this hook. Re-fit
            // the actual restored size against the monitor's current work area.
            Dispatcher.BeginInvoke((Action)(() =>
            {
                if (WindowState == WindowState.Normal) FitInitialSize();
            }));
            return IntPtr.Zero;
        }
        // Every other message passes through unhandled. For the sizing message, lParam points at
        // the proposed window RECT in device pixels and wParam names the dragged edge.
        if (msg != 0x0214) return IntPtr.Zero;
        if (!GetWindowRect(hwnd, out var outer) || !GetClientRect(hwnd, out var inner))
            return IntPtr.Zero;
        int chromeW = (outer.Right - outer.Left) - (inner.Right - inner.Left);
        int chromeH = (outer.Bottom - outer.Top) - (inner.Bottom - inner.Top);
        var rect = Marshal.PtrToStructure<NativeRect>(lParam);
        int edge = wParam.ToInt32();
        double dpiX, dpiY;
        var work = CurrentWorkArea(hwnd, out dpiX, out dpiY);
        // The extra chrome is kept in DIPs elsewhere and converted to pixels here by dividing by
        // the scale factor; at 100% that adds 2 and 36 (35.75 rounded).
        chromeW += (int)Math.Round(2 / dpiX);
        chromeH += (int)Math.Round(35.75 / dpiY);
        // Edges 3 and 6 (top and bottom) give the canvas scale from the dragged height; every
        // other edge, including corners, gives it from the width. The client area left after
        // chrome is divided by the design size.
        double canvasScale = edge is 3 or 6
            ? (rect.Bottom - rect.Top - chromeH) * dpiY / Skin.DesignHeight
            : (rect.Right - rect.Left - chromeW) * dpiX / Skin.DesignWidth;
        // MainWindowSizing clamps the scaled size against the work area and returns DIPs. Dividing
        // by the scale factor converts back to device pixels for the RECT.
        var fitted = MainWindowSizing.Resize(work, chromeW * dpiX, chromeH * dpiY,
            canvasScale);
        int width = (int)Math.Round(fitted.Width / dpiX);
        int height = (int)Math.Round(fitted.Height / dpiY);
        // Keep the dragged opposite edge anchored; the desktop work area remains authoritative.
        if (edge is 1 or 4 or 7) rect.Left = rect.Right - width;
        else rect.Right = rect.Left + width;
        if (edge is 3 or 4 or 5) rect.Top = rect.Bottom - height;
        else rect.Bottom = rect.Top + height;
        // The corrected rectangle is written back into the message's RECT. handled = true with a
        // non-zero result tells Windows the rectangle was changed.
        Marshal.StructureToPtr(rect, lParam, false);
        handled = true;
        return new IntPtr(1);
    }

    /// <summary>
    /// Builds two fixed in-memory profiles for the offscreen preview; nothing is read from or
    /// written to disk.
    /// </summary>
    public static Settings MockupSettings()
    {
        var result = new Settings { Muted = false, Topmost = false };
        result.Characters = new[]
        {
            new Profile
            {
                Name="天下行走", Job="騎士", MonitoredSpellIds=new[]{"11","25","41","42"}, HpAlertEnabled=false, MpAlertEnabled=false,
                Skill="體魄強健術", Minutes=20
            },
            new Profile
            {
                Name="一魔一樣", Job="法師", MonitoredSpellIds=new[]{"2","20"}, HpAlertEnabled=true,
                HpThreshold=50, MpAlertEnabled=false, Skill="保護罩", Minutes=20
            }
        };
        return result;
    }
    /// <summary>
    /// Gives both cards made-up target windows and an update status built from a made-up release
    /// manifest, then renders. The preview can then show bound cards and an available update
    /// without enumerating windows or using the network.
    /// </summary>
    private void ApplyMonitorMockup()
    {
        cards[0].Target = new TargetWindow { Title = "Lineage Classic - 26.09.29.2001 [LIVE] - Login [player.one@mail.example]", ProcessName = "LC", ProcessId = 0x3CC8 };
        cards[1].Target = new TargetWindow { Title = "Lineage Classic - 26.09.29.2001 [LIVE] - Login [player.two@mail.example]", ProcessName = "LC", ProcessId = 0x9740 };
        update = UpdateStatus.From(new ReleaseManifest { Version = "0.13.8", DownloadUrl = "https://drive.google.com/file/d/mockup/view", Notes = "預覽用版本說明（不連網）。" }, UpdateChecker.Current);
        Render();
        foreach (var c in cards) RenderMonitor(c);
    }

    public MainWindow() : this(null, false) { }

    /// <summary>
    /// Construction order matters. Settings come first (a load failure falls back to defaults and a
    /// message), then voice settings, then the catalog. BuildMonitorSkinPage must fill the cards
    /// before RestoreBindings or ApplyMonitorMockup and Render touch them. When loadError starts
    /// out null, the catalog message is appended to an empty string, so it begins with a newline.
    /// Both messages are shown only after Loaded, and never in preview.
    /// </summary>
    internal MainWindow(Settings initialSettings, bool renderMockup)
    {
        renderMockupMode = renderMockup;
        string loadError = null;
        if (initialSettings is not null) settings = initialSettings;
        else
        {
            try { settings = Storage.Load(); }
            catch (Exception ex)
            {
                settings = new();
                loadError = "設定讀取失敗，已載入預設值。原檔保留至下次儲存的 .bak：" + ex.Message;
            }
        }
        settings.Voice ??= new VoiceSettings();
        SpeechAlerts.Configure(settings.Voice);
        try { catalog = BuffCatalog.Load(); }
        catch (Exception ex) { loadError += "\n技能庫讀取失敗：" + ex.Message; }
        // These sizes are placeholders. FitInitialSize replaces them as soon as the native handle
        // exists.
        Title = "天堂狀態監控工具 · " + AppVersion.Current; Width = 1448; Height = 1086; MinWidth = 736; MinHeight = 560;
        // Sizing and the message hook need an HWND, which exists only from SourceInitialized
        // onwards, so both are set up here rather than in the constructor body.
        SourceInitialized += (_, _) =>
        {
            if (!renderMockupMode) FitInitialSize();
            var helper = new System.Windows.Interop.WindowInteropHelper(this);
            var source = System.Windows.Interop.HwndSource.FromHwnd(helper.Handle);
            source?.AddHook(AspectHook);
        };
        WindowStartupLocation = WindowStartupLocation.Manual;
        GameTheme.Apply(this);
        Background = System.Windows.Media.Brushes.Black;
        OwnedWindowMovement.Attach(this);
        Content = pageHost;
        monitorPage = BuildMonitorSkinPage();
        pageHost.Children.Add(monitorPage);
        if (!renderMockup)
            Loaded += (_, _) => RunUpdateCheck();
        // Preview uses made-up targets; otherwise each card is rebound to a saved window only when
        // exactly one live window matches.
        if (renderMockup) ApplyMonitorMockup(); else RestoreBindings();
        Render();
        tick.Interval = TimeSpan.FromMilliseconds(250);
        tick.Tick += (_, _) => OnTick();
        if (!renderMockup) tick.Start();
        // On close, settings are saved without a confirmation dialog. If the save fails, for
        // example because a minutes field is invalid, the user can cancel closing. Preview and
        // update restarts skip this; OpenUpdates has already saved before switching versions.
        Closing += (_, e) =>
        {
            if (renderMockupMode || updateRestarting) return;
            if (!Save(false) && MessageBox.Show(this, "設定未能儲存。仍要結束嗎？", "結束", MessageBoxButton.YesNo) != MessageBoxResult.Yes)
                e.Cancel = true;
        };
        // Minimising slows the tick to 1 s. It creates the floating window once, offset 24,100
        // from the main window's current position, and shows it. Restoring hides it, returns the
        // tick to 250 ms and re-renders everything, because RenderMonitor, Render and
        // RefreshSpeechStatus skipped their UI updates while compact.
        StateChanged += (_, _) =>
        {
            if (closing) return;
            if (CompactMode)
            {
                tick.Interval = TimeSpan.FromSeconds(1);
                floating ??= new FloatingMonitorWindow(() => GetFloatingStatus(), TogglePause, StopMonitoringAll,
                    maximize => RestoreMain(maximize), Left + 24, Top + 100);
                floating.Show();
            }
            else
            {
                floating?.Hide();
                tick.Interval = TimeSpan.FromMilliseconds(250);
                foreach (var c in cards) RenderMonitor(c);
                Render();
                RefreshSpeechStatus();
            }
        };
        // closing is set first so pending callbacks bail out. Bumping pauseVersion abandons any
        // resume still awaiting. The static StatusChanged subscription is removed so SpeechAlerts
        // no longer calls into this window.
        Closed += (_, _) => { closing = true; statueMusic?.Dispose(); tick.Stop(); pauseVersion++; foreach (var c in cards) StopMonitoring(c);
            floating?.CloseForShutdown(); SpeechAlerts.StatusChanged -= RefreshSpeechStatus; SpeechAlerts.Shutdown(); };
        // Intentionally no load/migration writeback: opening or mock-rendering must not mutate user data.
        if (loadError is not null && !renderMockup)
            Loaded += (_, _) => MessageBox.Show(this, loadError, "設定載入");
    }

    /// <summary>
    /// Builds the monitor page on the skin canvas: header actions, tab hotspots, backings, both
    /// role frames and both cards, plus hidden compatibility controls and the notice line. The
    /// whole board is wrapped in a Viewbox, so it scales as one fixed-size design.
    /// </summary>
    private System.Windows.FrameworkElement BuildMonitorSkinPage()
    {
        var page = Skin.Layout.Page("monitor");
        var board = Skin.CanvasFor("monitor");
        BuildMonitorHeader(board, page);
        Skin.HotButton(board, page, "tab_drop", "", () => Navigate(MainTab.DropSearch, null));
        Skin.HotButton(board, page, "tab_craft", "", () => Navigate(MainTab.Crafting, null));
        var footerBacking = UnifiedTheme.AddBacking(board, 30, 925, 1388, 110, new Thickness(), "FrameBacking:footer");
        var channelBacking = UnifiedTheme.AddBacking(board, 698, 230, 44, 700, new Thickness(), "FrameBacking:channel");
        MainFrameSkin.AddCenterBanner(board);
        checkUpdateButton = MainUpdateEntry.Add(board, null, () => OpenUpdatePanel());
        for (int i = 0; i < 2; i++)
        {
            var frame = UnifiedTheme.Frame(null, false, "角色 " + (i == 0 ? "A" : "B"));
            frame.Width = i == 0 ? 667 : 675; frame.Height = 737;
            frame.Background = UnifiedTheme.CanvasBackground(i == 0 ? 31 : 742, 230);
            Canvas.SetLeft(frame, i == 0 ? 31 : 742); Canvas.SetTop(frame, 230);
            board.Children.Add(frame);
            MainFrameSkin.UseOuterEdgeCorners(frame, i == 0, i == 1);
            // Frame A sits above frame B, so its edge overlaps the shared channel.
            if (i == 0) Panel.SetZIndex(frame, 6);
        }
        // Every element BuildSkinCard adds after this point is lifted to z-index 20, above both
        // frames and frame A's z-index of 6.
        int cardBaseZ = board.Children.Count;
        BuildSkinCard(board, page, 0, "A");
        BuildSkinCard(board, page, 1, "B");
        for (int i = cardBaseZ; i < board.Children.Count; i++) Panel.SetZIndex(board.Children[i], 20);

        // Hidden compatibility controls keep every existing binding/persistence
        // connection; the board is authoritative for all visible refinement UI.
        mute = new CheckBox { IsChecked = settings.Muted, Visibility = Visibility.Hidden };
        top = new CheckBox { IsChecked = settings.Topmost, Visibility = Visibility.Hidden };
        Topmost = settings.Topmost;
        notice = Skin.AddText(board, page, "version", "");
        notice.Visibility = Visibility.Hidden;
        notice.Tag = "MainNotice";
        Skin.FitWidth(notice, 500);
        // The notice shows for 6 s after each non-empty text change, and restarting the timer
        // gives the newest message the full 6 s. Setting the same text again is not a value
        // change, so it does not re-show the notice.
        noticeTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(6) };
        noticeTimer.Tick += (_, _) =>
        {
            noticeTimer.Stop();
            notice.Visibility = Visibility.Hidden;
        };
        System.ComponentModel.DependencyPropertyDescriptor
            .FromProperty(TextBlock.TextProperty, typeof(TextBlock))
            .AddValueChanged(notice, (_, _) =>
            {
                if (string.IsNullOrEmpty(notice.Text)) return;
                notice.Visibility = Visibility.Visible;
                noticeTimer.Stop();
                noticeTimer.Start();
            });
        Canvas.SetLeft(notice, 70); Canvas.SetTop(notice, 993);
        notice.Width = 350; notice.TextTrimming = TextTrimming.CharacterEllipsis;
        notice.Foreground = Skin.Brush("#F1E2BE");
        // speechStatus is never placed on the board; RefreshSpeechStatus keeps its text current
        // from the static status event, which Closed unsubscribes.
        speechStatus = new TextBlock { Text = SpeechAlerts.Status };
        SpeechAlerts.StatusChanged += RefreshSpeechStatus;
        return Skin.Viewbox(board);
    }

    /// <summary>
    /// One line of the card summary row: 14 pt, trimmed with an ellipsis, and 10 units of right
    /// margin as spacing between grid columns.
    /// </summary>
    private static TextBlock SummaryText(string text, System.Windows.Media.Brush color)
        => new() { Text = text, Foreground = color, FontSize = 14, Margin = new Thickness(0, 0, 10, 0),
            TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
    /// <summary>
    /// Font settings shared by the header action buttons and the width measurement that sizes them,
    /// so measured and rendered text agree.
    /// </summary>
    public static class RoleButtonText
    {
        public const double Size = 14;
        public static readonly System.Windows.Media.FontFamily Family =
            new("Microsoft JhengHei UI");
        public static readonly FontWeight Weight = FontWeights.Normal;
        public static readonly System.Windows.Media.Brush Fill = Skin.Brush("#F1E2BE");
    }
    private static Style headerActionStyle;
    /// <summary>
    /// Cached in a static field, so the first caller's gold style becomes the base for every later
    /// call and the argument is then ignored. The style is sealed because it is shared. On
    /// mouse-over it only changes the foreground to a lighter tone.
    /// </summary>
    private static Style HeaderActionStyle(Style gold)
    {
        if (headerActionStyle is not null) return headerActionStyle;
        var style = new Style(typeof(Button), gold);
        style.Setters.Add(new Setter(Control.FontFamilyProperty, RoleButtonText.Family));
        style.Setters.Add(new Setter(Control.FontWeightProperty, RoleButtonText.Weight));
        style.Setters.Add(new Setter(Control.ForegroundProperty, RoleButtonText.Fill));
        var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        hover.Setters.Add(new Setter(Control.ForegroundProperty, Skin.Brush("#FFF7DB")));
        style.Triggers.Add(hover);
        style.Seal();
        headerActionStyle = style;
        return style;
    }
    /// <summary>Builds the banner, the header actions and the centred tagline.</summary>
    private void BuildMonitorHeader(Canvas canvas, SkinPage page)
    {
        // Crops the matching region out of the drop page plate and places it at the same canvas
        // coordinates, so the banner lines up with the source art. It is excluded from hit
        // testing.
        var banner = new Image { Source = new System.Windows.Media.Imaging.CroppedBitmap(
            Skin.Image("plate_drop.png"), new Int32Rect(600, 20, 790, 142)), Width = 790, Height = 142,
            IsHitTestVisible = false };
        Canvas.SetLeft(banner, 600); Canvas.SetTop(banner, 20);
        canvas.Children.Add(banner);

        // The header chrome is lifted by 18px without taking layout space away
        // from the role content; the action bar sits above it.
        var headerRoot = new Canvas { Width = Skin.DesignWidth, Height = 165,
            RenderTransform = new TranslateTransform(0, -18) };
        canvas.Children.Add(headerRoot);
        var actionBar = new Canvas { Width = Skin.DesignWidth, Height = 165, Tag = "MainActionBar" };
        canvas.Children.Add(actionBar);
        var labels = new[] { "▶ 一鍵開始偵測", "■ 停止全部偵測", "匯出問題回報", "收合為懸浮球" };
        var keys = new[] { "hdr_start", "hdr_stopall", "hdr_export", "hdr_float" };
        var actions = new System.Action[]
        {
            StartMonitoringAll,
            StopMonitoringAll,
            ExportReport,
            () => WindowState = WindowState.Minimized
        };
        // Each header button is as wide as its label measured in the button font, plus 36 units of
        // padding, rounded up.
        double[] widths = labels.Select(label =>
        {
            var measure = new TextBlock { Text = label, FontFamily = RoleButtonText.Family,
                FontWeight = RoleButtonText.Weight, FontSize = RoleButtonText.Size };
            measure.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            return Math.Ceiling(measure.DesiredSize.Width + 36);
        }).ToArray();
        // The button row is right-aligned to the last hotspot's right edge. For example, widths
        // 150, 150, 130 and 130 with three 8-unit gaps span 584, so if that hotspot ends at 1400
        // the first button starts at 816.
        var area = page.Hotspot(keys[keys.Length - 1]);
        double x = area[0] + area[2] - widths.Sum() - 8.0 * (keys.Length - 1);
        for (int i = 0; i < keys.Length; i++)
        {
            var hotspot = page.Hotspot(keys[i]);
            var action = MainFrameSkin.Gold(Skin.HotButton(actionBar, page, keys[i], "", actions[i]),
                x, hotspot[1], widths[i], hotspot[3], i == 0, 18, true);
            action.Style = HeaderActionStyle(action.Style);
            // Font size is scaled against each hotspot's height: a 63-high hotspot keeps 14, and a
            // 42-high one gets 21.
            action.FontSize = RoleButtonText.Size * 63.0 / hotspot[3];
            x += widths[i] + 8;
        }
        // The tagline borrows the drop page's source text layout for glyph height, weight and
        // colour, so the two pages match.
        var sourceLayout = Skin.Layout.Page("drop").Text("source");
        var tagline = new TextBlock { Text = "雙角色守望 / 自動識別 · 穩定確認 · 消失提醒",
            FontFamily = new System.Windows.Media.FontFamily("Microsoft JhengHei UI"),
            FontSize = Skin.FontSizeForGlyph(sourceLayout.GlyphH, sourceLayout.Bold) };
        tagline.FontWeight = sourceLayout.Bold ? FontWeights.Bold : FontWeights.Normal;
        tagline.Foreground = Skin.Brush(sourceLayout.Color); tagline.IsHitTestVisible = false;
        tagline.Tag = "MainHeaderTagline";
        Panel.SetZIndex(tagline, 20);
        canvas.Children.Add(tagline);
        // Re-measure after decode/cache jitter; the fixed centre, not a nearby banner edge, is the contract.
        tagline.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        Canvas.SetLeft(tagline, Math.Round(TaglineCentre.X - tagline.DesiredSize.Width / 2));
        Canvas.SetTop(tagline, Math.Round(TaglineCentre.Y - tagline.DesiredSize.Height / 2));
    }

    /// <summary>
    /// Creates one role card from settings.Characters[index], so the settings need at least two
    /// profiles. Name and job edits write straight into the profile and auto-save. Skill, Minutes,
    /// Clock and Status are created but not placed; Save, OnTick and Render still read and write
    /// them.
    /// </summary>
    private void BuildSkinCard(Canvas canvas, SkinPage page, int index, string prefix)
    {
        var card = new CharacterCard { Profile = settings.Characters[index] };
        cards[index] = card; var wrapper = MainRoleLayout.Content(index);
        var field = MainRoleLayout.Field(index, false);
        var formField = new Border { Background = Skin.Brush("#242529"),
            BorderBrush = GameTheme.Gold, BorderThickness = new Thickness(1) };
        MainRoleLayout.Place(formField, field);
        canvas.Children.Add(formField);
        card.Name = Skin.TextBox(canvas, page, prefix + "_name_box", card.Profile.Name);
        card.Name.ToolTip = "角色 ID（留白時，播報使用職業名稱）";
        card.Name.TextChanged += (_, _) => { card.Profile.Name = card.Name.Text; AutoSave(); };
        MainRoleLayout.Place(card.Name, field);
        card.Name.Padding = new Thickness(4, 0, 4, 0);
        card.Name.TextAlignment = TextAlignment.Left;
        card.Name.VerticalContentAlignment = VerticalAlignment.Center;
        card.Name.Tag = "RoleName:" + prefix;
        card.Job = Skin.Combo(canvas, page, prefix + "_class_box", new[] { "騎士","妖精","王族","法師","其他" }, card.Profile.Job);
        // A saved job that is not in the list falls back to the last choice rather than leaving no
        // selection.
        if (card.Job.SelectedIndex < 0) card.Job.SelectedItem = "其他";
        card.Job.ToolTip = "職業";
        card.Job.SelectionChanged += (_, _) => { card.Profile.Job = (string)card.Job.SelectedItem; AutoSave(); };
        MainRoleLayout.Place(card.Job, MainRoleLayout.Field(index, true));
        card.Job.Padding = new Thickness(12, 0, 30, 0);
        card.Job.VerticalContentAlignment = VerticalAlignment.Center;
        card.Job.Tag = "RoleJob:" + prefix;
        // Static A/B glyphs are separate page assets. Keep values left
        // aligned instead of reserving roughly 30px at the left slot.
        card.Job.HorizontalContentAlignment = HorizontalAlignment.Left;
        var jobItem = new Style(typeof(ComboBoxItem), card.Job.ItemContainerStyle);
        jobItem.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Left));
        card.Job.ItemContainerStyle = jobItem;
        // The binding line is moved 30 units above its hotspot and widened to the role content, so
        // long window titles trim with an ellipsis.
        card.Binding = Skin.AddText(canvas, page, prefix + "_bound", "尚未選擇視窗");
        Canvas.SetLeft(card.Binding, wrapper.X);
        Canvas.SetTop(card.Binding, Canvas.GetTop(card.Binding) - 30);
        card.Binding.Width = wrapper.Width;
        card.Binding.TextTrimming = TextTrimming.CharacterEllipsis;

        // Render shows this hint only while the card has no target.
        card.SelectionHint = new TextBlock { Text = "首次選擇遊戲視窗後，按「開始」即可。工具最小化仍持續偵測與提醒。", FontSize = 14, Foreground = Skin.Brush("#F1E2BE"), TextTrimming = TextTrimming.CharacterEllipsis, Width = wrapper.Width };
        Canvas.SetLeft(card.SelectionHint, wrapper.X);
        Canvas.SetTop(card.SelectionHint, 389);
        canvas.Children.Add(card.SelectionHint);

        // Summary row: HP, MP and the monitor status.
        var resultChips = new Grid { Width = wrapper.Width, Height = 32 };
        Canvas.SetLeft(resultChips, wrapper.X); Canvas.SetTop(resultChips, 477);
        canvas.Children.Add(resultChips);
        resultChips.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        resultChips.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        resultChips.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        card.VitalStatus = SummaryText("HP：未啟用", GameTheme.Ink);
        card.MpStatus = SummaryText("MP：未啟用", GameTheme.Ink);
        card.MonitorStatus = SummaryText("尚未開始偵測", Skin.Brush("#EFCB72"));
        resultChips.Children.Add(card.VitalStatus);
        Grid.SetColumn(card.MpStatus, 1); resultChips.Children.Add(card.MpStatus);
        Grid.SetColumn(card.MonitorStatus, 2); resultChips.Children.Add(card.MonitorStatus);

        // The alert line is not placed on the board; RenderMonitor still writes the monitor's last
        // alert into it.
        card.Alert = new TextBlock { Foreground = GameTheme.Red };

        // The service receives lambdas instead of values, so it reads the card's current target
        // and the live mute state each time rather than what was set at construction.
        card.Monitor = new AutoMonitorService(card.Profile, catalog, () => card.Target, () => AlertsMuted);
        var select = Skin.HotButton(canvas, page, prefix + "_select", "選擇視窗", () => Pick(index));
        // Unbinding stops monitoring and clears the saved title, process and region, so
        // RestoreBindings will not rebind this window on the next start once settings are saved.
        var clear = Skin.HotButton(canvas, page, prefix + "_unbind", "解除綁定", () => { StopMonitoring(card); card.Target = null; card.Profile.WindowTitle = ""; card.Profile.ProcessName = ""; card.Profile.Region = null; Render(); });
        card.StartMonitor = Skin.HotButton(canvas, page, prefix + "_start", "開始", () => StartMonitoring(card));
        card.StopMonitor = Skin.HotButton(canvas, page, prefix + "_stop", "停止", () => StopMonitoring(card));
        var settingsButton = Skin.HotButton(canvas, page, prefix + "_settings", "設定",
            () => Configure(card));
        var roleActions = new[] { select, clear, card.StartMonitor, card.StopMonitor, settingsButton };
        for (int i = 0; i < roleActions.Length; i++)
        {
            // Align the rounded gold button artwork in a consistent set.
            roleActions[i].MinHeight = 0;
            MainRoleLayout.Place(roleActions[i], MainRoleLayout.Action(index, i));
        }

        // Buff rows scroll inside the 400px role area.
        card.BuffRows = new();
        // The inner width leaves out 46 units of the role width, matching the row width
        // JudgmentRow computes, so rows fill the scroll area exactly.
        var roleScroll = Skin.FancyScroll(canvas, page, "role", card.BuffRows,
            new[] { (int)wrapper.X, 515, (int)wrapper.Width, 400 });
        roleScroll.Inner.Width = wrapper.Width - 34 - 12;
        card.ItemStatus = new();

        card.Skill = new TextBox { Text = card.Profile.Skill };
        card.Minutes = new TextBox { Text = card.Profile.Minutes.ToString() };
        card.Clock = new(); card.Status = new();
        // The monitor raises Changed when its state moves on; after shutdown begins the callback
        // is ignored.
        card.Monitor.Changed += () => { if (!closing) RenderMonitor(card); };
        RenderMonitor(card);
    }
    /// <summary>Lets the mini-game's persistent capture continue while the player changes pages.</summary>
    internal CraftingView OpenBackgroundCraft(string preferencesPath)
    {
        // The crafting view is cached under the registry's crafting feature. preferencesPath only
        // takes effect when the view is first created here; later calls return the cached view
        // whatever path they pass.
        var feature = FeatureRegistry.For(MainTab.Crafting);
        if (!featureViews.TryGetValue(feature, out var view))
        {
            view = new CraftingView(null, preferencesPath);
            featureViews.Add(feature, view);
        }
        ShowPage(view);
        return (CraftingView)view;
    }

    /// <summary>
    /// True only while that view is the page currently shown.
    /// </summary>
    internal bool IsBackgroundCraftCurrent(CraftingView view) => pageHost.Children.Contains(view);
    private void ShowFeature(IFeaturePage feature)
    {
        if (!featureViews.TryGetValue(feature, out var view))
        {
            view = feature.CreateView(); featureViews.Add(feature, view);
        }
        ShowPage(view);
    }

    public void ShowMonitorPage() => Navigate(MainTab.Monitor, null);
    /// <summary>
    /// The monitor page is shown directly. A tab with no registered feature is ignored. A non-blank
    /// query is applied only when the feature's view is a drop query view, and only after the view
    /// exists, so the first navigation also applies it.
    /// </summary>
    public void Navigate(MainTab tab, string query = null)
    {
        if (tab == MainTab.Monitor) { ShowPage(monitorPage); return; }
        var feature = FeatureRegistry.For(tab);
        if (feature is null) return;
        ShowFeature(feature);
        if (!string.IsNullOrWhiteSpace(query) && featureViews.TryGetValue(feature, out var view)
            && view is DropQueryView drop)
            drop.ApplyQuery(query);
    }
    public void StartAllFromSkin() => StartMonitoringAll();
    public void StopAllFromSkin() => StopMonitoringAll();
    public void ExportFromSkin() => ExportReport();
    public void FloatFromSkin() => WindowState = WindowState.Minimized;
    public void CheckUpdatesFromSkin() => OpenUpdatePanel();
    public UserGuideWindow OpenUserGuideWindow => userGuideWindow;

    /// <summary>
    /// Keeps at most one guide window: a second request restores and activates it. The window is
    /// only shown once the main window is loaded. The ReferenceEquals check stops an older window's
    /// Closed event from clearing a newer one.
    /// </summary>
    public void OpenUserGuide()
    {
        if (closing) return;
        if (userGuideWindow is not null)
        {
            if (userGuideWindow.WindowState == WindowState.Minimized)
                userGuideWindow.WindowState = WindowState.Normal;
            userGuideWindow.Activate();
            return;
        }
        userGuideWindow = new UserGuideWindow(this);
        var opened = userGuideWindow;
        opened.Closed += (_, _) =>
        {
            if (ReferenceEquals(userGuideWindow, opened)) userGuideWindow = null;
        };
        if (IsLoaded) opened.Show();
    }
    public GuildEmblemAdWindow OpenGuildEmblemAdWindow => guildEmblemAdWindow;

    /// <summary>
    /// Same single-instance pattern as the guide. The field is set only after construction
    /// succeeds, and a constructor failure becomes a message box instead of an exception.
    /// </summary>
    public void OpenGuildEmblemAd()
    {
        if (closing) return;
        if (guildEmblemAdWindow is not null)
        {
            if (guildEmblemAdWindow.WindowState == WindowState.Minimized)
                guildEmblemAdWindow.WindowState = WindowState.Normal;
            guildEmblemAdWindow.Activate();
            return;
        }
        try
        {
            var opened = new GuildEmblemAdWindow(this);
            guildEmblemAdWindow = opened;
            opened.Closed += (_, _) =>
            {
                if (ReferenceEquals(guildEmblemAdWindow, opened)) guildEmblemAdWindow = null;
            };
            if (IsLoaded) opened.Show();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "無法開啟盟徽設計廣告：" + ex.Message, "盟徽設計｜廣告");
        }
    }
    /// <summary>
    /// One page at a time. Removing a cached view from the host does not discard it, so it comes
    /// back with its state intact.
    /// </summary>
    private void ShowPage(FrameworkElement view) { pageHost.Children.Clear(); pageHost.Children.Add(view); }

    /// <summary>
    /// Opens or restores the single update window, wiring in callbacks for: check, apply (passed
    /// twice), open folder, an "update applicable" test, folder status, and "package already
    /// downloaded". In preview the applicable test only asks whether a download link exists.
    /// Opening the panel also starts a check; RunUpdateCheck ignores that while a check is already
    /// running or in preview.
    /// </summary>
    public void OpenUpdatePanel()
    {
        if (closing) return;
        if (updateWindow is not null)
        {
            if (updateWindow.WindowState == WindowState.Minimized) updateWindow.WindowState = WindowState.Normal;
            updateWindow.Activate();
            return;
        }
        updateWindow = new UpdateWindow(this, update, () => RunUpdateCheck(), () => OpenUpdates(), () => OpenUpdateFolder(), () =>
            renderMockupMode ? DownloadLink() is not null : DirectUpdater.Available(update.Release) is not null,
            () => UpdateFolderState(),
            () => OpenUpdates(), () =>
            {
                var manifest = renderMockupMode ? null : DirectUpdater.Available(update.Release);
                return manifest is not null && File.Exists(DirectUpdater.PackagePath(manifest));
            });
        UpdateWindow opened = updateWindow;
        opened.Closed += (_, _) =>
        {
            if (ReferenceEquals(updateWindow, opened)) updateWindow = null;
        };
        if (IsLoaded) opened.Show();
        RunUpdateCheck();
    }

    /// <summary>Test seam: the testing landing bar owns one inspectable update window.</summary>
    public UpdateWindow OpenUpdateWindow => updateWindow;
    public UpdateStatus CurrentUpdate => update;
    public string MockupOpenedUpdateLink { get; private set; }
    public bool MockupOpenedUpdateFolder { get; private set; }
    /// <summary>
    /// Does nothing outside preview mode, so tests cannot inject update results into a live window.
    /// </summary>
    public void ApplyUpdateResultForPreview(UpdateStatus status)
    {
        // Screenshot/tests only: supplies a deterministic state without network.
        if (renderMockupMode) SetUpdate(status);
    }
    public static MainWindow CreatePreview()
    {
        return new MainWindow(MockupSettings(), true);
    }

    /// <summary>
    /// The status is stored even during shutdown; only the button tooltip and the open update
    /// window are skipped.
    /// </summary>
    private void SetUpdate(UpdateStatus status)
    {
        update = status;
        if (closing) return;
        checkUpdateButton.ToolTip = "目前版本 v" + AppVersion.Current + " · " + status.StateText;
        if (updateWindow is not null) updateWindow.Display(status);
    }

    /// <summary>
    /// async void, so every failure must be caught here; errors become a Failed status. An already
    /// staged, verified package wins over the network. Without a manifest URL file the status is
    /// NotConfigured; otherwise the remote manifest is fetched and compared with the current
    /// version. checkingUpdate blocks overlapping checks.
    /// </summary>
    private async void RunUpdateCheck()
    {
        if (checkingUpdate || closing || renderMockupMode) return;
        checkingUpdate = true;
        SetUpdate(update.Checking());
        UpdateStatus result;
        try
        {
            var link = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "catalog", "update-manifest-url.txt");
            var url = File.Exists(link) ? File.ReadAllText(link).Trim() : "";
            var verified = DirectUpdater.Available(null);
            if (verified is not null)
                result = UpdateStatus.From(verified, UpdateChecker.Current);
            else if (url.Length == 0)
                result = UpdateStatus.NotConfigured;
            else
                result = UpdateStatus.From(await UpdateChecker.Fetch(url), UpdateChecker.Current);
        }
        catch (Exception ex) { result = UpdateStatus.Failed(ex.Message); }
        checkingUpdate = false;
        SetUpdate(result);
    }
    /// <summary>
    /// The release's own download URL is preferred, then the configured link file. The result is
    /// normalised through UpdateChecker.LinkUri. An empty URL or any failure returns null.
    /// </summary>
    private string DownloadLink()
    {
        try
        {
            var link = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "catalog", "update-url.txt");
            var url = update.Release is not null ? update.Release.DownloadUrl : (File.Exists(link) ? File.ReadAllText(link).Trim() : "");
            return string.IsNullOrEmpty(url) ? null : UpdateChecker.LinkUri(url).AbsoluteUri;
        }
        catch { return null; }
    }
    private string UpdateFolderState()
    {
        try
        {
            if (!Directory.Exists(UpdateWindow.UpdateFolder))
                return "更新資料夾尚未建立（目前沒有檔案）";
            // The count includes files and subfolders alike.
            int count = Directory.GetFileSystemEntries(UpdateWindow.UpdateFolder).Length;
            // The folder is Explorer's concern; deliberately do not promise exact filenames.
            return count == 0 ? "更新資料夾目前沒有檔案" : "更新資料夾有 " + count + " 個項目";
        }
        catch (Exception ex) { return "無法讀取更新資料夾：" + ex.Message; }
    }
    /// <summary>
    /// In preview it only records that the folder was requested. Otherwise it creates the folder if
    /// needed, opens it through the shell, and reports its new state. Failures come back as text
    /// instead of exceptions.
    /// </summary>
    private string OpenUpdateFolder()
    {
        if (renderMockupMode)
        {
            MockupOpenedUpdateFolder = true;
            return "更新資料夾：" + UpdateWindow.UpdateFolder + "（預覽不開啟）";
        }
        try
        {
            Directory.CreateDirectory(UpdateWindow.UpdateFolder);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(UpdateWindow.UpdateFolder)
            { UseShellExecute = true });
            return UpdateFolderState();
        }
        catch (Exception ex) { return "無法開啟更新資料夾：" + ex.Message; }
    }

    /// <summary>
    /// True when another process with this program's name runs in the same session; other users'
    /// sessions are ignored. Each Process object is disposed through using.
    /// </summary>
    private bool OtherToolboxInstances()
    {
        // Another windowed instance in this session may still hold settings open.
        int currentSession;
        using (var current = System.Diagnostics.Process.GetCurrentProcess())
            currentSession = current.SessionId;
        foreach (var other in System.Diagnostics.Process.GetProcessesByName("LineageStatusMonitor"))
            using (other)
            {
                try
                {
                    if (other.Id != Environment.ProcessId && other.SessionId == currentSession) return true;
                }
                catch (InvalidOperationException)
                {
                    // The process exited between enumeration and inspection.
                }
            }
        return false;
    }

    /// <summary>
    /// Applies a staged update in order: refuse while blocked (another instance, other visible
    /// owned windows, or no verified package), download and stage, re-check other instances, save
    /// settings, launch the replacement, commit. Only then does it close with updateRestarting set.
    /// The main window is disabled throughout and re-enabled unless it is closing.
    /// </summary>
    private async void OpenUpdates()
    {
        // A preview must never download or mutate.
        if (renderMockupMode) { MockupOpenedUpdateLink = DownloadLink(); return; }
        var window = updateWindow;
        if (window is null || window.OperationRunning) return;
        if (OtherToolboxInstances())
        {
            window.SetOperation("另有工具箱視窗開啟，請先儲存並關閉其它版本，再直接更新。", false);
            return;
        }
        // Any visible owned window other than the update window blocks the switch, because it may
        // hold unsaved edits.
        if (OwnedWindows.Cast<Window>().Any(w =>
            !ReferenceEquals(w, window) && w.IsVisible))
        {
            window.SetOperation("請先儲存並關閉其它設定視窗，再更新。", false);
            return;
        }

        var manifest = DirectUpdater.Available(update.Release);
        if (manifest is null)
        {
            window.SetOperation("目前沒有可直接套用且完整性資料齊全的更新包。", false);
            return;
        }

        // Closing the update window cancels the download or launch. Progress messages after
        // cancellation are dropped so a closed window is not written to.
        using var cancellation = new System.Threading.CancellationTokenSource();
        EventHandler closed = (_, _) => cancellation.Cancel();
        window.Closed += closed;
        try
        {
            window.SetOperation("正在準備更新…", true);
            IsEnabled = false;
            var progress = new Progress<string>(message =>
            {
                if (!cancellation.IsCancellationRequested) window.SetOperation(message, true);
            });

            string installed = await DirectUpdater.DownloadAndStage(manifest, progress, cancellation.Token);
            // A new instance may have started during the download, so the check is repeated before
            // anything is switched.
            cancellation.Token.ThrowIfCancellationRequested();
            if (OtherToolboxInstances())
            {
                window.SetOperation("更新已準備完成；另有工具箱視窗開啟，請先儲存並關閉其它版本後重試。", false);
                return;
            }
            // Settings are written before the version switch. If the save fails, no replacement is
            // launched.
            if (!Save(false))
            {
                window.SetOperation("設定尚未儲存，沒有切換版本；請先處理儲存問題。", false);
                return;
            }

            // If the replacement has already exited, the thrown exception leaves switched false.
            // The finally block then has nothing to kill, and the outer catch shows the message.
            using var replacement = await DirectUpdater.Launch(installed, progress, cancellation.Token);
            bool switched = false;
            try
            {
                cancellation.Token.ThrowIfCancellationRequested();
                if (replacement.HasExited) throw new InvalidOperationException("新版已結束，原版本仍保留。");
                DirectUpdater.Commit(installed, null, null);
                switched = true;
            }
            finally
            {
                // Any failure before commit kills the replacement's whole process tree and waits
                // up to 5 s, so two versions never stay running. Errors during cleanup are
                // ignored.
                if (!switched)
                {
                    try
                    {
                        if (!replacement.HasExited)
                        {
                            replacement.Kill(entireProcessTree: true);
                            replacement.WaitForExit(5000);
                        }
                    }
                    catch { }
                }
            }

            // The handler is detached before Close, so shutting the owned update window during
            // shutdown does not fire the cancellation. Detaching it again in finally is harmless.
            window.Closed -= closed;
            updateRestarting = true;
            Close();
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            if (!cancellation.IsCancellationRequested) window.SetOperation("更新未套用：" + ex.Message, false);
        }
        finally
        {
            window.Closed -= closed;
            if (!closing && !updateRestarting) IsEnabled = true;
        }
    }

    /// <summary>
    /// Small builders used by the flow-layout card: wrapped text, a padded button that runs an
    /// action on click, and a padded text box that treats null as empty.
    /// </summary>
    private static TextBlock Text(string value, double size, System.Windows.Media.Brush color) => new()
    { Text = value, FontSize = size, Foreground = color, Margin = new Thickness(0, 5, 0, 5), TextWrapping = TextWrapping.Wrap };
    private static Button Button(string value, Action action)
    { var b = new Button { Content = value, Padding = new Thickness(13, 8, 13, 8), Margin = new Thickness(0, 5, 8, 5) }; b.Click += (_, _) => action(); return b; }
    private static TextBox Input(string value) => new() { Text = value ?? "", Padding = new Thickness(8), Margin = new Thickness(0, 2, 0, 7) };
    /// <summary>
    /// Builds a role card in a stacked flow layout instead of on the skin canvas. It uses the same
    /// card fields, monitor wiring and unbind behaviour, and also gives a visible expander for the
    /// manual countdown. Like BuildSkinCard, it overwrites cards[i].
    /// </summary>
    private FrameworkElement BuildCard(int i)
    {
        var card = new CharacterCard { Profile = settings.Characters[i] };
        cards[i] = card;
        var stack = new StackPanel { Margin = new Thickness(12) };
        var panel = GameTheme.Frame(stack);
        panel.Margin = new Thickness(i == 0 ? 0 : 8, 0, i == 0 ? 8 : 0, 0);
        var heading = Text(i == 0 ? "◇  角 色 A" : "◇  角 色 B", 20, GameTheme.Gold);
        heading.FontFamily = new System.Windows.Media.FontFamily("Noto Serif TC, Microsoft JhengHei UI");
        heading.HorizontalAlignment = HorizontalAlignment.Center;
        heading.FontWeight = FontWeights.Medium;
        heading.FontSize = 22;
        heading.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(177, 146, 96));
        stack.Children.Add(heading);
        stack.Children.Add(new Border { Height = 2, Background = (System.Windows.Media.Brush)Application.Current.FindResource("Metal"), Margin = new Thickness(0, 4, 0, 12) });

        var top = new Grid();
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star) });
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
        stack.Children.Add(top);
        card.Name = Input(card.Profile.Name); card.Name.ToolTip = "角色 ID（留白時，播報使用職業名稱）"; card.Name.Margin = new Thickness(0, 2, 8, 7); top.Children.Add(card.Name);
        card.Job = new ComboBox { ItemsSource = new[] { "騎士", "妖精", "王族", "法師", "其他" }, SelectedItem = card.Profile.Job, Padding = new Thickness(6) };
        if (card.Job.SelectedIndex < 0) card.Job.SelectedItem = "其他";
        card.Job.ToolTip = "職業"; card.Job.Margin = new Thickness(0, 2, 0, 7); Grid.SetColumn(card.Job, 1); top.Children.Add(card.Job);
        card.Binding = Text("尚未選擇視窗", 12, GameTheme.Muted); card.Binding.Height = 36; card.Binding.TextTrimming = TextTrimming.CharacterEllipsis; stack.Children.Add(card.Binding);
        var actions = new UniformGrid { Rows = 1, Columns = 5 };
        actions.Children.Add(Button("選擇視窗", () => Pick(i))); actions.Children.Add(Button("解除綁定", () => { StopMonitoring(card); card.Target = null; card.Profile.WindowTitle = ""; card.Profile.ProcessName = ""; card.Profile.Region = null; Render(); }));
        stack.Children.Add(actions);
        card.Monitor = new AutoMonitorService(card.Profile, catalog, () => card.Target, () => AlertsMuted);
        card.StartMonitor = Button("開始", () => StartMonitoring(card)); card.StartMonitor.ToolTip = "開始此角色偵測"; actions.Children.Add(card.StartMonitor);
        card.StopMonitor = Button("停止", () => StopMonitoring(card)); card.StopMonitor.ToolTip = "停止此角色偵測"; actions.Children.Add(card.StopMonitor);
        var settingsButton = Button("設定", () => Configure(card)); settingsButton.ToolTip = "監控／門檻設定"; actions.Children.Add(settingsButton);
        foreach (Button b in actions.Children) { b.Padding = new Thickness(1, 7, 1, 7); b.Margin = new Thickness(2, 5, 2, 5); b.FontSize = 11; b.Height = 38; }
        card.VitalStatus = Text("HP／MP 提醒未啟用", 13, GameTheme.Ink); stack.Children.Add(card.VitalStatus);
        card.MonitorStatus = Text("尚未開始偵測", 14, GameTheme.Gold); stack.Children.Add(card.MonitorStatus);
        // Keep several monitored skills and diagnostic rows reachable inside the card.
        card.BuffRows = new();
        var rowScroll = new ScrollViewer { Content = card.BuffRows, MaxHeight = 260,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        stack.Children.Add(rowScroll);
        card.Alert = Text("", 12, GameTheme.Red); stack.Children.Add(card.Alert);
        card.ItemStatus = Text("物品提醒未啟用", 12, GameTheme.Muted);
        stack.Children.Add(card.ItemStatus);
        card.Monitor.Changed += () => { if (!closing) RenderMonitor(card); };
        RenderMonitor(card);
        var reminders = new StackPanel();
        var expander = new Expander { Foreground = GameTheme.Ink, Header = "獨立倒數提醒（選用）", Content = reminders, Margin = new Thickness(0, 12, 0, 0) };
        stack.Children.Add(expander);
        reminders.Children.Add(Text("手動確認施法後計時；與自動偵測分開運作。", 12, GameTheme.Muted));
        reminders.Children.Add(Text("主倒數技能（手動確認）", 12, GameTheme.Muted));
        card.Skill = Input(card.Profile.Skill); reminders.Children.Add(card.Skill);
        // Unlike the skin card, this layout places the skill and minutes boxes visibly, so the
        // user edits them directly and Save copies them into the profile.
        var minutes = new StackPanel { Orientation = Orientation.Horizontal }; minutes.Children.Add(Text("持續分鐘", 13, Ink)); card.Minutes = Input(card.Profile.Minutes.ToString()); card.Minutes.Width = 70; card.Minutes.Margin = new Thickness(12, 0, 0, 0); minutes.Children.Add(card.Minutes); reminders.Children.Add(minutes);
        card.Clock = Text("— — : — —", 40, GameTheme.Gold); card.Clock.FontFamily = new System.Windows.Media.FontFamily("Georgia"); card.Clock.HorizontalAlignment = HorizontalAlignment.Center;
        reminders.Children.Add(new Border { Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(13,17,14)), BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(94,78,47)), BorderThickness = new Thickness(1), Margin = new Thickness(0,10,0,3), Padding = new Thickness(6), Child = card.Clock });
        card.Status = Text("等待手動開始", 13, Ink); reminders.Children.Add(card.Status);
        var countdownActions = new WrapPanel();
        // Recasting validates the minutes and cancels speech still queued for this timer, then
        // restarts it in seconds: 20 minutes starts 1200.
        countdownActions.Children.Add(Button("已施法／重新倒數", () => { if (ValidateMinutes(card, out var n)) { SpeechAlerts.CancelOwner(card.Timer); card.Timer.Start(n * 60); } Render(); }));
        countdownActions.Children.Add(Button("停止", () => { SpeechAlerts.CancelOwner(card.Timer); card.Timer.Stop(); Render(); }));
        reminders.Children.Add(countdownActions);
        return panel;
    }
    /// <summary>
    /// Accepts whole minutes from 1 to 240 inclusive. "0", "241" and "abc" show a message box and
    /// return false, which also makes Save fail.
    /// </summary>
    private bool ValidateMinutes(CharacterCard c, out int value)
    {
        if (int.TryParse(c.Minutes.Text, out value) && value is >= 1 and <= 240) return true;
        MessageBox.Show(this, "倒數時間請輸入 1～240 的整數分鐘。", "時間設定");
        return false;
    }

    /// <summary>
    /// Skipped while compact; the restore branch of StateChanged calls it again to catch up.
    /// </summary>
    private void RefreshSpeechStatus()
    {
        if (!closing && !CompactMode)
            speechStatus.Text = SpeechAlerts.Status;
    }

    /// <summary>
    /// Also empties the pause list and bumps pauseVersion, so a resume that is mid-await will not
    /// restart anything.
    /// </summary>
    private void StopMonitoringAll()
    {
        SpeechAlerts.CancelAll();
        paused.Clear();
        pauseVersion++;
        foreach (var c in cards) StopMonitoring(c);
        notice.Text = "已要求停止全部偵測。";
    }

    /// <summary>
    /// Called from the floating window. It is ignored before load or during shutdown, and it hides
    /// the floating window before restoring.
    /// </summary>
    private void RestoreMain(bool maximize)
    {
        if (closing || !IsLoaded) return;
        floating?.Hide();
        WindowState = maximize ? WindowState.Maximized : WindowState.Normal;
        Show(); Activate();
    }

    /// <summary>
    /// Elapsed time is the longest among running, non-stopping monitors, floored to whole seconds.
    /// Under an hour it reads mm:ss (125 s gives "02:05"); from an hour it reads h:mm (3725 s gives
    /// "1:02"). The state is uncertain when any running monitor's message starts with the "cannot
    /// determine" text. The detail lists every card's name and message.
    /// </summary>
    private FloatingStatus GetFloatingStatus()
    {
        var running = cards.Where(c => c.Monitor.IsRunning && !c.Monitor.IsStopping).ToList();
        bool uncertain = running.Any(c => c.Monitor.Message.StartsWith("無法判定"));
        var elapsed = TimeSpan.FromSeconds(Math.Floor(
            running.Count > 0 ? running.Max(c => c.Monitor.Elapsed.TotalSeconds) : 0));
        string time = elapsed.TotalHours >= 1
            ? ((int)elapsed.TotalHours) + ":" + elapsed.Minutes.ToString("00")
            : elapsed.Minutes.ToString("00") + ":" + elapsed.Seconds.ToString("00");
        return new FloatingStatus
        {
            Active = running.Count > 0, Paused = paused.Count > 0, Uncertain = uncertain,
            Label = running.Count > 0 ? time : (paused.Count > 0 ? "暫停" : "停止"),
            Detail = "監控經過時間（不是 Buff 剩餘時間）"
                + (elapsed.TotalHours >= 1 ? " · 時:分" : " · 分:秒")
                + "\n"
                + string.Join("\n", cards.Select(c => c.Name.Text + "：" + c.Monitor.Message))
        };
    }

    /// <summary>
    /// Two phases. Pausing records the running cards, bumps the version and stops them; if nothing
    /// is running or paused, it starts all instead. Resuming remembers the version and each card's
    /// target, then awaits a full stop. It gives up if the window is closing or the version has
    /// changed. It restarts only cards whose target reference is unchanged and still matches a live
    /// window. pauseBusy blocks re-entry during the await.
    /// </summary>
    private async void TogglePause()
    {
        if (pauseBusy) return;
        if (paused.Count == 0)
        {
            var targets = cards.Where(c => c.Monitor.IsRunning && !c.Monitor.IsStopping).ToList();
            if (targets.Count == 0) { StartMonitoringAll(); return; }
            paused.AddRange(targets);
            pauseVersion++;
            foreach (var c in targets) StopMonitoring(c);
            notice.Text = "已暫停偵測；懸浮球可繼續。";
            return;
        }

        pauseBusy = true;
        int version = pauseVersion;
        var resumeTargets = paused.ToArray();
        var targetWindows = resumeTargets.Select(c => c.Target).ToArray();
        try
        {
            // Only explicit user actions (stop-all/rebind/new monitoring intent)
            // invalidate a pause.
            await Task.WhenAll(resumeTargets.Select(c => c.Monitor.StopAsync()));
            if (closing || version != pauseVersion) return;
            // The list is cleared before restarting, so a card that fails to restart does not stay
            // in the paused state.
            paused.Clear();
            for (int i = 0; i < resumeTargets.Length; i++)
            {
                var c = resumeTargets[i];
                if (ReferenceEquals(c.Target, targetWindows[i]) && Windows.Matches(c.Target))
                    try { c.Monitor.Start(); }
                    catch (Exception ex) { notice.Text = "無法繼續偵測：" + ex.Message; }
            }
        }
        catch (Exception ex)
        {
            if (!closing) notice.Text = "無法繼續偵測：" + ex.Message;
        }
        finally { pauseBusy = false; }
    }

    // Product choice: rebinding means monitoring starts only after the user
    // explicitly presses Start again for the replacement window.
    private void StopMonitoring(CharacterCard c) { c.StopVersion++; c.Monitor.Stop(); }
    /// <summary>
    /// Starting clears any pause and refuses while settings are being applied. It saves first;
    /// because Save validates the minutes, an invalid field blocks the start. A start exception is
    /// shown both on the card and in the notice.
    /// </summary>
    private void StartMonitoring(CharacterCard c)
    {
        paused.Clear(); pauseVersion++;
        if (c.ApplyingSettings) { notice.Text = "正在套用設定，請稍候。"; return; }
        if (!Save(false)) return;
        try { c.Monitor.Start(); notice.Text = "已開始監控，可最小化工具；請保持遊戲狀態列可見。"; }
        catch (Exception ex) { c.MonitorStatus.Text = ex.Message; notice.Text = ex.Message; }
    }
    /// <summary>
    /// Only cards with a target are started. Cards applying settings or failing to start add a line
    /// each. For example, one start and one busy card give the "1 role" message followed by the
    /// busy role's line.
    /// </summary>
    private void StartMonitoringAll()
    {
        paused.Clear(); pauseVersion++;
        if (!Save(false)) return;
        int count = 0; List<string> errors = new();
        foreach (var c in cards)
            if (c.ApplyingSettings) errors.Add(c.Name.Text + "：正在套用設定");
            else if (c.Target is not null)
                try { c.Monitor.Start(); count++; }
                catch (Exception ex) { c.MonitorStatus.Text = ex.Message; errors.Add(c.Name.Text + "：" + ex.Message); }
        notice.Text = (count > 0 ? "已監控 " + count + " 個角色，可最小化工具。" : "尚未開始；請先選擇遊戲視窗。") + (errors.Count > 0 ? "\n" + string.Join("\n", errors) : "");
    }

    // Test seam: one reusable, inspectable report window. Do not create parallel
    // copies of this dialog from individual feature pages.
    public Window OpenReportWindow { get; private set; }
    private void ExportReport() => OpenProblemReport(this);
    /// <summary>
    /// Keeps one report dialog; a second request activates it. The owner is set only if loaded. The
    /// dialog runs modally, except an unloaded preview is built but not shown, so tests are not
    /// blocked.
    /// </summary>
    private void OpenProblemReport(Window owner, string category = null)
    {
        if (OpenReportWindow is not null)
        {
            OpenReportWindow.Activate();
            return;
        }
        var dialog = CreateExportDialog(category);
        if (owner is not null && owner.IsLoaded) dialog.Owner = owner;
        OpenReportWindow = dialog;
        dialog.Closed += (_, _) =>
        {
            if (ReferenceEquals(OpenReportWindow, dialog))
                OpenReportWindow = null;
        };
        // ShowDialog owns WPF parent/modality; an unloaded preview does not block.
        if (!renderMockupMode || IsLoaded)
            dialog.ShowDialog();
    }

    // Test seam: returns the built dialog without blocking. Production callers
    // use OpenProblemReport's modal ShowDialog path.
    public Window CreateExportDialog(string category = null)
    {
        var workArea = IsLoaded ? AvailableWorkArea : SystemParameters.WorkArea;
        return new ProblemReportWindow(this, workArea, () =>
        {
            foreach (var card in cards) card.Monitor.RecordDiagnostic("export_snapshot");
            return new DiagnosticReport
            {
                CreatedUtc = DateTime.UtcNow.ToString("o"),
                OperatingSystem = Environment.OSVersion.VersionString,
                Roles = cards.Select(card => card.Monitor.History.Snapshot()).ToArray()
            };
        }, category, renderMockupMode ? new ReportSubmitter(null) : null);
    }
    /// <summary>
    /// Voice settings change only on OK. The old object is kept so a failed save restores it, and
    /// SpeechAlerts is reconfigured only after a successful save.
    /// </summary>
    private void ConfigureVoice(Window owner = null)
    {
        var dialog = new VoiceSettingsWindow(owner ?? this, settings.Voice, catalog);
        if (dialog.ShowDialog() != true) return;
        var old = settings.Voice;
        settings.Voice = dialog.Result;
        if (Save(false))
            SpeechAlerts.Configure(settings.Voice);
        else
            settings.Voice = old;
    }
    /// <summary>
    /// Applies item-bar settings with the same stop, apply, save or roll back, conditional restart
    /// sequence as ConfigureMonitor, limited to item rules, region and page-switch speech.
    /// </summary>
    private async void ConfigureItems(CharacterCard c)
    {
        if (c.ApplyingSettings) return;
        var dialog = new ItemSettingsWindow(this, c.Profile, c.Target);
        if (dialog.ShowDialog() != true) return;
        c.ApplyingSettings = true;
        bool restart = c.Monitor.IsRunning && !c.Monitor.IsStopping;
        var target = c.Target;
        int version = c.StopVersion;
        var oldRules = c.Profile.ItemSlots;
        var oldRegion = c.Profile.ItemBarRegion;
        var oldPageSpeech = c.Profile.PageSwitchSpeechEnabled;
        try
        {
            await c.Monitor.StopAsync();
            if (closing) return;
            c.Profile.PageSwitchSpeechEnabled = dialog.PageSwitchSpeechEnabled;
            c.Profile.ItemSlots = dialog.Rules;
            c.Profile.ItemBarRegion = dialog.Region;
            if (!Save(false))
            {
                c.Profile.ItemSlots = oldRules;
                c.Profile.ItemBarRegion = oldRegion;
                c.Profile.PageSwitchSpeechEnabled = oldPageSpeech;
            }
            if (restart && version == c.StopVersion && ReferenceEquals(target, c.Target) && Windows.Matches(target))
                c.Monitor.Start();
        }
        catch (Exception ex) { notice.Text = "物品設定未能啟動：" + ex.Message; }
        finally { c.ApplyingSettings = false; if (!closing) RenderMonitor(c); }
    }
    private void Configure(CharacterCard c) => ConfigureMonitor(c);
    /// <summary>
    /// Builds the system page shown inside the role settings dialog. Mute and topmost apply and
    /// save at once and are mirrored into the hidden checkboxes, because AlertsMuted and Save read
    /// those. The preview button speaks three aliased skill names for this role. The countdown
    /// section edits the role's manual timer.
    /// </summary>
    private FrameworkElement BuildSystemSettingsPage(Window dialog, CharacterCard c)
    {
        var root = new Grid();
        var mutedCheck = SettingsCheck("提醒靜音", "label-mute", settings.Muted);
        mutedCheck.ToolTip = "立即套用與保存；取消設定不會撤回。";
        SettingsSkin.CheckArt(mutedCheck, "check-system-mute-off", "check-system-mute-on",
            130, 226, 178, 227, 100, 216);
        // Muting also cancels all queued speech, so nothing already queued is still spoken.
        mutedCheck.Checked += (_, _) => { settings.Muted = true; mute.IsChecked = true; SpeechAlerts.CancelAll(); AutoSave(); };
        mutedCheck.Unchecked += (_, _) => { settings.Muted = false; mute.IsChecked = false; AutoSave(); };
        root.Children.Add(mutedCheck);
        var topmostCheck = SettingsCheck("視窗置頂", "label-topmost", settings.Topmost);
        topmostCheck.ToolTip = "立即套用與保存；取消設定不會撤回。";
        SettingsSkin.CheckArt(topmostCheck, "check-system-topmost-off", "check-system-topmost-on",
            129, 279, 178, 284, 100, 216);
        topmostCheck.Checked += (_, _) => { settings.Topmost = true; Topmost = true; top.IsChecked = true; AutoSave(); };
        topmostCheck.Unchecked += (_, _) => { settings.Topmost = false; Topmost = false; top.IsChecked = false; AutoSave(); };
        root.Children.Add(topmostCheck);
        var voice = SettingsRowButton("語音 / 法術編寫", "voice", () => ConfigureVoice(dialog));
        voice.ToolTip = "選擇實際聲線與編輯播報名稱";
        SettingsPlace(root, voice, 28, 108);
        // Preview owns its own status; role-alert preview remains a generic skill preview.
        Button skillPreview = null;
        skillPreview = SettingsRowButton("試聽技能播報", "preview", () =>
        {
            if (SpeechAlerts.IsBusy(this)) return;
            // Muted alerts or a disabled skill rule swap the lettering for plain text explaining
            // why nothing plays.
            if (AlertsMuted || SpeechAlerts.Options.Rule("skill").Enabled == false)
            {
                skillPreview.ContentTemplate = null;
                skillPreview.Content = "目前已靜音或技能語音已關閉";
                return;
            }
            // Preview only; it never starts/stops a monitor, timer, or stream.
            SpeechAlerts.Say(this, "preview",
                SpeechAlerts.WithCharacter(c.Profile.AnnouncementName,
                    SpeechAlerts.Options.Alias("41", "體魄強健術") + "失效。" +
                    SpeechAlerts.Options.Alias("25", "通暢氣脈術") + "失效。" +
                    SpeechAlerts.Options.Alias("154", "舞躍之火") + "失效。"),
                () => !closing && !AlertsMuted && SpeechAlerts.Options.Rule("skill").Enabled != false, 1, null);
        });
        skillPreview.Name = "RoleSkillPreview";
        SettingsPlace(root, skillPreview, 28, 186);
        SettingsStretch(skillPreview, 32);
        // The original lettering template is kept so refreshPreview can restore the artwork after
        // showing busy or failure text.
        var previewLettering = skillPreview.ContentTemplate;
        // Follows the static speech status while the dialog is visible: disabled while busy, a
        // plain-text prompt while preparing or playing, and a retry label after a failure. The
        // subscription is removed when the dialog closes.
        Action refreshPreview = () =>
        {
            if (!dialog.IsVisible) return;
            bool busy = SpeechAlerts.IsBusy(this);
            bool failed = SpeechAlerts.Status.Contains("失敗");
            skillPreview.IsEnabled = !busy;
            skillPreview.ContentTemplate = busy || failed ? null : previewLettering;
            skillPreview.Content = busy
                ? (SpeechAlerts.Status.Contains("準備") ? "正在準備語音，請稍候…" : "正在試聽技能播報…")
                : failed ? "試聽未完成，按此重試" : "試聽技能播報";
            skillPreview.ToolTip = SpeechAlerts.Status;
        };
        SpeechAlerts.StatusChanged += refreshPreview;
        dialog.Closed += (_, _) => SpeechAlerts.StatusChanged -= refreshPreview;

        var reminders = new DesignFlowPanel();
        reminders.Children.Add(SettingsSkin.Adaptive("label-countdown-desc", "手動確認施法後計時；與自動偵測分開運作。", 22, 4, 22, SettingsSkin.White));
        // Offers catalog skills with a positive duration plus the current skill, blanks dropped
        // and duplicates removed. A custom skill name therefore stays selectable even if it is not
        // in the catalog.
        var names = catalog.Where(entry => entry.Duration > 0).Select(entry => entry.Name)
            .Concat(new[] { c.Profile.Skill })
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Distinct().ToArray();
        var skill = new ComboBox { ItemsSource = names, SelectedItem = c.Profile.Skill, Height = 56, FontSize = 24,
            Padding = new Thickness(29, 0, 50, 0) };
        skill.SelectionChanged += (_, _) => { if (skill.SelectedItem is null) return;
            c.Profile.Skill = (string)skill.SelectedItem; c.Skill.Text = c.Profile.Skill; AutoSave(); };
        SettingsPlace(reminders, skill, 28, 50);
        SettingsStretch(skill, 36);
        reminders.Children.Add(SettingsSkin.Lettering("label-minutes", "持續分鐘", 25, 139));
        var minutes = new TextBox { Text = c.Profile.Minutes.ToString(), Width = 127, Height = 55, FontSize = 24,
            Padding = new Thickness(13, 0, 4, 0) };
        SettingsPlace(reminders, minutes, 165, 124);
        // Only values from 1 to 240 update the profile. The hidden Minutes box is kept in step, so
        // Save's validation sees the same valid number.
        minutes.TextChanged += (_, _) => { if (int.TryParse(minutes.Text, out var value) && value is >= 1 and <= 240) { c.Profile.Minutes = value; c.Minutes.Text = minutes.Text; AutoSave(); } };
        SettingsPlace(reminders, SettingsRowButton("已施法／重新倒數", "recast", () =>
        {
            if (int.TryParse(minutes.Text, out var value) && value is >= 1 and <= 240)
            {
                SpeechAlerts.CancelOwner(c.Timer);
                c.Timer.Start(value * 60);
                Render();
            }
        }), 28, 192);
        SettingsPlace(reminders, SettingsRowButton("停止倒數", "stop", () => { SpeechAlerts.CancelOwner(c.Timer); c.Timer.Stop(); Render(); }), 28, 270);

        // Both sections share the fixed content frame in proportional rows.
        var settingsStack = new Grid();
        // The two sections share the height in a 379:450 ratio.
        settingsStack.RowDefinitions.Add(new RowDefinition { Height = new GridLength(379, GridUnitType.Star) });
        settingsStack.RowDefinitions.Add(new RowDefinition { Height = new GridLength(450, GridUnitType.Star) });
        settingsStack.Children.Add(SettingsTheme.Section("介面與音效設定",
            SettingsTheme.Scroll(root), new Thickness(50, 83, 42, 31)));
        var reminderFrame = SettingsTheme.Section("獨立倒數提醒", SettingsTheme.Scroll(reminders),
            new Thickness(50, 80, 42, 29));
        // The reminder frame overlaps the section above by 4 units and is drawn on top of it.
        reminderFrame.Margin = new Thickness(0, -4, 0, 0);
        Grid.SetRow(reminderFrame, 1);
        Panel.SetZIndex(reminderFrame, 1);
        settingsStack.Children.Add(reminderFrame);
        return settingsStack;
    }
    /// <summary>
    /// Places a child at absolute x,y through its top-left margin. Buttons tagged Dark are then
    /// stretched to a shared right edge 32 units in.
    /// </summary>
    private static void SettingsPlace(System.Windows.Controls.Panel host, FrameworkElement child, double x, double y)
    {
        child.HorizontalAlignment = HorizontalAlignment.Left;
        child.VerticalAlignment = VerticalAlignment.Top;
        child.Margin = new Thickness(x, y, 0, 0);
        host.Children.Add(child);
        if (child is Button b && Convert.ToString(b.Tag) == "Dark") SettingsStretch(child, 32);
    }
    /// <summary>
    /// Width is cleared to NaN because a fixed width would override Stretch. The bottom margin is
    /// reset to 0.
    /// </summary>
    private static void SettingsStretch(FrameworkElement child, double right)
    {
        // Dark action rows share one right edge while retaining their original
        // left column and spacing.
        child.HorizontalAlignment = HorizontalAlignment.Stretch;
        child.Width = double.NaN;
        child.Margin = new Thickness(child.Margin.Left, child.Margin.Top, right, 0);
    }
    private static CheckBox SettingsCheck(string text, string lettering, bool value)
    {
        var check = new CheckBox { Content = text, IsChecked = value };
        SettingsSkin.Lettering(check, lettering);
        return check;
    }
    /// <summary>
    /// The Dark tag is what makes SettingsPlace stretch the button. Every row except voice swaps in
    /// its own left and right edge art through resource keys.
    /// </summary>
    private static Button SettingsRowButton(string text, string row, Action action)
    {
        var button = new Button { Content = text, Tag = "Dark", MinWidth = 240,
            ContentTemplate = SettingsSkin.Label("button-label-" + row) };
        if (row != "voice")
        {
            // Existing markup consumes these resource keys.
            button.Resources["Button-dark-left"] = SettingsSkin.Image("button-dark-left-" + row);
            button.Resources["Button-dark-right"] = SettingsSkin.Image("button-dark-right-" + row);
        }
        button.Click += (_, _) => action();
        return button;
    }
    /// <summary>
    /// mockupSkillCount is allowed only in preview; it limits the dialog to the first N catalog
    /// skills. In preview the dialog has no owner. The system page is built through a callback that
    /// receives the dialog.
    /// </summary>
    internal BuffSettingsWindow CreateRoleSettings(int index, int mockupSkillCount = 0)
    {
        if (mockupSkillCount != 0 && !renderMockupMode)
            throw new InvalidOperationException("技能數量限制僅可用於離屏預覽。");
        var card = cards[index];
        var roleCatalog = mockupSkillCount > 0 ? catalog.Take(mockupSkillCount).ToList() : catalog;
        return new BuffSettingsWindow(renderMockupMode ? null : this, card.Profile, roleCatalog,
            card.Name.Text, w => BuildSystemSettingsPage(w, card));
    }
    /// <summary>
    /// Snapshots every profile field the dialog can change, stops the monitor and awaits it, then
    /// applies the dialog's values and saves. ApplyingSettings disables Start and ignores a second
    /// request until the finally clears it. It then re-renders unless closing.
    /// </summary>
    private async void ConfigureMonitor(CharacterCard c)
    {
        if (c.ApplyingSettings) return;
        var dialog = CreateRoleSettings(Array.IndexOf(cards, c));
        if (dialog.ShowDialog() != true) return;
        c.ApplyingSettings = true;
        // Whether to restart is decided from the state after the dialog closed, before the stop.
        bool restart = c.Monitor.IsRunning && !c.Monitor.IsStopping;
        var target = c.Target;
        int stopVersion = c.StopVersion;
        var oldItems = c.Profile.ItemSlots;
        var oldItemRegion = c.Profile.ItemBarRegion;
        var oldPageSpeech = c.Profile.PageSwitchSpeechEnabled;
        var oldOcclusion = c.Profile.SkillOcclusionSpeechEnabled;
        var oldText = c.Profile.TextEvidenceEnabled;
        var oldIds = c.Profile.MonitoredSpellIds;
        var oldSound = c.Profile.BuffSoundEnabled;
        bool oldAbove = c.Profile.HpAlertAbove;
        bool oldHp = c.Profile.HpAlertEnabled;
        bool oldMp = c.Profile.MpAlertEnabled;
        var oldHpLimit = c.Profile.HpThreshold;
        var oldMpLimit = c.Profile.MpHighThreshold;
        var oldBuff = c.Profile.BuffMonitorEnabled;
        try
        {
            await c.Monitor.StopAsync();
            if (closing) return;
            c.Profile.ItemSlots = dialog.Items.Rules;
            c.Profile.ItemBarRegion = dialog.Items.Region;
            c.Profile.PageSwitchSpeechEnabled = dialog.Items.PageSwitchSpeechEnabled;
            c.Profile.SkillOcclusionSpeechEnabled = dialog.SkillOcclusionSpeechEnabled;
            c.Profile.TextEvidenceEnabled = dialog.TextEnabled;
            c.Profile.MonitoredSpellIds = dialog.SelectedIds;
            c.Profile.BuffSoundEnabled = dialog.SoundEnabled;
            c.Profile.HpAlertEnabled = dialog.HpEnabled;
            c.Profile.MpAlertEnabled = dialog.MpEnabled;
            c.Profile.HpThreshold = dialog.HpThreshold;
            c.Profile.HpAlertAbove = dialog.HpAlertAbove;
            c.Profile.MpHighThreshold = dialog.MpHighThreshold;
            c.Profile.BuffMonitorEnabled = dialog.BuffEnabled;
            if (!Save(false))
            {
                // The save failure has already been surfaced. Keep runtime settings
                // identical to what was last written rather than half-applying all categories.
                c.Profile.ItemSlots = oldItems;
                c.Profile.ItemBarRegion = oldItemRegion;
                c.Profile.PageSwitchSpeechEnabled = oldPageSpeech;
                c.Profile.SkillOcclusionSpeechEnabled = oldOcclusion;
                c.Profile.TextEvidenceEnabled = oldText;
                c.Profile.MonitoredSpellIds = oldIds;
                c.Profile.BuffSoundEnabled = oldSound;
                c.Profile.HpAlertEnabled = oldHp;
                c.Profile.MpAlertEnabled = oldMp;
                c.Profile.HpThreshold = oldHpLimit;
                c.Profile.HpAlertAbove = oldAbove;
                c.Profile.MpHighThreshold = oldMpLimit;
                c.Profile.BuffMonitorEnabled = oldBuff;
            }
            // It restarts only if the card was running, nothing called StopMonitoring meanwhile,
            // the target reference is unchanged, and that window still exists. It restarts even
            // after a rollback, with the old settings.
            if (restart && c.StopVersion == stopVersion && ReferenceEquals(c.Target, target) && Windows.Matches(target))
                c.Monitor.Start();
        }
        catch (Exception ex)
        {
            if (!closing) notice.Text = "套用設定後" + "未能啟動：" + ex.Message;
        }
        finally { c.ApplyingSettings = false; if (!closing) RenderMonitor(c); }
    }
    /// <summary>
    /// Writes the card's status text from the monitor. It is skipped while compact. Item slots 0 to
    /// 7 appear as F5 to F12, and only enabled slots are listed. Missing HP and MP thresholds
    /// display as 40% and 95%. Start stays disabled until the buff, vitals and item monitors are
    /// all idle.
    /// </summary>
    private void RenderMonitor(CharacterCard c)
    {
        if (closing || CompactMode) return;
        if (c.ItemStatus is not null)
        {
            c.ItemStatus.Text = c.Monitor.Items.Enabled
                ? string.Join("\n", Enumerable.Range(0, 8).Where(i => c.Profile.ItemSlots is not null && i < c.Profile.ItemSlots.Length && c.Profile.ItemSlots[i] is not null && c.Profile.ItemSlots[i].Enabled)
                    .Select(i => "F" + (i + 5) + "：" + c.Monitor.Items.Status[i]))
                : "物品提醒未啟用";
        }
        var vitals = c.Monitor.Vitals;
        c.VitalStatus.Text = "HP："
            + (c.Profile.HpAlertEnabled
                ? (vitals.Hp is null ? "無法判定" : "約 " + vitals.Hp.Value.ToString("F1") + "%")
                  + " / " + (c.Profile.HpAlertAbove ? "大於 " : "小於 ") + (c.Profile.HpThreshold ?? 40) + "% 提醒"
                : "未啟用");
        if (c.MpStatus is not null)
            c.MpStatus.Text = "MP："
                + (c.Profile.MpAlertEnabled
                    ? (vitals.Mp is null ? "無法判定" : "約 " + vitals.Mp.Value.ToString("F1") + "%")
                      + " / 高於 " + (c.Profile.MpHighThreshold ?? 95) + "% 提醒"
                    : "未啟用");
        c.VitalStatus.ToolTip = c.VitalStatus.Text + "\n" + vitals.Message;
        if (c.MpStatus is not null) c.MpStatus.ToolTip = c.MpStatus.Text;
        c.StartMonitor.IsEnabled = !c.Monitor.IsRunning && !c.Monitor.Vitals.IsRunning && !c.Monitor.Items.IsRunning && !c.ApplyingSettings;
        c.StopMonitor.IsEnabled = c.Monitor.IsRunning && !c.Monitor.IsStopping;
        // Keep main-window status legible while preserving the longer runtime diagnostic in the tooltip.
        c.MonitorStatus.Text = (c.Monitor.Message ?? "").Split('\n')[0];
        c.MonitorStatus.ToolTip = c.Monitor.Message + "\n" + c.Monitor.TextStatus;
        c.Alert.Text = c.Monitor.LastAlert;
        c.BuffRows.Children.Clear();
        c.BuffRows.ToolTip = "顏色／結構是不同特徵分數，不是存在機率。兩路一致且畫面清楚才判定；文字倒數為估計值；時間到不直接判定失效。";
        // A stopped monitor lists the configured skills (or the catalog defaults when none are
        // saved) as unmonitored with unknown time; old observations are not shown.
        if (!c.Monitor.IsRunning)
        {
            // Stop preserves the configured skill choice; stale observations are not evidence
            // after a role rebinding and the monitor timer is already stopped.
            var ids = c.Profile.MonitoredSpellIds ?? BuffCatalog.Defaults;
            foreach (var entry in catalog.Where(x => ids.Contains(x.Id)).ToList())
                c.BuffRows.Children.Add(JudgmentRow(entry, "未監控", "未知", null, GameTheme.Muted,
                    ReferenceEquals(c, cards[0]) ? "A" : "B"));
            return;
        }
        foreach (var o in c.Monitor.Observations)
        {
            // Green for a recognised buff, red for suspected loss or a text-confirmed expiry,
            // muted for every other state.
            var color = o.State == "已辨識存在" ? System.Windows.Media.Brushes.LightGreen : o.State == "疑似消失，請確認" || o.State == "文字確認失效" ? GameTheme.Red : GameTheme.Muted;
            string remaining = "未知"; string detail;
            if (o.Time is { Deadline: not null } time)
            {
                // Remaining time is the deadline minus monitor elapsed time, rounded up and
                // floored at 0. A deadline of 1200 at 1074.3 s elapsed gives 126, shown as "02:06"
                // estimated. Zero is shown as pending confirmation unless the text reports an
                // explicit end.
                int left = (int)Math.Ceiling(Math.Max(0, time.Deadline.Value - c.Monitor.Elapsed.TotalSeconds));
                remaining = time.ExplicitEnd ? "00:00（已失效）" : left == 0 ? "00:00（待確認）" : $"{left / 60:00}:{left % 60:00}（估計）";
            }
            else if (o.IconTime is { Deadline: not null } iconTime)
            {
                int left = (int)Math.Ceiling(Math.Max(0, iconTime.Deadline.Value - c.Monitor.Elapsed.TotalSeconds));
                remaining = left == 0 ? "00:00（待確認）" : $"{left / 60:00}:{left % 60:00}（估計）";
            }
            // The tooltip combines the last read text with colour and structure scores as
            // percentages; a score of 0.873 shows as 87.3%.
            detail = (o.Time is { LastText: { Length: > 0 } }
                    ? "文字：" + o.Time.LastText + "\n" : "")
                + (o.Score is null ? "" : "顏色 " + (o.Score.Value * 100).ToString("F1") + "%")
                + (o.StructureScore is null ? "" : " · 結構 " + (o.StructureScore.Value * 100).ToString("F1") + "%");
            if (o.IconTime is not null)
                detail += "\n從首次連續辨識圖示起估計 " + (o.Entry.Duration / 60) +
                    " 分鐘；若開始監控前已召喚，實際剩餘較短。倒數不判定失效；遮擋不重設，確認消失後重新出現才重估。";
            c.BuffRows.Children.Add(JudgmentRow(o.Entry, o.State, remaining, detail.Trim(), color,
                ReferenceEquals(c, cards[0]) ? "A" : "B"));
        }
    }
    /// <summary>
    /// Draws one skill row sized from the role width. For a role 600 wide, the row is 554 and the
    /// bar 471. The remaining-time text is right-aligned 12 inside the bar, and the 66-wide icon
    /// frame starts at 488, ending exactly at 554.
    /// </summary>
    private static FrameworkElement JudgmentRow(BuffEntry entry, string state, string remaining, string detail,
        System.Windows.Media.Brush color, string prefix)
    {
        var page = Skin.Layout.Page("monitor");
        var role = MainRoleLayout.Content(prefix == "A" ? 0 : 1);
        double rowWidth = role.Width - 34 - 12;
        var row = new Canvas { Width = rowWidth, Height = 78, HorizontalAlignment = HorizontalAlignment.Left,
            ToolTip = detail, Tag = "RoleSkillRow:" + prefix };
        double barWidth = rowWidth - 5 - 12 - 66;
        Canvas.SetLeft(row, 0); Canvas.SetTop(row, 0);
        row.Children.Add(new Image { Source = Skin.Image("buff_bar.png"),
            Width = barWidth, Height = 35, Stretch = System.Windows.Media.Stretch.Fill });
        Canvas.SetLeft(row.Children[0], 5); Canvas.SetTop(row.Children[0], 34);
        var nameLayout = page.Text(prefix + "_buff0_name");
        Skin.AddText(row, new SkinText { X = 8, Top = 7, Text = entry.Name,
            GlyphH = nameLayout.GlyphH, Color = nameLayout.Color, Bold = nameLayout.Bold,
            Align = "left" }, entry.Name);
        var stateLayout = page.Text(prefix + "_buff0_state");
        Skin.AddText(row, new SkinText { X = 18, Top = 39, Text = state,
            GlyphH = stateLayout.GlyphH, Color = "#A0A3A1", Bold = false,
            Align = "left" }, state);
        var remainLayout = page.Text(prefix + "_buff0_remain");
        string remain = "剩餘時間  " + remaining;
        double remainWidth = Skin.MeasureText(remain, remainLayout.GlyphH, false).Width;
        Skin.AddText(row, new SkinText { X = (int)Math.Round(5 + barWidth - 12 - remainWidth),
            Top = 39, Text = remain, GlyphH = remainLayout.GlyphH, Color = remainLayout.Color, Bold = false,
            Align = "left" }, "剩餘時間  " + remaining);
        double iconL = 5 + barWidth + 12, iconT = 4;
        // Monocolor readiness softens the real icon; do not imply that a static
        // placeholder represents Buff evidence.
        double opacity = state == "已辨識存在" || state == "文字確認生效，等待圖示" ? 1.0 : 0.30;
        var icon = SkillIcon(entry);
        if (icon is not null)
        {
            var frame = new Image { Source = Skin.Image("icon_frame.png"),
                Width = 66, Height = 68, Stretch = System.Windows.Media.Stretch.Fill };
            Canvas.SetLeft(frame, iconL); Canvas.SetTop(frame, iconT); row.Children.Add(frame);
            var actual = new Image { Source = icon, Width = 58, Height = 58,
                Stretch = System.Windows.Media.Stretch.Fill, Opacity = opacity };
            RenderOptions.SetBitmapScalingMode(actual,
                System.Windows.Media.BitmapScalingMode.HighQuality);
            Canvas.SetLeft(actual, iconL + 4); Canvas.SetTop(actual, iconT + 5);
            row.Children.Add(actual);
        }
        else
        {
            var unknown = new Image { Source = Skin.Image(IconFile(entry)),
                Width = 66, Height = 68, Stretch = System.Windows.Media.Stretch.Fill,
                Opacity = opacity };
            Canvas.SetLeft(unknown, iconL); Canvas.SetTop(unknown, iconT); row.Children.Add(unknown);
        }
        return row;
    }
    /// <summary>
    /// Loads each skill icon once per id. Misses and load failures are cached as null, so missing
    /// files are not probed again. OnLoad plus Freeze releases the file and makes the bitmap
    /// shareable. A null entry or empty id returns null without caching.
    /// </summary>
    private static System.Windows.Media.Imaging.BitmapImage SkillIcon(BuffEntry entry)
    {
        if (entry is null || string.IsNullOrEmpty(entry.Id)) return null;
        if (skillImages.TryGetValue(entry.Id, out var cached)) return cached;
        string file = Path.Combine(BuffCatalog.DirectoryPath, "icons", entry.Id + ".png");
        System.Windows.Media.Imaging.BitmapImage image = null;
        if (File.Exists(file))
        {
            try { image = new(); image.BeginInit(); image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad; image.UriSource = new(file); image.EndInit(); image.Freeze(); }
            catch { image = null; }
        }
        skillImages[entry.Id] = image;
        return image;
    }
    private static readonly Dictionary<string, System.Windows.Media.Imaging.BitmapImage> skillImages = new();
    /// <summary>
    /// Reads the mapping file on every call. Lines of the form "file=name" with exactly one '=' are
    /// matched by skill display name; with no match the plain frame image is used.
    /// </summary>
    private static string IconFile(BuffEntry entry)
    {
        foreach (var line in File.ReadAllLines(Skin.UiPath("icons.txt")))
        { var p = line.Split('='); if (p.Length == 2 && p[1] == entry.Name) return p[0] + ".png"; }
        return "icon_frame.png";
    }
    private void Pick(int index)
    {
        CreateTargetPicker(index).ShowDialog();
    }
    /// <summary>
    /// Builds the window picker without showing it. Its size is the design size capped at the work
    /// area minus 40: a 800x600 work area gives 760x560, with minimums 640x480. Windows are listed
    /// in an order that favours the card's saved process name. Preview lists only the current fake
    /// targets.
    /// </summary>
    public Window CreateTargetPicker(int index)
    {
        var workArea = IsLoaded ? AvailableWorkArea : SystemParameters.WorkArea;
        var dialog = new System.Windows.Window { Title = "選擇目標視窗", Width = Math.Min(860, workArea.Width - 40),
            Height = Math.Min(610, workArea.Height - 40), WindowStartupLocation = WindowStartupLocation.CenterOwner };
        // Match the fixed designer canvas but never exceed the live work area.
        dialog.MinWidth = Math.Min(640, dialog.Width); dialog.MinHeight = Math.Min(480, dialog.Height);
        if (IsLoaded) dialog.Owner = this; GameTheme.Apply(dialog);
        var content = new Grid { Margin = new Thickness(104, 44, 104, 64) };
        content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        content.RowDefinitions.Add(new RowDefinition());
        content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        dialog.Content = TargetPickerTheme.Frame(content);
        var note = new TextBlock { Text = "只列出可見視窗；同名視窗請用 PID 區分。", FontSize = 22, FontFamily = SettingsSkin.Heading, Foreground = Skin.Brush("#F1E2BE"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 16) };
        content.Children.Add(note);
        Func<IEnumerable<TargetWindow>> source = () => TargetWindowPreference.Order(renderMockupMode
            ? new[] { cards[0].Target, cards[1].Target }.Where(t => t is not null)
            : Windows.List(), cards[index].Profile.ProcessName);
        var list = TargetPickerTheme.List(source());
        Grid.SetRow(list, 1); content.Children.Add(list);
        var actions = new Grid(); actions.Margin = new Thickness(0, 20, 0, 0);
        actions.ColumnDefinitions.Add(new ColumnDefinition());
        actions.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(24) });
        actions.ColumnDefinitions.Add(new ColumnDefinition());
        Grid.SetRow(actions, 2); content.Children.Add(actions);
        // Refresh keeps the selection when the same handle and process id are still listed.
        actions.Children.Add(TargetPickerTheme.Action("重新整理", () =>
        {
            var previous = list.SelectedItem as TargetWindow;
            list.ItemsSource = source();
            if (previous is not null)
            {
                var same = list.Items.Cast<TargetWindow>().FirstOrDefault(w =>
                    w.Handle == previous.Handle && w.ProcessId == previous.ProcessId);
                if (same is not null) { list.SelectedItem = same; list.ScrollIntoView(same); }
            }
        }));
        // Binding refuses windows that have closed or that the other card already holds. A
        // different handle discards the saved capture region. Monitoring is stopped and the title
        // and process are stored in the profile; they are written to disk on the next save.
        var bind = TargetPickerTheme.Action("綁定選取視窗", () =>
        {
            if (list.SelectedItem is not TargetWindow t) return;
            if (!Windows.Matches(t)) { System.Windows.MessageBox.Show(dialog, "視窗已關閉，請重新整理。"); return; }
            var other = cards[1 - index].Target;
            if (other is not null && other.Handle == t.Handle) { System.Windows.MessageBox.Show(dialog, "這個視窗已綁定另一角色。"); return; }
            if (cards[index].Target is null || cards[index].Target.Handle != t.Handle) cards[index].Profile.Region = null;
            StopMonitoring(cards[index]);
            cards[index].Target = t; cards[index].Profile.WindowTitle = t.Title; cards[index].Profile.ProcessName = t.ProcessName; dialog.Close();
            Render();
        });
        Grid.SetColumn(bind, 2); actions.Children.Add(bind);
        return dialog;
    }
    /// <summary>
    /// Rebinds each card only when exactly one live window has the saved title and process name and
    /// no card already holds it. Two windows with the same title leave the card unbound, and Render
    /// then prompts the user to choose again.
    /// </summary>
    private void RestoreBindings()
    {
        var windows = Windows.List();
        foreach (var c in cards)
        {
            var matches = windows.Where(w => w.Title == c.Profile.WindowTitle && w.ProcessName == c.Profile.ProcessName).ToList();
            if (matches.Count == 1 && !cards.Any(x => x.Target is not null && x.Target.Handle == matches[0].Handle)) c.Target = matches[0];
        }
    }
    private void OnTick()
    {
        // When a manual timer's Poll returns true and skill alerts are on, the trimmed skill name
        // is looked up in the catalog for its spoken alias; names not in the catalog are spoken as
        // typed. The guard lambda is re-checked before speaking, so muting or a restart meanwhile
        // silences it.
        foreach (var c in cards) if (c.Timer.Poll() && !AlertsMuted && SpeechAlerts.Options.Rule("skill").Enabled != false)
        {
            // Speak the stable name the player chose.
            var entry = catalog.FirstOrDefault(x => x.Name == c.Skill.Text.Trim());
            var skillName = entry is null ? c.Skill.Text : settings.Voice.Alias(entry.Id, entry.Name);
            SpeechAlerts.Say(c.Timer, "timer", SpeechAlerts.WithCharacter(
                    Profile.ResolveAnnouncementName(c.Name.Text, (string)c.Job.SelectedItem), skillName + "倒數結束。"),
                () => !closing && !AlertsMuted && c.Timer.Expired && SpeechAlerts.Options.Rule("skill").Enabled != false, 0, null);
        }
        // Only running cards are re-rendered each tick; stopped cards change only through events
        // and user actions.
        foreach (var c in cards)
            if (c.Monitor.IsRunning) RenderMonitor(c);
        Render();
    }
    /// <summary>
    /// Even while compact, a bound window that no longer exists is detected, its monitor stopped
    /// and its target cleared. Text updates are skipped while compact. The clock rounds the
    /// remaining seconds up into mm:ss, and turns red when time is up.
    /// </summary>
    private void Render()
    {
        foreach (var c in cards)
        {
            if (!renderMockupMode && c.Target is not null && !Windows.Matches(c.Target)) { StopMonitoring(c); c.Target = null; }
            if (CompactMode) continue;
            if (c.SelectionHint is not null)
                c.SelectionHint.Visibility = c.Target is null ? Visibility.Visible : Visibility.Collapsed;
            c.Binding.Text = c.Target is not null ? "已綁定：" + c.Target.ToString() : string.IsNullOrEmpty(c.Profile.WindowTitle) ? "尚未選擇視窗" : "視窗未找到或同名，請重新選擇：" + c.Profile.WindowTitle;
            int s = (int)Math.Ceiling(c.Timer.Remaining);
            c.Clock.Text = c.Timer.Active ? $"{s / 60:00}:{s % 60:00}" : c.Timer.Expired ? "00:00" : "— — : — —";
            c.Status.Text = c.Timer.Active ? "手動計時中 · 不代表 Buff 已被辨識" : c.Timer.Expired ? "時間已到 · 請確認 Buff 並手動重新倒數" : "等待手動開始";
            c.Clock.Foreground = c.Timer.Expired ? GameTheme.Red : GameTheme.Gold;
        }
    }
    /// <summary>
    /// Reads the hidden mute checkbox; the system settings page keeps it in step with
    /// settings.Muted.
    /// </summary>
    public bool AlertsMuted => mute.IsChecked == true;
    /// <summary>
    /// Saves quietly after edits except in preview or during shutdown. A failed save still shows
    /// its error box, but the result is ignored here.
    /// </summary>
    private void AutoSave() { if (!renderMockupMode && !closing) Save(false); }
    /// <summary>
    /// Preview always succeeds without writing. Otherwise both minutes fields are validated first,
    /// and one invalid field aborts the whole save. Then card fields are copied into profiles,
    /// window options are recorded, and the settings are written. Success stamps the notice with
    /// the time; failure shows a message and returns false, which callers use to roll back or
    /// cancel.
    /// </summary>
    private bool Save(bool inform)
    {
        if (renderMockupMode) return true;
        for (int i = 0; i < 2; i++) if (!ValidateMinutes(cards[i], out _)) return false;
        foreach (var c in cards)
        {
            c.Profile.Name = c.Name.Text;
            c.Profile.Job = (string)c.Job.SelectedItem;
            c.Profile.Skill = c.Skill.Text;
            c.Profile.Minutes = int.Parse(c.Minutes.Text);
        }
        settings.Opacity = Opacity; settings.Muted = mute.IsChecked == true; settings.Topmost = Topmost;
        try
        {
            Storage.Save(settings);
            notice.Text = "設定已儲存 · " + DateTime.Now.ToString("HH:mm:ss");
            if (inform) MessageBox.Show(this, "設定已儲存。", "設定");
            return true;
        }
        catch (Exception ex) { MessageBox.Show(this, "儲存失敗：" + ex.Message, "設定"); return false; }
    }
}
