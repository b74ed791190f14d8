/*
 * Serves the item browser. ItemSearchCatalog keeps only the items listed in item_search.json, in
 * that file's order, and filters and pages them in memory. ItemBrowserStore keeps favorite ids and
 * recent keywords in a JSON file. Search takes favorites as a parameter rather than reading the
 * store. After a failed read the store refuses to save, so a damaged file stays in place for
 * repair instead of being overwritten with defaults.
 */
using System.IO;
using System.Text.Json;

namespace LineageStatusMonitor;

/// <summary>官網查詢條件。</summary>
public sealed class ItemSearchChoice
{
    public string Id { get; set; }
    public string Name { get; set; }
    public ItemSearchChoice[] Child { get; set; }
    public override string ToString() => Name;
}

/// <summary>官網搜尋目錄。直接保存官網回傳的篩選結果。</summary>
public sealed class ItemSearchMeta
{
    public string FetchedAt { get; set; }
    public int OfficialCount { get; set; }
    public int[] OfficialItemIds { get; set; }
    public ItemSearchChoice[] Categories { get; set; }
    public ItemSearchChoice[] Classes { get; set; }
}

public sealed class ItemSearchFilter
{
    public string Keyword = "";
    public bool Exact;
    public string Category1 = "";
    public string Category2 = "";
    public string[] Classes = new string[0];
    public bool FavoritesOnly;
    public int Page = 1;
    public int PageSize = 30;
}

public sealed class ItemSearchResult
{
    public DropItem[] Items;
    public int Total;
    public int Page;
    public int PageCount;
}

/// <summary>官方物品搜尋的純資料層；UI 不直接解析 JSON 或自行過濾。</summary>
public sealed class ItemSearchCatalog
{
    private readonly DropItem[] items;
    public ItemSearchMeta Meta { get; private set; }
    public ItemSearchCatalog(IEnumerable<DropItem> items, ItemSearchMeta meta)
    {
        if (meta == null || meta.Categories == null || meta.Classes == null || meta.OfficialItemIds == null)
            throw new InvalidDataException("道具篩選資料不完整。");
        Meta = meta;
        var active = new HashSet<int>(meta.OfficialItemIds);
        // Ids must be distinct and match OfficialCount; ids [5,7,7] with count 3 fail because only
        // 2 are distinct.
        if (meta.OfficialCount != active.Count || active.Count != meta.OfficialItemIds.Length)
            throw new InvalidDataException("官網道具筆數或ID重複。");
        // Items outside the official id list are dropped, and the rest follow the order of
        // OfficialItemIds.
        this.items = items.Where(i => active.Contains(i.Id)).OrderBy(i => Array.IndexOf(meta.OfficialItemIds, i.Id)).ToArray();
        // Fails when an official id has no item, or when several items share an id.
        if (this.items.Length != active.Count) throw new InvalidDataException("道具篩選索引與清單筆數不符。");
    }
    public static ItemSearchCatalog Load(string folder, IEnumerable<DropItem> items)
        => new ItemSearchCatalog(items, JsonSerializer.Deserialize<ItemSearchMeta>(
               File.ReadAllText(Path.Combine(folder, "item_search.json")),
               new JsonSerializerOptions { PropertyNameCaseInsensitive = true }));
    public ItemSearchResult Search(ItemSearchFilter filter, IEnumerable<int> favorites)
    {
        var keyword = (filter.Keyword ?? "").Trim();
        var saved = new HashSet<int>(favorites ?? Array.Empty<int>());
        var classes = filter.Classes ?? Array.Empty<string>();
        // Each empty condition passes everything: a blank keyword, empty categories or no classes
        // impose no filter, and class matching needs just one shared class id.
        var matches = items.Where(i =>
            (keyword.Length == 0
             || (filter.Exact
                 ? string.Equals(i.Name, keyword, StringComparison.OrdinalIgnoreCase)
                 : i.Name.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0))
            && (string.IsNullOrEmpty(filter.Category1) || i.Category1 == filter.Category1)
            && (string.IsNullOrEmpty(filter.Category2) || i.Category2 == filter.Category2)
            && (classes.Length == 0 || (i.ClassIds ?? Array.Empty<string>()).Intersect(classes).Any())
            && (!filter.FavoritesOnly || saved.Contains(i.Id))).ToArray();
        // Page size is clamped to 1..100 and the page to 1..PageCount. Example: 65 matches at size
        // 30 give 3 pages, and a request for page 5 returns page 3 with matches 61–65.
        var size = Math.Max(1, Math.Min(100, filter.PageSize));
        // Ceiling division, floored at one page, so an empty result still reports page 1 of 1.
        var pages = Math.Max(1, (matches.Length + size - 1) / size);
        var page = Math.Max(1, Math.Min(filter.Page, pages));
        return new ItemSearchResult
        {
            Total = matches.Length, Page = page, PageCount = pages,
            Items = matches.Skip((page - 1) * size).Take(size).ToArray()
        };
    }
    /// <summary>
    /// Returns up to 8 distinct names containing the keyword, in catalog order; a blank keyword
    /// gives none.
    /// </summary>
    public string[] Suggestions(string keyword)
    {
        keyword = (keyword ?? "").Trim();
        return keyword.Length == 0 ? Array.Empty<string>()
            : items.Where(i => i.Name.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0)
                .Select(i => i.Name).Distinct().Take(8).ToArray();
    }
}

