using System.Diagnostics;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace LineageStatusMonitor;

/// <summary>
/// Reads the HP and MP bars of the bound window twice a second and speaks the profile's alerts:
/// HP below HpThreshold (above it when HpAlertAbove), MP above MpHighThreshold.
/// </summary>
public sealed class VitalMonitorService
{
    private readonly Profile profile;
    private readonly Func<TargetWindow> target;
    private readonly Func<bool> muted;
    private CancellationTokenSource? run;
    private VitalAlert hpAlert = new(), mpAlert = new();
    private Task completion = Task.CompletedTask;
    public event Action? Changed;
    public Task Completion => completion;
    public bool IsRunning => run != null;
    public double? Hp { get; private set; }
    public double? Mp { get; private set; }
    public string Message { get; private set; } = "尚未開始偵測";
    public string ReadingCode { get; private set; } = "not_started";

    public VitalMonitorService(Profile profile, Func<TargetWindow> target, Func<bool> isMuted)
    { this.profile = profile; this.target = target; muted = isMuted; }
    private void Notify() => Changed?.Invoke();

    public void Start()
    {
        // run is cleared only in the loop's finally, so Start throws until the previous loop has
        // finished.
        if (run != null) throw new InvalidOperationException("血魔監控正在停止。");
        hpAlert = new(); mpAlert = new();
        run = new CancellationTokenSource(); completion = Loop(target(), run);
    }

    /// <summary>
    /// This only requests cancellation. Completion finishes after the cleanup in the finally block.
    /// </summary>
    public void Stop() { SpeechAlerts.CancelOwner(this); run?.Cancel(); }

    /// <summary>
    /// The bars in a 1277×952 client layout (the one ItemCountOcr's quickbar uses): 180×8 strips
    /// at x 20, HP at y 858 and MP at y 876, scaled to the frame.
    /// </summary>
    private static double? Read(BitmapSource frame, bool mp)
    {
        int w = frame.PixelWidth, h = frame.PixelHeight;
        var rect = new Int32Rect((int)Math.Round(w * 20.0 / 1277), (int)Math.Round(h * (mp ? 876.0 : 858.0) / 952),
            Math.Max(1, (int)Math.Round(w * 180.0 / 1277)), Math.Max(1, (int)Math.Round(h * 8.0 / 952)));
        var converted = new FormatConvertedBitmap(new CroppedBitmap(frame, rect), PixelFormats.Bgra32, null, 0);
        var pixels = new byte[rect.Width * rect.Height * 4]; converted.CopyPixels(pixels, rect.Width * 4, 0);
        return VitalBar.Fill(pixels, rect.Width, rect.Height, mp);
    }

    private async Task Loop(TargetWindow window, CancellationTokenSource source)
    {
        var token = source.Token;
        var clock = Stopwatch.StartNew();
        string? failure = null;
        try
        {
            for (; !token.IsCancellationRequested && target() == window && Windows.Matches(window); await Task.Delay(500, token))
            {
                try
                {
                    var bars = await Task.Run(() =>
                    {
                        var frame = ScreenCapture.Capture(window, optionalVitals: false, optionalSkillExposure: true, optionalItemStatus: true);
                        return (hp: Read(frame, false), mp: Read(frame, true));
                    }, token);
                    // Re-checked after the await because Stop or a target change can occur during
                    // capture. Returning leads to the finally block.
                    if (token.IsCancellationRequested || target() != window) return;
                    Hp = bars.hp; Mp = bars.mp;
                    ReadingCode = Hp is null && Mp is null ? "unreadable" : Hp is null ? "hp_unreadable" : Mp is null ? "mp_unreadable" : "ok";
                    Message = (ReadingCode == "ok" ? "血魔條偵測中" : "血魔條部分無法判定") + " · 更新 " + DateTime.Now.ToString("HH:mm:ss");
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex) { Hp = Mp = null; ReadingCode = "capture_error"; Message = "無法判定：" + ex.Message; }
                double now = clock.Elapsed.TotalSeconds;
                Check(hpAlert, "hp", profile.HpAlertEnabled ? Hp : null, profile.HpThreshold ?? 40, profile.HpAlertAbove, profile.HpAlertAbove ? "血量已高於設定。" : "血量危險。", now, source, window);
                Check(mpAlert, "mp", profile.MpAlertEnabled ? Mp : null, profile.MpHighThreshold ?? 95, true, "魔力回滿。", now, source, window);
                Notify();
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { failure = "未啟動：" + ex.Message; }
        finally
        {
            // Clearing run here is what allows Start to be called again.
            SpeechAlerts.CancelOwner(this);
            source.Dispose(); run = null;
            Hp = Mp = null; Message = failure ?? "已停止偵測";
            Notify();
        }
    }

    /// <summary>
    /// A disabled alert is fed unknown readings, so it stays silent and re-arms nothing. Queued
    /// speech is dropped once the condition no longer holds; the callback re-checks everything when
    /// the speech actually plays.
    /// </summary>
    private void Check(VitalAlert alert, string key, double? value, int threshold, bool above, string words, double now, CancellationTokenSource source, TargetWindow window)
    {
        var rule = SpeechAlerts.Options.Rule(key);
        bool speak = alert.Observe(value, threshold, above, now, rule.RepeatEnabled, rule.RepeatSeconds ?? 10);
        if (!alert.Active) SpeechAlerts.Cancel(this, key);
        if (speak && !muted() && rule.Enabled != false)
            SpeechAlerts.Say(this, key, SpeechAlerts.WithCharacter(profile.AnnouncementName, words),
                () => run == source && !source.IsCancellationRequested && target() == window && Windows.Matches(window)
                    && !muted() && SpeechAlerts.Options.Rule(key).Enabled != false && alert.Active);
    }
}
