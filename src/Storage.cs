using System.IO;
using System.Runtime.Serialization.Json;

namespace LineageStatusMonitor;

/// <summary>
/// The per-user data folder and settings.json in it. The folder is not the program folder, which
/// changes with every update.
/// </summary>
public static class Storage
{
    /// <summary>
    /// Set when the last Load could not read settings.json, so the next Save keeps it as .bak.
    /// </summary>
    private static bool unreadable;

    /// <summary>
    /// %APPDATA%\LineageStatusMonitor, resolved on every call.
    /// </summary>
    public static string DirectoryPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LineageStatusMonitor");

    private static string FilePath => Path.Combine(DirectoryPath, "settings.json");

    /// <summary>
    /// A missing file gives defaults; an unreadable one throws and the file is left as it is.
    /// </summary>
    public static Settings Load()
    {
        unreadable = false;
        if (!File.Exists(FilePath)) return new Settings();
        Settings? settings;
        try
        {
            using (var stream = File.OpenRead(FilePath))
                settings = (Settings?)new DataContractJsonSerializer(typeof(Settings)).ReadObject(stream);
            if (settings == null) throw new InvalidDataException("設定檔內容為空。");
        }
        catch
        {
            unreadable = true;
            throw;
        }
        // DataContract skips field initialisers, so members missing from the file come back null
        // or 0. The two character cards and a valid countdown need their defaults back.
        var defaults = new Settings().Characters;
        var characters = settings.Characters ?? Array.Empty<Profile>();
        if (characters.Length < defaults.Length) Array.Resize(ref characters, defaults.Length);
        for (int i = 0; i < characters.Length; i++)
        {
            characters[i] ??= i < defaults.Length ? defaults[i] : new Profile();
            if (characters[i].Minutes == 0) characters[i].Minutes = new Profile().Minutes;
        }
        settings.Characters = characters;
        return settings;
    }

    /// <summary>
    /// Writes a temp file and moves it over settings.json, so a failed write never leaves a
    /// half-written file. A file the last Load could not read is first copied to settings.json.bak.
    /// </summary>
    public static void Save(Settings settings)
    {
        Directory.CreateDirectory(DirectoryPath);
        if (unreadable && File.Exists(FilePath)) File.Copy(FilePath, FilePath + ".bak", true);
        string temp = FilePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                new DataContractJsonSerializer(typeof(Settings)).WriteObject(stream, settings);
            File.Move(temp, FilePath, true);
            unreadable = false;
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}
