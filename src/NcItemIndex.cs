/*
 * Loads the item catalog JSON found beside the executable into two lookups, one by name and one by
 * numeric id. Each entry records the item's category, icon path and whether it is craftable. A
 * missing file gives an empty index.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace LineageStatusMonitor;

/// <summary>道具目錄索引（catalog/nc/item_details.json）：依名稱或 id 查分類、圖示與是否可製作。</summary>
internal sealed class NcItemIndex
{
    public readonly Dictionary<string, Entry> ByName = new Dictionary<string, Entry>(StringComparer.Ordinal);
    public readonly Dictionary<int, Entry> ById = new Dictionary<int, Entry>();

    public sealed class Entry
    {
        public int Id;
        public string Name = "";
        public string Category = "";
        public string? IconPath;
        public bool Craftable;
    }

    public static NcItemIndex Load()
    {
        var index = new NcItemIndex();
        string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "catalog", "nc");
        string path = Path.Combine(folder, "item_details.json");
        if (!File.Exists(path)) return index;
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            // Each property of the root object is one item, and the property name itself is not
            // used.
            foreach (var prop in doc.RootElement.EnumerateObject())
            {
                JsonElement el = prop.Value;
                // A missing or non-integer id becomes 0.
                var entry = new Entry
                {
                    Id = el.TryGetProperty("id", out var idEl) && idEl.TryGetInt32(out int id) ? id : 0,
                    Name = Str(el, "name"),
                    Category = Str(el, "categoryName"),
                };
                string icon = Str(el, "icon");
                // Forward slashes become backslashes before the icon path is joined to the catalog
                // folder.
                if (icon.Length > 0) entry.IconPath = Path.Combine(folder, icon.Replace('/', '\\'));
                // Only a JSON true under source.craft marks the item craftable; any other value or
                // a missing field gives false.
                entry.Craftable = el.TryGetProperty("source", out var src)
                    && src.TryGetProperty("craft", out var craft)
                    && craft.ValueKind == JsonValueKind.True;
                // By name the first entry wins, but by id the last one does, so entries sharing an
                // id, including every one that fell back to 0, overwrite each other.
                if (entry.Name.Length > 0 && !index.ByName.ContainsKey(entry.Name)) index.ByName[entry.Name] = entry;
                index.ById[entry.Id] = entry;
            }
        }
        catch
        {
            // 檔案損壞時保留已讀入的部分
        }
        return index;
    }

    /// <summary>
    /// A missing or non-string field reads as empty text.
    /// </summary>
    private static string Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
}
