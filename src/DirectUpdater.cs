/*
 * Finds, downloads, verifies, unpacks and starts application updates kept under the app's storage
 * folder. Available picks a local or remote release manifest. DownloadAndStage fetches the ZIP to
 * a hash-named file under UpdatesRoot and checks its size and SHA-256. Stage then extracts it into
 * a fresh stage folder under VersionsRoot and renames it to a version-and-hash folder only after
 * every check passes. Launch starts the staged executable and waits for a readiness report, then
 * Commit repoints the desktop shortcut and writes active.json. Stage writes installed-update.json
 * and background-client-pin.json, and later AlreadyInstalled, the re-check in Stage and Commit
 * read them, so Stage must run first.
 */
using System.IO;
using System.IO.Compression;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;

namespace LineageStatusMonitor;

public static class DirectUpdater
{
    public static readonly string UpdatesRoot = Path.Combine(Storage.DirectoryPath, "updates");
    public static readonly string VersionsRoot = Path.Combine(Storage.DirectoryPath, "versions");
    /// <summary>
    /// 2 GiB (2,147,483,648 bytes). It caps both the package size and the size of any single
    /// extracted entry.
    /// </summary>
    private const long Limit = 2L * 1024 * 1024 * 1024;

    /// <summary>
    /// Requires exactly 64 hex digits and a size from 1 to Limit. The \A and \z anchors reject a
    /// trailing newline that $ would let through. A null release fails.
    /// </summary>
    public static bool PackageMetadataValid(ReleaseManifest? release)
        => release != null && Regex.IsMatch(release.Sha256 ?? "", @"\A[0-9a-fA-F]{64}\z") && release.Size > 0 && release.Size <= Limit;

