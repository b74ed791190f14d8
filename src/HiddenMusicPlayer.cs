/*
 * Plays a bundled audio track either through a MediaPlayer it owns or through play/stop callbacks
 * it is given. It tracks whether the sound is full playback or a quiet preview. AudioUri copies
 * the embedded resource to a temp file named after its expected SHA-256 hash, and rewrites that
 * file when it is missing or its contents differ. Toggle, BeginPreview and EndPreview all go
 * through Start and Stop, which keep IsPlaying and IsPreviewing from both being true. Dispose
 * blocks later starts. AddStatueHotspot adds a transparent hit area to a canvas; its hover timer
 * and click call MainWindow methods, not an instance of this class.
 */
using System.IO;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using Path = System.IO.Path;

namespace LineageStatusMonitor;

/// <summary>
/// 隱藏在左側雕像碰觸區中的懷舊音樂入口。播放結束或第二次輕點即會關閉；
/// 所有播放錯誤都在內部處理，不向外拋出。
/// </summary>
public sealed class HiddenMusicPlayer : IDisposable
{
    /// <summary>
    /// Uppercase hex SHA-256, used both as the cached file name and for the content check;
    /// Convert.ToHexString also produces uppercase, so the string comparison is exact.
    /// </summary>
    public const string AssetHash = "4A5E23E89D034B1BDA19D22BEF9E1A685F6FCE92FA4B46688220185BD3B3150C";
    private readonly Action<Uri> play;
    private readonly Action stop;
    private readonly MediaPlayer? player;
    private bool disposed;
    public bool IsPlaying { get; private set; }
    public bool IsPreviewing { get; private set; }

    public HiddenMusicPlayer(Action<Uri>? play = null, Action? stop = null)
    {
        // Both callbacks or neither; when both are given, player stays null, so the volume change
        // in Start is skipped and the media events below are never wired.
        if ((play is null) != (stop is null))
            throw new ArgumentException("Playback callbacks must be supplied together.");
        if (play is not null)
        {
            this.play = play;
            this.stop = stop!;
            return;
        }
        player = new MediaPlayer { Volume = .35 };
        this.play = uri => { player.Open(uri); player.Play(); };
        this.stop = () => { player.Stop(); player.Close(); };
        // Both end-of-track and load failure go through Stop, so the flags return to idle without
        // any caller acting.
        player.MediaEnded += (_, _) => Stop();
        player.MediaFailed += (_, _) => Stop();
    }

    public static Uri AudioUri()
    {
        string directory = Path.Combine(Path.GetTempPath(), "LineageStatusMonitor", "music");
        Directory.CreateDirectory(directory);
        string file = Path.Combine(directory, AssetHash + ".mp3");
        // Each call hashes the whole cached file; a missing file or one with other content (for
        // example a partial earlier write) is replaced.
        if (!File.Exists(file) ||
            Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(file))) != AssetHash)
        {
            using Stream source = typeof(HiddenMusicPlayer).Assembly
                .GetManifestResourceStream("LineageStatusMonitor.StatueNostalgia.mp3")
                ?? throw new FileNotFoundException("Embedded audio is missing.");
            // FileMode.Create truncates an existing mismatched file before the copy.
            using var target = new FileStream(file, FileMode.Create, FileAccess.Write, FileShare.Read);
            source.CopyTo(target);
        }
        return new Uri(file);
    }

    private void Start(bool preview)
    {
        try
        {
            // The flags are set before play runs, so if AudioUri or play throws, the catch calls
            // Stop and clears both again; no error leaves this method.
            IsPlaying = !preview;
            IsPreviewing = preview;
            // A preview plays at .012 volume and full playback at .35.
            if (player is not null) player.Volume = preview ? .012 : .35;
            play(AudioUri());
        }
        catch { Stop(); }
    }

    public void Toggle()
    {
        if (disposed) return;
        // Full playback stops. A running preview is stopped and replaced by full playback. When
        // idle, full playback starts.
        if (IsPlaying) { Stop(); return; }
        if (IsPreviewing) Stop();
        Start(false);
    }

    public void BeginPreview()
    {
        // A preview starts only from idle, so hovering never interrupts music started by a click.
        if (!disposed && !IsPlaying && !IsPreviewing) Start(true);
    }

    public void EndPreview()
    {
        // Does nothing during full playback, so leaving the hotspot does not end music that a
        // click started.
        if (IsPreviewing) Stop();
    }

    public void Stop()
    {
        // The flags are cleared before the callback runs, so a throwing stop still leaves the
        // state idle.
        IsPlaying = false; IsPreviewing = false;
        try { stop(); } catch { }
    }

    public void Dispose()
    {
        if (disposed) return;
        // Once disposed, Toggle and BeginPreview return early; Stop and EndPreview can still be
        // called.
        disposed = true; Stop();
    }

    /// <summary>
    /// 左側雕像在畫布上的所在區域。
    /// </summary>
    public static readonly Rect StatueArea = new(50, 20, 115, 140);

    /// <summary>
    /// 建立隱形入口。停留 0.9 秒後雕像亮起並以小音量試聽；按下則開關音樂。
    /// </summary>
    public static void AddStatueHotspot(Canvas canvas)
    {
        var hit = new Border
        {
            Width = StatueArea.Width, Height = StatueArea.Height,
            Background = Brushes.Transparent, Tag = "StatueMusicEasterEgg"
        };
        Canvas.SetLeft(hit, StatueArea.X); Canvas.SetTop(hit, StatueArea.Y);
        // Z-index 1100 places the hotspot above siblings that have a lower index on the same
        // canvas.
        Panel.SetZIndex(hit, 1100);
        // The glow is not hit-testable, so all mouse events reach the border that hosts it.
        var glow = new Ellipse { Width = 88, Height = 108, IsHitTestVisible = false, Opacity = 0 };
        glow.Fill = new RadialGradientBrush(Color.FromArgb(96, 255, 218, 122), Colors.Transparent);
        hit.Child = glow;
        var dwell = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(900) };
        // Set on MouseEnter so that leave ends the preview on the same window that started it.
        MainWindow? hoverOwner = null;
        Action leave = () =>
        {
            dwell.Stop();
            glow.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, TimeSpan.FromMilliseconds(180)));
            hoverOwner?.PreviewStatueMusic(false);
            hoverOwner = null;
        };
        // The timer works as a one-shot. It also re-checks IsMouseOver, so a tick that arrives
        // just after the pointer leaves shows no glow and starts no preview.
        dwell.Tick += (_, _) =>
        {
            dwell.Stop();
            if (!hit.IsMouseOver) return;
            glow.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(.6, TimeSpan.FromMilliseconds(600)));
            hoverOwner?.PreviewStatueMusic(true);
        };
        hit.MouseEnter += (_, _) => { hoverOwner = Window.GetWindow(hit) as MainWindow; dwell.Start(); };
        hit.MouseLeave += (_, _) => leave();
        // Unloaded also runs leave, which stops the timer and the preview when the hotspot leaves
        // the tree.
        hit.Unloaded += (_, _) => leave();
        hit.MouseLeftButtonUp += (_, e) =>
        {
            // The window is looked up on each click. Clicks outside a MainWindow are ignored, and
            // handled clicks do not bubble to the canvas.
            if (Window.GetWindow(hit) is not MainWindow main) return;
            main.ToggleStatueMusic(); e.Handled = true;
        };
        canvas.Children.Add(hit);
    }
}
