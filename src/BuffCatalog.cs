/*
 * Reads the buff list from buff_catalog.json in the catalog folder beside the executable.
 * Data-contract attributes map the file's snake_case keys onto BuffEntry fields. Load returns the
 * list as read, and rejects a null file, a missing list or an empty list.
 */
using System.IO;
using System.Runtime.Serialization.Json;

namespace LineageStatusMonitor;

[System.Runtime.Serialization.DataContract]
public class BuffCatalogFile
{
    [System.Runtime.Serialization.DataMember(Name = "buffs")]
    public List<BuffEntry> Buffs;
}

[System.Runtime.Serialization.DataContract]
public class BuffEntry
{
    [System.Runtime.Serialization.DataMember(Name = "official_id")]
    public string Id;

    [System.Runtime.Serialization.DataMember(Name = "name")]
    public string Name;

    [System.Runtime.Serialization.DataMember(Name = "duration_seconds")]
    public int Duration;

    [System.Runtime.Serialization.DataMember(Name = "estimate_from_icon")]
    public bool EstimateFromIcon;

    [System.Runtime.Serialization.DataMember(Name = "category")]
    public string Category;

    [System.Runtime.Serialization.DataMember(Name = "inactive_icon")]
    public bool InactiveIcon;

    [System.Runtime.Serialization.DataMember(Name = "inactive_icon_file")]
    public string InactiveIconFile;

    [System.Runtime.Serialization.DataMember(Name = "active_icon_file")]
    public string ActiveIconFile;

    /// <summary>
    /// Items are entries whose category is "item", plus the entry with id "magic-doll" whatever its
    /// category.
    /// </summary>
    public bool IsItem => Category == "item" || Id == "magic-doll";

    /// <summary>
    /// Example: Name "X" with Duration 60 displays as "X · 60 秒".
    /// </summary>
    public override string ToString() => Name + " · " + Duration + " 秒";
}

public static class BuffCatalog
{
    public static string DirectoryPath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "catalog");

    public static List<BuffEntry> Load()
    {
        using (FileStream stream = File.OpenRead(Path.Combine(DirectoryPath, "buff_catalog.json")))
        {
            // A file containing literal null, or lacking the "buffs" key, reaches the emptiness
            // check below instead of failing later.
            BuffCatalogFile file = (BuffCatalogFile)new DataContractJsonSerializer(typeof(BuffCatalogFile)).ReadObject(stream);
            if (file == null || file.Buffs == null || file.Buffs.Count == 0)
                throw new InvalidDataException("技能資料庫為空。");
            return file.Buffs;
        }
    }

    /// <summary>
    /// Four official_id strings, kept as strings so they compare directly with BuffEntry.Id.
    /// </summary>
    public static readonly string[] Defaults = { "2", "25", "41", "154" };
}
