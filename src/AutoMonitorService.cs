/*
 * Runs two polling loops over a chosen game window. The icon loop captures the skill-bar region
 * every two seconds and matches each selected buff template against it. The chat loop reads chat
 * text by OCR and feeds a text evidence tracker. Both loops update the same BuffObservation
 * objects, speech alerts and status strings, and raise Changed. Start validates the profile, loads
 * the icons and text rules, resets per-run state, starts the item and vital monitors and launches
 * both loops. Stop only cancels; the finally block of RunAsync awaits the text loop, stops the
 * sub-monitors and clears the run, and each step records a DiagnosticSample into History.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Threading;
using System.Windows.Media.Imaging;
using Path = System.IO.Path;

namespace LineageStatusMonitor;

/// <summary>
/// Holds at most one monitoring run at a time. The run field being non-null is what IsRunning
/// reports, and it stays set until RunAsync's finally block clears it.
/// </summary>
public sealed class AutoMonitorService
{
    /// <summary>
    /// getTarget is called again on every iteration, so selecting a different window ends both
    /// loops. muted is read at each alert decision and again when queued speech is about to play.
    /// </summary>
    private readonly Profile profile; private readonly List<BuffEntry> catalog; private readonly Func<TargetWindow> getTarget; private readonly Func<bool> muted;
    /// <summary>
    /// Replaced on each Start with the entries selected for that run; callers only get a read-only
    /// view of it.
    /// </summary>
    private readonly List<BuffObservation> observations = [];
    /// <summary>
    /// run is the cancellation source of the current run and is null between runs. elapsedClock is
    /// restarted in Start and stopped in the finally block; every deadline and capture timestamp
    /// here is measured in seconds on this clock.
    /// </summary>
    private CancellationTokenSource? run; private readonly Stopwatch elapsedClock = new();
    /// <summary>
    /// True only when the last icon frame failed with an occlusion of the target window by another
    /// program; the speech conditions for occluded and uncovered read it when they play.
    /// </summary>
    private bool skillCovered;
    public event Action? Changed;
    public ItemSlotMonitor Items { get; private set; }
    public VitalMonitorService Vitals { get; private set; }
    public IList<BuffObservation> Observations => observations.AsReadOnly();
    public bool IsRunning => run != null;
    /// <summary>
    /// True in the window between Stop cancelling the source and RunAsync's finally block setting
    /// run back to null.
    /// </summary>
    public bool IsStopping => run?.IsCancellationRequested == true;
    public string Message { get; private set; } = "尚未開始偵測";
    public string? LastAlert { get; private set; }
    /// <summary>
    /// Both start as completed tasks, so StopAsync before any Start, and the await in RunAsync's
    /// finally, never wait on a null task.
    /// </summary>
    private Task completion = Task.CompletedTask, textCompletion = Task.CompletedTask;
    /// <summary>
    /// Tracks covered and uncovered transitions of the skill area so the occlusion and recovery
    /// messages are spoken on a change rather than on every frame.
    /// </summary>
    private ExposureTransition exposure = new();
    /// <summary>
    /// Capture time of the newest OCR frame that was read without error. Negative infinity means
    /// there is no current text frame; it is reset on Start and whenever chat evidence is paused,
    /// and it is passed to CanAnnounceEnd.
    /// </summary>
    private double latestTextFrameAt = double.NegativeInfinity;
    public readonly DiagnosticHistory History = new();
    public TimeSpan Elapsed => elapsedClock.Elapsed;
    /// <summary>
    /// Throttles vitals-only diagnostics to at most one sample every two seconds.
    /// </summary>
    private DateTime nextVitalDiagnostic = DateTime.MinValue;
    private TextEvidenceTracker? textTracker;
    public string TextStatus { get; private set; } = "文字辨識未啟用";
    public string FailureCode = "none";
    public string OcrCode = "not_started";
    /// <summary>
    /// Size of the last successful icon frame, zero until one succeeds; RecordDiagnostic copies it
    /// into every sample.
    /// </summary>
    private int captureWidth, captureHeight;

    /// <summary>
    /// Snapshots the profile settings, the vitals and items, the tracker counters and one entry per
    /// observation into History. It is called from both loops and from the Items and Vitals change
    /// handlers, so it only reads state.
    /// </summary>
    public void RecordDiagnostic(string category)
    {
        // When the profile leaves a threshold unset, the sample records 40 for HP and 95 for MP.
        var sample = new DiagnosticSample
        {
            Utc = DateTime.UtcNow.ToString("o"), ElapsedSeconds = Elapsed.TotalSeconds, Event = category,
            Width = captureWidth, Height = captureHeight, Running = IsRunning, Muted = muted(), HpEnabled = profile.HpAlertEnabled, MpEnabled = profile.MpAlertEnabled, TextEnabled = profile.TextEvidenceEnabled != false,
            Hp = DiagnosticReport.Finite(Vitals.Hp), Mp = DiagnosticReport.Finite(Vitals.Mp), HpThreshold = profile.HpThreshold ?? 40, MpThreshold = profile.MpHighThreshold ?? 95
        };
        // Cloned so later item status updates do not change a sample already stored in History.
        sample.ItemStates = (string[])Items.Status.Clone(); sample.VitalCode = Vitals.ReadingCode;
        sample.HpSpeechEnabled = SpeechAlerts.Options.Rule("hp").Enabled != false; sample.HpAlertAbove = profile.HpAlertAbove;
        if (textTracker is not null) { sample.TextOverlapLines = textTracker.MatchedLines; sample.TextHeaderLines = textTracker.HeaderLines; sample.PendingTextLines = textTracker.PendingLines; }
        foreach (var item in observations)
        {
            // Presence states other than the four listed are all recorded as one uncertain value.
            var state = item.Presence.State; if (state != "已辨識存在" && state != "疑似消失，請確認" && state != "存在確認中" && state != "未辨識到") state = "不確定";
            // A text deadline takes priority over the icon estimate. Remaining time is clamped at
            // zero, and HasTextEvidence is true only when the text deadline itself is set.
            var deadline = item.Time?.Deadline ?? item.IconTime?.Deadline;
            sample.Skills.Add(new DiagnosticSkill { Id = item.Entry.Id, State = state, Color = DiagnosticReport.Finite(item.Score), Structure = DiagnosticReport.Finite(item.StructureScore), RemainingSeconds = deadline is null ? null : Math.Max(0, deadline.Value - Elapsed.TotalSeconds), HasTextEvidence = item.Time?.Deadline is not null, TextEnded = item.Time?.ExplicitEnd == true });
        }
        sample.FailureCode = FailureCode; sample.OcrCode = OcrCode; sample.OcrLineCount = textTracker?.LastLineCount ?? 0; sample.AcceptedTextEvents = textTracker?.AcceptedEvents ?? 0;
        sample.MatchedRules = textTracker?.LastRuleHits ?? 0;
        sample.VisibleRuleHits = textTracker?.VisibleRuleHits ?? 0;
        sample.SkillSpeechEnabled = SpeechAlerts.Options.Rule("skill").Enabled != false; sample.BuffSoundEnabled = profile.BuffSoundEnabled != false; History.Add(sample);
    }

    /// <summary>
    /// Subscribes to the item and vital monitors. Item changes are recorded only while a run is
    /// active. Vital changes are recorded only when there are no skill observations, which is a
    /// vitals-only run, and at most once every two seconds. Both handlers then raise Changed.
    /// </summary>
    public AutoMonitorService(Profile profile, List<BuffEntry> entries, Func<TargetWindow> target, Func<bool> isMuted)
    {
        this.profile = profile; catalog = entries; Items = new ItemSlotMonitor(profile, target, isMuted); Items.Changed += () => { if (IsRunning) RecordDiagnostic("items"); Notify(); }; getTarget = target; muted = isMuted; Vitals = new VitalMonitorService(profile, getTarget, muted); Vitals.Changed += () => { if (observations.Count == 0 && Vitals.IsRunning && DateTime.UtcNow >= nextVitalDiagnostic) { RecordDiagnostic("vitals"); nextVitalDiagnostic = DateTime.UtcNow.AddSeconds(2); } Notify(); };
        Message = "尚未開始偵測"; LastAlert = "";
    }
    private void Notify() => Changed?.Invoke();

    /// <summary>
    /// Converts any bitmap to Bgra32 with a stride of width × 4. The array holds four bytes per
    /// pixel in B, G, R, A order; for example, a 56×56 icon gives 12544 bytes.
    /// </summary>
    private static byte[] Bytes(BitmapSource image) { var converted = new FormatConvertedBitmap(image, System.Windows.Media.PixelFormats.Bgra32, null, 0); byte[] result = new byte[converted.PixelWidth * converted.PixelHeight * 4]; converted.CopyPixels(result, converted.PixelWidth * 4, 0); return result; }

    public void Start()
    {
        // Refuses to start while a previous run is still stopping, or while Items or Vitals are
        // still running after their run has ended.
        if (IsStopping || (!IsRunning && (Vitals.IsRunning || Items.IsRunning))) throw new InvalidOperationException("上一輪正在停止，請稍候再開始。");
        // A second Start during an active run does nothing.
        if (IsRunning) return;
        var target = getTarget(); if (!Windows.Matches(target)) throw new InvalidOperationException("請先選擇有效的遊戲視窗。");
        // A null spell list falls back to BuffCatalog.Defaults. BuffMonitorEnabled set to false is
        // checked per entry and excludes every entry.
        var selectedIds = profile.MonitoredSpellIds ?? BuffCatalog.Defaults; var selected = new List<BuffObservation>();
        foreach (var entry in catalog) if (profile.BuffMonitorEnabled != false && Array.IndexOf(selectedIds, entry.Id) >= 0)
        {
            var item = new BuffObservation { Entry = entry, IconTime = entry.EstimateFromIcon ? new() : null };
            // Inactive-icon entries use their inactive file as the main template when it is named;
            // every other entry loads id.png. OnLoad decodes fully, so the stream can be closed
            // right after.
            using (var stream = File.OpenRead(Path.Combine(BuffCatalog.DirectoryPath, "icons", entry.InactiveIcon && !string.IsNullOrEmpty(entry.InactiveIconFile) ? entry.InactiveIconFile : entry.Id + ".png")))
            { var icon = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0]; item.Width = icon.PixelWidth; item.Height = icon.PixelHeight; item.Pixels = Bytes(icon); }
            if (entry.InactiveIcon && !string.IsNullOrEmpty(entry.ActiveIconFile))
            {
                using var stream = File.OpenRead(Path.Combine(BuffCatalog.DirectoryPath, "icons", entry.ActiveIconFile));
                var active = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
                // The active and inactive templates are passed to PotionStatusMatcher with a
                // single width and height, so their sizes must agree.
                if (active.PixelWidth != item.Width || active.PixelHeight != item.Height) throw new InvalidDataException("亮暗狀態圖示尺寸不一致。");
                item.ActivePixels = Bytes(active);
            }
            // Only templates matched by MaskedMatcher get a mask; inactive-icon entries go to
            // PotionStatusMatcher instead.
            if (!entry.InactiveIcon) item.Mask = MaskedMatcher.Mask(item.Pixels, item.Width, item.Height, 110, 8, true);
            selected.Add(item);
        }
        // Start throws unless at least one skill, HP, MP or item monitor is enabled.
        if (selected.Count == 0 && !profile.HpAlertEnabled && !profile.MpAlertEnabled && !Items.Enabled) throw new InvalidOperationException("請啟用 HP、MP 或至少一個技能監控。");
        List<TextRule> textRules = []; TextStatus = "文字辨識未啟用";
        // Any failure while reading or validating the rules disables text evidence and shows the
        // exception message, but the run still starts.
        if (profile.TextEvidenceEnabled != false) try
        {
            using var rulesStream = File.OpenRead(Path.Combine(BuffCatalog.DirectoryPath, "ocr", "rules.json"));
            textRules = (List<TextRule>)new DataContractJsonSerializer(typeof(List<TextRule>)).ReadObject(rulesStream)!;
            // Rejects the whole file if any rule is null or has no Id. Seconds must lie in
            // 1..86400, and StackLimit must be null or lie in 0..86400.
            if (textRules == null || textRules.Exists(r => r == null || string.IsNullOrEmpty(r.Id) || r.Seconds < 1 || r.Seconds > 86400 || r.StackLimit is < 0 or > 86400)) throw new InvalidDataException("文字規則無效");
            TextStatus = "文字辨識：等待聊天基準";
        }
        catch (Exception ex) { textRules = []; TextStatus = "文字辨識未啟用：" + ex.Message; }
        // The tracker is created even with an empty rule list; RunTextAsync then finds no skills
        // and returns at once.
        textTracker = new TextEvidenceTracker(textRules);
        // Links the tracker's evidence object to the observation, so updates from the text loop
        // are seen by the icon loop through item.Time.
        foreach (var item in selected) if (textTracker.Skills.TryGetValue(item.Entry.Id, out var evidence)) item.Time = evidence;
        // All per-run state is reset before run is assigned and listeners are notified, so the
        // first Changed event already shows a clean run.
        observations.Clear(); observations.AddRange(selected); LastAlert = ""; FailureCode = "none"; OcrCode = "not_started"; captureWidth = captureHeight = 0; exposure = new(); skillCovered = false; latestTextFrameAt = double.NegativeInfinity; elapsedClock.Restart(); run = new CancellationTokenSource(); Message = "自動擷取／比對中…"; Notify();
        // The text task is created before RunAsync because RunAsync's finally block awaits
        // textCompletion.
        Items.Start(); Vitals.Start(); textCompletion = RunTextAsync(target, selected, run.Token); completion = RunAsync(target, selected, run);
    }

    /// <summary>
    /// Stops the sub-monitors and cancels this owner's speech even when no run exists. run is not
    /// cleared here; that happens only in RunAsync's finally block.
    /// </summary>
    public void Stop() { Items.Stop(); Vitals.Stop(); SpeechAlerts.CancelOwner(this); if (run is null) return; run.Cancel(); Message = "正在停止偵測…"; foreach (var item in observations) { item.State = "正在停止"; item.Score = item.StructureScore = null; } Notify(); }

    /// <summary>
    /// completion itself awaits the text loop, so the returned task finishes only after both loops
    /// and both sub-monitors have ended.
    /// </summary>
    public Task StopAsync() { Stop(); return Task.WhenAll(completion, Vitals.Completion, Items.Completion); }

    /// <summary>
    /// Maps an exception message to a short code by substring; the first match in this order wins,
    /// and any message matching none becomes capture_or_match_error. The text loop uses it as well.
    /// </summary>
    private static string ClassifyFailure(string text) =>
        text.Contains("覆蓋") ? "occluded" :
        text.Contains("最小化") || text.Contains("不可見") ? "not_visible" :
        text.Contains("螢幕範圍") ? "off_screen" :
        text.Contains("移動") || text.Contains("縮放") ? "geometry_changed" :
        text.Contains("細節") ? "low_detail" : "capture_or_match_error";

    /// <summary>
    /// Marks a gap in the tracker and clears latestTextFrameAt, so the next OCR frame is not
    /// treated as adjacent to earlier ones. Items that ended by text lose that end and go back to
    /// unknown presence, leaving the icon loop to set their state again.
    /// </summary>
    private void PauseChatEvidence(List<BuffObservation> selected)
    {
        textTracker!.Gap(); latestTextFrameAt = double.NegativeInfinity;
        foreach (var item in selected) if (item.Time is { ExplicitEnd: true })
        { SpeechAlerts.Cancel(this, item.Entry.Id); textTracker.ForgetEnd(item.Entry.Id); item.Presence.Unknown(); item.Repeat.Reset(); item.State = "文字暫停，等待圖示"; }
    }

    private async Task RunTextAsync(TargetWindow target, List<BuffObservation> selected, CancellationToken token)
    {
        // Returns at once when text is disabled, no rule matched a skill, or no skills are
        // selected.
        if (profile.TextEvidenceEnabled == false || textTracker!.Skills.Count == 0 || selected.Count == 0) return;
        // Size of the previous OCR frame; zero means none has been read yet.
        int priorW = 0, priorH = 0;
        // Elapsed time until which chat evidence stays paused. Each check that finds the pointer
        // over the chat moves it two seconds ahead.
        double chatResumeAt = 0;
        try
        {
            // Ends quietly on cancellation, a target change or a window mismatch; RunAsync detects
            // the target change on its own and sets the message.
            while (!token.IsCancellationRequested && getTarget() == target && Windows.Matches(target))
            {
                try
                {
                    if (ScreenCapture.PointerOverChat(target)) chatResumeAt = Elapsed.TotalSeconds + 2;
                    if (Elapsed.TotalSeconds < chatResumeAt)
                    {
                        // Opening a private/whisper tab may replace almost the whole chat.
                        // Even a successful zero-line OCR read is not valid adjacent
                        // evidence, so suspend skill updates and cancel pending speech
                        // until the normal chat view has been stable for two seconds.
                        PauseChatEvidence(selected); OcrCode = "chat_interaction"; TextStatus = "聊天欄操作中：暫停文字判定，圖示監控持續";
                        // While paused, the loop polls every 250 ms instead of reading.
                        Notify(); await Task.Delay(250, token); continue;
                    }
                    // Capture and OCR run on the thread pool. The timestamp is taken right after
                    // the capture and before OCR, so a slow read does not make the frame look
                    // newer than it is.
                    var observed = await Task.Run(() =>
                    {
                        var frame = ScreenCapture.Capture(target, optionalVitals: true, optionalSkillExposure: true, optionalItemStatus: false, optionalChat: false);
                        double capturedAt = elapsedClock.Elapsed.TotalSeconds;
                        var read = ChatOcr.Read(frame, token);
                        read.CapturedAt = capturedAt;
                        return (read, frame.PixelWidth, frame.PixelHeight);
                    }, token);
                    // The read is dropped if the run was cancelled or the target changed while OCR
                    // was running.
                    if (token.IsCancellationRequested || getTarget() != target || !Windows.Matches(target)) return;
                    // The pointer reached the chat during the read, so even a successful read is
                    // discarded and the pause begins.
                    if (ScreenCapture.PointerOverChat(target)) { chatResumeAt = Elapsed.TotalSeconds + 2; PauseChatEvidence(selected); continue; }
                    // A change of frame size is treated as a break in continuity for the tracker.
                    if (priorW != 0 && (priorW != observed.PixelWidth || priorH != observed.PixelHeight)) textTracker.Gap();
                    priorW = observed.PixelWidth; priorH = observed.PixelHeight;
                    var read = observed.read;
                    if (read.Error != null) { textTracker.Gap(); OcrCode = "engine_error"; TextStatus = "文字辨識不可用：" + read.Error; }
                    else
                    {
                        // Observe updates the per-skill evidence objects that are shared with
                        // item.Time.
                        textTracker.Observe(read.Lines, read.CapturedAt);
                        latestTextFrameAt = read.CapturedAt;
                        OcrCode = textTracker.ReaderStatus;
                        // Status codes not listed here all show the waiting text.
                        string ocrState = OcrCode == "no_overlap" ? "聊天行無法銜接"
                            : OcrCode == "too_few_lines" ? "文字不足"
                            : OcrCode == "confirming" ? "新訊息確認中"
                            : OcrCode == "confirmed" ? "已確認新訊息"
                            : OcrCode == "baseline" ? "基準已建立" : "等待新訊息";
                        TextStatus = "文字辨識 · " + textTracker.LastLineCount + " 行 · 接受事件 " + textTracker.AcceptedEvents + " · " + ocrState;
                        foreach (var item in selected)
                        {
                            // Skips items whose spell has no text rule.
                            if (item.Time is null) continue;
                            // A start applied by text cancels pending speech for the item and
                            // restarts its recovery count.
                            if (item.Time.ApplyStart(item.Presence, item.Repeat)) { SpeechAlerts.Cancel(this, item.Entry.Id); item.EndRecoveryCount = 0; item.State = "文字確認生效，等待圖示"; }
                            // An end is handled only when CanAnnounceEnd accepts the latest frame
                            // time and TakeEnd also returns true.
                            if (item.Time.CanAnnounceEnd(latestTextFrameAt) && item.Time.TakeEnd())
                            {
                                item.Presence.ConfirmTextEnd(); item.State = "文字確認失效"; item.EndRecoveryCount = 0; SpeechAlerts.Cancel(this, item.Entry.Id);
                                LastAlert = DateTime.Now.ToString("HH:mm:ss") + " 失效文字：" + item.Entry.Name + "（新訊息確認）";
                                var skillRule = SpeechAlerts.Options.Rule("skill");
                                // Repeat.Observe decides from the event, the permission to sound,
                                // the time and the repeat settings whether to speak; the repeat
                                // interval defaults to 10 seconds. The callback re-checks every
                                // condition when the speech plays, so a queued alert is dropped if
                                // the state changed in the meantime.
                                if (item.Repeat.Observe(true, skillRule.Enabled != false && !muted() && profile.BuffSoundEnabled != false, Elapsed.TotalSeconds, skillRule.RepeatEnabled, skillRule.RepeatSeconds ?? 10))
                                    SpeechAlerts.Say(this, item.Entry.Id, SpeechAlerts.SkillText(profile.AnnouncementName, item.Entry.Id, item.Entry.Name), () => IsRunning && !IsStopping && getTarget() == target && Windows.Matches(target) && !muted() && profile.BuffSoundEnabled != false && SpeechAlerts.Options.Rule("skill").Enabled != false && item.Presence.State == "疑似消失，請確認" && (item.Time?.ExplicitEnd != true || item.Time.CanAnnounceEnd(latestTextFrameAt)));
                            }
                        }
                    }
                    RecordDiagnostic("text_scan"); Notify();
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex) { textTracker.Gap(); OcrCode = ClassifyFailure(ex.Message); TextStatus = "文字擷取暫停：" + ex.Message; RecordDiagnostic("text_error"); Notify(); }
                // Polls every 100 ms while a message is being confirmed, and every 500 ms for the
                // listed reader states. Other codes, such as errors or chat interaction, wait one
                // second.
                await Task.Delay(OcrCode == "confirming" ? 100 : OcrCode is "confirmed" or "baseline" or "unchanged" or "no_overlap" or "too_few_lines" ? 500 : 1000, token);
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Icon loop that owns the lifetime of the run. It repeats every two seconds until cancelled,
    /// the target changes or an unexpected error occurs, and its finally block performs the shared
    /// cleanup.
    /// </summary>
    private async Task RunAsync(TargetWindow target, List<BuffObservation> selected, CancellationTokenSource source)
    {
        var token = source.Token;
        var elapsed = elapsedClock;
        int previousWidth = 0, previousHeight = 0;
        string endMessage = "已停止偵測";
        // Read once at start, so later profile edits do not change the occlusion messages during
        // this run.
        string affectedRole = profile.AnnouncementName;
        try
        {
            while (!token.IsCancellationRequested)
            {
                if (getTarget() != target || !Windows.Matches(target)) { endMessage = "目標視窗已變更或關閉，請重新選擇後開始。"; break; }
                // With no skills selected, the loop only keeps the run alive for the vital and
                // item monitors, checking every 500 ms.
                if (selected.Count == 0)
                {
                    Message = "血魔條／物品偵測中 · 技能偵測未啟用";
                    Notify(); await Task.Delay(TimeSpan.FromMilliseconds(500), token); continue;
                }
                try
                {
                    var observed = await Task.Run(() =>
                    {
                        token.ThrowIfCancellationRequested();
                        var raw = ScreenCapture.Capture(target, optionalVitals: true, optionalSkillExposure: false, optionalItemStatus: true);
                        // Taken right after the capture; text evidence captured later than this
                        // time is not revised by this frame.
                        double frameTime = elapsed.Elapsed.TotalSeconds;
                        int width = raw.PixelWidth, height = raw.PixelHeight;
                        var skillRegion = ScreenCapture.SkillExposureRegion(width, height);
                        int regionWidth = skillRegion.Width, regionHeight = skillRegion.Height;
                        // Keep the exposure evidence tied to this frame. A second capture
                        // could change mode, focus, or ownership between observations.
                        var crop = new CroppedBitmap(raw, skillRegion);
                        crop.Freeze();
                        // Rejects regions above 700,000 pixels; the long multiply keeps large
                        // sizes from overflowing int. For example, a 1000×800 region (800,000) is
                        // rejected.
                        if ((long)regionWidth * regionHeight > 700L * 1000L)
                            throw new InvalidOperationException("遊戲解析度超出此版自動搜尋範圍，請使用較小的視窗尺寸。");
                        var pixels = Bytes(crop);
                        double sum = 0, sumsq = 0;
                        int samples = 0;
                        // A step of 64 bytes samples every 16th pixel and averages its B, G and R
                        // bytes into one gray value.
                        for (int i = 0; i < pixels.Length; i += 64)
                        {
                            double value = (pixels[i] + pixels[i + 1] + pixels[i + 2]) / 3.0;
                            sum += value; sumsq += value * value; samples++;
                        }
                        // A variance under 9 (a standard deviation under 3 gray levels) means a
                        // flat frame. For example, an all-black region gives 0 and throws, so the
                        // error path treats it as undecidable.
                        if (samples == 0 || sumsq / samples - (sum / samples) * (sum / samples) < 9)
                            throw new InvalidOperationException("畫面缺少有效細節，暫停判定。");
                        var quality = BuffFrameQuality.Inspect(pixels);
                        var verifications = new List<BuffVerification>();
                        foreach (var item in selected)
                        {
                            token.ThrowIfCancellationRequested();
                            // An unclear frame still adds one verification per item, keeping the
                            // list index-aligned with selected for the loop below.
                            if (!quality.Clear) { verifications.Add(BuffVerification.Evaluate(null, null, quality)); continue; }
                            if (item.Entry.InactiveIcon)
                                verifications.Add(PotionStatusMatcher.Find(pixels, regionWidth, regionHeight, item.Pixels, item.Width, item.Height, quality, token, item.ActivePixels));
                            else
                            {
                                // Normal icons are scored by both the masked template match and
                                // the contour match, and Evaluate combines the two results.
                                var template = MaskedMatcher.Find(pixels, regionWidth, regionHeight, item.Pixels, item.Width, item.Height, item.Mask, nominal: 56, token);
                                var contour = ContourMatcher.Find(pixels, regionWidth, regionHeight, item.Pixels, item.Width, item.Height, nominal: 56, token);
                                verifications.Add(BuffVerification.Evaluate(template, contour, quality));
                            }
                        }
                        return (verifications, width, height, frameTime);
                    }, token);
                    if (token.IsCancellationRequested) break;
                    if (getTarget() != target || !Windows.Matches(target)) { endMessage = "目標視窗已變更或關閉，請重新選擇後開始。"; break; }
                    var verifications = observed.verifications;
                    // The first frame never resets; after that, any change in size does.
                    bool resetGeometryHistory = previousWidth != 0 && (previousWidth != observed.width || previousHeight != observed.height);
                    // A frame that got this far counts as the skill area being visible, so
                    // occluded speech is cancelled. Recovered lets the recovery message be spoken
                    // once after a covered spell.
                    skillCovered = false;
                    exposure.Observe(false, elapsed.Elapsed.TotalSeconds);
                    SpeechAlerts.Cancel(this, "skill-occluded");
                    if (exposure.Recovered && profile.SkillOcclusionSpeechEnabled != false && !muted())
                        SpeechAlerts.Say(this, "skill-uncovered", affectedRole + "，遮擋已解除，恢復技能判定", () => IsRunning && !IsStopping && getTarget() == target && Windows.Matches(target) && !muted() && profile.SkillOcclusionSpeechEnabled != false && !skillCovered);
                    FailureCode = "none";
                    previousWidth = observed.width; previousHeight = observed.height;
                    captureWidth = observed.width; captureHeight = observed.height;
                    // After a resize, presence and repeat history restart for every item except
                    // those that ended by text, which keep their end state.
                    if (resetGeometryHistory)
                    {
                        textTracker!.Gap();
                        foreach (var item in selected)
                        {
                            item.EndRecoveryCount = 0;
                            if (item.Time is not { ExplicitEnd: true }) { SpeechAlerts.Cancel(this, item.Entry.Id); item.Presence.Reset(); item.Repeat.Reset(); }
                        }
                    }
                    // Audit already-loaded rules only when their original capture time is
                    // not newer than this frame. A late frame cannot revoke a confirmation.
                    var changed = new List<string>();
                    // verifications[i] belongs to selected[i] because the capture step added
                    // exactly one entry per item in the same order.
                    for (int i = 0; i < selected.Count; i++)
                    {
                        var item = selected[i]; var verification = verifications[i];
                        if (item.Time is not null && item.Time.IsOlderFrame(observed.frameTime)) continue;
                        double score = verification.Score;
                        // While a text countdown is pending, a score of 0.7 or lower becomes NaN,
                        // so the frame is undecidable instead of counting as absent. For example,
                        // 0.5 becomes NaN, while 0.75 is kept.
                        if (item.Time is {} evidenceTime && evidenceTime.Pending(elapsed.Elapsed.TotalSeconds) && score <= 0.7)
                        { score = double.NaN; verification.Reason = "圖示與文字倒數不一致，等待確認"; }
                        bool explicitEnd = item.Time is { ExplicitEnd: true };
                        if (explicitEnd)
                        {
                            // Counts consecutive frames scoring at least 0.84; a lower or NaN
                            // score resets the count. For example, 0.9 then 0.9 clears the
                            // explicit end on the second frame, whereas 0.9, 0.6, 0.9 leaves the
                            // count at 1.
                            item.EndRecoveryCount = score >= 0.84 ? item.EndRecoveryCount + 1 : 0;
                            // Ordinary text-only evidence cannot clear a player-initiated
                            // cancellation. The visual buff must disappear long enough, and
                            // only new post-stop OCR/chat observations can resume it later.
                            if (item.EndRecoveryCount >= 2) { item.Time.ExplicitEnd = false; item.Time.Deadline = null; item.EndRecoveryCount = 0; explicitEnd = false; }
                        }
                        else item.EndRecoveryCount = 0;
                        // An explicit text end forces the confirmed-ended presence. Otherwise the
                        // score updates presence, and the return value reports whether a
                        // disappearance occurred on this frame.
                        bool disappeared = explicitEnd ? item.Presence.ConfirmTextEnd() : item.Presence.Observe(score, elapsed.Elapsed.TotalSeconds);
                        // Icon-estimated timers advance from the presence state using the catalog
                        // duration.
                        item.IconTime?.Observe(item.Presence, item.Entry.Duration, elapsed.Elapsed.TotalSeconds);
                        if (disappeared) changed.Add(item.Entry.Name);
                        var skillRule = SpeechAlerts.Options.Rule("skill");
                        // Sound is allowed only for the suspected-missing state, with alerts
                        // enabled and not muted. For an explicit end, CanAnnounceEnd must also
                        // accept the latest text frame.
                        bool suspectedSound = (!explicitEnd || item.Time!.CanAnnounceEnd(latestTextFrameAt)) && skillRule.Enabled != false && item.Presence.State == "疑似消失，請確認" && !muted() && profile.BuffSoundEnabled != false;
                        // Explicit ends are spoken with SkillText, and other disappearances with
                        // SkillCheckText.
                        if (item.Repeat.Observe(disappeared, suspectedSound, elapsed.Elapsed.TotalSeconds, skillRule.RepeatEnabled, skillRule.RepeatSeconds ?? 10))
                            SpeechAlerts.Say(this, item.Entry.Id, explicitEnd ? SpeechAlerts.SkillText(profile.AnnouncementName, item.Entry.Id, item.Entry.Name) : SpeechAlerts.SkillCheckText(profile.AnnouncementName, item.Entry.Id, item.Entry.Name), () => IsRunning && !IsStopping && getTarget() == target && Windows.Matches(target) && !muted() && profile.BuffSoundEnabled != false && SpeechAlerts.Options.Rule("skill").Enabled != false && item.Presence.State == "疑似消失，請確認" && (item.Time?.ExplicitEnd != true || item.Time.CanAnnounceEnd(latestTextFrameAt)));
                        else if (!suspectedSound) SpeechAlerts.Cancel(this, item.Entry.Id);
                        // A NaN score shows the verification reason instead of the presence state.
                        item.State = explicitEnd ? "文字確認失效" : double.IsNaN(score) ? "無法判定：" + verification.Reason : item.Presence.State; item.Score = verification.ColorScore; item.StructureScore = verification.StructureScore;
                    }
                    // Lists every item that disappeared on this frame in a single alert line.
                    if (changed.Count > 0) LastAlert = DateTime.Now.ToString("HH:mm:ss") + " 疑似消失：" + string.Join("、", changed) + "（新訊息確認）";
                    RecordDiagnostic("frame");
                    Message = "偵測中 · 更新 " + DateTime.Now.ToString("HH:mm:ss") + " · 2 秒後再擷取";
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    FailureCode = ClassifyFailure(ex.Message);
                    // Covered only when the failure is an occlusion exception from another program
                    // over this exact window. Every other failure marks the exposure unknown.
                    skillCovered = ex is SkillAreaOcclusionException blocked && blocked.ExternalProgram && blocked.AffectedWindow == target.Handle;
                    if (!skillCovered) exposure.Unknown();
                    SpeechAlerts.Cancel(this, "skill-uncovered");
                    if (skillCovered)
                    {
                        // Observe returns true on a transition into covered, so the occlusion
                        // message is spoken once per spell.
                        if (exposure.Observe(true, Elapsed.TotalSeconds) && profile.SkillOcclusionSpeechEnabled != false && !muted())
                            SpeechAlerts.Say(this, "skill-occluded", affectedRole + "，目前技能欄位被其它使用程序遮住無法判定", () => IsRunning && !IsStopping && getTarget() == target && Windows.Matches(target) && !muted() && profile.SkillOcclusionSpeechEnabled != false && skillCovered);
                    }
                    if (!skillCovered) SpeechAlerts.Cancel(this, "skill-occluded");
                    Message = "無法判定：" + ex.Message;
                    // Items that ended by text keep their state; all others become unknown and
                    // lose their pending speech.
                    foreach (var item in selected)
                    {
                        if (item.Time is not { ExplicitEnd: true })
                        {
                            SpeechAlerts.Cancel(this, item.Entry.Id); item.Presence.Unknown(); item.Repeat.Reset(); item.State = "無法判定";
                        }
                        item.Score = item.StructureScore = null;
                    }
                    RecordDiagnostic("capture_or_match_error");
                }
                Notify();
                // Cancellation during this wait throws and leaves the loop through the
                // cancellation catch.
                await Task.Delay(TimeSpan.FromSeconds(2), token);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { endMessage = "監控已停止：" + ex.Message; }
        finally
        {
            // Cancelling here also stops the text loop when this loop exits through a window
            // change or an error rather than through Stop.
            source.Cancel();
            // An error from the text loop replaces the end message.
            try { await textCompletion; } catch (Exception ex) { endMessage = "文字監控已停止：" + ex.Message; }
            // The stopped sample is recorded while run is still set, so it shows Running as true.
            // run becomes null last, so IsRunning and IsStopping change only after cleanup, and
            // Start becomes possible again.
            RecordDiagnostic("stopped"); Items.Stop(); Vitals.Stop(); SpeechAlerts.CancelOwner(this); elapsed.Stop(); source.Dispose(); run = null;
            // Clears per-item presence, repeat and score state so the UI shows every skill as
            // stopped.
            foreach (var item in selected) { item.Presence.Reset(); item.Repeat.Reset(); item.State = "已停止"; item.Score = item.StructureScore = null; }
            Message = endMessage; Notify();
        }
    }
}
