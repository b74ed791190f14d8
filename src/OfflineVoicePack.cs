/*
 * Downloads, verifies, installs and runs an offline Chinese text-to-speech voice pack, turning
 * text into 16-bit mono WAV bytes. InstallAsync streams three archives into a temporary sibling
 * folder, and InstallArchivesAsync checks their SHA-256 hashes, unpacks the model files and native
 * libraries, checks each of the ten installed files, and moves the result into Root. IsInstalled
 * caches a successful verification in verifiedRoot, and Synthesize requires it. The managed speech
 * library is loaded once per process by reflection. Each instance then builds one synthesizer
 * lazily and serializes generation behind its own lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Speech.Synthesis;
using System.Threading;
using System.Threading.Tasks;

namespace LineageStatusMonitor;

public sealed class OfflineVoicePack
{
    /// <summary>
    /// Joined with a speaker number to form each option's Id; for example, speaker 45 becomes this
    /// prefix followed by 45.
    /// </summary>
    public const string Prefix = "offline:aishell3:";
    /// <summary>
    /// Denominator for the download percentage across all three archives combined, not for each
    /// file.
    /// </summary>
    public const long DownloadBytes = 38936892;
    public static readonly OfflineVoicePack Default = new(Path.Combine(Storage.DirectoryPath, "voices", "aishell3-1"));
    /// <summary>
    /// Fourteen selectable voices, all female, each mapping a model speaker number to a display
    /// name and a category.
    /// </summary>
    public static readonly VoiceOption[] Options =
    {
        Option(0, "保留 · 原女聲1", "retained"), Option(19, "保留 · 原女聲4", "retained"),
        Option(45, "蘿莉感候選 A", "sweet"), Option(3, "甜亮候選 B", "sweet"), Option(4, "甜亮候選 C", "sweet"),
        Option(5, "甜亮候選 D", "sweet"), Option(7, "甜亮候選 E", "sweet"), Option(11, "甜亮候選 F", "sweet"),
        Option(24, "御姐感候選 A", "mature"), Option(27, "成熟候選 B", "mature"), Option(36, "成熟候選 C", "mature"),
        Option(57, "成熟候選 D", "mature"), Option(59, "成熟候選 E", "mature"), Option(67, "成熟候選 F", "mature")
    };
    public readonly string Root;
    /// <summary>
    /// Holds Root once all ten files have matched their hashes, so later IsInstalled checks skip
    /// rehashing.
    /// </summary>
    private string? verifiedRoot;
    /// <summary>
    /// Created on first Synthesize and reused; synthesizerType keeps its reflected type for
    /// invoking Generate.
    /// </summary>
    private object? synthesizer;
    private Type? synthesizerType;
    private readonly object synthesisLock = new();
    /// <summary>
    /// Guards the static library field so that the assembly and native libraries are loaded at most
    /// once even with several instances.
    /// </summary>
    private static readonly object libraryLock = new();
    private static Assembly? library;
    /// <summary>
    /// Expected SHA-256 values of the ten installed files; the keys double as the file names to
    /// extract and to verify.
    /// </summary>
    private static readonly Dictionary<string, string> hashes = new()
    {
        ["model.onnx"]="5511D651B7840C0A93A6BBFD4AFD070A2C7F39CA1EC3FF2ECD73191519BBB852",
        ["lexicon.txt"]="AB2E61D357551E7B24DDD965D924ACA784C20165FF58C150794E539C6B5E9E35",
        ["tokens.txt"]="50B45A7B7DE1752FD3C7B4755661C285F1547F59186ECA2281089A81307AD953",
        ["date.fst"]="EB8AA079AE3CB81D8F4404992F39D61A0CB990947512B5B8D1E54D1F6980E718",
        ["number.fst"]="743F402181FCFEBF76CC2F0546B71FA26476E626FBE4E460FB7B4C3A7A8BD5BD",
        ["phone.fst"]="1AC2B6FA56B1442320C4DE7DB08353BAB8963A2B57F365EEBCDD3A2D3562F8D7",
        ["speakers.txt"]="50A825FC9A89172EEE04A4D68869D933D0ECA0D847F3B6FCFFFF9514CC72442D",
        ["sherpa-onnx.dll"]="4BF8FAC31D91E613F13CA633A84727290F65D23F487886A8BB99AEA9EF83C47C",
        ["sherpa-onnx-c-api.dll"]="C031CFBAD3E293A07AD36657C00B2901414B69B813A80E5AE1262A082C1AAAC2",
        ["onnxruntime.dll"]="DEC964AB1EE36CC9B0AE247D13B376627992FC57DEC0454354017AB8FD84F1EA"
    };
    /// <summary>
    /// Fetched in this order, and InstallArchivesAsync relies on that order by index to pair each
    /// archive with its hash.
    /// </summary>
    private static readonly (string Name, string Url, string Hash)[] downloads =
    {
        ("model.tar.bz2","https://github.com/k2-fsa/sherpa-onnx/releases/download/tts-models/vits-icefall-zh-aishell3.tar.bz2","AB468DB3A3308CDD861495E0DB2F25D79418A0C00639F74944C7CDF5DD8C6EC1"),
        ("managed.nupkg","https://api.nuget.org/v3-flatcontainer/org.k2fsa.sherpa.onnx/1.12.23/org.k2fsa.sherpa.onnx.1.12.23.nupkg","24BCD3DC91B6A442D32AB9951EE15A0EDBF76695FF0F209D3505FA481130D121"),
        ("runtime.nupkg","https://api.nuget.org/v3-flatcontainer/org.k2fsa.sherpa.onnx.runtime.win-x64/1.12.23/org.k2fsa.sherpa.onnx.runtime.win-x64.1.12.23.nupkg","54839AFCEF3F8540BD2ED09CBF2D3546405F479CB66D427284296E8F5170635D")
    };
    /// <summary>
    /// Normalized to an absolute path so that staging folders and the verifiedRoot comparison use a
    /// stable form.
    /// </summary>
    public OfflineVoicePack(string root)
    {
        Root = Path.GetFullPath(root);
    }
    private static VoiceOption Option(int id, string name, string category)
    {
        return new() { Id = Prefix + id, Name = name, SpeakerId = id, Gender = VoiceGender.Female, Category = category };
    }
    /// <summary>
    /// Exact, case-sensitive match on the full prefixed Id; returns null for unknown ids.
    /// </summary>
    public static VoiceOption? Find(string id)
    {
        return Options.FirstOrDefault(v => v.Id == id);
    }
    /// <summary>
    /// Returns uppercase hex, matching the stored hash strings, since the comparisons are ordinal.
    /// </summary>
    private static string Hash(string file)
    {
        using var stream = File.OpenRead(file);
        return Convert.ToHexString(SHA256.HashData(stream));
    }
    public bool IsInstalled
    {
        get
        {
            // Root is readonly, so this comparison acts as a flag set only after a full successful
            // check.
            if (verifiedRoot == Root)
                return true;
            try
            {
                // Hashes every file on each uncached call; a missing or mismatching file returns
                // false without caching.
                if (!hashes.All(f => File.Exists(Path.Combine(Root, f.Key)) && Hash(Path.Combine(Root, f.Key)) == f.Value))
                    return false;
                verifiedRoot = Root;
                return true;
            }
            catch (IOException)
            {
                // Read or access failures count as not installed; other exception types still
                // propagate.
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
        }
    }
    public async Task InstallAsync(IProgress<string>? progress, CancellationToken cancellation)
    {
        // The bundled native libraries are x64 builds, so any other process architecture is
        // refused before downloading.
        if (!Environment.Is64BitProcess || RuntimeInformation.ProcessArchitecture != Architecture.X64)
            throw new NotSupportedException("離線聲線目前支援 Windows x64。");
        if (IsInstalled)
            return;
        // A unique sibling of Root keeps parallel attempts apart, and the finally block removes it
        // whether install succeeds or fails.
        var staging = Root + "-download-" + Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(staging);
        try
        {
            // A ten-minute timeout applies to each request, and ResponseHeadersRead lets the body
            // be streamed rather than buffered.
            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
            // Accumulates across all three files so that the size cap and the percentage cover the
            // whole download.
            long done = 0;
            foreach (var asset in downloads)
            {
                using var response = await http.GetAsync(asset.Url, HttpCompletionOption.ResponseHeadersRead, cancellation).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
                using var input = await response.Content.ReadAsStreamAsync(cancellation).ConfigureAwait(false);
                using var output = File.Create(Path.Combine(staging, asset.Name));
                var buffer = new byte[81920];
                int count;
                while ((count = await input.ReadAsync(buffer, cancellation).ConfigureAwait(false)) > 0)
                {
                    done += count;
                    // Stops runaway responses once the combined byte count passes this cap, which
                    // is slightly above DownloadBytes.
                    if (done > 39_985_468)
                        throw new InvalidDataException("下載大小不符，已停止。");
                    await output.WriteAsync(buffer.AsMemory(0, count), cancellation).ConfigureAwait(false);
                    // Integer percentage; for example, 19,468,446 bytes done gives 1,946,844,600 /
                    // 38,936,892 = 50. Min caps it at 100 because done may exceed DownloadBytes.
                    progress?.Report("下載離線聲線 " + Math.Min(100, done * 100 / DownloadBytes) + "%");
                }
            }
            await InstallArchivesAsync(staging, Path.Combine(staging, "model.tar.bz2"), Path.Combine(staging, "managed.nupkg"), Path.Combine(staging, "runtime.nupkg"), cancellation).ConfigureAwait(false);
        }
        finally
        {
            if (Directory.Exists(staging))
                Directory.Delete(staging, true);
        }
    }
    public async Task InstallArchivesAsync(string staging, string model, string managed, string runtime, CancellationToken cancellation)
    {
        // All three archive hashes are checked before anything is unpacked, so a corrupt or
        // altered archive never reaches extraction.
        var pairs = new[] { (model, downloads[0].Hash), (managed, downloads[1].Hash), (runtime, downloads[2].Hash) };
        for (var i = 0; i < pairs.Length; i++)
            if (Hash(pairs[i].Item1) != pairs[i].Item2)
                throw new InvalidDataException("離線聲線下載驗證失敗。");
        // Extraction happens under the staging folder, which is deleted in the finally block
        // whatever the outcome.
        var unpacked = Path.Combine(Path.GetFullPath(staging), "unpacked-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(unpacked);
        try
        {
            // Runs the system tar with no window and both output streams redirected, so failures
            // can report stderr.
            var startInfo = new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "tar.exe")) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
            startInfo.ArgumentList.Add("-xf");
            startInfo.ArgumentList.Add(Path.GetFullPath(model));
            startInfo.ArgumentList.Add("-C");
            startInfo.ArgumentList.Add(unpacked);
            // Only the seven non-DLL files are named, so tar extracts just those entries from the
            // archive's top folder; the DLLs come from the packages below.
            foreach (var n in hashes.Keys.Where(n => !n.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)))
                startInfo.ArgumentList.Add("vits-icefall-zh-aishell3/" + n);
            using (var process = Process.Start(startInfo)!)
            {
                // Both pipes are drained concurrently with waiting, so a full output buffer cannot
                // stall the child process.
                var outputTask = process.StandardOutput.ReadToEndAsync();
                var errorTask = process.StandardError.ReadToEndAsync();
                try
                {
                    await process.WaitForExitAsync(cancellation).ConfigureAwait(false);
                }
                catch
                {
                    // On cancellation or error the whole process tree is killed and awaited before
                    // rethrowing; failures during the kill are ignored.
                    try { process.Kill(true); await process.WaitForExitAsync().ConfigureAwait(false); } catch { }
                    throw;
                }
                await outputTask.ConfigureAwait(false);
                var message = await errorTask.ConfigureAwait(false);
                if (process.ExitCode != 0)
                    throw new IOException("解壓語音包失敗：" + message);
            }
            var payload = Path.Combine(unpacked, "vits-icefall-zh-aishell3");
            // The managed assembly and the two native libraries are pulled from the package zips
            // into the same payload folder as the model files.
            Extract(managed, "lib/net8.0/sherpa-onnx.dll", Path.Combine(payload, "sherpa-onnx.dll"));
            foreach (var native in new[] { "onnxruntime.dll", "sherpa-onnx-c-api.dll" })
                Extract(runtime, "runtimes/win-x64/native/" + native, Path.Combine(payload, native));
            // All ten files are checked again after assembly, so a partial or mismatched
            // extraction never gets installed.
            if (!hashes.All(f => Hash(Path.Combine(payload, f.Key)) == f.Value))
                throw new InvalidDataException("離線聲線檔案驗證失敗。");
            cancellation.ThrowIfCancellationRequested();
            // An existing Root is never overwritten. Reaching here means IsInstalled already
            // failed on it, so the user must inspect it.
            if (Directory.Exists(Root)) throw new IOException("擴充資料夾已存在但驗證失敗，已保留原檔；請先檢查。");
            Directory.CreateDirectory(Path.GetDirectoryName(Root)!);
            // Moving the finished folder into place means Root appears only once complete and
            // verified.
            Directory.Move(payload, Root);
            verifiedRoot = Root;
        }
        finally
        {
            if (Directory.Exists(unpacked)) Directory.Delete(unpacked, true);
        }
    }
    private static void Extract(string archive, string entry, string destination)
    {
        // ExtractToFile is called without overwrite, so an existing destination file makes it
        // throw.
        using var zip = ZipFile.OpenRead(archive);
        (zip.GetEntry(entry) ?? throw new InvalidDataException("語音包缺少檔案。")).ExtractToFile(destination);
    }
    public byte[] Synthesize(string text, string id, int rate, CancellationToken cancellation)
    {
        // The id is resolved before taking the lock, so unknown ids fail without waiting for
        // another synthesis.
        var option = Find(id) ?? throw new ArgumentException("找不到離線聲線。");
        lock (synthesisLock)
        {
            cancellation.ThrowIfCancellationRequested();
            if (!IsInstalled)
                throw new InvalidOperationException("請先下載離線聲線擴充包。");
            // Lazy setup: the first call pays for loading and model creation, and later calls on
            // this instance reuse the synthesizer.
            if (synthesizer == null)
            {
                Assembly loaded;
                lock (libraryLock)
                {
                    if (library == null)
                    {
                        var loadedLibrary = Assembly.LoadFrom(Path.Combine(Root, "sherpa-onnx.dll"));
                        // onnxruntime is loaded before the C API library, which presumably depends
                        // on it.
                        NativeLibrary.Load(Path.Combine(Root, "onnxruntime.dll"));
                        var native = NativeLibrary.Load(Path.Combine(Root, "sherpa-onnx-c-api.dll"));
                        // Imports from the managed assembly whose names start with the C API name
                        // resolve to the preloaded handle. Returning IntPtr.Zero for other names
                        // falls back to default resolution.
                        NativeLibrary.SetDllImportResolver(loadedLibrary, (name, _, _) => name.StartsWith("sherpa-onnx-c-api", StringComparison.Ordinal) ? native : IntPtr.Zero);
                        library = loadedLibrary;
                    }
                    loaded = library;
                }
                // Reflection is used because the assembly is only loaded at runtime from the
                // installed folder.
                var config = Activator.CreateInstance(loaded.GetType("SherpaOnnx.OfflineTtsConfig", true)!)!;
                Set(config, "Model.Vits.Model", Path.Combine(Root, "model.onnx"));
                Set(config, "Model.Vits.Lexicon", Path.Combine(Root, "lexicon.txt"));
                Set(config, "Model.Vits.Tokens", Path.Combine(Root, "tokens.txt"));
                Set(config, "Model.NumThreads", 2);
                Set(config, "Model.Provider", "cpu");
                // Rule files are passed as one comma-separated list of absolute paths, in phone,
                // date, number order.
                Set(config, "RuleFsts", string.Join(",", new[] { "phone.fst", "date.fst", "number.fst" }.Select(n => Path.Combine(Root, n))));
                synthesizerType = loaded.GetType("SherpaOnnx.OfflineTts", true)!;
                synthesizer = Activator.CreateInstance(synthesizerType, config);
            }
            // The model works on simplified characters, so traditional input is converted first.
            text = Simplify(text);
            // The rate is clamped to 0 to 6 and maps to speed 1 + rate × 0.09. For example, rate 3
            // gives 1.27, and rate 10 or −2 gives 1.54 or 1.0.
            var result = synthesizerType!.GetMethod("Generate")!.Invoke(synthesizer, new object[] { text, 1f + Math.Max(0, Math.Min(6, rate)) * 0.09f, option.SpeakerId })!;
            try
            {
                cancellation.ThrowIfCancellationRequested();
                var type = result.GetType();
                var samples = (float[])type.GetProperty("Samples")!.GetValue(result)!;
                var sampleRate = (int)type.GetProperty("SampleRate")!.GetValue(result)!;
                if (samples.Length == 0)
                    throw new InvalidDataException("離線語音未產生音訊。");
                using var wav = new MemoryStream();
                using var writer = new BinaryWriter(wav);
                // The RIFF size is the 36 header bytes after this field plus the data; for 22,050
                // samples, the data is 44,100 bytes and the size is 44,136.
                writer.Write(System.Text.Encoding.ASCII.GetBytes("RIFF")); writer.Write(36 + samples.Length * 2);
                writer.Write(System.Text.Encoding.ASCII.GetBytes("WAVEfmt ")); writer.Write(16); writer.Write((short)1);
                // PCM mono, 16-bit: byte rate is sampleRate × 2 and block align is 2.
                writer.Write((short)1); writer.Write(sampleRate); writer.Write(sampleRate * 2); writer.Write((short)2); writer.Write((short)16);
                writer.Write(System.Text.Encoding.ASCII.GetBytes("data")); writer.Write(samples.Length * 2);
                // Samples are clamped to [−1, 1] and scaled; the cast truncates, so 0.5 becomes
                // 16,383 and −1 becomes −32,767.
                foreach (var sample in samples) writer.Write((short)(Math.Max(-1, Math.Min(1, sample)) * short.MaxValue));
                return wav.ToArray();
            }
            finally { result.GetType().GetMethod("Dispose")!.Invoke(result, null); }
        }
    }
    /// <summary>
    /// Walks a dotted field path recursively. If a field holds a struct, GetValue returns a boxed
    /// copy, so the changed child is written back after recursing.
    /// </summary>
    private static void Set(object value, string path, object fieldValue)
    {
        var parts = path.Split('.', 2);
        var field = value.GetType().GetField(parts[0])!;
        if (parts.Length == 1) field.SetValue(value, fieldValue);
        else { var child = field.GetValue(value)!; Set(child, parts[1], fieldValue); field.SetValue(value, child); }
    }
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int LCMapStringEx(string locale, uint flags, string source, int length, System.Text.StringBuilder destination, int capacity, IntPtr version, IntPtr reserved, IntPtr sort);
    /// <summary>
    /// Converts through the Windows locale mapping API. Null or empty input is returned unchanged,
    /// and a zero return from the API becomes an exception.
    /// </summary>
    public static string Simplify(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        const uint LCMAP_SIMPLIFIED_CHINESE = 0x02000000;
        // Capacity of twice the input length plus one leaves room for the output and its
        // terminator, since the length argument of −1 includes the terminator.
        var destination = new System.Text.StringBuilder(text.Length * 2 + 1);
        if (LCMapStringEx("zh-CN", LCMAP_SIMPLIFIED_CHINESE, text, -1, destination, destination.Capacity, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero) == 0)
            throw new InvalidOperationException("本機繁簡轉換不可用，請改用系統預設語音。");
        return destination.ToString();
    }
}
