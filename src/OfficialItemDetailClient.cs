/*
 * Fetches one item's public detail at a given enchant level from the official item web API. It
 * checks that the reply matches the requested id and level, then caches the cleaned JSON per id
 * and level for the client's lifetime. Shared uses a 12-second timeout.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LineageStatusMonitor;

/// <summary>官方公開道具詳情。以官方道具 ID 與強化等級直接查詢並快取。</summary>
public sealed class OfficialItemDetailClient
{
    public static readonly OfficialItemDetailClient Shared =
        new(new HttpClient { Timeout = TimeSpan.FromSeconds(12) });
    private readonly HttpClient client;
    private readonly Dictionary<string, JsonElement> cache = new();
    public OfficialItemDetailClient(HttpClient client) => this.client = client;
    public async Task<JsonElement> FetchAsync(int id, int enchantLevel, string icon, CancellationToken cancel)
    {
        // Enchant levels are limited to 0..20.
        if (id <= 0 || enchantLevel < 0 || enchantLevel > 20) throw new ArgumentOutOfRangeException(nameof(enchantLevel));
        var key = id + ":" + enchantLevel;
        // The lock guards only dictionary access, so two calls for the same key may both fetch,
        // and the later one overwrites the entry.
        lock (cache) if (cache.TryGetValue(key, out var hit)) return hit;
        var uri = "https://api-goats.plaync.com/linclassic/v2.0/game/item/" + id
                  + "?locale=zh-TW&enchantLevel=" + enchantLevel;
        var json = await client.GetStringAsync(uri, cancel).ConfigureAwait(false);
        var node = JsonNode.Parse(json) as JsonObject;
        if (node == null || node["id"]?.GetValue<int>() != id
                         || node["enchantLevel"]?.GetValue<int>() != enchantLevel)
            throw new InvalidOperationException("官方回傳的道具或強化等級不符，原數值保留。");
        node.Remove("favorite"); // Never present an official server account state as this user's preference.
        // The caller's icon replaces any returned value, and becomes an empty string when null.
        node["icon"] = icon ?? "";
        // Re-parsing into a JsonDocument and cloning its root gives an element that stays valid
        // after the document is disposed.
        using var parsed = JsonDocument.Parse(node.ToJsonString());
        var result = parsed.RootElement.Clone();
        lock (cache) cache[key] = result;
        return result;
    }
}
