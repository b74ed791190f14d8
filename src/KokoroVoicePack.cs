/*
 * Runs offline speech synthesis through a long-lived Python worker process. IsInstalled checks the
 * files and hashes named in runtime.json. Synthesize starts the worker when needed, writes one
 * JSON request line and reads one JSON reply line carrying a base64 WAV. Synthesize and Shutdown
 * touch the worker only under the sync lock.
 */
using System.IO;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Speech.Synthesis;
using System.Text;
using System.Text.Json;

namespace LineageStatusMonitor;

public sealed class KokoroVoicePack
{
    public const string Prefix = "offline:kokoro:";
    public static readonly KokoroVoicePack Default = new(Path.Combine(Storage.DirectoryPath, "voices", "kokoro-1"));
    public static readonly VoiceOption[] Options =
    [
        Option("zf_xiaobei", "四川口音包"), Option("zf_xiaoni", "湖南口音包"),
        Option("zf_xiaoxiao", "乖巧口音包"), Option("zf_xiaoyi", "可愛口音包")
    ];
    /// <summary>
    /// Each option id is Prefix plus the worker's voice name, so Synthesize strips Prefix to get
    /// the name it sends and IsInstalled finds the matching .pt file.
    /// </summary>
    private static VoiceOption Option(string id, string name) => new()
    { Id = Prefix + id, Name = name, Gender = VoiceGender.Female, Category = "accepted" };

    public readonly string Root;
    private readonly object sync = new();
    private Process? worker;
    /// <summary>
    /// Holds the exact runtime.json text whose hashes last passed, so IsInstalled skips rehashing
    /// until the file's content changes.
    /// </summary>
    private string? verifiedConfig;
    public KokoroVoicePack(string root) => Root = Path.GetFullPath(root);
    public static VoiceOption? Find(string id) => Options.FirstOrDefault(v => v.Id == id);
    private string WorkerPath => Path.Combine(AppContext.BaseDirectory, "catalog", "voices", "kokoro-worker.py");
    private string ConfigPath => Path.Combine(Root, "runtime.json");
    public bool IsInstalled
    {
        get
        {
            // Any read, parse or missing-path failure counts as not installed instead of throwing.
            try
            {
                if (!File.Exists(ConfigPath) || !File.Exists(WorkerPath)) return false;
                var text = File.ReadAllText(ConfigPath);
                var config = JsonSerializer.Deserialize<RuntimeConfig>(text)!;
                if (!Path.IsPathFullyQualified(config.PythonPath) || !Path.IsPathFullyQualified(config.ModelRoot)
                    || !File.Exists(config.PythonPath)
                    || !Options.All(v => File.Exists(Path.Combine(config.ModelRoot, "voices", v.Id![Prefix.Length..] + ".pt"))))
                    return false;
                if (verifiedConfig == text) return true;
                using (var model = File.OpenRead(Path.Combine(config.ModelRoot, "kokoro-v1_0.pth")))
                    if (!string.Equals(Convert.ToHexString(SHA256.HashData(model)), config.ModelSha256, StringComparison.OrdinalIgnoreCase)) return false;
                using (var worker = File.OpenRead(WorkerPath))
                    if (!string.Equals(Convert.ToHexString(SHA256.HashData(worker)), config.WorkerSha256, StringComparison.OrdinalIgnoreCase)) return false;
                verifiedConfig = text;
                return true;
            }
            catch { return false; }
        }
    }
    private static readonly TimeSpan ReadTimeout = TimeSpan.FromSeconds(90);

