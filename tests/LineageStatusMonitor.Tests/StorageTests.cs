/*
 * Tests settings persistence and the direct updater against a temporary app-data folder. The
 * AppData collection fixture points XDG_CONFIG_HOME at one temp root, and xUnit never runs tests
 * from the same collection in parallel. StorageTests and DirectUpdaterTests can therefore share
 * that folder without racing. The updater tests build real zip packages from the app's own
 * assembly and check how packages are chosen, validated and staged. UpdateStatusTests needs no
 * folder and sits outside the collection.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using LineageStatusMonitor;
using Xunit;

namespace LineageStatusMonitor.Tests;

/// <summary>
/// On Linux %APPDATA% resolves from XDG_CONFIG_HOME at each call, so Storage and DirectUpdater
/// are pointed at one temp folder; the tests that use it run one at a time.
/// </summary>
[CollectionDefinition("AppData")]
public class AppDataCollection : ICollectionFixture<AppDataFolder> { }

public sealed class AppDataFolder : IDisposable
{
    /// <summary>
    /// Unique per fixture instance, so separate runs of the suite get separate roots.
    /// </summary>
    public readonly string Root = Path.Combine(Path.GetTempPath(), "lsm-appdata-" + Guid.NewGuid().ToString("N"));
    public AppDataFolder()
    {
        // The folder must exist, or the special-folder lookup answers an empty path.
        Directory.CreateDirectory(Root);
        // Both path properties are read right after this line, so the check below sees the
        // redirected location.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Root);
        // Where %APPDATA% does not follow the variable (Windows), stop before touching user data.
        if (!Storage.DirectoryPath.StartsWith(Root) || !DirectUpdater.UpdatesRoot.StartsWith(Root))
            throw new InvalidOperationException("無法將設定資料夾指向暫存資料夾。");
    }
    /// <summary>
    /// Removes the whole temp root, including everything Storage and the updater tests wrote.
    /// </summary>
    public void Dispose() { if (Directory.Exists(Root)) Directory.Delete(Root, true); }
}

[Collection("AppData")]
public class StorageTests
{
    /// <summary>
    /// Deletes the settings folder so that each test starts with no file. Returns the settings path
    /// that the test then writes or inspects.
    /// </summary>
    private static string Fresh()
    {
        if (Directory.Exists(Storage.DirectoryPath)) Directory.Delete(Storage.DirectoryPath, true);
        return Path.Combine(Storage.DirectoryPath, "settings.json");
    }

    [Fact]
    public void SavedSettingsLoadBackAndAMissingFileGivesDefaults()
    {
        var file = Fresh();
        var settings = Storage.Load();
        // With no file, Load returns defaults that already hold two characters.
        Assert.Equal(2, settings.Characters.Length);
        settings.Characters[0].Name = "甲"; settings.Characters[1].Minutes = 35; settings.Muted = true;
        settings.Voice.Aliases["41"] = "體";
        Storage.Save(settings);

        var loaded = Storage.Load();
        Assert.Equal(("甲", 35, true, "體"), (loaded.Characters[0].Name, loaded.Characters[1].Minutes, loaded.Muted, loaded.Voice.Aliases["41"]));
        // The save leaves exactly one file behind: no .bak or temporary file when nothing was
        // corrupt.
        Assert.Equal(new[] { file }, Directory.GetFiles(Storage.DirectoryPath));
    }

    [Fact]
    public void ACorruptFileThrowsAndIsKeptAsBakAtTheNextSave()
    {
        var file = Fresh();
        Directory.CreateDirectory(Storage.DirectoryPath);
        File.WriteAllText(file, "{ broken");
        // Load throws on bad JSON and leaves the file as it was, so the broken text is still there
        // for the next save to keep.
        Assert.ThrowsAny<Exception>(() => Storage.Load());
        Assert.Equal("{ broken", File.ReadAllText(file));

        Storage.Save(new Settings());
        // The first save after a failed load copies the broken file to .bak before writing the new
        // settings.
        Assert.Equal("{ broken", File.ReadAllText(file + ".bak"));
        Assert.Equal(2, Storage.Load().Characters.Length);
        // After a good load a save no longer replaces the kept copy.
        Storage.Save(new Settings { Muted = true });
        Assert.Equal("{ broken", File.ReadAllText(file + ".bak"));
    }

    [Fact]
    public void MembersMissingFromTheFileGetTheirDefaults()
    {
        var file = Fresh();
        Directory.CreateDirectory(Storage.DirectoryPath);
        File.WriteAllText(file, "{\"Characters\":[{\"Name\":\"甲\"}],\"Muted\":true}");
        var settings = Storage.Load();
        // Members the file omits take defaults. The missing Minutes becomes 20, and the absent
        // second character is filled in as the default one.
        Assert.Equal(("甲", 20), (settings.Characters[0].Name, settings.Characters[0].Minutes));
        Assert.Equal(("角色 B", 20), (settings.Characters[1].Name, settings.Characters[1].Minutes));

        File.WriteAllText(file, "{}");
        // An empty JSON object still yields two characters.
        Assert.Equal(2, Storage.Load().Characters.Length);
    }
}

[Collection("AppData")]
public class DirectUpdaterTests
{
    /// <summary>
    /// Builds a manifest whose uppercase hex SHA-256 and size describe the given file exactly.
    /// Stage's checks therefore pass unless a test alters a field.
    /// </summary>
    private static ReleaseManifest Describe(string package, string version)
    {
        var bytes = File.ReadAllBytes(package);
        return new ReleaseManifest { Version = version, Sha256 = Convert.ToHexString(SHA256.HashData(bytes)), Size = bytes.Length };
    }

    /// <summary>
    /// The app's own assembly stands in for the exe: its file version is the running version.
    /// </summary>
    private static string Zip(string folder, params string[] extra)
    {
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".zip");
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        var app = typeof(UpdateChecker).Assembly.Location;
        // The same assembly is stored under both program names. Two JSON stubs and any extra names
        // follow, each containing {}.
        zip.CreateEntryFromFile(app, "LineageStatusMonitor.exe");
        zip.CreateEntryFromFile(app, "LineageStatusMonitor.dll");
        foreach (var name in new[] { "LineageStatusMonitor.runtimeconfig.json", "LineageStatusMonitor.deps.json" }.Concat(extra))
            using (var writer = new StreamWriter(zip.CreateEntry(name).Open())) writer.Write("{}");
        return path;
    }

    private static string Scratch(string name)
    {
        // Scratch folders live under the app-data folder, so the fixture's cleanup removes them.
        var folder = Path.Combine(Storage.DirectoryPath, "test-" + name);
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
        return folder;
    }

    [Fact]
    public void AvailableOffersAVerifiedLocalPackageBeforeTheRemoteOne()
    {
        // Starts from an empty updates folder so that no earlier package or manifest is picked up.
        if (Directory.Exists(DirectUpdater.UpdatesRoot)) Directory.Delete(DirectUpdater.UpdatesRoot, true);
        Directory.CreateDirectory(DirectUpdater.UpdatesRoot);
        var package = Path.Combine(DirectUpdater.UpdatesRoot, "fix.zip");
        File.WriteAllBytes(package, new byte[] { 1, 2, 3 });
        var local = Describe(package, "99.0.0");
        var json = Path.Combine(DirectUpdater.UpdatesRoot, "direct-latest.json");
        // Writes the local manifest with lowercase JSON names, giving fix.zip's real hash and size
        // and whatever package name is passed in.
        void WriteLocal(string file) => File.WriteAllText(json, JsonSerializer.Serialize(new { version = local.Version, sha256 = local.Sha256, size = local.Size, packageFile = file }));
        WriteLocal("fix.zip");
        var remote = new ReleaseManifest { Version = "99.1.0", Sha256 = new string('b', 64), Size = 10, DownloadUrl = "https://example.invalid/p.zip" };

        // The local package at 99.0.0 verifies against its file, so it is offered ahead of the
        // remote 99.1.0 despite the lower version.
        var found = DirectUpdater.Available(remote);
        Assert.True(found.IsLocal);
        Assert.Equal(package, DirectUpdater.PackagePath(found));
        // A release above the running version is Newer.
        Assert.Equal(UpdateState.Newer, UpdateStatus.From(found, UpdateChecker.Current).State);

        // A package name leading out of the folder drops the local manifest; the remote one then
        // needs a usable https link and a version not older than the running one.
        WriteLocal("../fix.zip");
        Assert.Same(remote, DirectUpdater.Available(remote));
        remote.DownloadUrl = "http://example.invalid/p.zip";
        // Plain http makes the remote manifest unusable, so nothing is offered.
        Assert.Null(DirectUpdater.Available(remote));
        remote.DownloadUrl = "https://example.invalid/p.zip"; remote.Version = "0.0.1";
        Assert.Null(DirectUpdater.Available(remote));
        // A local manifest whose package is missing offers nothing.
        WriteLocal("fix.zip"); File.Delete(package);
        // With the local package gone and no remote manifest, Available returns null.
        Assert.Null(DirectUpdater.Available(null));
    }

    [Fact]
    public void PackageMetadataNeedsAFullHashAndASizeWithinTheCap()
    {
        var hash = new string('A', 64);
        // 2L << 30 is 2 GiB, the largest size accepted. One byte more fails, as do a size of zero,
        // a 63-character hash and a hash with a trailing newline.
        Assert.True(DirectUpdater.PackageMetadataValid(new ReleaseManifest { Sha256 = hash, Size = 2L << 30 }));
        Assert.False(DirectUpdater.PackageMetadataValid(null));
        Assert.False(DirectUpdater.PackageMetadataValid(new ReleaseManifest { Sha256 = hash + "\n", Size = 1 }));
        Assert.False(DirectUpdater.PackageMetadataValid(new ReleaseManifest { Sha256 = hash[1..], Size = 1 }));
        Assert.False(DirectUpdater.PackageMetadataValid(new ReleaseManifest { Sha256 = hash, Size = 0 }));
        Assert.False(DirectUpdater.PackageMetadataValid(new ReleaseManifest { Sha256 = hash, Size = (2L << 30) + 1 }));
    }

    [Fact]
    public void StageUnpacksAGoodPackageOnceAndPinsItsProgram()
    {
        var folder = Scratch("stage");
        var versions = Path.Combine(folder, "versions");
        var package = Zip(folder);
        // The version equals the running one because the packaged exe is this assembly, whose file
        // version Stage compares against.
        var release = Describe(package, UpdateChecker.Current.ToString(3));

        var installed = DirectUpdater.Stage(package, release, versions, CancellationToken.None);
        // The folder name is the version plus the first 12 hash characters in lowercase, for
        // example 1.2.3-abcdef012345.
        Assert.Equal(Path.Combine(versions, release.Version + "-" + release.Sha256[..12].ToLowerInvariant()), installed);
        Assert.True(DirectUpdater.AlreadyInstalled(release, installed));
        // Staging again reuses the folder, but not once its pinned program has changed.
        Assert.Equal(installed, DirectUpdater.Stage(package, release, versions, CancellationToken.None));
        // Appending a byte changes the staged dll, so the next Stage of the same release throws
        // instead of reusing the folder.
        File.AppendAllText(Path.Combine(installed, "LineageStatusMonitor.dll"), "x");
        Assert.Throws<InvalidDataException>(() => DirectUpdater.Stage(package, release, versions, CancellationToken.None));
    }

    [Fact]
    public void StageRefusesSettingsShortcutsAVersionMismatchAndAChangedPackage()
    {
        var folder = Scratch("refuse");
        var versions = Path.Combine(folder, "versions");
        var current = UpdateChecker.Current.ToString(3);
        // A settings file or a shortcut inside the package makes Stage refuse it, even when hash
        // and version match.
        foreach (var extra in new[] { "settings.json", "desktop/工具.lnk" })
        {
            var package = Zip(folder, extra);
            Assert.Throws<InvalidDataException>(() => DirectUpdater.Stage(package, Describe(package, current), versions, CancellationToken.None));
        }
        var good = Zip(folder);
        // The package holds the running version but its manifest claims 99.0.0.
        Assert.Throws<InvalidDataException>(() => DirectUpdater.Stage(good, Describe(good, "99.0.0"), versions, CancellationToken.None));
        var changed = Describe(good, current);
        // The hash no longer matches the file's bytes.
        changed.Sha256 = new string('0', 64);
        Assert.Throws<InvalidDataException>(() => DirectUpdater.Stage(good, changed, versions, CancellationToken.None));
        // No refused package leaves a version or stage folder behind.
        Assert.Empty(Directory.GetDirectories(versions));
    }
}

public class UpdateStatusTests
{
    [Fact]
    public void FromComparesTheReleaseWithTheRunningVersion()
    {
        var current = UpdateChecker.Current;
        // Builds a status for a manifest of the given version, compared against the running
        // version.
        UpdateStatus From(string version, bool local = false)
            => UpdateStatus.From(new ReleaseManifest { Version = version, IsLocal = local }, current);

        Assert.Equal(UpdateState.Newer, From($"{current.Major}.{current.Minor}.{current.Build + 1}").State);
        // Appending .0 gives a four-part version that still compares as Same.
        Assert.Equal(UpdateState.Same, From(current + ".0").State);
        // A release older than the running one gives LocalNewer.
        Assert.Equal(UpdateState.LocalNewer, From("0.0.1").State);
        // A local package at the running version is still shown as an applicable fix, with this
        // StateText.
        Assert.Equal("有修正更新可套用", From(current.ToString(3), true).StateText);
    }
}