public sealed class ItemBrowserPreferences
{
    public int[] Favorites { get; set; } = Array.Empty<int>();
    public string[] Recent { get; set; } = Array.Empty<string>();
}

public sealed class ItemBrowserStore
{
    private readonly string path;
    /// <summary>
    /// Set in the constructor when the existing file could not be read; every later Save then
    /// throws.
    /// </summary>
    private readonly bool readFailed;
    public ItemBrowserPreferences Value { get; private set; }
    public string LoadError { get; private set; }
    public ItemBrowserStore(string path)
    {
        this.path = path;
        try
        {
            Value = File.Exists(path)
                ? JsonSerializer.Deserialize<ItemBrowserPreferences>(File.ReadAllText(path))
                : new ItemBrowserPreferences();
            if (Value == null) throw new InvalidDataException("資料內容為空。");
            // Duplicates read from the file are dropped, and recent keywords shrink to at most 10
            // distinct non-blank entries.
            Value.Favorites = (Value.Favorites ?? Array.Empty<int>()).Distinct().ToArray();
            Value.Recent = (Value.Recent ?? Array.Empty<string>()).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct().Take(10).ToArray();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            Value = new ItemBrowserPreferences();
            LoadError = e.Message;
            readFailed = true;
        }
    }
    private void Save(ItemBrowserPreferences next)
    {
        if (readFailed) throw new InvalidDataException("收藏/搜尋紀錄讀取失敗，保留原檔，請先修復：" + path);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
        // A per-call temp name avoids reusing another save's temp file. Value is replaced only
        // after the move succeeds, and finally removes any temp file left by a failed write or
        // move.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try { File.WriteAllText(temp, JsonSerializer.Serialize(next)); File.Move(temp, path, true); Value = next; }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
    public void ToggleFavorite(int id)
    {
        // Ids must be positive; an absent id is appended and a present one removed.
        if (id <= 0) throw new ArgumentOutOfRangeException(nameof(id));
        Save(new ItemBrowserPreferences
        {
            Favorites = Value.Favorites.Contains(id)
                ? Value.Favorites.Where(x => x != id).ToArray()
                : Value.Favorites.Concat(new[] { id }).ToArray(),
            Recent = Value.Recent
        });
    }
    public void Remember(string keyword)
    {
        keyword = (keyword ?? "").Trim();
        if (keyword.Length == 0) return;
        Save(new ItemBrowserPreferences
        {
            Favorites = Value.Favorites,
            Recent = new[] { keyword }.Concat(Value.Recent.Where(x => x != keyword)).Take(10).ToArray()
        });
    }
    /// <summary>
    /// Recent falls back to its empty-array default while favorites carry over.
    /// </summary>
    public void ClearRecent() => Save(new ItemBrowserPreferences { Favorites = Value.Favorites });
}