    /// <summary>
    /// Reads installed-update.json in the given folder, or in the running app's folder by default,
    /// and compares its sha256 with the release case-insensitively. A missing file, bad JSON or
    /// missing property gives false instead of an exception.
    /// </summary>
    public static bool AlreadyInstalled(ReleaseManifest release, string? directory = null)
    {
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(Path.Combine(directory ?? AppContext.BaseDirectory, "installed-update.json")));
            return string.Equals(document.RootElement.GetProperty("sha256").GetString(), release.Sha256, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    public static ReleaseManifest? Available(ReleaseManifest? remote)
    {
        ReleaseManifest? local = null;
        try
        {
            var file = Path.Combine(UpdatesRoot, "direct-latest.json");
            // Caps the local manifest at 64 KiB before parsing it.
            if (File.Exists(file) && new FileInfo(file).Length <= 65536)
            {
                using var document = JsonDocument.Parse(File.ReadAllText(file));
                var root = document.RootElement;
                local = new ReleaseManifest
                {
                    Version = root.GetProperty("version").GetString()!,
                    Sha256 = root.GetProperty("sha256").GetString()!,
                    Size = root.GetProperty("size").GetInt64(),
                    PackageFile = root.GetProperty("packageFile").GetString()!,
                    Notes = root.TryGetProperty("notes", out var notes) ? notes.GetString() : "本機已驗證修正包",
                    IsLocal = true
                };
                // The result is discarded. If the call throws, the catch below drops the local
                // manifest.
                _ = UpdateChecker.NormalizeVersion(local.Version);
                // PackageFile must be a bare file name ending in .zip, so PackagePath cannot
                // resolve outside UpdatesRoot.
                if (Path.GetFileName(local.PackageFile) != local.PackageFile
                    || !local.PackageFile.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                    local = null;
            }
        }
        catch { local = null; }
        // The local candidate is tried before the remote one, so a usable local package wins. A
        // null entry fails PackageMetadataValid and is skipped.
        foreach (var release in new[] { local, remote })
        {
            // Older versions are skipped. An equal version is still considered, and
            // AlreadyInstalled then filters out the exact hash already running.
            if (!PackageMetadataValid(release) || UpdateChecker.NormalizeVersion(release!.Version) < UpdateChecker.Current) continue;
            if (AlreadyInstalled(release)) continue;
            if (release.IsLocal)
            {
                // A local release is offered only if its package file is actually present.
                if (File.Exists(Path.Combine(UpdatesRoot, release.PackageFile))) return release;
            }
            else
            {
                // A remote release whose URL PackageUri rejects with an exception is skipped.
                try { _ = UpdateChecker.PackageUri(release.DownloadUrl); }
                catch { continue; }
                return release;
            }
        }
        return null;
    }

    /// <summary>
    /// Remote packages are named by their lowercase hash, so DownloadAndStage's File.Exists check
    /// reuses an identical earlier download.
    /// </summary>
    public static string PackagePath(ReleaseManifest release)
        => Path.Combine(UpdatesRoot, release.IsLocal ? release.PackageFile : release.Sha256!.ToLowerInvariant() + ".zip");

    /// <summary>
    /// Checks the length before hashing. The stream must be seekable, and it is rewound afterwards
    /// so Stage can read the ZIP from the start.
    /// </summary>
    private static void Verify(Stream input, ReleaseManifest release)
    {
        if (!PackageMetadataValid(release) || input.Length != release.Size)
            throw new InvalidDataException("更新包大小不符。");
        var hash = Convert.ToHexString(SHA256.HashData(input));
        if (!string.Equals(hash, release.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("更新包完整性檢查失敗，原版本已保留。");
        input.Position = 0;
    }

    public static async Task<string> DownloadAndStage(ReleaseManifest release, IProgress<string>? progress, CancellationToken cancellation)
    {
        if (!PackageMetadataValid(release))
            throw new InvalidDataException("更新資訊缺少檔案大小或SHA-256，不能直接套用。");
        Directory.CreateDirectory(UpdatesRoot);
        var package = PackagePath(release);
        if (!File.Exists(package))
        {
            if (release.IsLocal)
                throw new FileNotFoundException("本機更新包不存在。");
            // The random suffix keeps concurrent downloads apart, and FileMode.CreateNew refuses
            // an existing file.
            var partial = package + ".part-" + Guid.NewGuid().ToString("N");
            // The partial file is removed on every failure; after the move it no longer exists.
            try
            {
                using (var client = UpdateChecker.CreateClient(TimeSpan.FromMinutes(10)))
                using (var response = await UpdateChecker.GetTrustedResponse(
                    client,
                    UpdateChecker.PackageUri(release.DownloadUrl),
                    cancellation))
                {
                    response.EnsureSuccessStatusCode();
                    // After redirects, the final URI must still be HTTPS. An HTML body means a
                    // login or confirmation page was returned instead of the ZIP.
                    if (response.RequestMessage!.RequestUri!.Scheme != Uri.UriSchemeHttps
                        || response.Content.Headers.ContentType?.MediaType == "text/html")
                        throw new InvalidDataException("下載來源需要登入或確認，未取得可驗證的ZIP更新包。");
                    // Content-Length is checked when the server sends it. When it is absent, the
                    // running count in the loop enforces the size.
                    if (response.Content.Headers.ContentLength is long contentLength && contentLength != release.Size)
                        throw new InvalidDataException("下載檔案大小與更新資訊不符。");
                    using (var input = await response.Content.ReadAsStreamAsync(cancellation))
                    using (var output = new FileStream(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        var buffer = new byte[128 * 1024];
                        long count = 0, last = 0;
                        int n;
                        while ((n = await input.ReadAsync(buffer, cancellation)) > 0)
                        {
                            // Aborts as soon as the body exceeds the declared size, so an
                            // oversized body is never written in full.
                            count += n; if (count > release.Size) throw new InvalidDataException("下載超過預期大小。");
                            await output.WriteAsync(buffer.AsMemory(0, n), cancellation);
                            // Reports at most once per MiB, using integer division. For example,
                            // 3,500,000 of 10,485,760 bytes shows "3 / 10 MB".
                            if (count - last >= 1024 * 1024) { progress?.Report($"正在下載更新：{count / 1048576} / {release.Size / 1048576} MB"); last = count; }
                        }
                    }
                }
                // Verifying before the move means the final package path only ever holds a file
                // that passed the check.
                using (var stream = File.OpenRead(partial)) Verify(stream, release);
                File.Move(partial, package);
            }
            finally { File.Delete(partial); }
        }
        cancellation.ThrowIfCancellationRequested(); progress?.Report("正在檢查並準備更新，原版本保留中…");
        // Stage is synchronous and does heavy disk work, so it runs on the thread pool.
        return await Task.Run(() => Stage(package, release, VersionsRoot, cancellation), cancellation);
    }

    public static string Stage(string package, ReleaseManifest release, string versionsRoot, CancellationToken cancellation)
    {
        // The folder name is the three-part version plus the first 12 hash characters in
        // lowercase, for example 1.2.3-0a1b2c3d4e5f.
        var version = UpdateChecker.NormalizeVersion(release.Version)!.ToString(3);
        var root = Path.GetFullPath(versionsRoot); Directory.CreateDirectory(root);
        var destination = Path.Combine(root, version + "-" + release.Sha256![..12].ToLowerInvariant());
        using var archiveStream = new FileStream(package, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Even a cached package is re-verified, because the file on disk may have changed since it
        // was downloaded.
        Verify(archiveStream, release);
        // An existing destination is reused only if its installed-update.json carries this
        // release's hash. Any other existing folder is left untouched.
        if (Directory.Exists(destination))
        {
            if (AlreadyInstalled(release, destination))
            {
                // 已完成的版本仍要重新驗證執行檔與啟動器，防止本機惡意改寫。
                var pinCheck = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(Path.Combine(destination, "background-client-pin.json")))!;
                // Every pinned file is rehashed and compared with its recorded digest.
                foreach (var pin in pinCheck)
                    using (var pinned = File.OpenRead(Path.Combine(destination, pin.Key)))
                        if (!string.Equals(Convert.ToHexString(SHA256.HashData(pinned)), pin.Value, StringComparison.OrdinalIgnoreCase))
                            throw new InvalidDataException("已安裝版本內容已變更，未啟動。");
                return destination;
            }
            throw new IOException("更新版本資料夾已存在，未覆蓋原內容。");
        }
        // leaveOpen is true because archiveStream is disposed by its own using.
        using var archive = new ZipArchive(archiveStream, ZipArchiveMode.Read, true);
        // The archive must hold between 1 and 20000 entries.
        if (archive.Entries.Count == 0 || archive.Entries.Count > 20000) throw new InvalidDataException("更新包檔案數量無效。");
        var stage = Path.Combine(root, "stage-" + Guid.NewGuid().ToString("N"));
        var fullStage = stage + Path.DirectorySeparatorChar;
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var targets = new List<(ZipArchiveEntry Entry, string Target)>();
        long total = 0;
        foreach (var entry in archive.Entries)
        {
            cancellation.ThrowIfCancellationRequested();
            // Backslashes are normalized so that both separator styles go through the same segment
            // checks.
            var name = entry.FullName.Replace('\\', '/');
            var segments = name.Split('/');
            // Rejects rooted paths, colons (drive letters or streams), dot segments, segments
            // ending in a dot or space, and reserved device names such as NUL or COM1.txt.
            if (name.StartsWith("/") || name.Contains(':') || segments.Any(p => p is "." or ".." || p.EndsWith(".") || p.EndsWith(" ") || Regex.IsMatch(p, @"\A(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(?:\.|\z)", RegexOptions.IgnoreCase)))
                throw new InvalidDataException("更新包含不安全路徑。");
            // The upper 16 bits of ExternalAttributes hold a Unix mode, and file type 0xA000 marks
            // a symlink. The value 0x400 is the Windows reparse-point attribute.
            if (((entry.ExternalAttributes >> 16) & 0xF000) == 0xA000 || (entry.ExternalAttributes & 0x400) != 0)
                throw new InvalidDataException("更新包含不允許的連結。");
            // Duplicates are detected case-insensitively, and the trailing slash is trimmed so
            // "a/" and "a" collide. Directory entries are recorded and then skipped.
            if (!names.Add(name.TrimEnd('/'))) throw new InvalidDataException("更新包有重複路徑。");
            if (name.EndsWith("/")) continue;
            var allowedCatalogScript =
                name.Equals("catalog/ocr/ReadChat.ps1", StringComparison.OrdinalIgnoreCase)
                || name.Equals("catalog/ocr/ReadItems.ps1", StringComparison.OrdinalIgnoreCase);
            // Rejects user settings, the marker Stage writes itself, shortcuts, and scripts other
            // than the two allowed OCR scripts.
            if (name.Equals("settings.json", StringComparison.OrdinalIgnoreCase)
                || name.Equals("installed-update.json", StringComparison.OrdinalIgnoreCase)
                || name.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase)
                || (name.EndsWith(".ps1", StringComparison.OrdinalIgnoreCase) && !allowedCatalogScript)
                || name.EndsWith(".cmd", StringComparison.OrdinalIgnoreCase)
                || name.EndsWith(".bat", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("更新包包含不允許的設定或安裝腳本：" + name);
            // checked raises OverflowException on overflow. Declared sizes are capped at 4 GiB in
            // total and Limit per entry, and the copy loop enforces the real sizes.
            total = checked(total + entry.Length);
            if (total > 4L * 1024 * 1024 * 1024 || entry.Length > Limit) throw new InvalidDataException("更新包解壓大小超出限制。");
            // The separator appended to fullStage stops a sibling such as stage-abc2 from passing
            // the prefix test for stage-abc.
            var target = Path.GetFullPath(Path.Combine(stage, name));
            if (!target.StartsWith(fullStage, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("更新路徑超出版本資料夾。");
            targets.Add((entry, target));
        }

        // names holds archive paths as given, so these four files must sit at the archive root.
        if (new[] { "LineageStatusMonitor.exe", "LineageStatusMonitor.dll", "LineageStatusMonitor.runtimeconfig.json", "LineageStatusMonitor.deps.json" }.Any(file => !names.Contains(file)))
            throw new InvalidDataException("更新包缺少主程式或啟動設定檔。");
        var drive = new DriveInfo(Path.GetPathRoot(root)!);
        // Needs the extracted total plus 100 MiB of headroom on the drive holding VersionsRoot.
        if (drive.AvailableFreeSpace < total + 100L * 1024 * 1024) throw new IOException("磁碟空間不足，原版本未更改。");
        Directory.CreateDirectory(stage);
        // A stage folder left by any failure or cancellation is removed, so it does not pile up.
        try
        {
            // 必須先完成整個暫存版本的驗證，之後才 rename。這避免失敗遺留「看似完整」的資料夾。
            foreach (var item in targets)
            {
                cancellation.ThrowIfCancellationRequested();
                Directory.CreateDirectory(Path.GetDirectoryName(item.Target)!);
                // FileMode.CreateNew fails if two entries ever map to the same target.
                using var input = item.Entry.Open(); using var output = new FileStream(item.Target, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                var buffer = new byte[128 * 1024]; long copied = 0; int n;
                while ((n = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    cancellation.ThrowIfCancellationRequested();
                    // The decompressed stream must match the declared Length exactly: no more
                    // here, and no less after the loop.
                    copied += n; if (copied > item.Entry.Length) throw new InvalidDataException("解壓大小不符。");
                    output.Write(buffer, 0, n);
                }
                if (copied != item.Entry.Length) throw new InvalidDataException("解壓內容不完整。");
            }
            // The executable's FileVersion must normalize to the same version as the manifest.
            var fileVersion = UpdateChecker.NormalizeVersion(FileVersionInfo.GetVersionInfo(Path.Combine(stage, "LineageStatusMonitor.exe")).FileVersion);
            if (fileVersion != UpdateChecker.NormalizeVersion(release.Version)) throw new InvalidDataException("更新包版本與更新資訊不符。");
            var pins = new Dictionary<string, string>();
            // Only the exe and dll are pinned, as lowercase hex digests. Commit later copies these
            // into active.json.
            foreach (var file in new[] { "LineageStatusMonitor.exe", "LineageStatusMonitor.dll" })
                using (var s = File.OpenRead(Path.Combine(stage, file))) pins[file] = Convert.ToHexString(SHA256.HashData(s)).ToLowerInvariant();
            File.WriteAllText(Path.Combine(stage, "background-client-pin.json"), JsonSerializer.Serialize(pins));
            // Written last, just before the rename. Its presence is what marks a complete version
            // for AlreadyInstalled and Commit.
            File.WriteAllText(Path.Combine(stage, "installed-update.json"), JsonSerializer.Serialize(new { version = release.Version, sha256 = release.Sha256, size = release.Size, installedUtc = DateTime.UtcNow }));
            cancellation.ThrowIfCancellationRequested();
            // The rename is the commit point. Before it, only a stage-* folder exists.
            Directory.Move(stage, destination);
        }
        catch
        {
            Directory.Delete(stage, true);
            throw;
        }
        return destination;
    }

    /// <summary>
    /// Starts the exe with a fresh nonce, then polls every 100 ms for up to 30 seconds for
    /// update-ready-&lt;nonce&gt;.json. The file must name the same pid, the process's main module
    /// must be the expected exe, and the window must be reported visible. Otherwise the process is
    /// killed and an exception is thrown.
    /// </summary>
    public static async Task<Process> Launch(string directory, IProgress<string>? progress, CancellationToken cancellation)
    {
        // 新版以此nonce命名就緒回報檔，用來確認是這次啟動的程序。
        var nonce = Guid.NewGuid().ToString("N");
        var start = new ProcessStartInfo(Path.Combine(directory, "LineageStatusMonitor.exe"))
        {
            UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = directory
        };
        start.ArgumentList.Add("--updated-launch");
        start.ArgumentList.Add(nonce);
        start.ArgumentList.Add("--background-craft-main");
        var process = Process.Start(start) ?? throw new IOException("無法啟動新版，原版本仍保留。");
        var ready = Path.Combine(directory, "update-ready-" + nonce + ".json");
        progress?.Report("正在啟動新版並確認視窗…");
        try
        {
            var deadline = DateTime.UtcNow.AddSeconds(30);
            while (DateTime.UtcNow < deadline)
            {
                cancellation.ThrowIfCancellationRequested();
                if (process.HasExited) throw new IOException("新版啟動失敗，原版本仍保留。");
                if (File.Exists(ready))
                {
                    using var doc = JsonDocument.Parse(File.ReadAllText(ready));
                    if (doc.RootElement.GetProperty("pid").GetInt32() == process.Id &&
                        string.Equals(Path.GetFullPath(process.MainModule!.FileName!), Path.GetFullPath(start.FileName), StringComparison.OrdinalIgnoreCase) &&
                        doc.RootElement.GetProperty("visible").GetBoolean())
                        return process;
                }
                await Task.Delay(100, cancellation);
            }
            throw new TimeoutException("新版啟動確認逾時，原版本仍保留。");
        }
        catch
        {
            // Kill(true) ends the whole process tree. Cleanup errors are swallowed so the original
            // exception is the one rethrown.
            try { if (!process.HasExited) { process.Kill(true); process.WaitForExit(5000); } } catch { }
            process.Dispose(); throw;
        }
    }

    /// <summary>
    /// Requires the installed-update.json marker. Backs up any existing shortcut, rewrites it to
    /// the new folder, then records the activation. If any step fails, the earlier shortcut is
    /// restored.
    /// </summary>
    public static void Commit(string directory, string? shortcut = null, string? activeFile = null)
    {
        directory = Path.GetFullPath(directory);
        var manifest = Path.Combine(directory, "installed-update.json");
        if (!File.Exists(manifest)) throw new InvalidDataException("新版尚未通過安裝檢查。");
        shortcut ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "天堂經典工具箱.lnk");
        activeFile ??= Path.Combine(UpdatesRoot, "active.json"); Directory.CreateDirectory(Path.GetDirectoryName(activeFile)!);
        // A unique backup name means repeated commits never overwrite an older backup.
        var backup = Path.Combine(Path.GetDirectoryName(activeFile)!, "shortcut-before-" + Guid.NewGuid().ToString("N") + ".lnk");
        bool hadShortcut = File.Exists(shortcut);
        if (hadShortcut) File.Copy(shortcut, backup);
        try
        {
            // WScript.Shell is created through COM and driven late-bound through dynamic. Both
            // objects are released explicitly afterwards.
            var shellType = Type.GetTypeFromProgID("WScript.Shell")!;
            dynamic shell = Activator.CreateInstance(shellType)!;
            dynamic item = shell.CreateShortcut(shortcut);
            item.TargetPath = Path.Combine(directory, "LineageStatusMonitor.exe");
            item.Arguments = "--background-craft-main";
            item.WorkingDirectory = directory;
            item.Save();
            Marshal.FinalReleaseComObject(item);
            Marshal.FinalReleaseComObject(shell);
            var pins = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(Path.Combine(directory, "background-client-pin.json")))!;
            using var document = JsonDocument.Parse(File.ReadAllText(manifest));
            // The pending file is written next to activeFile, so the move that follows stays on
            // the same volume.
            var transaction = activeFile + ".pending-" + Guid.NewGuid().ToString("N");
            File.WriteAllText(transaction, JsonSerializer.Serialize(new
            {
                Directory = directory,
                AllowedHashes = pins,
                Sha256 = document.RootElement.GetProperty("sha256").GetString(),
                Version = document.RootElement.GetProperty("version").GetString(),
                SwitchedUtc = DateTime.UtcNow
            }));
            // 以同磁碟原子 rename 提交，避免讀取端看到截斷或舊新交錯的activation。
            File.Move(transaction, activeFile, true);
        }
        catch
        {
            // Restores the earlier shortcut only if one existed before, then rethrows.
            if (hadShortcut) File.Copy(backup, shortcut, true);
            throw;
        }
    }
}