    /// <summary>
    /// Waits at most ReadTimeout for one output line; a null line means the worker closed its
    /// output and becomes an IOException.
    /// </summary>
    private string Read(CancellationToken cancellation) =>
        worker!.StandardOutput.ReadLineAsync(cancellation).AsTask().WaitAsync(ReadTimeout, cancellation).GetAwaiter().GetResult() ?? throw new IOException("本機語音引擎已關閉。");
    private void Start(CancellationToken cancellation)
    {
        // A live worker is reused; an exited one is cleaned up by Reset before a new process is
        // launched.
        if (worker is { HasExited: false }) return;
        Reset();
        if (!IsInstalled) throw new InvalidOperationException("四款語音包尚未準備完成，請先使用預設語音。");
        var config = JsonSerializer.Deserialize<RuntimeConfig>(File.ReadAllText(ConfigPath))!;
        var info = new ProcessStartInfo(config.PythonPath!)
        { UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Root,
          StandardInputEncoding = new UTF8Encoding(false), StandardOutputEncoding = new UTF8Encoding(false), StandardErrorEncoding = new UTF8Encoding(false) };
        // -I isolates the interpreter from user environment and site settings, and -u unbuffers
        // output so each reply line arrives at once.
        info.ArgumentList.Add("-I"); info.ArgumentList.Add("-u"); info.ArgumentList.Add(WorkerPath); info.ArgumentList.Add(ConfigPath);
        worker = new() { StartInfo = info };
        // stderr is drained and discarded so the child cannot stall on a full stderr pipe.
        worker.ErrorDataReceived += static (_, _) => { };
        if (!worker.Start()) throw new IOException("無法啟動本機語音引擎。");
        worker.BeginErrorReadLine();
        // The first line must be a handshake with ready true and protocol 1, or the start fails.
        using var ready = JsonDocument.Parse(Read(cancellation));
        if (!ready.RootElement.TryGetProperty("ready", out var r) || !r.GetBoolean()
            || ready.RootElement.GetProperty("protocol").GetInt32() != 1)
            throw new IOException("本機語音引擎回應不符。");
    }
    public byte[] Synthesize(string text, string id, int rate, CancellationToken cancellation)
    {
        if (Find(id) is null) throw new ArgumentException("不支援的語音包。");
        cancellation.ThrowIfCancellationRequested();
        lock (sync)
        {
            // Any failure, cancellation included, kills the worker so a late reply to this request
            // is never read as the answer to the next one.
            try
            {
                cancellation.ThrowIfCancellationRequested();
                Start(cancellation);
                var requestId = Guid.NewGuid().ToString("N");
                // Rate is clamped to 0..6, so 9 becomes 6 and -2 becomes 0.
                worker!.StandardInput.WriteLine(JsonSerializer.Serialize(new
                {
                    Id = requestId, Text = text, VoiceId = id[Prefix.Length..],
                    Rate = Math.Max(0, Math.Min(6, rate))
                }));
                worker.StandardInput.Flush();
                using var response = JsonDocument.Parse(Read(cancellation));
                var root = response.RootElement;
                if (root.GetProperty("Id").GetString() != requestId || root.TryGetProperty("Error", out _))
                    throw new IOException("本機語音合成未完成，文字提醒仍正常。");
                var wav = Convert.FromBase64String(root.GetProperty("Wav").GetString()!);
                // Accepts only 44 to 6,000,000 bytes with a RIFF/WAVE header, 24,000 Hz at offset
                // 24 and 16 bits per sample at offset 34.
                if (wav.Length < 44 || wav.Length > 6_000_000 || Encoding.ASCII.GetString(wav, 0, 4) != "RIFF"
                    || Encoding.ASCII.GetString(wav, 8, 4) != "WAVE" || BitConverter.ToInt32(wav, 24) != 24_000
                    || BitConverter.ToInt16(wav, 34) != 16)
                    throw new InvalidDataException("語音引擎回傳無效音訊。");
                cancellation.ThrowIfCancellationRequested();
                return wav;
            }
            catch { Reset(); throw; }
        }
    }
    private void Reset()
    {
        if (worker is null) return;
        // Kill(true) ends the whole process tree; the object is disposed and cleared even if the
        // kill fails.
        try { if (!worker.HasExited) worker.Kill(true); } catch (InvalidOperationException) { }
        finally { worker.Dispose(); worker = null; }
    }
    public void Shutdown() { lock (sync) Reset(); }
    private sealed class RuntimeConfig
    {
        public string? PythonPath { get; set; }
        public string? ModelRoot { get; set; }
        public string? ModelSha256 { get; set; }
        public string? WorkerSha256 { get; set; }
    }
}
