/*
 * Watches the first eight quickbar slots. SlotPixels sorts a cell into present, empty or unknown.
 * QuantityTransition (and SlotTransition for presence) debounce readings across polls.
 * ItemSlotMonitor captures the target window about every 700 ms and reads the quickbar page and
 * counts. It announces page changes and low counts through SpeechAlerts, fills Status, and raises
 * Changed.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace LineageStatusMonitor;

/// <summary>
/// Arms after two Present readings in a row and reports once after three Empty readings in a row;
/// the sequence P,P,E,E,E returns true on the fifth call, and further Empty readings return false
/// until it is re-armed.
/// </summary>
public sealed class SlotTransition
{
    private int present, empty;
    private bool armed;
    public bool Exhausted { get; private set; }

    /// <returns>剛從曾經亮過的狀態連續轉成空白。瞬間空白與未知均不回報。</returns>
    public bool Observe(SlotReading value)
    {
        // Unknown resets both counters but keeps armed and Exhausted.
        if (value == SlotReading.Unknown) { present = empty = 0; return false; }
        if (value == SlotReading.Present)
        {
            empty = 0; if (++present >= 2) { armed = true; Exhausted = false; }
            return false;
        }
        present = 0;
        if (++empty < 3 || !armed) return false;
        armed = false; Exhausted = true;
        return true;
    }
}

/// <summary>
/// 數量連續三次不高於門檻時播報一次，連續兩次回到門檻之上才可再次播報；未知會清除計數。
/// </summary>
public sealed class QuantityTransition
{
    private int low, high;
    private bool notified;
    public bool IsLow { get; private set; }
    public bool Observe(int value, int threshold)
    {
        // A negative value means unreadable. It clears the counters and IsLow but not notified, so
        // an unknown reading never re-enables the alert.
        if (value < 0) { high = low = 0; IsLow = false; return false; }
        if (value > threshold)
        {
            low = 0; IsLow = false; if (++high >= 2) notified = false;
            return false;
        }
        // With a threshold of 5, the readings 4, 3, 5 return true on the third call; the alert
        // returns only after two readings above 5.
        high = 0; IsLow = ++low >= 3;
        if (!IsLow || notified) return false;
        notified = true; return true;
    }
}
/// <summary>
/// 以亮點比例與空格樣板判定一格是否放著物品；只讀像素，不送出輸入。
/// </summary>
public static class SlotPixels
{
    public static byte[] Normalize(BitmapSource source)
    {
        var scaled = new TransformedBitmap(source, new ScaleTransform(32.0 / source.PixelWidth, 32.0 / source.PixelHeight));
        var converted = new FormatConvertedBitmap(scaled, System.Windows.Media.PixelFormats.Bgra32, null, 0);
        // Each cell becomes a 32×32 BGRA buffer with a stride of 128 bytes, so cells of any size
        // can be compared with the templates.
        var pixels = new byte[32 * 32 * 4]; converted.CopyPixels(pixels, 128, 0); return pixels;
    }

    public static SlotReading Read(byte[] pixels, byte[][] emptyTemplates)
    {
        double bright = 0;
        for (int i = 0; i < pixels.Length; i += 4)
            if (Math.Max(pixels[i], Math.Max(pixels[i + 1], pixels[i + 2])) > 145) bright++;
        // More than 10% of the 1024 pixels (103 or more) with a channel above 145 counts as
        // Present.
        if (bright / 1024 > .10) return SlotReading.Present;
        // The value starts at 255, so with no templates it stays there and the result is never
        // Empty. Each template score is the mean absolute difference over 3072 color values.
        double difference = 255;
        foreach (var template in emptyTemplates)
        {
            double total = 0;
            for (int i = 0; i < pixels.Length; i += 4)
                for (int c = 0; c < 3; c++) total += Math.Abs(pixels[i + c] - template[i + c]);
            difference = Math.Min(difference, total / 3072);
        }
        // Empty needs both a close template match (under 19) and under 2.5% bright pixels;
        // anything else is Unknown.
        return difference < 19 && bright / 1024 < .025 ? SlotReading.Empty : SlotReading.Unknown;
    }
}

public sealed class ItemSlotMonitor
    {
        private readonly Profile profile;
        private readonly Func<TargetWindow> target;
        private readonly Func<bool> muted;
        private CancellationTokenSource? run;
        private QuantityTransition[]? states;
        private bool[]? seenItems;
        private PageTransition? pages;
        private int visiblePage;
        public event Action? Changed;
        public Task Completion { get { return completion; } }
        private Task completion = Task.FromResult(0);
        public bool IsRunning { get { return run != null; } }
        public bool Enabled { get { return profile.ItemSlots?.Any(x => x?.Enabled == true) == true; } }
        /// <summary>
        /// Holds one text per slot, written by Loop and read by Changed subscribers.
        /// </summary>
        public readonly string[] Status = Enumerable.Repeat("未監控", 8).ToArray();
        public ItemSlotMonitor(Profile profile, Func<TargetWindow> target, Func<bool> isMuted)
        { this.profile = profile; this.target = target; muted = isMuted; }
        private void Notify() { Changed?.Invoke(); }
        public void Start()
        {
            // run stays set until Loop's finally clears it, so Start throws until Completion
            // finishes after a Stop.
            if (run != null) throw new InvalidOperationException("物品監控正在停止。");
            pages = new PageTransition(); visiblePage = 0;
            seenItems = new bool[8];
            states = Enumerable.Range(0, 8).Select(_ => new QuantityTransition()).ToArray();
            // The target is captured once; the loop ends when target() no longer returns it.
            run = new CancellationTokenSource(); completion = Loop(target(), run);
        }
        /// <summary>
        /// Only requests cancellation; Loop's finally does the cleanup.
        /// </summary>
        public void Stop() { SpeechAlerts.CancelOwner(this); run?.Cancel(); }
        private async Task Loop(TargetWindow window, CancellationTokenSource source)
        {
            var token = source.Token;
            string? failure = null;
            try
            {
                // Templates are loaded once per run; a missing file reaches the outer catch, and
                // the status becomes a not-started failure.
                byte[][] templates = new[] { "empty", "empty-selected" }.Select(name => SlotPixels.Normalize(new BitmapImage(
                    new Uri(Path.Combine(BuffCatalog.DirectoryPath, "items", name + ".png"))))).ToArray();
                // A cancelled delay throws OperationCanceledException, which ends the loop quietly
                // through the outer catch.
                for (; !token.IsCancellationRequested && target() == window && Windows.Matches(window);
                    await Task.Delay(700, token))
                {
                    try
                    {
                        int page = 0;
                        int[] values = await Task.Run(() =>
                        {
                            var frame = ScreenCapture.Capture(window, true, false, false, true);
                            var region = ItemCountOcr.AutomaticRegion(frame.PixelWidth, frame.PixelHeight);
                            page = QuickbarPage.Read(frame);
                            // When the page is not 1, the size check and slot reads are skipped
                            // and all counts are -1.
                            if (page != 1) return Enumerable.Repeat(-1, 8).ToArray();
                            if (!region.Fits(frame.PixelWidth, frame.PixelHeight))
                                throw new InvalidOperationException("遊戲視窗尺寸不足，無法定位快捷欄。");
                            var slotReadings = new SlotReading[8];
                            for (int i = 0; i < 8; i++)
                            {
                                int w = region.Width / 4, h = region.Height / 2;
                                // 向內縮減裁切，避開快捷欄格子的外框。
                                int inset = (int)(w * .16), insetY = (int)(h * .16);
                                var rect = new Int32Rect(region.X + i % 4 * w + inset,
                                    region.Y + i / 4 * h + insetY, w - inset * 2, h - insetY * 2);
                                slotReadings[i] = SlotPixels.Read(SlotPixels.Normalize(new CroppedBitmap(frame, rect)), templates);
                            }
                            var read = ItemCountOcr.Read(frame, region, token);
                            for (int i = 0; i < 8; i++)
                            {
                                if (read[i] > 0 || slotReadings[i] == SlotReading.Present) seenItems![i] = true;
                                // A slot that once showed an item and now looks empty, with no
                                // readable digits, counts as 0, so using up its last item can
                                // still trigger the low alert.
                                if (slotReadings[i] == SlotReading.Empty && read[i] < 0 && seenItems![i]) read[i] = 0;
                            }
                            return read;
                        }, token);
                        // Results are dropped when a stop or a target change happened while the
                        // capture ran.
                        if (token.IsCancellationRequested || target() != window) return;
                        visiblePage = page;
                        bool reached = pages!.Observe(page);
                        // A queued page announcement is cancelled when speech is off, the page is
                        // unknown, or the page is not yet the confirmed current one.
                        if (profile.PageSwitchSpeechEnabled == false || page == 0 || page != pages.Current)
                            SpeechAlerts.Cancel(this, "quickbar-page");
                        if (reached && profile.PageSwitchSpeechEnabled != false && !muted())
                        {
                            int announced = pages.Current;
                            // The condition holds only while this run is current, the window still
                            // matches, speech is allowed, and the visible page is still the one
                            // announced.
                            SpeechAlerts.Say(this, "quickbar-page",
                                SpeechAlerts.WithCharacter(profile.AnnouncementName, $"您的物品欄位目前切換到 F{announced}"),
                                () => run == source && !token.IsCancellationRequested && target() == window && Windows.Matches(window)
                                    && !muted() && profile.PageSwitchSpeechEnabled != false && visiblePage == announced);
                        }
                        // Off page 1, or before page 1 is confirmed, all slot state and alerts are
                        // reset so counts never carry over between pages.
                        if (page != 1 || pages.Current != 1)
                        {
                            for (int i = 0; i < 8; i++)
                            {
                                states![i] = new QuantityTransition(); seenItems![i] = false;
                                SpeechAlerts.Cancel(this, "item-" + i);
                                Status[i] = page == 0 ? "快捷列頁籤無法判定" : $"目前 F{page}，F1 物品數量暫停判定";
                            }
                            Notify(); continue;
                        }
                        for (int i = 0; i < 8; i++)
                        {
                            var slot = profile.ItemSlots != null && i < profile.ItemSlots.Length ? profile.ItemSlots[i] : null;
                            if (slot == null || !slot.Enabled) { Status[i] = "未監控"; continue; }
                            // A negative threshold is clamped to 0 for the transition, while the
                            // status text shows the raw value.
                            bool shouldSpeak = states![i].Observe(values[i], Math.Max(0, slot.Threshold));
                            Status[i] = values[i] < 0 ? "剩餘數量 未知"
                                : "剩餘數量 " + values[i] + " ／ ≤ " + slot.Threshold + (states[i].IsLow ? " 已達提醒門檻" : "");
                            int captured = i; var key = "item-" + i;
                            // A queued alert is cancelled once the count is unknown or back above
                            // the threshold.
                            if (values[i] < 0 || values[i] > slot.Threshold) SpeechAlerts.Cancel(this, key);
                            if (shouldSpeak && !muted())
                            {
                                string text = string.IsNullOrWhiteSpace(slot.Message) ? "數量不足" : slot.Message.Trim();
                                SpeechAlerts.Say(this, key, SpeechAlerts.WithCharacter(profile.AnnouncementName, text),
                                    () => run == source && !token.IsCancellationRequested && target() == window
                                        && Windows.Matches(window) && !muted() && states[captured].IsLow);
                            }
                        }
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex)
                    { visiblePage = 0; pages!.Observe(0); SpeechAlerts.CancelOwner(this);
                        // After an iteration error, each slot gets -1 to clear its debounce
                        // counters and shows the message; the loop goes on to the next poll.
                        for (int i = 0; i < 8; i++) { states![i].Observe(-1, 0); Status[i] = "無法判定：" + ex.Message; } }
                    Notify();
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { failure = "未啟動：" + ex.Message; }
            finally
            {
                // Runs on every exit path: it clears speech and the run so that Start can run
                // again, and resets Status.
                SpeechAlerts.CancelOwner(this);
                source.Dispose(); run = null;
                // failure is set only by the outer catch; otherwise each slot goes back to the
                // not-monitored text.
                for (int i = 0; i < 8; i++) Status[i] = failure ?? "未監控";
                Notify();
            }
        }
    }
