/*
 * Loads and saves crafting favorites and per-item notes as JSON at one path. On load, favorites
 * are stripped of blanks and duplicates and null notes become an empty ordinal dictionary; an I/O
 * or format failure records LoadError and falls back to empty preferences. Every change builds a
 * new preferences object and saves it, replacing Value only after the file is written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace LineageStatusMonitor;

public sealed class CraftingUserStore
{
    readonly string path;
    public string? LoadError { get; private set; }
    public CraftingPreferences Value { get; private set; } = new();

    public CraftingUserStore(string path)
    {
        this.path = path;
        try
        {
            if (File.Exists(path))
            {
                Value = JsonSerializer.Deserialize<CraftingPreferences>(File.ReadAllText(path))
                        ?? throw new InvalidDataException("資料內容為空。");
                Value.Favorites = (Value.Favorites ?? Array.Empty<string>())
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Distinct(StringComparer.Ordinal)
                    .ToArray();
                Value.Notes = Value.Notes
                    ?? new Dictionary<string, string>(StringComparer.Ordinal);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidDataException)
        {
            LoadError = ex.Message;
            Value = new CraftingPreferences();
        }
    }

    void Save(CraftingPreferences next)
    {
        // After a failed load, saving is refused so the unreadable file is not replaced by the
        // empty defaults.
        if (LoadError is not null)
            throw new InvalidDataException("製作收藏／備註讀取失敗，保留原檔：" + LoadError);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // Writing to a unique temporary file, then moving it over the target, replaces the file in
        // one step; the finally removes the temporary file if the move did not happen.
        string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temp, JsonSerializer.Serialize(next));
            File.Move(temp, path, true);
            Value = next;
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    public void ToggleFavorite(string key)
    {
        if (string.IsNullOrWhiteSpace(key))
            throw new ArgumentException("道具識別不可空白。", nameof(key));
        // A copy is built instead of changing Value, so a failed save leaves the current
        // preferences unchanged.
        var next = new CraftingPreferences
        {
            Favorites = Value.Favorites.Contains(key)
                ? Value.Favorites.Where(x => x != key).ToArray()
                : Value.Favorites.Concat(new[] { key }).ToArray(),
            Notes = new Dictionary<string, string>(Value.Notes, StringComparer.Ordinal)
        };
        Save(next);
    }

    public void SetNote(string key, string text)
    {
        if (string.IsNullOrWhiteSpace(key))
            throw new ArgumentException("道具識別不可空白。", nameof(key));
        var notes = new Dictionary<string, string>(Value.Notes, StringComparer.Ordinal);
        // Only null or empty text removes a note; whitespace-only text is stored as given.
        if (string.IsNullOrEmpty(text)) notes.Remove(key);
        else notes[key] = text;
        Save(new CraftingPreferences { Favorites = Value.Favorites.ToArray(), Notes = notes });
    }
}
