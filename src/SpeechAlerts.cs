/*
 * Queues spoken alerts and plays them one at a time, either through the Windows speech synthesizer
 * or through offline voice packs that return WAV bytes. Say adds a cue to the pending list, and
 * Pump starts the highest-priority allowed cue. Completion then feeds back into Pump, either from
 * the synthesizer's SpeakCompleted event or from a dispatcher timer sized to the WAV length. All
 * state is static and is touched on the UI dispatcher thread; background synthesis results are
 * marshalled back through the dispatcher before any field changes. Shutdown sets the disposed
 * flag, which makes every later call and late callback a no-op.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Media;
using System.Speech.Synthesis;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using System.IO;
using System.Text.Json;

namespace LineageStatusMonitor;

public static class SpeechAlerts
{
    /// <summary>
    /// True when the owner has a cue playing or waiting; &amp;&amp; binds tighter than ||, so
    /// either half alone is enough.
    /// </summary>
    public static bool IsBusy(object owner)
        => active is not null && active.Owner == owner
           || pending.Any(c => c.Owner == owner);

    /// <summary>
    /// One queued utterance; Owner plus Key identify it for de-duplication and cancellation, and
    /// Allowed is re-checked before it plays.
    /// </summary>
    private sealed class Cue
    {
        public object Owner = null!;
        public string Key = null!;
        public string Text = null!;
        public Func<bool> Allowed = null!;
        public bool CancelRequested;
        public int Priority;
        public VoiceSettings Settings = null!;
    }

    /// <summary>
    /// Waiting cues in insertion order; Pump picks by Priority, and OrderByDescending is stable, so
    /// among equal priorities the earliest entry wins.
    /// </summary>
    private static readonly List<Cue> pending = new();
    /// <summary>
    /// Synthesized WAV bytes for preview cues only, keyed by voice, rate and text; guarded by its
    /// own lock because Synthesize runs on a pool thread.
    /// </summary>
    private static readonly Dictionary<string, byte[]> previewAudio = new();
    private static readonly object traceLock = new();
    /// <summary>
    /// Appends a JSON line per phase for preview cues only, under logs in the storage directory;
    /// once the file reaches 128 KiB nothing more is written.
    /// </summary>
    private static void TracePreview(Cue cue, string phase, string? error = null)
    {
        if (cue is null || cue.Key != "preview") return;
        try
        {
            lock (traceLock)
            {
                string dir = Path.Combine(Storage.DirectoryPath, "logs");
                Directory.CreateDirectory(dir);
                string file = Path.Combine(dir, "voice-preview.jsonl");
                if (File.Exists(file) && new FileInfo(file).Length >= 128 * 1024) return;
                File.AppendAllText(file, JsonSerializer.Serialize(new
                {
                    time = DateTime.UtcNow,
                    phase,
                    voice = cue.Settings.VoiceName,
                    error
                }) + Environment.NewLine);
            }
        }
        catch
        {
            // Diagnostics must never affect playback or monitoring.
        }
    }

    /// <summary>
    /// Created lazily by Ready and reused for every system-voice cue until Shutdown.
    /// </summary>
    private static SpeechSynthesizer? engine;
    private static Cue? active;
    /// <summary>
    /// The prompt the synthesizer is speaking; Completed ignores events whose prompt is not this
    /// one.
    /// </summary>
    private static Prompt? prompt;
    /// <summary>
    /// unavailable latches after the first failed engine start, so Ready never retries during this
    /// run.
    /// </summary>
    private static bool disposed, unavailable;
    public static VoiceSettings Options = new();
    /// <summary>
    /// The offline fields are non-null only while an offline cue is active; FinishOffline and
    /// Shutdown release them.
    /// </summary>
    private static CancellationTokenSource? offlineCancellation;
    private static System.Media.SoundPlayer? offlinePlayer;
    private static System.IO.MemoryStream? offlineStream;
    private static DispatcherTimer? offlineTimer;
    /// <summary>
    /// Replaceable synthesis hook; voice ids with the kokoro prefix go to that pack and every other
    /// id goes to the general offline pack.
    /// </summary>
    internal static Func<string, string, int, CancellationToken, byte[]> OfflineSynthesis =
        (text, voice, rate, cancellation) =>
            (voice ?? "").StartsWith("offline:kokoro:", StringComparison.Ordinal)
                ? KokoroVoicePack.Default.Synthesize(text, voice, rate, cancellation)
                : OfflineVoicePack.Default.Synthesize(text, voice, rate, cancellation);
    private static byte[] Synthesize(Cue cue, CancellationToken cancellation)
    {
        // Only previews are cached; a null rate counts as 3, so unset and 3 share an entry.
        string? cacheKey = cue.Key == "preview" ? (cue.Settings.VoiceName + "\n" + (cue.Settings.Rate ?? 3) + "\n" + cue.Text) : null;
        cancellation.ThrowIfCancellationRequested();
        if (cacheKey is not null)
            lock (previewAudio)
                if (previewAudio.TryGetValue(cacheKey, out byte[] cachedAudio))
                {
                    TracePreview(cue, "cache_hit");
                    return cachedAudio;   // cache hit performs no synthesis
                }
        TracePreview(cue, "synthesis_started");
        byte[] audio = OfflineSynthesis(cue.Text, cue.Settings.VoiceName, cue.Settings.Rate ?? 3, cancellation);
        cancellation.ThrowIfCancellationRequested();
        // Caches only results that look like a WAV file: more than a 44-byte header, with RIFF at
        // offset 0 and WAVE at offset 8.
        if (cacheKey is not null && audio.Length > 44
            && System.Text.Encoding.ASCII.GetString(audio, 0, 4) == "RIFF"
            && System.Text.Encoding.ASCII.GetString(audio, 8, 4) == "WAVE")
            lock (previewAudio)
            {
                // The cache holds at most 8 entries; adding a ninth empties it first instead of
                // evicting one.
                if (previewAudio.Count >= 8) previewAudio.Clear();
                previewAudio[cacheKey] = audio;
            }
        TracePreview(cue, "synthesis_ready");
        return audio;
    }
    public static string Status { get; private set; } = "語音：按「試聽技能播報」檢查中文語音。";
    public static event Action? StatusChanged;
    public static string WithCharacter(string? name, string words)
        => Options.AnnounceCharacter && !string.IsNullOrWhiteSpace(name) ? $"{name}，{words}" : words;
    public static string SkillText(string? name, string id, string full)
        => WithCharacter(name, $"{Options.Alias(id, full)}失效。 ");
    public static string SkillCheckText(string? name, string id, string full)
        => WithCharacter(name, $"{Options.Alias(id, full)}狀態請確認。 ");
    private static VoiceSettings SupportedVoice(VoiceSettings? value)
    {
        // Male styles are not offered; they, and aishell3 ids the pack cannot find, become
        // female-all with an empty name, which Pump resolves to the best zh-TW then zh-CN female
        // voice.
        VoiceSettings settings = (value ?? new()).Copy();
        if (DesiredGender(settings.Style) == VoiceGender.Male
            || ((settings.VoiceName ?? "").StartsWith("offline:aishell3:", StringComparison.Ordinal)
                && OfflineVoicePack.Find(settings.VoiceName) is null))
        {
            settings.Style = "female-all";
            settings.VoiceName = "";
        }
        return settings;
    }
    public static void Configure(VoiceSettings? value)
    {
        // Stops everything queued or playing before the new settings apply.
        CancelAll();
        Options = SupportedVoice(value);
        SetStatus("語音設定已套用，請試聽確認聲線。");
    }
    private static void SetStatus(string message)
    {
        Status = message;
        StatusChanged?.Invoke();
    }

    public static List<System.Speech.Synthesis.VoiceInfo> Voices()
    {
        if (!Ready()) return new();
        // Lists enabled Chinese voices, collapsing names that differ only by a " Desktop" suffix
        // or case; the first of each group is kept.
        return engine!.GetInstalledVoices().Where(v => v.Enabled &&
                v.VoiceInfo.Culture.TwoLetterISOLanguageName == "zh")
            .Select(v => v.VoiceInfo).GroupBy(v => v.Name.Replace(" Desktop", "").Trim(), StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First()).ToList();
    }

    internal static bool IsOffline(string? id)
        => (id ?? "").StartsWith("offline:aishell3:", StringComparison.Ordinal)
            || (id ?? "").StartsWith("offline:kokoro:", StringComparison.Ordinal);
    private static string OfflineName(string? id)
        => (KokoroVoicePack.Find(id) ?? OfflineVoicePack.Find(id))?.Name ?? "離線語音";
    public static List<VoiceOption> Choices(string style)
    {
        // Offers at most one system voice: female, Hanhan first, then zh-TW, then zh-CN; Kokoro
        // options follow only when that pack is installed.
        var system = Voices().Where(v => v.Gender == VoiceGender.Female)
            .OrderBy(v => v.Name.Contains("Hanhan") ? 0 : 1)
            .ThenBy(v => v.Culture.Name == "zh-TW" ? 0 : v.Culture.Name == "zh-CN" ? 1 : 2)
            .FirstOrDefault();
        var values = system is null ? new List<VoiceOption>() :
            new() { new VoiceOption {
                    Id = system.Name,
                    Name = system.Name.Contains("Hanhan") ? "預設 · Hanhan" : "系統預設 · " + system.Name,
                    Gender = system.Gender }};
        if (KokoroVoicePack.Default.IsInstalled) values.AddRange(KokoroVoicePack.Options);
        return values;
    }
    public static VoiceGender DesiredGender(string style)
        => style == "mature" || style == "young" ? VoiceGender.Male : VoiceGender.Female;
    private static bool SameVoice(string? left, string? right)
        => string.Equals((left ?? "").Replace(" Desktop", "").Trim(),
            (right ?? "").Replace(" Desktop", "").Trim(), StringComparison.OrdinalIgnoreCase);

    public static bool Validate(VoiceSettings value, out string message)
    {
        // Kokoro voices need only a known id and an installed pack, with no gender check; aishell3
        // voices must also match the style's gender.
        if ((value.VoiceName ?? "").StartsWith("offline:kokoro:", StringComparison.Ordinal))
        {
            bool ready = KokoroVoicePack.Find(value.VoiceName) is not null
                         && KokoroVoicePack.Default.IsInstalled;
            message = ready ? "" : "所選語音包尚未就緒，請先使用預設語音。";
            return ready;
        }
        if (value.VoiceName is { } name && name.StartsWith("offline:aishell3:", StringComparison.Ordinal))
        {
            var voice = OfflineVoicePack.Find(name);
            bool ready = voice is not null && voice.Gender == DesiredGender(value.Style)
                         && OfflineVoicePack.Default.IsInstalled;
            message = ready ? "" : "所選離線聲線不可用，請下載擴充包或選擇系統預設。";
            return ready;
        }
        var voices = Voices().Where(v => v.Gender == DesiredGender(value.Style)).ToList();
        // With no name chosen, any installed voice of the wanted gender passes; otherwise the name
        // must match one, ignoring case and " Desktop".
        bool ok = string.IsNullOrEmpty(value.VoiceName) ? voices.Count > 0 :
            voices.Any(v => SameVoice(v.Name, value.VoiceName));
        message = ok ? "" : $"找不到所選的中文{(DesiredGender(value.Style) == VoiceGender.Female ? "女聲" : "男聲")}，請選擇已有聲線或安裝相應語音。";
        return ok;
    }
    private static bool Ready()
    {
        // Starts the engine on first use, selecting zh-TW, else zh-CN, else any Chinese voice; on
        // failure the synthesizer is disposed and unavailable latches.
        if (disposed || unavailable) return false;
        if (engine is not null) return true;
        SpeechSynthesizer? value = null;
        try
        {
            value = new SpeechSynthesizer();
            var voices = value.GetInstalledVoices()
                .Where(v => v.Enabled && v.VoiceInfo.Culture.TwoLetterISOLanguageName == "zh")
                .ToList();
            var selected = voices.FirstOrDefault(v => v.VoiceInfo.Culture.Name == "zh-TW")
                ?? voices.FirstOrDefault(v => v.VoiceInfo.Culture.Name == "zh-CN")
                ?? voices.FirstOrDefault();
            if (selected is null) throw new InvalidOperationException("找不到可用中文語音。請安裝 Windows 中文文字轉語音後，重新開啟工具。");
            value.SelectVoice(selected.VoiceInfo.Name);
            value.SetOutputToDefaultAudioDevice();
            value.Rate = 0;
            value.Volume = 100;
            // Subscribed once here; Shutdown unsubscribes before disposing.
            value.SpeakCompleted += Completed;
            engine = value;
            SetStatus($"語音：{selected.VoiceInfo.Name} · {selected.VoiceInfo.Culture.Name}");
            return true;
        }
        catch (Exception exception)
        {
            value?.Dispose();
            unavailable = true;
            SetStatus($"語音不可用：{exception.Message}（文字提醒仍正常）");
            return false;
        }
    }
    public static bool Say(object owner, string key, string text, Func<bool> allowed,
        int priority = 1, VoiceSettings? settings = null)
    {
        // Returns true when the cue is playing or queued, including the de-duplicated cases, and
        // false when it was refused.
        if (disposed || !allowed() || string.IsNullOrWhiteSpace(text)) return false;
        // A playing cue that is already being cancelled does not count, so the same key can be
        // queued again to replay.
        if (active is not null && !active.CancelRequested && active.Owner == owner && active.Key == key) return true; // still playing
        if (pending.Any(c => c.Owner == owner && c.Key == key)) return true; // queued
        VoiceSettings voice = SupportedVoice(settings ?? Options);
        // Offline voices skip the system engine check, so they still work when no Windows Chinese
        // voice exists.
        if (!IsOffline(voice.VoiceName) && !Ready()) return false;
        if (Options.PriorityEnabled == false) priority = 1;
        var cue = new Cue { Owner = owner, Key = key, Text = text, Allowed = allowed,
            Priority = priority, Settings = voice };
        pending.Add(cue);
        TracePreview(cue, "queued");
        if (key == "preview" && active is not null) SetStatus("試聽已排入，正在等待目前播報完成。");
        // Preemption: only a strictly higher priority interrupts. The interrupted cue goes back to
        // the front, if still allowed, and restarts from the beginning later. Pump then returns at
        // once because active stays set until the cancellation completes.
        if (active is not null && !active.CancelRequested && priority > active.Priority)
        {
            if (active.Allowed()) pending.Insert(0, active);
            CancelActive();
        }
        Pump();
        return true;
    }

    private static void Pump()
    {
        // Only one cue plays at a time; each completion path clears active and calls Pump again.
        if (disposed || active is not null) return;
        while (pending.Count > 0)
        {
            var cue = pending.OrderByDescending(c => c.Priority).First();
            pending.Remove(cue);
            // Cues whose condition no longer holds are dropped silently, and the loop tries the
            // next.
            if (!cue.Allowed()) continue;
            cue.CancelRequested = false;
            active = cue;
            try
            {
                // Offline playback finishes asynchronously; FinishOffline clears active and pumps
                // again.
                if (IsOffline(cue.Settings.VoiceName))
                {
                    StartOffline(cue);
                    return;
                }
                if (!Ready()) throw new InvalidOperationException("系統語音不可用。");
                var voices = engine!.GetInstalledVoices().Where(v => v.Enabled
                    && v.VoiceInfo.Culture.TwoLetterISOLanguageName == "zh"
                    && v.VoiceInfo.Gender == DesiredGender(cue.Settings.Style))
                    .Select(v => v.VoiceInfo).ToList();
                // An exact name match is preferred, then one ignoring " Desktop" and case; with no
                // name, zh-TW ranks above zh-CN.
                var voice = !string.IsNullOrEmpty(cue.Settings.VoiceName)
                    ? voices.FirstOrDefault(v => v.Name == cue.Settings.VoiceName)
                      ?? voices.FirstOrDefault(v => SameVoice(v.Name, cue.Settings.VoiceName))
                    : voices.OrderBy(v => v.Culture.Name == "zh-TW" ? 0 : v.Culture.Name == "zh-CN" ? 1 : 2).FirstOrDefault();
                if (voice is null)
                    throw new InvalidOperationException("所選性別沒有可用的中文聲線，請到語音設定選擇已安裝的聲音。");
                engine.SelectVoice(voice.Name);
                // Rate is clamped to 0..6, so 9 plays at 6 and null plays at 3.
                engine.Rate = Math.Max(0, Math.Min(6, cue.Settings.Rate ?? 3));
                var builder = new PromptBuilder(voice.Culture);
                builder.AppendText(cue.Text);
                prompt = engine.SpeakAsync(builder);
                SetStatus($"語音：{voice.Name} · 語速 {engine.Rate}");
            }
            catch (Exception exception)
            {
                active = null;
                prompt = null;
                // Any start failure discards the whole queue, not just this cue.
                pending.Clear();
                SetStatus($"語音播放失敗：{exception.Message}（文字提醒仍正常）");
            }
            return;
        }
    }
    private static void StartOffline(Cue cue)
    {
        var cancellation = new CancellationTokenSource();
        offlineCancellation = cancellation;
        SetStatus("正在準備離線聲線…");
        // Synthesis runs off the UI thread; the continuation posts back to the dispatcher before
        // touching shared fields.
        _ = Task.Run(() => Synthesize(cue, cancellation.Token))
            .ContinueWith(task =>
            {
                var dispatcher = System.Windows.Application.Current?.Dispatcher;
                if (dispatcher is null || dispatcher.HasShutdownStarted)
                {
                    // Reading Exception marks a faulted task as observed so it is not reported as
                    // unobserved.
                    _ = task.Exception;
                    return;
                }
                dispatcher.BeginInvoke(() =>
                {
                    // Stale results from a cancelled or replaced cue are dropped; this identity
                    // check is what makes a late synthesis harmless.
                    if (!ReferenceEquals(active, cue) || !ReferenceEquals(offlineCancellation, cancellation) || disposed)
                    {
                        _ = task.Exception;
                        return;
                    }
                    if (task.IsCanceled || cancellation.IsCancellationRequested || !cue.Allowed())
                    {
                        _ = task.Exception;
                        FinishOffline(cue, cancellation);
                        return;
                    }
                    if (task.IsFaulted)
                    {
                        TracePreview(cue, "synthesis_error", task.Exception!.GetBaseException().GetType().Name);
                        SetStatus($"離線語音播放失敗：{task.Exception!.GetBaseException().Message}（文字提醒仍正常）");
                        FinishOffline(cue, cancellation);
                        return;
                    }
                    try
                    {
                        offlineStream = new System.IO.MemoryStream(task.Result, writable: false);
                        offlinePlayer = new System.Media.SoundPlayer(offlineStream);
                        offlinePlayer.Load();
                        offlinePlayer.Play();
                        TracePreview(cue, "play_started");
                        // Duration is the data length over the byte-rate field at offset 28 of a
                        // canonical 44-byte WAV header. For example, 88244 bytes at 44100 bytes
                        // per second gives 2.0 s, and the timer fires at 2.05 s; the 0.1 s floor
                        // covers empty audio.
                        double duration = (task.Result.Length - 44) / (double)BitConverter.ToInt32(task.Result, 28);
                        offlineTimer = new DispatcherTimer
                        {
                            Interval = TimeSpan.FromSeconds(Math.Max(0.1, duration + 0.05))
                        };
                        // The timer, not the player, marks the end, because SoundPlayer.Play
                        // raises no completion event.
                        offlineTimer.Tick += (_, _) => FinishOffline(cue, cancellation);
                        offlineTimer.Start();
                        SetStatus($"語音：{OfflineName(cue.Settings.VoiceName)} · 離線");
                    }
                    catch (Exception exception)
                    {
                        TracePreview(cue, "play_error", exception.GetType().Name);
                        SetStatus($"離線語音播放失敗：{exception.Message}");
                        FinishOffline(cue, cancellation);
                    }
                });
            }, TaskScheduler.Default);
    }
    private static void FinishOffline(Cue cue, CancellationTokenSource cancellation)
    {
        // Runs at most once per playback: after the first call the fields no longer match, so
        // later ticks or continuations return here.
        if (!ReferenceEquals(active, cue) || !ReferenceEquals(offlineCancellation, cancellation)) return;
        offlineTimer?.Stop();
        offlineTimer = null;
        offlinePlayer?.Stop();
        offlinePlayer?.Dispose();
        offlinePlayer = null;
        offlineStream?.Dispose();
        offlineStream = null;
        offlineCancellation?.Dispose();
        offlineCancellation = null;
        active = null;
        prompt = null;
        bool cancelled = cue.CancelRequested;
        // A failure message set earlier by the faulted or playback-error paths is kept instead of
        // being overwritten with the completed message.
        bool failed = Status.Contains("失敗");
        TracePreview(cue, cancelled ? "cancelled" : failed ? "failed" : "play_completed");
        SetStatus(cancelled ? "語音已停止，可再次試聽。"
            : failed ? Status : "語音播放完成，可再次試聽。");
        Pump();
    }

    private static void Completed(object? sender, SpeakCompletedEventArgs e)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.HasShutdownStarted) return;
        dispatcher.BeginInvoke(new Action(() =>
        {
            // Stale completions for a prompt that is no longer current are ignored.
            if (disposed || !ReferenceEquals(prompt, e.Prompt)) return;
            var finished = active;
            active = null;
            prompt = null;
            // An engine error clears the queue; a plain cancellation, as in preemption, keeps it
            // and pumps again.
            if (e.Error is not null && !e.Cancelled)
            {
                pending.Clear();
                SetStatus($"語音播放失敗：{e.Error.Message}（文字提醒仍正常）");
                return;
            }
            TracePreview(finished!, e.Cancelled ? "cancelled" : "play_completed");
            SetStatus(e.Cancelled ? "語音已停止，可再次試聽。" : "語音播放完成，可再次試聽。");
            Pump();
        }));
    }
    private static void CancelMatching(Func<Cue, bool> match)
    {
        int removed = pending.RemoveAll(c => match(c));
        // Removed pending cues are gone at once. The active cue is only signalled here, and it is
        // cleared later by Completed or FinishOffline.
        if (active is not null && match(active)) CancelActive();
        else if (removed > 0) SetStatus(Status);
    }

    private static void CancelActive()
    {
        if (active is null) return;
        active.CancelRequested = true;
        if (offlineCancellation is not null)
        {
            offlineCancellation.Cancel();
            // While synthesis is still running there is no player yet, so the continuation
            // finishes the cue when it sees the cancelled token.
            if (offlinePlayer is not null) FinishOffline(active, offlineCancellation);
            return;
        }
        if (engine is null || prompt is null) return;
        try { engine.SpeakAsyncCancel(prompt); }
        catch (Exception exception) { SetStatus($"語音取消失敗：{exception.Message}"); }
    }
    public static void Cancel(object owner, string key) => CancelMatching(c => c.Owner == owner && c.Key == key);
    public static void CancelOwner(object owner) => CancelMatching(c => c.Owner == owner);
    public static void CancelAll() => CancelMatching(_ => true);
    public static void Shutdown()
    {
        // Set first so the dispatcher callbacks already queued see disposed and return.
        disposed = true;
        pending.Clear();
        lock (previewAudio) previewAudio.Clear();
        offlineCancellation?.Cancel();
        offlineTimer?.Stop();
        offlinePlayer?.Stop();
        offlinePlayer?.Dispose();
        offlineStream?.Dispose();
        KokoroVoicePack.Default.Shutdown();
        if (engine is not null)
        {
            // Unsubscribing before cancelling prevents a final Completed callback from running
            // against the disposed engine.
            engine.SpeakCompleted -= Completed;
            try { engine.SpeakAsyncCancelAll(); }
            catch (InvalidOperationException) { } // synthesizer not currently speaking
            finally { engine.Dispose(); engine = null; }
        }
        active = null;
        prompt = null;
    }
}
